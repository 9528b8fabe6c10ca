/*
 * Routes clicks from inline buttons to the view model: a single bubbling handler finds the clicked
 * button, takes its Tag as the row and picks the action from the button's style class.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class BodegaView : UserControl
{
    public BodegaView()
    {
        InitializeComponent();

        // Handler nativo para los botones inline (Tag = la fila)
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual v || DataContext is not BodegaViewModel vm) return;
            // The source may be a part inside the button's template, so the nearest Button is
            // found by walking up from the source itself.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case ProductoBodegaRow row when btn.Classes.Contains("bo-mover"):
                    vm.AbrirMovimiento(row);
                    break;
                case ProductoBodegaRow row when btn.Classes.Contains("bo-conciliar"):
                    vm.Conciliar(row);
                    break;
                case RetiroRow r when btn.Classes.Contains("bo-retirar"):
                    vm.RetirarLinea(r);
                    break;
                default:
                    // Any other click is left unhandled and keeps bubbling.
                    return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
