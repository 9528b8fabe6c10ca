/*
 * Holds observable state for a terrain-management view: status text, a date range, report filters,
 * hex color strings for report indicators, and the fields of task and finish modals. Each
 * [ObservableProperty] field makes the CommunityToolkit source generator emit a public property
 * (for example _kIngresos becomes KIngresos) that raises change notifications when it is set to a
 * different value.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Colors are CSS-style hex strings; a bound view receives the new value whenever one is
    /// reassigned.
    /// </summary>
    [ObservableProperty] private string _kAnPlanosSub = "#22c55e";
    [ObservableProperty] private string _anVacio = "#fde68a";
    [ObservableProperty] private int _pestania = 0;
    /// <summary>
    /// Paired with EstadoEsError, which starts false, so the initial status counts as a normal
    /// message rather than an error.
    /// </summary>
    [ObservableProperty] private string _estado = "Listo — elegí un día en el calendario";
    [ObservableProperty] private bool _estadoEsError = false;
    /// <summary>
    /// Both dates start null, leaving the range open until assigned.
    /// </summary>
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;

    // === TAB Reportes ===
    [ObservableProperty] private ComboItem? _obraFiltro;
    [ObservableProperty] private ComboItem? _trabajadorFiltro;
    [ObservableProperty] private bool _mostrarTodas;
    [ObservableProperty] private string _kIngresos = "#22c55e";
    [ObservableProperty] private string _kCostos = "#ef4444";
    [ObservableProperty] private string _kUtilidad = "#22c55e";
    [ObservableProperty] private string _kMargen = "#3b82f6";
    [ObservableProperty] private string _kCentros = "#6366f1";
    [ObservableProperty] private string _kTareasAbiertas = "#f59e0b";
    [ObservableProperty] private string _kTareasAtrasadas = "#ef4444";
    [ObservableProperty] private string _kTareasTerminadas = "#22c55e";
    [ObservableProperty] private string _kCumplimiento = "#22c55e";
    [ObservableProperty] private string _kPorRevisar = "#ef4444";
    [ObservableProperty] private string _kMontoPorRevisar = "#ef4444";
    [ObservableProperty] private string _kAprobado = "#22c55e";
    [ObservableProperty] private string _kMejor = "#22c55e";

    // === MODAL Tarea ===
    [ObservableProperty] private bool _tareaAbierta;
    [ObservableProperty] private string _tareaTitulo = "Nueva tarea";
    [ObservableProperty] private ComboItem? _tObra;
    [ObservableProperty] private ComboItem? _tTrabajador;
    /// <summary>
    /// Starts as a dash rather than empty text.
    /// </summary>
    [ObservableProperty] private string _tCargo = "—";
    [ObservableProperty] private string _tTitulo = "";
    [ObservableProperty] private string _tDetalle = "";
    [ObservableProperty] private DateTime? _tFecha;
    /// <summary>
    /// Hours are stored as typed text, not as a number.
    /// </summary>
    [ObservableProperty] private string _tHoras = "";
    [ObservableProperty] private string _tError = "";

    // === MODAL Terminar ===
    [ObservableProperty] private bool _terminarAbierto;
    [ObservableProperty] private string _terminarTitulo = "";
}
