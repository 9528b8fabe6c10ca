using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un punto de los que le cuentan al que entra por primera vez.</summary>
public record PracticaPunto(string IconoKey, string Titulo, string Texto)
{
    /// <summary>El dibujo del punto, ya resuelto contra el tema ACTIVO.</summary>
    public Avalonia.Media.StreamGeometry? Icono =>
        Avalonia.Application.Current!
            .TryGetResource(IconoKey, null, out var r) && r is Avalonia.Media.StreamGeometry g ? g : null;
}

/// <summary>
/// Explica la planta de práctica: qué es, por qué está separada del trabajo y
/// la confirmación antes de volver a armarla.
/// </summary>
public partial class PlantaPracticaViewModel : ViewModelBase
{
    /// <summary>Lo que le cuentan al que entra: datos, tiempo, aislamiento y confianza.</summary>
    public System.Collections.Generic.IReadOnlyList<PracticaPunto> Puntos { get; } =
    [
        new("IconEdificio", "15 industrias de ejemplo",
            "Panadería, quesería, cecinas, conservas, chocolatería, cervecería, salmón, plásticos, " +
            "mueblería, imprenta, textil, ventanas, metalmecánica, limpieza y alimento animal."),
        new("IconCalendario", "5 semanas de historia",
            "Órdenes terminadas con sus tiempos, controles, lotes, mermas y paradas, y la planta en " +
            "marcha hoy: hay de todo para mirar."),
        new("IconEscudoOk", "Separada de tu Gescom",
            "Otra ventana con su propia base: sin nube, sin SII, sin tienda. Lo que hagas ahí no llega " +
            "a tus equipos ni a tus clientes."),
        new("IconTendencia", "Prueba sin miedo",
            "Crea órdenes, mide, reclama, audita, reparte el trabajo… y cuando quieras, «Empezar de " +
            "nuevo» la deja como recién armada."),
    ];

    /// <summary>
    /// Read straight from PlantaPractica on every get; nothing here raises PropertyChanged, so the
    /// view sees a change in Activa only when it re-reads the binding.
    /// </summary>
    public bool EnPractica => PlantaPractica.Activa;
    public bool FueraDePractica => !PlantaPractica.Activa;

    /// <summary>Desde cuándo está armada la que hay (vacío si no se ha abierto ninguna).</summary>
    public string Desde => PlantaPractica.PreparadaEl() is { } h
        ? $"Esta planta se armó el {h:dd-MM-yyyy} a las {h:HH:mm}."
        : "";

    /// <summary>El primer click confirma con el botón rojo; el segundo da el permiso.</summary>
    [ObservableProperty] private bool _confirmando;

    /// <summary>Pista debajo del botón; rojo solo si nació de un error real.</summary>
    [ObservableProperty] private string _estado = "";

    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Whatever Abrir returns is shown as the hint: a non-null string is an error and turns the
    /// hint red, null means the window is being opened.
    /// </summary>
    [RelayCommand]
    private void Abrir()
    {
        // Call once and keep the result, so the text and the error flag always agree.
        string? error = PlantaPractica.Abrir();
        Estado = error ?? "Se está abriendo la planta de práctica en otra ventana (la primera vez tarda menos de un minuto en armarse).";
        EstadoEsError = error != null;
    }

    /// <summary>
    /// Only arms the confirmation; nothing is reset until EmpezarDeNuevo runs.
    /// </summary>
    [RelayCommand]
    private void PedirEmpezar() => Confirmando = true;

    [RelayCommand]
    private void CancelarEmpezar() => Confirmando = false;

    /// <summary>
    /// Confirmando is not cleared here, so the confirmation stays up unless the view resets it.
    /// </summary>
    [RelayCommand]
    private void EmpezarDeNuevo() => PlantaPractica.EmpezarDeNuevo();
}
