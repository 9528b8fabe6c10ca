/*
 * Holds one purchase line, whose subtotal is recomputed from quantity times unit net, rounded to
 * two decimals.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public class LineaCompra
{
    public string Descripcion { get; init; } = "";
    public long? ProductoId { get; init; }
    public double Cantidad { get; init; }
    public double NetoUnitario { get; init; }
    public double Subtotal => Math.Round(Cantidad * NetoUnitario, 2);
}
