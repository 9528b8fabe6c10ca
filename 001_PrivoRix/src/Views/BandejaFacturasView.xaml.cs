/*
 * Builds, in code rather than XAML, the visual tree for one invoice row of the tray and returns it
 * as an untyped object. The row is a three-column Grid holding an inventory button, a stacked
 * title and detail block, and the amount. Every value shown comes from bindings to the row's
 * DataContext, so the control needs an item with these property names before anything appears.
 * Nothing is stored between calls, so each call yields an independent row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class BandejaFacturasView : UserControl
{
    private partial class PlantillasBandeja
    {
        /// <summary>
        /// Fila de la bandeja: icono de inventario, título con marca de nuevo, detalle y valor a la derecha.
        /// </summary>
        public static object CrearFilaFactura(IServiceProvider serviceProvider)
        {
            // Only the middle column is Star, so the title block absorbs any lack of width while
            // the button and amount keep their natural size.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                Margin = new Thickness(0, 3, 0, 3)
            };

            // Botón con los iconos de inventario
            var boton = new Button
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            boton.Classes.Add("linea");
            // A Binding with no path binds to the DataContext itself, so the button's Tag holds
            // the whole row item.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Bind(Button.BackgroundProperty, new Binding("FondoInventario"));
            boton.Bind(ToolTip.TipProperty, new Binding("TooltipInventario"));

            // A Panel overlays its children in the same space, so both icons share one spot and
            // their visibility bindings decide which is seen; if both flags were true they would
            // draw on top of each other.
            var iconos = new Panel();

            // If Application.Current is null or the resource is missing or not a Geometry, Data
            // stays null and the icon draws nothing.
            var iconoInventario = new PathIcon
            {
                Data = Application.Current?.FindResource("IconInventario") as Geometry,
                Width = 13,
                Height = 13
            };
            iconoInventario.Bind(PathIcon.ForegroundProperty, new Binding("ColorIconoInventario"));
            iconoInventario.Bind(Visual.IsVisibleProperty, new Binding("AfectaInventario"));
            iconos.Children.Add(iconoInventario);

            var iconoNoInventario = new PathIcon
            {
                Data = Application.Current?.FindResource("IconNoInventario") as Geometry,
                Width = 13,
                Height = 13
            };
            iconoNoInventario.Bind(PathIcon.ForegroundProperty, new Binding("ColorIconoInventario"));
            iconoNoInventario.Bind(Visual.IsVisibleProperty, new Binding("NoAfectaInventario"));
            iconos.Children.Add(iconoNoInventario);

            boton.Content = iconos;
            fila.Children.Add(boton);

            // Título, marca de nuevo y detalle
            var textos = new StackPanel
            {
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textos, 1);

            var cabecera = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            // A horizontal StackPanel gives its children unlimited width, so without MaxWidth the
            // ellipsis would never trigger and a long title would push the "nuevo" mark away.
            var titulo = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            cabecera.Children.Add(titulo);

            var nuevo = new TextBlock
            {
                Text = "nuevo",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Paleta.Azul,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Hidden Avalonia controls take no layout space, so the title sits alone when EsNuevo
            // is false.
            nuevo.Bind(Visual.IsVisibleProperty, new Binding("EsNuevo"));
            cabecera.Children.Add(nuevo);

            textos.Children.Add(cabecera);

            var detalle = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.6,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
            // The same applies here: a row without a subtitle shrinks to the title line.
            detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneSubtitulo"));
            textos.Children.Add(detalle);

            fila.Children.Add(textos);

            // Valor a la derecha
            var valor = new TextBlock
            {
                FontSize = 12,
                Opacity = 0.8,
                VerticalAlignment = VerticalAlignment.Center
            };
            // This column is Auto, so the amount is never trimmed.
            Grid.SetColumn(valor, 2);
            valor.Bind(TextBlock.TextProperty, new Binding("Importe"));
            fila.Children.Add(valor);

            return fila;
        }
    }
}
