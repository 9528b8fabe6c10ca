/*
 * Builds two list-item visuals in code for ProductosView: a card for one product photo and a row
 * for one supplier code. Each binds to the properties of the item it shows: the card to Imagen and
 * Etiqueta, and the row to Codigo, Proveedores and Proveedor. Theme resources looked up by key
 * supply the border brush, the remove icon and the danger colour. The card's buttons only get
 * style classes and their item as Tag, while the row's remove button runs a command taken from the
 * enclosing ItemsControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ProductosView : UserControl
    {
        /// <summary>
        /// Tarjeta de una foto del producto: imagen, botones para moverla
        /// antes o después, su etiqueta y el botón para quitarla.
        /// </summary>
        private Control CrearTarjetaFoto()
        {
            var tarjeta = new Border
            {
                Width = 104,
                Margin = new Thickness(3),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                BorderThickness = new Thickness(1)
            };
            // Binding to the resource observable rather than reading the brush once lets the
            // border follow later changes to the BotonBorde resource, such as a theme switch.
            tarjeta.Bind(Border.BorderBrushProperty, tarjeta.GetResourceObservable("BotonBorde"));

            var panel = new StackPanel { Spacing = 3 };
            tarjeta.Child = panel;

            var imagen = new Image { Height = 76, Stretch = Stretch.Uniform };
            imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
            panel.Children.Add(imagen);

            // The two Auto columns hold the arrow buttons, the star column gives the label all
            // remaining width so it centres between them, and the last Auto column holds the
            // remove button.
            var barra = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            panel.Children.Add(barra);

            // Local helper shared by the three card buttons so they all get the same size, the
            // close-btn class and a tooltip. The second class tells the buttons apart.
            Button BotonTarjeta(int columna, string clase, string tip, object contenido)
            {
                var boton = new Button { Width = 22, Height = 22, Content = contenido };
                Grid.SetColumn(boton, columna);
                boton.Classes.Add("close-btn");
                boton.Classes.Add(clase);
                // A Binding with no path binds Tag to the DataContext itself, which is the photo
                // item, so whatever handles the button can tell which photo it belongs to.
                boton.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(boton, tip);
                return boton;
            }

            barra.Children.Add(BotonTarjeta(0, "img-subir", "Mover antes",
                new TextBlock { Text = "◀", FontSize = 9 }));
            barra.Children.Add(BotonTarjeta(1, "img-bajar", "Mover después",
                new TextBlock { Text = "▶", FontSize = 9 }));

            var etiqueta = new TextBlock
            {
                FontSize = 9.5,
                Opacity = 0.55,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(etiqueta, 2);
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            barra.Children.Add(etiqueta);

            var iconoQuitar = new PathIcon
            {
                Data = this.FindResource("IconQuitar") as Geometry,
                Width = 9,
                Height = 9,
                Opacity = 0.7
            };
            barra.Children.Add(BotonTarjeta(3, "img-quitar", "Quitar foto", iconoQuitar));

            return tarjeta;
        }

        /// <summary>
        /// Fila de un código de proveedor: el código, el proveedor elegido
        /// y el botón para quitar la fila.
        /// </summary>
        private Control CrearFilaCodigoProveedor()
        {
            // After the Auto button column, the code gets one share of the remaining width and the
            // supplier gets two. For example, 300 pixels left gives 100 and 200, before margins.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,2*,Auto"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var codigo = new TextBox
            {
                Margin = new Thickness(0, 0, 6, 0),
                PlaceholderText = "Código del proveedor"
            };
            Grid.SetColumn(codigo, 0);
            codigo.Bind(TextBox.TextProperty, new Binding("Codigo"));
            fila.Children.Add(codigo);

            var proveedor = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(6, 0, 6, 0),
                PlaceholderText = "Proveedor"
            };
            Grid.SetColumn(proveedor, 1);
            // The supplier list comes from each row's own item, not from a shared source.
            proveedor.Bind(ItemsControl.ItemsSourceProperty, new Binding("Proveedores"));
            proveedor.Bind(ComboBox.SelectedItemProperty, new Binding("Proveedor"));
            fila.Children.Add(proveedor);

            var quitar = new Button { Width = 24, Height = 24 };
            Grid.SetColumn(quitar, 2);
            quitar.Classes.Add("close-btn");
            ToolTip.SetTip(quitar, "Quitar este código");
            // The row's DataContext is the code item, so the command is looked up on the nearest
            // ancestor ItemsControl through its DataContext.
            quitar.Bind(Button.CommandProperty, new Binding("DataContext.QuitarCodigoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // The parameter is the row's item itself, which tells the command which code to
            // remove.
            quitar.Bind(Button.CommandParameterProperty, new Binding());

            var icono = new PathIcon
            {
                Data = this.FindResource("IconQuitar") as Geometry,
                Width = 10,
                Height = 10
            };
            // Like the card border, the icon colour follows the TextoPeligro resource if it
            // changes.
            icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));
            quitar.Content = icono;
            fila.Children.Add(quitar);

            return fila;
        }
    }
}
