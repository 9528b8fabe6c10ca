/*
 * Builds, in code, the contents of grid cells: small horizontal panels of flat icon buttons and a
 * text block, each bound to properties of the row's data context. Every button goes through
 * BotonFila, so all of them share styling and carry the row in Tag. Icons come from Icono, which
 * resolves path geometry by resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Transformation;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    // Celda del estado de pago: marca de documento, PDF y ficha completa.
    internal static Control CeldaEstadoPago()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 2, 4, 2) };
        var doc = Icono("IconDocumentoTexto", 13);
        doc.Opacity = 0.65;
        doc.Margin = new Thickness(4, 0, 4, 0);
        // Visibility and tooltip both bind to the row, so rows without a document show no mark,
        // but the PDF and record buttons remain.
        doc.Bind(Visual.IsVisibleProperty, new Binding("TieneDocumento"));
        doc.Bind(ToolTip.TipProperty, new Binding("DocumentoResumen"));
        panel.Children.Add(doc);
        panel.Children.Add(BotonFila("ep-pdf", "El estado de pago en PDF", "IconImprimir", 12));
        panel.Children.Add(BotonFila("ep-ficha", "Abrir: factura, pago, documentos e historial", "IconChevronDer", 12));
        return panel;
    }

    internal static Control CeldaTexto()
    {
        var texto = new TextBlock { FontSize = 12, Padding = new Thickness(4, 2, 4, 2) };
        texto.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        return texto;
    }

    // Entregado a obra = consumo: ver cada movimiento y devolver lo que sobró.
    internal static Control CeldaMovimientos()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 1, 4, 1) };
        panel.Children.Add(BotonFila("mo-lupa", "Ver cada movimiento: de dónde vino, quién, cuándo", "IconBuscar", 12));
        var devolver = BotonFila("mo-devolver", "Devolver a la Despensa o al taller (material malo o que sobró)", "IconCajaFlechaArriba", 12);
        // The return button only appears for rows whose PuedeDevolver is true; the rotation below
        // casts Content to PathIcon, which holds because BotonFila always sets an Icono as
        // content.
        devolver.Bind(Visual.IsVisibleProperty, new Binding("PuedeDevolver"));
        ((PathIcon)devolver.Content!).RenderTransform = TransformOperations.Parse("rotate(180deg)");
        panel.Children.Add(devolver);
        return panel;
    }

    internal static Control CeldaEditarQuitar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(4, 2, 4, 2) };
        panel.Children.Add(BotonFila("ga-editar", "Corregir", "IconEditar", 12));
        panel.Children.Add(BotonFila("ga-quitar", "Quitar (si salió de bodega, vuelve al stock)", "IconQuitar", 11));
        return panel;
    }

    internal static Control PanelHorizontal()
        => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

    // Botón plano de fila: el Tag lleva la fila completa para el manejador.
    private static Button BotonFila(string clase, string tip, string recurso, double tam)
    {
        var b = new Button { Padding = new Thickness(6, 3, 6, 3), Content = Icono(recurso, tam) };
        b.Classes.Add("icono");
        b.Classes.Add("plano");
        // Apart from the tooltip, the per-action class such as ep-pdf or ga-quitar is the only
        // thing telling these buttons apart, since they share the same look and the same Tag.
        b.Classes.Add(clase);
        // An empty Binding binds to the DataContext itself, so Tag holds the whole row object
        // rather than one of its properties.
        b.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(b, tip);
        return b;
    }

    private static PathIcon Icono(string recurso, double tam)
    {
        var icono = new PathIcon { Width = tam, Height = tam };
        // Binding to the resource observable lets Data resolve once the icon can reach the
        // resource and follow later changes to it.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(recurso));
        return icono;
    }
}
