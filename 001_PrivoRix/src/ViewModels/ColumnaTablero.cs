using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>
/// Columna visual del tablero. Cada columna tiene su lista propia, y el chip del encabezado lleva la cantidad de
/// tarjetas de la lista, más lo que el texto traiga (ej. carriles por picking).
/// </summary>
public sealed partial class ColumnaTablero : ObservableObject
{
    public TablerosViewModel Vm { get; init; } = null!;
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";  // Encabezado visible de la columna

    /// <summary>El texto de ayuda de la columna, o vacío si nada.</summary>
    public string Ayuda { get; init; } = "";

    [ObservableProperty] private ColorWidget _color = ColorWidget.Todos[1];

    [ObservableProperty] private bool _resaltada;   // marca visual

    public ObservableCollection<TarjetaTablero> Tarjetas { get; } = new();

    /// <summary>Texto libre del tercer chip (ej. carriles por picking); vacío si no hay.</summary>
    public string Total { get; set; } = "";

    /// <summary>
    /// Cuenta, Vacia and TieneTotal are plain getters that raise no change notice when Tarjetas or
    /// Total change, so the owner must refresh the bindings.
    /// </summary>
    public string Cuenta => Tarjetas.Count.ToString();   // el chip del encabezado cuenta las tarjetas de la lista
    public bool Vacia => Tarjetas.Count == 0;
    public bool TieneTotal => Total.Length > 0;

    /// <summary>
    /// Builds a fresh list on every read, leaving out the no-colour entry so a column cannot be set
    /// to it.
    /// </summary>
    public IReadOnlyList<ColorWidget> ColoresDisponibles => ColorWidget.Todos.Where(c => c.SinColor is false).ToList();
    /// <summary>
    /// A null key is passed on as empty; with no Vm set, the command does nothing.
    /// </summary>
    [RelayCommand] private void ElegirColor(string clave) => Vm?.ColorDeColumna(this, clave ?? "");
}
