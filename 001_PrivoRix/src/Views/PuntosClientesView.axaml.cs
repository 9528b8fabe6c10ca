/*
 * Avalonia user control that builds its content from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;
using global::Avalonia;
using global::Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace PrivoRix.Views;

public partial class PuntosClientesView : UserControl
{
    public PuntosClientesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, leaving the control without its XAML-defined
    /// content.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
