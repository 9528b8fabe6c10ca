/*
 * Builds two item templates and an items panel in code, as static fields shared by every
 * DespachosView. Each template ignores its arguments and builds a fresh control tree per item. All
 * bindings are by property name, so they resolve against whatever object is the item's
 * DataContext. The node row takes its indent from "Sangria" and its category styling from
 * "EsCategoria". The product row shows a checkbox beside a name and a "Codigo · Rubro" line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class DespachosView : UserControl
    {
        private static readonly FuncDataTemplate<object> PlantillaNodo = new((_, _) =>
        {
            // The star column takes the remaining width and the Auto column fits "Detalle", so a
            // long name gets trimmed first and the detail text stays whole.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Bind(Layoutable.MarginProperty, new Binding("Sangria"));

            var nombre = new TextBlock
            {
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nombre, 0);
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            // Adds the "nodo-cat" style class while "EsCategoria" is true and removes it when
            // false, so styles can tell category rows apart.
            nombre.BindClass("nodo-cat", new Binding("EsCategoria"), null!);
            // The tooltip repeats the full name because the visible text may be cut off with an
            // ellipsis.
            nombre.Bind(ToolTip.TipProperty, new Binding("Nombre"));
            grid.Children.Add(nombre);

            var detalle = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.6,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detalle, 1);
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            grid.Children.Add(detalle);

            return grid;
        });

        /// <summary>
        /// Each call returns a new VirtualizingStackPanel for use as an items panel, so only rows
        /// in view get realized.
        /// </summary>
        private static readonly FuncTemplate<Panel?> PanelNodos = new(() => new VirtualizingStackPanel());

        private static readonly FuncDataTemplate<object> PlantillaProducto = new((_, _) =>
        {
            var borde = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4)
            };
            borde.Classes.Add("fila-producto");

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            borde.Child = grid;

            var seleccion = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 18,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(seleccion, 0);
            // IsChecked binds two-way by default, so ticking the box writes back to
            // "Seleccionado".
            seleccion.Bind(CheckBox.IsCheckedProperty, new Binding("Seleccionado"));
            grid.Children.Add(seleccion);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(textos, 1);
            grid.Children.Add(textos);

            var nombre = new TextBlock
            {
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            textos.Children.Add(nombre);

            var codigo = new Run();
            codigo.Bind(Run.TextProperty, new Binding("Codigo"));
            var rubro = new Run();
            rubro.Bind(Run.TextProperty, new Binding("Rubro"));

            var detalle = new TextBlock
            {
                FontSize = 10.5,
                Opacity = 0.65,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Inlines = new InlineCollection { codigo, new Run("  ·  "), rubro }
            };
            textos.Children.Add(detalle);

            return borde;
        });
    }
}
