/*
 * Builds three pieces of the purchases view in code: a panel with two icon buttons for reconciling
 * and approving an invoice, a centered checkbox bound to MarcaTodas, and a cell that stacks a text
 * line over amber status pills and a scanned-document icon. Each builder creates a new control
 * tree from the service provider it is given. The tree's bindings resolve against whatever data
 * context the tree receives. Icon shapes come from BuscarGeometria, which searches the root
 * object's resources first and then the application's.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ComprasView : UserControl
    {
        private partial class XamlClosure_44
        {
            /// <summary>
            /// Both buttons go into a plain Panel, which stacks its children in the same space
            /// instead of placing them side by side. Their bound visibility flags decide which one
            /// shows, and if both flags are true the buttons overlap.
            /// </summary>
            public static object Build_1(IServiceProvider provider)
            {
                var panel = new Panel();

                var botonConciliar = new Button();
                panel.Children.Add(botonConciliar);
                botonConciliar.Classes.Add("icono");
                botonConciliar.Classes.Add("conciliar-factura");
                // Copies the data item's Tag onto the button, so any code that reads the button's
                // Tag gets the value of the bound item.
                botonConciliar.Bind(Control.TagProperty, new Binding("Tag"));
                botonConciliar.Padding = new Thickness(8, 4, 8, 4);
                botonConciliar.HorizontalAlignment = HorizontalAlignment.Center;
                botonConciliar.Bind(Visual.IsVisibleProperty, new Binding("PuedeConciliar"));
                ToolTip.SetTip(botonConciliar, "Conciliar: pasar los productos de esta factura al inventario");
                var iconoConciliar = new PathIcon();
                botonConciliar.Content = iconoConciliar;
                iconoConciliar.Classes.Add("btn-icon");
                // If no Geometry is found under the key, Data is null and the button shows an
                // empty icon.
                iconoConciliar.Data = BuscarGeometria(provider, "IconBalanza");

                var botonVisar = new Button();
                panel.Children.Add(botonVisar);
                botonVisar.Classes.Add("icono");
                botonVisar.Classes.Add("visar-factura");
                botonVisar.Bind(Control.TagProperty, new Binding("Tag"));
                botonVisar.Padding = new Thickness(8, 4, 8, 4);
                botonVisar.HorizontalAlignment = HorizontalAlignment.Center;
                botonVisar.Bind(Visual.IsVisibleProperty, new Binding("MostrarLupaPdf"));
                ToolTip.SetTip(botonVisar, "Visar: aprobar esta factura escaneada");
                var iconoVisar = new PathIcon();
                botonVisar.Content = iconoVisar;
                iconoVisar.Classes.Add("btn-icon");
                iconoVisar.Data = BuscarGeometria(provider, "IconDocumentoOk");
                // GetResourceObservable makes the foreground follow the resource instead of
                // copying it once. The resource is looked up from the icon's position in the tree,
                // and the color changes if the resource changes.
                iconoVisar.Bind(TemplatedControl.ForegroundProperty, iconoVisar.GetResourceObservable("SiiAmbarTexto"));

                return panel;
            }

            /// <summary>
            /// Returns a single checkbox whose checked state is bound two ways to MarcaTodas.
            /// </summary>
            public static object Build_2(IServiceProvider provider)
            {
                var marcaTodas = new CheckBox();
                marcaTodas.Bind(ToggleButton.IsCheckedProperty, new Binding("MarcaTodas"));
                marcaTodas.HorizontalAlignment = HorizontalAlignment.Center;
                marcaTodas.MinHeight = 18;
                // Zero padding and margin, with a minimum height of 18, keep the checkbox small so
                // it fits a narrow cell.
                marcaTodas.Padding = new Thickness(0, 0, 0, 0);
                marcaTodas.Margin = new Thickness(0, 0, 0, 0);
                return marcaTodas;
            }

            /// <summary>
            /// Children are stacked top to bottom: the TextoBin text, the FALTA DETALLE pill, then
            /// a horizontal row with the POR VISAR pill and the document icon. Each pill and the
            /// icon are shown or hidden by their own bound flag.
            /// </summary>
            public static object Build_3(IServiceProvider provider)
            {
                var contenedor = new StackPanel
                {
                    Margin = new Thickness(8, 3, 8, 3),
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var texto = new TextBlock();
                contenedor.Children.Add(texto);
                texto.Bind(TextBlock.TextProperty, new Binding("TextoBin"));
                texto.FontSize = 12;

                var faltaDetalle = new Border();
                contenedor.Children.Add(faltaDetalle);
                faltaDetalle.Classes.Add("pill");
                faltaDetalle.Classes.Add("ambar");
                faltaDetalle.HorizontalAlignment = HorizontalAlignment.Left;
                faltaDetalle.Bind(Visual.IsVisibleProperty, new Binding("MostrarFaltaDetalle"));
                ToolTip.SetTip(faltaDetalle, "Traída del RCV del SII sin detalle: abre la lupa → Editar para cargar lo que se compró");
                faltaDetalle.Child = new TextBlock { Text = "FALTA DETALLE" };

                var fila = new StackPanel();
                contenedor.Children.Add(fila);
                fila.Orientation = Orientation.Horizontal;
                fila.Spacing = 4;

                var porVisar = new Border();
                fila.Children.Add(porVisar);
                porVisar.Classes.Add("pill");
                porVisar.Classes.Add("ambar");
                porVisar.HorizontalAlignment = HorizontalAlignment.Left;
                porVisar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAdvertencia"));
                ToolTip.SetTip(porVisar, "Escaneada: espera el visado de la administración; no entra al inventario hasta visarla");
                porVisar.Child = new TextBlock { Text = "POR VISAR" };

                var iconoPdf = new PathIcon();
                fila.Children.Add(iconoPdf);
                iconoPdf.Data = BuscarGeometria(provider, "IconImagen");
                iconoPdf.Width = 12;
                iconoPdf.Height = 12;
                // The 0.7 opacity makes the document icon a faint hint next to the pill, not a
                // strong marker.
                iconoPdf.Opacity = 0.7;
                iconoPdf.VerticalAlignment = VerticalAlignment.Center;
                iconoPdf.Bind(Visual.IsVisibleProperty, new Binding("MostrarIconoPdf"));
                ToolTip.SetTip(iconoPdf, "Tiene el documento escaneado: se ve en la lupa");

                return contenedor;
            }

            /// <summary>
            /// Returns null when the key is missing from both places, or when the value found is
            /// not a Geometry, because the "as" cast yields null.
            /// </summary>
            private static Geometry BuscarGeometria(IServiceProvider provider, string clave)
            {
                IResourceHost raiz = null;
                if (provider != null)
                {
                    // The root object is searched only if it is an IResourceHost. If the provider
                    // is null, or the root is not an IResourceHost, the lookup goes straight to
                    // the application.
                    var rootProvider = provider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
                    raiz = rootProvider?.RootObject as IResourceHost;
                }

                if (raiz != null && raiz.TryFindResource(clave, out var valor))
                    return valor as Geometry;

                // Falls back to the application-wide resources, which are available only while
                // Application.Current is set.
                if (Application.Current != null && Application.Current.TryFindResource(clave, out var valorApp))
                    return valorApp as Geometry;

                return null;
            }
        }
    }
}
