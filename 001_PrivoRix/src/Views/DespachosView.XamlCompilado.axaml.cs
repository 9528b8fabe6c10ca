/*
 * Builds the cell contents for a list view entirely in code, without markup. Build_8 stacks up to
 * four pieces. The first is a status pill whose colour classes and text come from bindings. The
 * second is a fixed red "Doc. anulado" badge, and the third and fourth are a faded detail line and
 * a warning line; the last three are shown only when their visibility bindings allow it. Build_9
 * and Build_10 each return one trimmed text cell. All bindings go through CreateBinding with the
 * service provider passed in by the caller.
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

namespace PrivoRix.Views
{
    public partial class DespachosView : UserControl
    {
        private partial class XamlClosure_86
        {
            /// <summary>
            /// Chains the given property infos into one compiled path, in the order passed, so two
            /// infos make a nested path where the second is read from the value of the first. Each
            /// step uses an INotifyPropertyChanged accessor, so the bound value refreshes when the
            /// source raises a change notification.
            /// </summary>
            private static BindingBase CreateBinding(IServiceProvider serviceProvider, params IPropertyInfo[] properties)
            {
                var builder = new CompiledBindingPathBuilder();
                foreach (var property in properties)
                {
                    builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                // ProvideValue receives the caller's service provider, which gives the binding the
                // context of the element being built.
                return new CompiledBindingExtension(builder.Build()).ProvideValue(serviceProvider);
            }

            public static object Build_8(IServiceProvider serviceProvider)
            {
                var stackPanel = new StackPanel
                {
                    Spacing = 2.0,
                    Margin = new Thickness(8.0, 3.0, 8.0, 3.0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var border = new Border();
                stackPanel.Children.Add(border);
                border.Classes.Add("pill");
                // Each colour class has its own two-step path, and all five share the same first
                // step. The border carries a class only while that binding's value is true. If
                // several values are true together, all of those classes apply at once.
                border.BindClass("ambar", CreateBinding(serviceProvider, XamlIlHelpers.cfpy(), XamlIlHelpers.bzma()), null);
                border.BindClass("azul", CreateBinding(serviceProvider, XamlIlHelpers.cfpy(), XamlIlHelpers.bzmc()), null);
                border.BindClass("verde", CreateBinding(serviceProvider, XamlIlHelpers.cfpy(), XamlIlHelpers.bzme()), null);
                border.BindClass("rojo", CreateBinding(serviceProvider, XamlIlHelpers.cfpy(), XamlIlHelpers.bzmg()), null);
                border.BindClass("gris", CreateBinding(serviceProvider, XamlIlHelpers.cfpy(), XamlIlHelpers.bzmi()), null);
                var textBlock = new TextBlock();
                border.Child = textBlock;
                textBlock.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqa()));

                var anuladoBorder = new Border();
                stackPanel.Children.Add(anuladoBorder);
                anuladoBorder.Classes.Add("pill");
                // This badge's colour is fixed. Only its IsVisible binding decides whether it
                // appears.
                anuladoBorder.Classes.Add("rojo");
                anuladoBorder.Bind(Visual.IsVisibleProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqc()));
                ToolTip.SetTip(anuladoBorder, "Tiene documentos anulados");
                anuladoBorder.Child = new TextBlock { Text = "Doc. anulado" };

                var detalleText = new TextBlock();
                stackPanel.Children.Add(detalleText);
                detalleText.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqe()));
                // The detail line is smaller and at 75% opacity, which keeps it below the pill in
                // emphasis.
                detalleText.FontSize = 10.5;
                detalleText.Opacity = 0.75;
                detalleText.Bind(Visual.IsVisibleProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqg()));

                var avisoText = new TextBlock();
                stackPanel.Children.Add(avisoText);
                avisoText.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqi()));
                avisoText.FontSize = 10.5;
                // The colour comes from a resource observable rather than a fixed brush, so it
                // follows the "TextoPeligro" resource if that resource changes.
                avisoText.Bind(TextBlock.ForegroundProperty, avisoText.GetResourceObservable("TextoPeligro"));
                avisoText.Bind(Visual.IsVisibleProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqk()));

                return stackPanel;
            }

            /// <summary>
            /// The same path feeds both Text and the tooltip. This keeps the full value readable
            /// when CharacterEllipsis shortens it inside the 8-pixel side margins.
            /// </summary>
            public static object Build_9(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqm()));
                textBlock.FontSize = 12.0;
                textBlock.Margin = new Thickness(8.0, 0.0, 8.0, 0.0);
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.Bind(ToolTip.TipProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqm()));
                return textBlock;
            }

            /// <summary>
            /// Identical in layout to Build_9. Only the bound property differs.
            /// </summary>
            public static object Build_10(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqq()));
                textBlock.FontSize = 12.0;
                textBlock.Margin = new Thickness(8.0, 0.0, 8.0, 0.0);
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.Bind(ToolTip.TipProperty, CreateBinding(serviceProvider, XamlIlHelpers.cfqq()));
                return textBlock;
            }
        }
    }
}
