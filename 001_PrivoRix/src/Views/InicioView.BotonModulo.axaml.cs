/*
 * Builds one clickable tile for a module item. The tile is a fixed-width button whose colours,
 * icon, title and description are bound to properties of the item in its data context. Clicking it
 * runs the open-module command from the data context of the nearest enclosing UserControl, passing
 * the item itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class InicioView : UserControl
    {
        private partial class XamlClosure_126
        {
            public static object Build_8(IServiceProvider serviceProvider)
            {
                Button boton = new Button();
                boton.Classes.Add("acceso");
                boton.Width = 210.0;
                // The margin is set only on the right and bottom, which leaves a 10-unit gap after
                // each tile without adding space on its left or top edge.
                boton.Margin = new Thickness(0.0, 0.0, 10.0, 10.0);
                boton.Padding = new Thickness(14.0, 12.0, 14.0, 12.0);
                boton.HorizontalContentAlignment = HorizontalAlignment.Left;
                boton.Bind(Button.BackgroundProperty, new Binding("Fondo"));
                boton.Bind(Button.BorderBrushProperty, new Binding("Borde"));
                boton.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
                // The tile's own data context is the item, so this binding climbs to the first
                // UserControl ancestor and reads AbrirModuloCommand from that ancestor's
                // DataContext. If there is no such ancestor, the binding has no source.
                boton.Bind(Button.CommandProperty, new Binding("DataContext.AbrirModuloCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // An empty binding path binds to the whole data context, so the command receives
                // the item object as its parameter.
                boton.Bind(Button.CommandParameterProperty, new Binding());

                StackPanel fila = new StackPanel();
                boton.Content = fila;
                fila.Orientation = Orientation.Horizontal;
                fila.Spacing = 11.0;

                PathIcon icono = new PathIcon();
                fila.Children.Add(icono);
                icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
                icono.Width = 19.0;
                icono.Height = 19.0;
                icono.VerticalAlignment = VerticalAlignment.Center;
                icono.Bind(PathIcon.ForegroundProperty, new Binding("Acento"));

                StackPanel textos = new StackPanel();
                fila.Children.Add(textos);
                textos.Spacing = 1.0;
                textos.VerticalAlignment = VerticalAlignment.Center;

                TextBlock titulo = new TextBlock();
                textos.Children.Add(titulo);
                titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
                titulo.FontSize = 13.0;
                titulo.FontWeight = FontWeight.SemiBold;

                TextBlock descripcion = new TextBlock();
                textos.Children.Add(descripcion);
                descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
                descripcion.FontSize = 10.5;
                // The lower opacity keeps the description visually secondary to the semibold title
                // above it.
                descripcion.Opacity = 0.6;

                return boton;
            }
        }
    }
}
