/*
 * Builds the dashboard widget's visual tree in code instead of XAML, with every value coming from
 * bindings against the inherited DataContext. The widget content stacks a grid of "Elementos"
 * above a list of "Filas". A separate PanelTablero is created with fixed spacing and its Temblor
 * property tied to edit mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    private static Control CrearContenidoWidget()
    {
        var panel = new StackPanel { Spacing = 8d };

        var elementos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => CrearRejillaElementos())
        };
        elementos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Elementos"));
        panel.Children.Add(elementos);

        var filas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FilaWidget>((_, _) => CrearFila())
        };
        filas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Filas"));
        panel.Children.Add(filas);

        return panel;
    }

    private static Panel CrearRejillaElementos()
    {
        var rejilla = new UniformGrid();
        rejilla.Bind(UniformGrid.ColumnsProperty, new Binding("Columnas"));
        return rejilla;
    }

    private static Control CrearFila()
    {
        var fila = new StackPanel
        {
            Spacing = 1d,
            Margin = new Thickness(0d, 0d, 0d, 6d)
        };

        var titulo = new TextBlock
        {
            FontSize = 12d,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        // Adds the "alerta" class while EsAlerta is true and removes it when false.
        titulo.BindClass("alerta", new Binding("EsAlerta"), null);
        fila.Children.Add(titulo);

        var detalle = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        fila.Children.Add(detalle);

        return fila;
    }

    private static Control CrearTablero()
    {
        var tablero = new PanelTablero();
        // Template priority outranks ordinary style setters, while a local value set later still
        // overrides the 12.
        tablero.SetValue<double>(PanelTablero.SeparacionProperty, 12d, BindingPriority.Template);
        tablero.Bind(PanelTablero.TemblorProperty, new Binding("ModoEdicion"));
        return tablero;
    }
}
