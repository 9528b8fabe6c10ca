/*
 * Builds, entirely in code, the visual row for one purchase-order line, for use as an item inside
 * an ItemsControl. Almost every binding resolves against the row's DataContext, which is the line
 * item. The exception is the remove button's visibility, which reads Editable from the enclosing
 * ItemsControl's DataContext. Brushes are bound to resource observables so that they follow
 * resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Pantalla de órdenes de compra a proveedores.
/// Cada línea de la orden elige el producto con el SelectorProducto y fija
/// cantidad y precio neto unitario.
/// </summary>
public partial class OrdenesCompraView : UserControl
{
    /// <summary>
    /// Arma la fila de una línea de la orden: botón para quitarla, código y
    /// descripción del producto (o el selector si aún no tiene producto),
    /// cantidad, unidad y precio neto unitario.
    /// </summary>
    private Control CrearFilaLinea()
    {
        // The only border is a 1-pixel bottom edge, which separates stacked rows.
        var fila = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6)
        };
        fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

        // The columns hold the remove button (Auto), the code (90), the description (fills the
        // rest), the quantity (110), the unit (50) and the price (120). The 120 holds the "$"
        // sign, 4 of spacing and the 100-wide box.
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,90,*,110,50,120"),
            ColumnSpacing = 8
        };
        fila.Child = grilla;

        var quitar = new Button();
        grilla.Children.Add(quitar);
        quitar.Classes.Add("plano");
        quitar.Classes.Add("oc-quitar");
        // A Binding with no path binds the whole DataContext, so the button's Tag carries the line
        // item itself.
        quitar.Bind(Control.TagProperty, new Binding());
        quitar.Padding = new Thickness(5, 5, 5, 5);
        quitar.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(quitar, "Quitar de la orden");
        // The search climbs to the nearest ItemsControl ancestor, so the button stays hidden until
        // the row is inside one whose DataContext exposes Editable.
        quitar.Bind(Visual.IsVisibleProperty, new Binding($"DataContext.{nameof(OrdenesCompraViewModel.Editable)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });

        var icono = new PathIcon();
        quitar.Content = icono;
        // This is a one-time lookup when the row is created, unlike the observable-bound brushes.
        // If the resource is not a Geometry, the cast yields null and the icon stays empty.
        icono.Data = this.FindResource("IconBasurero") as Geometry;
        icono.Width = 13;
        icono.Height = 13;
        icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));

        var codigo = new TextBlock();
        grilla.Children.Add(codigo);
        Grid.SetColumn(codigo, 1);
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        codigo.Classes.Add("label");
        codigo.VerticalAlignment = VerticalAlignment.Center;
        // The code and the description sit in the same columns that the selector spans. Their
        // visibility flags, TieneProducto here and SinProducto below, decide which of the two
        // shows.
        codigo.Bind(Visual.IsVisibleProperty, new Binding("TieneProducto"));

        var descripcion = new TextBlock();
        grilla.Children.Add(descripcion);
        Grid.SetColumn(descripcion, 2);
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        descripcion.TextWrapping = TextWrapping.Wrap;
        descripcion.VerticalAlignment = VerticalAlignment.Center;
        descripcion.FontWeight = FontWeight.SemiBold;
        descripcion.Bind(Visual.IsVisibleProperty, new Binding("TieneProducto"));

        var selector = new SelectorProducto();
        grilla.Children.Add(selector);
        Grid.SetColumn(selector, 1);
        Grid.SetColumnSpan(selector, 2);
        // The selector's Producto is bound to the line's Producto, which is how a chosen product
        // reaches the line item.
        selector.Bind(SelectorProducto.ProductoProperty, new Binding("Producto"));
        selector.Titulo = "Producto a comprar";
        selector.Bind(Visual.IsVisibleProperty, new Binding("SinProducto"));

        var cantidad = new TextBox();
        grilla.Children.Add(cantidad);
        Grid.SetColumn(cantidad, 3);
        // TextBox.Text binds two-way by default in Avalonia, so typed quantities flow back to
        // Cantidad.
        cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        cantidad.TextAlignment = TextAlignment.Right;

        var unidad = new TextBlock();
        grilla.Children.Add(unidad);
        Grid.SetColumn(unidad, 4);
        unidad.Bind(TextBlock.TextProperty, new Binding("Unidad"));
        unidad.VerticalAlignment = VerticalAlignment.Center;

        var precioPanel = new StackPanel();
        grilla.Children.Add(precioPanel);
        Grid.SetColumn(precioPanel, 5);
        precioPanel.Orientation = Orientation.Horizontal;
        precioPanel.Spacing = 4;

        var signo = new TextBlock();
        precioPanel.Children.Add(signo);
        signo.Text = "$";
        signo.VerticalAlignment = VerticalAlignment.Center;

        var precio = new TextBox();
        precioPanel.Children.Add(precio);
        // Like the quantity box, this writes edits back to PrecioNeto through the default two-way
        // binding.
        precio.Bind(TextBox.TextProperty, new Binding("PrecioNeto"));
        precio.TextAlignment = TextAlignment.Right;
        precio.Width = 100;
        ToolTip.SetTip(precio, "Precio neto unitario");

        return fila;
    }
}
