/*
 * An editable product line whose quantity and price are held as text and raise change
 * notifications when edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
///  Una línea editable de cantidad/precio.
/// </summary>
public partial class GuiaLineaRow : ObservableObject
{
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public double Stock { get; init; }
    /// <summary>
    /// Formatted with thousands grouping and up to three decimals in the InvComun.Cl culture.
    /// </summary>
    public string StockTexto => Stock.ToString("#,##0.###", InvComun.Cl);
    /// <summary>
    /// The generated properties start at "1" and empty; they stay raw strings and nothing here
    /// parses them.
    /// </summary>
    [ObservableProperty] private string _cantidadTexto = "1";
    [ObservableProperty] private string _precioTexto = "";
}
