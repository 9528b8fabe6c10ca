/*
 * Builds, in code, three data templates and one panel factory that this partial of MaestranzaView
 * exposes as static fields: an order-item row, a plain text line and a coloured label. Each
 * template creates new controls every time it runs and binds them by property name to the
 * DataContext. The DataContext is typed only as object, so the names are resolved at run time and
 * must match properties of whatever item is supplied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class MaestranzaView : UserControl
    {
        // constructor: el de MaestranzaView.Eventos.axaml.cs

        // Fila de un ítem de la orden: quitar, descripción, producto, cantidad y precio.
        internal static readonly FuncDataTemplate<object> PlantillaItemOrden = new FuncDataTemplate<object>((_, _) =>
        {
            // Only the description column is star-sized, so it takes the width left over by the
            // fixed columns. Children are placed with Grid.SetColumn. The remove button sets no
            // column and falls into column 0.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,230,90,110"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var botonQuitar = new Button
            {
                Width = 30,
                Height = 28,
                Padding = new Thickness(0),
                MinHeight = 0
            };
            // These classes take effect only where loaded styles have matching selectors.
            botonQuitar.Classes.Add("fila");
            botonQuitar.Classes.Add("rojo");
            botonQuitar.Classes.Add("mh-quitar");
            // A Binding with no path binds to the DataContext itself, so Tag holds the row's own
            // item.
            botonQuitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(botonQuitar, "Quitar de la lista");

            var iconoQuitar = new PathIcon
            {
                Width = 11,
                Height = 11
            };
            // The resource is looked up from the icon's place in the visual tree, so the icon has
            // no geometry until the control is attached and follows later changes to IconQuitar.
            iconoQuitar.Bind(PathIcon.DataProperty, iconoQuitar.GetResourceObservable("IconQuitar"));
            botonQuitar.Content = iconoQuitar;
            grid.Children.Add(botonQuitar);

            var descripcion = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Column 1 is the star column, so the ellipsis trimming shortens long descriptions
            // instead of widening the row.
            Grid.SetColumn(descripcion, 1);
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            grid.Children.Add(descripcion);

            var producto = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                DisplayMemberBinding = new Binding("Nombre")
            };
            Grid.SetColumn(producto, 2);
            producto.Bind(ItemsControl.ItemsSourceProperty, new Binding("Productos"));
            // SelectedItem binds two-way by default, so picking an entry from Productos, shown by
            // its Nombre, writes it back to ProductoSeleccionado.
            producto.Bind(ComboBox.SelectedItemProperty, new Binding("ProductoSeleccionado"));
            grid.Children.Add(producto);

            var cantidad = new TextBox
            {
                TextAlignment = TextAlignment.Right,
                PlaceholderText = "0"
            };
            Grid.SetColumn(cantidad, 3);
            // Text binds two-way by default, so typed text goes back to Cantidad. The "0"
            // placeholder shows only while the box is empty and supplies no value.
            cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
            grid.Children.Add(cantidad);

            var precio = new TextBox
            {
                TextAlignment = TextAlignment.Right,
                PlaceholderText = "opcional"
            };
            Grid.SetColumn(precio, 4);
            // Bound the same way as Cantidad. The placeholder shows while Precio's text is empty.
            precio.Bind(TextBox.TextProperty, new Binding("Precio"));
            grid.Children.Add(precio);

            return grid;
        });

        // Línea simple de texto.
        internal static readonly FuncDataTemplate<object> PlantillaLineaTexto = new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock
            {
                FontSize = 12,
                Opacity = 0.8,
                Margin = new Thickness(0, 1, 0, 1)
            };
            // The empty-path binding shows the item itself through its string form.
            texto.Bind(TextBlock.TextProperty, new Binding());
            return texto;
        });

        /// <summary>
        /// Each call returns a new WrapPanel, so items flow onto a new line once a row is full.
        /// </summary>
        internal static readonly FuncTemplate<Panel?> PanelEnvolvente = new FuncTemplate<Panel?>(() => new WrapPanel());

        // Etiqueta con fondo de color: rótulo y valor.
        internal static readonly FuncDataTemplate<object> PlantillaEtiqueta = new FuncDataTemplate<object>((_, _) =>
        {
            // The corner radius and padding give a pill shape. The right and bottom margins space
            // each label from its neighbours.
            var borde = new Border
            {
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 6, 6)
            };
            borde.Bind(Border.BackgroundProperty, new Binding("Fondo"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            borde.Child = panel;

            var rotulo = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.Bold
            };
            rotulo.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            rotulo.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
            panel.Children.Add(rotulo);

            var valor = new TextBlock
            {
                FontSize = 11.5
            };
            valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
            valor.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
            // The label text is always bold, while PesoValor lets each item choose the weight of
            // its value. Both texts share ColorTexto, so their colours always match.
            valor.Bind(TextBlock.FontWeightProperty, new Binding("PesoValor"));
            panel.Children.Add(valor);

            return borde;
        });
    }
}
