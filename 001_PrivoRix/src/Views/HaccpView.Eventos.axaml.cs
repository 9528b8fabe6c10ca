using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Lista de verificación: capa H.A.C.C.P.
/// El click en el botón de icono o el doble click en la fila de la tabla de peligros abre su ficha;
/// Escape cierra la ficha abierta.</summary>
public partial class HaccpView : UserControl
{
    public HaccpView()
    {
        InitializeComponent();

        // click en el botón de icono (bubble)
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not HaccpViewModel vm) return;
            // The click may come from the icon inside the button, so the nearest Button ancestor
            // supplies the Tag and classes.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case PeligroRow p when btn.Classes.Contains("hc-pel"): vm.AbrirPeligro(p); break;
                case PccRow pc when btn.Classes.Contains("hc-pcc"): vm.AbrirPcc(pc); break;
                case DesviacionRow d when btn.Classes.Contains("hc-desv"): vm.AbrirDesviacion(d); break;
                // A Tag whose row type doesn't match the button's class ends here, leaving the
                // click unhandled.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        if (this.FindControl<DataGrid>("TablaPeligros") is { } tabla)
            tabla.DoubleTapped += (_, _) =>
            {
                // Uses the grid's selected row, not where the tap landed.
                if (tabla.SelectedItem is PeligroRow r && DataContext is HaccpViewModel vm)
                    vm.AbrirPeligro(r);
            };

        // Escape cierra la ficha abierta
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not HaccpViewModel vm) return;
            // One press closes one sheet, checked hazard, control point, then deviation; with none
            // open Escape stays unhandled.
            if (vm.PelAbierto) vm.PelAbierto = false;
            else if (vm.PccAbierto) vm.PccAbierto = false;
            else if (vm.DesvAbierta) vm.DesvAbierta = false;
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
