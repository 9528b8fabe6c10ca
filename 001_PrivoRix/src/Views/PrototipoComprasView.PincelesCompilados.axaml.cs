/*
 * Builds the brushes and row controls used by the purchases prototype view, as factory methods
 * that take the XAML service provider and return new objects. CrearAccionesFactura makes a panel
 * of three icon buttons, each made by CrearBotonFactura. CrearInterruptorStock makes a stock
 * toggle. Visibility, toggle state and enabled state bind to the row's own data context through
 * EnlaceElemento. Commands bind through EnlaceModeloVista to the enclosing UserControl's
 * PrototipoComprasViewModel, and the command parameter is the row item itself.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PrototipoComprasView : UserControl
    {
        /// <summary>
        /// Each brush factory builds a new SolidColorBrush from a packed ARGB value, so every call
        /// returns its own instance rather than a shared one.
        /// </summary>
        private static object CrearPincelAmbarSuave(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0x33F59E0B) };

        private static object CrearPincelAmbarOscuro(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF92400E) };

        private static object CrearPincelVerdeSuave(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0x2622C55E) };

        private static object CrearPincelVerdeOscuro(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF15803D) };

        private static object CrearPincelAmbarMedio(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0x40F59E0B) };

        private static object CrearPincelAmbarClaro(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFFFCD34D) };

        private static object CrearPincelVerdeMedio(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0x3322C55E) };

        private static object CrearPincelVerdeClaro(IServiceProvider serviceProvider) =>
            new SolidColorBrush { Color = Color.FromUInt32(0xFF4ADE80) };

        /// <summary>
        /// The buttons are added in a fixed order: review, discard, recover. The first two take
        /// their visibility from the same property, so they show or hide together, while recover
        /// has its own visibility property.
        /// </summary>
        private static object CrearAccionesFactura(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(CrearBotonFactura(
                serviceProvider,
                new[] { "icono", "azul" },
                XamlIlHelpers.dfgg(),
                XamlIlHelpers.dfgi(),
                "Revisar la factura",
                "Revisar la factura",
                "IconBuscar"));

            panel.Children.Add(CrearBotonFactura(
                serviceProvider,
                new[] { "icono", "rojo" },
                XamlIlHelpers.dfgg(),
                XamlIlHelpers.dfgk(),
                "Descartar: no ingresarla por aquí (la ingresas a mano en Compras)",
                "Descartar la factura",
                "IconQuitar"));

            panel.Children.Add(CrearBotonFactura(
                serviceProvider,
                new[] { "icono" },
                XamlIlHelpers.dfgn(),
                XamlIlHelpers.dfgp(),
                "Recuperar: vuelve a la lista de facturas",
                "Recuperar la factura",
                "IconHistorial"));

            return panel;
        }

        /// <summary>
        /// Visibility is read from the row item, but the command is read from the view model. The
        /// parameterless CompiledBindingExtension binds to the DataContext itself, so the command
        /// receives the row it was clicked on.
        /// </summary>
        private static Button CrearBotonFactura(
            IServiceProvider serviceProvider,
            string[] clases,
            IPropertyInfo propiedadVisible,
            IPropertyInfo propiedadComando,
            string ayuda,
            string nombreAccesible,
            string claveIcono)
        {
            var boton = new Button
            {
                Padding = new Thickness(8d, 6d, 8d, 6d)
            };
            boton.Classes.AddRange(clases);

            // ProvideValue needs the same service provider the factory received, so that the
            // bindings resolve in this template's context.
            boton.Bind(Visual.IsVisibleProperty, EnlaceElemento(propiedadVisible).ProvideValue(serviceProvider));
            boton.Bind(Button.CommandProperty, EnlaceModeloVista(propiedadComando).ProvideValue(serviceProvider));
            boton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));

            ToolTip.SetTip(boton, ayuda);
            AutomationProperties.SetName(boton, nombreAccesible);

            var icono = new PathIcon();
            boton.Content = icono;
            icono.Classes.Add("btn-icon");
            // The icon geometry is looked up by resource key as an observable, so it follows later
            // changes to that resource instead of being read once.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(claveIcono));

            return boton;
        }

        private static object CrearInterruptorStock(IServiceProvider serviceProvider)
        {
            var interruptor = new ToggleSwitch();

            // TwoWay mode lets flipping the switch write the new value back to the row item.
            var enlaceMarcado = EnlaceElemento(XamlIlHelpers.dfhm());
            enlaceMarcado.Mode = BindingMode.TwoWay;
            interruptor.Bind(ToggleSwitch.IsCheckedProperty, enlaceMarcado.ProvideValue(serviceProvider));
            interruptor.Bind(InputElement.IsEnabledProperty, EnlaceElemento(XamlIlHelpers.dfho()).ProvideValue(serviceProvider));

            // Clearing both contents leaves only the switch itself, with no on or off label.
            interruptor.OnContent = null;
            interruptor.OffContent = null;
            interruptor.HorizontalAlignment = HorizontalAlignment.Center;
            interruptor.Margin = new Thickness(0d, 0d, 0d, 0d);
            ToolTip.SetTip(interruptor, "Encendido: vende productos con stock. Apagado: servicios (courier, telefonía, combustible…), sus facturas no entran al inventario.");

            return interruptor;
        }

        /// <summary>
        /// The path starts at the target's DataContext and reads one property through its change
        /// notifications.
        /// </summary>
        private static CompiledBindingExtension EnlaceElemento(IPropertyInfo propiedad) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// The path climbs to the nearest UserControl ancestor (level 0), reads its DataContext,
        /// and casts it to PrototipoComprasViewModel. If a control has no such ancestor, or the
        /// ancestor's context is another type, the binding finds no value.
        /// </summary>
        private static CompiledBindingExtension EnlaceModeloVista(IPropertyInfo propiedad) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<PrototipoComprasViewModel>()
                .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
    }
}
