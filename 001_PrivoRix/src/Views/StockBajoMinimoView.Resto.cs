using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Lo propio de StockBajoMinimoView.axaml.cs, que queda fuera porque repite Encabezados y
// PintarEncabezados de StockBajoMinimoView.Eventos.axaml.cs.
public partial class StockBajoMinimoView : UserControl
{
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Solo actuar si el diálogo está abierto
        if (e.Key != Key.Escape) return;
        // Escape with no open dialog is left unhandled so it keeps its normal effect.
        if (DataContext is not StockBajoMinimoViewModel vm || !vm.Dialogo.Abierto) return;

        // On a confirmation, Escape means No; on an informational message it only closes it.
        if (vm.Dialogo.EsConfirmacion)
            vm.Dialogo.NoCommand.Execute(null);        // ESC = cancelar
        else
            vm.Dialogo.SiCommand.Execute(null);        // ESC = aceptar (diálogo informativo)

        // Marks the key as consumed so Escape does not reach other controls.
        e.Handled = true;
    }
}
