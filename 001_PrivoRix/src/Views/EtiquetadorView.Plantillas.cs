/*
 * Builds, in code, the controls and panels that display data items in this view. Each control's
 * bindings have no source, so they read the Nombre, Pincel and SinColor values from whatever item
 * is set as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace PrivoRix.Views;

public partial class EtiquetadorView
{
    private Control CrearCampo()
    {
        var campo = new Border();
        campo.Classes.Add("campo");
        ToolTip.SetTip(campo, "Arrástralo hasta la etiqueta");

        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        campo.Child = texto;

        return campo;
    }

    /// <summary>
    /// The template's function runs on every use, so each host gets its own new WrapPanel instead
    /// of sharing one.
    /// </summary>
    private static FuncTemplate<Panel?> CrearPanelEnvuelto()
        => new(() => new WrapPanel());

    private Control CrearBotonColor()
    {
        var boton = new Button();
        boton.Classes.Add("color");
        boton.Bind(ToolTip.TipProperty, new Binding("Nombre"));

        var muestra = new Border();
        muestra.Classes.Add("muestra");
        muestra.Bind(Border.BackgroundProperty, new Binding("Pincel"));
        boton.Content = muestra;

        return boton;
    }

    private Control CrearBotonColorQuitable()
    {
        var boton = new Button();
        boton.Classes.Add("color");
        boton.Bind(ToolTip.TipProperty, new Binding("Nombre"));

        // A plain Panel stacks its children at the same spot, so the icon is drawn over the colour
        // swatch.
        var contenido = new Panel();

        var muestra = new Border();
        muestra.Classes.Add("muestra");
        muestra.Bind(Border.BackgroundProperty, new Binding("Pincel"));
        contenido.Children.Add(muestra);

        var quitar = new PathIcon();
        // The icon geometry is looked up from this view's resources when the button is built.
        quitar.SetValue(PathIcon.DataProperty, this.FindResource("IconQuitar"));
        quitar.Width = 8;
        quitar.Height = 8;
        // Only items whose SinColor is true show the icon.
        quitar.Bind(IsVisibleProperty, new Binding("SinColor"));
        contenido.Children.Add(quitar);

        boton.Content = contenido;
        return boton;
    }

    private static FuncTemplate<Panel?> CrearPanelApilado()
        => new(() => new StackPanel { Spacing = 2 });
}
