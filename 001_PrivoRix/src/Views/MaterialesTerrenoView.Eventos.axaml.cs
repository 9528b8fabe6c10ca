using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista de "Materiales en terreno": lo que pasa de la bodega a la obra.
/// </summary>
public partial class MaterialesTerrenoView : UserControl
{
    public MaterialesTerrenoView()
    {
        InitializeComponent();

        // One bubbling handler on the view serves every row button, so rows need no handlers of
        // their own.
        AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                if (e.Source is not Visual v || DataContext is not MaterialesTerrenoViewModel vm)
                    return;

                // The nearest button at or above the source decides the action.
                var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();

                // Tag carries the row and the class picks the action; a row without the matching
                // class falls to default.
                switch (boton?.Tag)
                {
                    case RetiroTerrenoRow r when boton.Classes.Contains("re-anular"):
                        vm.PedirAnular(r);
                        break;
                    case GuiaDespensaRow g when boton.Classes.Contains("gd-ver"):
                        // Mismo camino que el doble clic.
                        vm.VerGuia(g);
                        break;
                    default:
                        return;
                }

                // Marked handled only after an action, so other clicks keep bubbling.
                e.Handled = true;
            },
            RoutingStrategies.Bubble
        );

        // Doble clic = abrir la guía guardada.
        ModalRegistro.AbrirAlPinchar(TablaGuias, o =>
        {
            if (o is GuiaDespensaRow g && DataContext is MaterialesTerrenoViewModel vm)
                vm.VerGuia(g);
        });

        // Escape is consumed only when something was actually closed; otherwise it keeps bubbling.
        AddHandler(
            KeyDownEvent,
            (_, e) =>
            {
                // Escape cierra lo que está encima de la vista (el modal).
                if (e.Key == Key.Escape
                    && DataContext is MaterialesTerrenoViewModel vm
                    && vm.CerrarLoDeArriba())
                    e.Handled = true;
            },
            RoutingStrategies.Bubble
        );
    }
}
