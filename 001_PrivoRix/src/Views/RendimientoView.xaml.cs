using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;

namespace PrivoRix.Views;

/// <summary>Panel de gráficos. El clic en el botón de detalle de una tarjeta
/// se recoge con un manejador de burbuja: el botón más cercano al origen del
/// clic lleva la tarjeta en su Tag y la clase "rd-abrir". Abrir = pedir al
/// modelo de vista el detalle de esa tarjeta.</summary>
public partial class RendimientoView : UserControl
{
    public RendimientoView()
    {
        InitializeComponent();

        // Click bubbles up from every card, so this one handler serves all templated detail
        // buttons.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen
                || DataContext is not RendimientoViewModel vm) return;
            // The source can be the button's inner text or icon; the nearest button, self
            // included, is the one clicked.
            var boton = origen.GetSelfAndVisualAncestors()
                              .OfType<Button>().FirstOrDefault();
            // la marca propia del botón: la tarjeta en su Tag y la clase rd-abrir
            var tarjeta = boton?.Tag as TarjetaRendimiento;
            if (tarjeta is not null && boton!.Classes.Contains("rd-abrir"))
            {
                vm.Abrir(tarjeta);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }
}
