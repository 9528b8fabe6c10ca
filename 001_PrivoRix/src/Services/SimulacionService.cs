using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Simulador tipo "y si…": vuelve a calcular el plan de materiales con supuestos
/// distintos (muy pedido o muy poco, un centro más cargado, horas extra, otra máquina para
/// sacar lo que no cabe, lo que pase con materiales y con precios) y te enseña cuánto cambia la
/// carga de la planta, el dinero y si alcanza el ritmo. Reutiliza, sin calcular de nuevo:
/// la carga por centro (MrpIIService.Capacidad), las finanzas proyectadas
/// (MrpIIService.Finanzas) y los cuellos de botella (MrpIIService.Ritmo). Nunca escribe.</summary>
public static class SimulacionService
{
    /// <summary>Supuestos del escenario. Los porcentajes se leen tal como se ven en la pantalla:
    /// 0 = como hoy, 10 = pedido 10 % más alto, -5 = materiales 5 % más baratos.</summary>
    public sealed record Escenario(double DemandaPct, long? CentroId, double HorasExtraSemana,
        bool OtraMaquina, double MaterialesPct, double PrecioPct, bool ConPronostico = true);

    /// <summary>Un centro tal como queda bajo este escenario: su capacidad y cuánto se le carga.</summary>
    public sealed record CentroSim(string Centro, string Color, double CapacidadSemana,
        double UsoBase, double UsoEscenario)
    {
        /// <summary>¿Se pasa ya en el plan de hoy?</summary>
        public bool SobrecargadoBase => UsoBase > 100.0 + 1e-9;
        /// <summary>¿Se pasa bajo el escenario?</summary>
        public bool SobrecargadoEscenario => UsoEscenario > 100.0 + 1e-9;
    }

    /// <summary>Ventas, costo, compras y centros en cuello de botella de una proyección.</summary>
    public sealed record Resultado(double Venta, double Costo, double Compras,
        int CentrosSobrecargados, string Cuello, double CuelloUso,
        int LineasNoAlcanzan, int Lineas)
    {
        public double Margen => Venta - Costo;
        /// <summary>
        /// The percentage is null when there are no sales, which avoids dividing by zero.
        /// </summary>
        public double? MargenPct => Venta > 0 ? Margen / Venta * 100 : null;
    }

    /// <summary>La comparación: el plan de hoy frente al escenario.</summary>
    public sealed record Comparacion(Resultado Base, Resultado Escenario,
        IReadOnlyList<CentroSim> Centros, IReadOnlyList<string> Lectura);

