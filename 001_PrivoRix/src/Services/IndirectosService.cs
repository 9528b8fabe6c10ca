using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Costos indirectos de fábrica: lo que cuesta tener la planta, sin haber producido nada
/// (arriendo, remuneraciones de planta, energía, mantención…). Se cargan a las órdenes CON UNA
/// BASE DE REPARTO — llave de prorrateo —, porque repartirlos por igual entre una orden de minutos y
/// una de días los reparte mal.</summary>
public static class IndirectosService
{
    public const string HorasHombre = "HORAS_HOMBRE";
    public const string HorasMaquina = "HORAS_MAQUINA";
    public const string Unidades = "UNIDADES";
    public const string CostoDirecto = "COSTO_DIRECTO";

    public static readonly (string Cod, string Nombre, string De)[] Bases =
    {
        (HorasHombre,  "Horas de trabajo",   "hora de trabajo"),
        (HorasMaquina, "Horas de máquina",   "hora de máquina"),
        (Unidades,     "Unidades producidas", "unidad"),
        (CostoDirecto, "Costo directo ($)",   "peso de costo directo"),
    };

    public sealed record Concepto(long Id, string Nombre, double MontoMensual, string Base, bool Activo)
    { public string BaseTxt => Bases.FirstOrDefault(b => b.Cod == Base).Nombre ?? Base; }

