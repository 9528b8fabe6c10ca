/*
 * Builds, in code, the content of three kinds of data-grid cells: a coloured status pill, a row of
 * order action buttons, and a description with a warning line. Each cell reads its values through
 * bindings to the row's data context, so the same built control works for whichever order it is
 * shown with. Build_2 creates its buttons through CrearBoton, which binds every button's Tag to
 * the data context itself. It also creates its icons through CrearIcono, which resolves geometry
 * resources from the service provider passed to Build_2.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class OrdenesProduccionView : UserControl
{
    /// <summary>
    /// If hio is set, it is run on the view and the method returns. Otherwise hiv runs with a root
    /// service provider created with a null parent.
    /// </summary>
    private static void PoblarDesdeXaml(OrdenesProduccionView vista)
    {
        if (hio != null)
        {
            hio(vista);
            return;
        }
        hiv(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), vista);
    }

    /// <summary>
    /// Matches the header by exact, case-sensitive text. A header that is not a string, such as a
    /// control, becomes null and never matches.
    /// </summary>
    private static bool EsColumnaDeFacturacion(DataGridColumn columna)
    {
        var encabezado = columna.Header as string;
        return encabezado == "Total neto" || encabezado == "Facturada";
    }

    private partial class XamlClosure_167
    {
        public static object Build_1(IServiceProvider serviceProvider)
        {
            var pildora = new Border
            {
                Margin = new Thickness(6, 0, 6, 0)
            };
            pildora.Classes.Add("pill");
            // The pill's background, text and text colour all come from the row, so each state
            // brings its own colours.
            pildora.Bind(Border.BackgroundProperty, new Binding("FondoEstado"));

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorEstado"));
            pildora.Child = texto;

            return pildora;
        }

        public static object Build_2(IServiceProvider serviceProvider)
        {
            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(4, 2, 4, 2)
            };

            var ver = CrearBoton(new Thickness(7, 3, 7, 3), "icono", "plano", "accion-ver");
            ToolTip.SetTip(ver, "Ver la orden");
            ver.Content = CrearIcono("IconBuscar", serviceProvider);
            acciones.Children.Add(ver);

            var terminar = CrearBoton(new Thickness(8, 3, 8, 3), "verde", "accion-terminar");
            // Terminar, Entregar and Anular appear only while their Puede… flag is true. Ver and
            // the print button are always shown.
            terminar.Bind(Visual.IsVisibleProperty, new Binding("PuedeTerminar"));
            ToolTip.SetTip(terminar, "Registrar lo producido: entra al stock y salen los insumos");
            terminar.Content = new TextBlock { Text = "Terminar", FontSize = 11.5 };
            acciones.Children.Add(terminar);

            var entregar = CrearBoton(new Thickness(8, 3, 8, 3), "azul", "accion-entrega");
            entregar.Bind(Visual.IsVisibleProperty, new Binding("PuedeEntregar"));
            ToolTip.SetTip(entregar, "Imprimir el comprobante, que el cliente firme y registrar la entrega");
            entregar.Content = new TextBlock { Text = "Entregar", FontSize = 11.5 };
            acciones.Children.Add(entregar);

            var imprimir = CrearBoton(new Thickness(7, 3, 7, 3), "icono", "turquesa", "accion-imprimir");
            ToolTip.SetTip(imprimir, "Imprimir hoja completa: ingredientes, total a producir y para quién va (carta)");
            imprimir.Content = CrearIcono("IconImprimir", serviceProvider);
            acciones.Children.Add(imprimir);

            var anular = CrearBoton(new Thickness(8, 3, 8, 3), "rojo", "accion-anular");
            // This left margin adds to the panel's Spacing of 4, leaving a gap of 14 before
            // Anular.
            anular.Margin = new Thickness(10, 0, 0, 0);
            anular.Bind(Visual.IsVisibleProperty, new Binding("PuedeAnular"));
            anular.Content = new TextBlock { Text = "Anular", FontSize = 11.5 };
            acciones.Children.Add(anular);

            return acciones;
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            var resumen = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var principal = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            principal.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            resumen.Children.Add(principal);

            var aviso = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            aviso.Bind(TextBlock.TextProperty, new Binding("Advertencia"));
            // The warning colour follows the TextoAdvertencia resource through an observable, so a
            // later change to that resource updates the text.
            aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoAdvertencia"));
            resumen.Children.Add(aviso);

            return resumen;
        }

        private static Button CrearBoton(Thickness relleno, params string[] clases)
        {
            var boton = new Button
            {
                Padding = relleno
            };
            foreach (var clase in clases)
            {
                boton.Classes.Add(clase);
            }
            // A Binding with no path binds Tag to the whole data context, so the button carries
            // its own order object.
            boton.Bind(Control.TagProperty, new Binding());
            return boton;
        }

        private static PathIcon CrearIcono(string clave, IServiceProvider serviceProvider)
        {
            var icono = new PathIcon
            {
                Width = 12,
                Height = 12
            };
            // The as-cast leaves Data null when the resource is not a Geometry. Resolving the key
            // depends on the service provider given to the Build method.
            icono.Data = new StaticResourceExtension(clave).ProvideValue(serviceProvider) as Geometry;
            return icono;
        }
    }
}
