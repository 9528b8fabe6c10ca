using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Inicio de operación: el botón de cada paso lleva el paso en su Tag y lo abre el view model.</summary>
public partial class OperacionView : UserControl
{
    public OperacionView()
    {
        InitializeComponent();
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not OperacionViewModel vm) return;
            var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton?.Tag is not PasoOperacion p || !boton.Classes.Contains("op-abrir")) return;
            vm.Abrir(p);
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
