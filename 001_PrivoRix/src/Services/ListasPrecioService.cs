using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Listas de precio «paralelas» (Mayorista, Distribuidor, Mesón, Obra…). El detallista
/// SIEMPRE es el precio de la ficha del producto (productos.precio1); aquí viven el resto
/// de listas y las asignaciones de precio por producto y de lista por cliente.
/// </summary>
public static class ListasPrecioService
{
    /// <summary>La lista base del sistema: la columna productos.precio1. No es una fila de la
    /// tabla ni se puede borrar.</summary>
    public const string Detallista = "Detallista";

    public sealed record Lista(long Id, string Nombre, int Orden, bool Activo);

    /// <summary>Todas las listas (por defecto solo las activas), por orden y nombre.</summary>
    public static List<Lista> Listas(SqliteConnection cn, bool soloActivas = true)
    {
        // Soft-deleted lists are always excluded; inactive ones only when soloActivas is true,
        // which is why Mover passes false so hidden lists keep their place.
        return Db.Query(cn, @"SELECT id, nombre, orden, activo FROM listas_precio
                        WHERE IFNULL(borrado,0) = 0" + (soloActivas ? " AND activo = 1" : "") + @"
                        ORDER BY orden, nombre COLLATE NOCASE, id")
            .Select(r => new Lista(Convert.ToInt64(r["id"]),
                                   Convert.ToString(r["nombre"]) ?? "",
                                   Convert.ToInt32(r["orden"]),
                                   Convert.ToInt64(r["activo"]) == 1))
            .ToList();
    }

    public static List<Lista> Listas(bool soloActivas = true)
    {
        using var cn = Db.Open();
        return Listas(cn, soloActivas);
    }

    public static bool HayListas()
    {
        try { using var cn = Db.Open();
              // Any failure opening or querying the database is reported as having no lists.
              return Db.Scalar<long>(cn, "SELECT COUNT(*) FROM listas_precio WHERE IFNULL(borrado,0) = 0 AND activo = 1") > 0; }
        catch { return false; }
    }

    /// <summary>Crea (id null) o renombra/activa una lista. Devuelve un error legible o null.</summary>
    public static string? Guardar(long? id, string nombre, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length == 0) return "Escribe el nombre de la lista.";
        if (nombre.Length > 60) return "El nombre es muy largo (máximo 60 letras).";
        // Detallista is the retail price column and has no row, so a list with that name would
        // clash with it in the selectors.
        if (string.Equals(nombre, Detallista, StringComparison.OrdinalIgnoreCase))
            return "«Detallista» ya existe: es el precio de venta de cada producto.";

        try
        {
            using var cn = Db.Open();
            // Names are compared trimmed and case-insensitive among live lists; the id exclusion
            // lets a rename keep its own name, and 0 matches no real row when creating.
            var dup = Db.Scalar<long>(cn,
                @"SELECT COUNT(*) FROM listas_precio WHERE IFNULL(borrado,0) = 0
                                                   AND lower(trim(nombre)) = lower($n) AND id <> $id",
                ("$n", nombre), ("$id", id ?? 0L));
            if (dup > 0) return $"Ya hay una lista llamada «{nombre}».";

            // Any id that is null or not positive creates a new list instead of updating.
            if (id is { } x && x > 0)
                Db.Execute(cn, @"UPDATE listas_precio SET nombre = $n, activo = $a, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$n", nombre), ("$a", activo ? 1 : 0), ("$id", x));
            else
                Db.Execute(cn, @"INSERT INTO listas_precio (nombre, orden, activo, updated_at)
                                 VALUES ($n, IFNULL((SELECT MAX(orden) FROM listas_precio WHERE IFNULL(borrado,0) = 0), 0) + 1, $a, datetime('now','localtime'))",
                    ("$n", nombre), ("$a", activo ? 1 : 0));
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Sube/baja una lista en el orden de los selectores. Renumera sin huecos,
    /// por si hubiera filas con orden repetido.</summary>
    public static void Mover(long id, int direccion)
    {
        using var cn = Db.Open();
        var todas = Listas(cn, soloActivas: false);
        // direccion is added to the position, so -1 moves up and +1 moves down; an unknown id or a
        // move past either end does nothing.
        int i = todas.FindIndex(x => x.Id == id), j = i + direccion;
        if (i < 0 || j < 0 || j >= todas.Count) return;
        (todas[i], todas[j]) = (todas[j], todas[i]);
        using var tx = cn.BeginTransaction();
        // Renumbering from 1 fixes any repeated or gapped orden values while swapping; only rows
        // whose orden actually changes are written.
        for (int k = 0; k < todas.Count; k++)
            if (todas[k].Orden != k + 1)
                Db.Execute(cn, @"UPDATE listas_precio SET orden = $o, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$o", k + 1), ("$id", todas[k].Id));
        tx.Commit();
    }