    /// <summary>Simula.</summary>
    public static Comparacion Simular(DateTime hoy, long sucursalId, Escenario e)
    {
        const int semanas = 8;
        // Negative total demand is clamped to zero, so -100 % or below means no demand at all. For
        // example, DemandaPct 10 gives a factor of 1.1.
        var factor = Math.Max(0.0, 1.0 + e.DemandaPct / 100.0);

        var baseCap = MrpIIService.Capacidad(hoy, sucursalId, semanas, e.ConPronostico);
        var baseFin = MrpIIService.Finanzas(hoy, sucursalId, semanas, e.ConPronostico);
        var baseRit = MrpIIService.Ritmo(hoy, sucursalId, e.ConPronostico);

        // Nombre del centro del escenario para saber si las horas extra van al mismo.
        string? nombreCentro = null;
        // The database is opened only when a center was chosen. Without one, no center receives
        // extra capacity.
        if (e.CentroId is long cid)
        {
            using var cn = Db.Open();
            nombreCentro = IndustriaService.Centros(cn).FirstOrDefault(c => c.Id == cid)?.Nombre;
        }

        var centros = baseCap.Select(c =>
        {
            // Extra capacity goes only to the center whose name matches the chosen one.
            // OtraMaquina adds a full copy of the weekly capacity, and negative overtime is
            // ignored.
            var extra = c.Centro == nombreCentro
                ? (e.OtraMaquina ? c.CapacidadSemana : 0.0) + Math.Max(0.0, e.HorasExtraSemana)
                : 0.0;
            var cap = c.CapacidadSemana + extra;
            // The load is the busiest week's requirement, not the average. A center with no weeks
            // counts as 0.
            var carga = c.Requerido.DefaultIfEmpty(0).Max();
            // Base use is measured against today's capacity. Scenario use scales the load by the
            // factor and divides by the enlarged capacity. For example, 120 h load on 100 h with
            // factor 1.1 and 40 extra hours gives 120 % base and 132/140 ≈ 94 % scenario.
            return new CentroSim(c.Centro, c.Color, cap, c.CapacidadSemana > 0
                    ? carga / c.CapacidadSemana * 100 : 0,
                cap > 0 ? carga * factor / cap * 100 : 0);
        }).OrderByDescending(c => c.UsoEscenario).ToList();
        // The list is ordered by scenario use, so the busiest center in today's plan has to be
        // found with its own ordering.
        var quemaPlan = centros.OrderByDescending(c => c.UsoBase).FirstOrDefault();
        var cuello = centros.FirstOrDefault();

        // El dinero, el mismo que en Finanzas.
        double Suma(Func<MrpIIService.SemanaFinanzas, double> f) => baseFin.Sum(f);
        var ventaBase = Suma(s => s.Venta);
        var matBase = Suma(s => s.Materiales);
        var moBase = Suma(s => s.ManoObra);
        var maqBase = Suma(s => s.Maquina);
        var comprasBase = Suma(s => s.Compras);
        var pMat = 1.0 + e.MaterialesPct / 100.0;

        var resBase = new Resultado(ventaBase, matBase + moBase + maqBase, comprasBase,
            centros.Count(c => c.SobrecargadoBase), quemaPlan?.Centro ?? "—",
            quemaPlan?.UsoBase ?? 0,
            baseRit.Count(r => r.Takt is not null && r.Cuello is not null && !r.Alcanza),
            baseRit.Count(r => r.Takt is not null && r.Cuello is not null));

        // Ritmo en escenario: si sube la demanda, el takt (tiempo para sacar cada cosa entre
        // todas las semanas) se encoge en la misma medida, porque se venden más piezas pero el
        // tiempo sigue siendo el mismo. El cuello queda igual: el que era el más lento sigue
        // siendo el más lento.
        var lineasNoAlcanzanEsc = baseRit.Count(r => r.Takt is { } takt && r.Cuello is not null
            && factor > 0 && r.Ciclo > takt / factor + 1e-9);

        // The price change touches only sales. The materials change touches material cost and
        // purchases. Labour and machine cost move only with demand.
        var resEsc = new Resultado(ventaBase * factor * (1 + e.PrecioPct / 100.0),
            (matBase * pMat + moBase + maqBase) * factor,
            comprasBase * factor * pMat,
            centros.Count(c => c.SobrecargadoEscenario), cuello?.Centro ?? "—",
            cuello?.UsoEscenario ?? 0,
            lineasNoAlcanzanEsc,
            resBase.Lineas);

        var lectura = new List<string>();
        if (cuello is not null && cuello.SobrecargadoEscenario)
        {
            // The shortfall is measured against the enlarged capacity. For example, 125 % of 140 h
            // leaves 35 h missing per week.
            var faltan = (cuello.UsoEscenario / 100.0 - 1.0) * cuello.CapacidadSemana;
            lectura.Add($"«{cuello.Centro}» no da abasto: queda al {cuello.UsoEscenario:0} % en la semana "
                      + $"más cargada; le faltan unas {Math.Ceiling(faltan)} h por semana "
                      + "(horas extra, otro turno u otra máquina).");
        }
        else if (cuello is not null)
            lectura.Add($"El centro más cargado sería «{cuello.Centro}», al {cuello.UsoEscenario:0} %: "
                      + "la planta da abasto.");
        // Only a rise in failing lines is reported. Lines that start reaching takt produce no
        // message.
        if (resEsc.LineasNoAlcanzan > resBase.LineasNoAlcanzan)
            lectura.Add($"{resEsc.LineasNoAlcanzan - resBase.LineasNoAlcanzan} línea(s) más dejan de "
                      + "alcanzar su takt (ver Plan maestro → Ritmo).");

        var margen = resEsc.Margen - resBase.Margen;
        lectura.Add($"El margen de las {semanas} semanas {(margen >= 0 ? "sube" : "baja")} "
                  + $"${InvComun.N0(Math.Abs(margen))}" + (resEsc.MargenPct is { } mp ? $" (queda en {mp:0.#} % "
                  + "de la venta)." : "."));
        // Differences of half a currency unit or less are treated as rounding and not reported.
        if (Math.Abs(resEsc.Compras - resBase.Compras) > 0.5)
            lectura.Add("Las compras cambian en $" + InvComun.N0(resEsc.Compras - resBase.Compras)
                      + ": revisa la caja.");

        return new Comparacion(resBase, resEsc, centros, lectura);
    }
}
