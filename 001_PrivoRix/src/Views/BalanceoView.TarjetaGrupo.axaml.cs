/*
 * Builds a group card entirely in code for the balance view; the constructor only loads the paired
 * XAML. Every binding uses a bare path, so the card shows data only once it inherits a DataContext
 * with members such as Color, Nombre, Porcentaje and Elementos. The card stacks three parts: a
 * header with an initial badge, name, tag, description and amounts; a progress row; and a list of
 * rows whose panel and item controls come from BuildElementosPanel and BuildElementoItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class BalanceoView : UserControl
{
    /// <summary>
    /// Loading the XAML here populates the view's markup-defined content before the control is
    /// used.
    /// </summary>
    public BalanceoView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Static and given no data, so each call returns a fresh, unshared control tree; all values
    /// arrive later through the inherited DataContext.
    /// </summary>
    private static Control BuildGrupoCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(2, 0, 6, 10),
            BorderThickness = new Thickness(1.5)
        };
        // Color feeds several brush properties, so it must be a value Avalonia can use as a brush.
        card.Bind(Border.BorderBrushProperty, new Binding("Color"));
        // A dynamic resource is looked up by key from the tree at runtime, so the background
        // follows later changes to FondoVentana.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("FondoVentana"));

        var contenido = new StackPanel { Spacing = 7 };
        card.Child = contenido;

        // Badge and amounts keep their natural width; the middle column takes what is left, which
        // is why the description trims with an ellipsis.
        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        contenido.Children.Add(cabecera);

        var icono = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10)
        };
        icono.Bind(Border.BackgroundProperty, new Binding("Color"));
        var inicial = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        inicial.Bind(TextBlock.TextProperty, new Binding("Cuenta.Inicial"));
        icono.Child = inicial;
        cabecera.Children.Add(icono);

        var datos = new StackPanel
        {
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(datos, 1);
        cabecera.Children.Add(datos);

        var lineaNombre = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        datos.Children.Add(lineaNombre);

        var nombre = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        lineaNombre.Children.Add(nombre);

        var etiqueta = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center
        };
        // When hidden, the tag takes no space in the horizontal line, so the name is not followed
        // by an empty gap.
        etiqueta.Bind(Visual.IsVisibleProperty, new Binding("MostrarEtiqueta"));
        etiqueta.Bind(Border.BackgroundProperty, new Binding("Color"));
        var etiquetaTexto = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            LetterSpacing = 0.5
        };
        etiquetaTexto.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        etiqueta.Child = etiquetaTexto;
        lineaNombre.Children.Add(etiqueta);

        var descripcion = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descripcion.Classes.Add("hint");
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        datos.Children.Add(descripcion);

        var importes = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(importes, 2);
        cabecera.Children.Add(importes);

        var importe = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        importe.Bind(TextBlock.TextProperty, new Binding("ImporteTexto"));
        importe.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        importes.Children.Add(importe);

        var detalleImporte = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        detalleImporte.Classes.Add("hint");
        detalleImporte.Bind(TextBlock.TextProperty, new Binding("DetalleImporte"));
        importes.Children.Add(detalleImporte);

        // The bar stretches across the row while the summary keeps its natural width at the right.
        var progreso = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        contenido.Children.Add(progreso);

        var barra = new ProgressBar { VerticalAlignment = VerticalAlignment.Center };
        barra.Classes.Add("carga");
        // With ProgressBar's default range of 0 to 100, a Porcentaje of 45 fills 45% of the bar,
        // unless a style for the carga class changes Minimum or Maximum.
        barra.Bind(ProgressBar.ValueProperty, new Binding("Porcentaje"));
        barra.Bind(ProgressBar.ForegroundProperty, new Binding("Color"));
        progreso.Children.Add(barra);

        var resumen = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(resumen, 1);
        resumen.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        // Runs let one TextBlock join two bound texts around a fixed separator; with
        // PorcentajeTexto "45%" and ConteoTexto "3/5", the line reads "45% · 3/5".
        var porcentajeRun = new Run();
        porcentajeRun.Bind(Run.TextProperty, new Binding("PorcentajeTexto"));
        resumen.Inlines!.Add(porcentajeRun);
        resumen.Inlines.Add(new Run { Text = " · " });
        var conteoRun = new Run();
        conteoRun.Bind(Run.TextProperty, new Binding("ConteoTexto"));
        resumen.Inlines.Add(conteoRun);
        progreso.Children.Add(resumen);

        // The data template ignores its item argument; each generated control gets its
        // ElementoBalRow as DataContext and binds from there.
        var elementos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildElementosPanel),
            ItemTemplate = new FuncDataTemplate<ElementoBalRow>((_, _) => BuildElementoItem())
        };
        // Elementos is resolved on the group's DataContext, so each card lists only its own
        // group's rows.
        elementos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Elementos"));
        contenido.Children.Add(elementos);

        return card;
    }
}
