/*
 * Builds one shortcut button per call. The button toggles its "activo" class from a bound value
 * and shows a tooltip. Its command comes from the MainViewModel of the nearest ItemsControl, and
 * the item itself is passed as the parameter. A context menu calls the root view's
 * QuitarAtajo_Click, and the content is an icon beside trimmed text. CrearEnlace supplies the
 * plain one-property bindings, and Build_3 returns an empty StackPanel.
 */
#pragma warning disable 1591

namespace PrivoRix.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Data.Core.Plugins;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using PrivoRix.ViewModels;
    
    
    /// <summary>
    /// MainView
    /// </summary>
    public partial class MainView : UserControl {

        private partial class XamlClosure_141 {
            /// <summary>
            /// The path reads one property of the current DataContext through a property-changed
            /// accessor, so the target updates whenever that property changes.
            /// </summary>
            private static CompiledBinding CrearEnlace(IPropertyInfo propiedad) {
                return new CompiledBinding(
                    new CompiledBindingPathBuilder()
                        .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());
            }

            public static object Build_2(IServiceProvider serviceProvider) {
                // The context's RootObject is the MainView whose QuitarAtajo_Click handler is
                // attached below.
                var context = CreateContext(serviceProvider);

                var boton = new Button();
                boton.Classes.Add("atajo");
                // Adds the "activo" class while the bound value is true and removes it when the
                // value becomes false.
                boton.BindClass("activo", CrearEnlace(CompiledAvaloniaXaml.XamlIlHelpers.crkn()), null);

                // Climbs to the first ItemsControl ancestor, casts its DataContext to
                // MainViewModel and reads the command there. The command therefore comes from the
                // view model, not from the item the button shows.
                var enlaceComando = new CompiledBinding(
                    new CompiledBindingPathBuilder()
                        .Ancestor(typeof(ItemsControl), 0)
                        .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .TypeCast<MainViewModel>()
                        .Property(CompiledAvaloniaXaml.XamlIlHelpers.crkp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());
                boton.Bind(Button.CommandProperty, enlaceComando);
                // An empty path binds to the button's own DataContext, so the command receives the
                // shortcut item itself.
                boton.Bind(Button.CommandParameterProperty, new CompiledBinding(new CompiledBindingPathBuilder().Build()));
                boton.Bind(ToolTip.TipProperty, CrearEnlace(CompiledAvaloniaXaml.XamlIlHelpers.crjw()));

                var menuContextual = new ContextMenu();
                boton.ContextMenu = menuContextual;
                var quitar = new MenuItem();
                menuContextual.Items.Add(quitar);
                quitar.Header = "Quitar de los accesos rápidos";
                // With handledEventsToo set to false, clicks already marked handled never reach
                // QuitarAtajo_Click.
                quitar.AddHandler(MenuItem.ClickEvent,
                    new EventHandler<RoutedEventArgs>(context.RootObject.QuitarAtajo_Click),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                var contenido = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12
                };
                boton.Content = contenido;

                // The fixed 15-unit width makes the text start at the same offset whatever the
                // icon's size.
                var panelIcono = new Panel {
                    Width = 15,
                    VerticalAlignment = VerticalAlignment.Center
                };
                contenido.Children.Add(panelIcono);

                var icono = new PathIcon();
                panelIcono.Children.Add(icono);
                icono.Classes.Add("nav-icon");
                icono.Bind(PathIcon.DataProperty, CrearEnlace(CompiledAvaloniaXaml.XamlIlHelpers.crkr()));
                icono.HorizontalAlignment = HorizontalAlignment.Center;

                var texto = new TextBlock();
                contenido.Children.Add(texto);
                texto.Bind(TextBlock.TextProperty, CrearEnlace(CompiledAvaloniaXaml.XamlIlHelpers.crku()));
                texto.FontSize = 12;
                texto.VerticalAlignment = VerticalAlignment.Center;
                // Long names end in an ellipsis instead of widening the button.
                texto.TextTrimming = TextTrimming.CharacterEllipsis;

                return boton;
            }

            public static object Build_3(IServiceProvider serviceProvider) {
                // Returns an empty StackPanel with no children or settings.
                return new StackPanel();
            }
        }
    }
}
