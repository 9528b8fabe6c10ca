using Avalonia.Controls;
using PrivoRix.ViewModels;
using PrivoRix.Views;

namespace PrivoRix.Views;

public partial class TableroIndustriaView : UserControl
{
    public TableroIndustriaView()
    {
        // Compiled bindings expect a TableroIndustriaViewModel as DataContext; none is set here.
        InitializeComponent();
        // Las tarjetas y los avisos llevan su fila en Tag: el clic lleva a su pantalla.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (DataContext is not TableroIndustriaViewModel vm || e.Source is not Button b) return;
            if (b.Tag is KpiPlantaRow k) vm.Ir(k.Destino);
            else if (b.Tag is AvisoTableroRow a) vm.Ir(a.A.Destino);
            else return;
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
