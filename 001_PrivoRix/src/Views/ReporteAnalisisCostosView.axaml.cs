/*
 * Code-behind handlers for the cost-analysis report view turn keyboard, tap and click events into
 * calls on the view model taken from DataContext, and do nothing when DataContext is some other
 * type. Keys they act on are marked handled so no other handler processes them.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteAnalisisCostosView : UserControl
{
    /// <summary>
    /// Reacts to Escape only, and only while the filters are open; any other key is left unhandled.
    /// </summary>
    private void CerrarFiltrosConEnter(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not ReporteAnalisisCostosViewModel viewModel || !viewModel.FiltrosAbierto)
        {
            return;
        }

        viewModel.CerrarFiltrosCommand.Execute(null);
        e.Handled = true;
    }

    private void ProcesarTecladoSugerencias(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ReporteAnalisisCostosViewModel viewModel)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                viewModel.CerrarSugerencias();
                e.Handled = true;
                break;

            case Key.Down:
                viewModel.MoverCursor(1);
                e.Handled = true;
                break;

            case Key.Up:
                viewModel.MoverCursor(-1);
                e.Handled = true;
                break;

            // Space is consumed only when the list is open and the toggle succeeds, so otherwise
            // it still reaches the search box.
            case Key.Space:
                if (viewModel.SugerenciasAbiertas && viewModel.AlternarActiva())
                {
                    e.Handled = true;
                }
                break;

            case Key.Enter:
                viewModel.UsarSeleccionadosCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>Un clic en la fila de un proveedor de la matriz la abre o la cierra.</summary>
    private void AlTocarFilaMatriz(object? sender, TappedEventArgs e)
    {
        // e.Source is the tapped inner control, whose DataContext is the row; rows that are not
        // groups are ignored.
        if (DataContext is ReporteAnalisisCostosViewModel viewModel
            && (e.Source as Control)?.DataContext is CostoMatrizFila { EsGrupo: true } fila)
            viewModel.AlternarGrupo(fila);
    }

    /// <summary>La estrella del panel lateral pone o quita al proveedor de los favoritos.</summary>
    private void AlternarFavorito(object? sender, RoutedEventArgs e)
    {
        // The provider comes from the button's Tag, and a Tag that is not a string is ignored.
        if (DataContext is ReporteAnalisisCostosViewModel viewModel && sender is Button { Tag: string proveedor })
            viewModel.AlternarFavorito(proveedor);
    }

    private void AjustarAnchoSugerencias(object? sender, EventArgs e)
    {
        // Keeps the suggestion box at least 360 wide: a 250-wide search box gives 360, and a
        // 500-wide one gives 500.
        CajaSugerencias.Width = Math.Max(360, BuscadorProducto.Bounds.Width);
    }
}
