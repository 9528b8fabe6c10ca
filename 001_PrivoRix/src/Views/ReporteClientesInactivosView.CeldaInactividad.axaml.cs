/*
 * Builds the inactive-clients report view: the constructor gives each instance a new view model,
 * and three static factories create cell controls in code. Their bindings use relative paths, so
 * each cell reads values such as DiasInactivo, EsCritico and TotalFacturas from whatever data
 * context it inherits. Colours come from named resources rather than fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteClientesInactivosView : UserControl
{
    public ReporteClientesInactivosView()
    {
        InitializeComponent();
        // Child controls inherit this view model as their data context unless a nearer one
        // replaces it.
        DataContext = new ReporteClientesInactivosViewModel();
    }

    // Inactivity cell: the same text, coloured by severity level.
    private static Control CrearCeldaDiasInactivo()
    {
        // A Panel overlays its children in one spot, so both text blocks share the same position
        // and their bound visibility decides what shows. If neither flag is true, the cell is
        // empty.
        var panel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };

        var textoCritico = new TextBlock { FontWeight = FontWeight.Bold };
        textoCritico.Bind(TextBlock.TextProperty, new Binding("DiasInactivo"));
        textoCritico.Bind(Visual.IsVisibleProperty, new Binding("EsCritico"));
        // The resource observable looks up TextoPeligro from where the block sits in the tree and
        // updates the brush if that resource changes.
        textoCritico.Bind(TextBlock.ForegroundProperty, textoCritico.GetResourceObservable("TextoPeligro"));
        panel.Children.Add(textoCritico);

        var textoAdvertencia = new TextBlock { FontWeight = FontWeight.Bold };
        textoAdvertencia.Bind(TextBlock.TextProperty, new Binding("DiasInactivo"));
        textoAdvertencia.Bind(Visual.IsVisibleProperty, new Binding("EsAdvertencia"));
        textoAdvertencia.Bind(TextBlock.ForegroundProperty, textoAdvertencia.GetResourceObservable("TextoAdvertencia"));
        panel.Children.Add(textoAdvertencia);

        return panel;
    }

    // Link-style button showing the invoice count.
    private static Control CrearCeldaFacturas()
    {
        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0)
        };
        // Styles can select this button by these class names.
        boton.Classes.Add("enlace");
        boton.Classes.Add("ver-facturas");
        ToolTip.SetTip(boton, "Ver facturas");

        var contenido = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        boton.Content = contenido;

        var textoNumero = new TextBlock { FontWeight = FontWeight.Bold };
        textoNumero.Bind(TextBlock.TextProperty, new Binding("TotalFacturas"));
        textoNumero.Bind(TextBlock.ForegroundProperty, textoNumero.GetResourceObservable("Acento"));
        contenido.Children.Add(textoNumero);

        // Fixed arrow glyph beside the count, smaller and centred vertically against the bold
        // number.
        var flecha = new TextBlock
        {
            Text = "↗",
            FontSize = 10
        };
        flecha.Bind(TextBlock.ForegroundProperty, flecha.GetResourceObservable("Acento"));
        flecha.VerticalAlignment = VerticalAlignment.Center;
        contenido.Children.Add(flecha);

        return boton;
    }

    // Bold, right-aligned total.
    private static Control CrearCeldaTotal()
    {
        var texto = new TextBlock { FontWeight = FontWeight.Bold };
        // No format string is given, so the text is the binding's default conversion of
        // TotalFacturado.
        texto.Bind(TextBlock.TextProperty, new Binding("TotalFacturado"));
        texto.HorizontalAlignment = HorizontalAlignment.Right;
        texto.VerticalAlignment = VerticalAlignment.Center;
        texto.Margin = new Thickness(6, 0, 6, 0);
        return texto;
    }
}
