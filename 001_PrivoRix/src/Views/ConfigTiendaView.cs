/*
 * Builds one list section in code as a bordered card. The card holds a header with a title, an
 * optional hint and an add button, then a row of column captions, then an items control that
 * renders each row through a second builder. Text and visibility are bound to the card's inherited
 * data context. The button's command is the one exception: it is read from the data context of the
 * nearest enclosing UserControl. The finished Border is returned for the caller to place.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConfigTiendaView : UserControl
    {
        private partial class XamlClosure_63
        {
            /// <summary>
            /// The service provider is not used here except to pass it on to the row builder; the
            /// return type is object, so callers cast the result.
            /// </summary>
            public static object Build_13(IServiceProvider serviceProvider)
            {
                //<Border
                var card = new Border
                {
                    Padding = new Thickness(16, 16, 16, 16),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                // Style selectors that target the card class can restyle the border; the 12-unit
                // bottom margin separates consecutive cards.
                card.Classes.Add("card");

                //<StackPanel
                var content = new StackPanel { Spacing = 8 };
                card.Child = content;

                //<Grid
                var headerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(0, GridUnitType.Auto)
                    }
                };
                // The star column gives the title panel all remaining width, while the auto column
                // shrinks to the button, keeping it at the right edge.
                content.Children.Add(headerGrid);

                //<StackPanel
                var titlePanel = new StackPanel { Spacing = 4 };
                Grid.SetColumn(titlePanel, 0);
                headerGrid.Children.Add(titlePanel);

                //<TextBlock
                var titleText = new TextBlock();
                titleText.Classes.Add("section-title");
                titleText.Bind(TextBlock.TextProperty, new Binding("Titre"));
                titlePanel.Children.Add(titleText);

                //<TextBlock
                var hintText = new TextBlock();
                hintText.Classes.Add("hint");
                hintText.Bind(TextBlock.TextProperty, new Binding("Hint"));
                // When HasHint is false the hint is hidden and takes no space in the StackPanel,
                // so the title sits alone.
                hintText.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
                titlePanel.Children.Add(hintText);

                //<Button
                var addButton = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(addButton, 1);
                headerGrid.Children.Add(addButton);
                // The add button appears only while CanSubmit is true.
                addButton.Bind(Visual.IsVisibleProperty, new Binding("CanSubmit"));
                // SubmitCommand is not looked up on the card's own data context; FindAncestor
                // walks up to the nearest UserControl and reads it from that control's
                // DataContext. Without such an ancestor the binding fails and the button has no
                // command.
                addButton.Bind(Button.CommandProperty, new Binding("DataContext.SubmitCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // A path-less binding passes the card's own data context object as the parameter,
                // so one shared command receives the section it was pressed in.
                addButton.Bind(Button.CommandParameterProperty, new Binding());

                //<StackPanel
                var buttonContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                addButton.Content = buttonContent;

                //<PathIcon
                var addIcon = new PathIcon();
                addIcon.Classes.Add("btn-icon");
                // The geometry comes from a resource lookup by key; the observable keeps updating,
                // so the icon fills in once the key resolves after the button joins the tree.
                addIcon.Bind(PathIcon.DataProperty, addIcon.GetResourceObservable("IconAgregar"));
                buttonContent.Children.Add(addIcon);

                //<TextBlock
                var addText = new TextBlock { Text = "Agregar" };
                buttonContent.Children.Add(addText);

                //<Grid
                var columnsGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(190, GridUnitType.Pixel),
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(2, GridUnitType.Star),
                        new ColumnDefinition(90, GridUnitType.Pixel),
                        new ColumnDefinition(0, GridUnitType.Auto)
                    },
                    Margin = new Thickness(0, 4, 0, 0)
                };
                // Caption widths: 190 fixed, then the rest split 1:2 between the star columns, 90
                // fixed, then auto. For example, 300 units left over gives 100 and 200.
                content.Children.Add(columnsGrid);

                //<TextBlock
                var col1Text = new TextBlock();
                Grid.SetColumn(col1Text, 0);
                col1Text.Classes.Add("label");
                col1Text.Bind(TextBlock.TextProperty, new Binding("Col1Title"));
                columnsGrid.Children.Add(col1Text);

                //<TextBlock
                var col2Text = new TextBlock();
                Grid.SetColumn(col2Text, 1);
                col2Text.Classes.Add("label");
                col2Text.Bind(TextBlock.TextProperty, new Binding("Col2Title"));
                col2Text.Margin = new Thickness(8, 0, 0, 0);
                // Hiding a caption does not collapse its star column; that column still takes its
                // share of the width.
                col2Text.Bind(Visual.IsVisibleProperty, new Binding("HasCol2"));
                columnsGrid.Children.Add(col2Text);

                //<TextBlock
                var col3Text = new TextBlock();
                Grid.SetColumn(col3Text, 2);
                col3Text.Classes.Add("label");
                col3Text.Bind(TextBlock.TextProperty, new Binding("Col3Title"));
                col3Text.Margin = new Thickness(8, 0, 0, 0);
                col3Text.Bind(Visual.IsVisibleProperty, new Binding("HasCol3"));
                columnsGrid.Children.Add(col3Text);

                //<TextBlock
                var col4Text = new TextBlock();
                Grid.SetColumn(col4Text, 3);
                col4Text.Classes.Add("label");
                col4Text.Bind(TextBlock.TextProperty, new Binding("Col4Title"));
                col4Text.Margin = new Thickness(8, 0, 0, 0);
                col4Text.Bind(Visual.IsVisibleProperty, new Binding("HasCol4"));
                columnsGrid.Children.Add(col4Text);

                //<TextBlock
                var actionsText = new TextBlock();
                Grid.SetColumn(actionsText, 4);
                actionsText.Classes.Add("label");
                actionsText.Text = "";
                // An empty caption with a fixed 110 width makes the auto column 110 wide,
                // reserving space above the actions area.
                actionsText.Width = 110;
                columnsGrid.Children.Add(actionsText);

                //<ItemsControl
                var rowsList = new ItemsControl();
                content.Children.Add(rowsList);
                rowsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));

                //<DataTemplate
                rowsList.ItemTemplate = new FuncDataTemplate<FilaLista>((row, scope) => (Control)Build_14(serviceProvider));

                return card;
            }
        }
    }
}
