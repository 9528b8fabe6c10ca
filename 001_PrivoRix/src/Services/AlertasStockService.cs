using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Un producto cuyo stock (en la sucursal) cae en mínimo/crítico/máximo.</summary>
public sealed record AlertaStock(
    long ProductoId, string Codigo, string Nombre, double Stock, double Umbral,
    TipoAlertaStock Tipo, string Unidad);

/// <summary>
/// Cálculo centralizado de las alertas de stock por producto y sucursal. Los umbrales viven en
/// PRODUCTOS (stock_minimo / stock_critico / stock_maximo) y el stock real en INVENTARIOS por sucursal.
///
/// Jerarquía (el más grave gana): Crítico (stock ≤ critico, con critico &gt; 0) &gt; Bajo mínimo
/// (stock ≤ minimo, con minimo &gt; 0) &gt; Sobre máximo (stock &gt; maximo, con maximo &gt; 0). Cada producto
/// solo puede estar en una categoría; los umbrales que no aplican (≤ 0) se saltan.
/// </summary>
public static class AlertasStockService
{
    public static List<AlertaStock> Calcular(long sucursalId)
    {
        using var cn = Db.Open();
        return Calcular(cn, sucursalId);
    }

    /// <summary>
    /// Runs on the caller's connection and leaves it open; results are ordered by name, ignoring
    /// case.
    /// </summary>
    public static List<AlertaStock> Calcular(SqliteConnection cn, long sucursalId)
    {
        var alertas = new List<AlertaStock>();
        // A product with no inventory row for this branch counts as stock 0, so with a positive
        // critico or minimo it is flagged. The inner select exists so the outer WHERE can filter
        // on the computed stock alias.
        foreach (var d in Db.Query(cn, @"
            SELECT x.* FROM (
                SELECT p.id, p.codigo, p.nombre, p.stock_minimo, p.stock_critico, p.stock_maximo,
                       COALESCE(NULLIF(u.abreviatura, ''), u.nombre, '') AS unidad,
                       IFNULL(i.stock, 0) AS stock
                  FROM productos p
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                  LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
                 WHERE p.activo = 1 AND p.manejainventario = 1 AND COALESCE(p.es_pack, 0) = 0
                   AND COALESCE(p.borrado, 0) = 0) x
             WHERE (x.stock_critico > 0 AND x.stock <= x.stock_critico)
                OR (x.stock_minimo > 0 AND x.stock <= x.stock_minimo)
                OR (x.stock_maximo > 0 AND x.stock > x.stock_maximo)
             ORDER BY x.nombre COLLATE NOCASE", ("$s", sucursalId)))
        {
            double s = Convert.ToDouble(d["stock"] ?? 0), min = Convert.ToDouble(d["stock_minimo"] ?? 0),
                   cri = Convert.ToDouble(d["stock_critico"] ?? 0), max = Convert.ToDouble(d["stock_maximo"] ?? 0);
            TipoAlertaStock tipo; double umbral;
            // Must mirror the SQL WHERE: every row returned matched at least one condition, so if
            // neither critical nor minimum holds, the row can only be over maximum. Checking
            // critical before minimum makes the graver state win, e.g. stock 2 with critico 3 and
            // minimo 10 is Critico with threshold 3.
            if (cri > 0 && s <= cri) { tipo = TipoAlertaStock.Critico; umbral = cri; }
            else if (min > 0 && s <= min) { tipo = TipoAlertaStock.BajoMinimo; umbral = min; }
            else { tipo = TipoAlertaStock.SobreMaximo; umbral = max; }
            alertas.Add(new AlertaStock(
                Convert.ToInt64(d["id"]), (Convert.ToString(d["codigo"]) ?? "").Trim(), (Convert.ToString(d["nombre"]) ?? "").Trim(),
                s, umbral, tipo, (Convert.ToString(d["unidad"]) ?? "").Trim()));
        }
        return alertas;
    }

    /// <summary>Firma barata que cambia con las variaciones que pueden alterar las alertas:
    /// movimientos de inventario, cambios y altas/borrados de productos y stock de la sucursal.
    /// No re-calcula alertas; comparar la firma indica si vale la pena refrescar la vista.</summary>
    public static string Firma(long sucursalId)
    {
        using var cn = Db.Open();
        // Only the highest movement id is read, so a new movement changes the signature but
        // editing an existing one does not.
        long movs = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM inventario_movimientos");
        // The product count is included so that adding or hard-deleting a product changes the
        // signature even when neither timestamp column moves.
        string pro = Db.Scalar<string>(cn, "SELECT IFNULL(MAX(updated_at), '') || '|' || IFNULL(MAX(actualizado_en), '') || '|' || COUNT(*) FROM productos") ?? "";
        string inv = Db.Scalar<string>(cn, "SELECT IFNULL(MAX(updated_at), '') FROM inventarios WHERE sucursal_id = $s", ("$s", sucursalId)) ?? "";
        return $"{sucursalId}|{movs}|{pro}|{inv}";
    }
}
