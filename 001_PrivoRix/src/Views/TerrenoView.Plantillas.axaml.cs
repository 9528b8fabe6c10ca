/*
 * Builds in code the Avalonia controls behind three shared row templates: two rounded labels and a
 * pair of row action buttons. Each template ignores its arguments and creates fresh controls,
 * whose colors, text and visibility come from bindings that resolve by property name against the
 * row's data context.
 */
namespace PrivoRix.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class TerrenoView : UserControl
{
    // Etiqueta redondeada con el número del lote
    public static readonly FuncDataTemplate<object> PlantillaLote =
        new((_, _) => CrearEtiqueta("ColorFondo", "Numero", "ColorTexto"));

    // Botones de fila: foto y quitar
    public static readonly FuncDataTemplate<object> PlantillaAccionesLote =
        new((_, _) => CrearAccionesLote());

    // Etiqueta redondeada con el resumen de la ubicación del cliente
    public static readonly FuncDataTemplate<object> PlantillaUbicacionCliente =
        new((_, _) => CrearEtiqueta("ColorFondo", "Resumen", "ColorTexto"));

    private static Control CrearEtiqueta(string rutaFondo, string rutaTexto, string rutaColorTexto)
    {
        var borde = new Border
        {
            CornerRadius = new CornerRadius(9, 9, 9, 9),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The background is bound by path rather than set, so each row supplies its own color.
        borde.Bind(Border.BackgroundProperty, new Binding(rutaFondo));

        var texto = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        borde.Child = texto;
        // Text and foreground both bind by path, so the row's object supplies both the label and
        // its text color.
        texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
        texto.Bind(TextBlock.ForegroundProperty, new Binding(rutaColorTexto));

        return borde;
    }

    private static Control CrearAccionesLote()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CrearBotonFila("Foto", "IconImagen", "TieneImagen", "ma-foto"));
        // The remove button gets the extra class "rojo" and shows only when the row's
        // EsPersonalizado is true.
        panel.Children.Add(CrearBotonFila("Quitar", "IconBasurero", "EsPersonalizado", "rojo", "ma-quitar"));
        return panel;
    }

    private static Button CrearBotonFila(string tip, string claveIcono, string rutaVisible, params string[] clases)
    {
        var boton = new Button();
        boton.Classes.Add("fila");
        foreach (var clase in clases)
            boton.Classes.Add(clase);
        // An empty binding puts the whole row object into Tag, so a click handler can read which
        // item the button belongs to.
        boton.Bind(Control.TagProperty, new Binding());
        // The button is hidden unless the property named by rutaVisible is true, such as
        // TieneImagen for the photo button.
        boton.Bind(Visual.IsVisibleProperty, new Binding(rutaVisible));
        ToolTip.SetTip(boton, tip);

        var icono = new PathIcon();
        boton.Content = icono;
        // The icon geometry comes from a resource looked up by key through the icon's place in the
        // tree, and it updates if that resource changes.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(claveIcono));
        icono.Width = 14;
        icono.Height = 14;

        return boton;
    }
}
