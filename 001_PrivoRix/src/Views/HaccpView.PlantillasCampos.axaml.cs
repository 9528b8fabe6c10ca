/*
 * The constructor loads the HaccpView markup, and four shared static FuncDataTemplates build
 * controls in code. Each control is bound by property name to whatever item the template is
 * applied to. Because the bindings use paths rather than types, any item that exposes the named
 * properties fits. Being static, each template instance is shared by every HaccpView instance and
 * by the rest of the assembly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class HaccpView : UserControl
    {
        public HaccpView() { InitializeComponent(); }

        // Editable entry field
        internal static readonly FuncDataTemplate<object> EditFieldTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            // MinHeight 26 keeps the box at a fixed lower height even while its text is empty.
            var textBox = new TextBox
            {
                Margin = new Thickness(4, 2, 4, 2),
                MinHeight = 26,
                Padding = new Thickness(6, 2, 6, 2)
            };
            // TextBox.Text binds two-way by default in Avalonia, so typing writes back to the
            // item's Value property.
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));
            return textBox;
        });

        // Row: label, hint and coloured value
        internal static readonly FuncDataTemplate<object> ValueRowTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            // The star column gives the label all leftover width, while the two Auto columns size
            // to the hint and value, pushing them to the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                Margin = new Thickness(0, 4, 0, 4)
            };

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // No Grid.Column is set on the label, so it sits in column 0.
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var hint = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The "hint" style class lets a stylesheet format this text; no font or colour is set
            // here.
            hint.Classes.Add("hint");
            Grid.SetColumn(hint, 1);
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            grid.Children.Add(hint);

            // MinWidth 50 with right alignment keeps short values lined up on the right across
            // rows.
            var value = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 50,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(value, 2);
            value.Bind(TextBlock.TextProperty, new Binding("DisplayValue"));
            // The colour comes from the item's ValueBrush, so the item, not the template, decides
            // how each value is tinted.
            value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
            grid.Children.Add(value);

            return grid;
        });

        // Wrapped line of text bound to the item itself
        internal static readonly FuncDataTemplate<object> NoteLineTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            var text = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 1)
            };
            // A Binding with no path binds to the DataContext itself, the item, so this suits
            // items that are plain strings.
            text.Bind(TextBlock.TextProperty, new Binding());
            return text;
        });

        // Coloured status label
        internal static readonly FuncDataTemplate<object> StatusLabelTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            // An 8-unit margin on each side separates the label from neighbouring content.
            var status = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Both the text and its colour come from the item, through StatusText and StatusBrush.
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            return status;
        });
    }
}
