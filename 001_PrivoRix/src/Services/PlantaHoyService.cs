namespace PrivoRix.Services;

/// <summary>
/// El tablero de dirección: el estado de la fábrica, el subcontratado y los mensajes de
/// planta en un solo cálculo.
/// </summary>
public static class PlantaHoyService
{
    /// <summary>
    /// Snapshot of the day for the management board. NoAlcanzan is the scheduler's count of late
    /// orders, so it can differ from Atrasadas, which counts orders past their own due time.
    /// </summary>
    public sealed record Resumen(
        int EnProduccion, int Atrasadas, int ListasParaTerminar, int NoAlcanzan,
        int Trabajando, int TerminadasHoy, int Terminadas7,
        double? Oee, int Inspecciones, int Aprobadas,
        int Afuera, int AfueraAtrasados,
        double CostoErrores30, double? CostoErroresPctVentas,
        IReadOnlyList<AvisosIndustriaService.Aviso> Avisos)
    {
        /// <summary>% de inspecciones aprobadas; null si no hubo ninguna.</summary>
        public double? CalidadPct => Inspecciones > 0 ? Aprobadas * 100.0 / Inspecciones : null;
        /// <summary>% de las órdenes en curso que no están atrasadas; null si no hay ninguna.</summary>
        public double? ATiempoPct => EnProduccion > 0 ? (EnProduccion - Atrasadas) * 100.0 / EnProduccion : null;
        /// <summary>De las órdenes en curso, el % que la programación dice que llegan; null si no hay ninguna.</summary>
        public double? PlanCabePct => EnProduccion > 0 ? Math.Max(0, EnProduccion - NoAlcanzan) * 100.0 / EnProduccion : null;
        /// <summary>
        /// Counted over the final list, which already includes the scheduling notice added in
        /// Calcular, and that notice is never urgent.
        /// </summary>
        public int Urgentes => Avisos.Count(a => a.Urgente);

        /// <summary>Los avisos cuyo destino corresponde al área pedida.</summary>
        public IEnumerable<AvisosIndustriaService.Aviso> DelArea(string area)
            => Avisos.Where(a => NombresIndustria.AreaDe(a.Destino) == area);
    }

