/*
 * Wraps one PersonasPlantaService.Hecho as a display row, deriving its time text, order label and
 * brushes from the event's fields.
 */
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public sealed class HechoRow
{
    public PersonasPlantaService.Hecho H { get; init; } = null!;
    public bool VariosDias { get; init; }
    /// <summary>
    /// The day-month prefix appears only when VariosDias is set, e.g. "14-03 08:05" rather than
    /// "08:05".
    /// </summary>
    public string Hora => VariosDias ? H.Cuando.ToString("dd-MM HH:mm") : H.Cuando.ToString("HH:mm");
    public string Tipo => H.Tipo;
    public string Texto => H.Texto;
    /// <summary>
    /// With Numero 4 and a stage this gives "N° 4 · stage"; without Numero only the stage, which
    /// may be empty.
    /// </summary>
    public string Orden => H.Numero is not null
        ? $"N° {H.Numero}" + (H.Etapa.Length > 0 ? " · " + H.Etapa : "")
        : H.Etapa;
    public Avalonia.Media.IBrush EtapaColor
        => IconoEtapaGeo.Pincel(H.Color.Length > 0 ? H.Color : "#9AA0A6", 1.0);
    /// <summary>
    /// Malo overrides the type colour; unlisted types get amber.
    /// </summary>
    public Avalonia.Media.IBrush TipoColor => H.Malo ? Paleta.Rojo : H.Tipo switch
    {
        "Empezó" => Paleta.Azul,
        "Terminó" => Paleta.Gris,
        "Tarea" => Paleta.Verde,
        "Control" => Paleta.Verde,
        _ => Paleta.Ambar
    };
}
