/*
 * Builds in code the button for one suggestion in CotizacionesView; its bindings read from the
 * data context the button receives, so each button shows whichever item it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class CotizacionesView : UserControl
    {
        /// <summary>
        /// Botón de una sugerencia: el propio elemento queda en Tag y se muestran
        /// el código en negrita, un guion y la descripción.
        /// </summary>
        private static Control CrearBotonSugerencia()
        {
            var boton = new Button();
            boton.Classes.Add("plano");
            boton.Classes.Add("sugerencia");
            // An empty Binding binds Tag to the data context itself rather than to one of its
            // properties, so the whole item can be read back from the button.
            boton.Bind(Control.TagProperty, new Binding());
            boton.HorizontalAlignment = HorizontalAlignment.Stretch;
            boton.HorizontalContentAlignment = HorizontalAlignment.Left;
            boton.Padding = new Thickness(8, 5, 8, 5);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            boton.Content = panel;

            var codigo = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            panel.Children.Add(codigo);
            // The code text follows the item's Codigo property through the inherited data context.
            codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));

            // The separator is fixed text, identical in every button.
            panel.Children.Add(new TextBlock
            {
                FontSize = 12,
                Text = "-"
            });

            var descripcion = new TextBlock
            {
                FontSize = 12
            };
            panel.Children.Add(descripcion);
            // The description follows Descripcion and sits last in the horizontal row, after the
            // code and the separator.
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));

            return boton;
        }
    }
}
