/*
 * Builds, in code, two row layouts for the products view and binds them to data. Build_5 makes a
 * bordered three-column row and Build_6 makes a bordered two-line entry. Each text block gets its
 * text through CrearEnlace, which turns a property descriptor from a helper into a compiled
 * binding. The border brushes follow the "LineaSuave" resource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace PrivoRix.Views;

/// <summary>
/// Vista de productos por medida.
/// </summary>
public partial class ProductosMedidaView : UserControl
{
    private partial class XamlClosure_202
    {
        /// <summary>
        /// Builds one row with a top rule. The star column gets whatever width the 150 and 130
        /// pixel columns leave. For example, a 500 pixel row leaves 220 pixels for the first
        /// column.
        /// </summary>
        public static object Build_5(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 4.0, 0.0, 4.0)
            };
            // Binding to the resource observable rather than reading the brush once means the line
            // colour follows later changes to "LineaSuave" that are visible from this border.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LineaSuave"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1.0, GridUnitType.Star),
                    new ColumnDefinition(150.0, GridUnitType.Pixel),
                    new ColumnDefinition(130.0, GridUnitType.Pixel)
                }
            };
            border.Child = grid;

            var textoPrincipal = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(textoPrincipal);
            // No column is set here, so this text stays in column 0, where the ellipsis trims text
            // that overflows the star width.
            textoPrincipal.Bind(TextBlock.TextProperty, CrearEnlace(XamlIlHelpers.ddwn()));

            var textoColumna1 = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };
            grid.Children.Add(textoColumna1);
            // Without this attached column index the text would overlap the first column in column
            // 0.
            Grid.SetColumn(textoColumna1, 1);
            textoColumna1.Bind(TextBlock.TextProperty, CrearEnlace(XamlIlHelpers.ddwp()));

            var textoColumna2 = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(textoColumna2);
            Grid.SetColumn(textoColumna2, 2);
            textoColumna2.Bind(TextBlock.TextProperty, CrearEnlace(XamlIlHelpers.ddwr()));

            return border;
        }

        /// <summary>
        /// Builds one entry with a bottom rule: a semibold title stacked 1 pixel above a smaller
        /// secondary line.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                Padding = new Thickness(2.0, 6.0, 2.0, 6.0)
            };
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LineaSuave"));

            var stackPanel = new StackPanel
            {
                Spacing = 1.0
            };
            border.Child = stackPanel;

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            stackPanel.Children.Add(titulo);
            titulo.Bind(TextBlock.TextProperty, CrearEnlace(XamlIlHelpers.ddxt()));

            var etiqueta = new TextBlock
            {
                FontSize = 11.5
            };
            // The "label" class lets style selectors defined elsewhere restyle this text.
            etiqueta.Classes.Add("label");
            stackPanel.Children.Add(etiqueta);
            etiqueta.Bind(TextBlock.TextProperty, CrearEnlace(XamlIlHelpers.ddxv()));

            return border;
        }

        /// <summary>
        /// Builds a one-step path whose accessor listens for INotifyPropertyChanged, so the bound
        /// text refreshes whenever the source raises a change for that property.
        /// </summary>
        private static CompiledBindingExtension CrearEnlace(IPropertyInfo propiedad)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }
    }
}
