/*
 * Builds, in code rather than XAML, the controls that fill the cells of an order row: a photo
 * button, a deadline text, a button that opens the order's record, a status badge and a drawings
 * panel. Each factory returns a new control whose properties are bound by path to the row's data
 * context, so one factory serves every row. Item templates for photo thumbnails and drawing chips
 * call other factories once per item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.Services.Adjuntos;

namespace PrivoRix.Views;

public partial class MaestranzaView : UserControl
{
    // constructor: el de MaestranzaView.Eventos.axaml.cs

    private Control CrearBotonFotos()
    {
        var boton = new Button
        {
            Padding = new Thickness(0, 0, 0, 0),
            Margin = new Thickness(6, 3, 6, 3),
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("rv-fotos");
        // A Binding with no path targets the data context itself, so Tag holds the whole row
        // object for whatever reads the button's Tag.
        boton.Bind(Control.TagProperty, new Binding());
        // Hidden when TieneFotos is false, so a row without photos shows nothing in this cell.
        boton.Bind(Visual.IsVisibleProperty, new Binding("TieneFotos"));
        ToolTip.SetTip(boton, "Ver las fotos");

        var fotos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
            }),
            ItemTemplate = new FuncDataTemplate<Bitmap>((_, _) => CrearMiniaturaFoto()),
        };
        fotos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fotos"));
        boton.Content = fotos;

        return boton;
    }

    private Control CrearMiniaturaFoto()
    {
        var imagen = new Image
        {
            Stretch = Stretch.UniformToFill,
        };
        // Inside the template the data context is the Bitmap item itself, so the pathless binding
        // feeds it straight in as the image source.
        imagen.Bind(Image.SourceProperty, new Binding());

        // The fixed 48 by 36 frame with ClipToBounds crops what UniformToFill overflows: a 16:9
        // photo is scaled by max(48/16, 36/9) = 4 to 64 by 36, and 16 pixels of width are clipped.
        return new Border
        {
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            Width = 48,
            Height = 36,
            Child = imagen,
        };
    }

    private Control CrearTextoPlazo()
    {
        var texto = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Plazo"));
        // The colour is bound per row as well, so each deadline can show its own colour.
        texto.Bind(TextBlock.ForegroundProperty, new Binding("PlazoColor"));

        return texto;
    }

    private Control CrearBotonFicha()
    {
        var boton = new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 2, 4, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        boton.Classes.Add("azul");
        boton.Classes.Add("an-ficha");
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, "Abrir la ficha de la orden (análisis, planos e informe técnico)");

        // The as cast yields null if IconConsulta is missing or is not a Geometry, which leaves
        // the icon empty instead of throwing.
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
        var texto = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));

        var etiqueta = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 2, 9, 2),
            Margin = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = texto,
        };
        // Text, foreground and background all come from the row, so the badge's look follows its
        // state with no code here.
        etiqueta.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));

        return etiqueta;
    }

    private Control CrearPanelPlanos()
    {
        // A plain Panel places its children in the same space, so the "Sin planos" notice and the
        // list overlap; the SinPlanos binding decides whether the notice shows.
        var panel = new Panel
        {
            Margin = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var sinPlanos = new TextBlock
        {
            Text = "Sin planos",
            Opacity = 0.5,
            Margin = new Thickness(2, 2, 2, 2),
            FontSize = 12,
        };
        sinPlanos.Bind(Visual.IsVisibleProperty, new Binding("SinPlanos"));
        panel.Children.Add(sinPlanos);

        // MaxWidth 300 together with a WrapPanel makes the chips wrap onto new lines instead of
        // widening the column.
        var planos = new ItemsControl
        {
            MaxWidth = 300,
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<Adjunto>((_, _) => CrearChipAdjunto()),
        };
        planos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Planos"));
        panel.Children.Add(planos);

        return panel;
    }
}
