/*
 * Builds one cost row entirely in code: a bottom-bordered grid showing a description, a detail, an
 * amount and a remove button. Each text and the button read relative binding paths, so the row
 * shows whichever item becomes its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CostosFabricaView : UserControl
{
    // ── Fila de costo: descripción, detalle, importe y botón para quitar ────
    private Control CrearFilaCosto()
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 5, 0, 5)
        };
        // The brush comes from a resource observable, so the separator line follows resource
        // changes, such as a theme switch.
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));

        // The description takes the leftover width, the detail gets 100, the amount 110, and the
        // button column sizes to its content.
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,100,110,Auto"),
            ColumnSpacing = 8
        };
        borde.Child = grilla;

        var descripcion = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        grilla.Children.Add(descripcion);

        var detalle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detalle, 1);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        grilla.Children.Add(detalle);

        var importe = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(importe, 2);
        importe.Bind(TextBlock.TextProperty, new Binding("Importe"));
        grilla.Children.Add(importe);

        var quitar = new Button
        {
            Padding = new Thickness(7, 3, 7, 3)
        };
        Grid.SetColumn(quitar, 3);
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Classes.Add("ot-quitar");
        // An empty binding path sets Tag to the whole data context, so the button carries the
        // row's own item.
        quitar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(quitar, "Quitar");
        // When PuedeQuitar is false the button is hidden and, in Avalonia, takes no space, so the
        // Auto column shrinks to zero.
        quitar.Bind(Visual.IsVisibleProperty, new Binding("PuedeQuitar"));

        var icono = new PathIcon
        {
            Data = this.FindResource("IconQuitar") as Geometry,
            Width = 12,
            Height = 12
        };
        quitar.Content = icono;
        grilla.Children.Add(quitar);

        return borde;
    }
}
