/*
 * Holds display data for dashboard shortcut tiles and recent-sale rows; each shortcut looks up its
 * icon by key in the application resources and builds three brushes from one hex color.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.ViewModels;

/// <summary>Un atajo del grid del dashboard.</summary>
public class AccesoItem
{
    public string Titulo { get; init; } = "";
    public string Detalle { get; init; } = "";
    /// <summary>Nombre del StreamGeometry del icono (recurso del tema).</summary>
    public string IconoKey { get; init; } = "";
    public string Destino { get; init; } = "";
    /// <summary>Color de énfasis en hex: "#4A90E2".</summary>
    public string Color { get; init; } = "#4A90E2";

    public StreamGeometry? Icono
    {
        get
        {
            // Returns null if the key is missing or the resource is not a StreamGeometry;
            // Application.Current must already be set.
            if (!Application.Current!.TryGetResource(IconoKey, null, out var recurso))
                return null;
            return recurso as StreamGeometry;
        }
    }

    /// <summary>
    /// Color.Parse throws on an invalid hex string, and every brush getter parses it again.
    /// </summary>
    private Avalonia.Media.Color Tono => Avalonia.Media.Color.Parse(Color);

    /// <summary>
    /// With "#4A90E2" this gives a 0.14-opacity fill, a 0.40 border and full-strength ink.
    /// </summary>
    public IBrush Fondo => new ImmutableSolidColorBrush(Tono, 0.14);
    public IBrush Borde => new ImmutableSolidColorBrush(Tono, 0.40);
    public IBrush Tinta => new ImmutableSolidColorBrush(Tono, 1.0);
}

public class VentaRecienteRow
{
    public string Hora { get; init; } = "";
    public string Documento { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Total { get; init; } = "";
}
