/*
 * Builds the content of a view from code: a static entry routine for initializing the control,
 * plus factory methods that each create a small tree of controls and bind it to the current data
 * context through compiled property paths. Build_1 makes a title-and-description block, Build_2 an
 * empty wrap panel, Build_3 an input field with a label, a text box, a drop-down and a hint, and
 * Build_4 a single warning line. Every factory ignores its service provider and returns a new,
 * unparented control tree on each call.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace PrivoRix.Views {
    public partial class ProductosMedidaView : global::Avalonia.Controls.UserControl {
        /// <summary>
        /// If hst holds a delegate, it is called with the view and nothing else runs; otherwise hsw
        /// gets the view along with a root service provider made from a null parent provider.
        /// </summary>
        private static void hsx(global::PrivoRix.Views.ProductosMedidaView a) {
            var b = hst;
            if (b != null) {
                ((global::System.Action<object>)b)((object)a); return;
            }
            hsw(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3((global::System.IServiceProvider)null), a);
        }

        private class XamlClosure_202 {
            /// <summary>
            /// Each given property is added in order as one path step, read through an
            /// INotifyPropertyChanged accessor, so a change raised at any step updates the bound
            /// value.
            /// </summary>
            private static CompiledBindingExtension BindingTo(params IPropertyInfo[] path) {
                var builder = new CompiledBindingPathBuilder();
                foreach (var property in path) {
                    builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return new CompiledBindingExtension(builder.Build());
            }

            public static object Build_1(IServiceProvider serviceProvider) {
                var panel = new StackPanel {
                    Spacing = 1,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // The whole block's opacity follows a data-context value, which dims the title and
                // the description together.
                panel.Bind(Visual.OpacityProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvc()));

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddve()));
                title.FontWeight = FontWeight.SemiBold;
                // A long title is cut to one line with an ellipsis, while the description below
                // wraps onto more lines.
                title.TextTrimming = TextTrimming.CharacterEllipsis;

                var description = new TextBlock();
                panel.Children.Add(description);
                description.Classes.Add("label");
                description.FontSize = 11.5;
                description.Bind(TextBlock.TextProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvg()));
                description.TextWrapping = TextWrapping.Wrap;

                return panel;
            }

            public static object Build_2(IServiceProvider serviceProvider) {
                return new WrapPanel();
            }

            public static object Build_3(IServiceProvider serviceProvider) {
                var panel = new StackPanel {
                    Spacing = 3,
                    Margin = new Thickness(0, 0, 12, 8),
                    MinWidth = 150
                };

                var label = new TextBlock();
                panel.Children.Add(label);
                label.Classes.Add("label");
                label.Bind(TextBlock.TextProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvs()));

                var valueBox = new TextBox();
                panel.Children.Add(valueBox);
                // The text box and the combo box are bound to the same ddvv path, so typing in one
                // or picking in the other writes to the same value; ddvx and ddwb decide which of
                // the two is shown.
                valueBox.Bind(TextBox.TextProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvv()));
                valueBox.Bind(Visual.IsVisibleProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvx()));
                valueBox.TextAlignment = TextAlignment.Right;

                var optionsBox = new ComboBox();
                panel.Children.Add(optionsBox);
                optionsBox.Bind(ItemsControl.ItemsSourceProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvz()));
                optionsBox.Bind(SelectingItemsControl.SelectedItemProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddvv()));
                optionsBox.Bind(Visual.IsVisibleProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddwb()));
                optionsBox.HorizontalAlignment = HorizontalAlignment.Stretch;

                var hint = new TextBlock();
                panel.Children.Add(hint);
                hint.Classes.Add("hint");
                hint.FontSize = 11;
                hint.Bind(TextBlock.TextProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddwd()));
                // Visibility uses a two-step path: the ddwd value first, then brfa read from that
                // value.
                hint.Bind(Visual.IsVisibleProperty, BindingTo(CompiledAvaloniaXaml.XamlIlHelpers.ddwd(), CompiledAvaloniaXaml.XamlIlHelpers.brfa()));

                return panel;
            }

            public static object Build_4(IServiceProvider serviceProvider) {
                var warning = new TextBlock();
                // The binding has no path, so it shows the data context itself, formatted with a
                // leading bullet.
                warning.Bind(TextBlock.TextProperty, new CompiledBindingExtension { StringFormat = "• {0}" });
                warning.TextWrapping = TextWrapping.Wrap;
                // The brush comes from an observable on the resource key, so it follows that
                // resource if it changes while the control is in use.
                warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("TextoAdvertencia"));
                warning.FontWeight = FontWeight.SemiBold;
                warning.Margin = new Thickness(0, 0, 0, 3);
                return warning;
            }
        }
    }
}
