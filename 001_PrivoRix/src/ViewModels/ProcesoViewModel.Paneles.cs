/*
 * Handles changes to the panel and layout flags of the process view: toolbox, right panel, tree
 * palette and full screen. Each handler raises change notifications for the properties derived
 * from its flag. It then saves the new state as a preference, or, for full screen, applies it
 * through a service.
 */
namespace PrivoRix.ViewModels;

using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;

/// <summary>
/// El proceso de fabricación de un producto, paso por paso.
/// </summary>
public partial class ProcesoViewModel : ViewModelBase
{
    // Las etapas "comodín" de los combos.
    private static readonly ComboItem TodasLasEtapas = new(0, "Todas las etapas (sin perfil)");
    private static readonly ComboItem EtapaNuevaItem = new(0, "— Una etapa nueva (escríbela abajo) —");
    /// <summary>
    /// The id -1 keeps this entry apart from SinMaquinaItem, which uses 0.
    /// </summary>
    private static readonly ComboItem MaquinaNuevaItem = new(-1, "— Una máquina o puesto nuevo (escríbelo abajo) —");
    private static readonly ComboItem SinMaquinaItem = new(0, "— Sin máquina —");

    partial void OnToolboxAbiertaChanged(bool value)
    {
        OnPropertyChanged(nameof(ToolboxCerrada));
        OnPropertyChanged(nameof(AnchoToolbox));
        // The boolean is saved as "1" or "0".
        GuardarPref(PrefToolbox, value ? "1" : "0");
    }

    partial void OnPanelDerechoChanged(string value)
    {
        OnPropertyChanged(nameof(PanelVisible));
        OnPropertyChanged(nameof(RevisionAbierta));
        OnPropertyChanged(nameof(ProductosAbierto));
        // An empty panel value is saved as "NINGUNO" rather than as an empty string.
        GuardarPref(PrefPanel, value.Length == 0 ? "NINGUNO" : value);
    }

    partial void OnPaletaArbolAbiertaChanged(bool value)
    {
        OnPropertyChanged(nameof(PaletaArbolCerrada));
        OnPropertyChanged(nameof(AnchoPaletaArbol));
        GuardarPref(PrefPaletaArbol, value ? "1" : "0");
    }

    partial void OnPantallaCompletaChanged(bool value)
    {
        OnPropertyChanged(nameof(NoPantallaCompleta));
        OnPropertyChanged(nameof(TextoPantalla));
        // Full screen is not saved as a preference.
        Services.PantallaCompleta.Poner(value);
    }
}
