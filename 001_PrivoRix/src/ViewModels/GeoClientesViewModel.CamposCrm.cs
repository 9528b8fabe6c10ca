/*
 * Holds the bindable state for five side-panel forms on the geo-client view: a lead, a task, an
 * activity, a territory and a route. The CommunityToolkit source generator turns each underscore
 * field into a public property that raises change notifications. No logic is declared here, so the
 * fields only carry form input, selections and error text.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // ════════════════════════════════════════════════════════════
        // ADD-IN LEAD
        // ════════════════════════════════════════════════════════════

        [ObservableProperty] private string  _leadTelefono = "";
        /// <summary>
        /// Bindings and code should use the generated property (LeadEmail), because writing the
        /// field directly raises no change notification.
        /// </summary>
        [ObservableProperty] private string  _leadEmail = "";
        [ObservableProperty] private string  _leadContacto = "";
        /// <summary>
        /// A null value means no category is selected.
        /// </summary>
        [ObservableProperty] private ComboItem? _leadCategoria;
        [ObservableProperty] private string  _leadNotas = "";
        /// <summary>
        /// This field has no initializer, so it starts as null, while the text fields above start
        /// as empty strings.
        /// </summary>
        [ObservableProperty] private string _leadError;

        // ════════════════════════════════════════════════════════════
        // TAREA
        // ════════════════════════════════════════════════════════════

        /// <summary>Si true se muestra sección de tarea en el panel lateral.</summary>
        [ObservableProperty] private bool _tareaAbierta;
        [ObservableProperty] private string _tareaClienteNombre = "";
        /// <summary>
        /// List&lt;string&gt; raises no collection events, so the view refreshes only when a new
        /// list is assigned to the property.
        /// </summary>
        [ObservableProperty] private System.Collections.Generic.List<string> _tareaTipos = new();
        [ObservableProperty] private string? _tareaTipo = "";
        [ObservableProperty] private ComboItemTexto? _tareaPrioridad;
        [ObservableProperty] private string _tareaTitulo = "";
        [ObservableProperty] private string _tareaDescripcion = "";
        /// <summary>
        /// A null value means no date has been chosen yet.
        /// </summary>
        [ObservableProperty] private DateTime? _tareaFecha;
        /// <summary>
        /// The time is kept as free text, separate from the nullable date.
        /// </summary>
        [ObservableProperty] private string _tareaHora = "";
        [ObservableProperty] private System.Collections.Generic.List<string> _asignables = new();
        [ObservableProperty] private string? _tareaAsignado = "";
        [ObservableProperty] private string _tareaError;

        // ════════════════════════════════════════════════════════════
        // ACTIVIDAD
        // ════════════════════════════════════════════════════════════

        [ObservableProperty] private bool _actividadAbierta;
        [ObservableProperty] private string _actClienteNombre = "";
        [ObservableProperty] private ComboItemTexto? _actTipo;
        [ObservableProperty] private DateTime? _actFecha;
        [ObservableProperty] private string _actDescripcion = "";
        [ObservableProperty] private string _actResultado = "";
        [ObservableProperty] private bool _actSeguimiento;

        // ════════════════════════════════════════════════════════════
        // TERRITORIO
        // ════════════════════════════════════════════════════════════

        [ObservableProperty] private bool _territorioAbierto;
        /// <summary>
        /// This field holds a long and starts at 0 until a value is assigned.
        /// </summary>
        [ObservableProperty] private long _terrId;
        [ObservableProperty] private string _terrNombre = "";
        [ObservableProperty] private ComboItem? _terrVendedor;
        /// <summary>
        /// The colour is kept as a hex string and starts at #87CEFA.
        /// </summary>
        [ObservableProperty] private string _terrColor = "#87CEFA";
        [ObservableProperty] private string _terrNotas = "";
        [ObservableProperty] private string _terrError;

        // ════════════════════════════════════════════════════════════
        // RUTA
        // ════════════════════════════════════════════════════════════

        [ObservableProperty] private bool _rutaAbierta;
        [ObservableProperty] private string _rutaBuscar = "";
        /// <summary>
        /// The counter is held as text and starts at "0".
        /// </summary>
        [ObservableProperty] private string _rutaContador = "0";
        [ObservableProperty] private bool _calculandoRuta;
    }
}
