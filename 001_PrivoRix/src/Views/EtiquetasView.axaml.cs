#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace PrivoRix.Views
{
    public partial class EtiquetasView : Avalonia.Controls.UserControl
    {
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal Avalonia.Controls.TextBox CajaLector;
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            CajaLector = nameScope?.Find<Avalonia.Controls.TextBox>("CajaLector");
        }

        private void CajaLector_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is EtiquetasViewModel viewModel)
            {
                viewModel.LeerCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void Vista_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && DataContext is EtiquetasViewModel viewModel && viewModel.ArmarAbierto)
            {
                viewModel.ArmarAbierto = false;
                e.Handled = true;
            }
        }
    }
}
#pragma warning restore CS0105
