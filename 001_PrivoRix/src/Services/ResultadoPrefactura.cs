namespace PrivoRix.Services
{
    /// <summary>Resumen de una generación masiva de prefacturas.</summary>
    public class ResultadoPrefactura
    {
        /// <summary>
        /// Counts match GenerarPeriodo's three outcomes: generated, skipped as existing, or found
        /// empty.
        /// </summary>
        public int Generadas { get; set; }
        public int YaExistian { get; set; }
        public int SinPedidos { get; set; }
        public double Total { get; set; }
    }
}
