/*
 * Builds the controls for a request's attachments and comments in code rather than in markup. Each
 * factory returns a new, unattached control tree whose text comes from bindings on its
 * DataContext: Nombre and Detalle for an attachment, Encabezado and Texto for a comment. Nothing
 * is shared between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class SolicitudesWebView
{
    private static class PlantillasSolicitud
    {
        /// <summary>
        /// Botón de un adjunto: icono de documento, nombre y una línea de detalle atenuada.
        /// El propio elemento queda en Tag para la acción de descargar y abrir.
        /// </summary>
        public static Control CrearBotonAdjunto()
        {
            var boton = new Button();
            boton.Classes.Add("fila");
            boton.Classes.Add("accion-adjunto");
            // A binding with no path takes the DataContext itself as its value, so Tag follows
            // whatever item the button is given, including later changes of DataContext.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Margin = new Thickness(0, 0, 6, 4);
            ToolTip.SetTip(boton, "Descargar y abrir");

            var contenido = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            boton.Content = contenido;

            var icono = new PathIcon();
            // The resource observable resolves the key from the control's place in the logical
            // tree. The geometry appears once the icon is attached, and it updates if the resource
            // changes.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconDocumentoTexto"));
            icono.Width = 12;
            icono.Height = 12;
            contenido.Children.Add(icono);

            var nombre = new TextBlock();
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            nombre.FontSize = 12;
            contenido.Children.Add(nombre);

            var detalle = new TextBlock();
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            detalle.FontSize = 11;
            detalle.Opacity = 0.6;
            contenido.Children.Add(detalle);

            return boton;
        }

        /// <summary>
        /// Entrada de comentario: encabezado atenuado sobre el texto ajustado al ancho.
        /// </summary>
        public static Control CrearComentario()
        {
            var panel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var encabezado = new TextBlock();
            encabezado.Bind(TextBlock.TextProperty, new Binding("Encabezado"));
            encabezado.FontSize = 11.5;
            encabezado.Opacity = 0.65;
            panel.Children.Add(encabezado);

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            // Wrapping only takes effect because the vertical StackPanel passes its own width down
            // to the text.
            texto.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(texto);

            return panel;
        }
    }
}
