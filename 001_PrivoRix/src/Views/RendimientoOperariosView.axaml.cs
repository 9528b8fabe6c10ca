using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public class RendimientoOperariosView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal DataGrid TablaRendimiento;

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

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
{
    if (loadXaml)
    {
        AvaloniaXamlLoader.Load(this);
    }
    TablaRendimiento = this.FindNameScope()?.Find<global::Avalonia.Controls.DataGrid>("TablaRendimiento");
}
}
