/*
 * Builds, in code, four small control trees for a dashboard view: a KPI row card, an edit button,
 * a rounded badge and a progress bar with a percentage label. Each Build method takes the service
 * provider passed in for the template and returns a new root control on every call. Values that
 * depend on the item, such as text, colours, font weight and progress, are bound through BindTo,
 * while sizes, spacing and shapes are fixed numbers. Build_37 instead binds its Tag with an empty
 * compiled binding.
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

namespace PrivoRix.Views
{
    public partial class TablerosView : UserControl
    {
        private partial class XamlClosure_262
        {
            /// <summary>
            /// Builds a path with a single property step. The accessor follows property-change
            /// notifications, so the target refreshes when the source raises PropertyChanged for
            /// that property. ProvideValue needs the caller's service provider so the binding is
            /// created for the current template context.
            /// </summary>
            private static CompiledBinding BindTo(IServiceProvider serviceProvider, IPropertyInfo property)
            {
                var path = new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
            }

            /// <summary>
            /// The card is a two-column grid. The star column takes the remaining width for the
            /// stacked title and caption, and the Auto column is only as wide as the value text.
            /// </summary>
            public static object? Build_36(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.dfas()));
                border.CornerRadius = new CornerRadius(6, 6, 6, 6);
                border.Padding = new Thickness(6, 4, 6, 4);
                border.Margin = new Thickness(0, 1, 0, 1);

                var grid = new Grid();
                border.Child = grid;
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                };
                // Keeps 8 units between the text stack and the value so a long title cannot touch
                // the number.
                grid.ColumnSpacing = 8;

                var texts = new StackPanel();
                grid.Children.Add(texts);
                texts.Spacing = 1;

                var title = new TextBlock();
                texts.Children.Add(title);
                title.Bind(TextBlock.TextProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.dfav()));
                title.FontSize = 12;
                // The title's weight is bound rather than fixed, so emphasis can differ from row
                // to row.
                title.Bind(TextBlock.FontWeightProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.dfax()));
                // Wrapping lets a long title grow the card's height instead of squeezing the Auto
                // value column.
                title.TextWrapping = TextWrapping.Wrap;

                var caption = new TextBlock();
                texts.Children.Add(caption);
                caption.Bind(TextBlock.TextProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.dfbh()));
                // Puts the caption under any style selector for the "label" class. The local
                // FontSize set next still takes priority over a style setter.
                caption.Classes.Add("label");
                caption.FontSize = 10.5;

                var value = new TextBlock();
                grid.Children.Add(value);
                // Column 1 is the Auto column, so the value sits right-aligned beside the text
                // stack.
                Grid.SetColumn(value, 1);
                value.Bind(TextBlock.TextProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.dfaz()));
                value.Bind(TextBlock.ForegroundProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.dfbb()));
                value.FontWeight = FontWeight.Bold;
                value.FontSize = 12;
                value.VerticalAlignment = VerticalAlignment.Center;

                return border;
            }

            public static object? Build_37(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("azul");
                button.Classes.Add("kpi-abrir");
                // An empty compiled binding has no path, so Tag holds the whole data item rather
                // than one of its properties.
                button.Bind(Control.TagProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));
                button.Padding = new Thickness(10, 3, 10, 3);
                button.Margin = new Thickness(4, 2, 4, 2);
                ToolTip.SetTip(button, "Abrir para editar");

                var icon = new PathIcon();
                button.Content = icon;
                // If the resource is not a Geometry, the `as` cast gives null and the icon stays
                // empty instead of throwing.
                icon.Data = new StaticResourceExtension("IconEditar").ProvideValue(serviceProvider) as Geometry;
                icon.Width = 13;
                icon.Height = 13;

                return button;
            }

            public static object? Build_38(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drmj()));
                // A radius of 9 with 2 units of vertical padding around 11-point text rounds the
                // ends into a pill shape.
                border.CornerRadius = new CornerRadius(9, 9, 9, 9);
                border.Padding = new Thickness(8, 2, 8, 2);
                border.Margin = new Thickness(6, 0, 6, 0);
                // Left alignment keeps the badge at content width instead of stretching across its
                // cell.
                border.HorizontalAlignment = HorizontalAlignment.Left;
                border.VerticalAlignment = VerticalAlignment.Center;

                var text = new TextBlock();
                border.Child = text;
                text.Bind(TextBlock.TextProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drml()));
                text.Bind(TextBlock.ForegroundProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drmn()));
                text.FontSize = 11;
                text.FontWeight = FontWeight.Bold;

                return border;
            }

            public static object? Build_39(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                };
                grid.ColumnSpacing = 6;
                grid.Margin = new Thickness(8, 0, 8, 0);
                grid.VerticalAlignment = VerticalAlignment.Center;

                var progress = new ProgressBar();
                grid.Children.Add(progress);
                progress.Bind(ProgressBar.ValueProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drnb()));
                // With the default Minimum of 0, the bound value reads as a percentage. For
                // example, 45 fills 45 percent of the 80-unit bar.
                progress.Maximum = 100;
                progress.Height = 6;
                progress.MinHeight = 6;
                // Local minimums of 0 width and 6 height stop a larger styled minimum from
                // overriding the fixed 80 by 6 size.
                progress.MinWidth = 0;
                progress.Width = 80;
                progress.Bind(ProgressBar.ForegroundProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drnd()));
                progress.VerticalAlignment = VerticalAlignment.Center;

                var percent = new TextBlock();
                grid.Children.Add(percent);
                Grid.SetColumn(percent, 1);
                percent.Bind(TextBlock.TextProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drnf()));
                percent.FontSize = 11.5;
                percent.FontWeight = FontWeight.Bold;
                // Uses the same path as the bar's Foreground, so the bar and its percentage always
                // share one colour.
                percent.Bind(TextBlock.ForegroundProperty, BindTo(serviceProvider, CompiledAvaloniaXaml.XamlIlHelpers.drnd()));

                return grid;
            }
        }
    }
}
