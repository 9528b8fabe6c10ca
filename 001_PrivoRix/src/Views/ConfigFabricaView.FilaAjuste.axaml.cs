/*
 * Builds in code the visual row for one adjustment item. It is a three-column grid that shows the
 * item's Nombre and Tiempo through bindings to the row's data context, plus a small remove button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConfigFabricaView : UserControl
{
    // ──────────────────────────────────────────────────
    //  PLANTILLA DE FILA DE AJUSTE
    // ──────────────────────────────────────────────────

    private Control CrearFilaAjuste()
    {
        // The star column takes the leftover width, so a long name shrinks and trims with an
        // ellipsis while the time and the button keep their natural size.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var nombre = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        fila.Children.Add(nombre);

        var tiempo = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(tiempo, 1);
        tiempo.Bind(TextBlock.TextProperty, new Binding("Tiempo"));
        fila.Children.Add(tiempo);

        var quitar = new Button
        {
            Padding = new Thickness(6, 2, 6, 2)
        };
        Grid.SetColumn(quitar, 2);
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Classes.Add("es-quitar");
        // An empty binding sets Tag to the row's whole data context, so a click handler can tell
        // which item to remove.
        quitar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(quitar, "Quitar (vuelve al tiempo de la etapa)");

        var icono = new PathIcon
        {
            Width = 11,
            Height = 11
        };
        // If the resource is missing or is not a Geometry, the icon has no data and the button
        // shows no glyph.
        if (this.TryFindResource("IconQuitar", out var datosIcono))
            icono.Data = datosIcono as Geometry;
        quitar.Content = icono;
        fila.Children.Add(quitar);

        return fila;
    }
}
