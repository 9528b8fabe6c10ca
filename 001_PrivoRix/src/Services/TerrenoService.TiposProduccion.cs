namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>Piezas que un operario dejó hechas en una orden de maestranza.</summary>
    public sealed record ProduccionOperario(
        long Id,
        long OrdenId,
        long Numero,
        long ObraId,
        string Obra,
        long TrabajadorId,
        string Trabajador,
        DateTime Fecha,
        string Pieza,
        double Cantidad,
        string Nota);

    /// <summary>Horas y costo de un trabajador en una obra o centro.</summary>
    public sealed record HorasHombre(
        long TrabajadorId,
        string Trabajador,
        string Cargo,
        long ObraId,
        string Centro,
        string Tipo,
        double Horas,
        double Costo,
        int Dias)
    {
        /// <summary>Costo por hora, redondeado; 0 si no hay horas.</summary>
        public double ValorHora => Horas > 0 ? Math.Round(Costo / Horas) : 0;

        /// <summary>
        /// Overtime portion of Horas, not extra on top of it; defaults to 0 when not set, so all
        /// hours count as regular. Kept outside the positional parameters so callers set it with an
        /// initializer.
        /// </summary>
        public double HorasExtra { get; init; }

        /// <summary>
        /// Rounded to two decimals to absorb floating-point residue, e.g. 9.3 total with 1.1 extra
        /// gives 8.2. Goes negative if HorasExtra exceeds Horas; nothing here clamps it.
        /// </summary>
        public double HorasOrdinarias => Math.Round(Horas - HorasExtra, 2);
    }

    /// <summary>Consentimiento firmado: fecha, texto aceptado y firma.</summary>
    public sealed record Consentimiento(DateTime? Fecha, string Texto, string Firma);

    /// <summary>Novedad de personal (ausencias y otras) de un trabajador.</summary>
    public sealed partial record NovedadPersonal(
        long Id,
        long TrabajadorId,
        string Trabajador,
        string Cargo,
        string Tipo,
        DateTime Desde,
        DateTime? Hasta,
        string Nota,
        string Usuario,
        DateTime? Anotada = default)
    {
        /// <summary>Si es una ausencia que cubre el día indicado; sin fecha de término, dura sólo el día de inicio.</summary>
        public bool Vigente(DateTime dia)
            => NovedadesDeAusencia.Contains(Tipo)
               && Desde.Date <= dia.Date
               && (Hasta ?? Desde).Date >= dia.Date;
    }
}
