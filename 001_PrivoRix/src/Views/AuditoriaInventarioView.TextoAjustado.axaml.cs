/*
 * Builds a word-wrapping, vertically centred TextBlock whose text is bound to a given path.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace PrivoRix.Views
{
    public partial class AuditoriaInventarioView : UserControl
    {
        private static TextBlock BuildWrappedTextBlock(string bindingPath)
        {
            var root = new TextBlock();
            // With no explicit source, the binding resolves against the DataContext the block
            // inherits.
            root.Bind(TextBlock.TextProperty, new Binding(bindingPath));
            root.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            // Two-value Thickness: 7 left and right, 5 top and bottom.
            root.Margin = new Avalonia.Thickness(7, 5);
            root.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            return root;
        }
    }
}
