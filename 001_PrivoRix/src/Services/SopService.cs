using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

// Plan de ventas y operaciones: por familia de productos y por mes, la
// demanda y la producción. Los meses pasados se alimentan de lo que se vendió
// y se produjo de verdad. Los que vienen los fija una persona y se aprueban
// junto con los acuerdos del mes. Después se bajan semana a semana al plan
// maestro (MrpIIService).
public static partial class SopService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Cuántos meses mira hacia atrás y cuántos hacia adelante.
    public const int MesesAtras = 6;
    public const int MesesAdelante = 6;

    // Días de cobertura de una familia que no tiene la suya.
    public const double CoberturaPorDefecto = 15;

    // Familia de los productos que no tienen categoría.
    public const string SinFamilia = "Sin categoría";

    /// <summary>
    /// This is the text key of a month in every table. The invariant culture keeps "yyyy-MM"
    /// independent of the user's locale.
    /// </summary>
    private static string M(DateTime d) => d.ToString("yyyy-MM", Inv);
    public static DateTime Mes(DateTime d) => new(d.Year, d.Month, 1);

    /// <summary>
    /// Zero or negative means no session, which is stored as NULL instead of a bogus id.
    /// </summary>
    private static long? Usuario() => Session.UserId > 0 ? Session.UserId : null;

    /// <summary>
    /// The range -6..5 gives the six past months, the current month and five ahead. For example,
    /// any day in March yields September through August.
    /// </summary>
    public static List<DateTime> Meses(DateTime hoy) =>
        Enumerable.Range(-MesesAtras, MesesAtras + MesesAdelante).Select(i => Mes(hoy).AddMonths(i)).ToList();

    // Los productos activos que tienen receta, con su familia, su unidad, su
    // precio sin IVA y si controlan stock.
    private static List<(long Id, string Familia, string Unidad, double Neto, bool ControlaStock)> Fabricados(SqliteConnection cn) =>
        Db.Query(cn,
                 @"SELECT p.id, COALESCE(NULLIF(c.nombre,''), $sf) AS fam, COALESCE(NULLIF(u.abreviatura,''), u.nombre, 'un') AS unidad,
                              p.precio_venta / (CASE WHEN p.iva_exento = 1 THEN 1 ELSE 1 + IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19) END) AS neto,
                              IFNULL(p.manejainventario,0) AS controla
                         FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id LEFT JOIN unidades u ON u.id = p.unidad_id
                        WHERE p.activo = 1 AND EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0)",
                 ("$sf", SinFamilia))
           .Select(r => (id: Convert.ToInt64(r["id"]), fam: Convert.ToString(r["fam"]) ?? SinFamilia,
                         unidad: Convert.ToString(r["unidad"]) ?? "un", neto: Math.Max(0, Convert.ToDouble(r["neto"] ?? 0)),
                         controla: Convert.ToInt64(r["controla"]) == 1)).ToList();

    // La demanda real de cada producto y mes: las ventas netas de devoluciones
    // en `inventario_movimientos`, en una sola consulta.
    private static Dictionary<(long id, string mes), double> DemandaReal(SqliteConnection cn, DateTime desde, DateTime hasta)
    {
        var d1 = desde.ToString("yyyy-MM-dd", Inv);
        var d2 = hasta.ToString("yyyy-MM-dd", Inv);
        var dem = new Dictionary<(long, string), double>();
        foreach (var r in Db.Query(cn,
                     @"SELECT producto_id, substr(fecha,1,7) AS m, SUM(salida) - SUM(entrada) AS c FROM inventario_movimientos
                                          WHERE tipo = 'VENTA' AND substr(fecha,1,10) >= $d AND substr(fecha,1,10) < $h GROUP BY producto_id, m",
                     ("$d", d1), ("$h", d2)))
            dem[(Convert.ToInt64(r["producto_id"]), Convert.ToString(r["m"])!)] = Convert.ToDouble(r["c"]);

        // Las órdenes de un cliente también son demanda. Se suman solo para
        // los productos que no tuvieron venta, para no contarlas dos veces.
        var enVenta = new HashSet<long>(dem.Keys.Select(k => k.Item1));
        foreach (var r in Db.Query(cn,
                     @"SELECT d.producto_id, substr(o.fecha,1,7) AS m, SUM(d.cantidad_pedida) AS c FROM produccion_ordenes o
                                           JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                          WHERE IFNULL(o.borrado,0) = 0 AND o.estado IN ('PENDIENTE','TERMINADO') AND o.cliente_id IS NOT NULL
                                            AND substr(o.fecha,1,10) >= $d AND substr(o.fecha,1,10) < $h GROUP BY d.producto_id, m",
                     ("$d", d1), ("$h", d2)))
        {
            var p = Convert.ToInt64(r["producto_id"]);
            // The exclusion is per product over the whole range, not per month. A product with any
            // sale in the window has none of its client orders counted, and for the rest each
            // order month is taken as is.
            if (!enVenta.Contains(p)) dem[(p, Convert.ToString(r["m"])!)] = Convert.ToDouble(r["c"]);
        }
        return dem;
    }

    // Lo producido de cada producto y mes: las órdenes terminadas, por la
    // fecha en que se terminaron (o la de la orden si no la tienen).
    private static Dictionary<(long id, string mes), double> ProduccionReal(SqliteConnection cn, DateTime desde, DateTime hasta) =>
        Db.Query(cn,
                 @"SELECT d.producto_id, substr(IFNULL(o.terminada_en, o.fecha),1,7) AS m, SUM(d.cantidad_producida) AS c FROM produccion_ordenes o
                         JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                        WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'TERMINADO'
                          AND substr(IFNULL(o.terminada_en, o.fecha),1,10) >= $d AND substr(IFNULL(o.terminada_en, o.fecha),1,10) < $h GROUP BY d.producto_id, m",
                 ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
           .ToDictionary(r => (Convert.ToInt64(r["producto_id"]), Convert.ToString(r["m"])!), r => Convert.ToDouble(r["c"]));


    // ── lo que escribe la pantalla ─────────────────────────────────────────────

    // Fija la demanda y/o la producción de una familia en un mes. Lo que no se
    // cambia conserva el valor guardado; si ambos quedan vacíos, la fila se borra.
    public static string? Fijar(string familia, DateTime mes, double? demanda, double? produccion,
                                bool cambiarDemanda = true, bool cambiarProduccion = true)
    {
        // A null demand or production passes this check and means "empty".
        if (demanda is < 0 || produccion is < 0) return "Las cantidades no pueden ser negativas.";
        var m = M(Mes(mes));
        // The key is case-insensitive, so "Pan" and "pan" share one row. The stored `familia`
        // keeps the spelling of the last write.
        var clave = familia.Trim().ToLowerInvariant() + ":" + m;
        using var cn = Db.Open();
        var antes = Db.Query(cn, "SELECT demanda, produccion FROM fabrica_sop WHERE clave = $c AND IFNULL(borrado,0) = 0", ("$c", clave)).FirstOrDefault();
        // A value not being changed is reread so the upsert below does not erase it. With no
        // previous row it stays null.
        var dem = cambiarDemanda ? demanda : (antes?["demanda"] != null ? Convert.ToDouble(antes["demanda"]) : null);
        var pro = cambiarProduccion ? produccion : (antes?["produccion"] != null ? Convert.ToDouble(antes["produccion"]) : null);
        // A row that ends up empty is soft-deleted, and the same key is revived by the upsert on
        // the next write.
        if (dem is null && pro is null) { Db.Execute(cn, "UPDATE fabrica_sop SET borrado = 1, updated_at = datetime('now','localtime') WHERE clave = $c", ("$c", clave)); return null; }
        Db.Execute(cn,
                   @"INSERT INTO fabrica_sop (clave, familia, mes, demanda, produccion, usuario_id) VALUES ($c, $f, $m, $d, $p, $u)
                         ON CONFLICT(clave) DO UPDATE SET demanda = excluded.demanda, produccion = excluded.produccion, usuario_id = excluded.usuario_id,
                                                          borrado = 0, updated_at = datetime('now','localtime')",
                   ("$c", clave), ("$f", familia.Trim()), ("$m", m), ("$d", dem is { } d ? Math.Round(d, 2) : null), ("$p", pro is { } v ? Math.Round(v, 2) : null), ("$u", Usuario()));
        return null;
    }

    // Días de cobertura de una familia. 0 = no se mantiene colchón.
    public static string? FijarCobertura(string familia, double dias)
    {
        // Cobertura is stored under the lowercased family name, the same normalisation as the plan
        // key.
        if (dias < 0 || dias > 365) return "La cobertura va de 0 a 365 días.";
        using var cn = Db.Open();
        Db.Execute(cn, @"INSERT INTO fabrica_sop_familias (familia, cobertura_dias) VALUES ($f, $d)
                         ON CONFLICT(familia) DO UPDATE SET cobertura_dias = excluded.cobertura_dias, borrado = 0, updated_at = datetime('now','localtime')",
                   ("$f", familia.Trim().ToLowerInvariant()), ("$d", Math.Round(dias, 1)));
        return null;
    }

    // ── el mes y los acuerdos ────────────────────────────────────────────────────

    public sealed record Ciclo(string Mes, string Acuerdos, bool Aprobado, string AprobadoPor, DateTime? AprobadoEn);

    public static Ciclo? CicloDe(DateTime mes)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT mes, acuerdos, aprobado, aprobado_nombre, aprobado_en FROM fabrica_sop_ciclos WHERE mes = $m AND IFNULL(borrado,0) = 0", ("$m", M(Mes(mes)))).FirstOrDefault();
        return r == null ? null
            : new Ciclo(Convert.ToString(r["mes"]) ?? "", Convert.ToString(r["acuerdos"]) ?? "", Convert.ToInt64(r["aprobado"]) == 1,
                        Convert.ToString(r["aprobado_nombre"]) ?? "",
                        DateTime.TryParse(Convert.ToString(r["aprobado_en"]), Inv, DateTimeStyles.None, out var d) ? d : null);
    }

    public static string? GuardarAcuerdos(DateTime mes, string? acuerdos)
    {
        using var cn = Db.Open();
        Db.Execute(cn, @"INSERT INTO fabrica_sop_ciclos (mes, acuerdos) VALUES ($m, $a)
                         ON CONFLICT(mes) DO UPDATE SET acuerdos = excluded.acuerdos, borrado = 0, updated_at = datetime('now','localtime')",
                   ("$m", M(Mes(mes))), ("$a", (acuerdos ?? "").Trim()));
        return null;
    }

    // Lo que se aprueba es lo que se ve: la demanda y la producción de cada
    // mes que viene de cada familia se fijan, se guardan los acuerdos y el
    // ciclo queda aprobado a nombre del usuario.
    public static string? Aprobar(long sucursalId, DateTime mes, string? acuerdos, DateTime? hoy = null)
    {
        // The plan is built as of `hoy`, or of the month itself when none is given. So what is
        // fixed is what the screen showed for that date.
        var plan = Plan(sucursalId, hoy ?? mes);
        if (plan.Count == 0) return "No hay productos con receta para planificar.";
        foreach (var f in plan)
            foreach (var m in f.Futuros)
                Fijar(f.Nombre, m.Mes, m.Demanda, m.Produccion);
        GuardarAcuerdos(mes, acuerdos);
        using var cn = Db.Open();
        // With no logged-in user the lookup finds nobody, and the approver is stored as an empty
        // name.
        var aprobador = Db.Scalar<string>(cn, "SELECT COALESCE(NULLIF(nombre_completo,''), usuario) FROM usuarios WHERE id = $u", ("$u", Session.UserId)) ?? "";
        // This update only finds a row because GuardarAcuerdos has just created or revived it.
        // Re-approving overwrites the approver and the time.
        Db.Execute(cn, "UPDATE fabrica_sop_ciclos SET aprobado = 1, aprobado_nombre = $q, aprobado_en = datetime('now','localtime'), updated_at = datetime('now','localtime') WHERE mes = $m",
                   ("$q", aprobador), ("$m", M(Mes(mes))));
        return null;
    }

    // ── bajar el plan al plan maestro ──────────────────────────────────────────

    // Reparte la producción de un mes de la familia entre sus productos, según
    // la mezcla, y entre las semanas del mes que quedan por delante. Del mes en
    // curso se descuenta lo ya producido. Devuelve cuántas celdas se fijaron.
    public static (int Cambios, string? Error) BajarAlPlanMaestro(long sucursalId, string familia, DateTime mes, DateTime? hoy = null)
    {
        var dia = (hoy ?? DateTime.Today).Date;
        var f = Plan(sucursalId, dia).FirstOrDefault(x => x.Nombre.Equals(familia, StringComparison.OrdinalIgnoreCase));
        if (f == null) return (0, "Esa familia no tiene productos con receta.");
        var m = f.Futuros.FirstOrDefault(x => x.Mes == Mes(mes));
        if (m == null) return (0, "Solo se pueden bajar los meses que vienen.");
        var lunesHoy = MrpIIService.Lunes(dia);
        // Up to six week starts from the week holding the 1st. Only those inside the month and not
        // before this week's start are kept. Weeks already past in the current month get nothing.
        var semanas = Enumerable.Range(0, 6).Select(i => MrpIIService.Lunes(m.Mes).AddDays(7 * i))
                                .Where(l => l.Month == m.Mes.Month && l.Year == m.Mes.Year && l >= lunesHoy).ToList();
        if (semanas.Count == 0) return (0, "Ese mes ya no tiene semanas por delante.");
        // The current month subtracts what was already made, taken from the plan's real figure or
        // queried up to today if the plan has none. Months that have not started subtract nothing.
        var producidoAntes = m.Mes <= dia
            ? f.Meses.FirstOrDefault(x => x.Mes == m.Mes)?.ProduccionReal ?? ProducidoDesde(f.Productos, m.Mes, dia)
            : 0;
        // Over-production never turns into negative cells.
        var resto = Math.Max(0, m.Produccion - producidoAntes);
        var n = 0;
        foreach (var id in f.Productos)
        {
            // Each product's share is rounded to two decimals before being split, so the product
            // totals can differ slightly from `resto`.
            var da = Repartir(Math.Round(resto * f.Mezcla[id], 2), semanas.Count);
            for (var i = 0; i < semanas.Count; i++)
            {
                var err = MrpIIService.Fijar(id, semanas[i], da[i]);
                // Cells fixed before the failure stay written, and the count returned covers them.
                if (err != null) return (n, err);
                n++;
            }
        }
        return (n, null);
    }

    // Lo que esos productos ya produjeron desde `desde` hasta `hoy` inclusive.
    private static double ProducidoDesde(IReadOnlyList<long> productos, DateTime desde, DateTime hoy)
    {
        using var cn = Db.Open();
        // The upper bound of ProduccionReal is exclusive, so the next day is passed to include
        // `hoy`.
        return ProduccionReal(cn, desde, hoy.AddDays(1))
                 .Where(k => productos.Contains(k.Key.id))
                 .Sum(k => k.Value);
    }

    // Reparte una cantidad en n partes. Si es entera, en enteros que suman
    // exactamente la cantidad; si no, con dos decimales y el resto en la última.
    public static double[] Repartir(double cantidad, int n)
    {
        // Zero or negative weeks give an empty array rather than a division by zero.
        if (n <= 0) return Array.Empty<double>();
        // Within 1e-9 of a whole number counts as integer, so float noise from the mix does not
        // push a whole quantity into decimals.
        if (!(Math.Abs(cantidad - Math.Round(cantidad)) < 0.000000001))
        {
            var mitad = Math.Round(cantidad / n, 2, MidpointRounding.AwayFromZero);
            // All parts but the last get the rounded share, and the last absorbs the rounding. For
            // example, 10.5 in 4 gives 2.63, 2.63, 2.63 and 2.61.
            return Enumerable.Range(0, n).Select(i => i < n - 1 ? mitad : Math.Round(cantidad - mitad * (n - 1), 2, MidpointRounding.AwayFromZero)).ToArray();
        }
        var c = Math.Round(cantidad);
        // Each part is the gap between the running totals ceil(c·(i+1)/n) and ceil(c·i/n), so the
        // parts are whole numbers and always add up to c. For example, 10 in 3 gives 4, 3, 3. The
        // tiny epsilon keeps a quotient like 6.0000000001 from rounding up to an extra unit.
        return Enumerable.Range(0, n).Select(i => Math.Ceiling(c * (i + 1) / n - 0.000000001) - Math.Ceiling(c * i / n - 0.000000001)).ToArray();
    }

    // ── el modelo de la pantalla ──────────────────────────────────────────────

    public sealed class MesSop
    {
        public DateTime Mes { get; init; }
        public bool EsPasado { get; init; }
        public double? DemandaReal { get; init; }
        public double? ProduccionReal { get; init; }
        public double Demanda { get; set; }
        public bool DemandaFijada { get; set; }
        public double Produccion { get; set; }
        public bool ProduccionFijada { get; set; }
        public double StockInicio { get; set; }
        public double StockFin { get; set; }
        public double Objetivo { get; set; }
        public double Venta { get; set; }
        public double? Error { get; init; }
    }

    public sealed record Capacidad(IReadOnlyList<DateTime> Meses, IReadOnlyList<double> HorasNecesarias, double HorasMes)
    {
        /// <summary>
        /// Null means there are no monthly hours to compare against, not zero use.
        /// </summary>
        public double? Uso(int i) => HorasMes > 0 ? HorasNecesarias[i] / HorasMes : null;
    }

    public sealed record Familia(string Nombre, IReadOnlyList<long> Productos, string Unidad, double PrecioNeto,
                                 double CoberturaDias, double Stock, IReadOnlyDictionary<long, double> Mezcla,
                                 IReadOnlyList<MesSop> Meses)
    {
        public IEnumerable<MesSop> Futuros => Meses.Where(m => !m.EsPasado);
        /// <summary>
        /// Accuracy is one minus the mean error of the months that have one, clamped at zero.
        /// Errors 0.1 and 0.3 give 0.8. It is null when no month has an error.
        /// </summary>
        public double? Precision => Meses.Where(c => c.Error.HasValue).Select(m => m.Error!.Value).DefaultIfEmpty(double.NaN).Average() is var e && !double.IsNaN(e) ? Math.Max(0, 1 - e) : null;
        /// <summary>
        /// The tolerance keeps rounding residue such as -0.0004 from flagging a stockout.
        /// </summary>
        public bool QuiebreDeStock => Futuros.Any(m => m.StockFin < -1e-3);
    }
}
