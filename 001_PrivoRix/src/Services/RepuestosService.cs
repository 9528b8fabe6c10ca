using System.Globalization;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>Repuestos de mantención: lo que el PLAN dice que cada mantención
/// necesita, lo que se gasta al registrarla y lo que hay que tener ANTES de que venza.
///
/// La conexión entre los dos lo hace el artículo, no una tabla extra:
/// fabrica_mant_repuestos.producto_id apunta al MISMO producto de "Artículos y
/// Servicios" que es stock y OC. Así que cuando se gasta el repuesto, sale del
/// stock y queda en el kardex. Y cuando hace falta, el mismo artículo es lo que se
/// pide ("Pedir lo que falta").</summary>
public static class RepuestosService
{
    /// <summary>Una máquina bien mantenida debe estar disponible el 95% del tiempo.</summary>
    public const double MetaDisponibilidad = 0.95;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public sealed record Repuesto(long ProductoId, string Codigo, string Nombre,
                                  string Unidad, double Cantidad, double CostoUnit,
                                  bool ControlaStock)
    {
        /// <summary>
        /// Rounded to whole currency units: 2.5 units at 1234.4 gives 3086.0, so line totals carry
        /// no cents.
        /// </summary>
        public double Total => Math.Round(Cantidad * CostoUnit, 0);
    }

    private static Repuesto Leer(Dictionary<string, object?> r, string colCosto)
        => new(Convert.ToInt64(r["producto_id"]), Convert.ToString(r["codigo"]) ?? "",
               Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
               Convert.ToDouble(r["cantidad"]), Convert.ToDouble(r[colCosto] ?? 0),
               Convert.ToInt64(r["controla"] ?? 0) == 1);

