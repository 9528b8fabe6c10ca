using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>
/// Las cosas que se pierden de la producción antes de vender: lo quemado, el sobrante, la
/// devolución del cliente, lo vencido. Vive aparte de Ventas: aquí se guarda cada pérdida con
/// su cantidad y su costo.
/// Cada movimiento escribe también su línea de kardex (si el producto maneja inventario) para que Inventario cuadre solo.
/// </summary>
public static class MermasService
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string Devolucion = "DEVOLUCION";

    /// <summary>Motivos del comprobante. El código se compara siempre en mayúsculas.</summary>
    public static readonly IReadOnlyList<(string Codigo, string Nombre)> Motivos = new[]
    {
        ("QUEMADO", "Quemado o mal formado"), ("SOBRANTE", "Sobrante del día"),
        ("DEVOLUCION", "Devolución de cliente"), ("VENCIDO", "Vencido o en mal estado"),
        ("ROTURA", "Caída o rotura"), ("OTRO", "Otro"),
    };

    public static string NombreMotivo(string codigo) =>
        Motivos.FirstOrDefault(m => m.Codigo == codigo).Nombre ?? codigo ?? "";

    // ————————————————————— costo del producido

    /// <summary>
    /// Lo que cuesta hacer una unidad: contra la fórmula de producción cuando hay una receta
    /// activa con costo, y si no, el costo neto del producto.
    /// La merma se valúa a esto: una unidad perdida vale por lo que costó hacerla.
    /// </summary>
    public static double CostoUnitario(SqliteConnection cn, long productoId)
    {
        long? receta = ProduccionService.RecetaActiva(cn, productoId);
        double mezcla = receta is null ? 0 : ProduccionService.CostoUnidad(cn, receta.Value);
        // Falls back to the product's net cost when there is no active recipe or its cost is 0 or
        // less; rounded to 4 decimals, e.g. 0.123456 gives 0.1235.
        return Math.Round(mezcla > 0 ? mezcla : ProduccionService.CostoNeto(cn, productoId), 4);
    }

    // —————————————————————————————————————————— alta y anulación

    /// <summary>
    /// Registra una merma suelta: lo perdido se descuenta del inventario y queda anotado (fecha,
    /// cantidad, motivo) — la pestaña Mermas muestra cuánto se pierde y de qué.
    /// </summary>
    /// <returns>Id y N° del movimiento, o el mensaje de error.</returns>
    public static (long Id, long Numero, string? Error) Registrar(DateTime fecha, long productoId,
        double cantidad, string motivo, long? clienteId, string observaciones,
        long? ordenId = null, long? etapaId = null)
    {
        if (Session.UserId <= 0) return (0, 0, "No hay ningún usuario logeado en el sistema.");

        // The code is normalised before validation so "quemado " matches QUEMADO.
        motivo = (motivo ?? "").Trim().ToUpperInvariant();
        observaciones = (observaciones ?? "").Trim();
        if (productoId <= 0) return (0, 0, "Elige el producto.");
        if (double.IsNaN(cantidad) || cantidad <= 0) return (0, 0, "Escribe la cantidad perdida (mayor que 0).");
        if (Motivos.All(m => m.Codigo != motivo)) return (0, 0, "Elige el motivo.");
        if (motivo == "OTRO" && observaciones.Length < 3)
            return (0, 0, "Con «Otro», escribe en observaciones qué pasó.");
        // Only the date part is compared, so any time today is accepted.
        if (fecha.Date > DateTime.Today) return (0, 0, "La fecha no puede ser futura.");

        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            // The quantity is rounded to 3 decimals before it is stored; the same rounded value is
            // shown in the audit text.
            var r = RegistrarEn(cn, fecha, productoId, Math.Round(cantidad, 3), motivo,
                clienteId > 0 ? clienteId : null, observaciones, ordenId, etapaId > 0 ? etapaId : null);
            tx.Commit();
            // The audit runs after Commit, so a failure there is reported as an error although the
            // loss is already saved.
            Auditar(cn, r.Id, $"Merma N° {r.Numero}: {Math.Round(cantidad, 3).ToString("0.###", InvComun.Cl)} de {r.Producto} · {NombreMotivo(motivo)}",
                "info", new { r.Numero, producto_id = productoId, cantidad, motivo, cliente_id = clienteId, orden_id = ordenId, costo = r.Costo });
            return (r.Id, r.Numero, null);
        }
        catch (Exception ex) { return (0, 0, ex.Message); }
    }

    private static (long Id, long Numero, string Producto, double Costo) RegistrarEn(SqliteConnection cn,
        DateTime fecha, long productoId, double cantidad, string motivo, long? clienteId, string observaciones,
        long? ordenId, long? etapaId = null)
    {
        var p = Query(cn, "SELECT nombre, IFNULL(manejainventario,1) AS maneja FROM productos WHERE id = $p", ("$p", productoId))
                .FirstOrDefault() ?? throw new InvalidOperationException("El producto no existe.");
        // With no branch in the session the lowest branch id is used, so stock and ledger always
        // land on some branch.
        long suc = Session.SucursalId > 0 ? Session.SucursalId : Db.Scalar<long>(cn, "SELECT MIN(id) FROM sucursales");
        // The next number is MAX+1 across all rows, voided ones included, so voiding never frees a
        // number; it is read inside the caller's transaction.
        long numero = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero), 0) + 1 FROM produccion_mermas");
        double cu = CostoUnitario(cn, productoId);
        // A null flag counts as managing stock (IFNULL ... 1); the flag is stored as mueve_stock
        // so a void reverses exactly what this insert moved, even if the product setting changes
        // later.
        bool maneja = Convert.ToInt64(p["maneja"]) == 1;
        Execute(cn, @"INSERT INTO produccion_mermas (numero, fecha, producto_id, sucursal_id, cantidad, motivo, cliente_id, orden_id,
                                                        costo_unit, mueve_stock, observaciones, usuario_id, etapa_id, updated_at)
                         VALUES ($n, $f, $p, $s, $c, $m, $cl, $o, $cu, $mv, $ob, $u, $e, datetime('now','localtime'))",
            ("$n", numero), ("$f", fecha.ToString("yyyy-MM-dd", Inv)), ("$p", productoId), ("$s", suc),
            ("$c", cantidad), ("$m", motivo), ("$cl", clienteId), ("$o", ordenId), ("$cu", cu),
            ("$mv", maneja ? 1 : 0), ("$ob", observaciones), ("$u", Session.UserId), ("$e", etapaId));
        long id = Db.LastInsertId(cn);
        if (maneja)
        {
            // Stock goes down by the quantity lost; the ledger line records it as an outflow at
            // the unit cost fixed now.
            InvComun.SumarStock(cn, productoId, suc, -cantidad);
            InvComun.Kardex(cn, productoId, suc, $"MERMA N° {numero} · {NombreMotivo(motivo)}",
                "MERMA", id, 0, cantidad, cu);
        }
        // The returned cost is quantity × unit cost rounded to 2 decimals, e.g. 2.5 × 1.2345 =
        // 3.09.
        return (id, numero, Convert.ToString(p["nombre"]) ?? "", Math.Round(cantidad * cu, 2));
    }

    /// <summary>Anula una merma vigente (revierte el stock y el kardex queda compensado). Devuelve el error o nulo.</summary>
    public static string? Anular(long mermaId, string motivo)
    {
        if (Session.UserId <= 0) return "No hay ningún usuario logeado en el sistema.";
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 3) return "Escribe por qué se anula la merma.";
        try
        {
            using var cn = Db.Open();
            var m = Query(cn, "SELECT * FROM produccion_mermas WHERE id = $id", ("$id", mermaId)).FirstOrDefault();
            if (m is null) return "La merma no existe.";
            long numero = Convert.ToInt64(m["numero"]);
            // The state is checked before the transaction opens; a second void of the same row is
            // refused here.
            if ((string)m["estado"] == "ANULADA") return $"La merma N° {numero} ya está anulada.";
            using var tx = cn.BeginTransaction();
            AnularEn(cn, m, motivo);
            tx.Commit();
            Auditar(cn, mermaId, $"Merma N° {numero} anulada · Motivo: {motivo}", "warning",
                new { numero, motivo });
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Invierte una merma: devuelve la mercancía al inventario (si movió stock) y la marca anulada.</summary>
    private static void AnularEn(SqliteConnection cn, Dictionary<string, object?> m, string motivo)
    {
        long numero = Convert.ToInt64(m["numero"]);
        // A null mueve_stock is treated as 1, so such rows give the stock back.
        if (Convert.ToInt64(m["mueve_stock"] ?? 1L) == 1)
        {
            long prodId = Convert.ToInt64(m["producto_id"]);
            long suc = Convert.ToInt64(m["sucursal_id"]);
            double qty = Convert.ToDouble(m["cantidad"]);
            InvComun.SumarStock(cn, prodId, suc, qty);
            // The reversing ledger line is an inflow of the same quantity at the original unit
            // cost, so both lines cancel out in value.
            InvComun.Kardex(cn, prodId, suc, $"ANULACIÓN MERMA N° {numero}", "ANULACION MERMA",
                Convert.ToInt64(m["id"]), qty, 0, Convert.ToDouble(m["costo_unit"]));
        }
        // The row is marked voided and kept, so the number stays in the sequence and the reason is
        // kept.
        Execute(cn, @"UPDATE produccion_mermas SET estado = 'ANULADA', motivo_anulacion = $m, updated_at = datetime('now','localtime')
                         WHERE id = $id", ("$m", motivo), ("$id", m["id"]));
    }

    /// <summary>
    /// Deja en la orden lo que el cliente devolvió: por cada producto donde cambió la cantidad,
    /// anula las mermas de devolución vigentes y registra la nueva cifra con motivo Devolución y la nota.
    /// </summary>
    /// <param name="devuelto">Cantidad devuelta por producto (lo confirmado); cero deja el producto sin devolución.</param>
    public static string? FijarDevolucion(long ordenId,
        IReadOnlyDictionary<long, double> devuelto, string motivoAjuste)
    {
        if (Session.UserId <= 0) return "No hay ningún usuario logeado en el sistema.";
        try
        {
            using var cn = Db.Open();
            var o = Query(cn, "SELECT numero, cliente_id FROM produccion_ordenes WHERE id = $o", ("$o", ordenId)).FirstOrDefault();
            if (o is null) return "La orden no existe.";
            long numero = Convert.ToInt64(o["numero"]);
            // The order's customer is copied onto each new return loss.
            long? cliente = o["cliente_id"] is null ? null : Convert.ToInt64(o["cliente_id"]);
            using var tx = cn.BeginTransaction();
            var cambios = new List<object>();
            var devs = Query(cn, @"SELECT * FROM produccion_mermas WHERE orden_id = $o AND motivo = $m AND estado = 'VIGENTE'
                                           AND IFNULL(borrado,0) = 0", ("$o", ordenId), ("$m", Devolucion));
            // Visits every product that either has a current return loss or appears in the new
            // map, so a product dropped from the map (or sent with zero) still gets its old return
            // voided.
            foreach (long pid in devs.Select(a => Convert.ToInt64(a["producto_id"])).Union(devuelto.Keys).Distinct().ToList())
            {
                // Negative entries are clamped to 0 and rounded to 3 decimals before comparing,
                // e.g. -2 becomes 0 (void only) and 1.2346 becomes 1.235.
                double nueva = Math.Round(Math.Max(0, devuelto.GetValueOrDefault(pid)), 3);
                var actuales = devs.Where(a => Convert.ToInt64(a["producto_id"]) == pid).ToList();
                // Skips only when there is exactly one current row and it already holds the new
                // quantity; two rows summing to the same figure are still voided and rewritten as
                // one.
                if (actuales.Count == 1 && Math.Abs(Convert.ToDouble(actuales[0]["cantidad"]) - nueva) < 1e-9)
                    continue;
                // Se anulan y se escribe la cifra buena de nuevo: el movimiento queda completo y
                // el kardex, compensado.
                foreach (var d in actuales)
                    AnularEn(cn, d, $"Se volvió a ajustar la entrega de la orden N° {numero}");
                // Zero means "no return": the old rows are voided and nothing new is written.
                if (nueva > 0)
                    RegistrarEn(cn, DateTime.Today, pid, nueva, Devolucion, cliente,
                        $"Orden N° {numero}: {motivoAjuste}".Trim(), ordenId);
                cambios.Add(new { producto_id = pid, cantidad = nueva });
            }
            tx.Commit();
            if (cambios.Count > 0)
                Auditar(cn, null, $"Devolución de la orden N° {numero} registrada como merma", "info",
                    new { numero, cambios });
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>¿La orden tiene una devolución vigente registrada?</summary>
    public static bool TieneDevolucion(long ordenId)
    {
        using var cn = Db.Open();
        // Counts only current, non-deleted rows with the return reason, matching the rows
        // FijarDevolucion replaces.
        return Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_mermas WHERE orden_id = $o AND motivo = $m AND estado = 'VIGENTE' AND IFNULL(borrado,0) = 0",
            ("$o", ordenId), ("$m", Devolucion)) > 0;
    }

    // —————————————————————————————————————————— consultas

    /// <summary>Lo que se perdió en un rango, vigente o anulado, el último primero.</summary>
    public static List<Merma> Consultar(DateTime desde, DateTime hasta, string? motivo = null,
        bool conAnuladas = true)
    {
        using var cn = Db.Open();
        // Dates are stored and compared as yyyy-MM-dd text, so the range includes both ends.
        string sql = @"SELECT m.id, m.numero, m.fecha, m.producto_id, IFNULL(p.codigo,'') AS codigo, p.nombre,
                           COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, m.cantidad, m.motivo,
                           IFNULL(c.razon_social,'') AS cliente, o.numero AS orden, m.costo_unit, m.observaciones,
                           COALESCE(NULLIF(us.nombre_completo,''), us.usuario, '') AS usuario, m.estado, m.motivo_anulacion
                      FROM produccion_mermas m
                      JOIN productos p ON p.id = m.producto_id
                      LEFT JOIN unidades u ON u.id = p.unidad_id
                      LEFT JOIN clientes c ON c.id = m.cliente_id
                      LEFT JOIN produccion_ordenes o ON o.id = m.orden_id
                      LEFT JOIN usuarios us ON us.id = m.usuario_id
                     WHERE IFNULL(m.borrado,0) = 0 AND m.fecha >= $d AND m.fecha <= $h";
        var pars = new List<(string, object?)> { ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)) };
        // The reason filter is exact; pass the upper-case code.
        if (!string.IsNullOrEmpty(motivo)) { sql += " AND m.motivo = $m"; pars.Add(("$m", motivo)); }
        if (!conAnuladas) sql += " AND m.estado = 'VIGENTE'";
        // Within one day the highest number comes first.
        sql += " ORDER BY m.fecha DESC, m.numero DESC";
        return Query(cn, sql, pars.ToArray()).Select(r => new Merma(
            Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]), Convert.ToString(r["fecha"]) ?? "",
            Convert.ToInt64(r["producto_id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
            Convert.ToString(r["unidad"]) ?? "", Convert.ToDouble(r["cantidad"]),
            Convert.ToString(r["motivo"]) ?? "", Convert.ToString(r["cliente"]) ?? "",
            r["orden"] is null ? null : Convert.ToInt64(r["orden"]), Convert.ToDouble(r["costo_unit"]),
            Convert.ToString(r["observaciones"]) ?? "", Convert.ToString(r["usuario"]) ?? "",
            Convert.ToString(r["estado"]) ?? "", Convert.ToString(r["motivo_anulacion"]) ?? "")).ToList();
    }

    /// <summary>El resumen del periodo: cuánto se perdió, por qué y en qué productos.</summary>
    /// <remarks>
    /// El porcentaje se mide contra lo producido en las órdenes terminadas del periodo, valuado
    /// a su costo de plan, igual que la merma.
    /// </remarks>
    public static Resumen ResumenPeriodo(DateTime desde, DateTime hasta)
    {
        // Only current losses count in the summary; voided ones are left out.
        var merm = Consultar(desde, hasta, null, conAnuladas: false);
        using var cn = Db.Open();
        // Producido en el periodo por producto, de las órdenes terminadas.
        var producido = Query(cn, @"SELECT d.producto_id, SUM(d.cantidad_producida) AS cant
                                         FROM produccion_ordenes_detalle d JOIN produccion_ordenes o ON o.id = d.orden_id
                                        WHERE o.estado = 'TERMINADO' AND IFNULL(o.borrado,0) = 0
                                          AND substr(o.fecha,1,10) >= $d AND substr(o.fecha,1,10) <= $h
                                        GROUP BY d.producto_id",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => Convert.ToDouble(r["cant"]));
        // Lo producido se valúa contra la fórmula de producción: la misma cifra con la que se valúa la merma.
        double costoProducido = producido.Sum(kv => kv.Value * CostoUnitario(cn, kv.Key));
        var porProducto = merm.GroupBy(m => m.ProductoId).Select(g => new PorProducto(
            g.Key, g.First().Producto, g.First().Unidad, Math.Round(g.Sum(m => m.Cantidad), 3),
            Math.Round(producido.GetValueOrDefault(g.Key), 3), Math.Round(g.Sum(m => m.Costo), 2)))
            .OrderByDescending(p => p.Costo).ToList();
        var porMotivo = merm.GroupBy(m => m.Motivo).Select(g =>
            (Motivo: NombreMotivo(g.Key), Costo: Math.Round(g.Sum(m => m.Costo), 2), Registros: g.Count()))
            .OrderByDescending(x => x.Costo).ToList();
        // With no losses, top is the default tuple: reason null (shown as empty) and cost 0.
        var top = porMotivo.FirstOrDefault();
        return new Resumen(Math.Round(merm.Sum(m => m.Costo), 2), merm.Count, Math.Round(costoProducido, 2),
            top.Motivo ?? "", top.Costo, porProducto, porMotivo);
    }

    /// <summary>Lo perdido en el periodo por etapa de producción (con su centro), lo más caro primero.</summary>
    public static List<PorEtapa> DondeSePierde(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        // A qué centro pertenece cada etapa: lo configura el negocio, no lo fija el programa.
        var centroDe = IndustriaService.CentroDeEtapas(cn);
        var centros = IndustriaService.Centros(cn, soloActivos: false).ToDictionary(c => c.Id, c => c.Nombre);
        // Like Consultar, this query filters out deleted rows.
        return Query(cn, @"SELECT m.etapa_id, IFNULL(e.nombre,'') AS etapa, IFNULL(e.color,'') AS color, m.motivo, m.cantidad * m.costo_unit AS costo
                                FROM produccion_mermas m LEFT JOIN fabrica_etapas e ON e.id = m.etapa_id
                               WHERE IFNULL(m.borrado,0) = 0 AND m.estado = 'VIGENTE' AND m.fecha >= $d AND m.fecha <= $h",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .GroupBy(r => r["etapa_id"] == null ? 0L : Convert.ToInt64(r["etapa_id"]))
            .Select(g =>
            {
                string etapa = g.Key == 0 ? "Sin etapa (no se dijo dónde)" : Convert.ToString(g.First()["etapa"]) ?? "";
                // The center is empty when the stage has no center or the center id is not in the
                // list.
                string centro = g.Key != 0 && centroDe.TryGetValue(g.Key, out long cid) && centros.TryGetValue(cid, out var nombre) ? nombre : "";
                var topMotivo = g.GroupBy(r => Convert.ToString(r["motivo"]) ?? "")
                    .OrderByDescending(x => x.Sum(r => Convert.ToDouble(r["costo"]))).First().Key;
                // The cost is rounded to whole units here, not to 2 decimals.
                return new PorEtapa(etapa, centro, Convert.ToString(g.First()["color"]) ?? "", g.Count(), Math.Round(g.Sum(r => Convert.ToDouble(r["costo"])), 0), NombreMotivo(topMotivo));
            }).OrderByDescending(x => x.Costo).ToList();
    }

    public sealed record Merma(long Id, long Numero, string Fecha, long ProductoId, string Codigo,
        string Producto, string Unidad, double Cantidad, string Motivo, string Cliente,
        long? OrdenNumero, double CostoUnit, string Observaciones, string Usuario,
        string Estado, string MotivoAnulacion)
    {
        /// <summary>
        /// Recomputed from quantity and unit cost, so a row that was saved carries the same
        /// rounding as at insert time.
        /// </summary>
        public double Costo => Math.Round(Cantidad * CostoUnit, 2);
        public bool Anulada => Estado == "ANULADA";
    }

    public sealed record PorProducto(long ProductoId, string Producto, string Unidad,
        double Mermado, double Producido, double Costo)
    {
        /// <summary>
        /// Percentage by quantity, e.g. 5 lost of 200 produced gives 2.5; null with no production.
        /// </summary>
        public double? Porcentaje => Producido > 0 ? Mermado / Producido * 100 : null;
    }

    public sealed record Resumen(double Costo, int Registros, double CostoProducido, string MotivoPrincipal,
        double CostoMotivoPrincipal, IReadOnlyList<PorProducto> Productos,
        IReadOnlyList<(string Motivo, double Costo, int Registros)> PorMotivo)
    {
        /// <summary>Qué parte de lo producido se perdió, a su costo de plan. Nulo si no hubo producción.</summary>
        public double? Porcentaje => CostoProducido > 0 ? Costo / CostoProducido * 100 : null;
    }

    public sealed record PorEtapa(string Etapa, string Centro, string Color, int Registros,
        double Costo, string MotivoPrincipal);

    private static void Auditar(SqliteConnection cn, long? id, string referencia, string severidad, object datos)
        => ConsultaVentaService.Auditar("produccion", "merma", "merma", id, referencia, severidad, datos);
}
