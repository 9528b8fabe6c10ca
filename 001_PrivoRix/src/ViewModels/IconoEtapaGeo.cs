namespace PrivoRix.ViewModels;

/// <summary>Los dibujos de las etapas por su clave (StreamGeometry con x:Key).</summary>
public static class IconoEtapaGeo                
{
    /// <summary>
    /// El dibujo de un icono por su clave; nulo si no existe (la etapa se muestra sin icono).
    /// </summary>
    public static Avalonia.Media.StreamGeometry? De(string clave) =>
        Avalonia.Application.Current is { } app && app.TryGetResource(clave, null, out var r)
            ? r as Avalonia.Media.StreamGeometry
            : null;

    /// <summary>
    /// Pincel de color (el de la etapa, parseado) con la opacidad pedida; cae al acero si el
    /// color viene mal.
    /// </summary>
    public static Avalonia.Media.IBrush Pincel(string color, double opacidad = 1) =>
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Avalonia.Media.Color.TryParse(color, out var c) ? c : Avalonia.Media.Colors.SteelBlue, opacidad);
}

/// <summary>
/// Un punto de la línea de etapas: su nombre, su relleno, su borde y su ancho.
/// </summary>
public class PuntoEtapa                
{
    /// <summary>
    /// Defaults let a point be built with only some values set: no name, transparent fill, gray
    /// border, width 10.
    /// </summary>
    public string Nombre { get; init; } = "";
    public Avalonia.Media.IBrush Relleno { get; init; } = Avalonia.Media.Brushes.Transparent;
    public Avalonia.Media.IBrush Borde { get; init; } = Avalonia.Media.Brushes.Gray;
    public double Ancho { get; init; } = 10;
}
