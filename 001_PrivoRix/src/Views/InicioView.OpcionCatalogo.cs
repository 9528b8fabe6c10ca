/*
 * Builds in code the control for one catalog entry: a button whose icon, title, subtitle and
 * optional note are bound by name to properties of the item in its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    private static object BuildCatalogOption()
    {
        var button = new Button();
        button.Classes.Add("opcion-catalogo");
        // A binding with no path binds to the data context itself, so the button's Tag holds the
        // whole item.
        button.Bind(Control.TagProperty, new Binding());
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));

        // The Auto column takes only the icon's width and the star column gets the rest, which
        // gives the subtitle a bounded width to wrap in.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
            }
        };
        button.Content = grid;

        var icon = new PathIcon();
        grid.Children.Add(icon);
        icon.Bind(PathIcon.DataProperty, new Binding("IconData"));
        icon.Width = 18;
        icon.Height = 18;
        icon.Margin = new Thickness(0d, 0d, 12d, 0d);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var texts = new StackPanel();
        grid.Children.Add(texts);
        // The icon stays in the default column 0, so the text sits to its right.
        Grid.SetColumn(texts, 1);
        texts.Spacing = 1d;

        var title = new TextBlock();
        texts.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 13;

        var subtitle = new TextBlock();
        texts.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("label");
        subtitle.FontSize = 11.5;
        subtitle.TextWrapping = TextWrapping.Wrap;

        var note = new TextBlock();
        texts.Children.Add(note);
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.FontSize = 11;
        note.FontStyle = FontStyle.Italic;
        // The note's text stays bound, but it is shown only while HasNote is true.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        note.Opacity = 0.7d;

        return button;
    }
}
