using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista Personal (Terreno): ABM propio de empleados, con insignias de
/// estado y botones de edición por fila.
/// </summary>
public partial class PersonalTerrenoView : UserControl
{
    public PersonalTerrenoView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Seleccionar una fila carga el formulario para editarla.
    private void Personal_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Selection also changes when it is cleared; the null check keeps Editar from being called
        // with no item.
        if (sender is DataGrid g && g.SelectedItem != null && g.DataContext is PersonalTerrenoViewModel vm)
            vm.Editar(g.SelectedItem);
    }

    // Insignia de estado de la fila: fondo, texto y color vienen del ítem.
    private static Control CrearInsigniaEstado() =>
        CrearInsignia("EstadoFondo", "EstadoTexto", "EstadoColor");

    // Insignia de caja de la fila.
    private static Control CrearInsigniaCaja() =>
        CrearInsignia("CajaFondo", "CajaTexto", "CajaColor");

    private static Control CrearInsignia(string fondo, string texto, string color)
    {
        var borde = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2),
            Margin = new Thickness(6, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The three arguments are property names looked up on the row item.
        borde[!Border.BackgroundProperty] = new Binding(fondo);

        var etiqueta = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        etiqueta[!TextBlock.TextProperty] = new Binding(texto);
        etiqueta[!TextBlock.ForegroundProperty] = new Binding(color);

        borde.Child = etiqueta;
        return borde;
    }

    // Botones de la fila: editar y quitar, con el ítem en Tag.
    private static Control CrearAccionesFila()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CrearBotonFila("Editar", "IconEditar", "nv-editar"));
        panel.Children.Add(CrearBotonFila("Quitar", "IconBasurero", "rojo", "nv-quitar"));
        return panel;
    }

    private static Button CrearBotonFila(string tip, string icono, params string[] clases)
    {
        var boton = new Button();
        boton.Classes.Add("fila");
        boton.Classes.AddRange(clases);
        // A binding with no path binds Tag to the whole DataContext, i.e. the row item itself, so
        // click handlers can read the row from Tag.
        boton[!Control.TagProperty] = new Binding();
        ToolTip.SetTip(boton, tip);
        // Both buttons are hidden on rows whose Editable is false.
        boton[!Visual.IsVisibleProperty] = new Binding("Editable");
        boton.Content = new PathIcon
        {
            Data = Application.Current?.FindResource(icono) as Geometry,
            Width = 14,
            Height = 14
        };
        return boton;
    }
}
