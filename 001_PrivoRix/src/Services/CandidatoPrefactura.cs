/*
 * Holds one client's summary for a period: identity, payment term in days, count and gross total
 * of pending sales, and whether a pre-invoice already exists.
 */
namespace PrivoRix.Services
{
    /// <summary>Cliente con pedidos pendientes en un periodo.</summary>
    public class CandidatoPrefactura
    {
        public long ClienteId { get; init; }
        public string Rut { get; init; } = "";
        public string RazonSocial { get; init; } = "";
        public int DiasPlazo { get; init; }
        public int Documentos { get; init; }
        public double Total { get; init; }
        public bool YaPrefacturado { get; init; }
    }
}