    /// <summary>Los repuestos de un Plan. El costo se lee en VIVO: si el precio del
    /// repuesto cambia, el plan lo muestra al día; el costo CONGELADO es el de la
    /// tabla de registros. Es el costo del insumo del artículo, sin IVA.</summary>
    public static List<RepuestosService.Repuesto> DelPlan(Microsoft.Data.Sqlite.SqliteConnection cn, long planId)
        => Db.Query(cn, @"SELECT r.producto_id, p.codigo, p.nombre,
                               COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                               r.cantidad, CASE WHEN p.costo_promedio > 0
             THEN p.costo_promedio / (CASE WHEN p.iva_exento = 1 THEN 1
                                           ELSE 1 + IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19) END)
             ELSE p.costo END AS costo,
                               IFNULL(p.manejainventario,0) AS controla
                          FROM fabrica_mant_plan_repuestos r JOIN productos p ON p.id = r.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id WHERE r.plan_id = $p ORDER BY p.nombre",
                     ("$p", planId)).Select(r => Leer(r, "costo")).ToList();

    public static List<Repuesto> DelPlan(long planId)
    {
        using var cn = Db.Open();
        return DelPlan(cn, planId);
    }

    /// <summary>Reemplaza la sublista del Plan. Dos líneas del mismo artículo quedan
    /// como una sola sumada.</summary>
    public static string? GuardarDelPlan(long planId, IEnumerable<(long ProductoId, double Cantidad)> lineas)
    {
        // Zero quantities are discarded and repeated articles are summed. Each product then holds
        // one row per plan.
        var limpias = lineas.Where(l => l.Cantidad > 0)
                            .GroupBy(l => l.ProductoId)
                            .Select(g => (ProductoId: g.Key, Cantidad: g.Sum(x => x.Cantidad))).ToList();
        // The check looks at the original lines, not the cleaned ones. Any negative line rejects
        // the whole save, even though zeros are simply dropped.
        if (lineas.Any(l => l.Cantidad < 0))
            return "Las cantidades no pueden ser negativas.";
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_mant_planes WHERE id = $p", ("$p", planId)) == 0)
            return "El plan ya no existe.";
        // Delete and re-insert run in one transaction, so a failure part way leaves the previous
        // list intact.
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "DELETE FROM fabrica_mant_plan_repuestos WHERE plan_id = $p", ("$p", planId));
        foreach (var (id, cant) in limpias)
            Db.Execute(cn, @"INSERT INTO fabrica_mant_plan_repuestos (plan_id, producto_id, cantidad)
                             VALUES ($p, $i, $c)",
                       ("$p", planId), ("$i", id), ("$c", Math.Round(cant, 4)));
        Db.Execute(cn, @"UPDATE fabrica_mant_planes SET updated_at = datetime('now','localtime') WHERE id = $p", ("$p", planId));
        tx.Commit();
        return null;
    }

    // ══════════════════════  LA MANTENCIÓN Y EL INVENTARIO  ══════════════════════

    /// <summary>Los repuestos que se gastaron en una mantención (real, la del día).</summary>
    public static List<Repuesto> DelRegistro(long registroId)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
            @"SELECT r.producto_id, p.codigo, p.nombre,
                     COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, r.cantidad, r.costo_unit, IFNULL(p.manejainventario,0) AS controla
                                FROM fabrica_mant_repuestos r JOIN productos p ON p.id = r.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id WHERE r.registro_id = $r ORDER BY p.nombre",
            ("$r", registroId)).Select(r => Leer(r, "costo_unit")).ToList();
    }

    /// <summary>Los repuestos que los Planes dicen que VIENEN, sumados por artículo,
    /// con el stock de hoy en la sucursal y la FECHA más urgente del que lo pide.
    /// Los preventivos ATRASADOS vienen siempre y se piden para hoy; los demás,
    /// hasta el horizonte que se le diga. Primero va lo que falta.</summary>
    public static List<RepuestosService.Necesidad> ParaProximos(long sucursalId, int dias = 30, DateTime? hoy = null)
    {
        var limite = (hoy ?? DateTime.Today).Date;
        // Overdue and "Pronto" plans pass regardless of the horizon. Everything else needs its
        // next date within dias days of limite.
        var planes = IndustriaService.Planes(limite)
                         .Where(p => p.Activo
                                  && (p.Estado == "Vencido"
                                      || p.Estado == "Pronto"
                                      || p.Proxima <= limite.AddDays(dias))).ToList();
        if (planes.Count == 0)
            return new List<RepuestosService.Necesidad>();
        using var cn = Db.Open();
        // Keyed by product, so several plans needing the same article add into one line. The line
        // keeps every plan that asked for it and the earliest date among them.
        var pedido = new Dictionary<long, (RepuestosService.Repuesto Rep, double Cant, List<string> Para, DateTime? Cuando)>();
        foreach (var plan in planes)
        {
            // El atraso manda sobre la fecha que quedó en el plan: es cuando se pide.
            var cuando = plan.Estado == "Vencido" ? limite : plan.Proxima;
            foreach (var rep in RepuestosService.DelPlan(cn, plan.Id))
                pedido[rep.ProductoId] = pedido.TryGetValue(rep.ProductoId, out var x)
                    ? (x.Rep, x.Cant + rep.Cantidad, x.Para.Append($"{plan.Tarea} ({plan.Centro})").ToList(), Min(x.Cuando, cuando))
                    : (rep, rep.Cantidad, new List<string> { $"{plan.Tarea} ({plan.Centro})" }, cuando);
        }
        return pedido.Values.Select(a => new RepuestosService.Necesidad(
                a.Rep.ProductoId, a.Rep.Codigo, a.Rep.Nombre, a.Rep.Unidad,
                Math.Round(a.Cant, 4),
                a.Rep.ControlaStock ? InvComun.StockEn(cn, a.Rep.ProductoId, sucursalId) : double.MaxValue,
                a.Rep.CostoUnit, a.Para, a.Cuando))
            .OrderByDescending(n => n.Falta > 0)   // primero lo que falta
            .ThenBy(n => n.Cuando ?? DateTime.MaxValue)
            .ThenBy(n => n.Nombre).ToList();
    }

    private static DateTime? Min(DateTime? a, DateTime? b)
        => a is null ? b : (b is null ? a : (a < b ? a : b));

    /// <summary>"Pedir lo que falta": una OC por proveedor (el último al que se le
    /// compró el artículo) con TODOS los repuestos de los Planes que vienen y el
    /// stock no cubre. La fecha de la OC es la más urgente del grupo, nunca antes
    /// de hoy.</summary>
    public static (int Ocs, string? Error) PedirLoQueFalta(long sucursalId, int dias = 30)
    {
        var necesidades = ParaProximos(sucursalId, dias).Where(n => n.Falta > 0).ToList();
        if (necesidades.Count == 0)
            return (0, "No falta ningún repuesto para los preventivos que vienen.");
        List<(string Proveedor, Necesidad N)> porProv;
        using (var cn = Db.Open())
            porProv = necesidades.Select(n => (Proveedor: AbastecimientoService.UltimoProveedor(cn, n.ProductoId), N: n)).ToList();
        var creadas = 0;
        // Suppliers with fewer than two characters after trimming all fall into one shared group,
        // so they end up on a single order.
        foreach (var grupo in porProv.GroupBy(x => x.Proveedor.Trim().Length >= 2 ? x.Proveedor.Trim() : "Proveedor por definir"))
        {
            var fechas = grupo.Where(x => x.N.Cuando is not null).Select(x => x.N.Cuando!.Value).ToList();
            // The order date is the earliest need in the group, unless that is today or past. Then
            // it is today. A group with no dates at all also uses today.
            var cuando = fechas.Count > 0 && fechas.Min() > DateTime.Today ? fechas.Min() : DateTime.Today;
            var (_, _, err) = OrdenesCompraService.Crear(grupo.Key, cuando,
                grupo.Select(x => (x.N.ProductoId, Math.Ceiling(x.N.Falta * 100) / 100, x.N.CostoUnit)).ToList(),
                "Repuestos para mantenciones preventivas");
            // Orders already created are not undone. The count returned tells how many went
            // through before the error.
            if (err is not null) return (creadas, err);
            creadas++;
        }
        return (creadas, null);
    }

    public static List<RepuestosService.DispMaquina> Disponibilidad(int semanas = 12, DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        // Monday of the current week, moved back semanas-1 weeks. With 12 weeks the window covers
        // the current week plus the 11 before it.
        var inicio = MrpIIService.Lunes(hoy.Date).AddDays(-7 * (semanas - 1));
        var porMaq = new Dictionary<long, (string Nombre, string? Color, List<RepuestosService.SemanaDisp> Semanas)>();
        foreach (var c in IndustriaService.Centros(true))
            porMaq[c.Id] = (c.Nombre, c.Color, new List<RepuestosService.SemanaDisp>());
        for (var i = 0; i < semanas; i++)
        {
            var desde = inicio.AddDays(7 * i);
            var conf = IndustriaService.CalcularConfiabilidad(desde, desde.AddDays(6), hoy)
                           .ToDictionary(c => c.CentroId);
            // Every active centre gets an entry for each week, with zeros when it has no data, so
            // all Semanas lists have the same length.
            foreach (var (id, m) in porMaq)
                m.Semanas.Add(conf.TryGetValue(id, out var c)
                    ? new RepuestosService.SemanaDisp(desde, c.MinTrabajados, c.MinFallas)
                    : new RepuestosService.SemanaDisp(desde, 0, 0));
        }
        var regs = IndustriaService.Registros(inicio, hoy.Date);
        using var cn = Db.Open();
        // Parts cost per record comes from the frozen unit cost, not the live price.
        var repPorReg = Db.Query(cn, "SELECT registro_id, SUM(cantidad * costo_unit) AS t FROM fabrica_mant_repuestos GROUP BY registro_id")
                          .ToDictionary(r => Convert.ToInt64(r["registro_id"]), r => Convert.ToDouble(r["t"] ?? 0));
        return porMaq
            .Select(kv =>
            {
                var regsM = regs.Where(r => r.CentroId == kv.Key).ToList();
                return new RepuestosService.DispMaquina(kv.Key, kv.Value.Nombre, kv.Value.Color, kv.Value.Semanas,
                    regsM.Sum(r => r.Costo),
                    Math.Round(regsM.Sum(r => repPorReg.GetValueOrDefault(r.Id)), 0),
                    regsM.Count(r => r.Tipo == "PREVENTIVO"),
                    regsM.Count(r => r.Tipo == "CORRECTIVO"));
            })
            .Where(d => d.Semanas.Any(s => s.MinTrabajados > 0 || s.MinFallas > 0) || d.Preventivas + d.Correctivas > 0)
            .OrderBy(d => d.Ultimas4 ?? 2)
            .ThenBy(d => d.Centro)
            .ToList();
    }

    /// <summary>Un repuesto que el STOCK de hoy no cubre: lo que falta es lo que hay
    /// que mandar a comprar para que la mantención no se detenga en obra.</summary>
    public sealed record Necesidad(long ProductoId, string Codigo, string Nombre, string Unidad,
                                   double Necesario, double Stock, double CostoUnit,
                                   IReadOnlyList<string> Para, DateTime? Cuando)
    {
        /// <summary>
        /// A negative stock counts as zero, so it never inflates the shortage: need 5 with stock -2
        /// gives 5, not 7. Stock 8 against need 5 gives 0, never a negative shortage.
        /// </summary>
        public double Falta => Math.Max(0, Math.Round(Necesario - Math.Max(0, Stock), 4));
    }

    /// <summary>Una semana de una máquina: minutos trabajados y minutos en falla.</summary>
    public sealed record SemanaDisp(DateTime Lunes, double MinTrabajados, double MinFallas)
    {
        /// <summary>
        /// Null when the week has no minutes at all, so an idle week is not read as 0% or 100%.
        /// </summary>
        public double? Disponibilidad => MinTrabajados + MinFallas > 0
            ? MinTrabajados / (MinTrabajados + MinFallas)
            : null;
    }

    /// <summary>La disponibilidad semanal de una máquina y lo que costó mantenerla.</summary>
    public sealed record DispMaquina(long CentroId, string Centro, string? Color,
                                     IReadOnlyList<SemanaDisp> Semanas, double CostoMant,
                                     double CostoRepuestos, int Preventivas, int Correctivas)
    {
        /// <summary>
        /// Minutes are summed before dividing, so each week weighs by its minutes rather than
        /// averaging the weekly ratios.
        /// </summary>
        private static double? Agrupada(IEnumerable<SemanaDisp> s)
        {
            var trabajados = s.Sum(x => x.MinTrabajados);
            var fallas = s.Sum(x => x.MinFallas);
            return trabajados + fallas > 0 ? trabajados / (trabajados + fallas) : null;
        }

        public double? Ultimas4 => Agrupada(Semanas.TakeLast(4));
        /// <summary>
        /// The four weeks before the last four. With fewer than eight weeks this covers whatever is
        /// left, possibly nothing, which gives null.
        /// </summary>
        public double? Anteriores4 => Agrupada(Semanas.SkipLast(4).TakeLast(4));
        public double? Periodo => Agrupada(Semanas);
        public double MinFallas => Semanas.Sum(s => s.MinFallas);
        public double HorasTrabajadas => Semanas.Sum(s => s.MinTrabajados) / 60;

        /// <summary>
        /// Null when there are no hours or no cost, avoiding division by zero and a misleading 0
        /// per hour.
        /// </summary>
        public double? CostoPorHora => HorasTrabajadas > 0 && CostoMant > 0
            ? CostoMant / HorasTrabajadas
            : null;

        public double? PctPreventivo => Preventivas + Correctivas > 0
            ? (double)Preventivas / (Preventivas + Correctivas)
            : null;

        /// <summary>
        /// With no data in the last four weeks a machine is not flagged as below target.
        /// </summary>
        public bool BajoMeta => Ultimas4 is double u && u < MetaDisponibilidad;
    }

    /// <summary>Los repuestos que se GASTAN en una máquina: se anotan en el registro
    /// con el costo del momento congelado, y lo que maneja inventario se descuenta
    /// del stock de la sucursal y queda en el kardex.</summary>
    internal static double Consumir(Microsoft.Data.Sqlite.SqliteConnection cn, long registroId,
                                    string centro, IReadOnlyList<(long ProductoId, double Cantidad)> lineas,
                                    List<string> avisos)
    {
        double total = 0;
        var suc = Session.SucursalId;
        // Lines for the same article are merged and zero or negative quantities are ignored before
        // anything is written.
        foreach (var g in lineas.Where(l => l.Cantidad > 0).GroupBy(l => l.ProductoId))
        {
            var cant = Math.Round(g.Sum(x => x.Cantidad), 4);
            var p = Db.Query(cn, @"SELECT p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, IFNULL(p.manejainventario,0) AS controla, CASE WHEN p.costo_promedio > 0
             THEN p.costo_promedio / (CASE WHEN p.iva_exento = 1 THEN 1
                                           ELSE 1 + IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19) END)
             ELSE p.costo END AS costo FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p",
                          ("$p", g.Key)).FirstOrDefault();
            if (p is null) continue;   // artículo borrado: el plan quedó colgado
            // The cost is the average cost without VAT when there is one, otherwise the base cost.
            // Negative values are clamped to 0, and this is what gets frozen on the record.
            var costo = Math.Max(0, Convert.ToDouble(p["costo"] ?? 0));
            Db.Execute(cn, @"INSERT INTO fabrica_mant_repuestos (registro_id, producto_id, cantidad, costo_unit)
                             VALUES ($r, $p, $c, $u)",
                       ("$r", registroId), ("$p", g.Key), ("$c", cant), ("$u", Math.Round(costo, 4)));
            total += cant * costo;
            // Only articles that track inventory touch stock and kardex. The cost line is written
            // for all of them.
            if (Convert.ToInt64(p["controla"]) == 1)   // servicio/mano de obra: no hay stock
            {
                InvComun.SumarStock(cn, g.Key, suc, -cant);
                InvComun.Kardex(cn, g.Key, suc, $"MANTENCIÓN {centro}", "MANTENCION",
                                registroId, 0, cant, costo);
                var nuevo = InvComun.StockEn(cn, g.Key, suc);
                // The tolerance avoids warning over rounding residue below half a thousandth.
                // Stock may go negative, and the consumption is still recorded.
                if (nuevo < -0.0005)
                    avisos.Add($"{p["nombre"]}: el stock quedó negativo ({nuevo.ToString("0.##", InvComun.Cl)} {p["unidad"]}).");
            }
        }
        // The total is rounded to whole units, while each line keeps its cost to four decimals.
        return Math.Round(total, 0);
    }

    /// <summary>Al anular la mantención el repuesto VUELVE al stock, con su
    /// movimiento en el kardex, y se borran las líneas del registro.</summary>
    internal static void Devolver(Microsoft.Data.Sqlite.SqliteConnection cn, long registroId)
    {
        var suc = Session.SucursalId;
        foreach (var d in Db.Query(cn,
            @"SELECT r.producto_id, r.cantidad, r.costo_unit, IFNULL(p.manejainventario,0) AS controla, c.nombre AS centro
                                           FROM fabrica_mant_repuestos r JOIN productos p ON p.id = r.producto_id
                                           JOIN fabrica_mant_registros m ON m.id = r.registro_id JOIN fabrica_centros c ON c.id = m.centro_id
                                          WHERE r.registro_id = $r", ("$r", registroId)))
        {
            // Mirrors Consumir: only stock-tracked articles had stock taken out, so only those go
            // back.
            if (Convert.ToInt64(d["controla"]) != 1) continue;
            var id = Convert.ToInt64(d["producto_id"]);
            var cant = Convert.ToDouble(d["cantidad"]);
            InvComun.SumarStock(cn, id, suc, cant);
            InvComun.Kardex(cn, id, suc, $"ANULA MANTENCIÓN {d["centro"]}", "MANTENCION",
                            registroId, cant, 0, Convert.ToDouble(d["costo_unit"]));
        }
        // The lines are removed after the stock returns, because the loop reads them. The inner
        // joins require the record and centre to still exist for an article to be returned.
        Db.Execute(cn, "DELETE FROM fabrica_mant_repuestos WHERE registro_id = $r", ("$r", registroId));
    }
}
