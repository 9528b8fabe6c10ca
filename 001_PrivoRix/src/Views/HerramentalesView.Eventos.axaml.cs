/*
 * Routes user input on this view to the view model: one bubbling click handler dispatches buttons
 * inside rows by their Tag and style class, a double tap on the grid opens the selected row, and
 * Escape closes the detail panel. Each handler reads the view model from DataContext when the
 * event fires.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class HerramentalesView : UserControl
    {
        public HerramentalesView()
        {
            InitializeComponent();

            // Botones dinámicos: un único handler enruta por el Tag.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (!(e.Source is Visual src) || !(DataContext is HerramentalesViewModel vm)) return;
                // The click source may be content inside a button, so this walks up the visual
                // tree to the nearest Button.
                var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                switch (btn?.Tag)
                {
                    case HerramentalRow h when btn.Classes.Contains("he-abrir"):
                        vm.Abrir(h);
                        break;
                    case HerrVinculoRow v when btn.Classes.Contains("he-quitar-v"):
                        vm.QuitarVinculo(v);
                        break;
                    default:
                        // Unmatched clicks stay unhandled so they keep bubbling to other handlers.
                        return;
                }
                e.Handled = true;
            }, RoutingStrategies.Bubble);

            var g = this.FindControl<DataGrid>("TablaHerr");
            // Without a grid named TablaHerr, double-tap opening is simply not wired.
            if (g != null)
                g.DoubleTapped += (_, _) =>
                {
                    if (g.SelectedItem is HerramentalRow r
                        && DataContext is HerramentalesViewModel vm) vm.Abrir(r);
                };

            // Escape cierra el detalle (hotkey de la ficha)
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape is marked handled only when the panel is open; otherwise it keeps
                // bubbling.
                if (e.Key == Key.Escape && DataContext is HerramentalesViewModel vm && vm.FichaAbierta)
                {
                    vm.FichaAbierta = false;
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble);
        }
    }
}
