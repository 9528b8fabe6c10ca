/*
 * Avalonia view for a terminal screen, linked to its view model: each pointer press or key press
 * is reported as a touch, Escape and Enter in the reader box are routed to the model, and the
 * window's full-screen state follows the model's flag. The handler subscription moves with each
 * DataContext change.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using System.ComponentModel;

namespace PrivoRix.Views;

public partial class TerminalPlantaView : UserControl
{
    TerminalPlantaViewModel? _vm;
    /// <summary>
    /// Window state to restore when full screen is turned off.
    /// </summary>
    WindowState _estadoPrevio;

    void AlCambiar(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TerminalPlantaViewModel.PantallaCompleta))
        {
            if (TopLevel.GetTopLevel(this) is Window w && _vm != null)
            {
                if (_vm.PantallaCompleta)
                {
                    // If the window is already full screen, Normal is stored instead, so turning
                    // full screen off never restores FullScreen.
                    _estadoPrevio = w.WindowState == WindowState.FullScreen ? WindowState.Normal : w.WindowState;
                    w.WindowState = WindowState.FullScreen;
                }
                else w.WindowState = _estadoPrevio;
            }
        }
        else if (e.PropertyName == nameof(TerminalPlantaViewModel.Persona))
        {
            // Posted to run later on the UI thread, after the current change is handled.
            Dispatcher.UIThread.Post(() => Lector.Focus());
        }
    }

    public TerminalPlantaView()
    {
        InitializeComponent();
        PointerPressed += (_, _) => _vm?.Toque();
        KeyDown += (_, e) =>
        {
            if (_vm == null) return;
            _vm.Toque();
            if (e.Key == Key.Escape)
            {
                // Escape: sale de pantalla completa si no hay modal; si lo hay, lo delega al modelo
                if (_vm.PantallaCompleta && !_vm.HayModal) _vm.PantallaCompleta = false;
                else _vm.Escape();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && e.Source is TextBox t && t.Name == "Lector")
            {
                // Enter en el lector: lanza el escaneo
                _vm.EscanearCommand.Execute(null);
                e.Handled = true;
            }
        };
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing first stops a replaced model from still driving this window.
            if (_vm != null) _vm.PropertyChanged -= AlCambiar;
            _vm = DataContext as TerminalPlantaViewModel;
            if (_vm != null) _vm.PropertyChanged += AlCambiar;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _vm?.Detener();
            if (_vm?.PantallaCompleta == true) _vm.PantallaCompleta = false;
        };
    }
}
