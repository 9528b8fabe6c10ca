/*
 * Builds the thumbnail card for one image item in code: a framed 150 by 104 picture area above a
 * footer with the file name and a remove button. Each binding has only a path, so it resolves
 * against the DataContext the returned control inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ObrasView : UserControl
    {
        private Control CrearMiniaturaImagen()
        {
            var contenedor = new StackPanel
            {
                Spacing = 4,
                Width = 150
            };

            var marco = new Border();
            contenedor.Children.Add(marco);
            marco.Classes.Add("foto-mini");
            marco.Width = 150;
            marco.Height = 104;

            // A Panel puts its children in the same cell and draws later ones on top, so the
            // bitmap added next covers the icon.
            var capas = new Panel();
            marco.Child = capas;

            var iconoImagen = new PathIcon();
            capas.Children.Add(iconoImagen);
            // The `as` cast gives null when the resource is missing or not a Geometry, which
            // leaves the icon blank.
            iconoImagen.Data = this.FindResource("IconImagen") as Geometry;
            iconoImagen.Width = 22;
            iconoImagen.Height = 22;
            iconoImagen.Bind(Visual.IsVisibleProperty, new Binding("TieneImagen"));
            iconoImagen.Opacity = 0.55;

            var imagen = new Image();
            capas.Children.Add(imagen);
            imagen.Bind(Image.SourceProperty, new Binding("ImagenBitmap"));
            // UniformToFill keeps the aspect ratio and crops whatever overflows the frame.
            imagen.Stretch = Stretch.UniformToFill;

            var pie = new Grid();
            contenedor.Children.Add(pie);
            // The star column takes the width left after the Auto column, so a long name is
            // trimmed with an ellipsis and does not push the button out.
            pie.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };

            var etiqueta = new TextBlock();
            pie.Children.Add(etiqueta);
            etiqueta.Bind(TextBlock.TextProperty, new Binding("NombreArchivo"));
            etiqueta.Classes.Add("label");
            etiqueta.FontSize = 11;
            etiqueta.TextTrimming = TextTrimming.CharacterEllipsis;
            etiqueta.VerticalAlignment = VerticalAlignment.Center;

            var quitar = new Button();
            pie.Children.Add(quitar);
            Grid.SetColumn(quitar, 1);
            quitar.Classes.Add("icono");
            quitar.Classes.Add("plano");
            quitar.Classes.Add("ef-quitar");
            // A Binding with no path sets Tag to the DataContext object itself, so the button
            // carries its own item.
            quitar.Bind(Control.TagProperty, new Binding());
            quitar.Padding = new Thickness(5, 3, 5, 3);
            ToolTip.SetTip(quitar, "Quitar esta imagen");

            var iconoQuitar = new PathIcon();
            quitar.Content = iconoQuitar;
            iconoQuitar.Data = this.FindResource("IconQuitar") as Geometry;
            iconoQuitar.Width = 9;
            iconoQuitar.Height = 9;

            return contenedor;
        }
    }
}
