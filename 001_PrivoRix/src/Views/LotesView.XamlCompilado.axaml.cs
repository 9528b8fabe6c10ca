/*
 * Builds a one-row form strip as a Grid with five columns: a bold bound caption, a bound label, a
 * ComboBox or a fixed placeholder text sharing the third column, and a right-aligned TextBox in
 * the last column. Build_9 creates each child, adds it to the Grid's Children, sets its column and
 * styling, and binds its properties to the data source through compiled property paths. Each child
 * is wrapped in BeginInit/EndInit and in a PushParent/PopParent pair on the shared context, so the
 * context's parent stack always matches the element being configured. The context's
 * ProvideTargetProperty is set just before each binding is produced and reset to null right after,
 * so no later step sees a stale target.
 */
using System;
using System.Diagnostics.CodeAnalysis;
namespace PrivoRix.Views {
    public partial class LotesView : Avalonia.Controls.UserControl{
        private partial class XamlClosure_135
        {
            /// <summary>
            /// Returns the finished Grid as object. The service provider only feeds CreateContext,
            /// and every binding below is resolved against the context made from it.
            /// </summary>
            public static object Build_9(System.IServiceProvider serviceProvider)
            {
                // This context is shared by every step below. It holds the current parent stack
                // and the target property that ProvideValue reads, so it must exist before any
                // element is built.
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context = CreateContext(serviceProvider);
                // Stored as IntermediateRoot on the context before any child is built, so the root
                // is reachable while its children are still being set up.
                context.IntermediateRoot = new Avalonia.Controls.Grid();
                object rootObject_11 = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(rootObject_11)).BeginInit();
                // Kept under three further names, first and last for the Grid and an object-typed
                // one for EndInit and the return. All of them refer to the same Grid instance.
                Avalonia.Controls.Grid contextObject_135_1_30 = (Avalonia.Controls.Grid)rootObject_11;
                // Pushes the Grid as the current parent. It is popped only after the last child is
                // finished, so all five children are configured with the Grid below them on the
                // stack.
                context.PushParent(contextObject_135_1_30);
                object parentStack_135_value_4_75 = rootObject_11;
                Avalonia.Controls.Grid parentStack_135_value_135_first = contextObject_135_1_30;
                Avalonia.Controls.Grid parentStack_135_value_33_last = contextObject_135_1_30;
                // Capacity 5 matches the five columns added next, so the list does not have to
                // grow while they are added.
                Avalonia.Controls.ColumnDefinitions columnDefinitions_135_58 = new Avalonia.Controls.ColumnDefinitions();
                columnDefinitions_135_58.Capacity = 5;
                // GridUnitType 2 is Star, so column 0 is 1* and takes whatever width the other
                // columns leave. If the Grid is 600 wide and the auto label needs 50, column 0
                // gets 600 − 50 − 240 − 8 − 90 = 212.
                columnDefinitions_135_58.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1d, (Avalonia.Controls.GridUnitType)((int)2))));
                // GridUnitType 0 is Auto, and the 0 value is ignored for Auto. Column 1 is as wide
                // as the label TextBlock placed in it.
                columnDefinitions_135_58.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(0d, (Avalonia.Controls.GridUnitType)0)));
                // 240-pixel fixed column. The ComboBox and the placeholder text both sit in it, so
                // one can stand in for the other without moving anything.
                columnDefinitions_135_58.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(240d, (Avalonia.Controls.GridUnitType)1)));
                // 8-pixel fixed column. No child is given column 3, so it only acts as a gap
                // before the TextBox.
                columnDefinitions_135_58.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(8d, (Avalonia.Controls.GridUnitType)1)));
                // 90-pixel fixed column, which holds the TextBox.
                columnDefinitions_135_58.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(90d, (Avalonia.Controls.GridUnitType)1)));
                ((Avalonia.Controls.Grid)parentStack_135_value_33_last).ColumnDefinitions = columnDefinitions_135_58;
                ((Avalonia.Layout.Layoutable)parentStack_135_value_33_last).Margin = new Avalonia.Thickness(0d, 0d, 0d, 6d);
                // The Children collection is read again before each child is added. It is the same
                // Grid each time, so every child lands in the one panel.
                Avalonia.Controls.Controls controls_135_61_125 = ((Avalonia.Controls.Panel)parentStack_135_value_33_last).Children;
                // First child, the caption. It never gets Grid.SetColumn, so it stays in the
                // default column 0, the star column.
                Avalonia.Controls.TextBlock textBlock_135_79_74 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock_135_1_interm_3_73_87 = textBlock_135_79_74;
                ((System.ComponentModel.ISupportInitialize)(textBlock_135_79_74)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)controls_135_61_125).Add((Avalonia.Controls.Control)textBlock_135_79_74);
                // The extra names all refer to the same TextBlock. The _first and _last aliases
                // receive property sets and the binding, and the interm one receives EndInit.
                Avalonia.Controls.TextBlock textBlock_135_1_interm_1_188_11 = textBlock_135_1_interm_3_73_87;
                Avalonia.Controls.TextBlock textBlock_135_1_30 = textBlock_135_1_interm_1_188_11;
                // Made the current parent only while its own binding is resolved, so the binding
                // sees the TextBlock as its target object.
                context.PushParent(textBlock_135_1_30);
                Avalonia.Controls.TextBlock textBlock_135_1_30_last = textBlock_135_1_30;
                Avalonia.Controls.TextBlock textBlock_135_1_30_first = textBlock_135_1_30;
                Avalonia.StyledProperty<string> styledProperty_135_1 = Avalonia.Controls.TextBlock.TextProperty;
                // One-step path whose property info comes from XamlIlHelpers.cqjv. The INPC
                // accessor holds the source through a WeakReference and re-reads the value
                // whenever the source raises PropertyChanged.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_1 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqjv(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_1 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding t_135_1 = compiledBindingExtension_135_1.ProvideValue(context_testValueAccess_135_1);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)textBlock_135_1_30_last).Bind(styledProperty_135_1, t_135_1);
                ((Avalonia.Layout.Layoutable)textBlock_135_1_30_first).VerticalAlignment = (Avalonia.Layout.VerticalAlignment)((int)2);
                ((Avalonia.Controls.TextBlock)textBlock_135_1_30_first).FontWeight = (Avalonia.Media.FontWeight)600;
                ((Avalonia.Controls.TextBlock)textBlock_135_1_30_first).TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
                // Pops the caption off the parent stack before EndInit. The pushes and pops stay
                // nested, so the stack holds only the Grid again before the next child.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock_135_1_interm_1_188_11)).EndInit();
                Avalonia.Controls.Controls controls_135_224_132 = ((Avalonia.Controls.Panel)parentStack_135_value_33_last).Children;
                Avalonia.Controls.TextBlock textBlock_135_236_131 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock_135_2_interm_3_131_223 = textBlock_135_236_131;
                ((System.ComponentModel.ISupportInitialize)(textBlock_135_236_131)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)controls_135_224_132).Add((Avalonia.Controls.Control)textBlock_135_236_131);
                Avalonia.Controls.TextBlock textBlock_135_2_interm_1_289_154 = textBlock_135_2_interm_3_131_223;
                textBlock_135_1_30 = textBlock_135_2_interm_1_289_154;
                context.PushParent(textBlock_135_1_30);
                Avalonia.Controls.TextBlock textBlock_135_2_30_last = textBlock_135_1_30;
                // Column 1 is Auto, so the text bound below sets its width. Together with the
                // 8-pixel side margins, the label's width is subtracted from what column 0
                // receives.
                global::Avalonia.Controls.Grid.SetColumn(textBlock_135_1_30, 1);
                Avalonia.Controls.TextBlock textBlock_135_2_30_first = textBlock_135_1_30;
                Avalonia.StyledProperty<string> styledProperty_135_2 = Avalonia.Controls.TextBlock.TextProperty;
                // Same path pattern as the caption, but its property info comes from cqjx, so this
                // label can show a different source value.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_2 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqjx(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_2 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding t_135_2 = compiledBindingExtension_135_2.ProvideValue(context_testValueAccess_135_2);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)textBlock_135_2_30_last).Bind(styledProperty_135_2, t_135_2);
                ((Avalonia.StyledElement)textBlock_135_2_30_first).Classes.Add("label");
                ((Avalonia.Layout.Layoutable)textBlock_135_2_30_first).VerticalAlignment = (Avalonia.Layout.VerticalAlignment)((int)2);
                ((Avalonia.Layout.Layoutable)textBlock_135_2_30_first).Margin = new Avalonia.Thickness(8d, 0d, 8d, 0d);
                // Ends the label's turn as parent. The Grid is again on top of the stack when the
                // ComboBox is created.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock_135_2_interm_1_289_154)).EndInit();
                Avalonia.Controls.Controls controls_135_427_164 = ((Avalonia.Controls.Panel)parentStack_135_value_33_last).Children;
                // Third child: a ComboBox in the 240-pixel column. It receives four bindings:
                // items, selected item, displayed member and visibility.
                Avalonia.Controls.ComboBox comboBox_135_455_65 = new Avalonia.Controls.ComboBox();
                Avalonia.Controls.ComboBox comboBox_135_3_interm_3_65_426 = comboBox_135_455_65;
                ((System.ComponentModel.ISupportInitialize)(comboBox_135_455_65)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)controls_135_427_164).Add((Avalonia.Controls.Control)comboBox_135_455_65);
                Avalonia.Controls.ComboBox comboBox_135_3_interm_1_645_1001 = comboBox_135_3_interm_3_65_426;
                Avalonia.Controls.ComboBox comboBox_135_3_30 = comboBox_135_3_interm_1_645_1001;
                context.PushParent(comboBox_135_3_30);
                Avalonia.Controls.ComboBox comboBox_135_3_30_last = comboBox_135_3_30;
                global::Avalonia.Controls.Grid.SetColumn(comboBox_135_3_30, 2);
                Avalonia.Controls.ComboBox comboBox_135_3_30_first = comboBox_135_3_30;
                // ItemsSource is bound to the path from cqka. The list shown in the drop-down
                // follows that source collection whenever the property raises PropertyChanged.
                Avalonia.StyledProperty<global::System.Collections.IEnumerable> styledProperty_135_3 = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_3 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqka(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_3 = context;
                context.ProvideTargetProperty = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                Avalonia.Data.CompiledBinding t_135_3 = compiledBindingExtension_135_3.ProvideValue(context_testValueAccess_135_3);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)comboBox_135_3_30_last).Bind(styledProperty_135_3, t_135_3);
                Avalonia.Controls.ComboBox comboBox_135_3_30_last_new_interim_30_493 = comboBox_135_3_30;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_4 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqkd(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_4 = context;
                // The target is SelectedItemProperty, cast to its DirectProperty type, so the
                // binding produced here is made for the selected item.
                context.ProvideTargetProperty = (Avalonia.DirectProperty<Avalonia.Controls.Primitives.SelectingItemsControl, object>)Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty;
                Avalonia.Data.CompiledBinding t_135_4 = compiledBindingExtension_135_4.ProvideValue(context_testValueAccess_135_4);
                context.ProvideTargetProperty = null;
                // This binding is handed to XamlDynamicSetters.dwcg together with the ComboBox
                // instead of going through Bind like the others.
                CompiledAvaloniaXaml.XamlDynamicSetters.dwcg(comboBox_135_3_30_last_new_interim_30_493, t_135_4);
                Avalonia.Controls.ComboBox comboBox_135_3_30_last_new_interim_30 = comboBox_135_3_30;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_5 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bsly(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_5 = context;
                context.ProvideTargetProperty = Avalonia.Controls.ItemsControl.DisplayMemberBindingProperty;
                Avalonia.Data.CompiledBinding t_135_5 = compiledBindingExtension_135_5.ProvideValue(context_testValueAccess_135_5);
                context.ProvideTargetProperty = null;
                ((Avalonia.Controls.ItemsControl)comboBox_135_3_30_last_new_interim_30).DisplayMemberBinding = t_135_5;
                ((Avalonia.Layout.Layoutable)comboBox_135_3_30_first).HorizontalAlignment = (Avalonia.Layout.HorizontalAlignment)((int)0);
                Avalonia.StyledProperty<bool> styledProperty_135_4 = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_6 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqkf(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_6 = context;
                context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Data.CompiledBinding t_135_6 = compiledBindingExtension_135_6.ProvideValue(context_testValueAccess_135_6);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)comboBox_135_3_30_last).Bind(styledProperty_135_4, t_135_6);
                // Ends the ComboBox's setup. The parent stack and ProvideTargetProperty are both
                // back to their state before the ComboBox was created.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(comboBox_135_3_interm_1_645_1001)).EndInit();
                Avalonia.Controls.Controls controls_135_767_301 = ((Avalonia.Controls.Panel)parentStack_135_value_33_last).Children;
                // Fourth child: a TextBlock with fixed text that is placed in the same column as
                // the ComboBox.
                Avalonia.Controls.TextBlock textBlock_135_779_291 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock_135_4_interm_3_291_766 = textBlock_135_779_291;
                ((System.ComponentModel.ISupportInitialize)(textBlock_135_779_291)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)controls_135_767_301).Add((Avalonia.Controls.Control)textBlock_135_779_291);
                Avalonia.Controls.TextBlock textBlock_135_4_interm_1_827_902 = textBlock_135_4_interm_3_291_766;
                // The shared TextBlock variable is reassigned a third time. From here on it refers
                // to this placeholder text, not to the caption or the label.
                textBlock_135_1_30 = textBlock_135_4_interm_1_827_902;
                context.PushParent(textBlock_135_1_30);
                Avalonia.Controls.TextBlock textBlock_135_4_30_last = textBlock_135_1_30;
                // Column 2, the same cell as the ComboBox. Whether both appear at once depends
                // only on their separate IsVisible bindings.
                global::Avalonia.Controls.Grid.SetColumn(textBlock_135_1_30, 2);
                ((Avalonia.Controls.TextBlock)textBlock_135_4_30_last).Text = "sin lotes con saldo";
                Avalonia.Controls.TextBlock textBlock_135_4_30_first = textBlock_135_4_30_last;
                ((Avalonia.StyledElement)textBlock_135_4_30_first).Classes.Add("label");
                ((Avalonia.Layout.Layoutable)textBlock_135_4_30_first).VerticalAlignment = (Avalonia.Layout.VerticalAlignment)((int)2);
                // The placeholder's visibility uses a different path (cqkh) from the ComboBox
                // (cqkf). Each one's visibility therefore depends only on its own source property.
                Avalonia.StyledProperty<bool> styledProperty_135_5 = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_7 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqkh(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_7 = context;
                context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Data.CompiledBinding t_135_7 = compiledBindingExtension_135_7.ProvideValue(context_testValueAccess_135_7);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)textBlock_135_4_30_first).Bind(styledProperty_135_5, t_135_7);
                // Pops the placeholder so the Grid is on top of the stack for the last child.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock_135_4_interm_1_827_902)).EndInit();
                Avalonia.Controls.Controls controls_135_935_324 = ((Avalonia.Controls.Panel)parentStack_135_value_33_last).Children;
                // Fifth child: a TextBox in the 90-pixel column 4. Column 3, the 8-pixel gap,
                // separates it from the ComboBox cell.
                Avalonia.Controls.TextBox textBox_135_963_105 = new Avalonia.Controls.TextBox();
                Avalonia.Controls.TextBox textBox_135_5_interm_3_105_934 = textBox_135_963_105;
                ((System.ComponentModel.ISupportInitialize)(textBox_135_963_105)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)controls_135_935_324).Add((Avalonia.Controls.Control)textBox_135_963_105);
                Avalonia.Controls.TextBox textBox_135_5_interm_1_962_1093 = textBox_135_5_interm_3_105_934;
                Avalonia.Controls.TextBox textBox_135_5_30 = textBox_135_5_interm_1_962_1093;
                context.PushParent(textBox_135_5_30);
                Avalonia.Controls.TextBox textBox_135_5_30_last = textBox_135_5_30;
                global::Avalonia.Controls.Grid.SetColumn(textBox_135_5_30, 4);
                Avalonia.Controls.TextBox textBox_135_5_30_first = textBox_135_5_30;
                // Text is bound to the path from cqkk. Avalonia registers TextBox.TextProperty as
                // two-way by default, so edits are written back to the source.
                Avalonia.StyledProperty<string> styledProperty_135_6 = Avalonia.Controls.TextBox.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_8 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqkk(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_8 = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBox.TextProperty;
                Avalonia.Data.CompiledBinding t_135_8 = compiledBindingExtension_135_8.ProvideValue(context_testValueAccess_135_8);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)textBox_135_5_30_last).Bind(styledProperty_135_6, t_135_8);
                ((Avalonia.Controls.TextBox)textBox_135_5_30_first).TextAlignment = (Avalonia.Media.TextAlignment)((int)2);
                // TextAlignment 2 on the previous line is Right. This visibility binding reuses
                // cqkf, so the TextBox shows and hides together with the ComboBox.
                Avalonia.StyledProperty<bool> styledProperty_135_7 = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_135_9 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.cqkf(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<PrivoRix.Views.LotesView> context_testValueAccess_135_9 = context;
                context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Data.CompiledBinding t_135_9 = compiledBindingExtension_135_9.ProvideValue(context_testValueAccess_135_9);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)textBox_135_5_30_last).Bind(styledProperty_135_7, t_135_9);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBox_135_5_interm_1_962_1093)).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(parentStack_135_value_4_75)).EndInit();
                // The Grid is returned only after its own EndInit, so the caller receives a fully
                // initialized tree with all five children attached.
                return (object)(parentStack_135_value_4_75);
            }
        }
    }
}
