/*
 * Builds, in code, the clickable product tile for the sales screen. The tile shows the product
 * image or a placeholder icon, the name, either the normal price or the offer with the
 * struck-through original, and a stock badge. Most bindings resolve against the tile's own data
 * context, the product. The command and the image height come from the DataContext of the
 * enclosing ItemsControl instead. Visibility bindings with opposite conditions let paired elements
 * share one spot, so only one of each pair shows at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

/// <summary>
/// Pantalla principal de ventas estilo POS.
/// </summary>
public partial class VentasView : UserControl
{
    public VentasView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Makes a new relative source on each call that finds the nearest ItemsControl ancestor.
    /// Bindings use it to reach the list's view model rather than the item the tile is showing.
    /// </summary>
    private static RelativeSource AncestroItems() =>
        new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) };

    /// <summary>
    /// Tile de producto: imagen, nombre, precio (u oferta) y stock en sucursal.
    /// </summary>
    private Button CrearTileProducto()
    {
        var tile = new Button { Margin = new Thickness(6) };
        tile.Classes.Add("vv-tile");
        tile.Bind(ToolTip.TipProperty, new Binding("Nombre"));
        // The command is looked up on the ancestor ItemsControl's DataContext, so every tile
        // shares one AgregarProductoCommand.
        tile.Bind(Button.CommandProperty, new Binding("DataContext.AgregarProductoCommand") { RelativeSource = AncestroItems() });
        // An empty Binding yields the tile's own DataContext, so the clicked product itself is
        // passed as the command parameter.
        tile.Bind(Button.CommandParameterProperty, new Binding());

        var contenido = new StackPanel { Spacing = 6 };
        tile.Content = contenido;

        // Imagen del producto o icono de reemplazo
        var marcoImagen = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true
        };
        // A dynamic resource keeps the background in step with theme or resource changes after the
        // tile is built.
        marcoImagen.Bind(Border.BackgroundProperty, new DynamicResourceExtension("VvImgFondo"));
        // The height is read from the ancestor view model, so all tiles share one image height and
        // change together when that value changes.
        marcoImagen.Bind(Layoutable.HeightProperty, new Binding("DataContext.AltoImagenTile") { RelativeSource = AncestroItems() });
        contenido.Children.Add(marcoImagen);

        var panelImagen = new Panel();
        marcoImagen.Child = panelImagen;

        var imagen = new Image { Stretch = Stretch.UniformToFill };
        imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
        imagen.Bind(Visual.IsVisibleProperty, new Binding("TieneImagen"));
        panelImagen.Children.Add(imagen);

        // FindResource runs once, when the tile is built. If the resource is missing or is not a
        // Geometry, the cast yields null and the icon has no data.
        var iconoSinImagen = new PathIcon
        {
            Data = this.FindResource("IconImagen") as Geometry,
            Width = 32,
            Height = 32,
            Opacity = 0.35,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The "!" prefix negates the value, so exactly one of the image and the placeholder icon
        // is visible.
        iconoSinImagen.Bind(Visual.IsVisibleProperty, new Binding("!TieneImagen"));
        panelImagen.Children.Add(iconoSinImagen);

        // Nombre
        var nombre = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 17,
            Height = 34
        };
        // The fixed Height of 34 is two lines of 17. Every tile keeps the same height whether the
        // name takes one line or two, and MaxLines with ellipsis cuts anything longer.
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        contenido.Children.Add(nombre);

        // Precio y stock
        var filaPrecio = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            MinHeight = 20
        };
        // Column 0 fills the remaining width and column 1 is only as wide as the stock badge, so
        // the price never pushes the badge out.
        contenido.Children.Add(filaPrecio);

        var precio = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(precio, 0);
        precio.Bind(TextBlock.TextProperty, new Binding("PrecioTexto"));
        precio.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("VvPrecio"));
        // The plain price and the offer panel both sit in column 0. Their opposite TieneOferta
        // bindings make sure they never overlap.
        precio.Bind(Visual.IsVisibleProperty, new Binding("!TieneOferta"));
        filaPrecio.Children.Add(precio);

        var panelOferta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(panelOferta, 0);
        panelOferta.Bind(Visual.IsVisibleProperty, new Binding("TieneOferta"));
        filaPrecio.Children.Add(panelOferta);

        var precioOferta = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        precioOferta.Bind(TextBlock.TextProperty, new Binding("PrecioOfertaTexto"));
        precioOferta.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("VvOferta"));
        panelOferta.Children.Add(precioOferta);

        // A Panel stacks its children on top of each other, which lets the line drawn below lie
        // across the original price text.
        var panelTachado = new Panel { VerticalAlignment = VerticalAlignment.Center };
        panelOferta.Children.Add(panelTachado);

        var precioOriginal = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.6
        };
        precioOriginal.Bind(TextBlock.TextProperty, new Binding("PrecioOriginalTexto"));
        panelTachado.Children.Add(precioOriginal);

        var tachado = new Border
        {
            Height = 1.5,
            Margin = new Thickness(-2, 0, -2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            RenderTransform = new RotateTransform { Angle = -14 }
        };
        // This border is the strike-through line. Its -2 side margins make it stick out 2 px past
        // each end of the text, and it is rotated by -14 degrees.
        tachado.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseHighBrush"));
        panelTachado.Children.Add(tachado);

        var stock = new Border
        {
            CornerRadius = new CornerRadius(10),
            Height = 20,
            MinWidth = 24,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge sits in the Auto column. When MostrarStock is false, it is hidden and the
        // column collapses to zero width.
        Grid.SetColumn(stock, 1);
        stock.Bind(Visual.IsVisibleProperty, new Binding("MostrarStock"));
        // The classes "ok" and "cero" are bound to opposite values of TieneStock, so exactly one
        // of them is set at a time.
        stock.BindClass("ok", new Binding("TieneStock"), null);
        stock.BindClass("cero", new Binding("!TieneStock"), null);
        ToolTip.SetTip(stock, "Stock en sucursal");

        // These styles live in the badge's own Styles and match by class. The background and text
        // color switch as soon as TieneStock changes, and nothing outside this badge is affected.
        var estiloFondoOk = new Style(x => x.OfType<Border>().Class("ok"));
        estiloFondoOk.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("VvStockFondoOk")));
        stock.Styles.Add(estiloFondoOk);

        var estiloFondoCero = new Style(x => x.OfType<Border>().Class("cero"));
        estiloFondoCero.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("VvStockFondoCero")));
        stock.Styles.Add(estiloFondoCero);

        // The Descendant selector targets the TextBlock inside the badge, so the text color
        // follows the same class as the background.
        var estiloTextoOk = new Style(x => x.OfType<Border>().Class("ok").Descendant().OfType<TextBlock>());
        estiloTextoOk.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("VvStockTextoOk")));
        stock.Styles.Add(estiloTextoOk);

        var estiloTextoCero = new Style(x => x.OfType<Border>().Class("cero").Descendant().OfType<TextBlock>());
        estiloTextoCero.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("VvStockTextoCero")));
        stock.Styles.Add(estiloTextoCero);

        var textoStock = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        textoStock.Bind(TextBlock.TextProperty, new Binding("StockTexto"));
        stock.Child = textoStock;
        filaPrecio.Children.Add(stock);

        // The returned tile has no data context of its own. Its bindings resolve once it is placed
        // as an item inside an ItemsControl.
        return tile;
    }
}
