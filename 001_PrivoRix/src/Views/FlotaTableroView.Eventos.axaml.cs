/*
 * Handles bubbling events at the view root: clicks on card buttons call AbrirKm or AbrirMantencion
 * with the TarjetaVehiculo in the button's Tag, and Escape calls CerrarLoDeArriba.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class FlotaTableroView : UserControl
{
    public FlotaTableroView()
    {
        InitializeComponent();
        // Action buttons are created at runtime → route clicks at root-level.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual src || DataContext is not FlotaTableroViewModel vm) return;
            // The click source may be an element inside the button, so the nearest Button ancestor
            // is used.
            var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn?.Tag is not TarjetaVehiculo t) return;
            if (btn.Classes.Contains("fl-km")) vm.AbrirKm(t);
            else if (btn.Classes.Contains("fl-mant")) vm.AbrirMantencion(t);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape is marked handled only when CerrarLoDeArriba returns true.
            if (e.Key == Key.Escape && DataContext is FlotaTableroViewModel w && w.CerrarLoDeArriba())
            { e.Handled = true; }
        }, RoutingStrategies.Bubble);
    }
}
