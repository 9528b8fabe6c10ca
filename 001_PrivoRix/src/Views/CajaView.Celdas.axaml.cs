/*
 * Builds, in code, the cells for this view's data grids: a remove button for income/expense rows,
 * a right-aligned amount, a status pill, and a pair of view and print buttons for closings. Each
 * cell binds its content to the row item it sits in. Commands and the CajaAbierta flag are reached
 * through the enclosing DataGrid's DataContext, using a shared relative-source binding. Icon
 * geometries come from resources looked up from this control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System.Text.Json;

namespace PrivoRix.Views;

public partial class CajaView : UserControl
{
    public CajaView() { InitializeComponent(); }

    /// <summary>
    /// Prefixes the path with "DataContext." and finds the nearest DataGrid ancestor, so a cell
    /// whose own DataContext is a row can still reach the grid's model. For example, "CajaAbierta"
    /// becomes DataContext.CajaAbierta on that grid.
    /// </summary>
    private static Binding EnlaceDelModelo(string ruta) =>
        new Binding("DataContext." + ruta)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        };

    private Control CrearBotonQuitarMovimiento()
    {
        var boton = new Button { Width = 24, Height = 24 };
        boton.Classes.Add("close-btn");
        ToolTip.SetTip(boton, "Eliminar este ingreso/egreso");
        // Visibility follows the row's EsEliminable, but enabling follows the grid model's
        // CajaAbierta. A removable row therefore still shows the button, disabled, when that flag
        // is false.
        boton.Bind(Button.IsVisibleProperty, new Binding("EsEliminable"));
        boton.Bind(Button.IsEnabledProperty, EnlaceDelModelo("CajaAbierta"));
        boton.Bind(Button.CommandProperty, EnlaceDelModelo("EliminarMovimientoCommand"));
        // A Binding with no path passes the row item itself as the command parameter, so the
        // command gets the row to act on.
        boton.Bind(Button.CommandParameterProperty, new Binding());

        var icono = new PathIcon { Width = 10, Height = 10, Opacity = 0.7 };
        // If the lookup does not yield a Geometry, the cast sets Data to null instead of throwing.
        icono.Data = this.FindResource("IconQuitar") as Geometry;
        boton.Content = icono;
        return boton;
    }

    private Control CrearCeldaImporte()
    {
        var texto = new TextBlock
        {
            Margin = new Thickness(10, 0, 10, 0),
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        texto.Bind(TextBlock.TextProperty, new Binding("ImporteTexto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("ImporteColor"));
        return texto;
    }

    private Control CrearPastillaEstado()
    {
        var pastilla = new Border();
        pastilla.Classes.Add("pill");
        // Background and foreground each pass Estado through their own converter, while the text
        // shows Estado unconverted.
        pastilla.Bind(Border.BackgroundProperty, new Binding("Estado") { Converter = PrivoRix.ViewModels.Converters.EstadoBg });

        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("Estado") { Converter = PrivoRix.ViewModels.Converters.EstadoFg });
        pastilla.Child = texto;
        return pastilla;
    }

    private Control CrearAccionesCierre()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(2, 0, 2, 0)
        };

        var botonVer = new Button
        {
            Padding = new Thickness(9, 3, 9, 3),
            FontSize = 11
        };
        ToolTip.SetTip(botonVer, "Ver el resumen y los movimientos de este cierre");
        // Works only inside a DataGrid whose DataContext exposes VerCierreCommand, and passes the
        // row as the parameter, like the remove button.
        botonVer.Bind(Button.CommandProperty, EnlaceDelModelo("VerCierreCommand"));
        botonVer.Bind(Button.CommandParameterProperty, new Binding());

        var contenidoVer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var iconoVer = new PathIcon();
        iconoVer.Classes.Add("btn-icon");
        iconoVer.Data = this.FindResource("IconConsulta") as Geometry;
        contenidoVer.Children.Add(iconoVer);
        contenidoVer.Children.Add(new TextBlock { Text = "Ver" });
        botonVer.Content = contenidoVer;
        panel.Children.Add(botonVer);

        var botonImprimir = new Button
        {
            Padding = new Thickness(9, 3, 9, 3),
            FontSize = 11
        };
        botonImprimir.Classes.Add("azul");
        ToolTip.SetTip(botonImprimir, "Imprimir el informe de este cierre");
        botonImprimir.Bind(Button.CommandProperty, EnlaceDelModelo("ImprimirCierreCommand"));
        botonImprimir.Bind(Button.CommandParameterProperty, new Binding());

        var contenidoImprimir = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // The print icon is sized here, while the Ver icon takes its look from the btn-icon class.
        var iconoImprimir = new PathIcon { Width = 11, Height = 11 };
        iconoImprimir.Data = this.FindResource("IconImprimir") as Geometry;
        contenidoImprimir.Children.Add(iconoImprimir);
        contenidoImprimir.Children.Add(new TextBlock { Text = "Imprimir" });
        botonImprimir.Content = contenidoImprimir;
        panel.Children.Add(botonImprimir);

        return panel;
    }
}
