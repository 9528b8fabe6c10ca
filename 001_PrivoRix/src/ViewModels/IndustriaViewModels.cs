using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Tarjeta KPI del tablero "Mi planta"; el clic en la tarjeta lleva a Destino.
/// </summary>
public class KpiPlantaRow
{
    public KpiPlantaRow(string titulo, string valor, string detalle, IBrush color, string destino, string iconoKey)
    {
        Titulo = titulo; Valor = valor; Detalle = detalle; Color = color; Destino = destino; IconoKey = iconoKey;
    }

    public string Titulo { get; init; } = "";
    public string Valor { get; init; } = "";
    public string Detalle { get; init; } = "";
    public IBrush Color { get; init; } = Paleta.Texto;
    /// <summary>Destino del clic en el KPI; "" = sin navegación.</summary>
    public string Destino { get; init; } = "";
    public bool PuedeIr { get; init; }
    /// <summary>Llave de IconoEtapaGeo (Geometries.cs).</summary>
    public string IconoKey { get; init; } = "IconGraficoMultiple";
    public StreamGeometry? Icono => IconoEtapaGeo.De(IconoKey);
    /// <summary>
    /// Only solid brushes get a tinted background, at 15% opacity of the same color; gradients and
    /// other brushes fall back to FondoGris.
    /// </summary>
    public IBrush Fondo => (Color as ISolidColorBrush) is { } s
        ? new ImmutableSolidColorBrush(s.Color, 0.15) : Paleta.FondoGris;
}

/// <summary>Fila del tablero de avisos de industria, coloreada por urgencia.</summary>
public class AvisoTableroRow
{
    /// <summary>
    /// Must be set at creation; every other member reads from it and fails while it is null.
    /// </summary>
    public AvisosIndustriaService.Aviso A { get; init; } = null!;
    public string Titulo => A.Titulo;
    public string Detalle => A.Detalle;
    /// <summary>
    /// Urgent notices use red for dot and background, all others amber.
    /// </summary>
    public IBrush Punto => A.Urgente ? Paleta.Rojo : Paleta.Ambar;
    public bool PuedeIr { get; init; }
    /// <summary>Llave de IconoEtapaGeo (Geometries.cs) del aviso.</summary>
    public StreamGeometry? Icono => IconoEtapaGeo.De(A.Icono);
    public IBrush Fondo => A.Urgente ? Paleta.FondoRojo : Paleta.FondoAmbar;
}
