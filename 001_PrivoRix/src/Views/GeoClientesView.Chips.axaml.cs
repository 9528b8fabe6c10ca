/*
 * Builds the state chips shown for each CategoriaGeo item, registers the view's icon geometries in
 * a resource dictionary, and sends button clicks inside the view to the view model. Each chip
 * binds its look, tooltip and Tag to its item. Accion reads that Tag back to decide which view
 * model call to make. Other buttons reach the same handler through their class and Tag, so the
 * class names used here must match the ones set on those buttons.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class GeoClientesView : UserControl
{
    // Panel horizontal de los chips de estado.
    private static readonly FuncTemplate<Panel?> PanelChipsEstado =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Both template arguments are ignored and each item gets a fresh chip. The chip gets its data
    /// only through bindings on its DataContext, which is the CategoriaGeo item.
    /// </summary>
    private static readonly FuncDataTemplate<CategoriaGeo> PlantillaChipEstado =
        new((_, _) => CrearChipEstado());

    /// <summary>
    /// Each geometry is parsed when this runs and stored under a fixed key, replacing any entry
    /// that already has that key.
    /// </summary>
    private static void AgregarIconos(IResourceDictionary recursos)
    {
        recursos["IconoMas"] = StreamGeometry.Parse("M11 5h2v6h6v2h-6v6h-2v-6H5v-2h6z");
        recursos["IconoMenos"] = StreamGeometry.Parse("M5 11h14v2H5z");
        recursos["IconoPoligono"] = StreamGeometry.Parse("F1 M4 6 L12 2 L20 7 L18 19 L6 20 Z M6.2 7.3 L7.6 18 L16.4 17.3 L18 8 L12 4.3 Z");
        recursos["IconoIndicador"] = StreamGeometry.Parse("M11 2h2v20h-2z M13 4h6l2 2.5-2 2.5h-6z M11 11H5l-2 2.5 2 2.5h6z");
        recursos["IconoMarcador"] = StreamGeometry.Parse("M6 2h12v20l-6-4-6 4z");
        recursos["IconoDescargar"] = StreamGeometry.Parse("M11 3h2v9.2l3.3-3.3 1.4 1.4L12 16l-5.7-5.7 1.4-1.4L11 12.2z M4 19h16v2H4z");
        recursos["IconoRecargar"] = StreamGeometry.Parse("M12 4a8 8 0 1 0 7.75 10h-2.1A6 6 0 1 1 12 6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35A7.96 7.96 0 0 0 12 4z");
        recursos["IconoTermometro"] = StreamGeometry.Parse("F1 M10 3a2 2 0 0 1 4 0v10.3a4 4 0 1 1-4 0z M11.2 3.2v10.8l-.6.4a2.8 2.8 0 1 0 2.8 0l-.6-.4V3.2a.8.8 0 0 0-1.6 0z");
        recursos["IconoEncuadrar"] = StreamGeometry.Parse("M3 3h7v2H5v5H3z M14 3h7v7h-2V5h-5z M3 14h2v5h5v2H3z M19 14h2v7h-7v-2h5z");
        recursos["IconoCapas"] = StreamGeometry.Parse("M12 2l10 5-10 5L2 7z M4.2 11.1L12 15l7.8-3.9L22 12.2l-10 5-10-5z M4.2 16.1L12 20l7.8-3.9L22 17.2l-10 5-10-5z");
        recursos["IconoTelefono"] = StreamGeometry.Parse("M6.6 10.8a15.1 15.1 0 0 0 6.6 6.6l2.2-2.2c.3-.3.7-.4 1-.2 1.1.4 2.3.6 3.6.6.6 0 1 .4 1 1V20c0 .6-.4 1-1 1A17 17 0 0 1 3 4c0-.6.4-1 1-1h3.5c.6 0 1 .4 1 1 0 1.3.2 2.5.6 3.6.1.3 0 .7-.2 1z");
        recursos["IconoMensaje"] = StreamGeometry.Parse("M6 3h12a3 3 0 0 1 3 3v8a3 3 0 0 1-3 3H10l-5 4v-4.2A3 3 0 0 1 3 14V6a3 3 0 0 1 3-3z");
        recursos["IconoNavegar"] = StreamGeometry.Parse("M21 3L3 10.5l7.5 3 3 7.5z");
        recursos["IconoMover"] = StreamGeometry.Parse("M12 2l3 3h-2v6h6V9l3 3-3 3v-2h-6v6h2l-3 3-3-3h2v-6H5v2l-3-3 3-3v2h6V5H9z");
    }

    private static Control CrearChipEstado()
    {
        var chip = new Button();
        chip.Classes.Add("chip-estado");
        // The "!" negation turns Conteo into a boolean and inverts it, so a count of 0 adds
        // "vacio" and a count of 3 does not.
        chip.BindClass("activo", new Binding("Activo"), null!);
        chip.BindClass("vacio", new Binding("!Conteo"), null!);
        // The Tag holds the whole item, so Accion can read a CategoriaGeo from it and toggle that
        // state by its Clave.
        chip.Bind(Control.TagProperty, new Binding());
        chip.Bind(ToolTip.TipProperty, new Binding("Nombre"));

        var fila = new StackPanel { Orientation = Orientation.Horizontal };
        chip.Content = fila;

        var punto = new Ellipse
        {
            Width = 10,
            Height = 10,
            StrokeThickness = 1,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        punto.Bind(Shape.FillProperty, new Binding("Color"));
        // The stroke is bound through a resource observable, so it follows changes to
        // BotonBordeFuerte instead of keeping the value found at creation time.
        punto.Bind(Shape.StrokeProperty, punto.GetResourceObservable("BotonBordeFuerte"));
        fila.Children.Add(punto);

        var nombre = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        nombre.Classes.Add("nombre");
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        // The NegritaSi converter turns the Activo flag into the name text's font weight.
        nombre.Bind(TextBlock.FontWeightProperty,
            new Binding("Activo") { Converter = PrivoRix.ViewModels.Converters.NegritaSi });
        fila.Children.Add(nombre);

        var conteo = new Border { VerticalAlignment = VerticalAlignment.Center };
        conteo.Classes.Add("conteo");
        var textoConteo = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        textoConteo.Bind(TextBlock.TextProperty, new Binding("Conteo"));
        conteo.Child = textoConteo;
        fila.Children.Add(conteo);

        return chip;
    }

    /// <summary>
    /// A single handler serves many buttons. It does nothing until a view model is set.
    /// </summary>
    private async void Accion(object? sender, RoutedEventArgs e)
    {
        if (e.Source is Visual v && _vm != null)
        {
            // The event source is often an inner element, such as the chip's TextBlock, so the
            // visual tree is walked upward, starting with the source itself, to find the nearest
            // Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn == null) return;
            // A URL button acts only when its Tag is a non-empty string. Relative or malformed
            // strings fail TryCreate and are ignored.
            if (btn.Classes.Contains("abrir-url") &&
                btn.Tag is string url && url.Length > 0)
            {
                var top = TopLevel.GetTopLevel(this);
                if (top == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
                try { await top.Launcher.LaunchUriAsync(uri); }
                catch { }
            }
            else if (btn.Classes.Contains("cat-item") &&
                     btn.Tag is CategoriaGeo cat) _vm.FiltrarPorCategoria(cat.Clave);
            else if (btn.Classes.Contains("chip-estado") &&
                     btn.Tag is CategoriaGeo st) _vm.AlternarEstado(st.Clave);
            else if (btn.Classes.Contains("filtro-aplicar") &&
                     btn.Tag is FiltroGeo fa) _vm.AplicarFiltroGuardado(fa);
            else if (btn.Classes.Contains("filtro-borrar") &&
                     btn.Tag is FiltroGeo fb) _vm.EliminarFiltroGuardado(fb);
            else if (btn.Classes.Contains("terr-color") &&
                     btn.Tag is string hex) _vm.ElegirColorTerritorio(hex);
        }
    }
}
