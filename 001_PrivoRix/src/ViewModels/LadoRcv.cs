namespace PrivoRix.ViewModels;

/// <summary>
/// Descriptor de un lado del DTE que decide su direccion (Venta/Compra).
/// </summary>
public sealed record LadoRcv(string Nombre, bool EsVenta);
