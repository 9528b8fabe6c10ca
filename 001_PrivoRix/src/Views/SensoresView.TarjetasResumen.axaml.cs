/*
 * Builds in code the layout pieces for the sensor view's summary strip: a one-row panel for
 * summary cards, a data template that turns each item into a card, and a three-column panel for
 * sensors. Each card is a flat button holding a bordered card, with an icon tile on the left and
 * value and label texts on the right, all bound by property name to the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class SensoresView : UserControl
{
    public SensoresView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// UniformGrid with one row gives every summary card an equal share of the width, whatever the
    /// item count.
    /// </summary>
    private static readonly FuncTemplate<Panel?> PanelResumen =
        new(() => new UniformGrid { Rows = 1 });

    /// <summary>
    /// Item and scope are ignored; the card reads its values only through bindings against its
    /// DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaResumen =
        new((item, scope) => CrearTarjetaResumen());

    /// <summary>
    /// Three columns fill row by row, so seven sensors give three rows with one in the last.
    /// </summary>
    private static readonly FuncTemplate<Panel?> PanelSensores =
        new(() => new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Top });

    private static Control CrearTarjetaResumen()
    {
        var boton = new Button();
        boton.Classes.Add("plano");
        boton.Classes.Add("se-kpi");
        // A path-less binding puts the whole data item in Tag, so code handling the button can
        // tell which item it shows.
        boton.Bind(Control.TagProperty, new Binding());
        boton.Padding = new Thickness(0, 0, 0, 0);
        boton.Margin = new Thickness(0, 0, 10, 0);
        boton.HorizontalAlignment = HorizontalAlignment.Stretch;
        boton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ToolTip.SetTip(boton, "Clic: ver solo estos (otro clic: todos)");

        var tarjeta = new Border();
        tarjeta.Classes.Add("card");
        tarjeta.Padding = new Thickness(12, 10, 12, 10);
        tarjeta.CornerRadius = new CornerRadius(14);
        tarjeta.Bind(Border.BorderBrushProperty, new Binding("ColorBorde"));
        tarjeta.BorderThickness = new Thickness(2);
        boton.Content = tarjeta;

        // The Auto column fits the 38-wide icon tile; the star column gives the texts the rest.
        var contenido = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        tarjeta.Child = contenido;

        var fondoIcono = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(11)
        };
        fondoIcono.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));
        contenido.Children.Add(fondoIcono);

        var icono = new PathIcon();
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Width = 18;
        icono.Height = 18;
        // Icon and value both bind to Color, so they share one tint.
        icono.Bind(TemplatedControl.ForegroundProperty, new Binding("Color"));
        fondoIcono.Child = icono;

        var textos = new StackPanel
        {
            Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textos, 1);
        contenido.Children.Add(textos);

        var valor = new TextBlock();
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.FontSize = 22;
        valor.FontWeight = FontWeight.Bold;
        valor.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        textos.Children.Add(valor);

        var etiqueta = new TextBlock();
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        etiqueta.Classes.Add("label");
        etiqueta.FontSize = 11.5;
        // Wrapping lets a long label add height instead of being clipped in a narrow cell.
        etiqueta.TextWrapping = TextWrapping.Wrap;
        textos.Children.Add(etiqueta);

        return boton;
    }
}
