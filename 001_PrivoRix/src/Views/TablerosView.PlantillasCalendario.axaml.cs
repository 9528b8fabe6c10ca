/*
 * Builds, in code, three pairs of panel and item templates for the board view: a single-row grid
 * of calendar cells, a wrapping set of 320-wide cards and a wrapping grid of filter checkboxes.
 * The static fields hold the templates, and each item template calls its factory once for every
 * item it materialises. Every control the factories build takes its values through bindings on the
 * item it represents, either by property name or, with an empty Binding, to the item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    // Panel de una sola fila para las celdas del calendario.
    private static readonly FuncTemplate<Panel?> PanelUnaFila =
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    private static readonly FuncDataTemplate<object> PlantillaCelda =
        new FuncDataTemplate<object>((_, _) => CrearCelda());

    private static readonly FuncTemplate<Panel?> PanelTarjetas =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> PlantillaTarjeta =
        new FuncDataTemplate<object>((_, _) => CrearTarjeta());

    private static readonly FuncTemplate<Panel?> PanelFiltros =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemWidth = 166 });

    private static readonly FuncDataTemplate<object> PlantillaFiltro =
        new FuncDataTemplate<object>((_, _) => CrearFiltro());

    private static Control CrearCelda()
    {
        var separador = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        // The border brush follows the LineaSuave resource as a live observable instead of a
        // one-time lookup, so the separator picks up later changes to that resource.
        separador.Bind(Border.BorderBrushProperty, separador.GetResourceObservable("LineaSuave"));

        var barra = new Border
        {
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // These paths are resolved against the cell's item when the bindings run, so the names
        // must match its properties.
        barra.Bind(Visual.IsVisibleProperty, new Binding("MostrarBarra"));
        barra.Bind(Border.BackgroundProperty, new Binding("ColorBarra"));
        barra.Bind(Border.CornerRadiusProperty, new Binding("RadioBarra"));
        barra.Bind(Layoutable.MarginProperty, new Binding("MargenBarra"));

        return new Panel
        {
            Children = { separador, barra }
        };
    }

    private static Control CrearTarjeta()
    {
        var tarjeta = new Button
        {
            Width = 320,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 10, 10),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        tarjeta.Classes.Add("cal-tarjeta");
        // Tag holds the whole item, so code that gets hold of the button can read the item back
        // from it.
        tarjeta.Bind(Control.TagProperty, new Binding());

        var contenido = new ContentControl();
        // The item itself becomes the content, so its look comes from whatever data template
        // matches its type.
        contenido.Bind(ContentControl.ContentProperty, new Binding());
        tarjeta.Content = contenido;

        return tarjeta;
    }

    private static Control CrearFiltro()
    {
        var nombre = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 128
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var detalle = new TextBlock
        {
            FontSize = 10,
            Margin = new Thickness(0, -2, 0, 0)
        };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));

        var casilla = new CheckBox
        {
            Margin = new Thickness(0, 1, 0, 1),
            MinHeight = 0,
            Padding = new Thickness(6, 0, 0, 0),
            Content = new StackPanel
            {
                Spacing = 0,
                Children = { nombre, detalle }
            }
        };
        casilla.Bind(ToggleButton.IsCheckedProperty, new Binding("Seleccionado"));
        casilla.Bind(Visual.IsVisibleProperty, new Binding("Visible"));
        casilla.Bind(ToolTip.TipProperty, new Binding("Nombre"));

        return casilla;
    }
}
