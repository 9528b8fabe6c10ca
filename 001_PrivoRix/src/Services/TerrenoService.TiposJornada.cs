namespace PrivoRix.Services;

/// <summary>
/// Fiscalización de la jornada en terreno: marcaciones, jornadas y protocolos que llegan desde el
/// celular con el resto del sync.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>Un punto de la jornada.</summary>
    public sealed partial record Marcacion
    {
    }

    /// <summary>Entrada apareada con su salida: las horas salen solas, sin que nadie las teclee.</summary>
    public sealed record Jornada(
        long TrabajadorId, string Trabajador, string Cargo,
        long ObraId, string Obra,
        DateTime Entrada, DateTime? Salida,
        double Horas,
        double ValorHh,
        bool AMano,
        long EntradaId, long? SalidaId,
        double Colacion = 0,
        bool EnColacion = false)
    {
        /// <summary>
        /// Horas extra dentro de <see cref="Horas"/>: se cobran a <see cref="FactorExtra"/>.
        /// </summary>
        public double HorasExtra { get; init; }         // de ESTAS horas, las extra
        /// <summary>
        /// With the default of 1, extra hours cost the same as ordinary ones, so Costo equals Horas
        /// × ValorHh.
        /// </summary>
        public double FactorExtra { get; init; } = 1;   // 1 = 100%, 1.5 = recargo del 50%

        /// <summary>
        /// Goes negative if HorasExtra exceeds Horas; nothing here keeps HorasExtra within Horas.
        /// </summary>
        public double HorasOrdinarias => Math.Round(Horas - HorasExtra, 2);   // al 100%
        /// <summary>
        /// Extra hours are already counted inside Horas, so they are billed at FactorExtra in place
        /// of 1: billed hours = Horas − HorasExtra + HorasExtra × FactorExtra. Example: 10 h with 2
        /// extra at 1.5 and ValorHh 5000 gives (8 + 3) × 5000 = 55000, rounded to a whole amount.
        /// </summary>
        public double Costo => Math.Round(
            (Horas - HorasExtra + HorasExtra * FactorExtra) * ValorHh);

        /// <summary>
        /// A day with no paired exit stays open; Horas is whatever was stored, not computed from a
        /// missing Salida.
        /// </summary>
        public bool Abierta => Salida is null;
    }

    /// <summary>
    /// Un protocolo — las planillas que el programador completa en terreno — sin el detalle de las
    /// filas, que van aparte como <see cref="ItemProtocolo"/>.
    /// </summary>
    public sealed record Protocolo(
        long Id, string Nombre, bool Activo, int Items)
    {
        /// <summary>
        /// Text fields default to empty so Referencia and Autor can test Length without null
        /// checks.
        /// </summary>
        public string Codigo { get; init; } = "";
        public string Revision { get; init; } = "";
        public string TituloDoc { get; init; } = "";
        public string ElaboradoPor { get; init; } = "";
        public string ElaboradoCargo { get; init; } = "";
        public string RevisadoPor { get; init; } = "";
        public string RevisadoCargo { get; init; } = "";
        public string ControladoPor { get; init; } = "";
        public string ControladoCargo { get; init; } = "";
        /// <summary>
        /// Defaults to "Zona" rather than empty, unlike the other text fields.
        /// </summary>
        public string RepiteNombre { get; init; } = "Zona";
        public long? ProcedimientoId { get; init; }
        public int Adjuntos { get; init; }

        /// <summary>"PRO-006.1 · Rev. 2" — para mostrar solo si lo hay, sin casilleros vacíos.</summary>
        public string Referencia => string.Join(" · ",
            new[] { Codigo, Revision.Length > 0 ? "Rev. " + Revision : "" }
            .Where(x => x.Length > 0));

        /// <summary>
        /// Empty when ElaboradoPor is empty, even if ElaboradoCargo has a value, so the cargo never
        /// shows alone.
        /// </summary>
        public string Autor => ElaboradoPor.Length > 0
            ? "Elaborado por " + ElaboradoPor + (ElaboradoCargo.Length > 0 ? ", " + ElaboradoCargo : "")
            : "";
    }

    /// <summary>
    /// Un ítem del check list, guardado aparte del protocolo al que pertenece (<see cref="ProtocoloId"/>).
    /// </summary>
    public sealed partial record ItemProtocolo(
        long Id, long ProtocoloId,
        string Grupo, string Nombre, bool PorPiso, int Orden)
    {
        /// <summary>
        /// De qué obra son los datos del ítem. Null = datos compartidos.
        /// </summary>
        public long? ObraId { get; init; }
    }
}
