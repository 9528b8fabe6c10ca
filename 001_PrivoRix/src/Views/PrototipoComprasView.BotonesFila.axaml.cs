using System;
using Avalonia;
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
        private partial class XamlClosure_207
        {
            // Enlace a una propiedad del modelo de la vista, visto desde la plantilla de la fila
            private static CompiledBinding EnlaceAlModelo(IPropertyInfo propiedad)
            {
                return new CompiledBinding(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<PrototipoComprasViewModel>()
                    .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            // Enlace a la fila misma
            private static CompiledBinding EnlaceALaFila()
            {
                return new CompiledBinding(new CompiledBindingPathBuilder().Build());
            }

            // Enlace a una propiedad de la fila
            private static CompiledBinding EnlaceAPropiedadDeFila(IPropertyInfo propiedad)
            {
                return new CompiledBinding(new CompiledBindingPathBuilder()
                    .Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            // Botón de edición de la fila
            public static object Build_11(IServiceProvider serviceProvider)
            {
                var boton = new Button();
                boton.BeginInit();
                boton.Classes.Add("icono");
                boton.Classes.Add("accion-editar");
                boton.Padding = new Thickness(7, 5, 7, 5);
                boton.Margin = new Thickness(4, 2, 4, 2);
                ToolTip.SetTip(boton, "Editar");
                boton.HorizontalAlignment = HorizontalAlignment.Center;
                boton.Bind(Button.CommandProperty, EnlaceAlModelo(XamlIlHelpers.ComandoEditarInfo()));
                boton.Bind(Button.CommandParameterProperty, EnlaceALaFila());

                var icono = new PathIcon();
                icono.BeginInit();
                boton.Content = icono;
                icono.Data = new StaticResourceExtension("IconEditar").ProvideValue(serviceProvider) as Geometry;
                icono.Width = 14;
                icono.Height = 14;
                icono.EndInit();

                boton.EndInit();
                return boton;
            }

            // Botones de bitácora y deshacer de la fila
            public static object Build_12(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.BeginInit();
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 6;
                panel.Margin = new Thickness(4, 2, 4, 2);
                panel.VerticalAlignment = VerticalAlignment.Center;

                var btBitacora = new Button();
                btBitacora.BeginInit();
                panel.Children.Add(btBitacora);
                btBitacora.Padding = new Thickness(10, 4, 10, 4);
                btBitacora.Bind(Button.CommandProperty, EnlaceAlModelo(XamlIlHelpers.ComandoBitacoraInfo()));
                btBitacora.Bind(Button.CommandParameterProperty, EnlaceALaFila());
                ToolTip.SetTip(btBitacora, "Quién, cuándo, cómo se reconoció cada producto, y el stock y costo antes y después");
                var textoBitacora = new TextBlock();
                textoBitacora.BeginInit();
                btBitacora.Content = textoBitacora;
                textoBitacora.Text = "Bitácora";
                textoBitacora.EndInit();
                btBitacora.EndInit();

                var btDeshacer = new Button();
                btDeshacer.BeginInit();
                panel.Children.Add(btDeshacer);
                btDeshacer.Padding = new Thickness(10, 4, 10, 4);
                btDeshacer.Bind(Visual.IsVisibleProperty, EnlaceAPropiedadDeFila(XamlIlHelpers.DeshacerVisibleInfo()));
                ToolTip.SetTip(btDeshacer, "Devuelve el stock y el costo, y saca la compra: los productos se quedan, para volver a importarla");
                btDeshacer.Bind(Button.CommandProperty, EnlaceAlModelo(XamlIlHelpers.ComandoDeshacerInfo()));
                btDeshacer.Bind(Button.CommandParameterProperty, EnlaceALaFila());
                var textoDeshacer = new TextBlock();
                textoDeshacer.BeginInit();
                btDeshacer.Content = textoDeshacer;
                textoDeshacer.Text = "Deshacer";
                textoDeshacer.EndInit();
                btDeshacer.EndInit();

                panel.EndInit();
                return panel;
            }

            // Botones de ver y quitar de la fila
            public static object Build_13(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.BeginInit();
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 6;
                panel.Margin = new Thickness(4, 2, 4, 2);
                panel.VerticalAlignment = VerticalAlignment.Center;

                var btVer = new Button();
                btVer.BeginInit();
                panel.Children.Add(btVer);
                btVer.Padding = new Thickness(10, 4, 10, 4);
                btVer.Bind(Button.CommandProperty, EnlaceAlModelo(XamlIlHelpers.ComandoVerInfo()));
                btVer.Bind(Button.CommandParameterProperty, EnlaceALaFila());
                var textoVer = new TextBlock();
                textoVer.BeginInit();
                btVer.Content = textoVer;
                textoVer.Text = "Ver";
                textoVer.EndInit();
                btVer.EndInit();

                var btQuitarFila = new Button();
                btQuitarFila.BeginInit();
                panel.Children.Add(btQuitarFila);
                btQuitarFila.Padding = new Thickness(10, 4, 10, 4);
                btQuitarFila.Bind(Button.CommandProperty, EnlaceAlModelo(XamlIlHelpers.ComandoQuitarInfo()));
                btQuitarFila.Bind(Button.CommandParameterProperty, EnlaceALaFila());
                var textoQuitar = new TextBlock();
                textoQuitar.BeginInit();
                btQuitarFila.Content = textoQuitar;
                textoQuitar.Text = "Quitar";
                textoQuitar.EndInit();
                btQuitarFila.EndInit();

                panel.EndInit();
                return panel;
            }

            // Casilla de marca de la fila
            public static object Build_14(IServiceProvider serviceProvider)
            {
                var casilla = new CheckBox();
                casilla.BeginInit();
                casilla.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, EnlaceAPropiedadDeFila(XamlIlHelpers.MarcadoInfo()));
                casilla.HorizontalAlignment = HorizontalAlignment.Center;
                casilla.VerticalAlignment = VerticalAlignment.Center;
                casilla.EndInit();
                return casilla;
            }
        }
    }
}
