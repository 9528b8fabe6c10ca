/*
 * Builds the vehicle fleet grid view: it loads the XAML and, if the grid named "gridCategory" is
 * found, attaches a double-tap handler that sends the selected VehiculoRow to the view model's
 * EditarVehiculo. Static helpers build cell content bound to each row's data context. These are
 * edit and remove buttons whose Tag carries the row itself and whose visibility follows the row's
 * permissions, and rounded chips whose text and colors come from the row's state and transmission
 * properties.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class FlotaTerrenoView : UserControl
{
    public FlotaTerrenoView()
    {
        InitializeComponent();

        // If the grid is not found, no handler is attached and double-clicking a row does nothing.
        if (this.FindControl<DataGrid>("gridCategory") is { } tabla)
        {
            void abrirEditar(object? _, TappedEventArgs __)
            {
                // Both checks must pass, so a double-tap with no selected row, or with a
                // DataContext of another type, is ignored.
                if (tabla.SelectedItem is VehiculoRow f && DataContext is FlotaTerrenoViewModel vm)
                    vm.EditarVehiculo(f);
            }
            // Doble click en cualquier parte de la fila.
            tabla.DoubleTapped += abrirEditar;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Celda con el botón de edición de la fila.
    private static StackPanel CrearAccionEditar()
    {
        var p = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };

        Avalonia.Controls.Button boton = new Avalonia.Controls.Button { Classes = { "fila", "ve-editar" } };
        // A Binding with no path binds to the whole data context, so Tag holds the row object and
        // a click handler can tell which row was pressed.
        boton.Bind(Avalonia.Controls.Control.TagProperty, new Avalonia.Data.Binding());
        Avalonia.Controls.ToolTip.SetTip(boton, "Editar");
        // The button is hidden, not disabled, when the row's CanEditar is false.
        boton.Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("CanEditar"));
        var icono = new Avalonia.Controls.PathIcon { Width = 14, Height = 14 };
        // The icon geometry comes from a resource observable, so it resolves once the icon can
        // reach the "IconEditar" resource and follows later changes to it.
        icono.Bind(Avalonia.Controls.PathIcon.DataProperty, icono.GetResourceObservable("IconEditar"));
        boton.Content = icono;
        p.Children.Add(boton);

        return p;
    }

    // Celda con el botón para quitar la fila.
    private static StackPanel CrearAccionQuitar()
    {
        var p = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };

        Avalonia.Controls.Button boton = new Avalonia.Controls.Button { Classes = { "fila", "rojo", "km-quitar" } };
        boton.Bind(Avalonia.Controls.Control.TagProperty, new Avalonia.Data.Binding());
        Avalonia.Controls.ToolTip.SetTip(boton, "Quitar");
        // The same pattern as the edit button, with visibility tied to CanBorrar.
        boton.Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("CanBorrar"));
        var icono = new Avalonia.Controls.PathIcon { Width = 14, Height = 14 };
        icono.Bind(Avalonia.Controls.PathIcon.DataProperty, icono.GetResourceObservable("IconBasurero"));
        boton.Content = icono;
        p.Children.Add(boton);

        return p;
    }

    private static Border CrearChipEstado()
    {
        var b = new Border { CornerRadius = new Avalonia.CornerRadius(9), Padding = new Avalonia.Thickness(8, 2), Margin = new Avalonia.Thickness(6, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var t = new TextBlock { FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        t.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("EstadoText"));
        t.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("EstadoFg"));
        // Text, foreground and background all come from the row, so the row decides the colors of
        // each state.
        b.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("EstadoBg"));
        b.Child = t;
        return b;
    }

    private static Border CrearChipTransmision()
    {
        // This uses the same chip layout as CrearChipEstado, but it is bound to the Transmision
        // properties.
        var b = new Border { CornerRadius = new Avalonia.CornerRadius(9), Padding = new Avalonia.Thickness(8, 2), Margin = new Avalonia.Thickness(6, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var t = new TextBlock { FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        t.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("TransmisionText"));
        t.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("TransmisionFg"));
        b.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("TransmisionBg"));
        b.Child = t;
        return b;
    }
}
