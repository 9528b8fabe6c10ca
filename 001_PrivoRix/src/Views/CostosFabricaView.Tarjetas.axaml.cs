/*
 * Builds, in code, the item controls for two lists in this view: a summary card and a row of the
 * outsourced-jobs table. Every visible value is bound by property name to the control's data
 * context, so each item must expose those properties. Both the card and the row take their colours
 * from resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class CostosFabricaView : UserControl
    {
        /// <summary>
        /// Shared card shell. The margin is only on the right and bottom, so neighbouring cards are
        /// spaced apart without extra space at the top or left edge.
        /// </summary>
        private static Border Card()
        {
            var borde = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 8, 8) };
            // The background follows the "SuperficieSuave" resource through an observable rather
            // than being read once, so the card updates whenever that resource changes.
            borde.Bind(Border.BackgroundProperty, borde.GetResourceObservable("SuperficieSuave"));
            return borde;
        }

        /// <summary>Tarjeta de resumen: punto de color, titulo, etiqueta y valor.</summary>
        private static Control CrearTarjetaResumen()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A 10×10 border with a corner radius of 5 draws a circle. Its fill is bound to Color,
            // so that value must be a brush or something the binding can convert to one.
            panel.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Center,
                [!Border.BackgroundProperty] = new Binding("Color")
            });
            panel.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Titulo") });
            var etiqueta = new TextBlock { [!TextBlock.TextProperty] = new Binding("Etiqueta") };
            etiqueta.Classes.Add("label");
            panel.Children.Add(etiqueta);
            panel.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Valor") });
            var card = Card();
            card.Child = panel;
            return card;
        }

        /// <summary>Fila de la tabla de trabajos terciarizados (saqueta).</summary>
        private static Control CrearFilaSaqueta()
        {
            var borde = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 5, 0, 5) };
            // Only the bottom edge is drawn, giving a single separator line between rows.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));

            // There are six columns: 140 px, a star column that takes the remaining width, 180 px,
            // two 90 px columns and an Auto column for the button. The first TextBlock sets no
            // column and so lands in column 0.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,180,90,90,Auto"), ColumnSpacing = 8 };
            grid.Children.Add(new TextBlock
            {
                FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Trabajo")
            });
            grid.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("Referencia")
            });
            var proveedor = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 2,
                [!TextBlock.TextProperty] = new Binding("Proveedor")
            };
            proveedor.Classes.Add("label");
            grid.Children.Add(proveedor);
            grid.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 3,
                [!TextBlock.TextProperty] = new Binding("Natural")
            });
            grid.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                [Grid.ColumnProperty] = 4,
                [!TextBlock.TextProperty] = new Binding("Directorio")
            });

            var icono = new PathIcon { Width = 12, Height = 12 };
            // If there is no current application, the resource is not found, or it is not a
            // Geometry, the icon stays empty but the button is still created.
            if (Application.Current?.TryFindResource("IconQuitar", out var datos) == true && datos is Geometry geometria)
                icono.Data = geometria;
            var quitar = new Button
            {
                Padding = new Thickness(7, 3, 7, 3), Content = icono, [Grid.ColumnProperty] = 5,
                [!Control.TagProperty] = new Binding(),
                [!Visual.IsVisibleProperty] = new Binding("!EsFijo")
            };
            quitar.Classes.Add("icono"); quitar.Classes.Add("plano"); quitar.Classes.Add("ti-quitar");
            ToolTip.SetTip(quitar, "Quitar este registro");
            grid.Children.Add(quitar);

            borde.Child = grid;
            return borde;
        }
    }
}
