/*
 * Builds and wires the interactive parts of a detail list: a circular mark button, shown through a
 * data template only for markable items, and summary cards created in code whose data values all
 * come from bindings. The constructor registers handlers on the panel itself, so clicks and taps
 * bubbling up from any row reach one place. Each handler walks up the visual ancestors of the
 * event source to find the owning button, grid row or bordered row, reads the ItemDetalle from its
 * Tag or DataContext, and then calls that item's callbacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

/// <summary>Lista de líneas de detalle.</summary>
public partial class PanelDetalle : UserControl
{
    public PanelDetalle()
    {
        InitializeComponent();
        // The final true (handledEventsToo) lets these handlers see events that an inner control
        // has already marked handled, so setting Handled in one panel handler does not stop the
        // others from running.
        AddHandler(Button.ClickEvent, OnClick, RoutingStrategies.Bubble, true);
        AddHandler(TappedEvent, OnPulsado, RoutingStrategies.Bubble, true);
        AddHandler(TappedEvent, OnTocada, RoutingStrategies.Bubble, true);
    }

    /// <summary>Plantilla del botón de marcar para las líneas marcables.</summary>
    internal static FuncDataTemplate<ItemDetalle> PlantillaMarca { get; } =
        new(i => i.EsMarcable, (it, _) => BotonMarca(it));

    private void OnClick(object? s, RoutedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        // The source is often the icon inside the button, so the nearest Button is searched from
        // the source upwards.
        var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        // Only buttons built by BotonMarca carry this class and hold the item in Tag. An item
        // without AlMarcar is ignored entirely, even when it is already done.
        if (boton?.Classes.Contains("marcar-detalle") == true
            && boton.Tag is ItemDetalle i && i.AlMarcar != null)
        {
            // Toggles the item: a done item calls the optional AlDesmarcar and becomes not done,
            // otherwise AlMarcar runs first. For example, Hecho false leads to AlMarcar(i) and
            // then Hecho true.
            if (i.Hecho) { i.AlDesmarcar?.Invoke(i); i.Hecho = false; }
            else { i.AlMarcar(i); i.Hecho = true; }
            e.Handled = true;
        }
    }

    /// <summary>Tocar una fila de la cuadrícula abre la línea.</summary>
    private void OnTocada(object? s, TappedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        // Materialised once because it is scanned both for a Button and for the enclosing
        // DataGridRow.
        var visuales = v.GetSelfAndVisualAncestors().ToList();
        if (visuales.Any(x => x is Button)) return;          // el botón ya actúa solo
        // The row's DataContext is the bound item, and rows bound to any other type are ignored.
        if (visuales.OfType<DataGridRow>().FirstOrDefault()?.DataContext is not ItemDetalle i) return;
        // Handled is set only when the item actually has a tap action.
        if (i.AlTocar is { } a) { a(); e.Handled = true; }
    }

    private void OnPulsado(object? s, TappedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        if (v.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;   // deja trabajar al botón
        // Rows drawn as a Border with class fila-detalle hold their item in Tag rather than in a
        // grid row's DataContext.
        var fila = v.GetSelfAndVisualAncestors().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("fila-detalle"));
        if (fila?.Tag is ItemDetalle i && i.AlTocar is { } a)
        {
            a(); e.Handled = true;
        }
    }

    /// <summary>Botón circular de marcar/desmarcar de cada fila de detalle.</summary>
    private static Control BotonMarca(ItemDetalle it)
    {
        // Both icons share one Panel and swap by visibility bound to Pendiente and Hecho on the
        // inherited data context, which is the item.
        var icoPend = new PathIcon
        {
            Width = 18, Height = 18, Opacity = 0.6,
            Classes = { "circulo" },
            Data = (Avalonia.Media.Geometry)Application.Current!.FindResource("CrmCirculo")!
        };
        icoPend.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("Pendiente"));

        var icoHecho = new PathIcon
        {
            Width = 18, Height = 18,
            Data = (Avalonia.Media.Geometry)Application.Current!.FindResource("CrmCheckCirculo")!
        };
        // A resource observable, so the done colour follows later resource or theme changes.
        icoHecho.Bind(PathIcon.ForegroundProperty, icoHecho.GetResourceObservable("TextoExito"));
        icoHecho.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("Hecho"));

        // Tag = it is what OnClick reads back to find the item, and the marcar-detalle class is
        // how it recognises this button.
        var boton = new Button
        {
            Width = 30, Height = 30, Classes = { "marcar-detalle" }, Tag = it,
            Content = new Panel { Children = { icoPend, icoHecho } }
        };
        ToolTip.SetTip(boton, "Marcar o desmarcar");

        return boton;
    }

    /// <summary>Ficha de resumen con icono, valor y título.</summary>
    internal static Control CrearFicha()
    {
        // All data values of the card come through bindings, so it works with any data context
        // exposing Filtra, Opacidad, Fondo, Color, Elegida, Icono, Valor and Titulo.
        var ficha = new Border
        {
            Classes = { "ficha" },
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 12),
            Margin = new Thickness(0, 0, 10, 10),
            MinHeight = 84,
            BoxShadow = BoxShadows.Parse("0 2 6 0 #26000000")
        };
        // BindClass adds the class while the bound value is true and removes it otherwise, letting
        // styles react to Filtra and Elegida.
        ficha.BindClass("filtra", new Avalonia.Data.Binding("Filtra"), null!);
        // An empty-path binding puts the whole data context into Tag.
        ficha.Bind(Control.TagProperty, new Avalonia.Data.Binding());
        ficha.Bind(Visual.OpacityProperty, new Avalonia.Data.Binding("Opacidad"));
        ficha.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("Fondo"));
        ficha.Bind(Border.BorderBrushProperty, new Avalonia.Data.Binding("Color"));
        ficha.BindClass("elegida", new Avalonia.Data.Binding("Elegida"), null!);

        // The icon and value share row 0, the star row absorbs the extra height from MinHeight 84,
        // and the title sits in the last row across both columns.
        var rejilla = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var icono = new PathIcon
        {
            Width = 22, Height = 22,
            VerticalAlignment = VerticalAlignment.Top
        };
        icono.Bind(PathIcon.DataProperty, new Avalonia.Data.Binding("Icono"));
        icono.Bind(PathIcon.ForegroundProperty, new Avalonia.Data.Binding("Color"));
        rejilla.Children.Add(icono);

        var valor = new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, -4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Column 1 is star-sized, so right alignment pushes the value to the card's right edge,
        // and trimming cuts long values with an ellipsis.
        Grid.SetColumn(valor, 1);
        valor.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Valor"));
        valor.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("Color"));
        rejilla.Children.Add(valor);

        var titulo = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 8, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(titulo, 2);
        Grid.SetColumnSpan(titulo, 2);
        titulo.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Titulo"));
        titulo.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("Color"));
        rejilla.Children.Add(titulo);

        ficha.Child = rejilla;
        return ficha;
    }
}
