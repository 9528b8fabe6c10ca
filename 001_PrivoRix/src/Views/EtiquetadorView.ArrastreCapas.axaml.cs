using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using static PrivoRix.Services.Etiquetador;
using PrivoRix.ViewModels;
using System;
using System.Linq;
using Avalonia;
namespace PrivoRix.Views
{
    public partial class EtiquetadorView : UserControl
    {
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            var capas = this.FindControl<ItemsControl>("Capas");
            if (capas == null) return;

            // PointerPressed en las tarjetas (también en el asa, que es hija de la tarjeta):
            // elige la capa cuyo DataContext es la pieza pulsada.
            capas.AddHandler(InputElement.PointerPressedEvent, (_, ev) =>
            {
                // Registered as tunnel with handled events included, so a press inside a text box
                // or button still selects its layer.
                var vmP = Vm;
                if (vmP == null || ev.Source is not Visual srcP) return;
                var piezaSel = srcP.GetSelfAndVisualAncestors().OfType<Control>()
                    .Select(c => c.DataContext).OfType<Pieza>().FirstOrDefault();
                if (piezaSel != null) vmP.PiezaSel = piezaSel;
            }, RoutingStrategies.Tunnel, true);
            // El ojo (aparecer/desaparecer) lleva la clase capa-ojo y se gestiona aquí: el click nunca arrastra.
            capas.AddHandler(Button.ClickEvent, (_, ev) =>
            {
                var vmO = Vm;
                if (vmO == null || ev.Source is not Visual srcO) return;
                var btn = srcO.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (btn != null && btn.Classes.Contains("capa-ojo") && btn.DataContext is Pieza piezaOjo)
                {
                    vmO.AlternarOculta(piezaOjo);
                    // Marking it handled keeps the eye click from reaching outer handlers.
                    ev.Handled = true;
                }
            });
            // Arrastre sobre las tarjetas: el ArrastreOrden se coloca sobre el panel, captura el
            // puntero y mueve la capa. Las cajas de texto y los botones de la tarjeta quedan fuera
            // (son editables a mano).
            capas.ApplyTemplate();
            // El Panel del ItemsPanel no existe hasta aplicar la plantilla: enganchamos el
            // arrastre en cuanto exista (una sola vez). Sin capas todavía, se engancha al
            // actualizarse el diseño.
            AttachCapa();
            capas.AttachedToVisualTree += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(AttachCapa, Avalonia.Threading.DispatcherPriority.Loaded);
            capas.LayoutUpdated += (_, _) => AttachCapa();
            void AttachCapa()
            {
                var p = capas.ItemsPanelRoot;
                // The Tag marks a panel that already has drag attached, so the repeated calls from
                // attach and every layout pass create only one ArrastreOrden per panel.
                if (p == null || p.Tag as string == "arrastre") return;
                p.Tag = "arrastre";
                // Vm is read when a move happens, so it follows the current DataContext; with no
                // ViewModel the move does nothing.
                new PrivoRix.Controls.ArrastreOrden(p, true,
                    (de, a) => Vm?.MoverCapa(de, a),
                    x => x is TextBox || x is Button);
            }
        }
    }
}
