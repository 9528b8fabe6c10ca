/*
 * Builds, in code, two cell controls for the purchase-order view: an icon button tagged with its
 * row object and a rounded status badge whose background, text and text color bind to the row's
 * EstadoFondo, Estado and EstadoColor properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;


namespace PrivoRix.Views;

public partial class OrdenesCompraView : UserControl
{
    private Control CrearBotonAbrir()
    {
        var boton = new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 2, 4, 2),
        };
        boton.Classes.Add("azul");
        boton.Classes.Add("oc-abrir");
        // An empty Binding binds Tag to the whole DataContext, so the button carries the row
        // object it is shown for.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, "Abrir");

        boton.Content = new PathIcon
        {
            Data = this.FindResource("IconConsulta") as Geometry,
            Width = 13,
            Height = 13,
        };
        return boton;
    }

    private Control CrearEtiquetaEstado()
    {
        var etiqueta = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // These paths resolve against the DataContext inherited from the hosting cell, so each row
        // supplies its own colors.
        etiqueta.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));

        var texto = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));

        etiqueta.Child = texto;
        return etiqueta;
    }
}
