/*
 * Builds one card control in code for a PlantaView template. The card is a rounded Border holding
 * a three-column Grid: an icon badge, a stacked title and subtitle, and a value on the right.
 * Build_16 creates each element and wraps it in BeginInit/EndInit. It pushes each element onto the
 * shared context's parent stack while its children and bindings are set, then pops it, so the
 * stack follows the tree. Every data-driven property goes through BindTo, which turns a property
 * descriptor into a compiled binding on that element.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    private partial class XamlClosure_190
    {
        public static object Build_16(IServiceProvider serviceProvider)
        {
            // The same context is passed to every BindTo call, so its parent stack and target
            // property carry state between steps.
            XamlIlContext.Context<PlantaView> context = CreateContext(serviceProvider);

            var card = new Border();
            // Records the card as the root of the tree being built before any child exists.
            context.IntermediateRoot = card;
            ((ISupportInitialize)card).BeginInit();
            // The card stays on the parent stack until the final PopParent; each later PushParent
            // is matched by a PopParent in reverse order, and an unmatched one would leave the
            // stack out of step with the tree.
            context.PushParent(card);
            BindTo(context, card, Border.BackgroundProperty, XamlIlHelpers.damy());
            // All four corners and the horizontal padding use Separacion, so changing it resizes
            // both together.
            card.CornerRadius = new CornerRadius(Separacion, Separacion, Separacion, Separacion);
            card.Padding = new Thickness(Separacion, 8, Separacion, 8);
            card.Margin = new Thickness(0, 0, 0, 6);
            BindTo(context, card, Visual.OpacityProperty, XamlIlHelpers.dana());

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            card.Child = grid;
            context.PushParent(grid);
            // Column 0 sizes to the badge, column 1 takes the remaining width, and column 2 sizes
            // to the value text.
            grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

            // Round badge with the icon
            var badge = new Border();
            ((ISupportInitialize)badge).BeginInit();
            // No column is set on the badge, so it stays in column 0.
            grid.Children.Add(badge);
            context.PushParent(badge);
            badge.Width = 36;
            badge.Height = 36;
            // A radius of 18 is half the 36-unit width and height, which makes the badge a circle.
            badge.CornerRadius = new CornerRadius(18, 18, 18, 18);
            BindTo(context, badge, Border.BackgroundProperty, XamlIlHelpers.danc());
            badge.Margin = new Thickness(0, 0, 12, 0);

            var icon = new PathIcon();
            ((ISupportInitialize)icon).BeginInit();
            badge.Child = icon;
            context.PushParent(icon);
            BindTo(context, icon, PathIcon.DataProperty, XamlIlHelpers.dane());
            icon.Width = 18;
            icon.Height = 18;
            ((TemplatedControl)icon).Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
            context.PopParent();
            ((ISupportInitialize)icon).EndInit();
            context.PopParent();
            ((ISupportInitialize)badge).EndInit();

            // Title and subtitle
            var texts = new StackPanel();
            ((ISupportInitialize)texts).BeginInit();
            grid.Children.Add(texts);
            context.PushParent(texts);
            // Column 1 is the star column, so wrapped subtitle text stays within the width left
            // between badge and value.
            Grid.SetColumn(texts, 1);
            texts.VerticalAlignment = VerticalAlignment.Center;
            texts.Spacing = 1;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            texts.Children.Add(title);
            context.PushParent(title);
            BindTo(context, title, TextBlock.TextProperty, XamlIlHelpers.dang());
            title.FontWeight = FontWeight.Bold;
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var subtitle = new TextBlock();
            ((ISupportInitialize)subtitle).BeginInit();
            texts.Children.Add(subtitle);
            context.PushParent(subtitle);
            BindTo(context, subtitle, TextBlock.TextProperty, XamlIlHelpers.dani());
            subtitle.Classes.Add("label");
            subtitle.FontSize = 11.5;
            // Visibility is bound apart from the text, so the subtitle can be hidden without
            // clearing it.
            BindTo(context, subtitle, Visual.IsVisibleProperty, XamlIlHelpers.dank());
            subtitle.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)subtitle).EndInit();
            context.PopParent();
            ((ISupportInitialize)texts).EndInit();

            // Value on the right
            var value = new TextBlock();
            ((ISupportInitialize)value).BeginInit();
            grid.Children.Add(value);
            context.PushParent(value);
            Grid.SetColumn(value, 2);
            BindTo(context, value, TextBlock.TextProperty, XamlIlHelpers.danm());
            BindTo(context, value, TextBlock.ForegroundProperty, XamlIlHelpers.dano());
            value.FontWeight = FontWeight.SemiBold;
            value.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)value).EndInit();

            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)card).EndInit();
            return card;
        }

        /// <summary>
        /// Builds a one-step path over the given property, read through an INotifyPropertyChanged
        /// accessor so the target updates when the source raises change events.
        /// </summary>
        private static void BindTo(XamlIlContext.Context<PlantaView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo propertyInfo)
        {
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(propertyInfo, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // ProvideValue reads the target property from the context, so it is set only for this
            // call and cleared afterwards to keep it from carrying into the next binding.
            context.ProvideTargetProperty = property;
            var binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }
    }
}
