/*
 * Builds, in code, the Avalonia control trees for two kinds of settings row: a numeric row with a
 * slider and a text row with a multi-line box. Each method returns a StackPanel whose bindings
 * name properties by path, so they resolve against whatever DataContext the panel later receives.
 * The rows share a caption, a hint that shows only when HasHint is true, and the item's Width. The
 * IServiceProvider argument is never used.
 */
namespace PrivoRix.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class ConfigTiendaView : UserControl
    {
        private partial class XamlClosure_63
        {
            // Numeric setting: caption, slider with its value beside it, optional hint.
            public static object Build_3(IServiceProvider _)
            {
                var newRoot = new StackPanel();
                newRoot.Spacing = 2;
                // Width comes from the bound item, so each setting chooses its own width; the
                // right and bottom margin separate it from neighbouring items.
                newRoot.Bind(Layoutable.WidthProperty, new Binding("Width"));
                newRoot.Margin = new Thickness(0, 0, 14, 12);

                var label = new TextBlock();
                label.Classes.Add("label");
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                newRoot.Children.Add(label);

                // The star column gives the slider whatever the fixed 52-pixel value column
                // leaves, so a 300-wide row gives the slider 248.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(52, GridUnitType.Pixel))
                    }
                };
                newRoot.Children.Add(grid);

                var slider = new Slider();
                grid.Children.Add(slider);
                Grid.SetColumn(slider, 0);
                slider.Bind(RangeBase.MinimumProperty, new Binding("Minimum"));
                slider.Bind(RangeBase.MaximumProperty, new Binding("Maximum"));
                // Step drives the tick spacing and both change sizes, so with snapping on the
                // value lands only on ticks; with Minimum 0 and Step 5, the value can be 0, 5, 10
                // and so on.
                slider.Bind(Slider.TickFrequencyProperty, new Binding("Step"));
                slider.Bind(RangeBase.SmallChangeProperty, new Binding("Step"));
                slider.Bind(RangeBase.LargeChangeProperty, new Binding("Step"));
                slider.IsSnapToTickEnabled = true;
                slider.Bind(RangeBase.ValueProperty, new Binding("NumericValue"));

                var valueText = new TextBlock();
                grid.Children.Add(valueText);
                Grid.SetColumn(valueText, 1);
                // The number is shown from ValueText rather than the slider value, so its
                // formatting comes from the bound item.
                valueText.Bind(TextBlock.TextProperty, new Binding("ValueText"));
                valueText.VerticalAlignment = VerticalAlignment.Center;
                valueText.HorizontalAlignment = HorizontalAlignment.Right;
                valueText.FontSize = 12;
                valueText.FontWeight = FontWeight.SemiBold;

                var hint = new TextBlock();
                newRoot.Children.Add(hint);
                hint.Classes.Add("hint");
                hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
                // When HasHint is false the hint is hidden and takes no space in the panel.
                hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
                hint.TextWrapping = TextWrapping.Wrap;

                return newRoot;
            }

            // Multi-line text setting: caption, text box with placeholder, optional hint.
            public static object Build_4(IServiceProvider _)
            {
                var newRoot = new StackPanel();
                newRoot.Spacing = 4;
                newRoot.Bind(Layoutable.WidthProperty, new Binding("Width"));
                newRoot.Margin = new Thickness(0, 0, 14, 12);

                var label = new TextBlock();
                label.Classes.Add("label");
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                newRoot.Children.Add(label);

                var textBox = new TextBox();
                newRoot.Children.Add(textBox);
                textBox.Bind(TextBox.TextProperty, new Binding("TextValue"));
                textBox.Bind(TextBox.WatermarkProperty, new Binding("Placeholder"));
                // Enter inserts a newline here, and the fixed 84-pixel height with top alignment
                // keeps the text starting at the top.
                textBox.AcceptsReturn = true;
                textBox.TextWrapping = TextWrapping.Wrap;
                textBox.Height = 84;
                textBox.VerticalContentAlignment = VerticalAlignment.Top;

                var hint = new TextBlock();
                newRoot.Children.Add(hint);
                hint.Classes.Add("hint");
                hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
                // No wrapping is set here, so any wrapping for this hint must come from the hint
                // style class.
                hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));

                return newRoot;
            }
        }
    }
}
