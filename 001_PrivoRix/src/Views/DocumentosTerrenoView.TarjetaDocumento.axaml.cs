/*
 * Builds a document card entirely in code and returns it without a data context, so every binding
 * resolves against whatever DataContext the card inherits, such as the item of a list. A rounded
 * border holds a vertical stack: a header with the wrapping title and an "Inactivo" badge, then a
 * label pill, a detail line and a footer. Badge, pill and detail show or hide through boolean
 * bindings. Each call creates a new tree, so cards share no controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class DocumentosTerrenoView : UserControl
{
    private static Control CrearTarjetaDocumento()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(12)
        };

        var contenido = new StackPanel { Spacing = 5 };
        tarjeta.Child = contenido;

        // The star column gives the title all width the badge leaves, so long titles wrap instead
        // of pushing the Auto-sized badge out.
        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        contenido.Children.Add(encabezado);

        var titulo = new TextBlock();
        encabezado.Children.Add(titulo);
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.FontWeight = FontWeight.SemiBold;
        titulo.FontSize = 13.5;
        titulo.TextWrapping = TextWrapping.Wrap;

        var inactivo = new Border();
        encabezado.Children.Add(inactivo);
        // Without this the badge would default to column 0 and overlap the title.
        Grid.SetColumn(inactivo, 1);
        inactivo.Bind(Visual.IsVisibleProperty, new Binding("EsInactivo"));
        // The brush is tracked through the resource observable, so it follows the resource once
        // the badge sits in a tree that defines it and updates if the resource changes.
        inactivo.Bind(Border.BackgroundProperty, inactivo.GetResourceObservable("SuperficieSuave"));
        inactivo.CornerRadius = new CornerRadius(9);
        inactivo.Padding = new Thickness(8, 2, 8, 2);
        inactivo.VerticalAlignment = VerticalAlignment.Top;
        inactivo.Child = new TextBlock
        {
            Text = "Inactivo",
            FontSize = 11,
            Opacity = 0.75
        };

        var etiqueta = new Border();
        contenido.Children.Add(etiqueta);
        etiqueta.Bind(Visual.IsVisibleProperty, new Binding("TieneEtiqueta"));
        etiqueta.Bind(Border.BackgroundProperty, etiqueta.GetResourceObservable("AcentoSuave"));
        etiqueta.CornerRadius = new CornerRadius(8);
        etiqueta.Padding = new Thickness(8, 2, 8, 2);
        etiqueta.HorizontalAlignment = HorizontalAlignment.Left;

        var textoEtiqueta = new TextBlock();
        etiqueta.Child = textoEtiqueta;
        textoEtiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        textoEtiqueta.FontSize = 11.5;
        textoEtiqueta.FontWeight = FontWeight.SemiBold;
        textoEtiqueta.Bind(TextBlock.ForegroundProperty, textoEtiqueta.GetResourceObservable("Acento"));

        var detalle = new TextBlock();
        contenido.Children.Add(detalle);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
        detalle.FontSize = 12;
        detalle.Opacity = 0.85;
        detalle.TextWrapping = TextWrapping.Wrap;

        var pie = new TextBlock();
        contenido.Children.Add(pie);
        pie.Bind(TextBlock.TextProperty, new Binding("Pie"));
        // Local values outrank style setters, so this FontSize wins over any size the "label"
        // style sets.
        pie.Classes.Add("label");
        pie.FontSize = 11.5;

        return tarjeta;
    }
}
