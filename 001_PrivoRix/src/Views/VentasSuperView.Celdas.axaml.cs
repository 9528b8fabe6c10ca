/*
 * Builds, in code, the cells of a sale-lines grid and the row of document-type buttons. Each
 * factory returns a new control whose bindings use paths on the row or item it receives as
 * DataContext, so the enclosing DataGrid or ItemsControl must supply items that expose those
 * properties. Read-only number cells share the "sp-num" style class, while editors set their own
 * font and alignment. Values that belong to the whole view, such as the read-only flag and the
 * selection command, are reached through Ancestro.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    /// <summary>
    /// Panel Venta Súper Fast.
    /// Celdas de la grilla de líneas, panel y botones de tipo de documento.
    /// </summary>
    public partial class VentasSuperView : UserControl
    {
        /// <summary>
        /// Builds a FindAncestor source so a binding inside a cell reads the DataContext of the
        /// nearest enclosing control of the given type instead of the row item.
        /// </summary>
        private static RelativeSource Ancestro(System.Type tipo) =>
            new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = tipo };

        // Celda de descripción con detalle editable.
        private static Control CrearCeldaDescripcion()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(8, 4, 8, 4),
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };

            var titulo = new TextBlock();
            titulo.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            titulo.FontSize = 16;
            titulo.FontWeight = FontWeight.Bold;
            titulo.TextWrapping = TextWrapping.Wrap;
            titulo.MaxLines = 2;
            titulo.TextTrimming = TextTrimming.CharacterEllipsis;
            titulo.LineHeight = 20;
            // The title is clamped to two lines with an ellipsis, so the tooltip is where the full
            // description can be read.
            titulo.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
            panel.Children.Add(titulo);

            var detalle = new TextBox();
            detalle.Bind(TextBox.TextProperty, new Binding("Detalle"));
            detalle.Bind(Visual.IsVisibleProperty, new Binding("MostrarDetalle"));
            // The binding reads SoloLectura from the grid's DataContext and inverts it with
            // BoolConverters.Not, so the detail box can be edited only while SoloLectura is false.
            detalle.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.SoloLectura")
            {
                RelativeSource = Ancestro(typeof(DataGrid)),
                Converter = BoolConverters.Not
            });
            detalle.PlaceholderText = "Detalle / descripción";
            detalle.AcceptsReturn = true;
            detalle.TextWrapping = TextWrapping.Wrap;
            detalle.MinHeight = 40;
            detalle.FontSize = 12.5;
            panel.Children.Add(detalle);

            return panel;
        }

        private static TextBlock CrearCeldaNumero(Binding binding)
        {
            var texto = new TextBlock();
            texto.Classes.Add("sp-num");
            texto.Bind(TextBlock.TextProperty, binding);
            return texto;
        }

        private static TextBox CrearEditorNumero(Binding binding)
        {
            var editor = new TextBox();
            editor.Bind(TextBox.TextProperty, binding);
            editor.FontSize = TamanoNumero;
            editor.FontWeight = FontWeight.Bold;
            editor.TextAlignment = TextAlignment.Right;
            editor.VerticalContentAlignment = VerticalAlignment.Center;
            return editor;
        }

        private static Control CrearCeldaCodigo() =>
            CrearCeldaNumero(new Binding("Codigo"));

        private static Control CrearCeldaCantidad() =>
            CrearCeldaNumero(new Binding("Cantidad") { Converter = ViewModels.Converters.Cantidad });

        /// <summary>
        /// With the LostFocus trigger, the typed quantity goes through the converter and back to
        /// the row only when the box loses focus. Typing "1.5", for example, writes the value once
        /// rather than after each keystroke.
        /// </summary>
        private static Control CrearEditorCantidad() =>
            CrearEditorNumero(new Binding("Cantidad")
            {
                Converter = ViewModels.Converters.Cantidad,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            });

        private static Control CrearCeldaPrecio() =>
            CrearCeldaNumero(new Binding("PrecioTexto"));

        /// <summary>
        /// The editor binds the raw Precio with no converter, while the display cell shows
        /// PrecioTexto, so the two can format the price differently.
        /// </summary>
        private static Control CrearEditorPrecio() =>
            CrearEditorNumero(new Binding("Precio"));

        private static Control CrearCeldaSubtotal() =>
            CrearCeldaNumero(new Binding("Subtotal"));

        // Panel de los botones de tipo de documento: una sola fila.
        private static Panel CrearPanelDocumentos()
        {
            var panel = new UniformGrid();
            // Fixing Rows at 1 makes the UniformGrid put every button in a single row of
            // equal-width columns. Template priority lets a local value still override it.
            panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return panel;
        }

        private static Control CrearBotonDocumento()
        {
            var boton = new Button();
            boton.Classes.Add("sp-doc");
            // The "accent" class is present only while Seleccionado is true, which marks the
            // selected document.
            boton.BindClass("accent", new Binding("Seleccionado"), null);
            boton.Bind(InputElement.IsEnabledProperty, new Binding("Habilitado"));
            boton.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
            // The command comes from the ItemsControl's DataContext, because the button's own
            // DataContext is the document item.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.SeleccionarDocumentoCommand")
            {
                RelativeSource = Ancestro(typeof(ItemsControl))
            });
            // A path-less Binding passes the document item itself as the parameter, so the command
            // knows which button was pressed.
            boton.Bind(Button.CommandParameterProperty, new Binding());

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            // Long names are trimmed so they fit the equal-width column that UniformGrid gives
            // each button.
            texto.TextTrimming = TextTrimming.CharacterEllipsis;
            boton.Content = texto;

            return boton;
        }
    }
}
