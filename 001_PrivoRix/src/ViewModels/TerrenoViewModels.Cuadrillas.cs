using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
// Alias para evitar colisión con TerrenoService.Cuadrilla y TerrenoService.ItemColeccion.
using Svc = PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila de una cuadrilla en la lista del panel: expone propiedades de presentación y los
/// brushes de estado con los que se colorea la celda 'Estado'.
/// </summary>
public class CuadrillaRow
{
    /// <summary>
    /// Every getter below reads C without a null check, so C must be set in the initializer before
    /// the row is bound.
    /// </summary>
    public Svc.Cuadrilla C { get; init; } = null!;
    public string Nombre      => C.Nombre;
    /// <summary>
    /// An empty line shows as a dash instead of a blank cell. A null value would throw here.
    /// </summary>
    public string Linea       => C.Linea.Length > 0          ? C.Linea              : "—";
    public string Maestro     => C.MaestroNombre;
    public string Ayudantes   => C.Ayudantes.Length > 0      ? C.Ayudantes          : "—";
    /// <summary>
    /// The head count comes from Miembros, not from the leader and helper text shown beside it.
    /// </summary>
    public int    Personas    => C.Miembros.Count;
    public string Estado      => C.Activa                    ? "ACTIVA" : "INACTIVA";
    /// <summary>
    /// Estado and both brushes key off Activa, so text and colours always agree.
    /// </summary>
    public IBrush EstadoFg    => C.Activa                    ? Paleta.Verde    : Paleta.Gris;
    public IBrush EstadoBg    => C.Activa                    ? Paleta.FondoVerde : Paleta.FondoGris;
}

/// <summary>
/// Fila del editor de miembros de una cuadrilla: qué persona está en la cuadrilla y con qué rol.
/// </summary>
public partial class MiembroFila : ObservableObject
{
    /// <summary>
    /// The toolkit generates Persona and Rol properties that raise change notifications. Both start
    /// as null!, so the creator must assign them.
    /// </summary>
    [ObservableProperty] private PrivoRix.Models.ComboItem _persona = null!;
    [ObservableProperty] private ComboItemTexto _rol = null!;
}

/// <summary>
/// Pareja id + nombre de un producto.
/// </summary>
public class ItemColeccion
{
    public long ProductoId { get; init; }
    public string Nombre   { get; init; } = "";
}
