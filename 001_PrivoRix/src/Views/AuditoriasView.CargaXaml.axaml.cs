/*
 * Loads the markup, then makes a double-tap on the Tabla grid open its selected row through the
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AuditoriasView : UserControl
{
    public AuditoriasView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        var t = this.FindControl<DataGrid>("Tabla");
        t!.DoubleTapped += (_, __) =>
        {
            // la apertura se hace desde el botón; el doble-clic también abre
            if (t.SelectedItem is AuditoriaRow r && DataContext is AuditoriasViewModel vm) vm.Abrir(r);
        };
    }
}
