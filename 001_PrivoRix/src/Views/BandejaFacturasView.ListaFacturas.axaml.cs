/*
 * Builds the invoice-list panel: a rounded Border with a themed background holds a StackPanel with
 * an empty-state message and an ItemsControl whose items are drawn by a FacturaAvisoVM template. A
 * shared context tracks the parent stack and target property for markup extensions, and each
 * PushParent has a matching PopParent so the stack is balanced on return. Item visuals come later
 * from Build_9.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using CompiledAvaloniaXaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class BandejaFacturasView : UserControl
{
    private partial class XamlClosure_19
    {
        public static unsafe object Build_8(IServiceProvider serviceProvider)
        {
            // The context gives markup extensions the service provider, the current parent chain
            // and the property being set.
            XamlIlContext.Context<BandejaFacturasView> context = CreateContext(serviceProvider);

            var border = new Border
            {
                Margin = new Thickness(44.0, 0.0, 12.0, 10.0),
                Padding = new Thickness(10.0, 8.0, 10.0, 8.0),
                CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0),
            };
            // Making the border the intermediate root lets resource lookups resolve from it before
            // it joins the visual tree.
            context.IntermediateRoot = border;
            context.PushParent(border);

            context.ProvideTargetProperty = Border.BackgroundProperty;
            // A dynamic resource keeps following "BandejaColumna", so the background updates if
            // that resource is replaced later.
            border.Bind(
                Border.BackgroundProperty,
                new DynamicResourceExtension("BandejaColumna").ProvideValue(context)
            );
            context.ProvideTargetProperty = null;

            var panel = new StackPanel { Spacing = 2.0 };
            border.Child = panel;
            context.PushParent(panel);

            var emptyText = new TextBlock
            {
                Text = "Sin facturas en los últimos 12 meses.",
                Opacity = 0.6,
                FontSize = 12.0,
            };
            panel.Children.Add(emptyText);
            context.PushParent(emptyText);
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            // The path reads btoa then btoc and inverts the result, so the message shows only
            // while that value is false.
            emptyText.Bind(
                Visual.IsVisibleProperty,
                new CompiledBindingExtension(
                    new CompiledBindingPathBuilder()
                        .Not()
                        .Property(XamlIlHelpers.btoa(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Property(XamlIlHelpers.btoc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build()
                ).ProvideValue(context)
            );
            context.ProvideTargetProperty = null;
            context.PopParent();

            var invoiceList = new ItemsControl();
            panel.Children.Add(invoiceList);
            context.PushParent(invoiceList);
            context.ProvideTargetProperty = ItemsControl.ItemsSourceProperty;
            // The list binds to the same btoa value that starts the empty-text path.
            invoiceList.Bind(
                ItemsControl.ItemsSourceProperty,
                new CompiledBindingExtension(
                    new CompiledBindingPathBuilder()
                        .Property(XamlIlHelpers.btoa(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build()
                ).ProvideValue(context)
            );
            context.ProvideTargetProperty = null;

            var template = new DataTemplate { DataType = typeof(FacturaAvisoVM) };
            context.PushParent(template);
            // Build_9 is passed as a function pointer with this context, so each item's controls
            // are built only when the template is applied.
            template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (IntPtr)(delegate*<IServiceProvider, object>)(&Build_9),
                context
            );
            context.PopParent();
            invoiceList.ItemTemplate = template;

            // These three pops undo the pushes for invoiceList, panel and border in reverse order.
            context.PopParent();
            context.PopParent();
            context.PopParent();
            return border;
        }
    }
}
