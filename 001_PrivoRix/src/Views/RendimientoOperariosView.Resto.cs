using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Lo de RendimientoOperariosView.axaml.cs que no genera la XAML (esa pieza trae además
/// InitializeComponent y TablaRendimiento, que da RendimientoOperariosView.axaml).
/// </summary>
public partial class RendimientoOperariosView : UserControl
{
    public RendimientoOperariosView()
    {
        InitializeComponent();

        // Esc cierra el panel de detalle si está abierto.
        AddHandler(KeyDownEvent, AlPresionarTecla, handledEventsToo: false);
    }

    private void AlPresionarTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is RendimientoOperariosViewModel vm && vm.DetalleAbierto)
        {
            vm.CerrarDetalleCommand.Execute(null);
            e.Handled = true;
        }
    }

    // «Ver» de una fila: abre el detalle de ese operario.
    private void Ver_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: OperarioRendRow fila } && DataContext is RendimientoOperariosViewModel vm)
            vm.Abrir(fila);
    }
}
