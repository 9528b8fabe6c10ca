/*
 * Code-behind for VentasView whose tap handler clears the bound VentasViewModel's payment flags,
 * starts SeleccionarPeso and then builds a fixed-size, centered window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;
using CommunityToolkit.Mvvm.Input;
using MDialog = Avalonia.Controls.Window;

namespace PrivoRix.Ventas;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;
using CommunityToolkit.Mvvm.Input;


public partial class VentasView : UserControl
{
    public VentasView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, which loads the XAML controls.
        RestaurarOrden();
    }

    void AbrirPeso_Handler(object? s, TappedEventArgs e)
    {
        // This is skipped when DataContext is not a VentasViewModel.
        if (DataContext is VentasViewModel vm) { vm.PagoActivo = false; vm.PagoEfectivo = false; vm.PagoTarjeta = false; vm.SeleccionarPeso().Ignore(); }

        var w = new Window { Width = 560, Height = 780, CanResize = false, SizeToContent = SizeToContent.Manual, WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "Ventas a peso — Torrenex" };
    }
}
