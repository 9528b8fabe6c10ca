using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class SensoresView : UserControl
{
    public SensoresView()
    {
        InitializeComponent();

        // Los botones de cada sensor se despachan por la clase CSS del botón y el tipo de su Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not SensoresViewModel vm) return;
            // The click source can be text or an icon inside the button, so walk up from it to the
            // nearest Button, itself included.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (b?.Tag)
            {
                // A SensorRow button carrying both classes matches editing first.
                case SensorRow s when b.Classes.Contains("se-editar"): vm.Editar(s); break;
                // Selector de resumen.
                case NumeroPlantaRow np when b.Classes.Contains("se-kpi"): vm.ElegirResumen(np); break;
                case SensorRow s when b.Classes.Contains("se-ficha"): vm.AbrirFicha(s); break;
                // Desplegable de señal.
                case OpcionSensor o when b.Classes.Contains("se-senal"): vm.ElegirSenal(o); break;
                // Desplegable de protocolo.
                case OpcionSensor o when b.Classes.Contains("se-protocolo"): vm.ElegirProtocolo(o); break;
                // Unmatched buttons stay unhandled so their click keeps bubbling.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Escape con un modal abierto = cerrarlo.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (DataContext is not SensoresViewModel vm) return;
            // Escape is marked handled only when it actually closes a modal.
            if (vm.ModalAbierto) { vm.CerrarCommand.Execute(null); e.Handled = true; }
        }, RoutingStrategies.Bubble);
    }
}
