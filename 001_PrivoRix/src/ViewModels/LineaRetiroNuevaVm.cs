using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del vale en papel: qué se llevó y cuánto quedó.</summary>
public partial class LineaRetiroNueva : ObservableObject
{
    /// <summary>
    /// These are kept as raw text from the form and are not parsed here.
    /// </summary>
    [ObservableProperty] private string _producto = "";
    [ObservableProperty] private string _cantidadTxt = "";
    [ObservableProperty] private string _hay = "";
}
