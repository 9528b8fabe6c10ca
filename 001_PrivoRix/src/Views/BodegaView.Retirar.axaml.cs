/*
 * Turns a tagged button click into navigation in the main window: any enclosing popup closes, then
 * the tag picks either the "padres" sub-tab of TabAbastecer or a location in TabBodega.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace PrivoRix.Views;

public partial class BodegaView : UserControl
{
    public BodegaView()
    {
        InitializeComponent();
    }

    private void BtnRetirar_Click(object? sender, RoutedEventArgs e)
    {
        // Clicks from buttons without a string Tag do nothing.
        if ((sender as Button)?.Tag is not string tag) return;
        var pop = this.FindAncestorOfType<Popup>();
        pop?.Close();

        var main = this.FindAncestorOfType<MainWindow>();
        if (main is null) return;

        TabItem? destino = null;
        // Only "conciliar" goes to TabAbastecer; any other tag is treated as a location name.
        if (tag == "conciliar") {
            var tab = main.FindControl<TabItem>("TabAbastecer");
            if (tab?.Content is AbastecerView av) {
                av.PreseleccionarTab("padres");
                destino = tab;
            }
        } else {
            var tab = main.FindControl<TabItem>("TabBodega");
            if (tab?.Content is BodegaView bv && bv.SeleccionarUbicacion(tag)) destino = tab;
        }
        // If no tab was resolved, the current tab stays selected.
        if (destino is not null) main.SeleccionarTab(destino);
    }
}
