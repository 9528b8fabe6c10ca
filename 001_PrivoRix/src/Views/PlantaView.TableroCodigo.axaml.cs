/*
 * Builds, in code rather than markup, the controls used as item templates in this view: a wrap
 * panel that lays out template buttons, one button per template item, and one card per plant row.
 * Each control takes its values through bindings against its data context, so a single factory
 * call serves whichever item the template is applied to. Clicks on template buttons are routed to
 * Plantilla_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    /// <summary>
    /// Static, so every items control using it shares one factory, while each build of the template
    /// still creates its own WrapPanel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> PanelPlantillas = new(() => new WrapPanel());

    private Button CrearBotonPlantilla()
    {
        var boton = new Button
        {
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(14, 8, 14, 8),
        };
        boton.Classes.Add("azul");
        // A Binding with no path binds to the data context itself, so Tag holds the item and the
        // click handler can tell which one was pressed.
        boton.Bind(TagProperty, new Binding());
        // Subscribes for both Direct and Bubble routing strategies rather than the default set.
        boton.AddHandler(Button.ClickEvent, Plantilla_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var texto = new TextBlock();
        // The same empty-path binding shows the item itself as the button caption.
        texto.Bind(TextBlock.TextProperty, new Binding());
        boton.Content = texto;

        return boton;
    }

    private Border CrearTarjetaFila()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(Separacion, 8, Separacion, 8),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, Separacion),
            BorderThickness = new Thickness(4, 0, 0, 0),
        };
        tarjeta.Classes.Add("card");
        // Minimum width and the left border colour come from the row, so cards can differ per row;
        // only the left edge is 4 thick.
        tarjeta.Bind(MinWidthProperty, new Binding("AnchoMinimo"));
        tarjeta.Bind(Border.BorderBrushProperty, new Binding("ColorBorde"));

        var titulo = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var textoEtiqueta = new TextBlock();
        textoEtiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        var etiqueta = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = textoEtiqueta,
        };
        etiqueta.Classes.Add("pill");

        var icono = new PathIcon
        {
            Data = this.FindResource("IconReloj") as Geometry,
            Width = 11,
            Height = 11,
        };
        // Binding to the resource observable instead of reading it once lets the icon colour
        // follow later changes to the Acento resource.
        icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("Acento"));

        var textoHorario = new TextBlock { FontSize = 11.5 };
        textoHorario.Bind(TextBlock.TextProperty, new Binding("Horario"));
        textoHorario.Classes.Add("label");

        var horario = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Hides the whole schedule group, icon included, when the row reports no schedule.
        horario.Bind(IsVisibleProperty, new Binding("TieneHorario"));
        horario.Children.Add(icono);
        horario.Children.Add(textoHorario);

        var cabecera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Separacion,
        };
        cabecera.Children.Add(titulo);
        cabecera.Children.Add(etiqueta);
        cabecera.Children.Add(horario);

        var columnas = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<ColumnaPlantaRow>((columna, _) => CrearColumna(columna)),
        };
        columnas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columnas"));

        var contenido = new StackPanel { Spacing = 6 };
        contenido.Children.Add(cabecera);
        contenido.Children.Add(columnas);

        tarjeta.Child = contenido;
        return tarjeta;
    }
}
