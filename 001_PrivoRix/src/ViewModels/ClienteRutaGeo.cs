using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un cliente que se puede elegir para la ruta.</summary>
public partial class ClienteRutaGeo : ObservableObject
{
    public int Indice { get; init; }
    public string Nombre { get; init; } = "";
    public GeoPunto Punto { get; init; }
    public long Id { get; init; }
    /// <summary>
    /// Only this field is observable, so ticking a customer updates the view while the other fields
    /// stay fixed.
    /// </summary>
    [ObservableProperty] private bool _elegido;
}
