/*
 * Builds table cells in code for a cylinders view. Each count cell stacks a colored pill, which
 * shows a count property while a boolean flag is true, over a dimmed "0" shown otherwise. A row
 * button is bound to the row item. All bindings resolve by property path against each row's data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CilindrosView : UserControl
{
    // Celda de conteo: pastilla de color con el numero, o un "0" atenuado si no hay.
    private static Control CeldaConteo(string color, string visiblePath, string textoPath)
    {
        var panel = new Panel();

        var pastilla = new Border();
        pastilla.Classes.Add("pill");
        pastilla.Classes.Add("num");
        pastilla.Classes.Add(color);
        pastilla.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(textoPath));
        pastilla.Child = texto;
        panel.Children.Add(pastilla);

        var cero = new TextBlock { Text = "0" };
        cero.Classes.Add("cero");
        // Binds the same flag as the pill, negated, so the pill and the zero swap visibility on
        // that single flag.
        cero.Bind(Visual.IsVisibleProperty, new Binding(visiblePath) { Converter = BoolConverters.Not });
        panel.Children.Add(cero);

        return panel;
    }

    private static Control CeldaConteoGris() => CeldaConteo("gris", "TieneTotal", "Total");

    private static Control CeldaConteoAzul() => CeldaConteo("azul", "TieneLlenos", "Llenos");

    private static Control CeldaConteoRojo() => CeldaConteo("rojo", "TieneVencidos", "Vencidos");

    private static Control CeldaConteoAmbar() => CeldaConteo("ambar", "TienePendientes", "Pendientes");

    private static Control CeldaVerCliente()
    {
        var boton = new Button();
        boton.Classes.Add("icono");
        boton.Classes.Add("fila");
        boton.Classes.Add("icono-vivo");
        boton.Classes.Add("azul");
        boton.Classes.Add("cil-ver-cliente");
        // An empty binding path binds Tag to the whole data context, so the button carries its row
        // item.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, "Ver sus cilindros");

        var icono = new PathIcon();
        // The icon data follows a resource lookup, so it resolves once the button is in a tree
        // that defines that key.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconListaVinetas"));
        boton.Content = icono;

        return boton;
    }
}
