/*
 * Builds three cell controls in code (a colored dot with a name, a colored value, and a
 * right-aligned colored error with a tooltip). Each binds to properties by path name, with no
 * explicit source, so the values come from whatever DataContext the control receives. Each method
 * returns new controls on every call, because an Avalonia control can have only one parent and
 * cannot be shared between cells.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace PrivoRix.Views
{
    public partial class MrpIIView : UserControl
    {
        // Celda del método: punto de color y nombre.
        private static Avalonia.Controls.StackPanel BuildMethodCell()
        {
            var panel = new Avalonia.Controls.StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 7,
                Margin = new Avalonia.Thickness(8, 0, 8, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            // A 10 by 10 border with corner radius 5 (half its size) draws as a filled circle.
            var dot = new Avalonia.Controls.Border { Width = 10, Height = 10, CornerRadius = new Avalonia.CornerRadius(5) };
            panel.Children.Add(dot);
            // The dot's fill comes from the context's "Brush" property, so its color is decided
            // per item.
            dot.Bind(Avalonia.Controls.Border.BackgroundProperty, new Binding("Brush"));

            var name = new Avalonia.Controls.TextBlock();
            panel.Children.Add(name);
            name.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Text"));
            name.FontWeight = Avalonia.Media.FontWeight.SemiBold;

            return panel;
        }

        // Celda del valor, con su color.
        private static Avalonia.Controls.TextBlock BuildValueCell()
        {
            var text = new Avalonia.Controls.TextBlock();
            // Paths are plain strings, so renaming a property breaks the binding without any
            // compile-time error.
            text.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Value"));
            text.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, new Binding("ValueBrush"));
            text.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            text.Margin = new Avalonia.Thickness(8, 0, 8, 0);
            text.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            return text;
        }

        // Celda del error, alineada a la derecha.
        private static Avalonia.Controls.TextBlock BuildErrorCell()
        {
            var text = new Avalonia.Controls.TextBlock();
            text.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Error"));
            text.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, new Binding("ErrorBrush"));
            text.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            text.Margin = new Avalonia.Thickness(8, 0, 8, 0);
            // Right alignment only takes effect when the cell is wider than the text.
            text.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            text.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Avalonia.Controls.ToolTip.SetTip(text, "Cuánto se equivocó en el total de las semanas que se escondieron para probarlo (promedio de hasta 3 tramos recientes)");
            return text;
        }
    }
}
