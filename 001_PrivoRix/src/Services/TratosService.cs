/*
 * Computes piece-rate pay for plant operators from per-unit rates kept per stage, either for every
 * product or for one product. Rates are listed, saved after a duplicate check and soft-deleted,
 * and each save or deletion is written to the plant log. Liquidar loads the active rates and the
 * stages finished in a date range, then reads each order's products and the minutes each operator
 * timed per stage. It splits each finished lot among those operators in proportion to their
 * minutes and collects products that have no rate separately. ExportarExcel writes that result to
 * a two-sheet workbook.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Pago a trato: cuánto se le paga al operario por cada unidad terminada.</summary>
public static class TratosService
{
    /// <summary>
    /// Used to format the query dates as yyyy-MM-dd and to parse finish timestamps the same way
    /// whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Tarifa por unidad: presente para todos los productos de la etapa o para uno.</summary>
    public sealed record Tarifa(long Id, long EtapaId, string Etapa, long? ProductoId, string Producto, double Monto, bool Activo)
    {
        public string Para => ProductoId.HasValue ? Producto : "Todos los productos";
    }

    /// <summary>
    /// One payment line: an operator's share of one product in one finished stage of an order,
    /// where Monto is Unidades times Tarifa rounded to whole money.
    /// </summary>
    public sealed record LineaTrato(long OrdenId, long Numero, string Etapa, string Producto, double Unidades, double Tarifa, double Monto, double Minutos, DateTime Terminada);
    public sealed record OperarioTrato(long OperarioId, string Nombre, IReadOnlyList<LineaTrato> Lineas)
    {
        /// <summary>
        /// Totals are rounded differently: units to 2 decimals, money to whole, minutes to 1
        /// decimal.
        /// </summary>
        public double Unidades => Math.Round(Lineas.Sum(l => l.Unidades), 2);
        public double Monto => Math.Round(Lineas.Sum(l => l.Monto), 0);
        /// <summary>Minutos cronometrados, para contrastar lo que se pagó.</summary>
        public double Minutos => Math.Round(Lineas.Sum(l => l.Minutos), 1);
        /// <summary>
        /// Null when no minutes were timed, so there is no division by zero; for example 30000 over
        /// 120 minutes gives 15000 per hour.
        /// </summary>
        public double? PorHora => Minutos > 0 ? Monto / (Minutos / 60.0) : null;
    }
    /// <summary>Producto sin tarifa en una etapa terminada: sin esto la pauta sale en cero y nadie se entera.</summary>
    public sealed record SinTarifa(long EtapaId, string Etapa, string Producto, double Unidades);
    public sealed record Liquidacion(IReadOnlyList<OperarioTrato> Operarios, IReadOnlyList<SinTarifa> SinTarifa)
    {
        /// <summary>
        /// Adds amounts that are already rounded, so the total matches the per-operator figures
        /// shown.
        /// </summary>
        public double Total => Operarios.Sum(o => o.Monto);
    }

    /// <summary>
    /// Soft-deleted rows are always left out, and soloActivas also drops inactive ones; within a
    /// stage the general rate sorts first because its "producto_id IS NOT NULL" evaluates to 0.
    /// </summary>
    public static List<Tarifa> Tarifas(bool soloActivas = false)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                "SELECT t.id, t.etapa_id, IFNULL(e.nombre,'') AS etapa, t.producto_id, IFNULL(p.nombre,'') AS producto, t.monto, t.activo\n"
                + "                                FROM fabrica_tratos t LEFT JOIN fabrica_etapas e ON e.id = t.etapa_id LEFT JOIN productos p ON p.id = t.producto_id\n"
                + "                               WHERE IFNULL(t.borrado,0) = 0 " + (soloActivas ? "AND t.activo = 1" : "")
                + " ORDER BY e.orden, e.nombre, t.producto_id IS NOT NULL, p.nombre")
            .Select(r => new Tarifa(Convert.ToInt64(r["id"]), Convert.ToInt64(r["etapa_id"]), Convert.ToString(r["etapa"]) ?? "",
                r["producto_id"] != null ? Convert.ToInt64(r["producto_id"]) : null, Convert.ToString(r["producto"]) ?? "",
                Convert.ToDouble(r["monto"]), Convert.ToInt64(r["activo"]) == 1)).ToList();
    }

    /// <summary>
    /// Returns an error message for the user, or null once the rate is stored and logged.
    /// </summary>
    public static string? Guardar(long? id, long etapaId, long? productoId, double monto, bool activo = true)
    {
        if (etapaId <= 0) return "Elige la etapa.";
        if (monto < 0) return "La tarifa no puede ser negativa.";
        using var cn = Db.Open();
        // Una etapa solo puede tener UNA tarifa para todos los productos y una por producto: si no, en vez de pagos te llega la
        // portada con dos cifras para decidir a mano.
        var dup = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tratos WHERE IFNULL(borrado,0) = 0 AND etapa_id = $e"
            + " AND IFNULL(producto_id,0) = $p AND id <> $i", ("$e", etapaId), ("$p", productoId ?? 0), ("$i", id ?? 0));
        // The count compares producto_id through IFNULL with productoId ?? 0, so a general rate
        // collides with another general rate; "id <> $i" keeps an edited row from matching itself,
        // and a new row passes 0.
        if (dup > 0) return productoId == null ? "Esa etapa ya tiene su tarifa general: cámbiala en vez de agregar otra." : "Ese producto ya tiene tarifa en esa etapa.";
        // A positive id updates that row and stamps updated_at; otherwise a new row is inserted;
        // either way the amount is stored rounded to 2 decimals.
        if (id is > 0) Db.Execute(cn, "UPDATE fabrica_tratos SET etapa_id = $e, producto_id = $p, monto = $m, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", etapaId), ("$p", productoId), ("$m", Math.Round(monto, 2)), ("$a", activo ? 1 : 0), ("$i", id.Value));
        else Db.Execute(cn, "INSERT INTO fabrica_tratos (etapa_id, producto_id, monto, activo) VALUES ($e, $p, $m, $a)",
            ("$e", etapaId), ("$p", productoId), ("$m", Math.Round(monto, 2)), ("$a", activo ? 1 : 0));
        // Names are looked up only for the log text; a missing stage or product becomes an empty
        // string.
        var etapa = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) ?? "";
        var prod = !productoId.HasValue ? "todos los productos" : (Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId.Value)) ?? "");
        BitacoraPlanta.Anotar(id is > 0 ? "Cambió una tarifa de trato" : "Agregó una tarifa de trato", "Pago a trato", etapa, $"{prod}: ${monto.ToString("#,##0.##", CultureInfo.GetCultureInfo("es-CL"))} por unidad{(activo ? "" : " (no vigente)")}");
        return null;
    }

    /// <summary>
    /// Soft-deletes by setting borrado, which both Tarifas and the duplicate check in Guardar skip,
    /// so the stage or product can receive a new rate afterwards.
    /// </summary>
    public static void Eliminar(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_tratos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        BitacoraPlanta.Anotar("Eliminó una tarifa de trato", "Pago a trato", "", "tarifa id " + id);
    }

    /// <summary>Paga lo TERMINADO en la semana recorriendo las órdenes en vez de los operarios: la plata es de quien terminó la
    /// etapa, no de quien cronometró, así "Todos" y el operario coinciden siempre. Se reparte a prorrata del trabajo cronometrado
    /// en esa etapa: si un advenedizo cronometró una hora y el oficial seis, se llevan así la tarifa, no la mitad cada uno.</summary>
    public static Liquidacion Liquidar(DateTime desde, DateTime hasta)
    {
        // Works in three passes: load the finished stages, batch-load products and timed minutes
        // for their orders, then turn each finished stage into per-operator lines or into
        // missing-rate entries.
        using var cn = Db.Open();
        // Only active rates are loaded, once; the local TarifaDe looks up every stage and product
        // in this list.
        var tarifas = Tarifas(soloActivas: true);
        // Compares the first 10 characters of fin as text dates, so both bounds are inclusive
        // whole days; deleted and annulled orders are excluded.
        var terminadas = Db.Query(cn,
            "SELECT a.orden_id, a.etapa_id, a.fin, o.numero, o.estado, IFNULL(e.nombre,'') AS etapa\n"
            + "                                          FROM fabrica_avance a JOIN produccion_ordenes o ON o.id = a.orden_id LEFT JOIN fabrica_etapas e ON e.id = a.etapa_id\n"
            + "                                         WHERE a.estado = 'TERMINADA' AND IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO'\n"
            + "                                           AND substr(a.fin,1,10) >= $d AND substr(a.fin,1,10) <= $h",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)));
        var ordenes = terminadas.Select(r => Convert.ToInt64(r["orden_id"])).Distinct().ToList();

        // Qué se fabricó en cada orden y cuánto se le cronometró al operario, por etapa: es de donde sale la prorrata.
        var detalle = new Dictionary<long, List<(long Producto, string Nombre, double Unidades)>>();
        // Keyed by (order, stage), holding each operator's summed minutes from closed timings only
        // (fin IS NOT NULL).
        var trabajo = new Dictionary<(long Orden, long Etapa), List<(long Operario, string Nombre, double Min)>>();
        // Batches of 500 keep each IN list bounded; the ids are longs joined directly into the SQL
        // text.
        foreach (var trozo in ordenes.Chunk(500))
        {
            var n = string.Join(",", trozo);
            // Units per product are the produced quantity when the order is TERMINADO and produced
            // is above zero, otherwise the ordered quantity; for example, ordered 100 and produced
            // 0 counts as 100.
            foreach (var g in Db.Query(cn,
                    "SELECT d.orden_id, d.producto_id, IFNULL(p.nombre,'') AS producto, d.cantidad_pedida, d.cantidad_producida, o.estado\n"
                    + "                                               FROM produccion_ordenes_detalle d JOIN produccion_ordenes o ON o.id = d.orden_id LEFT JOIN productos p ON p.id = d.producto_id\n"
                    + "                                              WHERE d.orden_id IN (" + n + ") ORDER BY d.id").GroupBy(r => Convert.ToInt64(r["orden_id"])))
                detalle[g.Key] = g.Select(r => (Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
                    Convert.ToString(r["estado"]) == "TERMINADO" && Convert.ToDouble(r["cantidad_producida"]) > 0 ? Convert.ToDouble(r["cantidad_producida"]) : Convert.ToDouble(r["cantidad_pedida"]))).ToList();
            foreach (var g in Db.Query(cn,
                    "SELECT t.orden_id, t.etapa_id, t.operario_id, IFNULL(op.nombre,'') AS nombre, SUM(t.minutos) AS m\n"
                    + "                                               FROM fabrica_tiempos t LEFT JOIN fabrica_operarios op ON op.id = t.operario_id\n"
                    + "                                              WHERE t.orden_id IN (" + n + ") AND t.fin IS NOT NULL GROUP BY t.orden_id, t.etapa_id, t.operario_id")
                     .GroupBy(r => (Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["etapa_id"]))))
                trabajo[g.Key] = g.Select(r => (Convert.ToInt64(r["operario_id"]), Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["m"]))).ToList();
        }

        // Accumulates payment lines per operator id; the name stored is the one from the first
        // line that created the entry.
        var porOperario = new Dictionary<long, (string Nombre, List<LineaTrato> L)>();
        // Keyed by stage id and product name, so the same product missing a rate across several
        // orders adds up into one entry.
        var sinTarifa = new Dictionary<(long Etapa, string Producto), (string Etapa, double Unidades)>();
        foreach (var r in terminadas)
        {
            var orden = Convert.ToInt64(r["orden_id"]);
            var etapaId = Convert.ToInt64(r["etapa_id"]);
            if (!trabajo.TryGetValue((orden, etapaId), out var porPersona)) continue;                                       // nadie la cronometró: queda sin dueño
            var minutos = porPersona.Sum(p => p.Min);
            // Skipped when the timed total is zero, since it is the divisor in the split below.
            if (minutos <= 0) continue;
            // An unparseable finish time falls back to the range end so the line still sorts.
            var cuando = DateTime.TryParse(Convert.ToString(r["fin"], Inv), Inv, DateTimeStyles.None, out var f) ? f : hasta;
            // An order with no detail rows produces no lines and no missing-rate entry.
            foreach (var (producto, nombre, fabricado) in detalle.GetValueOrDefault(orden) ?? new())
            {
                var tarifa = TarifaDe(etapaId, producto);
                if (tarifa is null)
                {
                    var k = (etapaId, nombre);
                    sinTarifa[k] = (Convert.ToString(r["etapa"]) ?? "", (sinTarifa.TryGetValue(k, out var s) ? s.Unidades : 0) + fabricado);
                    continue;
                }
                foreach (var (opId, opNombre, min) in porPersona)
                {
                    // Worked example: 70 units with operators timing 60 and 360 of 420 minutes
                    // gives 10 and 60 units; at a rate of 500 that is 5000 and 30000.
                    var unidades = fabricado * min / minutos;                                       // su parte del lote por el trabajo que dio
                    if (!porOperario.TryGetValue(opId, out var acum)) porOperario[opId] = acum = (opNombre, new List<LineaTrato>());
                    // The line's minutes are the operator's minutes scaled by this product's share
                    // of the order's units, e.g. 60 minutes × 70/100 = 42; the 1e-9 floor avoids
                    // dividing by a zero total.
                    acum.L.Add(new LineaTrato(orden, Convert.ToInt64(r["numero"]), Convert.ToString(r["etapa"]) ?? "", nombre,
                        Math.Round(unidades, 2), tarifa.Value, Math.Round(unidades * tarifa.Value, 0),
                        Math.Round(min * (fabricado / Math.Max(1e-9, detalle[orden].Sum(x => x.Unidades))), 1), cuando));
                }
            }
        }
        // Operators are ordered by amount, highest first, with their lines by finish time;
        // missing-rate entries are ordered by stage name and their units rounded to 2 decimals.
        return new Liquidacion(porOperario
            .Select(kv => new OperarioTrato(kv.Key, kv.Value.Nombre, kv.Value.L.OrderBy(l => l.Terminada).ToList()))
            .OrderByDescending(o => o.Monto).ToList(),
            sinTarifa.Select(kv => new SinTarifa(kv.Key.Etapa, kv.Value.Etapa, kv.Key.Producto, Math.Round(kv.Value.Unidades, 2)))
                .OrderBy(s => s.Etapa).ToList());

        // La tarifa de la etapa por producto; si no hay, la general. Sin ninguna → sin tarifa.
        double? TarifaDe(long etapa, long productoId)
            => (tarifas.FirstOrDefault(t => t.EtapaId == etapa && t.ProductoId == productoId)
                ?? tarifas.FirstOrDefault(t => t.EtapaId == etapa && t.ProductoId == null))?.Monto;
    }

    /// <summary>
    /// The summary sheet converts minutes to hours rounded to 2 decimals and leaves per-hour blank
    /// when it is null; the detail sheet shows the finish date as dd-MM-yyyy.
    /// </summary>
    public static void ExportarExcel(Liquidacion l, string ruta) => Xlsx.GuardarLibro(ruta,
        new HojaXlsx("Por operario", new[] { "Operario", "Unidades", "Horas a trato", "Monto a pagar", "Por hora" },
            l.Operarios.Select(o => (IReadOnlyList<object>)new object[] { o.Nombre, o.Unidades, Math.Round(o.Minutos / 60.0, 2), o.Monto, o.PorHora is { } v ? Math.Round(v, 0) : null }).ToList()),
        new HojaXlsx("Detalle", new[] { "Operario", "Orden", "Etapa", "Producto", "Unidades", "Tarifa", "Monto", "Terminada" },
            l.Operarios.SelectMany(o => o.Lineas.Select(x => (IReadOnlyList<object>)new object[] { o.Nombre, x.Numero, x.Etapa, x.Producto, x.Unidades, x.Tarifa, x.Monto, x.Terminada.ToString("dd-MM-yyyy") })).ToList()));
}
