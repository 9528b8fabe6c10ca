/*
 * Turns a tap inside the purchases grid into a call to the view model's review command, passing
 * the document of the row under the pointer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class PrototipoComprasView : UserControl
{
    private void AbrirFacturaPorDobleClick(object? sender, TappedEventArgs e)
    {
        if (DataContext is not PrototipoComprasViewModel viewModel)
        {
            return;
        }

        // Walks up from the tapped element to its nearest DataGridRow, so a tap on any cell
        // content finds the row; a tap outside every row yields null and nothing runs.
        var fila = (e.Source as Avalonia.Visual)?.GetSelfAndVisualAncestors()
            .OfType<DataGridRow>()
            .FirstOrDefault()?.DataContext;

        if (fila is DocumentoPrototipoFila seleccionada)
        {
            viewModel.RevisarCommand.Execute(seleccionada);
        }
    }
}
