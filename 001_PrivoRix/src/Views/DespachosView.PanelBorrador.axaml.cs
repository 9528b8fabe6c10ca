/*
 * Builds, in code rather than markup, two row pieces for the drafts view: a text panel whose lines
 * bind to property paths the caller passes in, and a small remove button. Both resolve their
 * bindings against the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views {

public partial class DespachosView : UserControl {
    private static StackPanel CrearPanelDespacho(string rutaTexto, string rutaOpacidad, string rutaAviso, string rutaAvisoVisible) {
        var panel = new StackPanel {
            Margin = new Thickness(8d, 3d, 8d, 3d),
            VerticalAlignment = VerticalAlignment.Center
        };

        var texto = new TextBlock();
        panel.Children.Add(texto);
        // The main line's text and opacity both come from the bound item, and it trims with an
        // ellipsis rather than wrapping.
        texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
        texto.Bind(Visual.OpacityProperty, new Binding(rutaOpacidad));
        texto.FontSize = 12d;
        texto.TextTrimming = TextTrimming.CharacterEllipsis;

        var aviso = new TextBlock();
        panel.Children.Add(aviso);
        aviso.Bind(TextBlock.TextProperty, new Binding(rutaAviso));
        aviso.FontSize = 10.5d;
        // The colour follows the "TextoAdvertencia" resource and updates if that resource changes.
        aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoAdvertencia"));
        // The warning shows only while the given path is true, and it wraps.
        aviso.Bind(Visual.IsVisibleProperty, new Binding(rutaAvisoVisible));
        aviso.TextWrapping = TextWrapping.Wrap;

        return panel;
    }

    private static Button CrearBotonQuitarBorrador() {
        var boton = new Button();
        boton.Classes.Add("rojo");
        boton.Classes.Add("fila");
        boton.Classes.Add("accion-quitar-borrador");
        // A path-less binding puts the whole data-context item into Tag, so the button carries its
        // row's item.
        boton.Bind(Control.TagProperty, new Binding());
        boton.HorizontalAlignment = HorizontalAlignment.Center;
        boton.MinWidth = 30d;
        ToolTip.SetTip(boton, "Quitar del borrador");

        var icono = new TextBlock {
            Text = "✕",
            FontSize = 11d,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        boton.Content = icono;

        return boton;
    }
}
}
