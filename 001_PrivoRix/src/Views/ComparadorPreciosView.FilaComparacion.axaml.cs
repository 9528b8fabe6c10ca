/*
 * Builds one row of a price comparison list in code, with each changing part bound by name to the
 * row's data context rather than set directly. A Panel stacks three layers in the order they are
 * added: a tinted background, then a 3-pixel bar on the left, then the text content drawn over
 * both. The background and bar appear only when EsMejorPrecio is true. The content holds a header
 * with a check icon and the provider name, and a footer with the detail text and a note that
 * appears only when PorDescripcion is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views
{
    public partial class ComparadorPreciosView : UserControl
    {
        private Control CrearFilaComparacion()
        {
            var fila = new Panel();

            var fondo = new Border
            {
                Background = new ImmutableSolidColorBrush(0x22107C10u)
            };
            fondo.Bind(Visual.IsVisibleProperty, new Binding("EsMejorPrecio"));
            fila.Children.Add(fondo);

            var barra = new Border
            {
                Width = 3,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            barra.Bind(Visual.IsVisibleProperty, new Binding("EsMejorPrecio"));
            // Binding to GetResourceObservable keeps the bar's color in step with the "TextoExito"
            // resource, so it follows later changes to that resource.
            barra.Bind(Border.BackgroundProperty, barra.GetResourceObservable("TextoExito"));
            fila.Children.Add(barra);

            var contenido = new StackPanel
            {
                Margin = new Thickness(10, 5, 10, 5),
                Spacing = 1
            };

            var cabecera = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };

            var icono = new PathIcon
            {
                Data = this.FindResource("IconOk") as Geometry,
                Width = 12,
                Height = 12
            };
            icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoExito"));
            icono.Bind(Visual.IsVisibleProperty, new Binding("EsMejorPrecio"));
            cabecera.Children.Add(icono);

            var proveedor = new TextBlock();
            proveedor.Bind(TextBlock.TextProperty, new Binding("Proveedor"));
            proveedor.FontWeight = FontWeight.SemiBold;
            cabecera.Children.Add(proveedor);

            contenido.Children.Add(cabecera);

            var pie = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var detalle = new TextBlock();
            detalle.Classes.Add("label");
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            pie.Children.Add(detalle);

            var separador = new TextBlock();
            separador.Classes.Add("label");
            separador.Text = "·";
            // The separator shares the PorDescripcion binding with the note, so the dot shows only
            // when the note follows it.
            separador.Bind(Visual.IsVisibleProperty, new Binding("PorDescripcion"));
            pie.Children.Add(separador);

            var porDescripcion = new TextBlock
            {
                FontSize = 11,
                Text = "por descripción"
            };
            porDescripcion.Bind(Visual.IsVisibleProperty, new Binding("PorDescripcion"));
            porDescripcion.Bind(TextBlock.ForegroundProperty, porDescripcion.GetResourceObservable("TextoAdvertencia"));
            ToolTip.SetTip(porDescripcion, "Coincide por el texto de la factura, no por producto conciliado");
            pie.Children.Add(porDescripcion);

            contenido.Children.Add(pie);
            fila.Children.Add(contenido);

            return fila;
        }
    }
}
