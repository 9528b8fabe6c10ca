namespace PrivoRix.Services;

public static partial class ObrasService
{
    // ══ Resumen económico ═════════════════════════════════════════════════

    /// <summary>
    /// Datos del resumen económico de una obra: contrato, costo directo, avance
    /// certificado, cobrado, por cobrar, retenido y gastado. `PorTipo` desglosa
    /// el gasto por tipo de documento.
    /// </summary>
    public sealed record Resumen(
        double Contrato,
        double ContratoAdicionales,
        double CostoDirecto,
        double ValorAvanzado,
        double? AvancePct,
        double Cobrado,
        double PorCobrar,
        double Retenido,
        double Gastado,
        IReadOnlyList<(string Tipo, double Importe, double Iva)> PorTipo,
        int DiasPlazo = 0,
        int DiasTranscurridos = 0)
    {
        /// <summary>Días calendario transcurridos del plazo.</summary>
        public int      DiasTranscurridos { get; init; } = DiasTranscurridos;
        /// <summary>
        /// Margin on work certified so far, not on the contract: only what has been advanced counts
        /// as earned. Example: ValorAvanzado 120000 and Gastado 90000 give 30000; it goes negative
        /// when spending runs ahead of certified progress.
        /// </summary>
        public double MargenActual => ValorAvanzado - Gastado;

        /// <summary>% de días calendario transcurridos del plazo contractual, topado a 100 (null si no hay plazo).</summary>
        public double? PlazoPct => DiasPlazo > 0
            ? Math.Min(100, DiasTranscurridos * 100.0 / DiasPlazo)
            : null;
    }

    // ══ Diario de obra ════════════════════════════════════════════════════

    /// <summary>
    /// Entrada del diario de obra. `Fotos` lista (id, nombre) de las fotos adjuntas.
    /// </summary>
    public sealed record Nota(long Id, DateTime Fecha, string Texto, string Autor,
                              bool ConFoto, string FotoNombre, string Tipo, int Importancia,
                              IReadOnlyList<(int Id, string Nombre)> Fotos);
}
