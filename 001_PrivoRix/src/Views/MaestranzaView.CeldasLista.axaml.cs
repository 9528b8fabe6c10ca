/*
 * Builds Avalonia list cells in code, each bound by property-path strings so their values come at
 * runtime from the row record that is the cell's data context. BuildBadge puts bound text inside a
 * rounded border with a bound background, and BuildCeldaTexto makes a semibold text cell whose
 * alignment can be set. BuildFotosAcciones makes an icon button that carries its record in Tag and
 * shows or hides according to a bound property. The two static builders need no instance, while
 * the button builder looks up its icon through the view's resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class MaestranzaView : UserControl
    {
        // ---- Plantillas de celdas de la lista ----

        /// <summary>Badge redondeado con fondo, texto y color de texto enlazados al registro.</summary>
        private static Control BuildBadge(string fondo, string texto, string tinta)
        {
            var textBlock = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            // Both paths resolve against the cell's DataContext, so texto and tinta name
            // properties of the row record.
            textBlock.Bind(TextBlock.TextProperty, new Binding(texto));
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding(tinta));

            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = textBlock
            };
            badge.Bind(Border.BackgroundProperty, new Binding(fondo));
            return badge;
        }

        /// <summary>Celda de texto en negrita con texto y color enlazados al registro.</summary>
        private static Control BuildCeldaTexto(string texto, string tinta, HorizontalAlignment? alineacion)
        {
            var celda = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            // With null, the TextBlock keeps its default horizontal alignment.
            if (alineacion.HasValue)
                celda.HorizontalAlignment = alineacion.Value;
            celda.Bind(TextBlock.TextProperty, new Binding(texto));
            celda.Bind(TextBlock.ForegroundProperty, new Binding(tinta));
            return celda;
        }

        /// <summary>Botón "Ver fotos" del registro; su Tag lleva el propio registro.</summary>
        private Control BuildFotosAcciones(string visible)
        {
            var icono = new PathIcon
            {
                Width = 14,
                Height = 14
            };
            // If the key is missing or the resource is not a Geometry, the icon stays without data
            // instead of throwing.
            if (this.TryFindResource("IconImagen", out var data) && data is Geometry geometria)
                icono.Data = geometria;

            var boton = new Button
            {
                Content = icono
            };
            // These classes let style selectors target this button.
            boton.Classes.Add("fila");
            boton.Classes.Add("rv-fotos");
            // A Binding with no path yields the DataContext itself, so Tag holds the whole row
            // record for the click handling to read.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, "Ver fotos");
            boton.Bind(Visual.IsVisibleProperty, new Binding(visible));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            panel.Children.Add(boton);
            return panel;
        }
    }
}
