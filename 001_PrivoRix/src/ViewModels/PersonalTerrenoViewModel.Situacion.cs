using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila de la grilla SITUACIÓN ACTUAL — cada trabajador según su estado de
/// jornada más reciente en su obra actual.
/// </summary>
public partial class SituacionRow : ObservableObject
{
    public string? Iniciales { get; init; }
    public byte[]? FotoBytes { get; set; }
    /// <summary>
    /// Depends on Foto, not FotoBytes, so it stays false until a Bitmap is assigned, even when the
    /// bytes are present.
    /// </summary>
    public bool TieneFoto => Foto != null;

    [ObservableProperty] private Bitmap? _foto;
    public string? Estado { get; init; }
    public IBrush? EstadoBg { get; init; }
    public IBrush? EstadoFg { get; init; }
    public string? Trabajador { get; init; }
    public string? Cargo { get; init; }
    public string? Obra { get; init; }

    /// <summary>Dispara la notificación de propiedad calculada para actualizar la burbuja.</summary>
    partial void OnFotoChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(TieneFoto));
    }
}

/// <summary>
/// ViewModel del portal Personal y Terreno: filtros de fecha, obra y trabajador,
/// contadores de estado y la grilla de situación actual.
/// </summary>
public partial class PersonalTerrenoViewModel : ObservableObject
{
    /// <summary>Filtro del selector fecha.</summary>
    private DateTime? _desde;
    public DateTime? Desde
    {
        get => _desde;
        // Raises the change every time it is set, even to the same value, so bindings always
        // refresh.
        set { _desde = value; OnPropertyChanged(nameof(Desde)); }
    }

    private DateTime? _hasta;
    public DateTime? Hasta
    {
        get => _hasta;
        set { _hasta = value; OnPropertyChanged(nameof(Hasta)); }
    }

    // Combos de los filtros (Obras + Trabajadores).
    [ObservableProperty] private List<ComboItem> _obras = new();
    [ObservableProperty] private ComboItem? _obraFiltro;
    [ObservableProperty] private List<ComboItem> _trabajadores = new();
    [ObservableProperty] private ComboItem? _trabajadorFiltro;

    // Pestaña activa del portal.
    [ObservableProperty] private int _pestania = 1;

    // Contadores "En obra / Colación / Salieron / Sin marca / Ausentes".
    [ObservableProperty] private string _kEnObra = "0";
    /// <summary>
    /// Counters are stored as display strings, not numbers, and start at "0" before any data is
    /// loaded.
    /// </summary>
    [ObservableProperty] private string _kColacion = "0";
    [ObservableProperty] private string _kSalieron = "0";
    [ObservableProperty] private string _kSinMarca = "0";
    [ObservableProperty] private string _kAusentes = "0";

    /// <summary>Grilla de situación actual por trabajador.</summary>
    public ObservableCollection<SituacionRow> Situaciones { get; } = new();

    public IRelayCommand BitacoraSemanalCommand { get; }
    public IRelayCommand NuevaNovedadCommand { get; }

    /// <summary>False si la sesión es Viewer: el portal Personal es read-only.</summary>
    public bool PuedeEditar => !IntegracionService.EsViewer(ApiClient.Current.ObraVersionId);

    // El modo Viewer cambia con la obra activa: el portal re-evalúa los botones de edición.
    public PersonalTerrenoViewModel()
    {
        BitacoraSemanalCommand = new RelayCommand(BitacoraSemanal);
        NuevaNovedadCommand = new RelayCommand(NuevaNovedad);
        // Re-raises PuedeEditar whenever the current client changes. Edit buttons bound to it then
        // re-check Viewer mode for the new ObraVersionId.
        ApiClient.CurrentChanged += (_, _) => OnPropertyChanged(nameof(PuedeEditar));
    }

    // ---- Commands de los presets de periodo ----
    // Source-gen genera PeriodoHoyCommand, PeriodoSemanaCommand, PeriodoMesCommand.
    [RelayCommand]
    private void PeriodoHoy()
    {
        // Today is midnight local time, so Desde equals Hasta and the range covers a single day.
        var hoy = DateTime.Today;
        Desde = hoy;
        Hasta = hoy;
    }

    [RelayCommand]
    private void PeriodoSemana()
    {
        var (desde, hasta) = SemanaActual();
        Desde = desde;
        Hasta = hasta;
    }

    [RelayCommand]
    private void PeriodoMes()
    {
        var hoy = DateTime.Today;
        // The range runs from day 1 to today, not to the month's end. On the 1st it is a single
        // day.
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
    }

    /// <summary>Lunes–domingo de la semana actual.</summary>
    private static (DateTime Desde, DateTime Hasta) SemanaActual()
    {
        var hoy = DateTime.Today;
        int dow = (int)hoy.DayOfWeek; // domingo=0
        // Moves back to Monday. On Wednesday (3) the offset is 1-3 = -2. On Sunday (0) it is -6,
        // so a Sunday counts as the end of its week, not the start.
        int offset = dow == 0 ? -6 : 1 - dow;
        var lunes = hoy.AddDays(offset);
        // Hasta is the Sunday six days after Monday, so it can fall in the future.
        return (lunes, lunes.AddDays(6));
    }
}
