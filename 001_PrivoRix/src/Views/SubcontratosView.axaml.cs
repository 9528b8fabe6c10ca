using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PrivoRix.Views;

public partial class SubcontratosView : UserControl
{
    /// <summary>
    /// With loadXaml false the XAML is not loaded and the view stays empty.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Enter closes only the topmost overlay: the send panel if open, otherwise the order picker.
    /// Handled is set only when something closed, so a plain Enter still reaches other handlers.
    /// </summary>
    private void FieldKey(object? s,KeyEventArgs e){if(e.Key!=Key.Enter) return;if(DataContext is not ViewModels.SubcontratosViewModel vm)return;if(vm.Envio.Abierto){vm.Envio.Cerrar();e.Handled=true;return;}if(vm.ElegirAbierto){vm.ElegirAbierto=false;e.Handled=true;}}
}
