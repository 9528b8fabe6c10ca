using System.Linq;
using AvaloniaColor = Avalonia.Media.Color;

namespace PrivoRix.ViewModels;
                   
/// <summary>
/// Un hecho de la línea de tiempo de la fábrica; <see cref="EsUltimo"/> resuelve si la
/// línea punteada lo sigue o no.
/// </summary>
public class EventoOrdenRow
{
    /// <summary>
    /// Required at construction by convention; every derived property dereferences it, so a row
    /// without E throws on first binding.
    /// </summary>
    public PrivoRix.Services.HistorialOrden.Evento E { get; init; } = null!;

    /// <summary>El último de la lista: su línea punteada no baja a ninguna parte.</summary>
    public bool EsUltimo { get; init; }

    /// <summary>
    /// Day and month only, no year: two events a year apart look identical.
    /// </summary>
    public string Hora => E.Cuando.ToString("dd-MM HH:mm");
    public string Titulo => E.Titulo;
    public string Detalle => E.Detalle;
    /// <summary>
    /// Assumes Detalle is never null; an empty string hides the detail line.
    /// </summary>
    public bool HayDetalle => E.Detalle.Length > 0;
    public Avalonia.Media.StreamGeometry? Icono => IconoEtapaGeo.De(E.Icono);
    public Avalonia.Media.IBrush Color => IconoEtapaGeo.Pincel(E.Color);
    /// <summary>
    /// Same color as the icon at 16% opacity, used as the soft background behind it.
    /// </summary>
    public Avalonia.Media.IBrush Fondo => IconoEtapaGeo.Pincel(E.Color, 0.16);
    public bool HayLinea => !EsUltimo;

    /// <summary>Los eventos de una orden con el último marcado para su línea punteada.</summary>
    public static System.Collections.Generic.List<EventoOrdenRow> De(long ordenId)
    {
        var hechos = PrivoRix.Services.HistorialOrden.De(ordenId);
        // Only the last index gets EsUltimo, so its dotted line is hidden; an empty history gives
        // an empty list.
        return hechos.Select((e, i) => new EventoOrdenRow { E = e, EsUltimo = i == hechos.Count - 1 })
                     .ToList();
    }
}
