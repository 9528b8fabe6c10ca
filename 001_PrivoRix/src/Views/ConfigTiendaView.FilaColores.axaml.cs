/*
 * Builds in code a single row with three columns: a title and an optional wrapping hint on the
 * left, then two fixed-width color pickers. Their bindings resolve against the row's DataContext,
 * so the returned Grid shows nothing until a DataContext exposing those paths reaches it. Only the
 * suggested-color list comes from the DataContext of the nearest UserControl ancestor instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views
{
    public partial class ConfigTiendaView : UserControl
    {
        private Control BuildLayout()
        {
            var root = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // The star column gets whatever width the two 150-pixel picker columns leave, so the
            // text column shrinks first; a 500-pixel row leaves 200 pixels for text.
            root.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            root.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));
            root.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));

            var colA = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var titulo = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5 };
            titulo.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Titulo"));
            colA.Children.Add(titulo);
            var hint = new TextBlock { Classes = { "hint" }, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            hint.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Descripcion"));
            // When TieneDescripcion is false the hint is hidden and takes no height, so the title
            // centers alone.
            hint.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("TieneDescripcion"));
            colA.Children.Add(hint);

            var selA = new SelectorColor
            {
                ConEtiqueta = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            selA.Bind(SelectorColor.ColorProperty, new Avalonia.Data.Binding("ColorEncabezado"));
            // The path reads Sugeridos from the ancestor view's DataContext rather than the row's,
            // so both pickers share the list found there.
            selA.Bind(SelectorColor.SugeridosProperty,
                new Avalonia.Data.Binding("DataContext.Sugeridos")
                {
                    RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });

            var selB = new SelectorColor
            {
                ConEtiqueta = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            selB.Bind(SelectorColor.ColorProperty, new Avalonia.Data.Binding("ColorFondoCuerpo"));
            selB.Bind(SelectorColor.SugeridosProperty,
                new Avalonia.Data.Binding("DataContext.Sugeridos")
                {
                    RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });

            // Without these column assignments all three children would default to column 0 and
            // overlap.
            Grid.SetColumn(colA, 0); Grid.SetColumn(selA, 1); Grid.SetColumn(selB, 2);
            root.Children.Add(colA); root.Children.Add(selA); root.Children.Add(selB);
            return root;
        }
    }
}
