/*
 * Routes row-removal clicks and the Escape key from anywhere in the view to the view model, so no
 * handler is needed on each control.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProductosMedidaView : UserControl
{
    public ProductosMedidaView()
    {
        InitializeComponent();
        AddHandler(Button.ClickEvent, OnQuitarFilaClick, RoutingStrategies.Bubble);
        // Tunnel lets the view see Escape before a focused child control can handle it.
        AddHandler(KeyDownEvent, OnView_KeyDown, RoutingStrategies.Tunnel);
    }

    private void OnQuitarFilaClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual src || DataContext is not ProductosMedidaViewModel vm) return;
        // The click Source may be a visual inside the button's content, so the code walks up to
        // the nearest enclosing Button.
        var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        // Both the Tag's row type and the CSS-style class must match; other buttons' clicks keep
        // bubbling unhandled.
        if (btn?.Tag is MedidaEdicionRow m && btn.Classes.Contains("pm-quitar-medida"))
        {
            vm.QuitarMedida(m);
            e.Handled = true;
            return;
        }
        if (btn?.Tag is LineaEdicionRow l && btn.Classes.Contains("pm-quitar-linea"))
        {
            vm.QuitarLinea(l);
            e.Handled = true;
        }
    }

    /// <summary>Atajo global: Escape en cualquier parte con modal abierto = Cerrar (sin guardar).</summary>
    private void OnView_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ProductosMedidaViewModel vm || !vm.ModalAbierto) return;
        vm.CerrarCommand.Execute(null);
        e.Handled = true;
    }
}
