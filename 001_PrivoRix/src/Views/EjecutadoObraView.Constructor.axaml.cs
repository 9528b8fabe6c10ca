using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EjecutadoObraView : UserControl {
    public EjecutadoObraView() {
        InitializeComponent();

        // Los clics sobre los botones de fila van por un único handler de
        // burbujeo: el botón (el propio origen o un ancestro) lleva en su Tag
        // la fila y sus clases nombran la acción.
        AddHandler(Button.ClickEvent, (_, e) => {
            if (e.Source is not Visual v || DataContext is not EjecutadoObraViewModel vm) {
                return;
            }

            // Walking up from the source finds the button even when the click lands on its
            // content, and takes the innermost button if buttons are nested.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Cases are tried in order, so a button carrying several action classes runs only the
            // first that matches; a Tag of another type matches nothing.
            switch (b?.Tag) {
                case PartidaEjecutadaRow pe when b.Classes.Contains("pe-lugares"):
                    vm.VerLugares(pe);
                    break;
                case PartidaEjecutadaRow pe when b.Classes.Contains("pe-quitar"):
                    vm.PedirQuitar(pe);
                    break;
                case CasilleroRow c when b.Classes.Contains("lu-marcar"):
                    vm.Marcar(c);
                    break;
                case CasilleroRow c when b.Classes.Contains("lu-visar"):
                    vm.Visar(c, true);
                    break;
                case CasilleroRow c when b.Classes.Contains("lu-desvisar"):
                    vm.Visar(c, false);
                    break;
                case CasilleroRow c when b.Classes.Contains("lu-foto"):
                    vm.VerFoto(c);
                    break;
                case CasilleroRow c when b.Classes.Contains("lu-deshacer"):
                    vm.PedirDeshacer(c);
                    break;
                default:
                    // Unknown buttons are left unhandled so their own handlers still run.
                    return;
            }

            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Doble pulsación sobre la fila: abre los lugares de la partida seleccionada.
        TablaPartidas.DoubleTapped += (_, _) => {
            // Uses the selected item, not the row under the pointer; with nothing selected,
            // nothing opens.
            if (DataContext is EjecutadoObraViewModel vm && TablaPartidas.SelectedItem is PartidaEjecutadaRow pe) {
                vm.VerLugares(pe);
            }
        };

        // Escape: cierra lo que esté abierto arriba, si lo hay.
        AddHandler(KeyDownEvent, (_, e) => {
            // Seen here before the focused child gets it; Escape stays unhandled when nothing was
            // closed, so the grid or others can still react.
            if (e.Key == Key.Escape
                && DataContext is EjecutadoObraViewModel vm
                && vm.CerrarLoDeArriba()) {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }
}
