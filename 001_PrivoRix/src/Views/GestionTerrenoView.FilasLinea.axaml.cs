/*
 * Builds, in code, the grid cells and line-item rows used by this view. Each factory is static,
 * shares no state and returns a new, unparented control. Its bindings resolve against whatever
 * DataContext the control is given, normally the row item. The location and lot pickers reach up
 * to the enclosing ItemsControl's DataContext for their shared option lists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using PrivoRix.Services;
using PrivoRix.Models;

namespace PrivoRix.Views;

public partial class GestionTerrenoView : UserControl
{
    private static Control CrearCeldaEstado()
    {
        var texto = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        // Both text and colour come from the bound item, so the item decides how each status
        // looks.
        texto.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));
        return texto;
    }

    private static Control CrearCeldaSituacion()
    {
        var texto = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        // Same layout as the status cell, but fed by the item's situation properties instead.
        texto.Bind(TextBlock.TextProperty, new Binding("SituacionTexto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("SituacionColor"));
        return texto;
    }

    private static Control CrearFilaLineaPrecio()
    {
        // The star column takes whatever width remains after the fixed 100 and 110 columns, so
        // only the product selector grows with the row.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,100,110"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var selector = new SelectorProducto
        {
            PermiteLibre = true,
            Titulo = "Producto"
        };
        selector.Bind(SelectorProducto.ProductoProperty, new Binding("Producto"));
        // No Grid.SetColumn call is made, so the selector falls into column 0 by default.
        fila.Children.Add(selector);

        var cantidad = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(cantidad, 1);
        cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        fila.Children.Add(cantidad);

        var precio = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(precio, 2);
        precio.Bind(TextBox.TextProperty, new Binding("Precio"));
        fila.Children.Add(precio);

        return fila;
    }

    private static Control CrearFilaLineaUbicacion()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,100,220,220"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var selector = new SelectorProducto
        {
            PermiteLibre = true,
            Titulo = "Producto"
        };
        selector.Bind(SelectorProducto.ProductoProperty, new Binding("Producto"));
        fila.Children.Add(selector);

        var cantidad = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(cantidad, 1);
        cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        fila.Children.Add(cantidad);

        var ubicacion = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "La de la petición",
            DisplayMemberBinding = new Binding("Nombre")
        };
        Grid.SetColumn(ubicacion, 2);
        // The row's DataContext is the line item, so the option list is read from the nearest
        // ancestor ItemsControl's DataContext and every row offers the same locations. While
        // Ubicacion is null, the placeholder text shows instead.
        ubicacion.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.Ubicaciones")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        ubicacion.Bind(ComboBox.SelectedItemProperty, new Binding("Ubicacion"));
        fila.Children.Add(ubicacion);

        var lote = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 1
        };
        Grid.SetColumn(lote, 3);
        // This binding uses the same ancestor lookup as the location list, so every row shares one
        // list of lots.
        lote.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("DataContext.Lotes")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // Binding Text rather than a selected item lets the user keep a lot typed freely. With the
        // Contains filter and a minimum length of 1, typing one character already lists every lot
        // containing it.
        lote.Bind(AutoCompleteBox.TextProperty, new Binding("Lote"));
        fila.Children.Add(lote);

        return fila;
    }
}
