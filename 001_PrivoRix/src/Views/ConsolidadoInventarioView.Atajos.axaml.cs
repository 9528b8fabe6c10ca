using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConsolidadoInventarioView : UserControl
{
    public ConsolidadoInventarioView()
    {
        InitializeComponent();

        // Ctrl+F enfoca el cuadro Buscar, como prometen los ToolTips.
        AddHandler(KeyDownEvent, Atajos, handledEventsToo: false);

        DataContextChanged += (_, _) =>
        {
            if (DataContext is ConsolidadoInventarioViewModel vm)
            {
                // Cuando el VM cambia FilaEnfocada, la vista hace scroll hasta esa fila.
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(vm.FilaEnfocada) && vm.FilaEnfocada is { } fila)
                    {
                        var grid = this.FindControl<DataGrid>("TablaConsolidado");
                        // Posted at Background priority so the scroll runs after the grid has
                        // processed pending updates. The grid is looked up before posting and
                        // captured by the callback.
                        Dispatcher.UIThread.Post(
                            () => grid.ScrollIntoView(fila, null), DispatcherPriority.Background);
                    }

                    // Al abrir la edición, el TextBox del stock se crea recién cuando el DataGrid
                    // refresca las filas: se lo busca en diferido y se le da el foco.
                    if (e.PropertyName == nameof(vm.FilaEdicion) && vm.FilaEdicion is not null)
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (this.FindControl<TextBox>("EdStockBox") is { } b) { b.Focus(); b.SelectAll(); }
                        }, DispatcherPriority.Background);
                    }
                };
            }
        };
    }

    /// <summary>
    /// Ctrl+F enfoca Buscar (sin importar dónde esté el foco) y re-filtra con el texto que
    /// quedó guardado. Enter en Buscar salta a la próxima coincidencia vía el VM.
    /// </summary>
    private void Atajos(object? sender, KeyEventArgs e)
    {
        // HasFlag also matches Ctrl+Shift+F or Ctrl+Alt+F, not just plain Ctrl+F.
        if (e.Key is Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (DataContext is ConsolidadoInventarioViewModel vm)
            {
                vm.Filtro = vm.Filtro;          // re-filtra con el texto guardado
                vm.FilaEnfocada = null;         // re-arma el salto "Coincidencia 1/N" desde la primera
            }
            if (this.FindControl<TextBox>("BuscarBox") is { } b)
            { b.Focus(); b.SelectAll(); }
            // Marked handled even when no view model is attached, so Ctrl+F never reaches the
            // focused control.
            e.Handled = true;
        }
        else if (e.Key is Key.Escape
              && this.FindControl<TextBox>("BuscarBox") is { IsFocused: true } buscar
              && DataContext is ConsolidadoInventarioViewModel v2)
        {
            // Escape steps back one level per press: first it clears the search text, then the
            // focused row. With neither set, the key is left unhandled and keeps routing.
            if (v2.Filtro != "")
            { v2.Filtro = ""; e.Handled = true; }
            else if (v2.FilaEnfocada is not null)
            { v2.FilaEnfocada = null; e.Handled = true; }
        }
        else if (e.Key is Key.Enter && DataContext is ConsolidadoInventarioViewModel vmEnter)
        {
            // Enter counts as handled only when the view model reports a jump; otherwise it
            // continues routing.
            if (this.FindControl<TextBox>("BuscarBox") is { IsFocused: true })
                e.Handled = vmEnter.SiguienteCoincidencia();
            else if (this.FindControl<TextBox>("EdStockBox") is { IsFocused: true })
            {
                // Enter in the stock editor closes the edit by clearing FilaEdicion.
                vmEnter.FilaEdicion = null;
                e.Handled = true;
            }
        }
    }

    // ---- Acciones por fila desde la columna "Acciones" ----------------------

    /// <summary>
    /// Abre el panel de edición inline.  La fila en sí es el Tag de cada botón; con eso
    /// no hay nada que resolver por nombre ni por ancestro.
    /// </summary>
    private void EdicionManual_Click(object? sender, RoutedEventArgs e)
    {
        // Filler rows are ignored, so neither editing nor details ever open on them.
        if (sender is Button btn && btn.Tag is ConsolidadoRow fila && !fila.IsFiller
            && DataContext is ConsolidadoInventarioViewModel vm)
            vm.AbrirEdicion(fila, false);
    }

    /// <summary>
    /// Abre la tarjeta de detalles de la fila elegida.
    /// </summary>
    private void VerDetalle_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ConsolidadoRow fila || fila.IsFiller
            || DataContext is not ConsolidadoInventarioViewModel vm) return;

        vm.AbrirInspeccion(fila);
    }
}
