/*
 * A client-search control whose XAML load fills the name scope from which the Caja autocomplete
 * box is fetched; pressing Escape asks the bound view model to restore its state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CilClienteBuscador : UserControl
    {
#nullable disable
        /// <summary>
        /// Stays null until InitializeComponent runs, and again if no name scope is found.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal AutoCompleteBox Caja;
#nullable enable

        /// <summary>
        /// Loading XAML first creates the name scope that the lookup below depends on.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }

            var scope = this.FindNameScope();
            Caja = scope?.Find<AutoCompleteBox>("Caja")!;
        }

        // Teclas de control en el buscador de cliente
        private void TeclasBuscadorKeyDown(object? sender, KeyEventArgs e)
        {
            // Other keys, or a different DataContext, leave the event unhandled so it keeps
            // routing.
            if (e.Key == Key.Escape && DataContext is CilBuscaCliente vm)
            { vm.Restaurar(); e.Handled = true; }
        }
    }
}
