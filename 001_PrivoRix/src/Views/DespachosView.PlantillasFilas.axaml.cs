/*
 * Builds the row and item templates for this view as code instead of markup. Each method returns a
 * new control tree that binds by property name (Nombre, PesoTexto, Opacidad) to whatever item
 * becomes its DataContext, so the rows work with any item type that has those properties. The
 * helpers share no state and can be called in any order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class DespachosView : UserControl
    {
        /// <summary>
        /// Static factory methods with no fields, so every call yields an independent control tree.
        /// </summary>
        private static class PlantillasFilas
        {
            // Product row of a profile with its remove button.
            public static Control CrearFilaProductoPerfil()
            {
                // The "*,Auto" columns give the button only the width it needs and the text the
                // rest, so long names get trimmed rather than pushing the button out.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(6, 3, 6, 3)
                };

                var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                grid.Children.Add(textos);
                Grid.SetColumn(textos, 0);

                var nombre = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                textos.Children.Add(nombre);
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                // The tooltip repeats the name so that text cut off by the ellipsis can still be
                // read in full.
                nombre.Bind(ToolTip.TipProperty, new Binding("Nombre"));

                var peso = new TextBlock
                {
                    FontSize = 10.5,
                    Opacity = 0.65
                };
                textos.Children.Add(peso);
                peso.Bind(TextBlock.TextProperty, new Binding("PesoTexto"));

                var quitar = new Button();
                grid.Children.Add(quitar);
                Grid.SetColumn(quitar, 1);
                // The button gets no Click handler here; these classes are what mark it for
                // styling and for finding it as a remove action.
                quitar.Classes.Add("rojo");
                quitar.Classes.Add("fila");
                quitar.Classes.Add("accion-quitar-producto");
                // A Binding with no path binds Tag to the DataContext itself, so the button
                // carries its row's item.
                quitar.Bind(Control.TagProperty, new Binding());
                quitar.MinWidth = 28;
                quitar.VerticalAlignment = VerticalAlignment.Center;
                quitar.Margin = new Thickness(6, 0, 0, 0);
                ToolTip.SetTip(quitar, "Quitar del perfil");
                quitar.Content = new TextBlock
                {
                    Text = "✕",
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                return grid;
            }

            /// <summary>
            /// Single-line item whose fading comes from the item's Opacidad value.
            /// </summary>
            public static Control CrearNombreItem()
            {
                var texto = new TextBlock();
                texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
                texto.FontSize = 12;
                texto.Margin = new Thickness(8, 0, 8, 0);
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextTrimming = TextTrimming.CharacterEllipsis;
                return texto;
            }

            /// <summary>
            /// Builds a TextBlock identical to CrearNombreItem, setting for setting.
            /// </summary>
            public static Control CrearNombreItemAlterno()
            {
                var texto = new TextBlock();
                texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
                texto.FontSize = 12;
                texto.Margin = new Thickness(8, 0, 8, 0);
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextTrimming = TextTrimming.CharacterEllipsis;
                return texto;
            }

            public static Control CrearItemConPeso()
            {
                var panel = new StackPanel
                {
                    Margin = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Opacity set on the panel fades both lines at once and multiplies with child
                // opacity: Opacidad 0.5 leaves the weight line at 0.5 × 0.65 = 0.325.
                panel.Bind(Visual.OpacityProperty, new Binding("Opacidad"));

                var nombre = new TextBlock();
                panel.Children.Add(nombre);
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                nombre.FontSize = 12;
                nombre.TextTrimming = TextTrimming.CharacterEllipsis;

                var peso = new TextBlock();
                panel.Children.Add(peso);
                peso.Bind(TextBlock.TextProperty, new Binding("PesoTexto"));
                peso.FontSize = 10.5;
                peso.Opacity = 0.65;

                return panel;
            }
        }
    }
}
