/*
 * Builds one card as a control tree and returns its root Border. Inside is a three-column Grid
 * holding a narrow coloured stripe, a column of stacked texts and a button on the right. Each
 * bound value goes through the local BindTo helper, and none of these bindings has an explicit
 * source, so all of them resolve against the data context the card inherits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace PrivoRix.Views;

public partial class TerminalPlantaView : UserControl
{
    private partial class XamlClosure_269
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            // Builds a single-step path with a property-change accessor, so the target updates
            // whenever the source raises PropertyChanged for that property.
            static CompiledBinding BindTo(IPropertyInfo property) =>
                new CompiledBinding(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Zero padding and ClipToBounds let the stripe run to the edge while being cut to the
            // 12-unit rounded corners. The bottom margin of 10 separates stacked cards.
            var card = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(12, 12, 12, 12),
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 10),
                ClipToBounds = true
            };
            // The brush follows the "BotonBorde" resource as found from the card's place in the
            // tree, and it re-resolves if that resource changes.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BotonBorde"));

            // Column 0 is a fixed 8 units for the stripe, column 2 sizes to the button, and the
            // content takes whatever width remains.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("8,*,Auto") };
            card.Child = layout;

            // No column is set, so the stripe stays in column 0 by default. Only its bound
            // background makes it visible.
            var stripe = new Border();
            stripe.Bind(Border.BackgroundProperty, BindTo(XamlIlHelpers.dslg()));
            layout.Children.Add(stripe);

            var content = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(12, 10, 12, 10)
            };
            Grid.SetColumn(content, 1);
            layout.Children.Add(content);

            // The title gets its natural width, and the state text fills the rest, aligned to the
            // right and bottom.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            content.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 19,
                FontWeight = FontWeight.Bold
            };
            title.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.dsli()));
            header.Children.Add(title);

            var state = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(state, 1);
            state.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.dslk()));
            state.Bind(TextBlock.ForegroundProperty, BindTo(XamlIlHelpers.dslm()));
            header.Children.Add(state);

            // Without wrapping, a long name stays on one line and ends in an ellipsis.
            var name = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.dslo()));
            content.Children.Add(name);

            // Wrapping with MaxLines 2 means text longer than two lines is cut off with an
            // ellipsis at the end of the second line.
            var description = new TextBlock
            {
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.dslq()));
            content.Children.Add(description);

            var details = new TextBlock
            {
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            details.Classes.Add("label");

            // Three bound runs joined by literal " · " runs render as "A · B · C" in one wrapping
            // block, with only the first part bold.
            var firstRun = new Run { FontWeight = FontWeight.SemiBold };
            firstRun.Bind(Run.TextProperty, BindTo(XamlIlHelpers.dsls()));
            details.Inlines!.Add(firstRun);
            details.Inlines.Add(new Run { Text = " · " });

            var secondRun = new Run();
            secondRun.Bind(Run.TextProperty, BindTo(XamlIlHelpers.dslu()));
            details.Inlines.Add(secondRun);
            details.Inlines.Add(new Run { Text = " · " });

            var thirdRun = new Run();
            thirdRun.Bind(Run.TextProperty, BindTo(XamlIlHelpers.dslw()));
            details.Inlines.Add(thirdRun);
            content.Children.Add(details);

            var note = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            };
            note.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.dslz()));
            note.Bind(TextBlock.ForegroundProperty, BindTo(XamlIlHelpers.dsmc()));
            // When the bound flag is false, the note is hidden and takes no space in the
            // StackPanel.
            note.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.dsme()));
            content.Children.Add(note);

            var startButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 12, 0),
                MinWidth = 130
            };
            // Column 2 places the button at the right. The 12-unit right margin matches the
            // content's side margins.
            Grid.SetColumn(startButton, 2);
            startButton.Classes.Add("tt");
            startButton.Classes.Add("verde");
            startButton.Classes.Add("tp-empezar");
            // An empty path binds Tag to the data context object itself rather than to one of its
            // properties.
            startButton.Bind(Control.TagProperty, new CompiledBinding());
            startButton.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.dsmg()));

            // The caption is a bound TextBlock set as the button content, so it changes with the
            // data.
            var startText = new TextBlock();
            startText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.dsmi()));
            startButton.Content = startText;
            layout.Children.Add(startButton);

            return card;
        }
    }
}
