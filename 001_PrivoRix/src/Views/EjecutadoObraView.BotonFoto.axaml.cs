/*
 * Builds in code a flat button holding a rounded 72×48 thumbnail of a line's photo, bound to the
 * item's TieneFoto and Miniatura.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class EjecutadoObraView : UserControl
{
    // Botón con la miniatura de la foto de una línea
    private static Control CrearBotonFoto()
    {
        var boton = new Button
        {
            Padding = new Thickness(0, 0, 0, 0),
            Margin  = new Thickness(6, 3, 6, 3),
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("lu-foto");
        // A Binding with no path binds Tag to the DataContext item itself, not to one of its
        // properties.
        boton.Bind(Control.TagProperty, new Binding());
        boton.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
        ToolTip.SetTip(boton, "Ver la foto");

        var marco = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            ClipToBounds = true,
            Width        = 72,
            Height       = 48,
        };
        boton.Content = marco;

        // UniformToFill covers the whole frame and crops the excess, which the frame's
        // ClipToBounds cuts away.
        var imagen = new Image { Stretch = Stretch.UniformToFill };
        imagen.Bind(Image.SourceProperty, new Binding("Miniatura"));
        marco.Child = imagen;

        return boton;
    }
}
