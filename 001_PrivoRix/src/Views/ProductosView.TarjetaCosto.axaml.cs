/*
 * Builds, entirely in code, a card that shows one supplier's cost entry. Every displayed value
 * comes from a binding with no explicit source, so each one resolves against whatever DataContext
 * the returned card inherits. The layout is a two-column grid: the header sits at the top left,
 * the cost block on the right, the supplier code below the header, and a wrapping list of related
 * supplier chips across the bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProductosView : UserControl
{
    /// <summary>
    /// Each call builds a new, independent control tree, so every card gets its own bindings.
    /// </summary>
    private Control CrearTarjetaCosto()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8)
        };
        tarjeta.Classes.Add("card");

        // The star column takes the remaining width, which lets the supplier name trim with an
        // ellipsis, while the Auto column sizes itself to the cost text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 4
        };
        tarjeta.Child = grid;

        // Encabezado: proveedor y etiqueta del más barato
        var encabezado = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // No row or column is set here, so the header stays at the grid defaults of row 0, column
        // 0.
        grid.Children.Add(encabezado);

        var nombre = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("NombreProveedor"));
        encabezado.Children.Add(nombre);

        var pastilla = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "El más barato" }
        };
        pastilla.Classes.Add("pill");
        pastilla.Classes.Add("verde");
        pastilla.Bind(Visual.IsVisibleProperty, new Binding("EsMasBarato"));
        encabezado.Children.Add(pastilla);

        // Costo a la derecha
        var costos = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 1
        };
        Grid.SetColumn(costos, 1);
        // Spanning two rows keeps the cost and its detail beside both the header and the code
        // line, so a tall cost block does not push the code row down.
        Grid.SetRowSpan(costos, 2);
        grid.Children.Add(costos);

        var costo = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        costo.Bind(TextBlock.TextProperty, new Binding("CostoTexto"));
        ToolTip.SetTip(costo, "Último costo neto, por unidad");
        costos.Children.Add(costo);

        var detalle = new TextBlock
        {
            FontSize = 11.5,
            Opacity = 0.65,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("DetalleCosto"));
        costos.Children.Add(detalle);

        // Código del proveedor
        var codigo = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.8
        };
        Grid.SetRow(codigo, 1);
        codigo.Bind(Visual.IsVisibleProperty, new Binding("TieneCodigo"));
        // A fixed label Run comes before the bound Run, so only the code value is bold.
        codigo.Inlines!.Add(new Run { Text = "Código: " });
        var valorCodigo = new Run { FontWeight = FontWeight.SemiBold };
        valorCodigo.Bind(Run.TextProperty, new Binding("Codigo"));
        codigo.Inlines.Add(valorCodigo);
        grid.Children.Add(codigo);

        // Proveedores relacionados
        var proveedores = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<NombreDeProveedor>((item, _) => CrearChipProveedor())
        };
        Grid.SetRow(proveedores, 2);
        Grid.SetColumnSpan(proveedores, 2);
        proveedores.Bind(ItemsControl.ItemsSourceProperty, new Binding("Proveedores"));
        // When TieneProveedores is false, the list is hidden and its Auto row collapses to no
        // height.
        proveedores.Bind(Visual.IsVisibleProperty, new Binding("TieneProveedores"));
        grid.Children.Add(proveedores);

        return tarjeta;
    }
}
