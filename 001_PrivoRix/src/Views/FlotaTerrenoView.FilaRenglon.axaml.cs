/*
 * Builds one row of a job's line items in code: a remove button, a concept picker, free-text
 * detail, three right-aligned figures, a mechanic picker and a two-line total. No control gets a
 * source object. Each one binds by property name to the row's inherited data context, so whatever
 * object becomes that context supplies every value and list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class FlotaTerrenoView : UserControl
{
    // Renglón de un trabajo: quitar, concepto, detalle, tres cifras, mecánico y total con su aclaración.
    private Control ConstruirFilaRenglon()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,170,*,64,96,96,170,90"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 2, 0, 2)
        };

        // ---------- Quitar el renglón (el Tag lleva el propio renglón) ----------
        var quitar = new Button { VerticalAlignment = VerticalAlignment.Center };
        quitar.Classes.Add("fila");
        quitar.Classes.Add("rojo");
        quitar.Classes.Add("in-quitar");
        // A binding with no path targets the data context itself, so the button's Tag holds the
        // row's own item for whatever handles the click.
        quitar.Bind(TagProperty, new Binding());
        ToolTip.SetTip(quitar, "Quitar");
        var icono = new PathIcon { Width = 13, Height = 13 };
        // If the resource is missing or isn't a Geometry, the icon keeps no data and the button
        // shows empty.
        if (this.TryFindResource("IconBasurero", out var recurso) && recurso is Geometry geometria)
            icono.Data = geometria;
        quitar.Content = icono;
        fila.Children.Add(quitar);

        // ---------- Concepto ----------
        var concepto = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(concepto, 1);
        // Each row reads its list of choices from its own item, not from a list shared by the
        // view.
        concepto.Bind(ItemsControl.ItemsSourceProperty, new Binding("Conceptos"));
        concepto.Bind(ComboBox.SelectedItemProperty, new Binding("Concepto"));
        fila.Children.Add(concepto);

        // ---------- Detalle libre ----------
        var detalle = new TextBox { PlaceholderText = "Ej.: 265/70 R16 · 5W-30 sintético" };
        Grid.SetColumn(detalle, 2);
        detalle.Bind(TextBox.TextProperty, new Binding("Detalle"));
        fila.Children.Add(detalle);

        // ---------- Cifras alineadas a la derecha ----------
        TextBox Cifra(int columna, string ruta)
        {
            var caja = new TextBox { TextAlignment = TextAlignment.Right };
            Grid.SetColumn(caja, columna);
            caja.Bind(TextBox.TextProperty, new Binding(ruta));
            return caja;
        }
        // These three boxes fill columns 3, 4 and 5, between the detail and the mechanic.
        fila.Children.Add(Cifra(3, "Cantidad"));
        fila.Children.Add(Cifra(4, "Precio"));
        fila.Children.Add(Cifra(5, "Km"));

        // ---------- Mecánico ----------
        var mecanico = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberBinding = new Binding("Nombre")
        };
        // The list shows each mechanic's Nombre, while the selection writes the whole object to
        // Mecanico.
        Grid.SetColumn(mecanico, 6);
        mecanico.Bind(ItemsControl.ItemsSourceProperty, new Binding("Mecanicos"));
        mecanico.Bind(ComboBox.SelectedItemProperty, new Binding("Mecanico"));
        fila.Children.Add(mecanico);

        // ---------- Total y su aclaración ----------
        var total = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(total, 7);
        var importe = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextAlignment = TextAlignment.Right
        };
        // Both lines of the total are read-only text blocks, so the row only displays them.
        importe.Bind(TextBlock.TextProperty, new Binding("TotalTexto"));
        total.Children.Add(importe);
        var aclaracion = new TextBlock
        {
            FontSize = 10.5,
            TextAlignment = TextAlignment.Right
        };
        aclaracion.Classes.Add("label");
        aclaracion.Bind(TextBlock.TextProperty, new Binding("TotalDetalle"));
        total.Children.Add(aclaracion);
        fila.Children.Add(total);

        // The grid is returned without a parent, so the caller must place it.
        return fila;
    }
}
