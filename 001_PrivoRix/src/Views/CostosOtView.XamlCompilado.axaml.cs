/*
 * Builds the visual for one row: a border with a bottom rule wraps a stack panel holding an
 * eleven-column grid of a button, text blocks, two text boxes, a check box and a bold total. Most
 * data-bound properties go through BindProperty, which wraps one property step in a compiled
 * binding and applies it to the target. The border brush and the button's Tag are bound inline
 * instead. All bindings share one context whose parent stack and ProvideTargetProperty must be set
 * before each ProvideValue call and restored afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using System;

namespace PrivoRix.Views
{
    public partial class CostosOtView : UserControl
    {
        private partial class XamlClosure_82
        {
            /// <summary>
            /// Returns the finished Border as the row's root; its controls get their values only
            /// through the bindings made here, not from direct assignment of data.
            /// </summary>
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var border = new Border();
                // The border is registered as the intermediate root and pushed as the outermost
                // parent, so extensions evaluated below see it as an ancestor until the matching
                // PopParent at the end.
                context.IntermediateRoot = border;
                context.PushParent(border);

                BindProperty(context, border, Border.BackgroundProperty, XamlIlHelpers.ceqe());
                // The target property is set only for the ProvideValue call and cleared right
                // after, so a later extension never reads a stale target.
                context.ProvideTargetProperty = Border.BorderBrushProperty;
                BindingBase borderBrush = new DynamicResourceExtension("BotonBorde").ProvideValue(context);
                context.ProvideTargetProperty = null;
                border.Bind(Border.BorderBrushProperty, borderBrush);
                // Thickness takes left, top, right, bottom, so only a 1-pixel bottom edge is
                // drawn, which separates stacked rows.
                border.BorderThickness = new Thickness(0, 0, 0, 1);
                border.Padding = new Thickness(8, 3, 8, 3);

                var panel = new StackPanel();
                border.Child = panel;

                var grid = new Grid();
                panel.Children.Add(grid);
                var columns = new ColumnDefinitions();
                // Capacity matches the eleven Add calls that follow, so the collection does not
                // grow while being filled.
                columns.Capacity = 11;
                columns.Add(new ColumnDefinition(30d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(64d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(86d, GridUnitType.Pixel));
                // The two star columns share whatever width the nine pixel columns leave: those
                // sum to 782, so in a 1000-pixel grid 218 remain, giving 2/3.3 of it (about 132.1)
                // here and about 85.9 to the next column. Below 782 pixels the star columns get
                // nothing.
                columns.Add(new ColumnDefinition(2d, GridUnitType.Star));
                columns.Add(new ColumnDefinition(1.3d, GridUnitType.Star));
                columns.Add(new ColumnDefinition(58d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(90d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(112d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(112d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(90d, GridUnitType.Pixel));
                columns.Add(new ColumnDefinition(140d, GridUnitType.Pixel));
                grid.ColumnDefinitions = columns;

                var detailButton = new Button();
                grid.Children.Add(detailButton);
                Grid.SetColumn(detailButton, 0);
                detailButton.Classes.Add("plano");
                detailButton.Classes.Add("chev");
                // The button is pushed as parent around this ProvideValue so the extension
                // resolves against it, then popped before the binding is applied.
                context.PushParent(detailButton);
                context.ProvideTargetProperty = Control.TagProperty;
                // A compiled binding with no path binds to the data context itself, so the
                // button's Tag holds the row's whole item.
                CompiledBinding tagBinding = new CompiledBindingExtension().ProvideValue(context);
                context.ProvideTargetProperty = null;
                context.PopParent();
                detailButton.Bind(Control.TagProperty, tagBinding);
                detailButton.Padding = new Thickness(4, 1, 4, 1);
                ToolTip.SetTip(detailButton, "Ver el detalle de la OT");
                detailButton.Content = new TextBlock { Text = "▸" };

                var numberText = new TextBlock();
                grid.Children.Add(numberText);
                Grid.SetColumn(numberText, 1);
                // From here each column's control is placed with Grid.SetColumn; column indexes
                // must stay within the 0 to 10 range defined above.
                BindProperty(context, numberText, TextBlock.TextProperty, XamlIlHelpers.ceqg());
                numberText.FontWeight = FontWeight.SemiBold;
                numberText.VerticalAlignment = VerticalAlignment.Center;
                numberText.Margin = new Thickness(4, 0, 4, 0);

                var dateText = new TextBlock();
                grid.Children.Add(dateText);
                Grid.SetColumn(dateText, 2);
                BindProperty(context, dateText, TextBlock.TextProperty, XamlIlHelpers.ceqi());
                dateText.FontSize = 11.5;
                dateText.Classes.Add("label");
                dateText.VerticalAlignment = VerticalAlignment.Center;
                dateText.Margin = new Thickness(4, 0, 4, 0);

                // The description column stacks two text blocks vertically, the second smaller and
                // styled with the label class.
                var descriptionPanel = new StackPanel();
                grid.Children.Add(descriptionPanel);
                Grid.SetColumn(descriptionPanel, 3);
                descriptionPanel.VerticalAlignment = VerticalAlignment.Center;
                descriptionPanel.Margin = new Thickness(4, 0, 4, 0);

                var descriptionText = new TextBlock();
                descriptionPanel.Children.Add(descriptionText);
                BindProperty(context, descriptionText, TextBlock.TextProperty, XamlIlHelpers.ceqk());
                descriptionText.TextWrapping = TextWrapping.Wrap;
                descriptionText.FontSize = 12;

                var detailText = new TextBlock();
                descriptionPanel.Children.Add(detailText);
                BindProperty(context, detailText, TextBlock.TextProperty, XamlIlHelpers.ceqm());
                detailText.FontSize = 11;
                detailText.Classes.Add("label");

                var clientText = new TextBlock();
                grid.Children.Add(clientText);
                Grid.SetColumn(clientText, 4);
                BindProperty(context, clientText, TextBlock.TextProperty, XamlIlHelpers.ceqo());
                clientText.FontSize = 11.5;
                clientText.TextWrapping = TextWrapping.Wrap;
                clientText.VerticalAlignment = VerticalAlignment.Center;
                clientText.Margin = new Thickness(4, 0, 4, 0);

                var quantityText = new TextBlock();
                grid.Children.Add(quantityText);
                Grid.SetColumn(quantityText, 5);
                BindProperty(context, quantityText, TextBlock.TextProperty, XamlIlHelpers.ceqq());
                quantityText.HorizontalAlignment = HorizontalAlignment.Right;
                quantityText.VerticalAlignment = VerticalAlignment.Center;
                quantityText.Margin = new Thickness(4, 0, 4, 0);

                var amountText = new TextBlock();
                grid.Children.Add(amountText);
                Grid.SetColumn(amountText, 6);
                BindProperty(context, amountText, TextBlock.TextProperty, XamlIlHelpers.ceqs());
                amountText.HorizontalAlignment = HorizontalAlignment.Right;
                amountText.VerticalAlignment = VerticalAlignment.Center;
                amountText.Margin = new Thickness(4, 0, 4, 0);

                var firstCostBox = new TextBox();
                grid.Children.Add(firstCostBox);
                Grid.SetColumn(firstCostBox, 7);
                firstCostBox.Classes.Add("costo");
                // The two text boxes share the costo class, so their look comes from styles
                // matching that class rather than from local settings.
                BindProperty(context, firstCostBox, TextBox.TextProperty, XamlIlHelpers.ceqv());

                var secondCostBox = new TextBox();
                grid.Children.Add(secondCostBox);
                Grid.SetColumn(secondCostBox, 8);
                secondCostBox.Classes.Add("costo");
                BindProperty(context, secondCostBox, TextBox.TextProperty, XamlIlHelpers.ceqy());

                var checkBox = new CheckBox();
                grid.Children.Add(checkBox);
                Grid.SetColumn(checkBox, 9);
                BindProperty(context, checkBox, ToggleButton.IsCheckedProperty, XamlIlHelpers.cerb());
                checkBox.HorizontalAlignment = HorizontalAlignment.Center;

                var totalText = new TextBlock();
                grid.Children.Add(totalText);
                Grid.SetColumn(totalText, 10);
                BindProperty(context, totalText, TextBlock.TextProperty, XamlIlHelpers.cerd());
                totalText.FontWeight = FontWeight.SemiBold;
                totalText.HorizontalAlignment = HorizontalAlignment.Right;
                totalText.VerticalAlignment = VerticalAlignment.Center;
                totalText.Margin = new Thickness(4, 0, 4, 0);
                // The total's foreground gets its own binding, separate from its text.
                BindProperty(context, totalText, TextBlock.ForegroundProperty, XamlIlHelpers.cerf());

                // Pops the border pushed at the start, leaving the context's parent stack as it
                // was on entry.
                context.PopParent();
                return border;
            }

            /// <summary>
            /// Binds one property of target to a single-step path built from propertyInfo, using
            /// the shared context so the binding sees the right parent and target property.
            /// </summary>
            private static void BindProperty(XamlIlContext.Context<CostosOtView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo propertyInfo)
            {
                // The path has exactly one property step, read through an accessor that follows
                // INotifyPropertyChanged, so changes raised by the source reach the bound control.
                var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(propertyInfo, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                // Push and pop bracket ProvideValue so the target is the current parent only
                // during this call; skipping PopParent would leave it on the stack for every later
                // binding in Build_2.
                context.PushParent(target);
                context.ProvideTargetProperty = property;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                context.PopParent();
                // The binding is applied after the context is restored, so the Bind call does not
                // depend on the context's state.
                target.Bind(property, binding);
            }
        }
    }
}
