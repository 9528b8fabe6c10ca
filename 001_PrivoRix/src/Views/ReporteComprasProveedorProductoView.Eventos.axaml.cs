/*
 * Connects user gestures in this report view to its view model. One bubbling click handler catches
 * every button click in the control and dispatches on the button's Tag type and style class.
 * Double-taps on the two tables call the same two view-model actions.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteComprasProveedorProductoView : UserControl
{
    public ReporteComprasProveedorProductoView()
    {
        InitializeComponent();

        // The final true registers for handled events too, so clicks that inner controls already
        // marked handled still arrive here.
        AddHandler(Button.ClickEvent,
            (_, e) =>
            {
                if (DataContext is not ReporteComprasProveedorProductoViewModel vm
                    || e.Source is not Control src) return;

                // The source may be content inside a button, such as its text, so the enclosing
                // button is looked up.
                var btn = src as Button ?? src.FindAncestorOfType<Button>();
                if (btn?.Tag is FilaCompraProvProd f && btn.Classes.Contains("cpp-tocar")) {
                    vm.Tocar(f);
                    e.Handled = true;
                }
                else if (btn?.Tag is LineaCompraProvProd l && btn.Classes.Contains("cpp-doc")) {
                    vm.VerDocumento(l);
                    e.Handled = true;
                }
            },
            RoutingStrategies.Bubble, true);

        TablaResumen.DoubleTapped +=
            (_, _) =>
            {
                // Unlike the button path, a summary row double-tap acts only when TieneAccion is
                // true.
                if (DataContext is ReporteComprasProveedorProductoViewModel vm
                    && TablaResumen.SelectedItem is FilaCompraProvProd f && f.TieneAccion)
                    vm.Tocar(f);
            };
        TablaDetalle.DoubleTapped +=
            (_, _) =>
            {
                if (DataContext is ReporteComprasProveedorProductoViewModel vm
                    && TablaDetalle.SelectedItem is LineaCompraProvProd l)
                    vm.VerDocumento(l);
            };
    }
}
