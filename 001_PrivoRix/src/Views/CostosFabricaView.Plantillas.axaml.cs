/*
 * Defines reusable templates that build controls in code for this view, so no markup is needed for
 * them. The templates are static, so every instance of the view shares them, but each call to a
 * template builds a new set of controls. Each template binds by name to properties of the item it
 * displays, so those items must expose `Texto`, `Color`, `Titulo`, `Fecha`, `Detalle` and the
 * other bound names. The last member supplies a panel that wraps items onto several rows.
 */
using Avalonia.Interactivity; using Avalonia.Controls; using Avalonia.Input; using System; using System.Globalization; using System.Linq; using System.Threading.Tasks;
using Avalonia.Controls; using Avalonia.Input; using Avalonia.Interactivity;
using Avalonia.Threading; using PrivoRix.ViewModels;
using Avalonia; using Avalonia.Controls.Templates; using Avalonia.Data; using Avalonia.Layout; using Avalonia.Media;

namespace PrivoRix.Views;
public partial class CostosFabricaView : UserControl
{
    // Celda de importe alineada a la derecha, con color según el valor
    private static readonly FuncDataTemplate<object> PlantillaImporte = new((_, _) =>
    {
        // The text and its color both come from the row's item, so the view does no formatting or
        // coloring here.
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        texto.FontWeight = FontWeight.SemiBold;
        texto.HorizontalAlignment = HorizontalAlignment.Right;
        texto.VerticalAlignment = VerticalAlignment.Center;
        texto.Margin = new Thickness(8, 0, 8, 0);
        return texto;
    });

    // Botón para abrir el detalle de la orden
    private static readonly FuncDataTemplate<object> PlantillaBotonVer = new((_, _) =>
    {
        var boton = new Button();
        boton.Classes.Add("icono");
        boton.Classes.Add("plano");
        boton.Classes.Add("cs-ver");
        // An empty binding puts the row's whole item into `Tag`, so code handling the button can
        // read which order it belongs to.
        boton.Bind(Control.TagProperty, new Binding());
        boton.Padding = new Thickness(7, 3, 7, 3);
        boton.Margin = new Thickness(4, 2, 4, 2);
        ToolTip.SetTip(boton, "Ver el detalle: horas por etapa y otros costos");
        var icono = new PathIcon();
        boton.Content = icono;
        // If there is no current application or the `IconBuscar` resource is missing, `Data` ends
        // up null and the button shows no icon.
        icono.Data = Application.Current?.FindResource("IconBuscar") as Geometry;
        icono.Width = 12;
        icono.Height = 12;
        return boton;
    });

    // Elemento de la línea de tiempo: icono, línea vertical y textos
    private static readonly FuncDataTemplate<object> PlantillaEvento = new((_, _) =>
    {
        // The `Auto` column takes the marker's width, and the text column fills the rest of the
        // space.
        var raiz = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // Row 0 holds the circle and row 1 (`*`) holds the line, so the line stretches down the
        // rest of the item's height to reach the next event.
        var marcador = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        marcador.Margin = new Thickness(0, 0, 10, 0);
        raiz.Children.Add(marcador);

        var circulo = new Border();
        marcador.Children.Add(circulo);
        circulo.Width = 28;
        circulo.Height = 28;
        circulo.CornerRadius = new CornerRadius(14);
        circulo.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));
        var icono = new PathIcon();
        circulo.Child = icono;
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Width = 14;
        icono.Height = 14;
        icono.Bind(PathIcon.ForegroundProperty, new Binding("ColorIcono"));

        var linea = new Border();
        marcador.Children.Add(linea);
        Grid.SetRow(linea, 1);
        linea.Width = 2;
        // `GetResourceObservable` keeps the line color in step with the `BotonBorde` resource if
        // that resource changes, where a single lookup would not.
        linea.Bind(Border.BackgroundProperty, linea.GetResourceObservable("BotonBorde"));
        linea.HorizontalAlignment = HorizontalAlignment.Center;
        // `MostrarLinea` lets an item hide its connecting line, so no line trails below that
        // event.
        linea.Bind(Visual.IsVisibleProperty, new Binding("MostrarLinea"));

        var textos = new StackPanel();
        raiz.Children.Add(textos);
        Grid.SetColumn(textos, 1);
        textos.Spacing = 1;
        textos.Margin = new Thickness(0, 3, 0, 10);

        // The title takes the free width and wraps inside it, while the date keeps the width it
        // needs at the right.
        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        textos.Children.Add(cabecera);

        var titulo = new TextBlock();
        cabecera.Children.Add(titulo);
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.FontWeight = FontWeight.SemiBold;
        titulo.TextWrapping = TextWrapping.Wrap;
        titulo.FontSize = 12.5;

        var fecha = new TextBlock();
        cabecera.Children.Add(fecha);
        Grid.SetColumn(fecha, 1);
        fecha.Bind(TextBlock.TextProperty, new Binding("Fecha"));
        fecha.Classes.Add("label");
        fecha.FontSize = 11;
        fecha.Margin = new Thickness(8, 0, 0, 0);

        var detalle = new TextBlock();
        textos.Children.Add(detalle);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        // When `TieneDetalle` is false the detail text is hidden and adds no height.
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
        detalle.Classes.Add("label");
        detalle.FontSize = 11.5;
        detalle.TextWrapping = TextWrapping.Wrap;

        return raiz;
    });

    // Panel de elementos que se reparte en varias filas
    private static readonly FuncTemplate<Panel?> PanelEnvolvente = new(() => new WrapPanel());
}
