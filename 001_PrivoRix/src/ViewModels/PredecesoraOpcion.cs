using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Una partida que se puede elegir como predecesora, con su casilla.</summary>
public partial class PredecesoraOpcion : ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";

    /// <summary>
    /// The generated Marcada property notifies the view when the checkbox is ticked or cleared.
    /// </summary>
    [ObservableProperty] private bool _marcada;
}
