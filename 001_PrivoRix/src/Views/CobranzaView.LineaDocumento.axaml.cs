/*
 * Builds in code the item templates for document lines and shortcut buttons, with no XAML
 * involved. Each document line is a bordered four-column grid whose text cells bind to the item's
 * Descripcion, Cantidad, Precio and Importe. Shortcuts are laid out in a wrapping panel, one
 * button each. Colors are taken from the DocumentoLinea and DocumentoTexto resources, so they
 * track the resources in scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CobranzaView : UserControl
{
    /// <summary>
    /// The item argument is ignored because cells bind through DataContext, and true allows
    /// Avalonia to recycle built controls across items.
    /// </summary>
    internal static FuncDataTemplate<object> LineaDocumentoTemplate { get; } =
        new FuncDataTemplate<object>((item, scope) => CrearLineaDocumento(), true);

    internal static FuncTemplate<Panel?> AtajosPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    internal static FuncDataTemplate<object> AtajoTemplate { get; } =
        new FuncDataTemplate<object>((item, scope) => CrearBotonAtajo(), true);

    private static Control CrearLineaDocumento()
    {
        var border = new Border
        {
            Padding = new Thickness(8, 5, 8, 5),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // A resource observable, unlike a one-time lookup, updates the brush whenever the resource
        // changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DocumentoLinea"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,70,100,110")
        };

        var descripcion = CrearCelda("Descripcion", 0);
        descripcion.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(descripcion);

        var cantidad = CrearCelda("Cantidad", 1);
        cantidad.TextAlignment = TextAlignment.Right;
        grid.Children.Add(cantidad);

        var precio = CrearCelda("Precio", 2);
        precio.TextAlignment = TextAlignment.Right;
        grid.Children.Add(precio);

        var importe = CrearCelda("Importe", 3);
        importe.TextAlignment = TextAlignment.Right;
        importe.FontWeight = FontWeight.Bold;
        grid.Children.Add(importe);

        border.Child = grid;
        return border;
    }

    private static TextBlock CrearCelda(string ruta, int columna)
    {
        var texto = new TextBlock { FontSize = 12 };
        Grid.SetColumn(texto, columna);
        texto.Bind(TextBlock.TextProperty, new Binding(ruta));
        texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable("DocumentoTexto"));
        return texto;
    }

    private static Control CrearBotonAtajo()
    {
        var boton = new Button
        {
            Margin = new Thickness(0, 0, 6, 4),
            Padding = new Thickness(9, 3, 9, 3)
        };
        boton.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
        // The Path initializer sets the path that is used, so the binding reads
        // AplicarAtajoCommand from the nearest ancestor ItemsControl's DataContext, and every
        // button shares that one command.
        boton.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(CobranzaViewModel) + "Command")
        {
            Path = "DataContext.AplicarAtajoCommand",
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the shortcut item itself as the command parameter.
        boton.Bind(Button.CommandParameterProperty, new Binding());

        var texto = new TextBlock { FontSize = 11.5 };
        texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        boton.Content = texto;

        return boton;
    }
}
