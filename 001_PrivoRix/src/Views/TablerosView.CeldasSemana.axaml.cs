/*
 * Builds the week board's visuals in code rather than in markup. Each control binds to properties
 * of its DataContext by name, so those names must match the view-model objects supplied at run
 * time. A board row lays out a fixed-width header and a one-row strip of week cells. The row's
 * ItemsControl calls CrearCeldaSemana once per CeldaSemana item through its item template. Each
 * cell then lists its cards with the "TarjetaSemana" template looked up from this view's
 * resources.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    private Control CrearEncabezadoDia()
    {
        var panel = new Panel
        {
            Height = 32
        };

        // The panel is 32 tall and the vertical margin is 3 on each side, so the badge is 26 tall;
        // a corner radius of 13 (half of 26) gives it round pill ends. The horizontal margin of 12
        // leaves the badge narrower than the header.
        var insigniaHoy = new Border
        {
            CornerRadius = new CornerRadius(13),
            Background = new ImmutableSolidColorBrush(0xFFE5484D),
            Margin = new Thickness(12, 3, 12, 3)
        };
        insigniaHoy.Bind(Visual.IsVisibleProperty, new Binding("EsHoy"));
        panel.Children.Add(insigniaHoy);

        var titulo = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        // Adds the "hoy" style class while EsHoy is true and removes it when it turns false, so
        // styles can restyle today's title over the red badge.
        titulo.BindClass("hoy", new Binding("EsHoy"), null);
        panel.Children.Add(titulo);

        return panel;
    }

    private Control CrearFilaTablero()
    {
        var fila = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // A resource observable, unlike a one-time lookup, updates the brush whenever the
        // "LineaSuave" resource changes, such as on a theme switch.
        fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(190, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            MinHeight = 74
        };
        fila.Child = rejilla;

        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(4, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        rejilla.Children.Add(cabecera);

        // Sits in column 0 by default, so it fills the 4-pixel strip and shows the row's Color.
        var barraColor = new Border();
        barraColor.Bind(Border.BackgroundProperty, new Binding("Color"));
        cabecera.Children.Add(barraColor);

        var textos = new StackPanel
        {
            Margin = new Thickness(10, 8, 8, 8),
            Spacing = 2
        };
        Grid.SetColumn(textos, 1);
        cabecera.Children.Add(textos);

        var nombre = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        textos.Children.Add(nombre);

        // Long descriptions are cut to three lines with an ellipsis, and the tooltip, bound to the
        // same text, shows it in full.
        var descripcion = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        descripcion.Bind(Visual.IsVisibleProperty, new Binding("TieneDescripcion"));
        descripcion.Classes.Add("label");
        descripcion.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
        textos.Children.Add(descripcion);

        var detalle = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.7
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        textos.Children.Add(detalle);

        var celdas = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<CeldaSemana>((_, _) => CrearCeldaSemana())
        };
        Grid.SetColumn(celdas, 1);
        celdas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celdas"));
        rejilla.Children.Add(celdas);

        return fila;
    }

    private Control CrearCeldaSemana()
    {
        var celda = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(4, 5, 4, 0)
        };
        celda.Classes.Add("cal-celda");
        // An empty Binding binds Tag to the DataContext itself, so code holding the control can
        // reach its CeldaSemana.
        celda.Bind(Control.TagProperty, new Binding());
        celda.Bind(Border.BorderBrushProperty, celda.GetResourceObservable("LineaSuave"));

        var tarjetas = new ItemsControl
        {
            ItemTemplate = this.FindResource("TarjetaSemana") as IDataTemplate
        };
        tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tarjetas"));
        celda.Child = tarjetas;

        return celda;
    }
}
