/*
 * Builds the visual tree for one row of a board list entirely in code. Each row is either a group
 * heading or an order row; both are created and stacked in one panel, and bindings to EsGrupo and
 * EsFila decide which one shows. Every binding resolves against the row item's DataContext. The
 * order row lays its values out in an eleven-column grid, with the Gantt cells in their own
 * column. Brushes are looked up as resource observables, so they follow later resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    // Fila del tablero: encabezado de grupo + fila de pedido con celdas del Gantt
    private static Control CrearFilaTablero()
    {
        // A Panel overlays its children in the same space, so the header and the row never stack
        // vertically; only the visible one takes effect.
        var raiz = new Panel();

        var encabezado = new Border
        {
            Padding = new Thickness(10, 5, 10, 5),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // Shown only when the item's EsGrupo is true; the order row below uses EsFila for the
        // opposite case.
        encabezado.Bind(Visual.IsVisibleProperty, new Binding("EsGrupo"));
        encabezado.Bind(Border.BackgroundProperty, encabezado.GetResourceObservable("SuperficieSuave"));
        encabezado.Bind(Border.BorderBrushProperty, encabezado.GetResourceObservable("LineaSuave"));

        var tituloGrupo = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12
        };
        tituloGrupo.Bind(TextBlock.TextProperty, new Binding("TituloGrupo"));
        encabezado.Child = tituloGrupo;
        raiz.Children.Add(encabezado);

        var fila = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0)
        };
        fila.Bind(Visual.IsVisibleProperty, new Binding("EsFila"));
        fila.Classes.Add("gt-fila");
        // A Binding with no path binds Tag to the DataContext itself, so code handling the button
        // can read the row item from Tag.
        fila.Bind(Control.TagProperty, new Binding());
        fila.Bind(TemplatedControl.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

        // Column 3 is the only star column and absorbs the leftover width, so the client name is
        // what narrows and gets an ellipsis. Column 4 stays at 322 for the Gantt cells. Indices
        // passed to TextoCelda and Grid.SetColumn must match this order.
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,110,130,*,322,56,44,170,150,54,64"),
            MinHeight = 34
        };

        var posicion = TextoCelda(0, "Posicion");
        posicion.HorizontalAlignment = HorizontalAlignment.Center;
        grilla.Children.Add(posicion);

        grilla.Children.Add(TextoCelda(1, "NumeroPedido"));
        grilla.Children.Add(TextoCelda(2, "FechaEntrega"));

        var cliente = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(cliente, 3);

        var razon = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        razon.Bind(TextBlock.TextProperty, new Binding("Razon"));
        cliente.Children.Add(razon);

        // The eight-digit colour adds an alpha byte in front of the text colour, giving the badge
        // a translucent tint of the same hue.
        var marcaReprogramada = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#33D48A00")),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "R",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#D48A00"))
            }
        };
        marcaReprogramada.Bind(Visual.IsVisibleProperty, new Binding("Reprogramada"));
        ToolTip.SetTip(marcaReprogramada, "Reprogramada");
        cliente.Children.Add(marcaReprogramada);
        grilla.Children.Add(cliente);

        // Renders the item's Celdas collection; the panel comes from CrearPanelCeldas and each
        // item is built by CrearCeldaGantt. The typed template only matches items of type
        // CeldaGantt.
        var celdas = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CrearPanelCeldas),
            ItemTemplate = new FuncDataTemplate<CeldaGantt>((_, _) => CrearCeldaGantt())
        };
        Grid.SetColumn(celdas, 4);
        celdas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celdas"));
        grilla.Children.Add(celdas);

        var dias = TextoCelda(5, "DiasTexto");
        // The view model supplies the brush per row through DiasColor, unlike the resource-based
        // colours used for Atraso and Pendiente.
        dias.Bind(TextBlock.ForegroundProperty, new Binding("DiasColor"));
        dias.FontWeight = FontWeight.Bold;
        dias.HorizontalAlignment = HorizontalAlignment.Right;
        grilla.Children.Add(dias);

        var tipo = TextoCelda(6, "TipoEtiqueta");
        tipo.Bind(TextBlock.ForegroundProperty, new Binding("TipoColor"));
        tipo.FontWeight = FontWeight.Bold;
        tipo.HorizontalAlignment = HorizontalAlignment.Center;
        grilla.Children.Add(tipo);

        var atraso = TextoCelda(7, "Atraso");
        atraso.Bind(TextBlock.ForegroundProperty, atraso.GetResourceObservable("TextoPeligro"));
        grilla.Children.Add(atraso);

        grilla.Children.Add(TextoCelda(8, "Nip"));

        var total = TextoCelda(9, "Total");
        total.HorizontalAlignment = HorizontalAlignment.Right;
        grilla.Children.Add(total);

        var pendiente = TextoCelda(10, "Pendiente");
        pendiente.HorizontalAlignment = HorizontalAlignment.Right;
        pendiente.Bind(TextBlock.ForegroundProperty, pendiente.GetResourceObservable("TextoAdvertencia"));
        grilla.Children.Add(pendiente);

        fila.Content = grilla;
        raiz.Children.Add(fila);

        return raiz;
    }

    /// <summary>
    /// Places a TextBlock in the given grid column, binds its Text to the given path and tags it
    /// with the gt-c class so shared styles can target cell text. Callers adjust alignment, weight
    /// or colour afterwards.
    /// </summary>
    private static TextBlock TextoCelda(int columna, string ruta)
    {
        var texto = new TextBlock();
        Grid.SetColumn(texto, columna);
        texto.Bind(TextBlock.TextProperty, new Binding(ruta));
        texto.Classes.Add("gt-c");
        return texto;
    }
}
