using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using PrivoRix.Models;

namespace PrivoRix.Views;

public partial class FlotaTableroView : UserControl
{
    /// <summary>
    /// Builds a new WrapPanel per use; one panel cannot have two parents.
    /// </summary>
    private static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());

    // constructor: el de FlotaTableroView.Eventos.axaml.cs (con los manejadores de clic y teclado)
}
