/*
 * Builds, in code, the row control for one range: a two-column grid whose text and remove button
 * both get their values from the row's inherited data context, so one factory serves any item it
 * is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ProcesoView : UserControl
    {
        // Fila de un rango propio: su texto y un botón para quitarlo (vuelve al rango general).
        private static Control CrearFilaRango()
        {
            // The star column gives the description all leftover width while Auto keeps the button
            // only as wide as its glyph.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 3)
            };

            var texto = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            grid.Children.Add(texto);

            var quitar = new Button
            {
                Content = new TextBlock { Text = "✕", FontSize = 10 }
            };
            Grid.SetColumn(quitar, 1);
            quitar.Classes.Add("plano");
            quitar.Classes.Add("chico");
            quitar.Classes.Add("pr-quitar-rango");
            // A Binding with no path gives Tag the whole data context item rather than one of its
            // properties.
            quitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(quitar, "Quitar (vuelve al rango general)");
            grid.Children.Add(quitar);

            return grid;
        }
    }
}
