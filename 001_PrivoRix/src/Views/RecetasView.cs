/*
 * Builds three item layouts in code: a five-column row with a bound name, an editable amount, two
 * bound captions and a remove button; an empty WrapPanel; and a small button with bound text. Each
 * Build method passes its service provider to two shared helpers, which turn compiled bindings
 * into live bindings on the new controls. Both buttons carry their data context in Tag, so the
 * clicked control carries the item it stands for.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class RecetasView : UserControl
{
    private partial class XamlClosure_214
    {
        public static object Build_11(IServiceProvider serviceProvider)
        {
            // Column 0 ("*") takes whatever width the four Auto columns leave. The 6-unit bottom
            // margin adds space below the row.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            };

            // CharacterEllipsis cuts a long name with an ellipsis instead of pushing the Auto
            // columns out of view.
            TextBlock nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            BindToDataProperty(nameText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.dhfm(), serviceProvider);
            grid.Children.Add(nameText);

            // With its fixed width, column 1 comes to 102 units (90 plus the 8 and 4 side margins)
            // whatever amount is typed.
            TextBox amountBox = new TextBox
            {
                Width = 90.0,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(8.0, 0.0, 4.0, 0.0)
            };
            Grid.SetColumn(amountBox, 1);
            // A TextBox Text binding is two-way by default, so edits write back to the bound
            // property.
            BindToDataProperty(amountBox, TextBox.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.dhfp(), serviceProvider);
            grid.Children.Add(amountBox);

            // MinWidth keeps column 2 at least 30 units wide even when the caption is empty.
            TextBlock firstCaption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 30.0
            };
            firstCaption.Classes.Add("label");
            Grid.SetColumn(firstCaption, 2);
            BindToDataProperty(firstCaption, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.dhfs(), serviceProvider);
            grid.Children.Add(firstCaption);

            TextBlock secondCaption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10.0, 0.0, 10.0, 0.0)
            };
            secondCaption.Classes.Add("label");
            Grid.SetColumn(secondCaption, 3);
            BindToDataProperty(secondCaption, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.dhfu(), serviceProvider);
            grid.Children.Add(secondCaption);

            Button removeButton = new Button
            {
                Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
            };
            removeButton.Classes.Add("icono");
            removeButton.Classes.Add("plano");
            removeButton.Classes.Add("quitar-sub");
            Grid.SetColumn(removeButton, 4);
            // Binds Tag to the row's whole data item, not to one of its properties.
            BindTagToDataContext(removeButton, serviceProvider);
            ToolTip.SetTip(removeButton, "Quitar");

            PathIcon removeIcon = new PathIcon
            {
                Width = 11.0,
                Height = 11.0
            };
            // Binding to the resource observable makes Data follow "IconQuitar" as it is found
            // from this icon's place in the tree, and it updates if that resource changes.
            removeIcon.Bind(PathIcon.DataProperty, removeIcon.GetResourceObservable("IconQuitar"));
            removeButton.Content = removeIcon;
            grid.Children.Add(removeButton);

            return grid;
        }

        public static object Build_12(IServiceProvider serviceProvider)
        {
            // Returns a new WrapPanel with no children on every call.
            return new WrapPanel();
        }

        public static object Build_13(IServiceProvider serviceProvider)
        {
            Button button = new Button
            {
                Margin = new Thickness(0.0, 0.0, 6.0, 6.0),
                Padding = new Thickness(8.0, 3.0, 8.0, 3.0)
            };
            button.Classes.Add("plano");
            button.Classes.Add("elegir-sub");
            BindTagToDataContext(button, serviceProvider);

            TextBlock text = new TextBlock
            {
                FontSize = 12.0
            };
            BindToDataProperty(text, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.cpur(), serviceProvider);
            button.Content = text;

            return button;
        }

        /// <summary>
        /// The one-step path reads source through an INotifyPropertyChanged accessor, so the target
        /// refreshes when the item raises a change for that property.
        /// </summary>
        private static void BindToDataProperty(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source, IServiceProvider serviceProvider)
        {
            CompiledBindingExtension binding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            target.Bind(property, binding.ProvideValue(serviceProvider));
        }

        private static void BindTagToDataContext(Control target, IServiceProvider serviceProvider)
        {
            // A compiled binding with no path targets the data context itself.
            target.Bind(Control.TagProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));
        }
    }
}
