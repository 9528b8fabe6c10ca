/*
 * Builds, in code, the row control for one vehicle in a list: a three-column grid with a checkbox
 * holding the vehicle's name and detail, a numeric field for hours or kilometres, and an amount
 * box. Each binding resolves against the row's own data item, except the numeric fields'
 * visibility, which reads flags from the enclosing list's data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views;

public partial class FlotaTerrenoView : UserControl
{
    public FlotaTerrenoView() => InitializeComponent();

    private static Control CrearFilaVehiculo()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,110"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var seleccion = new CheckBox();
        seleccion.Bind(ToggleButton.IsCheckedProperty, new Binding("Seleccionado"));

        var textos = new StackPanel();
        var nombre = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        textos.Children.Add(nombre);

        var detalle = new TextBlock { FontSize = 11 };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        // The detail line is hidden only when the value is null; an empty string still takes up a
        // line.
        detalle.Bind(Visual.IsVisibleProperty, new Binding("Detalle") { Converter = ObjectConverters.IsNotNull });
        textos.Children.Add(detalle);

        seleccion.Content = textos;
        fila.Children.Add(seleccion);

        // A Panel stacks both fields in the same cell, so the list's flags decide which of them
        // shows.
        var valores = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valores, 1);
        valores.Children.Add(CrearCampoNumerico("Horas", "MostrarHoras"));
        valores.Children.Add(CrearCampoNumerico("Kilometros", "MostrarKilometros"));
        fila.Children.Add(valores);

        var importe = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(importe, 2);
        importe.Bind(TextBox.TextProperty, new Binding("Importe"));
        // The amount can be edited only while the row is checked, like the numeric fields.
        importe.Bind(InputElement.IsEnabledProperty, new Binding("Seleccionado"));
        fila.Children.Add(importe);

        return fila;
    }

    private static TextBox CrearCampoNumerico(string propiedad, string visibilidadVista)
    {
        var campo = new TextBox { TextAlignment = TextAlignment.Right };
        campo.Bind(TextBox.TextProperty, new Binding(propiedad));
        campo.Bind(InputElement.IsEnabledProperty, new Binding("Seleccionado"));
        // The binding looks upward for the nearest ItemsControl and reads a property of that
        // control's DataContext, so it resolves only once the row sits inside such a list.
        campo.Bind(Visual.IsVisibleProperty, new Binding("DataContext." + visibilidadVista)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        return campo;
    }
}
