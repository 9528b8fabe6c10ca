/*
 * Holds the event form state for the boards view model: the event class, the plan flag, combo
 * choices, non-conformity causes and chart data, plus computed flags the view binds to show or
 * hide sections. The generated observable properties raise change notices for the computed flags
 * named in their attributes, so a computed flag that reads a field must be listed on that field or
 * bound views go stale. Some change hooks chain on: a quick cause sets its non-conformity flag,
 * which refreshes EvVerInconveniente; picking an obra reloads its tasks; and picking a calendar
 * obra rebuilds the Gantt.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PrivoRix.ViewModels
{
    public partial class TablerosViewModel : ViewModelBase
    {
        /// <summary>
        /// Every flag listed here reads EvClase directly or through EvEsTarea, so a change of class
        /// re-evaluates all of them in one pass.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EvEsTarea))]
        [NotifyPropertyChangedFor(nameof(EvVerClases))]
        [NotifyPropertyChangedFor(nameof(EvEsCuadrilla))]
        [NotifyPropertyChangedFor(nameof(EvEsPersonal))]
        [NotifyPropertyChangedFor(nameof(EvEsPrivada))]
        [NotifyPropertyChangedFor(nameof(EvVerPlanilla))]
        [NotifyPropertyChangedFor(nameof(EvVerHasta))]
        [NotifyPropertyChangedFor(nameof(EvAyudaClase))]
        [NotifyPropertyChangedFor(nameof(EvVerPartida))]
        [NotifyPropertyChangedFor(nameof(EvVerCumplimiento))]
        [NotifyPropertyChangedFor(nameof(EvVerPersonal))]
        [NotifyPropertyChangedFor(nameof(EvVerCargarCuadrilla))]
        [NotifyPropertyChangedFor(nameof(EvVerLugares))]
        [NotifyPropertyChangedFor(nameof(EvVerTorreZona))]
        [NotifyPropertyChangedFor(nameof(EvVerInconveniente))]
        [NotifyPropertyChangedFor(nameof(EvCambioDia))]
        private string _evClase = "tarea"; // "tarea" | "cuadrilla" | "personal"
        public bool       EvEsTarea       => EvClase == "tarea";
        public bool       EvEsCuadrilla   => EvClase == "cuadrilla";
        public bool       EvEsPersonal    => EvClase == "personal";
        public bool       EvEsPrivada     => EvClase == "privada";

        // ── Evento planificación ──────────────────────────────────────────────
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EvVerPlanilla))]
        [NotifyPropertyChangedFor(nameof(EvVerHasta))]
        [NotifyPropertyChangedFor(nameof(EvVerClases))]
        [NotifyPropertyChangedFor(nameof(EvPuedeQuitar))]
        [NotifyPropertyChangedFor(nameof(EvTituloFijo))]
        [NotifyPropertyChangedFor(nameof(EvVerCumplimiento))]
        [NotifyPropertyChangedFor(nameof(EvAyudaClase))]
        [NotifyPropertyChangedFor(nameof(EvVerPartida))]
        [NotifyPropertyChangedFor(nameof(EvVerAsignar))]
        [NotifyPropertyChangedFor(nameof(EvVerLugares))]
        [NotifyPropertyChangedFor(nameof(EvVerTorreZona))]
        private bool _evEsPlan = false;
        [ObservableProperty] private string _evPlanResumen = "";
        [ObservableProperty] private string _evPlanDestino = "Todas las cuadrillas";
        [ObservableProperty] private bool _evPlanFechaFija = true;
        /// <summary>
        /// For a task that is not a plan, exactly one of EvVerPlanilla and EvVerHasta is true,
        /// chosen by whether EvRestriccion is "planificado"; for other classes or plans both are
        /// false.
        /// </summary>
        public bool EvVerPlanilla => EvEsTarea && !EvEsPlan && EvRestriccion == "planificado";
        public bool EvVerHasta    => EvEsTarea && !EvEsPlan && EvRestriccion != "planificado";

        // ── Combos para formularios de agregar/editar ─────────────────────────
        public ObservableCollection<ComboItem> EvCuadrillas { get; } = new();
        public ObservableCollection<ComboItem> EvTrabajadores { get; } = new();
        public ObservableCollection<ComboItem> EvListas { get; } = new();

        /// <summary>
        /// These stay null until the user picks an item from the matching collection above.
        /// </summary>
        [ObservableProperty] private ComboItem? _evCuadrilla;
        [ObservableProperty] private ComboItem? _evTrabajador;
        [ObservableProperty] private ComboItem? _evLista;
        [ObservableProperty] private int _evPrioridad = 3;
        [ObservableProperty] private double _evAvance = 0;
        [ObservableProperty] private string _evError = "";
        [ObservableProperty] private bool _evEditando = false;
        [ObservableProperty] private string _evAvanceNum = "0";
        /// <summary>
        /// Only entering edit mode changes the view, switching it to the Ficha tab; leaving edit
        /// mode keeps the current tab.
        /// </summary>
        partial void OnEvEditandoChanged(bool v) { if (v) EvVista = "Ficha"; }
        /// <summary>
        /// Parsing uses the invariant culture, so "12.5" gives 12.5 in any locale, and
        /// NumberStyles.Any also accepts "1,000" as 1000; text that fails to parse leaves EvAvance
        /// at its last value.
        /// </summary>
        partial void OnEvAvanceNumChanged(string v) { if (double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) EvAvance = d; }

        /// <summary>
        /// The class choices show only for tasks when EvAyudaClase is null or empty, so any help
        /// text for the class replaces them.
        /// </summary>
        public bool EvVerClases => EvEsTarea && string.IsNullOrEmpty(EvAyudaClase);

        // ── No Conformidades en formulario ────────────────────────────────────
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EvVerInconveniente))]
        private bool _evNcEmpresa = false;
        [ObservableProperty] private string _evCausaEmpresa = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EvVerInconveniente))]
        private bool _evNcMandante = false;
        [ObservableProperty] private string _evCausaMandante = "";
        [ObservableProperty] private string _evReprogramadaTxt = "";
        [ObservableProperty] private string? _evCausaEmpresaRapida = "";
        /// <summary>
        /// A non-blank quick cause turns the company non-conformity on; clearing it or entering
        /// only spaces turns it off again.
        /// </summary>
        partial void OnEvCausaEmpresaRapidaChanged(string? v) => EvNcEmpresa = !string.IsNullOrWhiteSpace(v);
        [ObservableProperty] private string? _evCausaMandanteRapida = "";
        partial void OnEvCausaMandanteRapidaChanged(string? v) => EvNcMandante = !string.IsNullOrWhiteSpace(v);

        // ── Inconveniente en Ficha ────────────────────────────────────────────
        public bool EvVerInconveniente => (EvNcEmpresa || EvNcMandante) && EvDetalle?.Restriccion != "planificado";
        
        /// <summary>
        /// States are trimmed and compared without case, so " terminada " matches; a missing detail
        /// or state matches neither, which shows the partida for any task.
        /// </summary>
        public bool EvVerPartida => EvEsTarea 
            && !string.Equals(EvDetalle?.Estado?.Trim(), "Ejecutada con avance", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(EvDetalle?.Estado?.Trim(), "Terminada", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This is the reverse of EvVerPartida for tasks, showing only once the state is executed
        /// with progress or finished, and never for plans.
        /// </summary>
        public bool EvVerCumplimiento =>   EvEsTarea && !EvEsPlan && (
                   string.Equals(EvDetalle?.Estado?.Trim(), "Ejecutada con avance", StringComparison.OrdinalIgnoreCase)
                || string.Equals(EvDetalle?.Estado?.Trim(), "Terminada",            StringComparison.OrdinalIgnoreCase));

        // Tareas planificadas (Buscar=1): título fijo y sin selección de tarea
        public bool EvTituloFijo  => EvRestriccion == "buscar";
        /// <summary>
        /// Removal is blocked for "buscar" tasks with a fixed title and for "planificado" tasks.
        /// </summary>
        public bool EvPuedeQuitar => !EvTituloFijo && EvRestriccion != "planificado";

        // ── Nombre obra en evento tarea ───────────────────────────────────────
        [ObservableProperty] private ComboItem? _evObra;
        /// <summary>
        /// Runs on every change, including a change to null, so the task list always follows the
        /// selected obra.
        /// </summary>
        partial void OnEvObraChanged(ComboItem? v) => LoadEvTareasDeObra();
        // ── Calendario: obra completa con ties ───────────────────────────────
        [ObservableProperty] private ComboItem? _calObra;
        partial void OnCalObraChanged(ComboItem? v) => EvCultivarGantt();
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GanttHhTxt))]
        private double _ganttHh = 0;
        /// <summary>
        /// Zero or negative hours show "0h", whole values show with no decimals ("8h"), and other
        /// values are rounded to one decimal in the current culture, so 2.46 shows "2.5h".
        /// </summary>
        public string GanttHhTxt => GanttHh <= 0 ? "0h" : GanttHh % 1 == 0 ? ((int)GanttHh) + "h" : GanttHh.ToString("F1") + "h";
        /// <summary>
        /// Both charts start as empty instances, so bindings have an object before any data is
        /// loaded.
        /// </summary>
        [ObservableProperty] private Grafico _graficoSemanas = new();
        [ObservableProperty] private Grafico _graficoCausas = new();
    }
}
