/*
 * Builds in code the controls that serve as item templates for the sales view: product rows,
 * payment-method tiles with their three-column panel, and the recover and delete buttons for
 * drafts. Each button binds its Command to a command on the DataContext of an ancestor found by
 * type, and binds its CommandParameter to its own DataContext, so the clicked item reaches the
 * command. Text and icons bind to item properties by name. Draft icons come from application
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class VentasView : UserControl
{
    private static partial class Plantillas
    {
        /// <summary>
        /// Returns a left-aligned flat button whose single TextBlock shows the item's Descripcion
        /// in semibold, then its Referencia.
        /// </summary>
        public static Control CrearBotonProducto()
        {
            var boton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8.0, 7.0, 8.0, 7.0)
            };
            boton.Classes.Add("plano");
            // The path starts with DataContext because the relative source resolves to the nearest
            // ItemsControl itself, not to its data, so the command is read from the list's view
            // model rather than from the product item.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.SeleccionarProductoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty Binding yields the button's own DataContext, the product item, so the
            // command receives the item that was clicked.
            boton.Bind(Button.CommandParameterProperty, new Binding());

            var texto = new TextBlock { FontSize = 14.0 };
            boton.Content = texto;

            var descripcion = new Run();
            descripcion.Bind(Run.TextProperty, new Binding("Descripcion"));
            descripcion.FontWeight = FontWeight.SemiBold;
            texto.Inlines!.Add(descripcion);

            // A literal two-space run separates the description from the reference inside the same
            // TextBlock.
            texto.Inlines.Add(new Run { Text = "  " });

            var referencia = new Run();
            referencia.Bind(Run.TextProperty, new Binding("Referencia"));
            texto.Inlines.Add(referencia);

            return boton;
        }

        public static Control CrearPanelMediosPago()
        {
            var panel = new UniformGrid();
            // Setting Columns at Template priority makes it yield to a local value. For example,
            // seven payment methods fill three rows of three cells.
            panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            return panel;
        }

        public static Control CrearBotonMedioPago()
        {
            var boton = new Button();
            boton.Classes.Add("vv-pago");
            // The lookup is the same as for product buttons, so this template needs an
            // ItemsControl ancestor whose DataContext exposes SeleccionarMedioPagoCommand.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.SeleccionarMedioPagoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            boton.Bind(Button.CommandParameterProperty, new Binding());

            var contenido = new StackPanel
            {
                Spacing = 8.0,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            boton.Content = contenido;

            var icono = new PathIcon();
            contenido.Children.Add(icono);
            icono.Bind(PathIcon.DataProperty, new Binding("MediosPagoForDisplay"));
            icono.Width = 30.0;
            icono.Height = 30.0;
            icono.HorizontalAlignment = HorizontalAlignment.Center;

            var nombre = new TextBlock();
            contenido.Children.Add(nombre);
            nombre.Bind(TextBlock.TextProperty, new Binding("MedioPagoNombre"));
            nombre.HorizontalAlignment = HorizontalAlignment.Center;
            // The uniform grid gives each tile an equal width, so long names are cut with an
            // ellipsis instead of widening the cell.
            nombre.TextTrimming = TextTrimming.CharacterEllipsis;

            return boton;
        }

        public static Control CrearAccionesBorrador()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var recuperar = new Button();
            panel.Children.Add(recuperar);
            recuperar.Classes.Add("azul");
            recuperar.Width = 30.0;
            recuperar.Height = 30.0;
            recuperar.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
            recuperar.CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0);
            ToolTip.SetTip(recuperar, "Recuperar este borrador en la venta");
            recuperar.HorizontalContentAlignment = HorizontalAlignment.Center;
            recuperar.VerticalContentAlignment = VerticalAlignment.Center;
            // Draft buttons search for the enclosing UserControl rather than an ItemsControl, so
            // the command comes from the view's DataContext.
            recuperar.Bind(Button.CommandProperty, new Binding("DataContext.RecuperarBorradorCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            recuperar.Bind(Button.CommandParameterProperty, new Binding());

            var iconoCarrito = new PathIcon();
            recuperar.Content = iconoCarrito;
            // The resource is read once when the button is built. If there is no current
            // application, or the resource is not a Geometry, Data stays null and the icon draws
            // nothing.
            iconoCarrito.Data = Application.Current?.FindResource("IconCarrito") as Geometry;
            iconoCarrito.Width = 14.0;
            iconoCarrito.Height = 14.0;

            var eliminar = new Button();
            panel.Children.Add(eliminar);
            eliminar.Width = 30.0;
            eliminar.Height = 30.0;
            eliminar.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
            eliminar.CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0);
            ToolTip.SetTip(eliminar, "Eliminar este borrador");
            eliminar.HorizontalContentAlignment = HorizontalAlignment.Center;
            eliminar.VerticalContentAlignment = VerticalAlignment.Center;
            eliminar.Bind(Button.CommandProperty, new Binding("DataContext.EliminarBorradorCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            eliminar.Bind(Button.CommandParameterProperty, new Binding());

            var iconoBasurero = new PathIcon();
            eliminar.Content = iconoBasurero;
            iconoBasurero.Data = Application.Current?.FindResource("IconBasurero") as Geometry;
            iconoBasurero.Width = 13.0;
            iconoBasurero.Height = 13.0;
            // Unlike the one-time icon lookups, a dynamic resource keeps the foreground tracking
            // TextoPeligro if that resource changes later.
            iconoBasurero.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextoPeligro"));

            return panel;
        }
    }
}
