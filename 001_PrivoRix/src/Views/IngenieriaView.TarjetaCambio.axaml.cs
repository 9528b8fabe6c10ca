/*
 * Builds in code, without XAML, the visual tree for one change card, with a button as the root, a
 * bordered card inside it and a two-column grid inside that. Nothing is filled in at build time:
 * every text, colour, visibility flag and progress value comes from a binding resolved against the
 * DataContext the button receives. So the returned control can show any object that exposes the
 * bound property names, and each call returns a separate tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

/// <summary>
/// Vista de Ingeniería de Producto: los cambios (revisiones) a los procesos
/// autorizados. Aquí se ven y se abren los cambios, con su estado y sus
/// aprobaciones.
/// </summary>
public partial class IngenieriaView : UserControl
{
    /// <summary>
    /// Tarjeta de un cambio en la lista: código, estado, fecha, título, lo que
    /// afecta, las tres etapas (propuesto, aprobado, implementado), el avance
    /// de las aprobaciones y desde cuándo rige. El cambio queda en el Tag del
    /// botón para abrirlo.
    /// </summary>
    private static Control CrearTarjetaCambio()
    {
        // Zero padding and stretched alignment let the inner card fill the whole button, so the
        // full card surface is clickable.
        var boton = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Style selectors can target these class names to restyle the button and card without
        // touching this method.
        boton.Classes.Add("plano");
        boton.Classes.Add("ig-cambio");
        // A binding with no path resolves to the DataContext itself, so Tag holds the bound object
        // rather than one of its properties.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, "Abrir el cambio");

        // Only the left edge has thickness, so the border draws as a 4-pixel coloured stripe down
        // the card's left side.
        var tarjeta = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(4, 0, 0, 0),
        };
        tarjeta.Classes.Add("card");
        // ColorEstado also colours the badge text and the progress bar, so the three stay the same
        // colour.
        tarjeta.Bind(Border.BorderBrushProperty, new Binding("ColorEstado"));
        boton.Content = tarjeta;

        // The star column takes whatever width the fixed-width right column leaves over.
        var rejilla = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        tarjeta.Child = rejilla;

        // -- Columna izquierda: datos del cambio --
        var izquierda = new StackPanel { Spacing = 5 };
        rejilla.Children.Add(izquierda);

        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        izquierda.Children.Add(cabecera);

        var codigo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        codigo.Classes.Add("hint");
        cabecera.Children.Add(codigo);

        var insignia = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        insignia.Bind(Border.BackgroundProperty, new Binding("FondoEstado"));
        var estado = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 11.5 };
        estado.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        estado.Bind(TextBlock.ForegroundProperty, new Binding("ColorEstado"));
        insignia.Child = estado;
        cabecera.Children.Add(insignia);

        var fecha = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        fecha.Bind(TextBlock.TextProperty, new Binding("Fecha"));
        fecha.Classes.Add("hint");
        cabecera.Children.Add(fecha);

        var titulo = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        izquierda.Children.Add(titulo);

        var afecta = new TextBlock { FontSize = 12 };
        afecta.Classes.Add("label");
        // Hiding the whole TextBlock when TieneAfecta is false keeps the literal "Afecta: " prefix
        // from showing with an empty value.
        afecta.Bind(Visual.IsVisibleProperty, new Binding("TieneAfecta"));
        // The text is split into runs so the prefix stays literal and regular weight while only
        // the bound value is bold.
        afecta.Inlines!.Add(new Run("Afecta: "));
        var afectaValor = new Run { FontWeight = FontWeight.SemiBold };
        afectaValor.Bind(Run.TextProperty, new Binding("Afecta"));
        afecta.Inlines.Add(afectaValor);
        izquierda.Children.Add(afecta);

        // Semáforo de etapas
        var etapas = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,*"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        izquierda.Children.Add(etapas);

        // No column is set here, so this dot sits in the default column 0.
        var puntoPropuesto = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        puntoPropuesto.Bind(Shape.FillProperty, new Binding("ColorPropuesto"));
        etapas.Children.Add(puntoPropuesto);

        var textoPropuesto = new TextBlock
        {
            Text = "Propuesto",
            FontSize = 11,
            Margin = new Thickness(5, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(textoPropuesto, 1);
        etapas.Children.Add(textoPropuesto);

        var puntoAprobado = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(puntoAprobado, 2);
        puntoAprobado.Bind(Shape.FillProperty, new Binding("ColorAprobado"));
        etapas.Children.Add(puntoAprobado);

        var textoAprobado = new TextBlock
        {
            Text = "Aprobado",
            FontSize = 11,
            Margin = new Thickness(5, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(textoAprobado, 3);
        etapas.Children.Add(textoAprobado);

        var puntoImplementado = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(puntoImplementado, 4);
        puntoImplementado.Bind(Shape.FillProperty, new Binding("ColorImplementado"));
        etapas.Children.Add(puntoImplementado);

        // The right margin is 0 because no element follows this label.
        var textoImplementado = new TextBlock
        {
            Text = "Implementado (rige en la planta)",
            FontSize = 11,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(textoImplementado, 5);
        etapas.Children.Add(textoImplementado);

        // -- Columna derecha: aprobaciones y vigencia --
        var derecha = new StackPanel
        {
            Width = 220,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 5,
        };
        Grid.SetColumn(derecha, 1);
        rejilla.Children.Add(derecha);

        var aprobaciones = new StackPanel { Spacing = 4 };
        // TieneAprobaciones hides the count text and the bar together, while the Rige line below
        // stays visible.
        aprobaciones.Bind(Visual.IsVisibleProperty, new Binding("TieneAprobaciones"));
        derecha.Children.Add(aprobaciones);

        var avanceTexto = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        avanceTexto.Bind(TextBlock.TextProperty, new Binding("AvanceTexto"));
        aprobaciones.Children.Add(avanceTexto);

        // With Maximum 100 and the default minimum of 0, Avance is read as a percentage, so a
        // value of 50 fills half the bar.
        var barra = new ProgressBar
        {
            Maximum = 100,
            Height = 8,
            MinHeight = 8,
            CornerRadius = new CornerRadius(4),
        };
        barra.Bind(ProgressBar.ValueProperty, new Binding("Avance"));
        barra.Bind(ProgressBar.ForegroundProperty, new Binding("ColorEstado"));
        // The background follows the LineaSuave resource found from the bar's place in the tree,
        // so it updates if that resource changes.
        barra.Bind(ProgressBar.BackgroundProperty, barra.GetResourceObservable("LineaSuave"));
        aprobaciones.Children.Add(barra);

        var rige = new TextBlock { FontSize = 11.5 };
        rige.Classes.Add("hint");
        rige.Inlines!.Add(new Run("Rige desde: "));
        var rigeValor = new Run { FontWeight = FontWeight.SemiBold };
        rigeValor.Bind(Run.TextProperty, new Binding("RigeDesde"));
        rige.Inlines.Add(rigeValor);
        derecha.Children.Add(rige);

        // The caller gets the button, which is the root of the tree, and sets its DataContext to
        // activate all the bindings above.
        return boton;
    }
}
