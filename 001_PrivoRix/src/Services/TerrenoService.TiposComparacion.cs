using System;
using System.Collections.Generic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace PrivoRix.Services;

/// <summary>Compara el programado del contrato/OT vs lo ejecutado (salidas de insumos).</summary>
public static partial class TerrenoService
{
    /// <summary>
    /// One comparison row, used both per job and per person; planned and actual hours are each
    /// split into ordinary and extra so either total can be rebuilt.
    /// </summary>
    public sealed record HhComparada(long Id, string Nombre, string Detalle)
    {
        public double ProgOrd { get; set; } public double ProgExt { get; set; }
        public double RealOrd { get; set; } public double RealExt { get; set; }
        public double CostoProg { get; set; } public double CostoReal { get; set; }
        public int DiasProg { get; set; } public int DiasReal { get; set; } public int DiasSinMarcar { get; set; }
        public double Prog => ProgOrd + ProgExt;
        public double Real => RealOrd + RealExt;
        public double Diferencia => Real - Prog;
        /// <summary>
        /// Percent of planned hours actually worked; with nothing planned it reports 0 instead of
        /// dividing by zero, e.g. 12 real over 8 planned gives 150.
        /// </summary>
        public double Pct => Prog > 0 ? Real * 100.0 / Prog : 0;
    }

    /// <param name="PorObra">Horas-hombre comparadas por obra.</param>
    /// <param name="PorPersona">Horas-hombre comparadas por persona.</param>
    public sealed record HhProgramadoReal(List<HhComparada> PorObra, List<HhComparada> PorPersona);

    /// <summary>Un insumo del vehículo.</summary>
    public sealed record InsumoVeh(long Id, long VehiculoId, string Tipo, string Descripcion,
        double Cantidad, double CostoNeto, double CadaKm, double CadaHoras,
        long? PlanId, string? Plan, string? Nota)
    {
        /// <summary>
        /// Rounded to a whole amount before the per-km and per-hour rates are derived, e.g. 3 ×
        /// 1999.5 = 5998.5 rounds to 5998 (banker's rounding).
        /// </summary>
        public double Total => Math.Round(Cantidad * CostoNeto);
        /// <summary>
        /// A zero or negative interval means no rate applies, so it yields 0.
        /// </summary>
        public double PorKm => CadaKm > 0 ? Total / CadaKm : 0;
        public double PorHora => CadaHoras > 0 ? Total / CadaHoras : 0;
    }

    /// <summary>Insumo nuevo.</summary>
    public sealed partial record InsumoNuevo(long Id, string Tipo, string Descripcion,
        double Cantidad, double CostoNeto, double CadaKm, double CadaHoras, long? PlanId, string? Nota);

    // ── Datos de guía de despacho ─────────────────────────────────────────────

    /// <summary>Campos de la tarjeta <strong>Datos guía</strong> de la OT.</summary>
    public sealed partial record DatosGuia;
}
