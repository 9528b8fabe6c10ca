/*
 * Builds in code the controls for three cells of the sales query grid: a document cell, a
 * web-status pill and an action cell. Each cell takes its values from the row object that becomes
 * its DataContext, through bindings such as TieneDte, EstadoWeb, PuedeEditarPago and
 * PuedeEliminar. The buttons carry that row in Tag or CommandParameter, so whatever handles them
 * knows which sale was meant. The delete command is resolved on the enclosing DataGrid's context
 * instead of the row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConsultaVentasView : UserControl
    {
        // Celda del documento del SII: botón si la venta lo tiene, guion atenuado si no.
        private Control CrearCeldaDte()
        {
            // A Panel draws its children on top of each other, so the button and the dash share
            // the same spot.
            var panel = new Panel { Margin = new Thickness(4, 0, 4, 0) };

            // The brush value has an alpha byte of 00, so the background is fully transparent and
            // only the icon shows.
            var boton = new Button
            {
                Padding = new Thickness(6, 4, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0)
            };
            boton.Bind(Visual.IsVisibleProperty, new Binding("TieneDte"));
            boton.Classes.Add("icono");
            boton.Classes.Add("accion-dte");
            // A Binding with no path binds to the DataContext itself, so Tag holds the whole row
            // object.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, "Ver el documento del SII, o enviarlo por WhatsApp o por correo");
            AutomationProperties.SetName(boton, "Documento del SII");

            // The `as` cast yields null if the resource is not a Geometry, and the icon then draws
            // nothing.
            var icono = new PathIcon
            {
                Data = this.FindResource("IconDocumentoTexto") as Geometry,
                Width = 17,
                Height = 17
            };
            // The resource observable re-applies the brush whenever the Acento resource changes,
            // for example on a theme switch.
            icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("Acento"));
            boton.Content = icono;
            panel.Children.Add(boton);

            var sinDte = new TextBlock
            {
                Text = "—",
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.45
            };
            // The "!" negates TieneDte, so exactly one of the button and the dash is visible at a
            // time.
            sinDte.Bind(Visual.IsVisibleProperty, new Binding("!TieneDte"));
            panel.Children.Add(sinDte);

            return panel;
        }

        // Celda del estado web de la venta, como píldora coloreada según el estado.
        private Control CrearCeldaEstadoWeb()
        {
            var pildora = new Border { HorizontalAlignment = HorizontalAlignment.Center };
            pildora.Classes.Add("pill");
            // The background and foreground both come from EstadoWeb through separate converters,
            // while the text shows the raw value.
            pildora.Bind(Border.BackgroundProperty,
                new Binding("EstadoWeb") { Converter = Converters.EstadoVentaWebBg });

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("EstadoWeb"));
            texto.Bind(TextBlock.ForegroundProperty,
                new Binding("EstadoWeb") { Converter = Converters.EstadoVentaWebFg });
            pildora.Child = texto;

            return pildora;
        }

        // Celda de acciones: editar estado de pago y eliminar venta.
        private Control CrearCeldaAcciones()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(6, 0, 6, 0)
            };

            var editar = new Button();
            editar.Classes.Add("icono");
            editar.Classes.Add("accion-editar");
            // As in the document cell, Tag receives the row itself.
            editar.Bind(Control.TagProperty, new Binding());
            editar.Padding = new Thickness(6, 3, 6, 3);
            editar.Bind(Visual.IsVisibleProperty, new Binding("PuedeEditarPago"));
            ToolTip.SetTip(editar, "Editar estado de pago");

            var iconoEditar = new PathIcon
            {
                Data = this.FindResource("IconEditar") as Geometry,
                Width = 14,
                Height = 14
            };
            iconoEditar.Bind(PathIcon.ForegroundProperty, iconoEditar.GetResourceObservable("Acento"));
            editar.Content = iconoEditar;
            panel.Children.Add(editar);

            var eliminar = new Button();
            eliminar.Classes.Add("icono");
            eliminar.Padding = new Thickness(6, 3, 6, 3);
            eliminar.Bind(Visual.IsVisibleProperty, new Binding("PuedeEliminar"));
            ToolTip.SetTip(eliminar, "Eliminar venta");
            // The command lives on the DataContext of the nearest ancestor DataGrid rather than on
            // the row. FindAncestor walks up the tree to reach that DataGrid.
            eliminar.Bind(Button.CommandProperty, new Binding("DataContext.EliminarVentaCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            });
            // The parameter is the row itself, so the command receives the sale to delete.
            eliminar.Bind(Button.CommandParameterProperty, new Binding());

            var iconoEliminar = new PathIcon
            {
                Data = this.FindResource("IconBasurero") as Geometry,
                Width = 14,
                Height = 14
            };
            // The delete icon uses the TextoPeligro brush instead of Acento, which sets it apart
            // from the edit icon.
            iconoEliminar.Bind(PathIcon.ForegroundProperty, iconoEliminar.GetResourceObservable("TextoPeligro"));
            eliminar.Content = iconoEliminar;
            panel.Children.Add(eliminar);

            return panel;
        }
    }
}
