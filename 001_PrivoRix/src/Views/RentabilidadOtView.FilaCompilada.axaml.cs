/*
 * Builds the visual tree for one row of a work-order profitability table, in code rather than
 * markup. The result is a Border that holds a StackPanel, which holds a ten-column Grid. Each cell
 * is bound by property name to the row's data context, so the same tree shows whichever item it is
 * given. Brushes looked up with GetResourceObservable follow the named resource, while the amber
 * pill background is a fixed static brush.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class RentabilidadOtView : UserControl
    {
        private partial class XamlClosure_220
        {
            // Fila de la tabla: una orden de trabajo con sus importes y avisos.
            public static object Build_4(IServiceProvider serviceProvider)
            {
                // Only the bottom edge gets a 1 px line, so stacked rows are separated by a single
                // rule with no doubled borders.
                var fila = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(8, 4, 8, 4)
                };
                // Binding to the resource observable rather than setting a brush once lets the
                // separator update whenever the "BotonBorde" resource resolves or changes.
                fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

                // The StackPanel sits between the border and the grid; only the grid is added to
                // it here.
                var contenido = new StackPanel();
                fila.Child = contenido;

                // The fixed widths are 30+90+66+60+100+100+110+60 = 616 px, and the rest is split
                // 2:1.3 between description and client. For example, a 949 px row leaves 333 px,
                // giving about 201.8 px to the description and 131.2 px to the client.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("30,90,66,2*,1.3*,60,100,100,110,60")
                };
                // Opacity is bound on the grid, not the border, so every cell dims together while
                // the row separator stays at full strength.
                grid.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
                contenido.Children.Add(grid);

                var botonDetalle = new Button
                {
                    Padding = new Thickness(4, 1, 4, 1),
                    Content = new TextBlock { Text = "▸" }
                };
                // Column 0 is the 30 px column, sized for this small chevron button.
                Grid.SetColumn(botonDetalle, 0);
                botonDetalle.Classes.Add("plano");
                botonDetalle.Classes.Add("chev");
                // A Binding with no path binds Tag to the data context itself, so anything reading
                // the button's Tag receives the whole row object, not one of its fields.
                botonDetalle.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(botonDetalle, "Ver el detalle de la OT");
                grid.Children.Add(botonDetalle);

                var fecha = new TextBlock
                {
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(fecha, 1);
                fecha.Bind(TextBlock.TextProperty, new Binding("FechaTexto"));
                fecha.Classes.Add("label");
                grid.Children.Add(fecha);

                var numero = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(numero, 2);
                numero.Bind(TextBlock.TextProperty, new Binding("NumeroOt"));
                grid.Children.Add(numero);

                // A WrapPanel lets the warning pills follow the description text and drop to the
                // next line when the proportional column is narrow.
                var descripcionPanel = new WrapPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(descripcionPanel, 3);
                grid.Children.Add(descripcionPanel);

                var descripcion = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
                descripcionPanel.Children.Add(descripcion);

                // Text colour follows the "TextoAdvertencia" resource, but the background is taken
                // once from a static palette value.
                var textoSinRevisar = new TextBlock { Text = "sin revisar" };
                textoSinRevisar.Bind(TextBlock.ForegroundProperty, textoSinRevisar.GetResourceObservable("TextoAdvertencia"));
                var pildoraSinRevisar = new Border
                {
                    Background = PrivoRix.ViewModels.Paleta.FondoAmbar,
                    Child = textoSinRevisar
                };
                pildoraSinRevisar.Classes.Add("pill");
                // The pill is shown only while SinRevisar is true, so rows whose cost was reviewed
                // show no amber marker.
                pildoraSinRevisar.Bind(Visual.IsVisibleProperty, new Binding("SinRevisar"));
                ToolTip.SetTip(pildoraSinRevisar, "Nadie revisó el costo de esta línea");
                descripcionPanel.Children.Add(pildoraSinRevisar);

                // This pill is outlined rather than filled and uses the same border resource as
                // the row separator.
                var pildoraSinMateriales = new Border
                {
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = "sin materiales" }
                };
                pildoraSinMateriales.Classes.Add("pill");
                pildoraSinMateriales.Bind(Border.BorderBrushProperty, pildoraSinMateriales.GetResourceObservable("BotonBorde"));
                // The pill's visibility follows SinMateriales, so it appears independently of the
                // "sin revisar" pill; both can show at once.
                pildoraSinMateriales.Bind(Visual.IsVisibleProperty, new Binding("SinMateriales"));
                ToolTip.SetTip(pildoraSinMateriales, "Mano de obra: no lleva repuestos");
                descripcionPanel.Children.Add(pildoraSinMateriales);

                // Client text wraps within its proportional column, so long names make the row
                // taller instead of being clipped.
                var cliente = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(cliente, 4);
                cliente.Bind(TextBlock.TextProperty, new Binding("Cliente"));
                grid.Children.Add(cliente);

                // Hours and the money columns are right-aligned so their digits line up down the
                // table.
                var horas = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(horas, 5);
                horas.Bind(TextBlock.TextProperty, new Binding("HorasTexto"));
                grid.Children.Add(horas);

                var ingreso = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(ingreso, 6);
                ingreso.Bind(TextBlock.TextProperty, new Binding("IngresoTexto"));
                grid.Children.Add(ingreso);

                // The cost column uses the "label" class and a smaller font, matching the date
                // column's styling.
                var costo = new TextBlock
                {
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(costo, 7);
                costo.Bind(TextBlock.TextProperty, new Binding("CostoTexto"));
                costo.Classes.Add("label");
                grid.Children.Add(costo);

                var margen = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(margen, 8);
                margen.Bind(TextBlock.TextProperty, new Binding("MargenTexto"));
                // Margin amount and margin percentage both bind Foreground to ColorMargen, so the
                // two always share the colour the item supplies.
                margen.Bind(TextBlock.ForegroundProperty, new Binding("ColorMargen"));
                grid.Children.Add(margen);

                var margenPorcentaje = new TextBlock
                {
                    FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(margenPorcentaje, 9);
                margenPorcentaje.Bind(TextBlock.TextProperty, new Binding("MargenPorcentajeTexto"));
                margenPorcentaje.Bind(TextBlock.ForegroundProperty, new Binding("ColorMargen"));
                grid.Children.Add(margenPorcentaje);

                // The outer Border is returned as the row's root; the grid and pills are reachable
                // only through it.
                return fila;
            }
        }
    }
}
