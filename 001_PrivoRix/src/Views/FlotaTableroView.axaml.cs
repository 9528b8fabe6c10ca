using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class FlotaTableroView : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
    private void FlotaTablero_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape &&
            DataContext is FlotaTableroViewModel vm &&
            vm.CerrarLoDeArriba())
        {
            e.Handled = true;
        }
    }
}
