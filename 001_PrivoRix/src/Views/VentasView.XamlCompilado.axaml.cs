/*
 * Builds two control trees for VentasView: a Button styled as a "vv-chip" and a UniformGrid. Each
 * builder follows the same order. It creates a context and calls BeginInit. It pushes the new
 * control as parent, then creates each compiled binding and applies it. It pops the parent and
 * calls EndInit. Around every ProvideValue call, ProvideTargetProperty is set to the target and
 * then reset to null, so the next extension never sees a stale target.
 */
#nullable disable
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CompiledAvaloniaXaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VentasView : UserControl
{

    private partial class XamlClosure_282
    {
        /// <summary>
        /// Returns a new Button on each call, built from the context that CreateContext derives
        /// from the given service provider.
        /// </summary>
        public static global::System.Object Build_39(global::System.IServiceProvider _)
        {
            var context = CreateContext(_);
            context.IntermediateRoot = new global::Avalonia.Controls.Button 
            {
            };
            var __meta = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)(__meta)).BeginInit();
            var typedRoot = (global::Avalonia.Controls.Button)__meta;
            var __parent = typedRoot;
            context.PushParent(__parent);
            var __parent0 = typedRoot;
            var typed0 = __parent0;
            // Content follows the property from XamlIlHelpers.duvu() on the button's own
            // DataContext. The INPC accessor re-reads it when INotifyPropertyChanged reports a
            // change.
            var __e = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.duvu(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor
            ).Build())
            {
            };
            context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
            var __binding = __e.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dwcn(typed0, __binding);
            ((global::Avalonia.StyledElement)(typed0)).Classes.Add("vv-chip");
            var __parent1 = typed0;
            var __e0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.duvx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor
            ).Build())
            {
            };
            // A class binding has no AvaloniaProperty to target, so the target is given as the
            // string "class:accent" instead.
            context.ProvideTargetProperty = "class:accent";
            var __binding0 = __e0.ProvideValue(context);
            context.ProvideTargetProperty = null;
            global::Avalonia.Data.BindingBase __binding1 = __binding0;
            global::Avalonia.StyledElementExtensions.BindClass((global::Avalonia.StyledElement)(__parent1), "accent", __binding1, null);
            var __parent3 = typed0;
            // The command does not come from the button's own DataContext. The path climbs to the
            // nearest ItemsControl ancestor (level 0), reads its DataContext, and casts it to
            // VentasViewModel. It then reads the property from XamlIlHelpers.duvz().
            var __e1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor
            ).TypeCast<global::PrivoRix.ViewModels.VentasViewModel>().Property(XamlIlHelpers.duvz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor
            ).Build())
            {
            };
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            var __binding2 = __e1.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)(__parent3)).Bind((global::Avalonia.AvaloniaProperty)(global::Avalonia.Controls.Button.CommandProperty), __binding2);
            // With no path, this binding yields the button's DataContext itself, so the command
            // receives that object as its parameter.
            var __e2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
            var __binding3 = __e2.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dwcc(typed0, __binding3);
            // Balances the PushParent above; unbalanced push and pop calls would leave the wrong
            // parent on the context.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)(__meta)).EndInit();
            return __meta;
        }
        /// <summary>
        /// Returns a new UniformGrid whose column count is bound rather than fixed.
        /// </summary>
        public static global::System.Object Build_40(global::System.IServiceProvider _)
        {
            var context = CreateContext(_);
            context.IntermediateRoot = new global::Avalonia.Controls.Primitives.UniformGrid 
            {
            };
            var __meta = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)(__meta)).BeginInit();
            var typedRoot = (global::Avalonia.Controls.Primitives.UniformGrid)__meta;
            var __parent = typedRoot;
            context.PushParent(__parent);
            var __parent0 = typedRoot;
            var typed0 = __parent0;
            // Columns tracks the property from XamlIlHelpers.duwh() on the grid's DataContext. A
            // change reported through INotifyPropertyChanged updates the column count.
            var __e = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.duwh(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor
            ).Build())
            {
            };
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.UniformGrid.ColumnsProperty;
            var __binding = __e.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)(typed0)).Bind((global::Avalonia.AvaloniaProperty)(global::Avalonia.Controls.Primitives.UniformGrid.ColumnsProperty), __binding);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)(__meta)).EndInit();
            return __meta;
        }
    }
}
