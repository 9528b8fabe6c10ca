/*
 * Builds one font-settings row in code, laid out with a sample preview, two sliders and two style
 * checkboxes, with every value bound by property name to the row's inherited data context. The
 * builder methods are static and hold no state. CrearFilaFuente assembles the row and calls
 * CrearMuestra for the two preview texts and CrearDeslizador for the size and weight controls. The
 * Familia value reaches each preview through a converter from FuentesTienda, so one family value
 * can yield a different font per preview.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    private static Control CrearFilaFuente()
    {
        // A bottom-only border acts as a divider between stacked rows.
        var fila = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8, 0, 8)
        };
        // The brush follows the "BotonBorde" resource lookup instead of reading it once, so it
        // changes if that resource changes.
        fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

        // The WrapPanel moves the sliders or options to a new line when the row is narrower than
        // the header (300 plus a 16 margin), the sliders (190 and 210, each plus 14) and the
        // options together.
        var contenido = new WrapPanel();
        fila.Child = contenido;

        // Nombre de la fuente y muestra de texto
        var cabecera = new StackPanel
        {
            Width = 300,
            Spacing = 4,
            Margin = new Thickness(0, 0, 16, 4)
        };
        var etiqueta = new TextBlock();
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        cabecera.Children.Add(etiqueta);

        var marcoMuestra = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(1),
            Height = 46
        };
        marcoMuestra.Bind(Border.BackgroundProperty, new Binding("FondoMuestra"));
        marcoMuestra.Bind(Border.BorderBrushProperty, marcoMuestra.GetResourceObservable("BotonBorde"));

        // Both previews share one cell and overlap, so the EsTitular and EsTexto flags decide what
        // shows. If both are false, the 46-high frame stays empty.
        var muestras = new Panel { VerticalAlignment = VerticalAlignment.Center };
        muestras.Children.Add(CrearMuestra("EsTitular", FuentesTienda.Titular));
        muestras.Children.Add(CrearMuestra("EsTexto", FuentesTienda.Texto));
        marcoMuestra.Child = muestras;
        cabecera.Children.Add(marcoMuestra);
        contenido.Children.Add(cabecera);

        // Size runs from 70 to 150 in steps of 5, with page moves of 10, and keeps its text in a
        // 48 px column. Weight runs from 400 to 900 in steps of 100, which gives six positions.
        contenido.Children.Add(CrearDeslizador("Tamaño", 190, 70, 150, 5, 5, 10, "Escala", "EscalaTexto", 48));
        contenido.Children.Add(CrearDeslizador("Peso", 210, 400, 900, 100, 100, 100, "Peso", "PesoTexto", 68));

        // Opciones de estilo
        var opciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var mayusculas = new CheckBox { Content = "Mayúsculas" };
        mayusculas.Bind(CheckBox.IsCheckedProperty, new Binding("Mayusculas"));
        opciones.Children.Add(mayusculas);
        var cursiva = new CheckBox { Content = "Cursiva" };
        cursiva.Bind(CheckBox.IsCheckedProperty, new Binding("Cursiva"));
        opciones.Children.Add(cursiva);
        contenido.Children.Add(opciones);

        return fila;
    }

    /// <summary>
    /// The caller's converter turns the shared Familia value into this preview's font, while the
    /// other text properties bind directly.
    /// </summary>
    private static TextBlock CrearMuestra(string visible, IValueConverter fuente)
    {
        var muestra = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        muestra.Bind(TextBlock.TextProperty, new Binding("Muestra"));
        muestra.Bind(Visual.IsVisibleProperty, new Binding(visible));
        muestra.Bind(TextBlock.FontSizeProperty, new Binding("TamanoPx"));
        muestra.Bind(TextBlock.FontWeightProperty, new Binding("PesoFuente"));
        muestra.Bind(TextBlock.FontStyleProperty, new Binding("EstiloFuente"));
        muestra.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
        muestra.Bind(TextBlock.FontFamilyProperty, new Binding("Familia") { Converter = fuente });
        return muestra;
    }

    private static StackPanel CrearDeslizador(string titulo, double ancho, double minimo, double maximo,
        double paso, double cambioPequeno, double cambioGrande, string valor, string texto, double anchoTexto)
    {
        var panel = new StackPanel
        {
            Width = ancho,
            Spacing = 0,
            Margin = new Thickness(0, 0, 14, 4)
        };
        var etiqueta = new TextBlock { Text = titulo };
        etiqueta.Classes.Add("label");
        panel.Children.Add(etiqueta);

        var rejilla = new Grid();
        // The star column takes whatever width anchoTexto leaves, for example 190 − 48 = 142 for
        // size. The slider's width therefore stays the same while its value text changes length.
        rejilla.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        rejilla.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(anchoTexto, GridUnitType.Pixel)));

        // Snapping rounds drags onto the tick grid, so the bound property only gets values that
        // are multiples of paso within the range.
        var deslizador = new Slider
        {
            Minimum = minimo,
            Maximum = maximo,
            TickFrequency = paso,
            IsSnapToTickEnabled = true,
            SmallChange = cambioPequeno,
            LargeChange = cambioGrande
        };
        Grid.SetColumn(deslizador, 0);
        deslizador.Bind(Slider.ValueProperty, new Binding(valor));
        rejilla.Children.Add(deslizador);

        var valorTexto = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 12
        };
        Grid.SetColumn(valorTexto, 1);
        valorTexto.Bind(TextBlock.TextProperty, new Binding(texto));
        rejilla.Children.Add(valorTexto);

        panel.Children.Add(rejilla);
        return panel;
    }
}
