/*
 * Factory methods that each build one small control tree for a templated cell or list item and
 * return its root, keeping no state between calls. Every Binding path is relative, so it resolves
 * against whatever data context the host template gives the returned control. The IServiceProvider
 * argument is used only where a static resource must be looked up at build time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ComprasView : UserControl
    {
        private partial class XamlClosure_44
        {
            /// <summary>
            /// Builds a status pill: the "pill" class is always applied, and each of the four
            /// Estado flags adds or removes its own colour class as that flag changes, so styles
            /// keyed on those classes decide the colour; the tooltip and the label text come from
            /// two separate properties.
            /// </summary>
            public static object Build_20(global::System.IServiceProvider _)
            {
                Border border = new Border();
                border.Classes.Add("pill");
                border.BindClass("ambar", new Binding("Estado.EsAmbar"), null);
                border.BindClass("verde", new Binding("Estado.EsVerde"), null);
                border.BindClass("rojo", new Binding("Estado.EsRojo"), null);
                border.BindClass("gris", new Binding("Estado.EsGris"), null);
                border.Margin = new Thickness(8.0, 0.0, 8.0, 0.0);
                border.HorizontalAlignment = HorizontalAlignment.Left;
                border.Bind(ToolTip.TipProperty, new Binding("EstadoDescripcion"));

                TextBlock textBlock = new TextBlock();
                border.Child = textBlock;
                textBlock.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
                return border;
            }

            public static object Build_21(global::System.IServiceProvider _)
            {
                Border border = new Border();
                // Dynamic resources follow later changes to the resource, such as a theme switch,
                // so this background and both foregrounds below stay in step with the current
                // palette.
                border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SiiAmbarFondo"));
                border.CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0);
                border.Padding = new Thickness(10.0, 5.0, 10.0, 5.0);
                border.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);

                StackPanel stackPanel = new StackPanel();
                border.Child = stackPanel;
                stackPanel.Orientation = Orientation.Horizontal;
                stackPanel.Spacing = 8.0;

                PathIcon pathIcon = new PathIcon();
                stackPanel.Children.Add(pathIcon);
                // The icon geometry is looked up once, through the provider; if the resource is
                // not a Geometry, the cast yields null and the icon draws nothing.
                pathIcon.Data = new StaticResourceExtension("IconAlerta").ProvideValue(_) as Geometry;
                pathIcon.Width = 12.0;
                pathIcon.Height = 12.0;
                pathIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SiiAmbarTexto"));
                pathIcon.VerticalAlignment = VerticalAlignment.Center;

                TextBlock textBlock = new TextBlock();
                stackPanel.Children.Add(textBlock);
                // The path "." binds to the data context itself, so each item is shown as its own
                // text; wrapping lets long items grow taller instead of overflowing.
                textBlock.Bind(TextBlock.TextProperty, new Binding("."));
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.FontSize = 12.0;
                textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SiiAmbarTexto"));
                return border;
            }

            public static object Build_22(global::System.IServiceProvider _)
            {
                // TextBox text binds two-way by default, so edits typed here are written back to
                // the row's Codigo property; the next four editors follow the same pattern for
                // their own properties.
                TextBox textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding("Codigo"));
                textBox.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
                return textBox;
            }

            public static object Build_23(global::System.IServiceProvider _)
            {
                TextBox textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding("Descripcion"));
                textBox.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
                return textBox;
            }

            public static object Build_24(global::System.IServiceProvider _)
            {
                TextBox textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding("Cantidad"));
                // Right alignment is set here and on the next two editors, so Cantidad,
                // PrecioUnitario and Descuento values line up at their right edge.
                textBox.TextAlignment = TextAlignment.Right;
                textBox.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
                return textBox;
            }

            public static object Build_25(global::System.IServiceProvider _)
            {
                TextBox textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding("PrecioUnitario"));
                textBox.TextAlignment = TextAlignment.Right;
                textBox.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
                return textBox;
            }

            public static object Build_26(global::System.IServiceProvider _)
            {
                TextBox textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding("Descuento"));
                textBox.TextAlignment = TextAlignment.Right;
                textBox.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
                return textBox;
            }
        }
    }
}
