/*
 * Builds the cells for this view's grid, binding each one by name to Descripcion, Diferencia and
 * TieneDiferencia on whatever item the cell gets. The difference cell holds two TextBlocks in one
 * Panel, with opposite visibility bindings on TieneDiferencia.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CuadraturaSiiView : UserControl
    {
        // Cell showing a row's text as it comes.
        public static readonly IDataTemplate DescripcionTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Descripcion")
            });

        // Cell showing a difference; highlighted when the row has one.
        public static readonly IDataTemplate DiferenciaTemplate =
            new FuncDataTemplate<object>((_, _) => CrearCeldaDiferencia());

        /// <summary>
        /// Loads the view's markup.
        /// </summary>
        public CuadraturaSiiView() =>
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

        private static Control CrearCeldaDiferencia()
        {
            // Shown when TieneDiferencia is false; the leading "!" negates the bound value.
            var normal = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Diferencia"),
                [!Visual.IsVisibleProperty] = new Binding("!TieneDiferencia")
            };

            var alerta = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Diferencia"),
                [!Visual.IsVisibleProperty] = new Binding("TieneDiferencia"),
                FontWeight = FontWeight.SemiBold
            };
            // The colour comes from the "TextoPeligro" resource, looked up from this control's
            // place in the tree, and follows changes to it.
            alerta.Bind(TextBlock.ForegroundProperty, alerta.GetResourceObservable("TextoPeligro"));

            // Panel stacks both children in the same space, so the visible one takes the cell.
            return new Panel
            {
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { normal, alerta }
            };
        }
    }
}
