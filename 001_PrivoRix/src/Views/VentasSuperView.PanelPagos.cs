/*
 * Builds the payment-method picker: a three-column grid and a button for each method that shows
 * its icon and name. Each button takes the item it is bound to as its data. Clicking it runs the
 * selection command from the enclosing ItemsControl's DataContext, passing that item. The item's
 * Seleccionado flag toggles the "accent" class to highlight it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class VentasSuperView : UserControl
    {
        // Panel de los medios de pago: grilla de tres columnas.
        private static Control CrearPanelPagos()
        {
            var grilla = new UniformGrid();
            // Template priority lets a local value set on the grid later take precedence over
            // these three columns.
            grilla.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            return grilla;
        }

        // Botón de un medio de pago; lleva la clase "accent" mientras está seleccionado.
        private static Control CrearBotonPago()
        {
            var boton = new Button();
            boton.Classes.Add("sp-pago");
            boton.BindClass("accent", new Binding("Seleccionado"), null);
            // The command is read from the ItemsControl's DataContext rather than from the item
            // bound to the button.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.SeleccionarPagoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty binding passes the button's own DataContext, the payment item, as the
            // command parameter.
            boton.Bind(Button.CommandParameterProperty, new Binding());
            boton.Bind(ToolTip.TipProperty, new Binding("Nombre"));

            // TamanoNumero is used for both width and height, so the icon is square.
            var icono = new PathIcon
            {
                Width = TamanoNumero,
                Height = TamanoNumero,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));

            var texto = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));

            boton.Content = new StackPanel
            {
                Spacing = 3,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { icono, texto }
            };
            return boton;
        }
    }
}
