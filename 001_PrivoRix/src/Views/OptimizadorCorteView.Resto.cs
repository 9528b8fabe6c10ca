using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Lo de OptimizadorCorteView.axaml.cs que no está en OptimizadorCorteView.ClicsFila.axaml.cs (esa pieza
/// repite el constructor).
/// </summary>
public partial class OptimizadorCorteView : UserControl
{
    /// <summary>Escape en el buscador = cerrar el selector de retazo o material abierto.</summary>
    private void BuscadorProducto_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not OptimizadorCorteViewModel vm) return;
        // The offcut picker takes precedence: with both open, one Escape closes only it.
        if (vm.RetazoEdAbierto)
        {
            vm.CerrarRetazoEdCommand.Execute(null);
            // Marked handled only when a picker closed; otherwise Escape keeps routing to parent
            // handlers.
            e.Handled = true;
        }
        else if (vm.MaterialAbierto)
        {
            vm.CerrarMaterialCommand.Execute(null);
            e.Handled = true;
        }
    }
}
