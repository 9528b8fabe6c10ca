/*
 * Builds three small control trees for the terrain configuration view: a status pill bound to the
 * TefEstado properties, a row showing name, type and an operational status pill, and a horizontal
 * strip of four action buttons. Each Build method returns a new tree on every call, and its
 * bindings have no explicit source, so they read from the data context the host gives the returned
 * control. Only Build_8 uses the service provider, to resolve its two icon resources.
 */
#nullable enable annotations
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConfigTerrenoView : UserControl
{
    private partial class XamlClosure_58
    {
        /// <summary>
        /// The service provider is not used here; every visual value except the fixed sizes comes
        /// from the three bindings.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            // The padding is 8 horizontal and 2 vertical, and the corner radius is 9, so the label
            // draws as a rounded pill; the left margin of 6 separates it from whatever sits beside
            // it.
            return new Border
            {
                [!Border.BackgroundProperty] = new Binding("TefEstadoColor"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(6, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("TefEstadoCorto"),
                    [!TextBlock.ForegroundProperty] = new Binding("TefEstadoTexto"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                }
            };
        }

        /// <summary>
        /// The serviceProvider argument is ignored; the row depends only on the Nombre, Tipo and
        /// OpEstado bindings.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            // The star column takes all width left after the auto column is sized to the status
            // pill, so the pill keeps its full width at the right edge.
            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto)
                },
                Margin = new Thickness(2, 4),
                Children =
                {
                    new StackPanel
                    {
                        // The Border below sets no column in the StackPanel, so the StackPanel
                        // stays in column 0, the star column.
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // Wrapping lets a long name grow onto more lines inside the star
                                // column instead of running under the pill.
                                [!TextBlock.TextProperty] = new Binding("Nombre"),
                                FontWeight = FontWeight.SemiBold,
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Classes = { "label" },
                                [!TextBlock.TextProperty] = new Binding("Tipo")
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        [!Border.BackgroundProperty] = new Binding("OpEstadoColor"),
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(8, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("OpEstadoCorto"),
                            [!TextBlock.ForegroundProperty] = new Binding("OpEstadoTexto"),
                            FontSize = 11,
                            FontWeight = FontWeight.SemiBold
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The service provider is needed for the two StaticResourceExtension lookups; because of
        /// the "as Geometry" cast, a resource that is not a Geometry leaves that icon's Data null.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Button
                    {
                        // An empty Binding sets Tag to the data context object itself, so each
                        // button carries the item it acts on; the second class name (it-subir,
                        // it-bajar, it-editar, it-quitar) is the only class that differs between
                        // the buttons.
                        Classes = { "fila", "it-subir" },
                        [!Control.TagProperty] = new Binding(),
                        [ToolTip.TipProperty] = "▲",
                        Content = new TextBlock { Text = "▲", FontSize = 12 }
                    },
                    new Button
                    {
                        Classes = { "fila", "it-bajar" },
                        [!Control.TagProperty] = new Binding(),
                        [ToolTip.TipProperty] = "▼",
                        Content = new TextBlock { Text = "▼", FontSize = 12 }
                    },
                    new Button
                    {
                        Classes = { "fila", "it-editar" },
                        [!Control.TagProperty] = new Binding(),
                        [ToolTip.TipProperty] = "Editar",
                        Content = new PathIcon
                        {
                            Data = new StaticResourceExtension("IconEditar").ProvideValue(serviceProvider) as Geometry,
                            Width = 14,
                            Height = 14
                        }
                    },
                    new Button
                    {
                        Classes = { "fila", "rojo", "it-quitar" },
                        [!Control.TagProperty] = new Binding(),
                        [ToolTip.TipProperty] = "Eliminar",
                        Content = new PathIcon
                        {
                            Data = new StaticResourceExtension("IconBasurero").ProvideValue(serviceProvider) as Geometry,
                            Width = 14,
                            Height = 14
                        }
                    }
                }
            };
        }
    }
}