    /// <summary>
    /// ahora lets callers pin the clock; when null the current local time is used, and the same
    /// value flows to every sub-calculation so they agree.
    /// </summary>
    public static Resumen Calcular(DateTime? ahora = null)
    {
        var n = ahora ?? DateTime.Now;
        var hoy = n.Date;

        // Un caché de cálculo abierto durante todo el resumen.
        using var _ = CacheCalculo.Abrir();
        // El mismo Programar y Tablero que alimentan Producción: así "no alcanzan" no discrepa
        // de lo que esos tableros ya muestran.
        var ordenes = FabricaService.Tablero(new DateTime(2000, 1, 1), new DateTime(2100, 1, 1), true, ahora: n);
        // Lo del día se lee de terminada_en; "Terminadas" sale de produccion_ordenes (estado TERMINADO).
        List<(string, int)> fichadas;
        using (var c = PrivoRix.Data.Db.Open())
            fichadas = PrivoRix.Data.Db.Query(
                c,
                @"SELECT substr(terminada_en,1,10) AS d, COUNT(*) AS n FROM produccion_ordenes
                                        WHERE IFNULL(borrado,0) = 0 AND estado = 'TERMINADO' AND substr(terminada_en,1,10) >= $d
                                        GROUP BY substr(terminada_en,1,10)",
                ("$d", hoy.AddDays(-6).ToString("yyyy-MM-dd")))
                .Select(r => ((Convert.ToString(r["d"]) ?? ""), Convert.ToInt32(r["n"]))).ToList();
        // The query groups by the first ten characters of terminada_en, so this match only works
        // if that column starts with a yyyy-MM-dd date.
        var terminadasHoy = fichadas.Where(p => p.Item1 == hoy.ToString("yyyy-MM-dd")).Sum(p => p.Item2);
        // The lower bound is today minus 6, so seven calendar days including today are summed,
        // plus any rows dated after today.
        var terminadas7 = fichadas.Sum(p => p.Item2);
        // Atrasadas: ahora pasó la hora en que debía terminar (sin hora, a las 23:59 del día).
        var atrasadas = ordenes.Count(x =>
        {
            // An unparsable or empty Hora counts as 23:59, so an order due today without an hour
            // is only late after 23:59.
            var hora = TimeSpan.TryParse(x.Hora, out var h) ? h : new TimeSpan(23, 59, 0);
            return x.Fecha + hora < n;
        });
        // Distinct, so a worker logged on several orders at once counts once.
        var trabajando = ordenes.SelectMany(x => x.Trabajando).Select(w => w.OperarioId).Distinct().Count();

        // El OEE solo cuenta los días en que hubo producción que medir, y el porcentaje se pesa
        // según cuánto trabajó la planta.
        var dias = IndustriaService.CalcularOee(hoy.AddDays(-29), hoy, n)
            .Where(o => o.HayDatos).ToList();
        // Weighted average: days of 0.8 over 100 min and 0.5 over 300 min give (80+150)/400 =
        // 0.575, not 0.65.
        var minutos = dias.Sum(o => o.MinTrabajados);
        double? oee = minutos > 0
            ? dias.Sum(o => o.Total * o.MinTrabajados) / minutos
            : null;
        // Inspections use the same 30-day window as OEE and quality cost: today minus 29 through
        // today.
        var (insp, aprob) = CalidadService.Resumen(hoy.AddDays(-29), hoy);
        // Lo subcontratado que todavía no volvió.
        var subc = SubcontratosService.Lista(hoy, hoy, soloAbiertos: true);
        // Del programa al día de hoy salen las órdenes que no van a alcanzar a tiempo.
        var programa = IndustriaService.Programar(n);
        // El costo de la calidad de los últimos 30 días y su peso sobre las ventas.
        var costo = 0.0; double? costoPct = null;
        // A failure here only leaves the cost at 0 and the percentage null; the rest of the
        // summary still returns.
        try
        {
            var cc = CostoCalidadService.Calcular(hoy.AddDays(-29), hoy);
            costo = cc.Fallas;
            // No sales in the window gives null rather than dividing by zero.
            costoPct = cc.Ventas > 0 ? cc.Fallas / cc.Ventas * 100 : null;
        }
        catch (Exception ex) { Bitacora.Escribir("PlantaHoy: costo de la calidad", ex); }
        var avisos = AvisosIndustriaService.Calcular(n, true);
        if (programa.OrdenesAtrasadas > 0)
        {
            // Several blocks can belong to one order, so numbers are de-duplicated and at most
            // five are listed in the text.
            var numeros = programa.Bloques.Where(b => b.Atrasado).Select(b => b.Numero)
                .Distinct().Take(5);
            avisos.Add(new AvisosIndustriaService.Aviso("programa",
                programa.OrdenesAtrasadas == 1
                    ? "1 orden no alcanzaría su compromiso"
                    : $"{programa.OrdenesAtrasadas} órdenes no alcanzarían su compromiso",
                "Con la capacidad de cada máquina terminarían tarde: N° " + string.Join(", ", numeros),
                false, "Programación de la planta", "IconCalendario"));
        }
        // Two arguments are positional (NoAlcanzan, AfueraAtrasados, then the cost pair), so their
        // order must match the record's parameters.
        return new Resumen(
            EnProduccion: ordenes.Count,
            Atrasadas: atrasadas,
            ListasParaTerminar: ordenes.Count(x => x.Lista),
            programa.OrdenesAtrasadas,
            Trabajando: trabajando,
            TerminadasHoy: terminadasHoy,
            Terminadas7: terminadas7,
            Oee: oee,
            Inspecciones: insp,
            Aprobadas: aprob,
            Afuera: subc.Count,
            subc.Count(s => s.Atrasado(n)),
            costo, costoPct,
            avisos.OrderByDescending(a => a.Urgente).ToList());
    }
}
