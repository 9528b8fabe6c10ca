/*
 * Holds one payment detail line as text fields that can only be set at initialization and default
 * to empty.
 */
namespace PrivoRix.ViewModels;
public class PagoDetalleLinea {
    public string Descripcion { get; init; } = "";
    public string Cantidad    { get; init; } = "";
    public string Neto        { get; init; } = "";
    public string Subtotal    { get; init; } = "";
}
