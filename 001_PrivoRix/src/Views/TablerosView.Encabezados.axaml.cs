/*
 * Builds the controls for a table header: a one-row grid that lays header cells side by side at
 * equal width, and centered text cells that show their data item. Both builders receive a service
 * provider they don't use and return the control as an object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    private static class HeaderTemplates
    {
        public static object BuildHeaderPanel(IServiceProvider serviceProvider)
        {
            var panel = new UniformGrid();
            // With one row, the grid places every child in its own equal-width column on a single
            // line.
            panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return panel;
        }

        public static object BuildHeaderCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // A pathless Binding binds Text to the cell's DataContext itself, so each header value
            // is displayed directly.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            textBlock.Classes.Add("gt-h");
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            textBlock.Margin = new Thickness(0.0, 8.0, 0.0, 8.0);
            return textBlock;
        }
    }
}
