/*
 * Builds in code the visual tree for one seller row of a ranking report. The row is a header
 * button (chevron, coloured dot, name, subtitle, count and total) with a bordered panel of that
 * seller's clients below it. Every value comes from bindings against the data context, so one tree
 * serves whichever seller item it is given. The Abierto value drives both the button's "abierto"
 * class and whether the client panel is shown; client rows come from ConstruirNodoCliente.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Ranking por Vendedor (paso 26) — al expandir un vendedor se muestran sus clientes.
/// </summary>
public partial class ReporteRankingVendedorView : UserControl
{
    public ReporteRankingVendedorView() => AvaloniaXamlLoader.Load(this);

    // Nodo de un vendedor: botón que abre/cierra y, debajo, la lista de sus clientes.
    private Control ConstruirNodoVendedor()
    {
        var nodo = new StackPanel();

        var boton = new Button();
        boton.Classes.Add("nodo");
        // Adds or removes the "abierto" style class on the button as the bound Abierto value
        // changes.
        boton.BindClass("abierto", new Binding("Abierto"), null!);
        boton.Bind(Button.CommandProperty, new Binding("AlternarCommand"));
        nodo.Children.Add(boton);

        // Columns are 22 for the chevron, 16 for the dot, a star column for the texts, Auto for
        // the count, and a fixed 140 for the total.
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("22,16,*,Auto,140") };
        boton.Content = fila;

        var chevron = new PathIcon { VerticalAlignment = VerticalAlignment.Center };
        chevron.Classes.Add("chevron");
        // If the resource is missing, or is not a Geometry, the chevron gets no shape data.
        if (this.TryFindResource("IconChevronDer", out var iconoChevron))
            chevron.Data = iconoChevron as Geometry;
        fila.Children.Add(chevron);

        var punto = new Ellipse
        {
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(punto, 1);
        punto.Bind(Shape.FillProperty, new Binding("Color"));
        fila.Children.Add(punto);

        var textos = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(textos, 2);
        fila.Children.Add(textos);

        var nombre = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        textos.Children.Add(nombre);

        var subtitulo = new TextBlock { FontSize = 11 };
        subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
        // A resource observable, not a one-time lookup, so the brush updates if the TextoTenue
        // resource changes.
        subtitulo.Bind(TextBlock.ForegroundProperty, subtitulo.GetResourceObservable("TextoTenue"));
        textos.Children.Add(subtitulo);

        var cantidad = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 0, 14, 0)
        };
        Grid.SetColumn(cantidad, 3);
        cantidad.Classes.Add("der");
        cantidad.Bind(TextBlock.TextProperty, new Binding("CantidadTexto"));
        cantidad.Bind(TextBlock.ForegroundProperty, cantidad.GetResourceObservable("TextoTenue"));
        fila.Children.Add(cantidad);

        var total = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14
        };
        Grid.SetColumn(total, 4);
        total.Classes.Add("der");
        total.Bind(TextBlock.TextProperty, new Binding("TotalTexto"));
        fila.Children.Add(total);

        // The left margin of 22 matches the chevron column width, so the 1-wide left border lines
        // up under the dot column.
        var hijos = new Border
        {
            Margin = new Thickness(22, 2, 0, 6),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(8, 0, 0, 0)
        };
        hijos.Classes.Add("hijos");
        hijos.Bind(Visual.IsVisibleProperty, new Binding("Abierto"));
        hijos.Bind(Border.BorderBrushProperty, hijos.GetResourceObservable("LineaSuave"));
        nodo.Children.Add(hijos);

        var clientes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NodoClienteVendedor>((_, _) => ConstruirNodoCliente(), true)
        };
        clientes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Clientes"));
        hijos.Child = clientes;

        return nodo;
    }
}
