using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un material de la obra: lo entregado, lo devuelto y lo que queda en obra.</summary>
public class MaterialObraRow
{
    public ObrasService.MaterialObra M { get; init; }

    public string Nombre => M.Nombre;
    public string Codigo => M.Codigo;
    public string Unidad => M.Unidad;
    public string EntregadoTxt => N(M.Entregado);
    /// <summary>
    /// A value of zero or below shows a dash rather than a number; only positive returns are
    /// printed.
    /// </summary>
    public string DevueltoTxt => M.Devuelto > 0 ? N(M.Devuelto) : "—";
    public string EnObraTxt => N(M.EnObra);
    public string CostoTxt => "$" + InvComun.N0(M.Costo);
    public string UltimoTxt => M.Ultimo.ToString("dd-MM-yyyy");
    /// <summary>Solo lo que de verdad está en la obra se puede devolver.</summary>
    public bool PuedeDevolver => M.EnObra > 1e-9;

    /// <summary>
    /// Up to two decimals, grouped thousands, with the shared culture so separators match the rest
    /// of the grids.
    /// </summary>
    private static string N(double v) => v.ToString("#,##0.##", InvComun.Cl);
}
