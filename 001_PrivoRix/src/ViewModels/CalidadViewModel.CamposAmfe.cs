/*
 * Holds the bindable state of this view model: the toolkit's source generator turns each annotated
 * private field into a public property that raises change notifications, so views bind to
 * generated names such as AmfeProducto. The fields fall into groups by prefix: Amfe form entries,
 * a date range, a status message, order and operator selections, a Punto form and filter flags.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Dialogs;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class CalidadViewModel : ViewModelBase
    {
        /// <summary>
        /// Generated names drop the underscore and capitalize the next letter, so _amfeS becomes
        /// AmfeS; the ints start at 0.
        /// </summary>
        [ObservableProperty] private ComboItem? _amfeProducto;
        [ObservableProperty] private ComboItem? _amfeEtapa;
        /// <summary>
        /// Text fields start as "" rather than null.
        /// </summary>
        [ObservableProperty] private string _amfeModo = "";
        [ObservableProperty] private string _amfeEfecto = "";
        [ObservableProperty] private string _amfeCausa = "";
        [ObservableProperty] private string _amfeControl = "";
        [ObservableProperty] private int _amfeS;
        [ObservableProperty] private int _amfeO;
        [ObservableProperty] private int _amfeD;
        [ObservableProperty] private string _amfeAccion = "";
        [ObservableProperty] private string _amfeResponsable = "";
        [ObservableProperty] private DateTime? _amfeCompromiso;
        /// <summary>
        /// A second S, O and D triple, held apart from AmfeS, AmfeO and AmfeD.
        /// </summary>
        [ObservableProperty] private int _amfeS2;
        [ObservableProperty] private int _amfeO2;
        [ObservableProperty] private int _amfeD2;
        [ObservableProperty] private string _amfeSugerencia = "";
        [ObservableProperty] private string _amfeError = "";

        [ObservableProperty] private int _pestania;
        /// <summary>
        /// Runs once at construction, so Desde is midnight 90 days before that day and Hasta is
        /// that midnight; neither moves afterwards.
        /// </summary>
        [ObservableProperty] private DateTime? _desde = DateTime.Today.AddDays(-90);
        [ObservableProperty] private DateTime? _hasta = DateTime.Today;

        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        [ObservableProperty] private ComboItem? _ordenSel;
        [ObservableProperty] private ComboItem? _operarioSel;
        [ObservableProperty] private string _observacion = "";

        [ObservableProperty] private bool _puntoAbierto;
        [ObservableProperty] private ComboItem? _puntoEtapa;
        [ObservableProperty] private string _puntoNombre = "";
        [ObservableProperty] private bool _puntoEsMedida;
        [ObservableProperty] private string _puntoUnidad = "";
        /// <summary>
        /// Min and max are kept as typed text, and nothing here parses them.
        /// </summary>
        [ObservableProperty] private string _puntoMinTxt = "";
        [ObservableProperty] private string _puntoMaxTxt = "";
        /// <summary>
        /// Starts true, unlike the other flags, which start false.
        /// </summary>
        [ObservableProperty] private bool _puntoActivo = true;
        [ObservableProperty] private string _puntoError = "";

        [ObservableProperty] private bool _soloAbiertas;
        [ObservableProperty] private bool _ncAbierta;
    }
}
