/*
 * Builds, in code rather than markup, the controls repeated on each row of a list: a horizontal
 * strip of icon buttons and a rounded status label. Both take their content, visibility and
 * colours from bindings to the row's data context. Each button's Tag is bound to the row object
 * itself. Button style and behaviour are picked through style classes such as "fila", "rojo" and
 * the "gu-" names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class GestionTerrenoView : UserControl
    {
        /// <summary>
        /// The view button has no visibility binding, so it always shows; the receive and cancel
        /// buttons appear only when the row's PuedeRecibir or PuedeAnular is true.
        /// </summary>
        private Control CrearAccionesFila()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var botonVer = new Button();
            botonVer.Classes.Add("fila");
            botonVer.Classes.Add("gu-ver");
            // A Binding with no path binds to the whole DataContext, so Tag holds the row item
            // rather than one of its properties.
            botonVer.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(botonVer, "PDF");
            botonVer.Content = CrearIconoFila("IconDocumentoTexto");
            panel.Children.Add(botonVer);

            var botonRecibir = new Button();
            botonRecibir.Classes.Add("fila");
            botonRecibir.Classes.Add("gu-recibir");
            botonRecibir.Bind(Control.TagProperty, new Binding());
            // Unlike the fixed "PDF" and "Anular" tips, this tooltip text comes from the row.
            botonRecibir.Bind(ToolTip.TipProperty, new Binding("TooltipRecibir"));
            botonRecibir.Bind(Visual.IsVisibleProperty, new Binding("PuedeRecibir"));
            botonRecibir.Content = CrearIconoFila("IconDocumentoOk");
            panel.Children.Add(botonRecibir);

            var botonAnular = new Button();
            botonAnular.Classes.Add("fila");
            botonAnular.Classes.Add("rojo");
            botonAnular.Classes.Add("gu-anular");
            botonAnular.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(botonAnular, "Anular");
            botonAnular.Bind(Visual.IsVisibleProperty, new Binding("PuedeAnular"));
            botonAnular.Content = CrearIconoFila("IconAnular");
            panel.Children.Add(botonAnular);

            return panel;
        }

        /// <summary>
        /// FindResource searches up from this view; a missing key or a non-Geometry resource
        /// becomes null through the cast, leaving an empty 14×14 icon.
        /// </summary>
        private PathIcon CrearIconoFila(string recurso)
        {
            return new PathIcon
            {
                Data = this.FindResource(recurso) as Geometry,
                Width = 14,
                Height = 14
            };
        }

        /// <summary>
        /// The pill's background, text and text colour all come from the row's Estado properties.
        /// </summary>
        private Control CrearEtiquetaEstado()
        {
            var borde = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            borde.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));

            var texto = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            texto.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));
            borde.Child = texto;

            return borde;
        }
    }
}
