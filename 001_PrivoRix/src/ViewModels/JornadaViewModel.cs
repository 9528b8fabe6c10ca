using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una opción dentro de un paso de la jornada.
/// </summary>
public partial class OpcionJornada : ObservableObject
{
    public long Id { get; init; }
    public string Texto { get; init; } = "";

    /// <summary>Detalle opcional debajo del texto.</summary>
    public string Detalle { get; init; } = "";
    /// <summary>
    /// Empty by default, so this stays false unless an initializer supplies non-empty text.
    /// </summary>
    public bool TieneDetalle => Detalle.Length > 0;

    /// <summary>Clave que recuerda la respuesta.</summary>
    public string Clave { get; init; } = "";

    public bool EsPersona { get; init; }

    /// <summary>Indica si la opción está elegida.</summary>
    [ObservableProperty] private bool _elegida;

    public Bitmap? Foto { get; init; }
    /// <summary>
    /// Foto is init-only, so this value is fixed once the object is built.
    /// </summary>
    public bool TieneFoto => Foto != null;
    /// <summary>
    /// Computed on every read, but Texto is init-only, so the result never changes after
    /// construction.
    /// </summary>
    public string Iniciales => TerrenoComun.Iniciales(Texto);
}

/// <summary>Una casilla de la planilla aún sin terminar.</summary>
public class PendienteJornada
{
    /// <summary>
    /// Must be set in the initializer; the null! default only silences the compiler, and Item and
    /// Grupo dereference it on every read.
    /// </summary>
    public TerrenoService.Casillero C { get; init; } = null!;
    public string Item => C.Item;
    public string Grupo => C.Grupo;
}

/// <summary>Un material de la jornada.</summary>
public class MaterialJornada
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public string Detalle { get; init; } = "";
}
