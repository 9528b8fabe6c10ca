/*
 * Builds the view's status and detail-field controls in code, each factory returning a fresh
 * control tree. All displayed text, colors and visibility come from bindings, which resolve
 * against whatever DataContext the control inherits once it is placed, so nothing shows until an
 * item is attached. The three detail-field builders produce identical trees.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    /// <summary>Pastilla de estado coloreada por clase (ambar/azul/verde/rojo/gris) con su texto,
    /// y debajo una línea de detalle tenue que solo se ve si hay detalle.</summary>
    private static Control ConstruirPildoraEstado()
    {
        // Vertical stack with the pill on top and the optional detail line below it.
        var panel = new StackPanel
        {
            Margin = new Thickness(8, 3, 8, 3),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var pill = new Border();
        panel.Children.Add(pill);
        pill.Classes.Add("pill");
        // Each color class follows its own boolean under Estado, and nothing here makes them
        // exclusive, so at most one should be true for a single color.
        pill.BindClass("ambar", new Binding("Estado.Ambar"), null);
        pill.BindClass("azul", new Binding("Estado.Azul"), null);
        pill.BindClass("verde", new Binding("Estado.Verde"), null);
        pill.BindClass("rojo", new Binding("Estado.Rojo"), null);
        pill.BindClass("gris", new Binding("Estado.Gris"), null);
        // Left alignment keeps the pill sized to its text instead of stretching across the panel's
        // full width.
        pill.HorizontalAlignment = HorizontalAlignment.Left;

        var texto = new TextBlock();
        pill.Child = texto;
        texto.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));

        var detalle = new TextBlock();
        panel.Children.Add(detalle);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.FontSize = 10.5;
        detalle.Opacity = 0.6;
        // When TieneDetalle is false the detail line is hidden and takes no layout space, leaving
        // the pill alone.
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));

        return panel;
    }

    /// <summary>Bloque etiqueta + valor seleccionable (primera lista de detalle).</summary>
    private static Control ConstruirCampoDetalle1()
    {
        // The 8-pixel bottom margin separates consecutive fields when several are stacked.
        var panel = new StackPanel { Spacing = 1, Margin = new Thickness(0, 0, 0, 8) };

        var etiqueta = new TextBlock();
        panel.Children.Add(etiqueta);
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));

        var valor = new SelectableTextBlock();
        panel.Children.Add(valor);
        // TextBlock.TextProperty applies here because SelectableTextBlock derives from TextBlock,
        // which also lets the user select and copy the value.
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.TextWrapping = TextWrapping.Wrap;

        return panel;
    }

    /// <summary>Bloque etiqueta + valor seleccionable (segunda lista de detalle).</summary>
    private static Control ConstruirCampoDetalle2()
    {
        // Builds the same tree as ConstruirCampoDetalle1, so a change to one field layout must be
        // repeated here to keep the lists consistent.
        var panel = new StackPanel { Spacing = 1, Margin = new Thickness(0, 0, 0, 8) };

        var etiqueta = new TextBlock();
        panel.Children.Add(etiqueta);
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));

        var valor = new SelectableTextBlock();
        panel.Children.Add(valor);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.TextWrapping = TextWrapping.Wrap;

        return panel;
    }

    /// <summary>Bloque etiqueta + valor seleccionable (tercera lista de detalle).</summary>
    private static Control ConstruirCampoDetalle3()
    {
        // Builds the same tree as the other two field builders.
        var panel = new StackPanel { Spacing = 1, Margin = new Thickness(0, 0, 0, 8) };

        var etiqueta = new TextBlock();
        panel.Children.Add(etiqueta);
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));

        var valor = new SelectableTextBlock();
        panel.Children.Add(valor);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.TextWrapping = TextWrapping.Wrap;

        return panel;
    }
}
