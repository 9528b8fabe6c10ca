using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views;

public partial class UsuariosView : UserControl
{
    // Tarjeta de un grupo de permisos: cabecera con interruptor general y lista de permisos.
    private static Control CrearTarjetaGrupo()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 12, 12),
            Width = 340,
            VerticalAlignment = VerticalAlignment.Top
        };
        tarjeta.Classes.Add("card");

        var contenido = new StackPanel { Spacing = 4 };
        tarjeta.Child = contenido;

        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        contenido.Children.Add(cabecera);

        var titulo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titulo, 0);
        titulo.Bind(TextBlock.TextProperty, new Binding("Modulo"));
        cabecera.Children.Add(titulo);

        var todos = new ToggleSwitch
        {
            OnContent = "",
            OffContent = ""
        };
        Grid.SetColumn(todos, 1);
        todos.Bind(ToggleSwitch.IsCheckedProperty, new Binding("TodosActivos"));
        cabecera.Children.Add(todos);

        var permisos = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PermisoCheck>((_, _) => CrearInterruptorPermiso())
        };
        permisos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Permisos"));
        contenido.Children.Add(permisos);

        return tarjeta;
    }

    // Interruptor de un permiso concreto; el texto se muestra tanto activado como desactivado.
    private static Control CrearInterruptorPermiso()
    {
        var interruptor = new ToggleSwitch
        {
            Margin = new Thickness(0, 0, 0, 2)
        };
        interruptor.Bind(ToggleSwitch.IsCheckedProperty, new Binding("Activo"));
        // Binding both contents to Nombre keeps the same label visible whether the switch is on or
        // off.
        interruptor.Bind(ToggleSwitch.OnContentProperty, new Binding("Nombre"));
        interruptor.Bind(ToggleSwitch.OffContentProperty, new Binding("Nombre"));
        return interruptor;
    }

    // Fila con nombre y casilla de verificación.
    private static Control CrearFilaPermiso()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80")
        };

        var nombre = new TextBlock
        {
            Margin = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nombre, 0);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        fila.Children.Add(nombre);

        var casilla = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(casilla, 1);
        casilla.Bind(CheckBox.IsCheckedProperty, new Binding("Activo"));
        fila.Children.Add(casilla);

        return fila;
    }
}
