/*
 * Holds one replenishment purchase line as an immutable record: product, date, supplier tax ID and
 * name, document type and folio, payment details, a note, quantity and net unit price.
 */
using System;

namespace PrivoRix.Services;

public sealed record CompraReposicion
{
    public long ProductoId { get; init; }
    public DateTime Fecha { get; init; }
    public string RutProveedor { get; init; }
    public string RazonSocial { get; init; }
    public string TipoDoc { get; init; }
    public string Folio { get; init; }
    public string Pago { get; init; }
    public string MedioPago { get; init; }
    public string Nota { get; init; }
    public double Cantidad { get; init; }
    public double NetoUnitario { get; init; }
}
