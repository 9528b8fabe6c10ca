/*
 * Loads a MantenimientoViewModel's data asynchronously whenever one becomes this control's
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using PrivoRix.Servicios;

namespace PrivoRix.Views;

public partial class MantenimientoView : UserControl
{
    public MantenimientoView()
    {
        InitializeComponent();
        this.DataContextChanged += async (_, _) =>
        {
            // Runs on every DataContext change, so each newly assigned view model loads; other
            // DataContext types, including null, are ignored.
            if (DataContext is ViewModels.MantenimientoViewModel vm)
                await vm.CargarAsync();
        };
    }
}
