/*
 * Builds in code the item template for the store settings view, with an optional vector icon
 * beside a text label, and the panel that lays those items out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConfigTiendaView : UserControl
    {
        /// <summary>
        /// Bindings without a path read the whole data context, so each binding here gets the item
        /// itself.
        /// </summary>
        private static Control CrearPlantillaIcono()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10d
            };

            var icono = new PathIcon
            {
                Width = 18d,
                Height = 18d
            };
            icono.Bind(PathIcon.DataProperty, new Binding { Converter = IconosTienda.AGeometria });
            // The icon is hidden when EsIcono yields false, leaving only the text.
            icono.Bind(Visual.IsVisibleProperty, new Binding { Converter = IconosTienda.EsIcono });
            panel.Children.Add(icono);

            var texto = new TextBlock();
            panel.Children.Add(texto);
            texto.Bind(TextBlock.TextProperty, new Binding());
            texto.VerticalAlignment = VerticalAlignment.Center;

            return panel;
        }

        private static Panel CrearPanelElementos()
        {
            // Items wrap onto a new line when the width runs out.
            return new WrapPanel();
        }
    }
}