    public static List<Concepto> Conceptos(bool soloActivos = false)
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT id, nombre, monto_mensual, base, activo FROM fabrica_indirectos WHERE IFNULL(borrado,0) = 0 " + (soloActivos ? "AND activo = 1" : "") + " ORDER BY nombre")
            .Select(r => new Concepto(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["monto_mensual"]), Convert.ToString(r["base"]) ?? HorasHombre,
                Convert.ToInt64(r["activo"]) == 1)).ToList();
    }

    public static string? Guardar(long? id, string nombre, double montoMensual, string baseReparto, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return "Escribe el concepto (ej.: arriendo de la planta).";
        if (montoMensual < 0) return "El monto no puede ser negativo.";
        if (Bases.All(b => b.Cod != baseReparto)) return "Elige cómo se reparte (horas de trabajo, de máquina, unidades o costo directo).";
        using var cn = Db.Open();
        // The name must be unique ignoring case among rows that are not deleted. For a new row,
        // `$i` is 0 so that no existing row is excluded. Soft-deleted rows do not block reusing a
        // name.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_indirectos WHERE lower(nombre) = lower($n) AND IFNULL(borrado,0) = 0 AND id <> $i",
                ("$n", nombre), ("$i", id ?? 0)) > 0) return "Ya existe «" + nombre + "».";
        if (id is > 0)
            Db.Execute(cn, "UPDATE fabrica_indirectos SET nombre = $n, monto_mensual = $m, base = $b, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$n", nombre), ("$m", Math.Round(montoMensual, 2)), ("$b", baseReparto), ("$a", activo ? 1 : 0), ("$i", id));
        else
            Db.Execute(cn, "INSERT INTO fabrica_indirectos (nombre, monto_mensual, base, activo) VALUES ($n, $m, $b, $a)",
                ("$n", nombre), ("$m", Math.Round(montoMensual, 2)), ("$b", baseReparto), ("$a", activo ? 1 : 0));
        return null;
    }

    public static void Eliminar(long id)
    {
        using var cn = Db.Open();
        // This is a soft delete. The row stays in the table, but every query here filters it out
        // through `borrado`.
        Db.Execute(cn, "UPDATE fabrica_indirectos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>Resultado de una orden: su contribución (venta menos costo directo) y los indirectos
    /// que se le cargan según las bases de reparto.</summary>
    public sealed record OrdenResultado(FabricaService.CostoOrden C, double HorasHombre, double HorasMaquina, double Unidades, double Indirectos)
    {
        public double Contribucion => C.Valor - C.Total;
        public double? ContribucionPct => C.Valor > 0 ? Contribucion / C.Valor * 100 : null;
        public double Resultado => Contribucion - Indirectos;
        /// <summary>
        /// Any code other than the three known ones falls back to direct cost. This matches
        /// Conceptos, which treats a null base as labour hours, and Guardar, which accepts only the
        /// four codes.
        /// </summary>
        public double Base(string b) => b switch { IndirectosService.HorasHombre => HorasHombre, IndirectosService.HorasMaquina => HorasMaquina, IndirectosService.Unidades => Unidades, _ => C.Total };
    }
    /// <summary>Tasa de un concepto: su monto en el período dividido por el total de su base.</summary>
    public sealed record Tasa(Concepto Concepto, double MontoPeriodo, double BaseTotal)
    { public double? PorUnidad => BaseTotal > 0 ? MontoPeriodo / BaseTotal : null; }
    public sealed record Analisis(IReadOnlyList<Tasa> Tasas, IReadOnlyList<OrdenResultado> Ordenes, int Dias)
    {
        public double Venta => Ordenes.Sum(o => o.C.Valor);
        public double CostoDirecto => Ordenes.Sum(o => o.C.Total);
        public double Contribucion => Venta - CostoDirecto;
        public double? ContribucionPct => Venta > 0 ? Contribucion / Venta * 100 : null;
        public double Indirectos => Tasas.Sum(t => t.MontoPeriodo);
        /// <summary>Indirectos que ninguna base alcanzó a repartir (faltan datos: una orden sin la
        /// unidad capturada, o una sin minutos).</summary>
        public double SinRepartir => Tasas.Where(t => t.BaseTotal <= 0).Sum(t => t.MontoPeriodo);
        public double Resultado => Contribucion - Indirectos;
        /// <summary>Punto de equilibrio: indirecto / margen de contribución = la venta mínima para no perder un peso.</summary>
        public double? PuntoEquilibrio => ContribucionPct is > 0 and var pct ? Indirectos / (pct / 100) : null;
    }
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The `dias` count includes both ends, so one day gives 1 and the 1st to the 30th gives 30. It
    /// is clamped to at least 1 for a reversed range. The monthly amount is scaled by `dias /
    /// 30.4`, so 304,000 a month over 10 days gives 100,000.
    /// </summary>
    public static Analisis Analizar(DateTime desde, DateTime hasta)
    {
        // El indirecto se fija por mes; para un día o un trimestre hay que prorratearlo a ese período.
        int dias = Math.Max(1, (int)(hasta.Date - desde.Date).TotalDays + 1);

        // Los costos de las órdenes terminadas (sólo lee). Las horas de máquina se suman aparte,
        // desde los tiempos registrados en centros de tipo máquina.
        var costos = FabricaService.CostosPeriodo(desde, hasta, "TERMINADO");
        using var cn = Db.Open();
        var maquina = new Dictionary<long, double>();
        // The query is skipped when there are no orders, because an empty IN () list would be
        // invalid SQL. The ids are longs joined into the text, not parameters. Machine minutes are
        // converted to hours, so 90 minutes becomes 1.5.
        if (costos.Count > 0)
            foreach (var r in Db.Query(cn, $@"SELECT t.orden_id, SUM(t.minutos) AS m FROM fabrica_tiempos t
                                                JOIN fabrica_etapas e ON e.id = t.etapa_id JOIN fabrica_centros c ON c.id = e.centro_id
                                               WHERE c.tipo = 'MAQUINA' AND t.orden_id IN ({string.Join(',', costos.Select(o => o.OrdenId))}) GROUP BY t.orden_id"))
                maquina[Convert.ToInt64(r["orden_id"])] = Convert.ToDouble(r["m"]) / 60;
        // The `Indirectos` value starts at 0 and is filled in below, once every base total is
        // known. Units are summed from the order detail, and an order with no detail rows gets 0
        // units.
        var ordenes = costos.Select(o => new OrdenResultado(o, o.Minutos / 60,
            maquina.GetValueOrDefault(o.OrdenId),
            Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad_producida),0) FROM produccion_ordenes_detalle WHERE orden_id = $o", ("$o", o.OrdenId)), 0)).ToList();

        // Cada concepto se reparte entre las órdenes según su propia base.
        var tasas = Conceptos(soloActivos: true).Select(c => new Tasa(c,
            Math.Round(c.MontoMensual * dias / 30.4, 0), ordenes.Sum(o => o.Base(c.Base)))).ToList();
        // Each order's load is the sum over concepts of rate × that order's own base. Concepts
        // whose base total is zero contribute nothing here and surface only in SinRepartir, so the
        // per-order loads add up to Indirectos minus SinRepartir, give or take rounding.
        var conCarga = ordenes.Select(o => o with
        {
            Indirectos = Math.Round(tasas.Where(t => t.PorUnidad != null).Sum(t => t.PorUnidad!.Value * o.Base(t.Concepto.Base)), 0)
        }).ToList();
        // Orders are sorted by result from worst to best, so orders that lose money come first.
        return new Analisis(tasas, conCarga.OrderBy(o => o.Resultado).ToList(), dias);
    }
}
