/*
 * Builds, in code, the templates MaestranzaView uses for its item lists: a row for a piece, a
 * wrapping items panel, and a checkbox for an option. Each data template ignores its item argument
 * and relies on bindings resolved against the data context Avalonia gives each generated element.
 * So the bound names (Producto, OpacidadProducto, Cantidad, Unidad, Seleccionado, Nombre) must
 * exist on the item types. Every template call creates fresh controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class MaestranzaView : UserControl
{
    /// <summary>Fila de pieza: botón buscador del producto y cajas de cantidad y unidad.</summary>
    private FuncDataTemplate<object?> CrearPlantillaFilaPieza() => new((_, _) =>
    {
        // The product button takes the remaining width and quantity and unit get 110 each; at 500
        // wide with 8 spacing between three columns, the button gets 500 - 220 - 16 = 264.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,110"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2),
        };

        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6),
        };
        boton.Classes.Add("mz-pieza");
        // An empty Binding targets the data context itself, so the row's item travels on the
        // button's Tag for whatever handles the click.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, "Elegir el producto (buscador)");

        var contenido = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // If the resource is missing or not a Geometry, the as-cast yields null and the icon draws
        // nothing.
        var iconoBuscar = new PathIcon
        {
            Data = this.FindResource("IconBuscar") as Geometry,
            Width = 13,
            Height = 13,
            Margin = new Thickness(0, 0, 8, 0),
            Opacity = 0.6,
        };
        contenido.Children.Add(iconoBuscar);

        var texto = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(texto, 1);
        texto.Bind(TextBlock.TextProperty, new Binding("Producto"));
        // The item supplies this opacity directly, so its value is expected between 0 and 1.
        texto.Bind(Visual.OpacityProperty, new Binding("OpacidadProducto"));
        contenido.Children.Add(texto);

        var iconoChevron = new PathIcon
        {
            Data = this.FindResource("IconChevron") as Geometry,
            Width = 10,
            Height = 10,
            Opacity = 0.6,
        };
        Grid.SetColumn(iconoChevron, 2);
        contenido.Children.Add(iconoChevron);

        boton.Content = contenido;
        fila.Children.Add(boton);

        var cantidad = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(cantidad, 1);
        // Quantity is edited as text, and turning it into the item property's type is left to the
        // binding's default conversion.
        cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        fila.Children.Add(cantidad);

        // The placeholder only shows while the text is empty and never becomes the bound value.
        var unidad = new TextBox { PlaceholderText = "un" };
        Grid.SetColumn(unidad, 2);
        unidad.Bind(TextBox.TextProperty, new Binding("Unidad"));
        fila.Children.Add(unidad);

        return fila;
    });

    /// <summary>Panel de ítems que se acomodan en varias líneas.</summary>
    private static FuncTemplate<Panel?> CrearPanelEnvolvente() => new(() => new WrapPanel());

    /// <summary>Opción marcable.</summary>
    private static FuncDataTemplate<object?> CrearPlantillaOpcion() => new((_, _) =>
    {
        var opcion = new CheckBox
        {
            MinWidth = 180,
            Margin = new Thickness(0, 0, 10, 2),
        };
        // IsChecked binds two-way by default, so ticking the box writes back to Seleccionado.
        opcion.Bind(CheckBox.IsCheckedProperty, new Binding("Seleccionado"));
        opcion.Bind(ContentControl.ContentProperty, new Binding("Nombre"));
        return opcion;
    });
}
