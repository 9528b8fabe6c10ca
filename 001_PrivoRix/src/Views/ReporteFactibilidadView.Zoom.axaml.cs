using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteFactibilidadView : UserControl
{
    public ReporteFactibilidadView()
    {
        InitializeComponent();
        // In the designer, stop before binding the shared view model instance.
        if (Design.IsDesignMode) return;
        DataContext = ReporteFactibilidadViewModel.Instance;
        BoolConverters.Register(this);
    }

    // Toggle por sucursal con clic.
    private void OnSucursalBtnClick(object? s, RoutedEventArgs e)
    {
        if (DataContext is ReporteFactibilidadViewModel vm && s is Button b && b.Tag is string suc)
            vm.ToggleFilaCommand.Execute(suc);
    }

    // Rueda del mouse = zoom in/out del reporte. Solo cuando el cursor está SOBRE el
    // área del reporte para no interferir con el scroll del divider de sucursales.
    private void OnReportePointerWheel(object? s, PointerWheelEventArgs e)
    {
        if (DataContext is not ReporteFactibilidadViewModel vm) return;

        // Each wheel event changes the scale by 0.10 regardless of delta size; zero vertical delta
        // stays unhandled so it can still scroll.
        if (e.Delta.Y > 0) { vm.EscalarReporte += 0.10; e.Handled = true; }
        else if (e.Delta.Y < 0) { vm.EscalarReporte -= 0.10; e.Handled = true; }
    }
}
