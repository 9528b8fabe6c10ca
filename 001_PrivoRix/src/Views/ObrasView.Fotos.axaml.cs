/*
 * Builds, in code, the controls for a photo strip, a clickable photo thumbnail and a selection row
 * with a quantity box. Each factory is static, shares no state and returns a fresh control tree.
 * Most values come from bindings to properties of the data context, such as Miniature, EstActive
 * and QuantiteTexte.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ObrasView : UserControl
    {
        /// <summary>
        /// Returns an empty horizontal StackPanel with 8 px spacing; the caller adds the children.
        /// </summary>
        private static Control CreerPanneauPhotos()
        {
            var root = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            return root;
        }

        private static Control CreerMiniaturePhoto()
        {
            // A Binding with no path sets Tag to the data context object itself, so a click
            // handler can get the item from the button.
            var imgThumb = new Button
            {
                Classes = { "plano", "nt-foto" },
                [!Control.TagProperty] = new Binding(),
                Padding = new Thickness(0),
                [!ToolTip.TipProperty] = new Binding("Infobulle"),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            var thumbBorder = new Border { Classes = { "foto-mini" }, Width = 104, Height = 74 };
            var thumbPanel = new Panel();
            // The placeholder icon comes from the application resource "IconImagen", so
            // Application.Current must already exist; the "as" cast gives null if the resource is
            // not a Geometry.
            thumbPanel.Children.Add(new PathIcon
            {
                Data = Application.Current!.FindResource("IconImagen") as Avalonia.Media.Geometry,
                Width = 20,
                Height = 20,
                [!Visual.IsVisibleProperty] = new Binding("SansMiniature"),
                Opacity = 0.55
            });
            // The image is added after the icon, so in the Panel it draws on top; UniformToFill
            // crops it to fill the 104×74 border.
            thumbPanel.Children.Add(new Image
            {
                [!Image.SourceProperty] = new Binding("Miniature"),
                Stretch = Avalonia.Media.Stretch.UniformToFill
            });
            thumbBorder.Child = thumbPanel; imgThumb.Content = thumbBorder;
            return imgThumb;
        }

        private static Control CreerLigneSelection()
        {
            // The checkbox takes the remaining width in column "*", and the quantity area sizes to
            // its content in column "Auto".
            var chkGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            var chkActive = new CheckBox { [!ToggleButton.IsCheckedProperty] = new Binding("EstActive"), Margin = new Thickness(0, 1) };
            var textStack = new StackPanel { Spacing = 1 };
            var lblObraNom = new TextBlock { [!TextBlock.TextProperty] = new Binding("Nom"), TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
            var lblObraDate = new TextBlock { [!TextBlock.TextProperty] = new Binding("Description"), [!Visual.IsVisibleProperty] = new Binding("ADescription"), Classes = { "label" }, FontSize = 11 };
            textStack.Children.Add(lblObraNom);
            textStack.Children.Add(lblObraDate);
            chkActive.Content = textStack;
            chkGrid.Children.Add(chkActive);

            // This is bound to EstActive, the same property as the checkbox, so checking the item
            // shows the remaining text and the quantity box.
            var rightStack = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                [!Visual.IsVisibleProperty] = new Binding("EstActive"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var lblReste = new TextBlock { [!TextBlock.TextProperty] = new Binding("ResteTexte"), Classes = { "label" }, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            // TextBox.Text binds two-way by default, so typed text is written back to
            // QuantiteTexte.
            var txtQtePanier = new TextBox { [!TextBox.TextProperty] = new Binding("QuantiteTexte"), Width = 52, TextAlignment = TextAlignment.Right, Padding = new Thickness(6, 3), MinHeight = 0 };

            rightStack.Children.Add(lblReste);
            rightStack.Children.Add(txtQtePanier);
            chkGrid.Children.Add(rightStack);
            // The checkbox stays in the default column 0, and this stack goes in the Auto column
            // on the right.
            Grid.SetColumn(rightStack, 1);

            return chkGrid;
        }

    }
}
