/*
 * Builds, in code, the visual tree for one progress card: a bordered card with a narrow colored
 * strip on the left and a body that holds a header row, a description, a status chip and a
 * progress bar. Every changing value comes from a compiled binding made by CreateBinding, which
 * turns a chain of property descriptors into a binding path. Build_3 creates one XAML context from
 * the service provider and passes it to each CreateBinding call, so the bindings are produced one
 * after another on that shared context. Sizes, fonts and spacing are fixed values set directly on
 * the controls.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Threading;
using CompiledAvaloniaXaml;
using PrivoRix.Data;
using System;
using System.Text.Json;

namespace PrivoRix.Views
{
    public partial class TablerosView : UserControl
    {
        private partial class XamlClosure_262
        {
            /// <summary>
            /// Returns the card Border as object, with each child already attached to its parent as
            /// it was created.
            /// </summary>
            public static object Build_3(IServiceProvider param)
            {
                // This single context is reused by every CreateBinding call below, and each call
                // briefly sets its target property.
                XamlIlContext.Context<TablerosView> context = CreateContext(param);

                // Card
                var card = new Border();
                card.Classes.Add("tarjeta");
                card.Bind(Border.BorderBrushProperty, CreateBinding(context, Border.BorderBrushProperty, XamlIlHelpers.dqmo(), XamlIlHelpers.cown()));
                // With no path arguments, the Tag binding has an empty path and takes the data
                // context object itself, not one of its properties.
                card.Bind(Control.TagProperty, CreateBinding(context, Control.TagProperty));
                // Zero padding lets the accent strip and the body reach the card's edges.
                card.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
                card.Bind(Visual.OpacityProperty, CreateBinding(context, Visual.OpacityProperty, XamlIlHelpers.dqoc()));

                // The first column is a fixed 4 units wide for the accent strip, and the star
                // column gives the body the rest, so a 300-wide card leaves 296 for the body.
                var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
                card.Child = layout;

                // Accent strip
                var accent = new Border();
                // Two-step paths read dqmo, then covu on its result; the card border, this strip
                // and the progress bar all start at dqmo and differ only in the last property.
                accent.Bind(Border.BackgroundProperty, CreateBinding(context, Border.BackgroundProperty, XamlIlHelpers.dqmo(), XamlIlHelpers.covu()));
                layout.Children.Add(accent);

                // Body
                var body = new Border();
                // Only the body moves to column 1; the strip stays in the default column 0.
                Grid.SetColumn(body, 1);
                body.Bind(Border.BackgroundProperty, CreateBinding(context, Border.BackgroundProperty, XamlIlHelpers.dqmo(), XamlIlHelpers.cowk()));
                body.Padding = new Thickness(10.0, 8.0, 10.0, 8.0);
                layout.Children.Add(body);

                var content = new StackPanel { Spacing = 4.0 };
                body.Child = content;

                // Header: icon, title, count
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                content.Children.Add(header);

                var icon = new PathIcon();
                icon.Bind(PathIcon.DataProperty, CreateBinding(context, PathIcon.DataProperty, XamlIlHelpers.dqoe()));
                icon.Width = 12.0;
                icon.Height = 12.0;
                icon.Margin = new Thickness(0.0, 2.0, 6.0, 0.0);
                icon.Opacity = 0.75;
                icon.VerticalAlignment = VerticalAlignment.Top;
                header.Children.Add(icon);

                var title = new TextBlock();
                // The title sits in the star column between the Auto-sized icon and count, so long
                // text wraps and is cut with an ellipsis after three lines instead of pushing the
                // count out.
                Grid.SetColumn(title, 1);
                title.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.dqmy()));
                title.FontSize = 12.5;
                title.FontWeight = FontWeight.SemiBold;
                title.TextWrapping = TextWrapping.Wrap;
                title.MaxLines = 3;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                header.Children.Add(title);

                var count = new TextBlock();
                Grid.SetColumn(count, 2);
                count.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.dqmt()));
                // Text and visibility come from separate properties, dqmt and dqmv; when hidden,
                // the count takes no room in its Auto column.
                count.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.dqmv()));
                count.FontSize = 12.0;
                count.FontWeight = FontWeight.Bold;
                count.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
                header.Children.Add(count);

                // Description
                var description = new TextBlock();
                description.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.dqoh()));
                // Visibility is bound apart from the text, and the two-line limit with ellipsis
                // keeps the card height bounded.
                description.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.dqoj()));
                description.Classes.Add("label");
                description.FontSize = 11.0;
                description.TextWrapping = TextWrapping.Wrap;
                description.MaxLines = 2;
                description.TextTrimming = TextTrimming.CharacterEllipsis;
                content.Children.Add(description);

                // Status chip
                var chip = new Border();
                // Hiding the chip through dqnd also hides the dot and the status text inside it.
                chip.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.dqnd()));
                chip.HorizontalAlignment = HorizontalAlignment.Left;
                chip.CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0);
                chip.Padding = new Thickness(7.0, 1.0, 7.0, 1.0);
                // Background, border and dot fill all start at dqnf and then read cowk, cown and
                // covu, the same last-step properties the card reads from dqmo.
                chip.Bind(Border.BackgroundProperty, CreateBinding(context, Border.BackgroundProperty, XamlIlHelpers.dqnf(), XamlIlHelpers.cowk()));
                chip.Bind(Border.BorderBrushProperty, CreateBinding(context, Border.BorderBrushProperty, XamlIlHelpers.dqnf(), XamlIlHelpers.cown()));
                chip.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
                content.Children.Add(chip);

                var chipContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4.0 };
                chip.Child = chipContent;

                var dot = new Ellipse { Width = 6.0, Height = 6.0 };
                dot.Bind(Shape.FillProperty, CreateBinding(context, Shape.FillProperty, XamlIlHelpers.dqnf(), XamlIlHelpers.covu()));
                dot.VerticalAlignment = VerticalAlignment.Center;
                chipContent.Children.Add(dot);

                var status = new TextBlock();
                status.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.dqnb()));
                status.FontSize = 10.5;
                status.FontWeight = FontWeight.SemiBold;
                chipContent.Children.Add(status);

                // Progress
                var progress = new ProgressBar();
                progress.Bind(RangeBase.ValueProperty, CreateBinding(context, RangeBase.ValueProperty, XamlIlHelpers.dqnw()));
                // The maximum is fixed at 100 and the minimum keeps its default of 0, so the bound
                // value is read on a 0–100 scale: a value of 40 fills 40 percent of the bar.
                progress.Maximum = 100.0;
                progress.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.dqny()));
                progress.Bind(TemplatedControl.ForegroundProperty, CreateBinding(context, TemplatedControl.ForegroundProperty, XamlIlHelpers.dqmo(), XamlIlHelpers.covu()));
                content.Children.Add(progress);

                return card;
            }

            /// <summary>
            /// Builds one compiled binding for the given target property; each IPropertyInfo in
            /// path becomes one step, read in order, through an INotifyPropertyChanged accessor so
            /// the binding follows change notifications from each source.
            /// </summary>
            private static CompiledBinding CreateBinding(XamlIlContext.Context<TablerosView> context, AvaloniaProperty target, params IPropertyInfo[] path)
            {
                CompiledBindingExtension extension;
                // An empty path gives a binding with no path, as used above for Tag.
                if (path.Length == 0)
                {
                    extension = new CompiledBindingExtension();
                }
                else
                {
                    var builder = new CompiledBindingPathBuilder();
                    foreach (IPropertyInfo property in path)
                        builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                    extension = new CompiledBindingExtension(builder.Build());
                }

                // The target property is set on the shared context only while ProvideValue runs
                // and is cleared right after, so each binding sees its own target and none is left
                // for the next call.
                context.ProvideTargetProperty = target;
                CompiledBinding binding = extension.ProvideValue((IServiceProvider)context);
                context.ProvideTargetProperty = null;
                return binding;
            }
        }
    }
}
