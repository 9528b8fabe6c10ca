/*
 * Routes button clicks inside the view's rows to the view model: a bubbling handler finds the
 * clicked button and acts by its Tag type and class. A callback registered on TablaOrdenes opens
 * the order row it receives.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OrdenesCompraView : UserControl
{
    public OrdenesCompraView()
    {
        InitializeComponent();

        // Clic en los botones de las filas del desplegable del maestro.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Ignores the click if no OrdenesCompraViewModel is bound.
            if (e.Source is not Avalonia.Visual v || DataContext is not OrdenesCompraViewModel vm)
                return;
            // The source may be text or an icon inside the button, so this walks up to the nearest
            // Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn?.Tag is OrdenCompraRow oc && btn.Classes.Contains("oc-abrir"))
            {
                vm.Abrir(oc);
                // Marking it handled stops the click from bubbling further up.
                e.Handled = true;
            }
            else if (btn?.Tag is LineaOcRow rl && btn.Classes.Contains("oc-quitar"))
            {
                vm.QuitarLineaOc(rl);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);

        ModalRegistro.AbrirAlPinchar(TablaOrdenes, o =>
        {
            if (o is OrdenCompraRow oc && DataContext is OrdenesCompraViewModel vm)
                vm.Abrir(oc);
        });
    }
}
