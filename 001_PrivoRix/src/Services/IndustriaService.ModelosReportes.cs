
/*
 * Records for the production reports: material-requirement lines, machine stoppages, OEE and
 * reliability per work centre. Each record carries raw totals as positional values and derives its
 * ratios in computed properties, so those properties change whenever the totals do.
 */
namespace PrivoRix.Services;

public static partial class IndustriaService
{
    // ======================================================================
    // REPORTES (M156) — piezas reales
    // ======================================================================
    /// <summary>Una fila de carga: cuántas horas necesita vs cuántas tiene una máquina/célula.</summary>
    public sealed partial record Carga
    {
    }


    // ======================================================================
    // MRP-LITE (M154)
    // ======================================================================
    public sealed record LineaMrp(long InsumoId, string Codigo, string Nombre, string Unidad,
        double Necesario, double Stock, double Minimo, double Sugerido,
        DateTime? Cuando, string Proveedor, double CostoUnit,
        IReadOnlyList<string> Ordenes)
    {
        /// <summary>
        /// Rounded to three decimals and never negative: 10 needed with 7.25 in stock gives 2.75,
        /// while 12.5 in stock gives 0.
        /// </summary>
        public double Faltante => Math.Max(0, Math.Round(Necesario - Stock, 3));
        public double CostoEstimado => Math.Round(Sugerido * CostoUnit, 0);
        public double EnCamino { get; init; }
        public string MotivoProveedor { get; init; } = "";
    }


    // ======================================================================
    // OEE (M157) — disponibilidad × rendimiento × calidad, y MTBF/MTTR
    // ======================================================================
    public sealed record Parada(long Id, long CentroId, string Centro, DateTime Inicio, DateTime? Fin,
        double Minutos, string Motivo, bool Planificada, string Observacion)
    {
        public bool Abierta => Fin is null;
    }

    public sealed record Oee(long CentroId, string Centro, string Color, double MinTrabajados,
        double MinEstandar, double MinParadas, double MinParadasPlan, double Producido, double Rechazado)
    {
        /// <summary>
        /// Only worked and stopped minutes count here. MinParadasPlan is not used. Example: 300
        /// worked and 60 stopped gives 300/360 ≈ 0.833.
        /// </summary>
        public double Disponibilidad => MinTrabajados + MinParadas > 0
            ? MinTrabajados / (MinTrabajados + MinParadas) : 0;
        /// <summary>
        /// Capped at 1, so 330 standard minutes over 300 worked still gives 1.
        /// </summary>
        public double Rendimiento => MinTrabajados > 0 ? Math.Min(1, MinEstandar / MinTrabajados) : 0;
        /// <summary>
        /// 100 produced with 5 rejected gives 0.95. With no output but some worked time, quality
        /// counts as 1.
        /// </summary>
        public double Calidad => Producido > 0 ? Math.Max(0, (Producido - Rechazado) / Producido) : (MinTrabajados > 0 ? 1 : 0);
        public double Total => Disponibilidad * Rendimiento * Calidad;
        public bool HayDatos => MinTrabajados > 0 || MinParadas > 0;
    }

    public sealed partial record Confiabilidad(long CentroId, string Centro, string Color, double MinTrabajados,
        int Fallas, double MinFallas, double MinOtrasParadas)
    {
        /// <summary>
        /// Null unless there are both failures and worked minutes. Otherwise worked minutes are
        /// divided by MinutosSinEstandar and then by the failure count.
        /// </summary>
        public double? MtbfHoras => Fallas > 0 && MinTrabajados > 0 ? MinTrabajados / MinutosSinEstandar / Fallas : null;
        public double? MttrMin => Fallas > 0 ? MinFallas / Fallas : null;
        /// <summary>
        /// Null when there are no worked or failure minutes. Unlike Oee, only failure minutes
        /// reduce it.
        /// </summary>
        public double? Disponibilidad => MinTrabajados + MinFallas > 0 ? MinTrabajados / (MinTrabajados + MinFallas) : null;
        public bool HayDatos => MinTrabajados > 0 || Fallas > 0 || MinOtrasParadas > 0;
    }
}
