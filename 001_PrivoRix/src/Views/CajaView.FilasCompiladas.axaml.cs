/*
 * Builds three row layouts as Grid controls whose TextBlocks show values from compiled bindings.
 * Each Build method first makes a grid with CrearFila, then calls CrearTexto once per column,
 * passing the property to bind and whether to right-align it. Build_9 also binds font weight
 * through EnlazarNegrita. Every binding goes through Enlace, which reads one property through an
 * INotifyPropertyChanged accessor, so each text follows change notifications for that property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CajaView : UserControl
    {
        private partial class XamlClosure_22
        {
            /// <summary>
            /// Builds a one-step path from the given property and sets no explicit source, so the
            /// binding resolves against the control's data context.
            /// </summary>
            private static CompiledBindingExtension Enlace(IPropertyInfo propiedad)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            /// <summary>
            /// Adds the TextBlock to the grid first, then sets its column (zero-based), text
            /// binding and 12.5 font size. Right alignment is applied only when alineadoDerecha is
            /// true; otherwise the default alignment stays. The TextBlock is returned so callers
            /// can add more bindings to it.
            /// </summary>
            private static TextBlock CrearTexto(Grid grid, int columna, IPropertyInfo propiedad, bool alineadoDerecha)
            {
                TextBlock texto = new TextBlock();
                grid.Children.Add(texto);
                Grid.SetColumn(texto, columna);
                texto.Bind(TextBlock.TextProperty, Enlace(propiedad));
                texto.FontSize = 12.5;
                if (alineadoDerecha)
                {
                    texto.TextAlignment = TextAlignment.Right;
                }
                return texto;
            }

            /// <summary>
            /// Takes a fresh binding from Enlace, so setting Converter here affects only this
            /// font-weight binding and not the text binding.
            /// </summary>
            private static void EnlazarNegrita(TextBlock texto, IPropertyInfo propiedad)
            {
                CompiledBindingExtension enlace = Enlace(propiedad);
                enlace.Converter = Converters.NegritaSi;
                texto.Bind(TextBlock.FontWeightProperty, enlace);
            }

            /// <summary>
            /// The grid gets exactly as many columns as definitions passed, in the same order. The
            /// 3-pixel top and bottom margin spaces consecutive rows apart.
            /// </summary>
            private static Grid CrearFila(params ColumnDefinition[] columnas)
            {
                Grid grid = new Grid();
                ColumnDefinitions definiciones = new ColumnDefinitions();
                definiciones.Capacity = columnas.Length;
                foreach (ColumnDefinition columna in columnas)
                {
                    definiciones.Add(columna);
                }
                grid.ColumnDefinitions = definiciones;
                grid.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
                return grid;
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                // The Auto column fits importe's text and the star column takes what is left, so
                // descripcion gives up width before importe does.
                Grid grid = CrearFila(
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));

                TextBlock descripcion = CrearTexto(grid, 0, XamlIlHelpers.buib(), false);
                // Both TextBlocks bind weight to the property from buie, so descripcion and
                // importe switch weight together.
                EnlazarNegrita(descripcion, XamlIlHelpers.buie());

                TextBlock importe = CrearTexto(grid, 1, XamlIlHelpers.buih(), true);
                EnlazarNegrita(importe, XamlIlHelpers.buie());

                return grid;
            }

            public static object Build_10(IServiceProvider serviceProvider)
            {
                // Three fixed columns use 240 pixels in total, so the star column gets the rest;
                // for example, a 400-pixel-wide row leaves 160 pixels for column 0.
                Grid grid = CrearFila(
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(60.0, GridUnitType.Pixel)));

                CrearTexto(grid, 0, XamlIlHelpers.buim(), false);
                CrearTexto(grid, 1, XamlIlHelpers.buip(), true);
                CrearTexto(grid, 2, XamlIlHelpers.buis(), true);
                CrearTexto(grid, 3, XamlIlHelpers.buiv(), true);

                return grid;
            }

            public static object Build_11(IServiceProvider serviceProvider)
            {
                // Here the fixed columns total 160 pixels, so a 400-pixel-wide row leaves 240
                // pixels for column 0.
                Grid grid = CrearFila(
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(100.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(60.0, GridUnitType.Pixel)));

                CrearTexto(grid, 0, XamlIlHelpers.bujc(), false);
                CrearTexto(grid, 1, XamlIlHelpers.bujf(), true);
                CrearTexto(grid, 2, XamlIlHelpers.buji(), true);

                return grid;
            }
        }
    }
}
