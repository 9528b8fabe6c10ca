/*
 * Computes weekly plant indicators over a window of weeks, and per-customer delivery punctuality,
 * from the database. Calcular opens one connection and runs three queries: worked time, finished
 * orders, and orders due. The local Indice function maps each dated row to a week slot, and the
 * results fill per-week arrays. Finished orders also accumulate into a per-profile dictionary,
 * which becomes Linea records. The records compute ratios on demand, and each ratio is null when
 * its denominator is zero. EntregasPorCliente groups delivered and pending orders by customer and
 * compares each delivery with FechaCompromiso.
 */
using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Indicadores de planta por semana y por perfil de fabricación (productividad,
/// eficiencia, eficacia y cumplimiento) y puntualidad de entregas por cliente.</summary>
public static class IndicadoresService
{
    /// <summary>
    /// Every date is formatted with this culture, so the yyyy-MM-dd strings compare correctly
    /// against the stored text in SQL.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Raw weekly totals. Eficiencia with 90 standard and 120 real minutes gives 90 / 120 * 100 =
    /// 75.
    /// </summary>
    public sealed record Semana(DateTime Lunes, double Horas, double Unidades, double Venta,
        double MinEstandar, double MinReales, int Terminadas, int ATiempo, int Vencian, int CumplidasEnSemana)
    {
        public double? Productividad => Horas > 0 ? Venta / Horas : null;
        public double? Eficiencia => MinReales > 0 ? MinEstandar / MinReales * 100d : null;
        public double? Eficacia => Terminadas > 0 ? ATiempo * 100d / Terminadas : null;
        public double? Cumplimiento => Vencian > 0 ? CumplidasEnSemana * 100d / Vencian : null;
    }

    /// <summary>
    /// Totals for one manufacturing profile. Unidad is the unit of measure only when every order in
    /// the profile used the same one; otherwise it is empty.
    /// </summary>
    public sealed record Linea(string Perfil, string Color, string Unidad, int Ordenes, double Unidades,
        double Horas, double Venta, double MinEstandar, double MinReales, int ATiempo)
    {
        public double? UnidadesPorHora => Horas > 0 ? Unidades / Horas : null;
        public double? VentaPorHora => Horas > 0 ? Venta / Horas : null;
        public double? Eficiencia => MinReales > 0 ? MinEstandar / MinReales * 100d : null;
        public double? Eficacia => Ordenes > 0 ? ATiempo * 100d / Ordenes : null;
    }

    public sealed record Resultado(IReadOnlyList<Semana> Semanas, IReadOnlyList<Linea> Lineas)
    {
        /// <summary>
        /// Aggregate ratios divide sums rather than averaging weekly ratios, so busier weeks weigh
        /// more. Weeks at 10 sales / 2 h and 30 / 8 h give 40 / 10 = 4, not the mean 4.375.
        /// </summary>
        private double S(Func<Semana, double> f) => Semanas.Sum(f);

        public double? Productividad => S(s => s.Horas) > 0
            ? S(s => s.Venta) / S(s => s.Horas) : null;
        public double? Eficiencia => S(s => s.MinReales) > 0
            ? S(s => s.MinEstandar) / S(s => s.MinReales) * 100d : null;
        public double? Eficacia => S(s => s.Terminadas) > 0
            ? S(s => s.ATiempo) * 100d / S(s => s.Terminadas) : null;
        public double? Cumplimiento => S(s => s.Vencian) > 0
            ? S(s => s.CumplidasEnSemana) * 100d / S(s => s.Vencian) : null;
    }

    public sealed record EntregaCliente(string Cliente, int Entregadas, int ATiempo,
        double AtrasoPromedioHoras, int TerminadasSinEntregar)
    {
        /// <summary>
        /// Null when nothing was delivered; EntregasPorCliente sorts those customers last.
        /// </summary>
        public double? PctATiempo => Entregadas > 0 ? 100d * ATiempo / Entregadas : null;
    }

    /// <summary>Una orden está a tiempo si terminó antes de la hora de entrega (hh:mm) de su
    /// fecha; sin hora válida, el límite es el final del día.</summary>
    public static bool ATiempo(DateTime fecha, string hora, DateTime terminada)
    {
        // The default limit is 23:59:59 of the order date. A parsed hh:mm replaces it, and
        // finishing exactly at that minute still counts as on time because of <=.
        var limite = fecha.Date.AddDays(1).AddSeconds(-1);
        if (TimeSpan.TryParseExact((hora ?? "").Trim(), "hh\\:mm", Inv, out var h))
            limite = fecha.Date + h;
        return terminada <= limite;
    }

    /// <summary>Indicadores de las últimas <paramref name="semanas"/> semanas (de lunes a domingo)
    /// hasta la semana de <paramref name="hoy"/>, con el detalle por perfil de fabricación.</summary>
    public static Resultado Calcular(int semanas, DateTime? hoy = null)
    {
        var dia = (hoy ?? DateTime.Today).Date;
        // The window starts on the Monday of the oldest week: semanas = 4 goes 21 days back from
        // this week's Monday. fin is the following Monday and is exclusive. The arrays below are
        // sized by semanas, so it must not be negative.
        var lunes0 = MrpIIService.Lunes(dia).AddDays(-7 * (semanas - 1));
        var fin = MrpIIService.Lunes(dia).AddDays(7);
        var d0 = lunes0.ToString("yyyy-MM-dd", Inv);
        var h0 = fin.ToString("yyyy-MM-dd", Inv);
        using var cn = Db.Open();

        // Whole weeks between the Monday of d and lunes0: the oldest week gives 0 and the current
        // week gives semanas - 1. Callers skip any value outside that range.
        int Indice(DateTime d) => (int)Math.Floor((MrpIIService.Lunes(d) - lunes0).TotalDays / 7d);

        var horas = new double[semanas];
        foreach (var r in Db.Query(cn,
            "SELECT inicio, minutos, fin FROM fabrica_tiempos WHERE substr(inicio,1,10) >= $d AND substr(inicio,1,10) < $h",
            ("$d", d0), ("$h", h0)))
        {
            var inicio = ParseFecha(r["inicio"]);
            if (!inicio.HasValue) continue;
            var i = Indice(inicio.Value);
            // Only records with a fin value add their minutes, converted to hours.
            if (i >= 0 && i < semanas && r["fin"] != null)
                horas[i] += Convert.ToDouble(r["minutos"]) / 60d;
        }

        var etapas = FabricaService.Etapas(cn, true);
        // Per-week columns: 0 units produced, 1 sales value, 2 standard minutes, 3 real minutes.
        var sem = Enumerable.Range(0, semanas).Select(_ => new double[4]).ToArray();
        var term = new int[semanas];
        var aTiempo = new int[semanas];
        var lineas = new Dictionary<string, (string Color, HashSet<string> Unidades, int Ordenes, double Cantidad,
            double Horas, double Venta, double MinEstandar, double MinReales, int ATiempo)>();

        // terminada_en is compared as full text against bare dates, so any time on the first day
        // is included and anything on the day of fin is excluded.
        foreach (var o in Db.Query(cn,
            @"SELECT o.id, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora, o.terminada_en FROM produccion_ordenes o
                                          WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'TERMINADO' AND o.terminada_en >= $d AND o.terminada_en < $h",
            ("$d", d0), ("$h", h0)))
        {
            var terminada = ParseFecha(o["terminada_en"]);
            if (!terminada.HasValue) continue;
            var i = Indice(terminada.Value);
            if (i < 0 || i >= semanas) continue;
            var id = Convert.ToInt64(o["id"]);
            var costo = FabricaService.Costo(id, null);
            // An order with no cost result is skipped completely and appears in no indicator.
            if (costo == null) continue;

            var unidades = Db.Scalar<double>(cn,
                "SELECT IFNULL(SUM(cantidad_producida),0) FROM produccion_ordenes_detalle WHERE orden_id = $o",
                ("$o", id));
            var estandar = PerfilesFabricaService.EtapasDeOrden(cn, id, etapas)
                .Sum(e => RendimientoService.EstandarOrdenEtapa(cn, id, e.Id));
            var reales = costo.Minutos;
            var enTiempo = ATiempo(DateTime.ParseExact(Convert.ToString(o["fecha"])!, "yyyy-MM-dd", Inv),
                Convert.ToString(o["hora"]) ?? "", terminada.Value);
            // Standard and real minutes are added only as a pair when both are positive.
            // Efficiency therefore compares like with like, and an order without a standard does
            // not inflate the real minutes.
            var conEstandar = estandar > 0 && reales > 0;

            sem[i][0] += unidades;
            sem[i][1] += costo.Valor;
            if (conEstandar)
            {
                sem[i][2] += estandar;
                sem[i][3] += reales;
            }
            // Every finished order counts toward eficacia, with or without a standard.
            term[i]++;
            if (enTiempo) aTiempo[i]++;

            // Orders without a profile group under "Sin perfil" in grey. A profile missing from
            // the list also gets grey.
            var perfil = PerfilesFabricaService.DeOrden(cn, id);
            var nombre = perfil.PerfilId.HasValue ? perfil.Nombre : "Sin perfil";
            var color = perfil.PerfilId is long pid
                ? PerfilesFabricaService.Perfiles(cn, false).FirstOrDefault(p => p.Id == pid)?.Color ?? "#7F8C8D"
                : "#7F8C8D";
            var unidadesMedida = Db.Query(cn,
                @"SELECT DISTINCT COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS un FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id
                                      LEFT JOIN unidades u ON u.id = p.unidad_id WHERE d.orden_id = $o",
                ("$o", id)).Select(r => Convert.ToString(r["un"]) ?? "");

            // The tuple is a value, so the updated copy must be written back into the dictionary.
            // The HashSet is shared by reference, so Add already changes it in place.
            if (!lineas.TryGetValue(nombre, out var acc))
                acc = (color, new HashSet<string>(), 0, 0d, 0d, 0d, 0d, 0d, 0);
            foreach (var un in unidadesMedida) acc.Unidades.Add(un);
            // Line hours come from the cost minutes, not from fabrica_tiempos, so they can differ
            // from the weekly hours.
            lineas[nombre] = (acc.Color, acc.Unidades, acc.Ordenes + 1, acc.Cantidad + unidades,
                acc.Horas + reales / 60d, acc.Venta + costo.Valor,
                acc.MinEstandar + (conEstandar ? estandar : 0d),
                acc.MinReales + (conEstandar ? reales : 0d),
                acc.ATiempo + (enTiempo ? 1 : 0));
        }

        // Órdenes que vencían en cada semana: las de semanas ya cerradas y las terminadas.
        var vencian = new int[semanas];
        var cumplidas = new int[semanas];
        foreach (var o in Db.Query(cn,
            @"SELECT substr(fecha,1,10) AS fecha, estado, terminada_en FROM produccion_ordenes
                                          WHERE IFNULL(borrado,0) = 0 AND estado <> 'ANULADO' AND substr(fecha,1,10) >= $d AND substr(fecha,1,10) < $h",
            ("$d", d0), ("$h", h0)))
        {
            var fecha = DateTime.ParseExact(Convert.ToString(o["fecha"])!, "yyyy-MM-dd", Inv);
            var i = Indice(fecha);
            if (i < 0 || i >= semanas) continue;
            // Due date is the Monday after the order's week.
            var vence = lunes0.AddDays(7 * (i + 1));
            // A week that has not closed yet counts only orders already finished. On a Sunday, dia
            // + 1 equals the next Monday, so the current week counts as closed.
            if (vence > dia.AddDays(1) && Convert.ToString(o["estado"]) != "TERMINADO") continue;
            vencian[i]++;
            var t = ParseFecha(o["terminada_en"]);
            // Fulfilled means finished before the Monday after its week, whatever its delivery
            // hour.
            if (t.HasValue && t.Value < vence) cumplidas[i]++;
        }

        // Only hours are rounded to two decimals here; the other fields keep full precision.
        var resumen = Enumerable.Range(0, semanas)
            .Select(i => new Semana(lunes0.AddDays(7 * i), Math.Round(horas[i], 2), sem[i][0], sem[i][1],
                sem[i][2], sem[i][3], term[i], aTiempo[i], vencian[i], cumplidas[i]))
            .ToList();
        var porLinea = lineas
            .Select(k => new Linea(k.Key, k.Value.Color,
                k.Value.Unidades.Count == 1 ? k.Value.Unidades.First() : "",
                k.Value.Ordenes, k.Value.Cantidad, Math.Round(k.Value.Horas, 2), k.Value.Venta,
                k.Value.MinEstandar, k.Value.MinReales, k.Value.ATiempo))
            .OrderByDescending(l => l.Venta)
            .ToList();
        return new Resultado(resumen, porLinea);
    }

    /// <summary>Entregas por cliente en el rango, con las terminadas aún sin entregar; los
    /// clientes con peor puntualidad aparecen primero.</summary>
    public static List<EntregaCliente> EntregasPorCliente(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        // Rows are orders delivered within the range, with both ends inclusive by date, plus every
        // finished order not yet delivered, whatever its date.
        return Db.Query(cn,
                @"SELECT IFNULL(c.razon_social,'') AS cliente, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora, o.entregada_en, o.estado
                                     FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                    WHERE IFNULL(o.borrado,0) = 0 AND ((o.entregada_en IS NOT NULL AND substr(o.entregada_en,1,10) >= $d AND substr(o.entregada_en,1,10) <= $h)
                                          OR (o.estado = 'TERMINADO' AND o.entregada_en IS NULL))",
                ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .GroupBy(r => Convert.ToString(r["cliente"]) is { Length: > 0 } c ? c : "Local (stock propio)")
            .Select(g =>
            {
                var entregas = g.Where(r => r["entregada_en"] != null)
                    .Select(r => (Compromiso: FechaCompromiso(r),
                        Entrega: DateTime.Parse(Convert.ToString(r["entregada_en"])!, Inv)))
                    .ToList();
                // Late means delivered after the commitment. The average delay covers only late
                // deliveries and is 0 when there are none: two late deliveries of 2 h and 6 h give
                // 4.
                var tarde = entregas.Where(x => x.Entrega > x.Compromiso).ToList();
                return new EntregaCliente(g.Key, entregas.Count, entregas.Count - tarde.Count,
                    tarde.Count == 0 ? 0d : tarde.Average(x => (x.Entrega - x.Compromiso).TotalHours),
                    g.Count(r => r["entregada_en"] == null));
            })
            .Where(x => x.Entregadas > 0 || x.TerminadasSinEntregar > 0)
            .OrderBy(x => x.PctATiempo ?? 101d)
            .ThenByDescending(x => x.Entregadas)
            .ToList();
    }

    /// <summary>
    /// Null or unparseable values become an empty string or fail the parse, and return null instead
    /// of throwing.
    /// </summary>
    internal static DateTime? ParseFecha(object? v) =>
        DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Fecha y hora comprometidas de entrega; sin hora válida, el último minuto del día.</summary>
    internal static DateTime FechaCompromiso(Dictionary<string, object?> r)
    {
        var fecha = DateTime.ParseExact(Convert.ToString(r["fecha"])!, "yyyy-MM-dd", Inv);
        // The hour parse here is looser than the hh:mm parse in ATiempo. The fallback is 23:59,
        // not 23:59:59: an empty hora gives the order date at 23:59.
        if (!TimeSpan.TryParse(Convert.ToString(r["hora"]), Inv, out var hora))
            return fecha.AddDays(1).AddMinutes(-1);
        return fecha + hora;
    }
}
