using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una fila de la vista — obra o persona — con lo programado y lo real ya comparados.
/// </summary>
public sealed class FilaHhComparada
{
    public TerrenoService.HhComparada H { get; init; } = null!;

    public bool VerCostos { get; init; }

    public bool EsPersona { get; init; }

    public string Nombre => H.Nombre;
    public string Detalle => H.Detalle;

    /// <summary>
    /// Zero prints as a dash rather than "0", so empty cells read as "nothing here". The format
    /// keeps at most one decimal, so 7.25 h shows with a single decimal digit.
    /// </summary>
    private static string N(double v) => v == 0 ? "—" : v.ToString("#,##0.#", InvComun.Cl);

    public double Prog => H.Prog;
    public string ProgOrdTxt => N(H.ProgOrd);
    public string ProgExtTxt => N(H.ProgExt);
    public string ProgTxt    => N(H.Prog);

    public double Real => H.Real;
    public string RealOrdTxt => N(H.RealOrd);
    public string RealExtTxt => N(H.RealExt);
    public string RealTxt    => N(H.Real);

    public double Diferencia => H.Diferencia;
    /// <summary>
    /// The dash appears only when both sides are zero. A row with hours whose difference nets to
    /// zero still shows "0".
    /// </summary>
    public string DiferenciaTxt => H.Prog == 0 && H.Real == 0
        ? "—" : (H.Diferencia > 0 ? "+" : "") + H.Diferencia.ToString("#,##0.#", InvComun.Cl);

    /// <summary>Verde calza con lo programado; rojo se pasó; ámbar quedó corto.</summary>
    public IBrush DiferenciaFg =>
        Math.Abs(H.Diferencia) < 0.05 ? Paleta.Verde : H.Diferencia > 0 ? Paleta.Rojo : Paleta.Ambar;

    public double Pct => H.Pct;
    /// <summary>
    /// The percentage needs something scheduled to compare against, so it shows a dash whenever
    /// Prog is zero.
    /// </summary>
    public string PctTxt => H.Prog > 0 ? H.Pct.ToString("0", InvComun.Cl) + " %" : "—";

    public double CostoProg => H.CostoProg;
    /// <summary>
    /// Costs show as a dash both for users without the cost permission and when the amount is zero.
    /// </summary>
    public string CostoProgTxt => VerCostos && H.CostoProg > 0 ? TerrenoComun.Pesos(H.CostoProg) : "—";
    public double CostoReal => H.CostoReal;
    public string CostoRealTxt => VerCostos && H.CostoReal > 0 ? TerrenoComun.Pesos(H.CostoReal) : "—";

    public int DiasProg => H.DiasProg;
    public int DiasReal => H.DiasReal;
    public int DiasSinMarcar => H.DiasSinMarcar;

    /// <summary>“—” cuando todos quedaron marcados: el guion dice “nada que reparar”.</summary>
    public string DiasSinMarcarTxt => H.DiasSinMarcar > 0 ? H.DiasSinMarcar.ToString() : "—";

    /// <summary>
    /// Red only when at least one scheduled day has no attendance mark; otherwise gray.
    /// </summary>
    public IBrush SinMarcarFg => H.DiasSinMarcar > 0 ? Paleta.Rojo : Paleta.Gris;
}
