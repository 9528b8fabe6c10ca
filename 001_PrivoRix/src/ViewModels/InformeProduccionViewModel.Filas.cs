/*
 * Wraps the service's report rows for the production report grids, with one class per report. Each
 * class holds the record in F and turns its numbers into display text, using InvComun.Cl formats,
 * N0 for money and a dash for missing or zero values. Margin colors come from
 * InformeProduccionViewModel.ColorMargen. Some raw numbers (Valor, Ganancia, Costo) are also
 * exposed as plain doubles next to their text.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del reporte "Por producto" (costo y ganancia reales).</summary>
public sealed class InfProductoRow
{
    /// <summary>
    /// Must be set in the object initializer; every property below reads from it.
    /// </summary>
    public required InformeProduccionService.FilaProducto F { get; init; }
    /// <summary>
    /// Unit suffix with a leading space, or empty when the product has no unit, so quantities never
    /// end in a stray space.
    /// </summary>
    private string U => F.Unidad.Length > 0 ? " " + F.Unidad : "";
    public string Producto => F.Producto;
    public string ProducidoTxt => F.Producido.ToString("#,##0.##", InvComun.Cl) + U;
    /// <summary>
    /// A zero quantity for clients is shown as a dash, as Local does below.
    /// </summary>
    public string ClientesTxt => F.Clientes > 0 ? F.Clientes.ToString("#,##0.##", InvComun.Cl) + U : "—";
    public string LocalTxt => F.Local > 0 ? F.Local.ToString("#,##0.##", InvComun.Cl) + U : "—";
    public string ValorTxt => "$" + InvComun.N0(F.Valor);
    public string CostoTxt => "$" + InvComun.N0(F.Costo);
    public string GananciaTxt => "$" + InvComun.N0(F.Ganancia);
    /// <summary>
    /// A null margin shows as a dash instead of a percentage.
    /// </summary>
    public string MargenTxt => F.Margen is { } m ? m.ToString("0.0", InvComun.Cl) + " %" : "—";
    public IBrush MargenFg => InformeProduccionViewModel.ColorMargen(F.Margen);
    /// <summary>
    /// The percentage in brackets is added only when PorcMerma has a value; with no waste the whole
    /// cell is a dash.
    /// </summary>
    public string MermaTxt => F.Merma > 0
        ? F.Merma.ToString("#,##0.##", InvComun.Cl) + U + (F.PorcMerma is { } p ? " (" + p.ToString("0.0", InvComun.Cl) + " %)" : "")
        : "—";
    public double Valor => F.Valor;
    public double Ganancia => F.Ganancia;
}

/// <summary>Fila del reporte "Por cliente".</summary>
public sealed class InfClienteRow
{
    public required InformeProduccionService.FilaCliente F { get; init; }
    public string Cliente => F.Cliente;
    public int Ordenes => F.Ordenes;
    public string Cantidad => F.Cantidad;
    public string ValorTxt => "$" + InvComun.N0(F.Valor);
    public string CostoTxt => "$" + InvComun.N0(F.Costo);
    public string GananciaTxt => "$" + InvComun.N0(F.Ganancia);
    public string MargenTxt => F.Margen is { } m ? m.ToString("0.0", InvComun.Cl) + " %" : "—";
    public IBrush MargenFg => InformeProduccionViewModel.ColorMargen(F.Margen);
    public string ParticipacionTxt => F.Participacion.ToString("0.0", InvComun.Cl) + " %";
    /// <summary>
    /// Local production has no invoiced amount, so it shows a dash; Peso also draws those rows in
    /// normal weight while client rows are semibold.
    /// </summary>
    public string FacturadoTxt => F.EsLocal ? "—" : "$" + InvComun.N0(F.Facturado);
    public double Valor => F.Valor;
    public double Ganancia => F.Ganancia;
    public FontWeight Peso => F.EsLocal ? FontWeight.Normal : FontWeight.SemiBold;
}

/// <summary>Fila del reporte "Por día".</summary>
public sealed class InfDiaRow
{
    public required InformeProduccionService.FilaDia F { get; init; }
    /// <summary>
    /// Date in day-month-year order, followed by the weekday abbreviation from InvComun.Cl's
    /// calendar names.
    /// </summary>
    public string Fecha => F.Fecha.ToString("dd-MM-yyyy") + " · " + InvComun.Cl.DateTimeFormat.GetAbbreviatedDayName(F.Fecha.DayOfWeek);
    public int Ordenes => F.Ordenes;
    public string Cantidad => F.Cantidad;
    public string ValorTxt => "$" + InvComun.N0(F.Valor);
    public string CostoTxt => "$" + InvComun.N0(F.Costo);
    public string GananciaTxt => "$" + InvComun.N0(F.Ganancia);
}

/// <summary>Fila del reporte "Insumos usados".</summary>
public sealed class InfInsumoRow
{
    public required InformeProduccionService.FilaInsumo F { get; init; }
    public string Insumo => F.Insumo;
    /// <summary>
    /// Consumption keeps up to three decimals, one more than the product quantities, and drops
    /// trailing zeros.
    /// </summary>
    public string ConsumoTxt => F.Consumo.ToString("#,##0.###", InvComun.Cl) + (F.Unidad.Length > 0 ? " " + F.Unidad : "");
    public string CostoTxt => "$" + InvComun.N0(F.Costo);
    public double Costo => F.Costo;
}
