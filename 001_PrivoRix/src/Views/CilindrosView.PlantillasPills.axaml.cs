/*
 * Builds the cylinder view's item templates in code rather than markup: a detail row, a wrapping
 * panel for pills, a clickable movement pill and a coloured status pill. Each template creates
 * fresh controls for every item and binds them by property name to that item's data context, so
 * the bound objects must expose those names. Appearance mostly comes from style classes attached
 * here, some of them toggled by bound booleans.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class CilindrosView : UserControl
{
    // Fila de detalle: etiqueta · valor · observación coloreada
    static readonly FuncDataTemplate<object> PlantillaFilaDetalle = new((_, _) =>
    {
        // Label and value columns size to their content with 8-pixel gaps, while the star column
        // takes the remaining width, so only the note column wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,Auto,8,*"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var etiqueta = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        etiqueta.Classes.Add("hint");
        grid.Children.Add(etiqueta);

        var valor = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        grid.Children.Add(valor);

        var detalle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detalle, 4);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        // The item supplies both the note's text and its brush, so each row can colour its own
        // note.
        detalle.Bind(TextBlock.ForegroundProperty, new Binding("DetalleColor"));
        grid.Children.Add(detalle);

        return grid;
    });

    // Panel de los pills: se reparten en varias líneas
    static readonly FuncTemplate<Panel?> PanelPills = new(() => new WrapPanel());

    // Pill de movimiento: botón con anillo de selección
    static readonly FuncDataTemplate<object> PlantillaPillMovimiento = new((_, _) =>
    {
        var boton = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 4),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("cil-pill-mov");
        // An empty binding path binds Tag to the whole item, so a click handler can recover which
        // movement was pressed from the sender's Tag.
        boton.Bind(Control.TagProperty, new Binding());

        var anillo = new Border();
        anillo.Classes.Add("anillo-pill");
        // The "sel" class follows Seleccionado, so styles can draw the ring on selection without
        // rebuilding the control.
        anillo.BindClass("sel", new Binding("Seleccionado"), null);

        var pill = new Border
        {
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(13)
        };
        pill.Classes.Add("pill");
        pill.Bind(Border.BackgroundProperty, new Binding("Fondo"));

        var texto = new TextBlock { FontSize = 12 };
        texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));

        // The ring wraps the pill, so it sits outside the coloured background.
        pill.Child = texto;
        anillo.Child = pill;
        boton.Content = anillo;
        return boton;
    });

    // Pill de estado: el color depende del origen del cilindro
    static readonly FuncDataTemplate<object> PlantillaPillEstado = new((_, _) =>
    {
        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Classes.Add("est");
        // Each colour class follows its own boolean, and nothing here keeps them exclusive, so
        // several can be active at once; violet follows MostrarTitular rather than an origin flag.
        pill.BindClass("verde", new Binding("OrigenVerde"), null);
        pill.BindClass("azul", new Binding("OrigenAzul"), null);
        pill.BindClass("ambar", new Binding("OrigenAmbar"), null);
        pill.BindClass("violeta", new Binding("MostrarTitular"), null);
        pill.BindClass("rojo", new Binding("OrigenRojo"), null);

        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        pill.Child = texto;
        return pill;
    });
}
