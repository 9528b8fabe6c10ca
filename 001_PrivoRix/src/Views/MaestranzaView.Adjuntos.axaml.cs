/*
 * Builds three small Avalonia control trees for MaestranzaView. Each tree comes from a static
 * Build method that takes an IServiceProvider and returns the finished root as object. Build_27
 * lays out a three-column Grid with an "Abrir" button, a two-line text block and a "Quitar"
 * button; Build_28 returns one wrapping TextBlock; Build_29 pairs a SelectorProducto with a
 * right-aligned TextBox. Each method creates the root, calls BeginInit on it, pushes it as the
 * current parent, then adds and configures the children, and finally pops and calls EndInit in
 * reverse order. Bindings are resolved through the shared context, whose ProvideTargetProperty is
 * set only while each ProvideValue call runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using PrivoRix.Controls;

namespace PrivoRix.Views
{
    public partial class MaestranzaView : UserControl
    {
        private partial class XamlClosure_136
        {
            /// <summary>
            /// Creates a new Grid on every call, so each row it is used for gets its own buttons
            /// and text blocks, and no control is shared between calls.
            /// </summary>
            public static object Build_27(global::System.IServiceProvider param)
            {
                // Every later step reads from or writes to this context: it holds the parent
                // stack, the intermediate root and the target property that a binding sees while
                // it is being provided.
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context = CreateContext(param);
                // The root is stored on the context before any child exists, so bindings provided
                // further down can reach the tree being built through the service provider.
                context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                object parent = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(parent)).BeginInit();
                // grid2, parent3 and grid3 below are all the same Grid instance, so setting a
                // property through any of them changes the one root control.
                global::Avalonia.Controls.Grid grid2 = (global::Avalonia.Controls.Grid)parent;
                context.PushParent(grid2);
                object parent2 = parent;
                global::Avalonia.Controls.Grid parent3 = grid2;
                global::Avalonia.Controls.Grid grid3 = grid2;
                // Three columns: Auto, 1 Star, Auto. The outer columns size to their buttons and
                // the middle one takes what is left; with a 300 pixel row, buttons 60 and 70 wide
                // and two 8 pixel gaps, the middle column gets 300 - 60 - 70 - 16 = 154.
                global::Avalonia.Controls.ColumnDefinitions columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                // The collection is filled before it is assigned, so the grid receives all three
                // columns in a single assignment.
                grid3.ColumnDefinitions = columnDefinitions;
                // ColumnSpacing adds 8 only between neighbouring columns, not at the outer edges;
                // the top and bottom margin of 2 on the next line separates rows stacked one above
                // another.
                parent3.ColumnSpacing = 8;
                ((global::Avalonia.Layout.Layoutable)(parent3)).Margin = new global::Avalonia.Thickness(0, 2, 0, 2);
                global::Avalonia.Controls.Controls controls = ((global::Avalonia.Controls.Panel)(parent3)).Children;
                // The button is added to Children without a Grid.SetColumn call, so it stays in
                // the default column 0, the left Auto column.
                global::Avalonia.Controls.Button button = new global::Avalonia.Controls.Button();
                global::Avalonia.Controls.Button button2 = button;
                ((global::System.ComponentModel.ISupportInitialize)(button)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls))!)).Add((global::Avalonia.Controls.Control)(object)button);
                global::Avalonia.Controls.Button parent4 = button2;
                global::Avalonia.Controls.Button button3 = parent4;
                // The button is pushed before the styling and binding steps, so it is the
                // innermost parent on the context stack while the Tag binding below is provided.
                context.PushParent(button3);
                global::Avalonia.Controls.Button parent5 = button3;
                global::Avalonia.Controls.Button button4 = button3;
                ((global::Avalonia.StyledElement)(button4)).Classes.Add("azul");
                ((global::Avalonia.StyledElement)(button4)).Classes.Add("adj-abrir");
                // xamlcompTarget, parent4, button3, parent5 and button4 all refer to the Button
                // created above.
                global::Avalonia.Controls.Button xamlcompTarget = parent4;
                // The binding is built without a path, so it resolves to the button's data context
                // object itself rather than to one of its properties.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context2 = context;
                // ProvideTargetProperty tells ProvideValue which property the binding is meant
                // for. It is cleared right after, so the next extension does not see a stale
                // target.
                context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)(global::Avalonia.Controls.Control.TagProperty);
                global::Avalonia.Data.CompiledBinding bindingExpression = compiledBindingExtension.ProvideValue((global::System.IServiceProvider)(context2))!;
                context.ProvideTargetProperty = null;
                // The Tag binding is handed to XamlDynamicSetters.dwci together with the button,
                // whereas the text bindings later in this file are attached with Bind directly.
                global::CompiledAvaloniaXaml.XamlDynamicSetters.dwci(xamlcompTarget, bindingExpression);
                ((global::Avalonia.Controls.Primitives.TemplatedControl)(parent5)).Padding = new global::Avalonia.Thickness(9, 3, 9, 3);
                global::Avalonia.Controls.Button parent6 = parent5;
                // This caption TextBlock becomes the button's Content instead of a panel child, so
                // it is never pushed as a parent and needs no Grid column.
                global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock2 = textBlock;
                ((global::System.ComponentModel.ISupportInitialize)(textBlock)).BeginInit();
                ((global::Avalonia.Controls.ContentControl)(parent6)).Content = (object)(global::Avalonia.Controls.Control)(object)textBlock;
                global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                // The literal caption "Abrir" is set at 11.5, one point smaller than the 12.5
                // title beside it.
                textBlock2.Text = "Abrir";
                textBlock2.FontSize = 11.5;
                ((global::System.ComponentModel.ISupportInitialize)(textBlock3)).EndInit();
                // Pops the button pushed earlier. Every PushParent in these methods is matched by
                // exactly one PopParent; a missing pop would leave later children resolving
                // against the wrong parent.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(button2)).EndInit();
                // Children is read again from the same grid: controls, controls2 and controls5 are
                // the same collection, and the children go in as button, stack panel, button.
                global::Avalonia.Controls.Controls controls2 = ((global::Avalonia.Controls.Panel)(parent3)).Children;
                // The StackPanel goes into the middle column so the two text lines share one grid
                // cell.
                global::Avalonia.Controls.StackPanel stackPanel = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel stackPanel2 = stackPanel;
                ((global::System.ComponentModel.ISupportInitialize)(stackPanel)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls2))!)).Add((global::Avalonia.Controls.Control)(object)stackPanel);
                global::Avalonia.Controls.StackPanel parent7 = stackPanel2;
                global::Avalonia.Controls.StackPanel stackPanel3 = parent7;
                context.PushParent(stackPanel3);
                // The panel is placed in column 1, the Star column, and centered vertically
                // against the buttons on either side.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(object)stackPanel3, 1);
                ((global::Avalonia.Layout.Layoutable)(stackPanel3)).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.Controls.StackPanel stackPanel4 = stackPanel3;
                global::Avalonia.Controls.StackPanel parent8 = stackPanel3;
                // parent7, stackPanel3, stackPanel4 and parent8 are the same StackPanel; its two
                // text blocks are stacked top to bottom in the order they are added.
                global::Avalonia.Controls.Controls controls3 = ((global::Avalonia.Controls.Panel)(parent7)).Children;
                global::Avalonia.Controls.TextBlock textBlock4 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
                ((global::System.ComponentModel.ISupportInitialize)(textBlock4)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls3))!)).Add((global::Avalonia.Controls.Control)(object)textBlock4);
                global::Avalonia.Controls.TextBlock parent9 = textBlock5;
                global::Avalonia.Controls.TextBlock textBlock6 = parent9;
                context.PushParent(textBlock6);
                global::Avalonia.Controls.TextBlock parent10 = textBlock6;
                global::Avalonia.Controls.TextBlock textBlock7 = textBlock6;
                global::Avalonia.StyledProperty<string> xamlCompStyledPropertyBindingPropertyTextBlock = global::Avalonia.Controls.TextBlock.TextProperty;
                // The path comes from the property info returned by XamlIlHelpers.cren and is read
                // through an INotifyPropertyChanged accessor, so the text updates when the data
                // object raises a change for that property.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cren(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context3 = context;
                // The target is set only around ProvideValue, as for the Tag binding, and is reset
                // to null right after the call.
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding bindingExpression2 = compiledBindingExtension2.ProvideValue((global::System.IServiceProvider)(context3))!;
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(textBlock7)).Bind(xamlCompStyledPropertyBindingPropertyTextBlock, bindingExpression2);
                // This first line is the larger SemiBold one. CharacterEllipsis cuts overlong text
                // with an ellipsis, so the text stays inside the star column instead of pushing
                // the Quitar button out.
                textBlock6.FontSize = 12.5;
                textBlock6.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                textBlock6.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(textBlock5)).EndInit();
                // parent8 is the same StackPanel as parent7, so this second TextBlock lands below
                // the first one.
                global::Avalonia.Controls.Controls controls4 = ((global::Avalonia.Controls.Panel)(parent8)).Children;
                global::Avalonia.Controls.TextBlock textBlock8 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock9 = textBlock8;
                ((global::System.ComponentModel.ISupportInitialize)(textBlock8)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls4))!)).Add((global::Avalonia.Controls.Control)(object)textBlock8);
                global::Avalonia.Controls.TextBlock parent11 = textBlock9;
                // textBlock6 is reused here and now points at the second TextBlock, so the
                // FontSize and Opacity set a few lines below apply to the second line, not the
                // first.
                textBlock6 = parent11;
                context.PushParent(textBlock6);
                global::Avalonia.Controls.TextBlock parent12 = textBlock6;
                global::Avalonia.Controls.TextBlock textBlock10 = textBlock6;
                global::Avalonia.StyledProperty<string> xamlCompStyledPropertyBindingPropertyTextBlock2 = global::Avalonia.Controls.TextBlock.TextProperty;
                // Follows the same pattern as the first line's binding but uses the property info
                // from XamlIlHelpers.crep, so each line shows a different property of the same
                // data object.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.crep(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context4 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding bindingExpression3 = compiledBindingExtension3.ProvideValue((global::System.IServiceProvider)(context4))!;
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(textBlock10)).Bind(xamlCompStyledPropertyBindingPropertyTextBlock2, bindingExpression3);
                // The smaller text at 70 percent opacity makes the second line visually secondary
                // to the title above it.
                textBlock6.FontSize = 11.0;
                ((global::Avalonia.Visual)(textBlock6)).Opacity = 0.7;
                // Pops the second TextBlock; the StackPanel is the top of the stack again until
                // the pop just below.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(textBlock9)).EndInit();
                // Closes the StackPanel. Both text blocks have already been popped, so only the
                // Grid is left on the stack before the third child is added.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(stackPanel2)).EndInit();
                // This is the grid's third child. Its placement comes from the column index set
                // below, not from the order of Children.
                global::Avalonia.Controls.Controls controls5 = ((global::Avalonia.Controls.Panel)(parent3)).Children;
                global::Avalonia.Controls.Button button5 = new global::Avalonia.Controls.Button();
                global::Avalonia.Controls.Button button6 = button5;
                ((global::System.ComponentModel.ISupportInitialize)(button5)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls5))!)).Add((global::Avalonia.Controls.Control)(object)button5);
                global::Avalonia.Controls.Button parent13 = button6;
                global::Avalonia.Controls.Button button7 = parent13;
                context.PushParent(button7);
                // Column 2 is the right Auto column, so this button sits after the text block;
                // without this call it would overlap the first button in column 0.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(object)button7, 2);
                global::Avalonia.Controls.Button parent14 = button7;
                global::Avalonia.Controls.Button button8 = button7;
                ((global::Avalonia.StyledElement)(button8)).Classes.Add("plano");
                ((global::Avalonia.StyledElement)(button8)).Classes.Add("adj-quitar");
                // Uses the same Tag binding as the Abrir button: an empty-path binding set through
                // dwci, so both buttons of a row end up bound to the same data context object.
                global::Avalonia.Controls.Button xamlcompTarget2 = parent13;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context5 = context;
                context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)(global::Avalonia.Controls.Control.TagProperty);
                global::Avalonia.Data.CompiledBinding bindingExpression4 = compiledBindingExtension4.ProvideValue((global::System.IServiceProvider)(context5))!;
                context.ProvideTargetProperty = null;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.dwci(xamlcompTarget2, bindingExpression4);
                ((global::Avalonia.Controls.Primitives.TemplatedControl)(parent14)).Padding = new global::Avalonia.Thickness(6, 3, 6, 3);
                global::Avalonia.Controls.Button parent15 = parent14;
                global::Avalonia.Controls.TextBlock textBlock11 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlock12 = textBlock11;
                ((global::System.ComponentModel.ISupportInitialize)(textBlock11)).BeginInit();
                ((global::Avalonia.Controls.ContentControl)(parent15)).Content = (object)(global::Avalonia.Controls.Control)(object)textBlock11;
                global::Avalonia.Controls.TextBlock textBlock13 = textBlock12;
                // The "Quitar" caption uses the same 11.5 size as "Abrir", but the horizontal
                // padding set above is 6 instead of 9, so this button is narrower and the right
                // Auto column shrinks to match.
                textBlock12.Text = "Quitar";
                textBlock12.FontSize = 11.5;
                ((global::System.ComponentModel.ISupportInitialize)(textBlock13)).EndInit();
                // Pops the Quitar button; its caption was never pushed, so this is the only pop it
                // needs.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(button6)).EndInit();
                // Pops the Grid itself. EndInit on the root follows, after every child has
                // finished its own EndInit, so the root completes initialization last.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(parent2)).EndInit();
                // Returns the Grid typed as object; it is the same instance stored as the
                // context's IntermediateRoot.
                return parent;
            }

            /// <summary>
            /// Builds a new TextBlock on each call with no child controls, so the only parent ever
            /// pushed is the TextBlock itself.
            /// </summary>
            public static object Build_28(global::System.IServiceProvider param)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context = CreateContext(param);
                // The TextBlock is both the root and the only control, so IntermediateRoot and the
                // returned object are the same instance.
                context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
                object parent = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(parent)).BeginInit();
                global::Avalonia.Controls.TextBlock textBlock = (global::Avalonia.Controls.TextBlock)parent;
                context.PushParent(textBlock);
                object parent2 = parent;
                global::Avalonia.Controls.TextBlock textBlock2 = textBlock;
                global::Avalonia.Controls.TextBlock textBlock3 = textBlock;
                global::Avalonia.StyledProperty<string> xamlCompStyledPropertyBindingPropertyTextBlock = global::Avalonia.Controls.TextBlock.TextProperty;
                // The binding has no path, so Text shows the data context itself converted to
                // text.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context2 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding bindingExpression = compiledBindingExtension.ProvideValue((global::System.IServiceProvider)(context2))!;
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(textBlock3)).Bind(xamlCompStyledPropertyBindingPropertyTextBlock, bindingExpression);
                // Wrap lets long text break over several lines instead of being cut, so the block
                // grows in height rather than in width.
                textBlock2.FontSize = 12.0;
                textBlock2.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                ((global::Avalonia.Layout.Layoutable)(textBlock2)).Margin = new global::Avalonia.Thickness(0, 2, 0, 2);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(parent2)).EndInit();
                // The root is returned only after the PopParent and EndInit just above have run.
                return parent;
            }

            /// <summary>
            /// Builds a new two-column row on each call, with a product selector on the left and a
            /// text box on the right.
            /// </summary>
            public static object Build_29(global::System.IServiceProvider param)
            {
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context = CreateContext(param);
                context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                object parent = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(parent)).BeginInit();
                global::Avalonia.Controls.Grid grid2 = (global::Avalonia.Controls.Grid)parent;
                context.PushParent(grid2);
                object parent2 = parent;
                global::Avalonia.Controls.Grid parent3 = grid2;
                global::Avalonia.Controls.Grid grid3 = grid2;
                // Two columns: 1 Star and a fixed 120 pixels. With a 400 pixel row and a spacing
                // of 8, the selector gets 400 - 120 - 8 = 272, and the text box keeps 120 at any
                // row width.
                global::Avalonia.Controls.ColumnDefinitions columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Capacity = 2;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions))!)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(120, global::Avalonia.Controls.GridUnitType.Pixel)));
                grid3.ColumnDefinitions = columnDefinitions;
                // The spacing and margin match Build_27, so rows from both methods line up when
                // shown one after another.
                parent3.ColumnSpacing = 8;
                ((global::Avalonia.Layout.Layoutable)(parent3)).Margin = new global::Avalonia.Thickness(0, 2, 0, 2);
                global::Avalonia.Controls.Controls controls = ((global::Avalonia.Controls.Panel)(parent3)).Children;
                // No Grid.SetColumn call follows for the selector, so it takes column 0, the star
                // column.
                global::PrivoRix.Controls.SelectorProducto selectorProducto = new global::PrivoRix.Controls.SelectorProducto();
                global::PrivoRix.Controls.SelectorProducto selectorProducto2 = selectorProducto;
                ((global::System.ComponentModel.ISupportInitialize)(selectorProducto)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls))!)).Add((global::Avalonia.Controls.Control)(object)selectorProducto);
                global::PrivoRix.Controls.SelectorProducto parent4 = selectorProducto2;
                global::PrivoRix.Controls.SelectorProducto selectorProducto3 = parent4;
                context.PushParent(selectorProducto3);
                global::PrivoRix.Controls.SelectorProducto parent5 = selectorProducto3;
                global::PrivoRix.Controls.SelectorProducto selectorProducto4 = selectorProducto3;
                // ProductoProperty is a StyledProperty<string>, so the bound value arrives as
                // text; the path comes from XamlIlHelpers.cmhs through an INotifyPropertyChanged
                // accessor.
                global::Avalonia.StyledProperty<string> xamlCompStyledPropertyBindingPropertySelectorProducto = global::PrivoRix.Controls.SelectorProducto.ProductoProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cmhs(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context2 = context;
                context.ProvideTargetProperty = global::PrivoRix.Controls.SelectorProducto.ProductoProperty;
                global::Avalonia.Data.CompiledBinding bindingExpression = compiledBindingExtension.ProvideValue((global::System.IServiceProvider)(context2))!;
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(selectorProducto4)).Bind(xamlCompStyledPropertyBindingPropertySelectorProducto, bindingExpression);
                // PermiteLibre and Titulo are set after the binding is attached but before
                // EndInit, so both values are in place when the selector finishes initialization.
                selectorProducto3.PermiteLibre = true;
                // Titulo is the literal "Producto", the same for every row this method builds.
                selectorProducto3.Titulo = "Producto";
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(selectorProducto2)).EndInit();
                global::Avalonia.Controls.Controls controls2 = ((global::Avalonia.Controls.Panel)(parent3)).Children;
                // The TextBox is the grid's second child and is moved into column 1 just below.
                global::Avalonia.Controls.TextBox textBox = new global::Avalonia.Controls.TextBox();
                global::Avalonia.Controls.TextBox textBox2 = textBox;
                ((global::System.ComponentModel.ISupportInitialize)(textBox)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls2))!)).Add((global::Avalonia.Controls.Control)(object)textBox);
                global::Avalonia.Controls.TextBox parent6 = textBox2;
                global::Avalonia.Controls.TextBox textBox3 = parent6;
                context.PushParent(textBox3);
                // Column 1 is the fixed 120 pixel column.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(object)textBox3, 1);
                global::Avalonia.Controls.TextBox textBox4 = textBox3;
                global::Avalonia.Controls.TextBox textBox5 = textBox3;
                global::Avalonia.StyledProperty<string> xamlCompStyledPropertyBindingPropertyTextBox = global::Avalonia.Controls.TextBox.TextProperty;
                // Bound through the property info from XamlIlHelpers.cmhv, with the same kind of
                // INotifyPropertyChanged accessor as the selector, so both controls follow the
                // same data object.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.cmhv(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::CompiledAvaloniaXaml.XamlIlContext.Context<MaestranzaView> context3 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
                global::Avalonia.Data.CompiledBinding bindingExpression2 = compiledBindingExtension2.ProvideValue((global::System.IServiceProvider)(context3))!;
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(textBox5)).Bind(xamlCompStyledPropertyBindingPropertyTextBox, bindingExpression2);
                // Right alignment keeps the text against the right edge of the fixed 120 pixel
                // column.
                textBox4.TextAlignment = global::Avalonia.Media.TextAlignment.Right;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(textBox2)).EndInit();
                // This last pop removes the Grid, so the pushes and pops in this method are
                // balanced.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(parent2)).EndInit();
                // Returns the Grid as object, with all children added and initialized.
                return parent;
            }
        }
    }
}
