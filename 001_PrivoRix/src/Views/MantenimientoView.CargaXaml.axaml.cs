/*
 * Loads the control's XAML and, on a tap on the plans grid, hands the selected plan row to the
 * view model for editing.
 */
using Avalonia.Controls;

using Avalonia.Markup.Xaml;

using Avalonia.Interactivity;

using PrivoRix.ViewModels;




namespace PrivoRix.Views;



// Vista del plan de mantenimiento preventivo: lista de planes

public partial class MantenimientoView : UserControl

{

    public MantenimientoView() { InitializeComponent();

        // Must follow InitializeComponent, since the named grid exists only after the XAML loads.
        var tabla = this.GetControl<DataGrid>("TablaPlanes");
        tabla.Tapped += (_, _) =>
        {
            // Taps with no selected row or another DataContext do nothing.
            if (tabla.SelectedItem is PlanMantRow f && DataContext is MantenimientoViewModel vm) vm.EditarPlan(f);
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
