/*
 * Builds in code the view for one photo entry: a bordered chip that holds a small thumbnail, the
 * item's name and a remove button. Build_16 creates the controls top down, nests them and returns
 * the outer Border. Every binding reads TieneFoto, Foto or Nombre from the data context that the
 * caller sets on the chip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views {
    public partial class ObrasView : UserControl {
        private partial class XamlClosure_162 {
            public static object Build_16(IServiceProvider serviceProvider) {
                var chip = new Border();
                chip.Classes.Add("foto-chip");

                var fila = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                chip.Child = fila;

                var mini = new Border {
                    Width = 46,
                    Height = 34
                };
                mini.Classes.Add("foto-mini");
                fila.Children.Add(mini);

                var panel = new Panel();
                mini.Child = panel;

                // The geometry comes from application resources. With no current Application, or a
                // resource that is not a Geometry, Data stays null and the icon draws nothing.
                var iconoImagen = new PathIcon {
                    Data = Application.Current?.FindResource("IconImagen") as Geometry,
                    Width = 14,
                    Height = 14,
                    Opacity = 0.6
                };
                iconoImagen.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
                panel.Children.Add(iconoImagen);

                // Added after the icon, so the Panel draws it on top. UniformToFill crops the
                // photo to fill the 46 by 34 frame.
                var imagen = new Image {
                    Stretch = Stretch.UniformToFill
                };
                imagen.Bind(Image.SourceProperty, new Binding("Foto"));
                panel.Children.Add(imagen);

                // MaxWidth with the ellipsis keeps long names to 130 pixels of text.
                var nombre = new TextBlock {
                    FontSize = 11,
                    MaxWidth = 130,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                nombre.Classes.Add("label");
                fila.Children.Add(nombre);

                var quitar = new Button();
                quitar.Classes.Add("icono");
                quitar.Classes.Add("plano");
                quitar.Classes.Add("nf-quitar");
                // An empty Binding takes the whole data context, so Tag holds the item this chip
                // shows.
                quitar.Bind(Control.TagProperty, new Binding());
                quitar.Padding = new Thickness(5, 3, 5, 3);
                ToolTip.SetTip(quitar, "Quitar esta imagen");
                quitar.VerticalAlignment = VerticalAlignment.Center;
                quitar.Content = new PathIcon {
                    Data = Application.Current?.FindResource("IconQuitar") as Geometry,
                    Width = 9,
                    Height = 9
                };
                fila.Children.Add(quitar);

                return chip;
            }
        }
    }
}
