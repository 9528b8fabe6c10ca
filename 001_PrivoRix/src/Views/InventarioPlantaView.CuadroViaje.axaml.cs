using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Gescom;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.Dtos;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// Control compartido del inventario físico de planta; carga su propio
/// <see cref="InventarioPlantaViewModel"/>.
public partial class InventarioPlantaView : UserControl
{
    public InventarioPlantaView()
    {
        InitializeComponent();
    }

    /// Imprime el cuadro de viaje y lo muestra en un diálogo sobre la ventana principal.
    private async void BtnImprimirViaje_Click(object? sender, RoutedEventArgs e)
    {
        // Exceptions escaping an async void handler cannot be caught by the caller, so every
        // failure is logged here instead.
        try
        {
            if (DataContext is not InventarioPlantaViewModel vm) return;
            var btn = sender as Button;
            // Blocks repeat clicks while the sheet is prepared.
            if (btn != null) btn.IsEnabled = false;
            try
            {
                var resultado = await vm.ImprimirCuadroViajeAsync();
                if (resultado == null) return;  // el error ya viene en vm.Error
                var dialogo = new CuadroViajeDialog(resultado.Md);
                var top = Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime d ? d.MainWindow : null;
                // Without a desktop lifetime there is no owner window, so the dialog opens
                // non-modal and nothing waits for it.
                if (top != null) await dialogo.ShowDialog(top); else dialogo.Show();
            }
            finally
            {
                // Runs on every exit, including the early return on a null result and thrown
                // errors, so the button never stays disabled.
                if (btn != null) btn.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            Gescom.Services.Bitacora.Escribir("inventarioplantaview-async_handleimprimirviaje_click", ex);
        }
    }
}
