/*
 * Builds in code the visual trees for three templates of the clients view. One is a row of action
 * controls for a state item, one is a colour marker next to a name, and one is an empty wrap
 * panel. Each Build method takes a service provider and returns a new root on every call. Bindings
 * resolve against the DataContext each instance gets, so the bound item needs EsSistema,
 * EsEditable, Color, TieneColor and Nombre properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ClientesView : UserControl
    {
        private partial class XamlClosure_35
        {
            public static object Build_18(IServiceProvider serviceProvider)
            {
                // The context from CreateContext is passed to each StaticResourceExtension lookup
                // below. Build_19 and Build_20 make no static lookups, so they never create one.
                var context = CreateContext(serviceProvider);

                var root = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Margin = new Thickness(6, 0, 6, 0)
                };

                var fijo = new StackPanel();
                root.Children.Add(fijo);
                fijo.Orientation = Orientation.Horizontal;
                fijo.Spacing = 5;
                // The fixed badge depends only on EsSistema, while both buttons depend on
                // EsEditable. These are independent bindings, so the badge and the buttons can
                // both show, or neither can, depending on the item's values.
                fijo.Bind(Visual.IsVisibleProperty, new Binding("EsSistema"));
                fijo.VerticalAlignment = VerticalAlignment.Center;
                fijo.Margin = new Thickness(4, 0, 4, 0);
                ToolTip.SetTip(fijo, "Este estado es de Gescom: no se edita ni se elimina, porque el Predictor de pedidos trabaja con él.");

                var candado = new PathIcon();
                fijo.Children.Add(candado);
                // The 'as Geometry' cast gives null if the resource is not a Geometry. In that
                // case the icon is left empty instead of throwing.
                candado.Data = new StaticResourceExtension("IconEscudoCandado").ProvideValue(context) as Geometry;
                candado.Width = 13;
                candado.Height = 13;
                candado.Opacity = 0.6;

                var textoFijo = new TextBlock();
                fijo.Children.Add(textoFijo);
                textoFijo.Text = "Fijo";
                textoFijo.FontSize = 12;
                textoFijo.Opacity = 0.7;
                textoFijo.VerticalAlignment = VerticalAlignment.Center;

                var editar = new Button();
                root.Children.Add(editar);
                editar.Classes.Add("icono");
                editar.Classes.Add("plano");
                editar.Classes.Add("fila");
                editar.Classes.Add("cat-editar");
                // An empty Binding has no path, so Tag receives the whole DataContext item. Any
                // code holding the button can reach that row's item through Tag.
                editar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(editar, "Editar");
                editar.Bind(Visual.IsVisibleProperty, new Binding("EsEditable"));

                var iconoEditar = new PathIcon();
                editar.Content = iconoEditar;
                iconoEditar.Data = new StaticResourceExtension("IconEditar").ProvideValue(context) as Geometry;
                iconoEditar.Width = 14;
                iconoEditar.Height = 14;

                var eliminar = new Button();
                root.Children.Add(eliminar);
                eliminar.Classes.Add("icono");
                eliminar.Classes.Add("plano");
                eliminar.Classes.Add("fila");
                eliminar.Classes.Add("cat-eliminar");
                eliminar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(eliminar, "Eliminar");
                eliminar.Bind(Visual.IsVisibleProperty, new Binding("EsEditable"));

                var iconoEliminar = new PathIcon();
                eliminar.Content = iconoEliminar;
                iconoEliminar.Data = new StaticResourceExtension("IconBasurero").ProvideValue(context) as Geometry;
                iconoEliminar.Width = 14;
                iconoEliminar.Height = 14;
                // GetResourceObservable keeps tracking the resource, so the delete icon's colour
                // updates when the resource changes. The geometries above are looked up once at
                // build time.
                iconoEliminar.Bind(PathIcon.ForegroundProperty, iconoEliminar.GetResourceObservable("TextoPeligro"));

                return root;
            }

            public static object Build_19(IServiceProvider serviceProvider)
            {
                var root = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                // A Panel stacks both ellipses in the same 12 by 12 cell. The TieneColor and
                // !TieneColor bindings keep exactly one of them visible.
                var marca = new Panel();
                root.Children.Add(marca);
                marca.Width = 12;
                marca.Height = 12;
                marca.VerticalAlignment = VerticalAlignment.Center;

                var relleno = new Ellipse();
                marca.Children.Add(relleno);
                relleno.Bind(Shape.FillProperty, new Binding("Color"));
                relleno.Bind(Visual.IsVisibleProperty, new Binding("TieneColor"));
                // Both ellipses take their stroke from the same live resource, so the outline
                // matches whichever one is showing.
                relleno.Bind(Shape.StrokeProperty, relleno.GetResourceObservable("BotonBordeFuerte"));
                relleno.StrokeThickness = 0.8;

                var vacio = new Ellipse();
                marca.Children.Add(vacio);
                vacio.Bind(Shape.StrokeProperty, vacio.GetResourceObservable("BotonBordeFuerte"));
                vacio.StrokeThickness = 1.5;
                // The leading '!' negates the bound value. An item without colour shows this
                // hollow ring, with its thicker 1.5 stroke, instead of the filled dot.
                vacio.Bind(Visual.IsVisibleProperty, new Binding("!TieneColor"));

                var nombre = new TextBlock();
                root.Children.Add(nombre);
                nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                nombre.VerticalAlignment = VerticalAlignment.Center;

                return root;
            }

            public static object Build_20(IServiceProvider serviceProvider)
            {
                // Each call returns a new, empty WrapPanel; no children or bindings are added
                // here.
                return new WrapPanel();
            }
        }
    }
}
