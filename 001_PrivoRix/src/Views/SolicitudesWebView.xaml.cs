using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using static PrivoRix.Services.Plataforma;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    public SolicitudesWebView()
    {
        InitializeComponent();

        // Escape: con la confirmación abierta cancela; si no, cierra la ficha.
        ModalRegistro.CerrarConEscape(this, () =>
        {
            var vm = DataContext as SolicitudesWebViewModel;
            if (vm == null) return false;
            // The confirmation is checked first, so one Escape closes only the confirmation and
            // the card stays open.
            if (vm.ConfirmarAbierto) vm.CancelarConfirmarCommand.Execute(null);
            else if (vm.FichaAbierta) vm.CerrarFichaCommand.Execute(null);
            else return false;
            // True reports Escape as consumed. False, returned when no view model or nothing is
            // open, means the key was not used here.
            return true;
        });

        // Botones de acción de las partidas (están dentro de un DataTemplate): se
        // localizan por su clase y disparan el comando del ViewModel con el objeto que
        // viaja en Tag. El evento se marca Handled cuando se atiende.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v
                || DataContext is not SolicitudesWebViewModel vm) return;
            // The click source can be content inside the button, so the nearest Button at or above
            // it is used.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case ItemCotWebRow it when btn.Classes.Contains("accion-quitar"):
                    vm.QuitarItem(it);
                    break;
                case ProductoSugeridoWeb s when btn.Classes.Contains("accion-agregar"):
                    vm.AgregarProducto(s);
                    break;
                case AdjuntoWebRow adj when btn.Classes.Contains("accion-adjunto"):
                    // The download task is not awaited, so the handler returns at once.
                    _ = vm.DescargarAdjunto(adj);
                    break;
                case MensajeWebRow m when btn.Classes.Contains("accion-enlace-baja") && m.HayPieUrl:
                    AbrirEnSistema.Invoke(m.PieUrl);
                    break;
                // Other buttons, and the unsubscribe link without a footer URL, stay unhandled so
                // the click keeps bubbling.
                default:
                    return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Un pinchazo en la fila abre la ficha superpuesta.
        ModalRegistro.AbrirAlPinchar(TablaSolicitudes,
            fila =>
            {
                if (DataContext is SolicitudesWebViewModel vm && fila is SolicitudWebRow s)
                    vm.AbrirFicha(s);
            });

        DataContextChanged += (_, _) =>
        {
            if (DataContext is SolicitudesWebViewModel vm)
            {
                // Al pasar a redactar, el cuadro de respuesta recupera el cursor.
                vm.PropertyChanged += (_, e) =>
                {
                    // Focus is posted to run after the current property change finishes.
                    if (e.PropertyName == nameof(SolicitudesWebViewModel.Redactando)
                        && vm.Redactando)
                        Dispatcher.UIThread.Post(
                            () => RespuestaBox.Focus());
                };
            }
        };
    }
}
