/*
 * Builds per-branch sales rankings for four tabs, which share one loader and differ only in the
 * metric and in whether rows are grouped by product, category or subcategory. Choosing a tab runs
 * a query for that tab's date range and top count, then replaces the tab's blocks, one per branch.
 * Each block carries a callback that builds a pie chart from the rows the user marks. An external
 * refresh reloads the current tab, but only after the first two seconds and only while no dialog
 * or per-block selection is active.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Ranking de Productos o de Categorías/Subcategorías — todas las sucursales
/// a la vez. Igual las 4 pestañas: solo cambia la consulta que alimenta las tortas.</summary>
public partial class ReporteRankingProductosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public DialogoInv Dialogo { get; } = new();
    private readonly DateTime _abiertaEn;
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["ventas", "ventas_detalles", "productos", "categorias",
         "subcategorias", "sucursales"];

    public List<RankingPestania> Pestanias { get; }

    [ObservableProperty] private int _pestania;

    public ReporteRankingProductosViewModel()
    {
        // The third and fourth tabs both use the "ventas" metric, so their totals are amounts and
        // not units.
        Pestanias =
        [
            new("Ranking Productos Unidades", "Productos más vendidos", "unidades",
                "producto", Cargar),
            new("Ranking Productos por Ventas", "Productos por Ventas", "ventas",
                "producto", Cargar),
            new("Ranking de Categorías", "Categorías por Unidades", "ventas",
                "categoria", Cargar),
            new("Ranking de Subcategorías", "Subcategorías por Unidades", "ventas",
                "subcategoria", Cargar),
        ];
        foreach (var p in Pestanias) p.Listo = true;
        // The first tab is loaded before `_abiertaEn` is set, so the query time counts toward the
        // two-second window in `Refrescar`.
        Cargar(Pestanias[0]);
        _abiertaEn = DateTime.Now;
    }

    partial void OnPestaniaChanged(int value)
    {
        // An index outside the list is ignored and keeps the blocks already shown.
        if (value >= 0 && value < Pestanias.Count) Cargar(Pestanias[value]);
    }

    /// <summary>
    /// True only when no dialog is open and every block on the current tab reports no selection of
    /// its own. A tab with no blocks also counts as true.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto &&
        Pestanias[Math.Clamp(Pestania, 0, Pestanias.Count - 1)]
            .Bloques.All(b => b.SinSeleccionPropia);
    public void Refrescar()
    {
        // Refresh calls in the first two seconds after opening do nothing, since the constructor
        // has just loaded.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar(Pestanias[Math.Clamp(Pestania, 0, Pestanias.Count - 1)]);
    }

    public static List<FilaRanking> Consultar(string metrica, string tipo,
                                              DateTime desde, DateTime hasta, int top)
    {
        // The "ventas" metric sums price times quantity. Any other metric string sums units.
        string total = metrica == "ventas"
            ? "SUM(vd.precio_unitario * vd.cantidad)" : "SUM(vd.cantidad)";
        // A category comes from the subcategory's category and falls back to the product's own
        // category. Rows with neither are grouped under id 0. Any unknown type is treated as
        // product.
        var (key, nombre, extra) = tipo switch
        {
            "categoria" =>
                ("COALESCE(c.id, 0)",
                 "COALESCE(c.nombre, 'Sin categoría')",
                 @"LEFT JOIN subcategorias sc ON sc.id = p.subcategoria_id
                  LEFT JOIN categorias c ON c.id = COALESCE(sc.categoria_id, p.categoria_id)"),
            "subcategoria" =>
                ("COALESCE(sc.id, 0)",
                 "COALESCE(sc.nombre, 'Sin subcategoría')",
                 "LEFT JOIN subcategorias sc ON sc.id = p.subcategoria_id"),
            _ => ("p.id", "p.nombre", ""),
        };
        using var con = Data.Db.Open();
        // Ends are inclusive, because `date(v.fecha)` is compared as text against the yyyy-MM-dd
        // parameters. Sale documents that are voided, in any case or with padding, and deleted
        // rows are left out.
        return Data.Db.Query(con, $@"
            SELECT {key} AS prod_id, {nombre} AS prod, s.nombre AS sucursal, {total} AS total
              FROM ventas_detalles vd
              JOIN ventas v ON v.id = vd.venta_id AND v.es_venta = 1
              JOIN productos p ON p.id = vd.producto_id
              {extra}
              JOIN sucursales s ON s.id = v.sucursal_id
             WHERE date(v.fecha) BETWEEN $desde AND $hasta
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND COALESCE(v.borrado, 0) = 0
             GROUP BY {key}, s.id
             ORDER BY s.nombre, total DESC",
            ("$desde", desde.ToString("yyyy-MM-dd")),
            ("$hasta", hasta.ToString("yyyy-MM-dd")))
            .Select(r => new FilaRanking(Convert.ToInt64(r["prod_id"] ?? 0L),
                Convert.ToString(r["prod"]) ?? "", Convert.ToString(r["sucursal"]) ?? "",
                r["total"] is null or DBNull ? 0d : Convert.ToDouble(r["total"],
                    System.Globalization.CultureInfo.InvariantCulture)))
            .GroupBy(f => f.Sucursal, StringComparer.Ordinal)
            .SelectMany(g => g.OrderByDescending(f => f.Total).Take(top))
            .ToList();
    }

    private void Cargar(RankingPestania p)
    {
        var hoy = DateTime.Today;
        // A tab with no dates set runs from the 1st of the current month through today.
        var desde = p.Desde ?? new DateTime(hoy.Year, hoy.Month, 1);
        var hasta = p.Hasta ?? hoy;
        List<FilaRanking> filas;
        try { filas = Consultar(p.Metrica, p.Tipo, desde, hasta, p.Top); }
        catch (Exception e) { Dialogo.Avisar(e.Message.Length > 0 ? e.Message : "Error"); return; }
        var encNombre = p.Tipo switch
        {
            "categoria" => "Categoría",
            "subcategoria" => "Subcategoría",
            _ => "Producto",
        };
        var encCantidad = p.Tipo == "producto" && p.Metrica == "unidades"
            ? "Unids." : "Venta";
        // Only the product-by-units tab omits the total and shows "Unids." as the quantity header.
        var conTotal = !(p.Metrica == "unidades" && p.Tipo == "producto");
        // GroupBy keeps the query's order by branch name, so blocks appear alphabetically by
        // branch.
        p.Bloques = filas.GroupBy(f => f.Sucursal, StringComparer.Ordinal)
            .Select(g => new RankingBloque(g.Key, encNombre, encCantidad, conTotal,
                g.Select(f => new RankingFila { Nombre = f.Nombre, Total = f.Total }).ToList(),
                marcadas => RankingBloque.Torta(marcadas)))
            .ToList();
    }

    public record FilaRanking(long Id, string Nombre, string Sucursal, double Total);
}
