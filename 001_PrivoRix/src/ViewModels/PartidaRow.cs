using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una partida del presupuesto en la grilla: del capítulo, la partida o la
/// subpartida. La sangría la da el código del ítem (1, 1.3, 1.3.2).</summary>
public class PartidaRow
{
    public ObrasService.Partida P { get; init; }

    public string Item => P.Item;
    public string Descripcion => P.Adicional ? P.Descripcion + "  · adicional" : P.Descripcion;

    /// <summary>0 capítulo, 1 partida, 2 subpartida.</summary>
    public int Nivel => ObrasService.NivelItem(P.Item);

    /// <summary>Sangría: el capítulo más a la izquierda, cada nivel un poco más adentro.</summary>
    public Thickness Sangria => new(12 + Nivel * 22, 0, 8, 0);

    /// <summary>Si el ítem tiene subpartidas debajo.</summary>
    public bool TieneSubpartidas { get; init; }

    /// <summary>Capítulos y partidas con hijos un poco más marcados que sus hojas.</summary>
    public FontWeight Peso => TieneSubpartidas ? FontWeight.SemiBold : FontWeight.Normal;

    /// <summary>Ayuda del botón “subpartida de aquí”: el código de la partida que sirve de
    /// plantilla, para que se entienda qué se desglosa.</summary>
    public string AyudaSub => "Agregar una subpartida de la " + P.Item;

    /// <summary>A la adicional no se le cuelgan subpartidas.</summary>
    public bool AdmiteSub => !P.Adicional && !ObrasService.ClaveItem(P.Item).StartsWith('~');
    public string Unidad => P.Unidad;
    public string CantidadTxt => P.Cantidad.ToString("#,##0.##", InvComun.Cl);
    /// <summary>
    /// Without any APU inputs there is no direct unit cost to show, so a dash replaces the zero.
    /// </summary>
    public string CduTxt => P.Apu.Count > 0 ? "$" + InvComun.N0(P.CostoDirectoUnit) : "—";
    /// <summary>
    /// A pencil mark flags a unit price that was set by hand instead of derived.
    /// </summary>
    public string PuTxt => "$" + InvComun.N0(P.PrecioUnit) + (P.PrecioManual != null ? " ✎" : "");
    public string TotalTxt => "$" + InvComun.N0(P.Total);
    /// <summary>
    /// One decimal at most: 42.5 shows "42.5 %", 40 shows "40 %"; no progress shows a dash.
    /// </summary>
    public string AvanceTxt => P.AvancePct is { } a ? a.ToString("0.#") + " %" : "—";
    /// <summary>
    /// A start without an end still shows the start, with a dash for the end; no start shows only a
    /// dash.
    /// </summary>
    public string PlazoTxt => P.Inicio is { } i
        ? i.ToString("dd-MM") + " al " + (P.Fin is { } f ? f.ToString("dd-MM") : "—")
        : "—";
}
