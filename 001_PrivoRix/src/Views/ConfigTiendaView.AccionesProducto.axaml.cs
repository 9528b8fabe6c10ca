/*
 * Builds, in code, the pieces of a product row in the store settings view: an image and a
 * thumbnail bound to the row's data, and centered horizontal panels of action buttons. Each button
 * gets a style class naming its action, a tooltip and a Tag bound to the row's data context, so
 * the clicked item travels with the button. Icon buttons take their geometry from resources by
 * key, so they should be created after the markup is loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Tienda;
using PrivoRix.ViewModels;
using PrivoRix.Windows;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    public ConfigTiendaView()
    {
        // Loads the markup paired with this class; the resources that CrearBotonIcono looks up are
        // found through this control.
        AvaloniaXamlLoader.Load(this);
    }

    private Control CrearImagenProducto()
    {
        var imagen = new Image
        {
            Height = 64,
            Margin = new Thickness(4),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The binding has a path but no source, so it reads Imagen from whatever data context the
        // image inherits from its row.
        imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
        return imagen;
    }

    private Control CrearMiniatura()
    {
        var imagen = new Image
        {
            Height = 44,
            Margin = new Thickness(4),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        imagen.Bind(Image.SourceProperty, new Binding("Miniatura"));
        return imagen;
    }

    private Control CrearAccionesOrden()
    {
        var panel = CrearPanelAcciones();
        panel.Children.Add(CrearBotonTexto("accion-subir", "Subir", "▲", 11));
        panel.Children.Add(CrearBotonTexto("accion-bajar", "Bajar", "▼", 11));
        panel.Children.Add(CrearBotonIcono("accion-editar", "Editar", "IconEditar"));

        var quitar = CrearBotonIcono("accion-eliminar", "Quitar", "IconBasurero");
        // The pattern check skips recoloring if the content is not a PathIcon; the resource
        // observable keeps the danger color in step with theme changes.
        if (quitar.Content is PathIcon icono)
            icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));
        panel.Children.Add(quitar);
        return panel;
    }

    private Control CrearAccionesVisibilidad()
    {
        var panel = CrearPanelAcciones();
        panel.Children.Add(CrearBotonTexto("accion-destacar", "Destacar / quitar destacado", "★", 12));
        panel.Children.Add(CrearBotonTexto("accion-ocultar", "Mostrar u ocultar en la tienda", "👁", 12));
        panel.Children.Add(CrearBotonIcono("accion-editar-pw", "Ficha web", "IconEditar"));
        return panel;
    }

    private Control CrearBotonEditarContenido()
    {
        var boton = CrearBotonIcono("accion-editar-cw", "Editar", "IconEditar");
        boton.Margin = new Thickness(6, 2, 6, 2);
        boton.HorizontalAlignment = HorizontalAlignment.Center;
        return boton;
    }

    private static StackPanel CrearPanelAcciones()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    private static Button CrearBotonTexto(string clase, string ayuda, string texto, double tamano)
    {
        var boton = new Button { Padding = new Thickness(7, 5, 7, 5) };
        boton.Classes.Add(clase);
        // An empty Binding targets the DataContext itself, so Tag holds the whole row item rather
        // than one of its properties.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, ayuda);
        boton.Content = new TextBlock { Text = texto, FontSize = tamano };
        return boton;
    }

    private Button CrearBotonIcono(string clase, string ayuda, string recurso)
    {
        var boton = new Button { Padding = new Thickness(7, 5, 7, 5) };
        // Icon buttons carry the shared "icono" class as well as their action class, so styles can
        // target every icon button at once.
        boton.Classes.Add("icono");
        boton.Classes.Add(clase);
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, ayuda);
        boton.Content = new PathIcon
        {
            Data = this.FindResource(recurso) as Geometry,
            Width = 14,
            Height = 14
        };
        return boton;
    }
}
