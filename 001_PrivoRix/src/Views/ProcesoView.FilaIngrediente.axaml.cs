/*
 * Builds in code the row that shows one recipe ingredient in ProcesoView, with a color marker, the
 * name, the quantity and its unit, the cost, and buttons. Every binding has no source, so each
 * resolves against the row's DataContext, the ingredient item. The row, the quantity box and each
 * button bind Tag to that whole item and get their own style classes. No event handlers are
 * attached here: the classes and the bound Tag are the only links the row offers to tell which
 * ingredient a control belongs to.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    // Fila de un ingrediente de la receta: marca de color, nombre, cantidad con su unidad,
    // costo y las acciones sobre el ingrediente.
    private static Control CrearFilaIngrediente()
    {
        // An empty Binding on Tag stores the whole ingredient item on the row. Margin comes from
        // Sangria, so each item sets its own indentation. The five columns are marker, name,
        // quantity, cost and actions. Only the name column is star-sized, so the other four shrink
        // to their content.
        var fila = new Grid
        {
            [!Control.TagProperty] = new Binding(),
            Background = Brushes.Transparent,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            [!Layoutable.MarginProperty] = new Binding("Sangria"),
            MinHeight = 38,
        };
        // Both classes go on every row, so any style or lookup keyed on either one matches all
        // ingredient rows.
        fila.Classes.Add("dd-fuente");
        fila.Classes.Add("dd-destino");

        // A corner radius of 5 on a 10×10 border makes a circle. The same ColorTipo brush also
        // colors the name, so the dot and the text always match.
        var marca = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            [!Border.BackgroundProperty] = new Binding("ColorTipo"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        fila.Children.Add(marca);

        var nombre = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(nombre, 1);
        fila.Children.Add(nombre);

        nombre.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Nombre"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            [!TextBlock.ForegroundProperty] = new Binding("ColorTipo"),
        });

        // The hint text is fixed and appears only while EsSemielaborado is true. When it is
        // hidden, the name stands alone in its column.
        var aviso = new TextBlock
        {
            Text = "se elabora con su propia receta",
            FontSize = 10.5,
            [!Visual.IsVisibleProperty] = new Binding("EsSemielaborado"),
        };
        aviso.Classes.Add("hint");
        nombre.Children.Add(aviso);

        var cantidadPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(cantidadPanel, 2);
        fila.Children.Add(cantidadPanel);

        // The Tag binding lets the box report its own ingredient. CantidadTexto is bound as text,
        // so turning it into a number is left to the item. When Editable is false, the box is
        // disabled but stays visible.
        var cantidad = new TextBox
        {
            [!Control.TagProperty] = new Binding(),
            [!TextBox.TextProperty] = new Binding("CantidadTexto"),
            Width = 90,
            TextAlignment = TextAlignment.Right,
            [!InputElement.IsEnabledProperty] = new Binding("Editable"),
        };
        cantidad.Classes.Add("pr-cantidad");
        ToolTip.SetTip(cantidad, "Cuánto lleva (Enter para guardar)");
        cantidadPanel.Children.Add(cantidad);

        var unidad = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Unidad"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 30,
        };
        unidad.Classes.Add("label");
        cantidadPanel.Children.Add(unidad);

        // Each row is its own Grid, so Auto columns size per row. The minimum width of 90 keeps
        // the right-aligned costs roughly lined up down the list.
        var costo = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CostoTexto"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 90,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0),
        };
        costo.Classes.Add("label");
        Grid.SetColumn(costo, 3);
        fila.Children.Add(costo);

        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(acciones, 4);
        fila.Children.Add(acciones);

        // Each button binds Tag to the item and takes its visibility from one flag. Cambiar and ✕
        // use the same Editable flag as the quantity box, so a locked row hides both and disables
        // the quantity.
        var agregar = new Button
        {
            [!Control.TagProperty] = new Binding(),
            [!Visual.IsVisibleProperty] = new Binding("PuedeAgregarIngrediente"),
            Content = new TextBlock { Text = "+ ingrediente", FontSize = 12 },
        };
        agregar.Classes.Add("chico");
        agregar.Classes.Add("pr-agregar-ing");
        acciones.Children.Add(agregar);

        var receta = new Button
        {
            [!Control.TagProperty] = new Binding(),
            [!Visual.IsVisibleProperty] = new Binding("PuedeCrearReceta"),
            Content = new TextBlock { Text = "Crear su receta", FontSize = 11.5, Opacity = 0.7 },
        };
        receta.Classes.Add("plano");
        receta.Classes.Add("chico");
        receta.Classes.Add("pr-receta-ing");
        ToolTip.SetTip(receta, "Si lo fabricas tú, arma su propia receta (pasa a ser semielaborado)");
        acciones.Children.Add(receta);

        var cambiar = new Button
        {
            [!Control.TagProperty] = new Binding(),
            [!Visual.IsVisibleProperty] = new Binding("Editable"),
            Content = new TextBlock { Text = "Cambiar", FontSize = 12 },
        };
        cambiar.Classes.Add("plano");
        cambiar.Classes.Add("chico");
        cambiar.Classes.Add("pr-cambiar-ing");
        ToolTip.SetTip(cambiar, "Cambiar por otro ingrediente");
        acciones.Children.Add(cambiar);

        var quitar = new Button
        {
            [!Control.TagProperty] = new Binding(),
            [!Visual.IsVisibleProperty] = new Binding("Editable"),
            Content = new TextBlock { Text = "✕", FontSize = 11 },
        };
        quitar.Classes.Add("plano");
        quitar.Classes.Add("chico");
        quitar.Classes.Add("pr-quitar-ing");
        ToolTip.SetTip(quitar, "Quitar de la receta");
        acciones.Children.Add(quitar);

        // The grid is returned without a DataContext. Its bindings only resolve once one is
        // inherited from wherever the row is placed.
        return fila;
    }
}
