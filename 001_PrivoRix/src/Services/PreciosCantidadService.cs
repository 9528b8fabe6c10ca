using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Precios por cantidad: tramos de precio que se aplican al calcular el margen y al confirmar en el PdV,
/// eligiendo el tramo de mayor "desde" que alcanza la cantidad.
/// </summary>
public static class PreciosCantidadService
{
    /// <summary>Máximo de tramos de precio.</summary>
    public const int MaxTramos = 3;

    /// <summary>Todos los tramos vigentes de un producto (lista_id = null son los generales).</summary>
    public static List<Tramo> DeProducto(SqliteConnection cn, long productoId)
    {
        // Any query or conversion failure yields an empty list, so callers treat the product as
        // having no tiers.
        try
        {
            return Db.Query(cn, @"SELECT lista_id, desde, precio FROM productos_precios_cantidad
                                   WHERE producto_id = $p AND IFNULL(borrado, 0) = 0 ORDER BY desde",
                ("$p", productoId))
                .Select(r => new Tramo(
                    r["lista_id"] is null or DBNull ? null : Convert.ToInt64(r["lista_id"]),
                    Convert.ToDouble(r["desde"]), Convert.ToDouble(r["precio"])))
                .ToList();
        }
        catch { return new List<Tramo>(); }
    }

    /// <summary>Tramos vigentes para una lista o para los generales (null).</summary>
    public static List<Tramo> DeLista(SqliteConnection cn, long productoId, long? listaId)
        => DeProducto(cn, productoId).Where(t => t.ListaId.GetValueOrDefault() == listaId.GetValueOrDefault())
            .OrderBy(t => t.Desde).ToList();

    /// <summary>De los tramos, el de mayor "desde" ≤ cantidad si su precio es menor al vigente; si no, el precio vigente.</summary>
    public static double PrecioPara(IReadOnlyList<Tramo> tramos, double cantidad, double precioVigente)
    {
        // Tiers with a zero or negative price are ignored; the one with the highest "desde" not
        // above the quantity wins.
        var t = tramos.Where(x => cantidad >= x.Desde && x.Precio > 0).OrderByDescending(x => x.Desde).FirstOrDefault();
        // A tier applies only if it lowers the price, or if there is no current price (≤ 0). With
        // tiers 10→9 and 20→8 and a current price of 10, quantity 25 gives 8 and quantity 5 gives
        // 10.
        return t != null && (precioVigente <= 0 || t.Precio < precioVigente) ? t.Precio : precioVigente;
    }

    /// <summary>
    /// Guarda los tramos de un producto para que la tabla refleje lo que se ve:
    /// reusa las filas existentes, marca como borradas las que ya no están, actualiza el precio del resto y crea las nuevas.
    /// </summary>
    public static void Guardar(SqliteConnection cn, long productoId, IReadOnlyList<Tramo> tramos)
    {
        // Existing rows are read once, before any change, so rows inserted below are not revisited
        // by the first loop.
        var viejos = Db.Query(cn, "SELECT id, lista_id, desde FROM productos_precios_cantidad WHERE producto_id = $p AND IFNULL(borrado, 0) = 0",
            ("$p", productoId));
        foreach (var f in viejos)
        {
            // A NULL list and list 0 fall in the same group, matching how DeLista compares
            // ListaId.
            long lista = f["lista_id"] is null or DBNull ? 0 : Convert.ToInt64(f["lista_id"]);
            double desde = Convert.ToDouble(f["desde"]);
            // Rows match on list plus "desde" within 0.0001, which absorbs floating-point noise in
            // stored doubles.
            var t = tramos.FirstOrDefault(t => t.ListaId.GetValueOrDefault() == lista && Math.Abs(t.Desde - desde) < 0.0001);
            // Unmatched rows are soft-deleted. Matched rows are updated only when the price
            // differs, so updated_at stays unchanged otherwise.
            if (t == null)
                Db.Execute(cn, "UPDATE productos_precios_cantidad SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$id", f["id"]));
            else
                Db.Execute(cn, "UPDATE productos_precios_cantidad SET precio = $pr, updated_at = datetime('now','localtime') WHERE id = $id AND precio <> $pr",
                    ("$pr", t.Precio), ("$id", f["id"]));
        }
        foreach (var t in tramos)
        {
            // Only tiers with no existing row are inserted. Duplicate keys inside tramos are each
            // inserted.
            if (viejos.Any(f =>
                    (f["lista_id"] is null or DBNull ? 0 : Convert.ToInt64(f["lista_id"])) == t.ListaId.GetValueOrDefault()
                    && Math.Abs(Convert.ToDouble(f["desde"]) - t.Desde) < 0.0001)) continue;
            // A ListaId of null, zero or negative is stored as NULL, meaning a general tier.
            Db.Execute(cn, @"INSERT INTO productos_precios_cantidad (producto_id, lista_id, desde, precio, updated_at)
                                 VALUES ($p, $l, $d, $pr, datetime('now','localtime'))",
                ("$p", productoId), ("$l", (object?)(t.ListaId > 0 ? t.ListaId : null) ?? DBNull.Value),
                ("$d", t.Desde), ("$pr", t.Precio));
        }
    }

    /// <summary>Margen (%) del precio sin IVA sobre el costo neto.</summary>
    public static double? Margen(double precioConIva, double costoNeto, double iva)
        => costoNeto > 0 && precioConIva > 0 ? (precioConIva / (1 + iva) / costoNeto - 1) * 100 : null;

    /// <summary>Un tramo de precio; <paramref name="ListaId"/> null = general (para todas las listas).</summary>
    public sealed record Tramo(long? ListaId, double Desde, double Precio);
}
