using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MovimientosInventarioView : UserControl
{
    public MovimientosInventarioView()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        // Tunnel routing runs this before any child control sees Escape. Being registered first on
        // this control, it also runs before the other Escape handlers below.
        AddHandler(InputElement.KeyDownEvent, (s, e) => { if (e.Key == Key.Escape && DataContext is MovimientosViewModel vm) vm.HabilitarBusquedaCommand.Execute(null); }, RoutingStrategies.Tunnel);
        UpdateToggleLabel();
        {
            if (DataContext is MovimientosViewModel vm)
            {
                var buscador = this.FindControl<TextBox>("Buscador");

                // Texto inicial: "Todos"
                Action applyFilterAll = () =>
                {
                    // The box is emptied before the filter command runs, so the filter starts from
                    // an empty search.
                    if (buscador != null) buscador.Text = "";
                    vm.AplicarFiltroCommand.Execute(null);
                };

                // Forzar filtro inicial al cargar
                this.AttachedToVisualTree += (_, __) => applyFilterAll();

                // Borrar texto al entrar en modo búsqueda
                vm.PropertyChanged += (_, e) =>
                {
                    // Only the switch into editing clears the text; leaving editing keeps it.
                    if (e.PropertyName == nameof(MovimientosViewModel.EstaEditando)
                        && vm.EstaEditando
                        && buscador != null)
                        buscador.Text = "";
                };

                // Escape en buscador / global  ⇒ “Todos”
                if (buscador != null)
                    buscador.AddHandler(InputElement.KeyDownEvent, (_, e) =>
                    {
                        if (e.Key == Key.Escape) applyFilterAll();
                    }, RoutingStrategies.Tunnel);
                // Escape can trigger the filter twice: once from the search box handler and once
                // from this one.
                AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key == Key.Escape) applyFilterAll(); }, RoutingStrategies.Tunnel);
            }
        }
        AddHandler(
            Avalonia.Input.InputElement.KeyDownEvent,
            (s, e) =>
            {
                // 1) Atajo global: Escape  ⇒ pasar a VISUALIZAR y filtrar “Todos”
                if (e.Key == Avalonia.Input.Key.Escape)
                {
                    if (DataContext is PrivoRix.ViewModels.MovimientosViewModel vm)
                    {
                        if (this.FindControl<TextBox>("Buscador") is Avalonia.Controls.TextBox buscador)
                            buscador.Text = "";                    // borra cualquier búsqueda escrita
                        vm.CancelarEdicionCommand.Execute(null);   // modo visualizar
                    }
                    // Not marked handled: the focused control's own Escape (closing the
                    // suggestions, cancelling a confirmation) still runs after this.
                }

                // 2) Cantidad de una fila de origen ⇒ normalizar
                if (e.Source is Avalonia.Controls.TextBox tb &&
    tb.Classes.Contains("qty-origen") &&
    tb.DataContext is PrivoRix.ViewModels.OrigenMovRow ot)
                {
                    // This runs on every key press in the row, during tunnelling, so it sees the
                    // text from before the current keystroke is applied.
                    ot.Normalizar();
                }
            },
            Avalonia.Interactivity.RoutingStrategies.Tunnel);   // se dispara antes que los handlers del propio grid
    }
}
