using System;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila de mermas de la grilla.</summary>
public sealed class MermaRow
{
    public required MermasService.Merma M { get; init; }

    public long Id      => M.Id;
    public long Numero  => M.Numero;
    /// <summary>
    /// The stored date is parsed with the invariant culture; if parsing fails, the raw text is
    /// shown unchanged instead of blank.
    /// </summary>
    public string FechaTxt
        => DateTime.TryParse(M.Fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy") : M.Fecha;
    public string Producto    => M.Producto;
    /// <summary>
    /// The unit and its space are appended only when a unit exists, so no trailing space is left.
    /// </summary>
    public string CantidadTxt => M.Cantidad.ToString("#,##0.###", InvComun.Cl)
                                 + (M.Unidad.Length > 0 ? " " + M.Unidad : "");
    public string MotivoTxt   => MermasService.NombreMotivo(M.Motivo);
    public string CostoTxt    => "$" + InvComun.N0(M.Costo);
    public double Costo       => M.Costo;

    /// <summary>
    /// Empty parts are dropped before joining, so the separator never appears doubled or at either
    /// end. A cancelled loss appends its cancellation reason last.
    /// </summary>
    public string Detalle => string.Join(" · ", new[]
    {
        M.Cliente.Length > 0 ? M.Cliente : "",
        M.OrdenNumero is long o ? $"orden N° {o}" : "",
        M.Observaciones,
        M.Anulada ? "ANULADA: " + M.MotivoAnulacion : ""
    }.Where(x => x.Length > 0));

    public string Usuario      => M.Usuario;
    public bool   PuedeAnular  => !M.Anulada;
    /// <summary>
    /// Cancelled losses stay in the grid but are drawn at half opacity, and PuedeAnular turns false
    /// so they cannot be cancelled twice.
    /// </summary>
    public double Opacidad     => M.Anulada ? 0.50 : 1.0;
}

/// <summary>Fila del desglose «en qué productos se merma más».</summary>
public sealed class MermaProductoRow
{
    public required MermasService.PorProducto P { get; init; }

    public string Producto    => P.Producto;
    public string MermadoTxt  => P.Mermado.ToString("#,##0.###", InvComun.Cl)
                                 + (P.Unidad.Length > 0 ? " " + P.Unidad : "");
    /// <summary>Lo que se produjo de ese mismo producto; «—» si no hay registro de producción.</summary>
    public string ProducidoTxt => P.Producido <= 0 ? "—"
        : P.Producido.ToString("#,##0.###", InvComun.Cl) + (P.Unidad.Length > 0 ? " " + P.Unidad : "");
    /// <summary>Porcentaje mermado sobre lo producido; «—» si no hay datos de producción.</summary>
    public string PorcentajeTxt => P.Porcentaje is double pct
        ? pct.ToString("0.0", InvComun.Cl) + " %" : "—";
    /// <summary>Color del % según gravedad; gris si no hay porcentaje.</summary>
    public IBrush PorcentajeFg => P.Porcentaje switch
    {
        null => Paleta.Gris,
        >= 5.0 => Paleta.Rojo,
        >= 2.0 => Paleta.Ambar,
        _ => Paleta.Verde
    };
    public string CostoTxt    => "$" + InvComun.N0(P.Costo);
}

/// <summary>Fila del desglose por etapa (sector) en la pestaña Mermas.</summary>
public sealed class MermaEtapaRow
{
    public MermasService.PorEtapa E { get; init; }
    /// <summary>Costo total del resultado (denominador del %).</summary>
    public double Total { get; init; }

    public string Etapa  => E.Etapa;
    public string Centro => E.Centro;
    public string Motivo => E.MotivoPrincipal;
    public string Registros => E.Registros.ToString(InvComun.Cl);
    public string CostoTxt => "$" + InvComun.N0(E.Costo);
    /// <summary>
    /// Share of the result's total cost, rounded to a whole percent: a cost of 250 over a total of
    /// 1000 shows "25 %". A zero or negative total shows «—» rather than dividing by it.
    /// </summary>
    public string PctTxt => Total > 0 ? (E.Costo / Total * 100d).ToString("0", InvComun.Cl) + " %" : "—";
    /// <summary>
    /// Stages with no colour fall back to a fixed grey, so the brush never receives an empty
    /// string.
    /// </summary>
    public IBrush Pincel => IconoEtapaGeo.Pincel(E.Color.Length > 0 ? E.Color : "#9AA0A6", 1d);
}
