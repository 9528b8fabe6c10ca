using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Línea editable de la guía de despacho nueva.</summary>
public partial class LineaGuiaNueva : ObservableObject
{
    /// <summary>
    /// Quantity and price are kept as raw text so partial input can be typed; parsing happens
    /// elsewhere.
    /// </summary>
    [ObservableProperty] private string _producto = "";
    [ObservableProperty] private string _cantidadTxt = "";
    [ObservableProperty] private string _precioTxt = "";
}
