using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Ubicaciones de bodega (pasillo-estante-nivel) y dónde está cada producto.
/// Se concilia contra el stock, que es la verdad: nunca hay más repartido en ubicaciones que en
/// el físico; lo que sobra queda «sin ubicar» y se reparte. Offline.
/// </summary>
public static class BodegaService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public sealed record Ubicacion(long Id, string Codigo, string Zona, string Descripcion, bool Activo, int Productos, double Unidades);
    /// <summary>Parte del stock de un producto guardada en una ubicación.</summary>
    public sealed record EnUbicacion(long UbicacionId, string Codigo, double Cantidad);
    /// <summary>
    /// Un producto y cómo está repartido en la bodega de la sucursal: lo que manda es el STOCK — lo que
    /// reste sin ubicar se ubica, y lo de más (un producto anotado donde ya no está) se conciliará.
    /// </summary>
    public sealed record ProductoBodega(long ProductoId, string Codigo, string Nombre, string Unidad,
        double Fisico, IReadOnlyList<EnUbicacion> Ubicaciones)
    {
        /// <summary>
        /// Sum of the positive balances only: Productos builds Ubicaciones from rows with cantidad
        /// &gt; 0, so zero or negative rows never count as placed.
        /// </summary>
        public double Ubicado => Ubicaciones.Sum(u => u.Cantidad);
        /// <summary>
        /// What can still be placed. Example: Fisico 10, Ubicado 7.5 gives 2.5; rounded to 4
        /// decimals so float residue doesn't block placing the last unit.
        /// </summary>
        public double SinUbicar => Math.Round(Math.Max(0, Fisico - Ubicado), 4);
        /// <summary>
        /// Negative stock is treated as 0, so with Fisico -2 and Ubicado 3 the surplus is 3, not 5.
        /// Example: Fisico 10, Ubicado 12 gives 2.
        /// </summary>
        public double DeMas => Math.Round(Math.Max(0, Ubicado - Math.Max(0, Fisico)), 4);
    }
    /// <summary>
    /// Un insumo que pide la producción del día: cuánto se necesita, de qué ubicaciones retirarlo y
    /// cuánto falta porque no está ubicado en la bodega.
    /// </summary>
    public sealed record LineaRetiro(long ProductoId, string Codigo, string Nombre, string Unidad,
        double Necesario, IReadOnlyList<(EnUbicacion Donde, double Retirar)> Desde, double Falta);

    public static List<Ubicacion> Ubicaciones(long sucursalId, bool soloActivas = false)
    {
        using var conn = Db.Open();
        return Db.Query(conn,
            $@"SELECT u.id, u.codigo, u.zona, u.descripcion, u.activo,
                                      (SELECT COUNT(*) FROM bodega_stock s WHERE s.ubicacion_id = u.id AND s.cantidad > 0 AND IFNULL(s.borrado,0) = 0) AS productos,
                                      (SELECT IFNULL(SUM(s.cantidad),0) FROM bodega_stock s WHERE s.ubicacion_id = u.id AND IFNULL(s.borrado,0) = 0) AS unidades
                                 FROM bodega_ubicaciones u WHERE u.sucursal_id = $s AND IFNULL(u.borrado,0) = 0 {(soloActivas ? "AND u.activo = 1" : "")}
                                ORDER BY u.codigo",
            ("$s", sucursalId))
            .Select(r => new Ubicacion(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["zona"]) ?? "",
                Convert.ToString(r["descripcion"]) ?? "", Convert.ToInt64(r["activo"]) == 1, Convert.ToInt32(r["productos"]), Convert.ToDouble(r["unidades"])))
            .ToList();
    }

    /// <summary>Crea o corrige una ubicación. Null si se guardó; o por qué no (p. ej. ya existe ese código).</summary>
    public static string? GuardarUbicacion(long? id, long sucursalId, string codigo, string zona, string descripcion, bool activo)
    {
        // Codes are stored trimmed and upper-cased, so "a-01-3" and "A-01-3" count as the same
        // code.
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        if (codigo.Length < 1) return "Escribe el código de la ubicación (ej.: A-01-3).";
        // '|' is the separator of the bodega_stock clave (code|uuid), so a code containing it
        // could collide with another key.
        if (codigo.Contains('|')) return "El código no puede llevar «|».";
        using var conn = Db.Open();
        // Uniqueness is checked across all branches, not just sucursalId. For a new location id is
        // 0, which excludes no existing row.
        if (Db.Scalar<long>(conn, "SELECT COUNT(*) FROM bodega_ubicaciones WHERE codigo = $c AND IFNULL(borrado,0) = 0 AND id <> $i", ("$c", codigo), ("$i", id ?? 0)) > 0)
            return $"Ya existe la ubicación {codigo}.";
        if (id is > 0)
        {
            // A location can't be deactivated while it holds units, so placed stock never sits
            // where Ubicar and Mover can't reach it.
            if (!activo && Db.Scalar<double>(conn, "SELECT IFNULL(SUM(cantidad),0) FROM bodega_stock WHERE ubicacion_id = $i AND IFNULL(borrado,0) = 0", ("$i", id)) > 0)
                return "Tiene productos: muévelos antes de desactivarla.";
            Db.Execute(conn, @"UPDATE bodega_ubicaciones SET codigo = $c, zona = $z, descripcion = $d, activo = $a,
                               updated_at = datetime('now','localtime') WHERE id = $i",
                ("$c", codigo), ("$z", (zona ?? "").Trim()), ("$d", (descripcion ?? "").Trim()), ("$a", activo ? 1 : 0), ("$i", id));
        }
        else
            Db.Execute(conn, "INSERT INTO bodega_ubicaciones (sucursal_id, codigo, zona, descripcion, activo) VALUES ($s, $c, $z, $d, $a)",
                ("$s", sucursalId), ("$c", codigo), ("$z", (zona ?? "").Trim()), ("$d", (descripcion ?? "").Trim()), ("$a", activo ? 1 : 0));
        return null;
    }

    /// <summary>
    /// Genera ubicaciones en malla: cada pasillo con sus estantes y niveles (A-01-1…A-05-3). Solo crea las
    /// que faltan. Devuelve cuántas se crearon, o por qué no se generaron.
    /// </summary>
    public static (int Creadas, string? Error) Generar(long sucursalId, string pasillos, int estantes, int niveles, string zona)
    {
        // Pasillos may be separated by commas, spaces or semicolons; repeats are dropped. Example:
        // "a, b;a" gives A, B.
        var lista = (pasillos ?? "").ToUpperInvariant().Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
        if (lista.Count == 0) return (0, "Escribe los pasillos (ej.: A, B, C).");
        if (estantes is < 1 or > 99 || niveles is < 1 or > 20) return (0, "Estantes de 1 a 99 y niveles de 1 a 20.");
        // Upper bound of the grid: 3 pasillos × 5 estantes × 3 niveles = 45 locations; above 3000
        // nothing is created.
        if (lista.Count * estantes * niveles > 3000) return (0, "Son demasiadas ubicaciones de una vez (máximo 3.000).");
        var creadas = 0;
        foreach (var pasillo in lista)
            for (var e = 1; e <= estantes; e++)
                for (var n = 1; n <= niveles; n++)
                {
                    // Shelf always has two digits and level one or two: pasillo A, estante 1,
                    // nivel 3 gives A-01-3.
                    var codigo = $"{pasillo}-{e:00}-{n}";
                    // Each code goes through GuardarUbicacion; existing codes return an error and
                    // simply aren't counted, so rerunning the grid only adds what's missing.
                    if (GuardarUbicacion(null, sucursalId, codigo, zona, "", true) is null) creadas++;
                }
        return (creadas, null);
    }


    /// <summary>La clave del saldo de un producto en una ubicación: el código de la ubicación y el uuid del producto.</summary>
    private static string Clave(SqliteConnection cn, long ubicacionId, long productoId)
        => (Db.Scalar<string>(cn, "SELECT codigo FROM bodega_ubicaciones WHERE id = $u", ("$u", ubicacionId)) ?? ubicacionId.ToString(Inv))
           + "|" + (Db.Scalar<string>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", productoId)) ?? productoId.ToString(Inv));

    /// <summary>
    /// Sums every non-deleted row for the pair; Sumar keys rows by clave, so normally there is a
    /// single row.
    /// </summary>
    private static double En(SqliteConnection cn, long ubicacionId, long productoId)
        => Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad),0) FROM bodega_stock WHERE ubicacion_id = $u AND producto_id = $p AND IFNULL(borrado,0) = 0", ("$u", ubicacionId), ("$p", productoId));

    private static void Sumar(SqliteConnection cn, long ubicacionId, long productoId, double delta)
    {
        // An existing row for the pair keeps its clave; a new one is built from the location code
        // and product uuid, so renaming a location's code doesn't split the pair into two rows.
        var clave = Db.Scalar<string>(cn, "SELECT clave FROM bodega_stock WHERE ubicacion_id = $u AND producto_id = $p ORDER BY IFNULL(borrado,0) LIMIT 1",
                        ("$u", ubicacionId), ("$p", productoId))
                    ?? Clave(cn, ubicacionId, productoId);
        // Upsert: a negative delta lowers the balance, and any delta revives a soft-deleted row
        // with its old quantity plus the delta. Rounding to 4 decimals keeps repeated moves from
        // drifting.
        Db.Execute(cn, @"INSERT INTO bodega_stock (clave, ubicacion_id, producto_id, cantidad) VALUES ($c, $u, $p, $d)
                         ON CONFLICT(clave) DO UPDATE SET cantidad = ROUND(cantidad + $d, 4), borrado = 0, updated_at = datetime('now','localtime')",
            ("$c", clave), ("$u", ubicacionId), ("$p", productoId), ("$d", Math.Round(delta, 4)));
    }

    /// <summary>Los productos con stock o ubicados, y su reparto; se pueden buscar por nombre o código.</summary>
    public static List<ProductoBodega> Productos(long sucursalId, string buscar = "")
        => Productos(sucursalId, buscar, 0);

    /// <summary>Con productoId mayor a 0, solo ese producto.</summary>
    private static List<ProductoBodega> Productos(long sucursalId, string buscar, long productoId)
    {
        Dictionary<long, List<EnUbicacion>> ubic;
        using var conn = Db.Open();
        ubic = Db.Query(conn, @"SELECT s.producto_id, s.ubicacion_id, u.codigo, s.cantidad FROM bodega_stock s JOIN bodega_ubicaciones u ON u.id = s.ubicacion_id
                                   WHERE u.sucursal_id = $s AND IFNULL(s.borrado,0) = 0 AND s.cantidad > 0 ORDER BY u.codigo", ("$s", sucursalId))
            .GroupBy(r => Convert.ToInt64(r["producto_id"]))
            .ToDictionary(g => g.Key, g => g.Select(r => new EnUbicacion(Convert.ToInt64(r["ubicacion_id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToDouble(r["cantidad"]))).ToList());

        // Empty search gives '%%', which the query uses to skip the name/code filter.
        var q = "%" + (buscar ?? "").Trim().ToLowerInvariant() + "%";
        return Db.Query(conn, @"SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(un.abreviatura,''), un.nombre, '') AS unidad,
                                     IFNULL((SELECT stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) AS fisico
                                FROM productos p LEFT JOIN unidades un ON un.id = p.unidad_id
                               WHERE IFNULL(p.manejainventario,1) = 1 AND IFNULL(p.borrado,0) = 0
                                 AND ($b = '%%' OR lower(p.nombre) LIKE $b OR lower(p.codigo) LIKE $b)
                                 AND ($i = 0 OR p.id = $i)
                                 AND (IFNULL((SELECT stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) <> 0
                                      OR p.id IN (SELECT s.producto_id FROM bodega_stock s JOIN bodega_ubicaciones u ON u.id = s.ubicacion_id
                                                   WHERE u.sucursal_id = $s AND s.cantidad > 0 AND IFNULL(s.borrado,0) = 0))
                               ORDER BY p.nombre LIMIT 2000", ("$s", sucursalId), ("$b", q), ("$i", productoId))
            .Select(r => new ProductoBodega(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
                Convert.ToDouble(r["fisico"]), ubic.GetValueOrDefault(Convert.ToInt64(r["id"])) ?? new List<EnUbicacion>()))
            .ToList();
    }

    public static ProductoBodega? Producto(long sucursalId, long productoId)
        => Productos(sucursalId, "", productoId).FirstOrDefault(p => p.ProductoId == productoId);

    /// <summary>Pone stock en una ubicación. Solo de lo que está SIN ubicar.</summary>
    public static string? Ubicar(long sucursalId, long productoId, long ubicacionId, double cantidad)
    {
        if (cantidad <= 0) return "Indica cuánto se ubica (mayor a 0).";
        var p = Producto(sucursalId, productoId);
        if (p is null) return "Ese producto no tiene stock en esta sucursal.";
        // Tolerance of 1e-6 so a quantity equal to SinUbicar, shown rounded, is still accepted.
        if (cantidad > p.SinUbicar + 0.000001) return $"Sin ubicar hay {p.SinUbicar.ToString("0.###", CultureInfo.GetCultureInfo("es-CL"))}: no se puede ubicar más de lo que hay.";
        using var conn = Db.Open();
        // Checked after the stock check, which opens its own connection through Producto.
        if (!UbicacionValida(conn, ubicacionId, sucursalId)) return "Elige una ubicación activa de esta sucursal.";
        Sumar(conn, ubicacionId, productoId, cantidad);
        return null;
    }

    private static bool UbicacionValida(SqliteConnection cn, long ubicacionId, long sucursalId)
        => Db.Scalar<long>(cn, "SELECT COUNT(*) FROM bodega_ubicaciones WHERE id = $u AND sucursal_id = $s AND activo = 1 AND IFNULL(borrado,0) = 0", ("$u", ubicacionId), ("$s", sucursalId)) > 0;

    /// <summary>Mueve stock de una ubicación a otra.</summary>
    public static string? Mover(long sucursalId, long productoId, long desdeId, long haciaId, double cantidad)
    {
        if (cantidad <= 0) return "Indica cuánto se mueve (mayor a 0).";
        // Moving to the same location would add and subtract on the same row; rejected up front.
        if (desdeId == haciaId) return "Elige otra ubicación de destino.";
        using var conn = Db.Open();
        // Only the destination must be active and in the branch; the source is checked just for
        // having enough balance, so stock can be emptied out of a deactivated location.
        if (!UbicacionValida(conn, haciaId, sucursalId)) return "Elige una ubicación de destino activa de esta sucursal.";
        var hay = En(conn, desdeId, productoId);
        if (cantidad > hay + 0.000001) return $"En el origen hay {hay.ToString("0.###", CultureInfo.GetCultureInfo("es-CL"))}.";
        // Both Sumar calls run in one transaction so the withdrawal and deposit are committed
        // together and the total placed doesn't change.
        using var tx = conn.BeginTransaction();
        Sumar(conn, desdeId, productoId, -cantidad);
        Sumar(conn, haciaId, productoId, cantidad);
        tx.Commit();
        return null;
    }

    /// <summary>Retira stock de una ubicación: baja su saldo.</summary>
    public static string? Retirar(long productoId, long ubicacionId, double cantidad)
    {
        // No branch or active check: withdrawal is only bounded by the balance in that location.
        if (cantidad <= 0) return "Indica cuánto se retira (mayor a 0).";
        using var conn = Db.Open();
        var hay = En(conn, ubicacionId, productoId);
        if (cantidad > hay + 0.000001) return $"En esa ubicación hay {hay.ToString("0.###", CultureInfo.GetCultureInfo("es-CL"))}.";
        Sumar(conn, ubicacionId, productoId, -cantidad);
        return null;
    }

    /// <summary>
    /// Concilia un producto: lo que esté de más en ubicaciones respecto del stock se quita (el inventario
    /// es la verdad), empezando por las ubicaciones con menos cantidad. Devuelve cuánto se ajustó.
    /// </summary>
    public static double Conciliar(long sucursalId, long productoId)
    {
        var p = Producto(sucursalId, productoId);
        if (p is null || p.DeMas <= 0) return 0;
        // Taken from the smallest locations first so the fewest places are emptied. Example:
        // surplus 3 with 1 and 5 placed takes 1 and then 2.
        var sacar = p.DeMas;
        using var conn = Db.Open();
        foreach (var u in p.Ubicaciones.OrderBy(u => u.Cantidad))
        {
            if (sacar <= 0) break;
            var mueve = Math.Min(u.Cantidad, sacar);
            Sumar(conn, u.UbicacionId, productoId, -mueve);
            sacar -= mueve;
        }
        // Amount actually removed; it equals DeMas unless the balances fall short.
        return p.DeMas - Math.Max(0, sacar);
    }

    public static int ConciliarTodo(long sucursalId)
        => Productos(sucursalId).Where(p => p.DeMas > 0).Count(p => Conciliar(sucursalId, p.ProductoId) > 0);

    /// <summary>
    /// Lo que la producción de un día pide sacar de la bodega: los insumos que necesitan las órdenes
    /// pendientes del día y, si están ubicados, de qué ubicaciones retirarlos (primero las de más cantidad).
    /// No toca nada.
    /// </summary>
    public static List<LineaRetiro> ListaRetiro(long sucursalId, DateTime dia)
    {
        using var conn = Db.Open();
        // Pending orders of the branch whose date begins with that day (first 10 characters,
        // yyyy-MM-dd); quantities of the same product are added up.
        var ordenes = Db.Query(conn, @"SELECT d.producto_id, SUM(d.cantidad_pedida) AS c FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                     WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE' AND o.sucursal_id = $s AND substr(o.fecha,1,10) = $d GROUP BY d.producto_id",
            ("$s", sucursalId), ("$d", dia.ToString("yyyy-MM-dd", Inv)))
            .Select(r => (Id: Convert.ToInt64(r["producto_id"]), Cantidad: Convert.ToDouble(r["c"]))).ToList();
        // With no orders ProduccionService isn't called.
        if (ordenes.Count == 0) return new List<LineaRetiro>();
        var bodega = Productos(sucursalId).ToDictionary(p => p.ProductoId);
        var lineas = new List<LineaRetiro>();
        // Only stock-controlled materials with a positive requirement, ordered by name.
        foreach (var insumo in ProduccionService.InsumosPara(conn, ordenes, sucursalId, out _).Where(i => i.ControlaStock && i.Necesario > 0).OrderBy(i => i.Nombre))
        {
            var falta = insumo.Necesario;
            var desde = new List<(EnUbicacion, double)>();
            if (bodega.TryGetValue(insumo.InsumoId, out var p))
                foreach (var u in p.Ubicaciones.OrderByDescending(u => u.Cantidad))
                {
                    // 1e-9 tolerance so floating-point residue doesn't add a location with 0 to
                    // withdraw.
                    if (falta <= 1e-9) break;
                    var sale = Math.Min(u.Cantidad, falta);
                    desde.Add((u, Math.Round(sale, 4)));
                    falta -= sale;
                }
            // Falta is what isn't placed in any location, whether or not there is physical stock
            // that hasn't been placed.
            lineas.Add(new LineaRetiro(insumo.InsumoId, insumo.Codigo, insumo.Nombre, insumo.Unidad, Math.Round(insumo.Necesario, 4), desde, Math.Round(Math.Max(0, falta), 4)));
        }
        return lineas;
    }
}
