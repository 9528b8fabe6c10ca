/*
 * Holds the MRP II view's bindable forecast-comparison text, monthly chart and status message with
 * its error flag; the status starts by asking for a product.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services.Mrp;

namespace PrivoRix.ViewModels;

public partial class MrpIIViewModel : ViewModelBase
{
    [ObservableProperty] private string pronosticoComparacion = "";
    [ObservableProperty] private Grafico graficoMeses = new();
    [ObservableProperty] private string estado = "Selecciona un producto para ver el MRP II.";
    [ObservableProperty] private bool estadoEsError;
}
