/*
 * Builds in code the visual tree for one board state column: a colour strip, a header row with a
 * colour-picker button, the state name and a count badge, an optional summary line, and a
 * scrollable card list with an empty-state message. Every shown value comes from bindings on the
 * column's DataContext, so the returned control shows nothing useful until an item is assigned.
 * The colour flyout lists Colores, using a panel and item template built by Build_8 and Build_9
 * from the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    private static partial class PlantillasDeTablero
    {
        /// <summary>Columna de un estado del tablero: franja de color, cabecera con el selector de color,
        /// el nombre y el contador, una línea de resumen y la lista de tarjetas (o «Nada aquí.» si está vacía).</summary>
        public static Control CrearColumnaDeEstado(IServiceProvider servicios)
        {
            var columna = new Border();
            columna.Classes.Add("columna");
            // Toggles the "destino" style class on and off as EsDestino changes.
            columna.BindClass("destino", new Binding("EsDestino"), null);
            // An empty Binding targets the DataContext itself, so Tag always holds the whole item
            // shown by this column.
            columna.Bind(Control.TagProperty, new Binding());

            // Rows hold the strip, header, summary and cards; the "*" row takes the remaining
            // height, which bounds the ScrollViewer so it scrolls instead of growing.
            var contenido = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            };
            columna.Child = contenido;

            // Franja con el color del estado
            var franja = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 4, 8),
            };
            franja.Bind(Border.BackgroundProperty, new Binding("Color.Acento"));
            // With no Grid.SetRow call, the strip stays in row 0.
            contenido.Children.Add(franja);

            // Cabecera: selector de color · nombre · contador
            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 0, 4, 2),
            };
            Grid.SetRow(cabecera, 1);
            contenido.Children.Add(cabecera);

            // The ARGB background has alpha zero, so only the round swatch set as Content is
            // visible.
            var botonColor = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 7, 0),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(botonColor, "Cambiar el color de este estado");
            cabecera.Children.Add(botonColor);

            var panelColores = new StackPanel
            {
                Spacing = 8,
                Width = 180,
            };
            var tituloColores = new TextBlock();
            tituloColores.Classes.Add("label");
            tituloColores.Bind(TextBlock.TextProperty, new Binding("Nombre") { StringFormat = "Color de «{0}»" });
            panelColores.Children.Add(tituloColores);

            // The template ignores its arguments and applies only to ColorWidget items; each
            // generated control relies on the DataContext Avalonia gives it.
            var colores = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)Build_8(servicios)),
                ItemTemplate = new FuncDataTemplate<ColorWidget>((_, _) => (Control?)Build_9(servicios)),
            };
            colores.Bind(ItemsControl.ItemsSourceProperty, new Binding("Colores"));
            panelColores.Children.Add(colores);

            // One flyout per column, opened below the button and aligned to its left edge.
            botonColor.Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = panelColores,
            };

            var muestra = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
            };
            muestra.Bind(Border.BackgroundProperty, new Binding("Color.Acento"));
            // The border brush follows the "LineaSuave" resource as an observable, looked up from
            // the swatch's place in the tree, so it updates if that resource changes.
            muestra.Bind(Border.BorderBrushProperty, muestra.GetResourceObservable("LineaSuave"));
            botonColor.Content = muestra;

            var nombre = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The name sits in the "*" column, so a long name is trimmed with an ellipsis instead
            // of pushing the badge off.
            Grid.SetColumn(nombre, 1);
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            nombre.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
            cabecera.Children.Add(nombre);

            var contador = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 1),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
            };
            Grid.SetColumn(contador, 2);
            // The badge uses Fondo and Borde, while the strip and swatch use Acento.
            contador.Bind(Border.BackgroundProperty, new Binding("Color.Fondo"));
            contador.Bind(Border.BorderBrushProperty, new Binding("Color.Borde"));
            var cantidad = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.Bold,
            };
            cantidad.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
            contador.Child = cantidad;
            cabecera.Children.Add(contador);

            // Resumen bajo la cabecera
            var resumen = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(29, 0, 0, 6),
            };
            Grid.SetRow(resumen, 2);
            resumen.Bind(TextBlock.TextProperty, new Binding("Resumen"));
            // When TieneResumen is false the block is hidden and its Auto row takes no height.
            resumen.Bind(Visual.IsVisibleProperty, new Binding("TieneResumen"));
            resumen.Classes.Add("label");
            contenido.Children.Add(resumen);

            // Tarjetas del estado
            var desplazamiento = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 6, 0, 0),
            };
            Grid.SetRow(desplazamiento, 3);
            contenido.Children.Add(desplazamiento);

            // The StackPanel lets the cards and the empty message stack and scroll together as one
            // block.
            var lista = new StackPanel();
            desplazamiento.Content = lista;

            var tarjetas = new ItemsControl();
            tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tarjetas"));
            lista.Children.Add(tarjetas);

            var vacio = new TextBlock
            {
                FontSize = 11.5,
                Text = "Nada aquí.",
                Opacity = 0.6,
                Margin = new Thickness(2, 4, 2, 4),
            };
            vacio.Classes.Add("label");
            // Visibility follows EstaVacio alone and is never derived from the Tarjetas items in
            // the view.
            vacio.Bind(Visual.IsVisibleProperty, new Binding("EstaVacio"));
            lista.Children.Add(vacio);

            return columna;
        }
    }
}
