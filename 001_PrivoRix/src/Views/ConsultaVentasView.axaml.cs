/*
 * Lets Enter close the topmost modal of the sales view model before the focused control sees the
 * key, and keeps one PropertyChanged subscription on whichever view model is the current data
 * context.
 */
using System;
using System.Dynamic;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.Views;

public partial class ConsultaVentasView : UserControl
{
    private ViewModels.ConsultaVentasViewModel _vm;

    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        // Interceptar tecla ENTER
        if (e.Key == Key.Enter)
        {
            if (this.DataContext is ViewModels.ConsultaVentasViewModel vm)
            {
                // Handled is set only when a modal was closed; otherwise Enter reaches its target
                // as usual.
                if (vm.CerrarModalSuperior())
                {
                    e.Handled = true; // Detener propagación al control destino (evitando abrir 2do modal)
                }
            }
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model first, so a replaced one no longer calls
        // AlCambiarVm.
        if (_vm != null)
            _vm.PropertyChanged -= AlCambiarVm;

        // A context of another type leaves _vm null and nothing subscribed.
        _vm = this.DataContext as ViewModels.ConsultaVentasViewModel;

        if (_vm != null)
            _vm.PropertyChanged += AlCambiarVm;
    }
}
