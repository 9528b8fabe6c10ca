/*
 * Exposes one affected lot-and-client record as display strings, read straight from the wrapped
 * record on each access.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un lote y un cliente afectado.</summary>
public class AfectadoRow
{
    public ReclamosService.Afectado A { get; init; } = null!;
    public string Lote => A.Lote;
    public string Producto => A.Producto;
    public string Cliente => A.Cliente;
    /// <summary>
    /// A null order number shows as a dash.
    /// </summary>
    public string Orden => A.NumeroOrden is { } n ? $"N° {n}" : "—";
    public string Comparte => A.Comparte;
    public string Estado => A.Retenido ? "Retenido" : "";
}
