/*
 * Editable price text for one price list, labelled with the list's name as a price including IVA.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace PrivoRix.ViewModels;
public partial class PrecioListaFila : ObservableObject
{
    public long ListaId { get; init; }
    [ObservableProperty] private string _texto = "";
    public string Nombre { get; init; } = "";
    public string Etiqueta => "Precio " + Nombre + " con IVA";
}