    /// <summary>Quita una lista. Las asignaciones de productos se borran (borrado lógico) y los
    /// clientes que la usaban vuelven al detallista.</summary>
    public static string? Eliminar(long id)
    {
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            // Product prices and customer links go first, in the same transaction as the list
            // itself, so a failure leaves nothing half-removed.
            Db.Execute(cn, @"UPDATE productos_precios_lista SET borrado = 1, updated_at = datetime('now','localtime') WHERE lista_id = $id AND IFNULL(borrado,0) = 0", ("$id", id));
            // Customers left without a list are charged retail by PrecioACobrar.
            Db.Execute(cn, @"UPDATE clientes SET lista_precio_id = NULL WHERE lista_precio_id = $id", ("$id", id));
            Db.Execute(cn, @"UPDATE listas_precio SET borrado = 1, activo = 0, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", id));
            tx.Commit();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Cuántos productos (vivos) llevan precio propio en cada lista.</summary>
    public static Dictionary<long, int> ProductosPorLista(SqliteConnection cn)
        => Db.Query(cn, @"SELECT lista_id, COUNT(DISTINCT producto_id) AS n FROM productos_precios_lista
                        WHERE IFNULL(borrado,0) = 0 GROUP BY lista_id")
            .ToDictionary(r => Convert.ToInt64(r["lista_id"]), r => Convert.ToInt32(r["n"]));

    /// <summary>Precios propios de un producto (vivos), por lista.</summary>
    public static Dictionary<long, double> PreciosDeProducto(SqliteConnection cn, long productoId)
    {
        // La última fila VIVA gana (la que se ve arriba en GuardarPreciosDeProducto): un producto
        // nunca tiene más de una por lista, pero el orden explícito evita la arbitrariedad.
        var d = new Dictionary<long, double>();
        foreach (var r in Db.Query(cn, @"SELECT lista_id, precio FROM productos_precios_lista
                                          WHERE producto_id = $p AND IFNULL(borrado,0) = 0
                                          ORDER BY IFNULL(updated_at, created_at), id", ("$p", productoId)))
            d[Convert.ToInt64(r["lista_id"])] = Convert.ToDouble(r["precio"]);
        return d;
    }

    /// <summary>Precios propios de una lista (vivos), por producto.</summary>
    public static Dictionary<long, double> PreciosDeLista(SqliteConnection cn, long listaId)
    {
        // Espejo de PreciosDeProducto: si hubiera más de una fila viva, gana la última.
        var d = new Dictionary<long, double>();
        foreach (var r in Db.Query(cn, @"SELECT producto_id, precio FROM productos_precios_lista
                                          WHERE lista_id = $l AND IFNULL(borrado,0) = 0
                                          ORDER BY IFNULL(updated_at, created_at), id", ("$l", listaId)))
            d[Convert.ToInt64(r["producto_id"])] = Convert.ToDouble(r["precio"]);
        return d;
    }

    /// <summary>
    /// Guarda los precios de un producto por lista. Un valor nulo o ≤0 borra la asignación.
    /// Si el precio no cambia respecto a la fila vigente, no se reescribe.
    /// </summary>
    public static void GuardarPreciosDeProducto(SqliteConnection cn, long productoId,
        IReadOnlyDictionary<long, double?> precios)
    {
        foreach (var (listaId, valor) in precios)
        {
            // Null, zero and negative input all become null, which soft-deletes every live row for
            // this pair below; positive values are rounded to 2 decimals, so 12.345 is stored as
            // 12.35 (or 12.34 under .NET's default midpoint-to-even).
            double? v = valor is > 0 ? Math.Round((double)valor, 2) : null;
            // En la tabla puede haber filas VIVAS y repetidas del mismo (producto, lista). Las
            // leemos todas: la última (la primera aquí) es la que manda y se edita.
            var filas = Db.Query(cn,
                @"SELECT id, precio FROM productos_precios_lista WHERE producto_id = $p AND lista_id = $l AND IFNULL(borrado,0) = 0
                                         ORDER BY IFNULL(updated_at, created_at) DESC, id DESC",
                ("$p", productoId), ("$l", listaId));
            // The first row is the newest one, the same row that PreciosDeProducto and
            // PreciosDeLista let win because they read oldest first.
            double? actual = filas.Count > 0 ? Convert.ToDouble(filas[0]["precio"]) : null;
            // Con valor nulo sobran TODAS las filas vivas; si no, todas menos la vigente.
            foreach (var r in filas.Skip(v.HasValue ? 1 : 0))
                Db.Execute(cn, @"UPDATE productos_precios_lista SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", r["id"]));
            // Comparing the rounded value with the current row skips a rewrite, so updated_at only
            // moves on a real price change.
            if (v is null || v == actual) continue;
            if (filas.Count > 0)
                Db.Execute(cn, @"UPDATE productos_precios_lista SET precio = $v, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$v", v), ("$id", filas[0]["id"]));
            else
                Db.Execute(cn, @"INSERT INTO productos_precios_lista (producto_id, lista_id, precio, updated_at) VALUES ($p, $l, $v, datetime('now','localtime'))",
                    ("$p", productoId), ("$l", listaId), ("$v", v));
        }
    }

    /// <summary>La lista asignada a un cliente (null → sin lista → detallista).</summary>
    public static long? ListaDeCliente(SqliteConnection cn, long? clienteId)
    {
        // Null, zero or negative ids mean no customer and skip the query.
        if (clienteId is null or <= 0) return null;
        // Inactive or deleted lists count as no list, so those customers fall back to retail even
        // if lista_precio_id still points at one.
        long l = Db.Scalar<long>(cn, @"SELECT IFNULL((SELECT l.id FROM clientes c JOIN listas_precio l ON l.id = c.lista_precio_id
                                          WHERE c.id = $c AND l.activo = 1 AND IFNULL(l.borrado,0) = 0), 0)", ("$c", clienteId));
        return l > 0 ? l : null;
    }

    public static void AsignarACliente(SqliteConnection cn, long clienteId, long? listaId)
        => Db.Execute(cn, @"UPDATE clientes SET lista_precio_id = $l WHERE id = $c",
            ("$l", listaId is > 0 ? listaId : null), ("$c", clienteId));

    /// <summary>El precio que toca cobrar de un producto: el de su lista si la tiene (> 0), si
    /// no el detallista.</summary>
    public static double PrecioACobrar(IReadOnlyDictionary<long, double>? preciosLista,
                                       long productoId, double precioDetallista)
        => preciosLista != null && preciosLista.TryGetValue(productoId, out var p) && p > 0
            ? p : precioDetallista;
}
