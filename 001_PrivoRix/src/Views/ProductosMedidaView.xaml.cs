/*
 * Builds one editing row for a measure entirely in code, with no state of its own: every field
 * binds to a property of the row's DataContext. The type combo box writes TipoIndice, and the
 * EsNumero and EsOpcion flags decide whether column 4 shows the min/max pair or the options box.
 * The remove button only carries its item in Tag and a style class, with no click handler attached
 * here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.Views;

public partial class ProductosMedidaView : UserControl
{
    private static Control CrearFilaMedida()
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6)
        };
        // Looking up the brush as a resource observable resolves "LineaSuave" from wherever the
        // border sits in the tree, and the brush updates if that resource changes.
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));

        // The 8-wide columns are gaps, so the content goes in even columns only: name in 0, type
        // in 2, range or options in 4, and the remove button in 6.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,8,130,8,3*,8,Auto")
        };
        borde.Child = grid;

        // Nombre de la medida y su ayuda
        var panelNombre = new StackPanel { Spacing = 2 };
        var txtNombre = new TextBox { Watermark = "Ancho (m)" };
        txtNombre.Bind(TextBox.TextProperty, new Binding("Nombre"));
        panelNombre.Children.Add(txtNombre);
        var lblAyuda = new TextBlock { FontSize = 10.5 };
        lblAyuda.Classes.Add("hint");
        lblAyuda.Bind(TextBlock.TextProperty, new Binding("Resumen"));
        panelNombre.Children.Add(lblAyuda);
        // With no column set, the panel stays in column 0.
        grid.Children.Add(panelNombre);

        // Tipo de medida
        var cmbTipo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cmbTipo, 2);
        // The index follows the order the items are added, so TipoIndice 0 means "Número" and 1
        // means "Opción".
        cmbTipo.Bind(ComboBox.SelectedIndexProperty, new Binding("TipoIndice"));
        cmbTipo.Items.Add(new ComboBoxItem { Content = "Número" });
        cmbTipo.Items.Add(new ComboBoxItem { Content = "Opción" });
        grid.Children.Add(cmbTipo);

        // Rango para medidas numéricas
        var gridRango = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(gridRango, 4);
        gridRango.Bind(Visual.IsVisibleProperty, new Binding("EsNumero"));
        var txtMinimo = new TextBox { Watermark = "mínimo", TextAlignment = TextAlignment.Right };
        txtMinimo.Bind(TextBox.TextProperty, new Binding("Minimo"));
        gridRango.Children.Add(txtMinimo);
        var txtMaximo = new TextBox { Watermark = "máximo", TextAlignment = TextAlignment.Right };
        Grid.SetColumn(txtMaximo, 2);
        txtMaximo.Bind(TextBox.TextProperty, new Binding("Maximo"));
        gridRango.Children.Add(txtMaximo);
        grid.Children.Add(gridRango);

        // Opciones para medidas de elección
        var txtOpciones = new TextBox
        {
            Watermark = "Negro | Blanco | Gris",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(txtOpciones, 4);
        txtOpciones.Bind(TextBox.TextProperty, new Binding("Opciones"));
        // This box shares column 4 with the range grid, so only the visibility flags keep the two
        // from overlapping.
        txtOpciones.Bind(Visual.IsVisibleProperty, new Binding("EsOpcion"));
        grid.Children.Add(txtOpciones);

        // Botón para quitar la medida
        var btnQuitar = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "✕" }
        };
        Grid.SetColumn(btnQuitar, 6);
        btnQuitar.Classes.Add("plano");
        btnQuitar.Classes.Add("pm-quitar-medida");
        // A binding with no path puts the whole DataContext into Tag, so whatever handles the
        // button can tell which measure to remove.
        btnQuitar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(btnQuitar, "Quitar esta medida");
        grid.Children.Add(btnQuitar);

        return borde;
    }
}
