/*
 * Builds one row of an approval list in code: a bordered card holding a three-column grid with an
 * approval toggle, a stack of text lines, and an observation box. Every value shown or edited
 * comes from bindings by property name to the row's data context, so the controls keep no state of
 * their own. The method returns the root Border as a plain object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class GestionTerrenoView : UserControl
    {
        private partial class XamlClosure_108
        {
            public static object Build_20(IServiceProvider serviceProvider)
            {
                var outer = new Border
                {
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                // The "card" class lets a stylesheet selector give the border its look, while the
                // Padding and Margin set here are local values that outrank style setters.
                outer.Classes.Add("card");

                // Column 0 sizes to the toggle, which is at least 150 wide, column 2 is fixed at
                // 300, and column 1 takes what is left. For example, a 900-wide card minus 24 of
                // padding, 150, 300 and two 12-wide gaps leaves 402 for the middle.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(300, GridUnitType.Pixel))
                    },
                    ColumnSpacing = 12
                };
                outer.Child = grid;

                var approvalSwitch = new ToggleSwitch
                {
                    OnContent = "Se aprueba",
                    OffContent = "No se aprueba",
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 150
                };
                // IsChecked binds two-way by default in Avalonia, so flipping the switch writes
                // back to IsApproved.
                approvalSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsApproved"));
                // With no Grid.SetColumn call, the toggle stays in column 0.
                grid.Children.Add(approvalSwitch);

                var infoPanel = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(infoPanel, 1);
                grid.Children.Add(infoPanel);

                var titleText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                // Wrapping lets a long title make the row taller instead of being clipped by the
                // star column.
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                infoPanel.Children.Add(titleText);

                var detailsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 14
                };
                infoPanel.Children.Add(detailsPanel);

                var stockText = new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold
                };
                stockText.Bind(TextBlock.TextProperty, new Binding("StockDisplay"));
                detailsPanel.Children.Add(stockText);

                var urgencyText = new TextBlock
                {
                    FontSize = 12,
                    Opacity = 0.75
                };
                urgencyText.Bind(TextBlock.TextProperty, new Binding("UrgencyDisplay"));
                detailsPanel.Children.Add(urgencyText);

                var solicitudText = new TextBlock
                {
                    FontSize = 12
                };
                solicitudText.Bind(TextBlock.TextProperty, new Binding("SolicitudDisplay"));
                // The colour is bound as well, so the row's data picks the request text's brush.
                solicitudText.Bind(TextBlock.ForegroundProperty, new Binding("SolicitudBrush"));
                detailsPanel.Children.Add(solicitudText);

                var descuentoText = new TextBlock
                {
                    FontSize = 12,
                    Opacity = 0.75
                };
                descuentoText.Bind(TextBlock.TextProperty, new Binding("DescuentoDisplay"));
                detailsPanel.Children.Add(descuentoText);

                // The placeholder only shows the rule that an observation is required when the
                // item is not approved; this layout code does not check it.
                var observationBox = new TextBox
                {
                    PlaceholderText = "Observación (obligatoria si no se aprueba)",
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(observationBox, 2);
                // TextBox.Text is two-way by default, so typed text flows back to Observation.
                observationBox.Bind(TextBox.TextProperty, new Binding("Observation"));
                grid.Children.Add(observationBox);

                return outer;
            }
        }
    }
}
