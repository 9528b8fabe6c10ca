/*
 * Builds the visual pieces of the price comparison table: a brush that draws a provider's vector
 * logo from its JSON path data, plus two cell templates for price and price date. The logo brush
 * is cached per provider GUID in a static dictionary shared by every view instance. The cells hold
 * no data; their text and visibility come from bindings that resolve against each row's
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class ComparadorPreciosView : UserControl
{
    // Cache de brushes generados para los logos, indexados por GUID de proveedor.
    // Un único brush por proveedor se comparte entre todas las filas que lo usan.
    private static readonly Dictionary<string, IBrush?> _cacheLogoPrecios = new();

    private static IBrush? LogoPreciosBrush(string bg, string bgOscuro, object? logo,
        string proveedorGuid = "")
    {
        // Actualmente los logos se almacenan como JSON de vectores de ruta.
        // Los falsos backgrounds (bg != Transparent) se eliminan siempre que el color coincida exactamente.
        if (logo is not string json || string.IsNullOrWhiteSpace(json))
            return new SolidColorBrush(Color.Parse("#F0F0F0"));

        // The cache is checked only after the JSON test, so a provider with no logo gets a new
        // grey brush on every call; grey fallbacks are never stored.
        if (proveedorGuid.Length > 0 && _cacheLogoPrecios.TryGetValue(proveedorGuid, out var cached))
            return cached;

        try
        {
            VectorLogoData? data = JsonSerializer.Deserialize<VectorLogoData>(json);
            if (data?.Paths == null || data.Paths.Count == 0)
                return new SolidColorBrush(Color.Parse("#F0F0F0"));

            // All path data is joined into one geometry, e.g. "M0 0L1 1" and "M2 2L3 3" become "M0
            // 0L1 1 M2 2L3 3", for the two branches below that paint everything in a single
            // colour.
            var geometria = StreamGeometry.Parse(string.Join(" ", data.Paths.Select(p => p.D)));
            Drawing drawing;

            // When bg is a real colour and every path's fill equals it ignoring case (e.g. bg
            // "#FFFFFF", fills "#ffffff"), the whole shape is painted with bgOscuro instead of
            // that same colour.
            if (!VectorLogoData.ParseHexColor(bg).Equals(Colors.Transparent) &&
                data.Paths.All(path => string.Equals(path.Fill, bg, StringComparison.OrdinalIgnoreCase)))
            {
                drawing = new GeometryDrawing
                {
                    Geometry = geometria,
                    Brush = new SolidColorBrush(Color.Parse(bgOscuro))
                };
            }

            else if (data.Paths.Count == 1)
            {
                drawing = new GeometryDrawing
                {
                    Geometry = geometria,
                    Brush = new SolidColorBrush(VectorLogoData.ParseHexColor(data.Paths[0].Fill))
                };
            }

            else
            {
                // With several paths of different fills, each path is parsed on its own so it
                // keeps its own colour inside the group.
                var grupo = new DrawingGroup();
                foreach (var path in data.Paths)
                {
                    grupo.Children.Add(new GeometryDrawing
                    {
                        Brush = new SolidColorBrush(VectorLogoData.ParseHexColor(path.Fill)),
                        Geometry = StreamGeometry.Parse(path.D)
                    });
                }
                drawing = grupo;
            }

            var vb = new DrawingBrush
            {
                Drawing = drawing,
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
            // An empty GUID, the default, disables caching, so the brush is rebuilt on each call.
            if (proveedorGuid.Length > 0)
                _cacheLogoPrecios[proveedorGuid] = vb;
            return vb;
        }
        catch (JsonException)
        {
            return new SolidColorBrush(Color.Parse("#F0F0F0"));
        }
    }

    // Celda de precio: texto normal o resaltado cuando es el mejor precio.
    private static Control CrearCeldaPrecio()
    {
        // A plain Panel stacks both TextBlocks in the same spot; the complementary bindings
        // NoEsMejorPrecio and EsMejorPrecio decide which one shows.
        var panel = new Panel { Margin = new Thickness(8, 0, 8, 0) };

        var precio = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        precio.Bind(TextBlock.TextProperty, new Binding("PrecioFormateado"));
        precio.Bind(Visual.IsVisibleProperty, new Binding("NoEsMejorPrecio"));
        panel.Children.Add(precio);

        var mejorPrecio = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        mejorPrecio.Bind(TextBlock.TextProperty, new Binding("PrecioFormateado"));
        mejorPrecio.Bind(Visual.IsVisibleProperty, new Binding("EsMejorPrecio"));
        // The dynamic resource lets the highlight colour follow theme changes; only the best-price
        // text gets it.
        mejorPrecio[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoExito");
        panel.Children.Add(mejorPrecio);

        return panel;
    }

    // Celda de fecha del precio con aviso de antigüedad.
    private static Control CrearCeldaFecha()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var fecha = new TextBlock { FontSize = 12 };
        fecha.Bind(TextBlock.TextProperty, new Binding("FechaFormateada"));
        panel.Children.Add(fecha);

        // The warning line sits under the date in the StackPanel and appears only when
        // EsPrecioAntiguo is true.
        var aviso = new TextBlock { FontSize = 10.5 };
        aviso.Bind(TextBlock.TextProperty, new Binding("AvisoAntiguedad"));
        aviso.Bind(Visual.IsVisibleProperty, new Binding("EsPrecioAntiguo"));
        aviso[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoAdvertencia");
        ToolTip.SetTip(aviso, "Este precio tiene más de 6 meses: puede estar desactualizado");
        panel.Children.Add(aviso);

        return panel;
    }
}
