using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Tablas que caben en su tarjeta sin aplastarse ni salirse de ella.
    /// </summary>
    public static class TablasDesplazables
    {
        private static bool _instalado;
        private const double Holgura = 34;

        /// <summary>
        /// Marks grids whose handlers are already attached. Loaded can fire again for the same
        /// grid, and weak keys let a removed grid be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGrid, object> _congeladas =
            new ConditionalWeakTable<DataGrid, object>();

        // Se registra una sola vez para todas las tablas.
        public static void Instalar()
        {
            if (_instalado)
                return;
            _instalado = true;
            // Direct routing runs Ajustar only for the grid's own Loaded event, not for Loaded
            // events bubbling from its descendants.
            DataGrid.LoadedEvent.AddClassHandler<DataGrid>(
                (g, _) => Ajustar(g), Avalonia.Interactivity.RoutingStrategies.Direct);
        }

        /// <summary>
        /// Si está activo, la tabla no se limita al ancho visible de la página.
        /// </summary>
        public static bool SinTope { get; set; }

        private static void TopeDentroDePagina(DataGrid g)
        {
            if (SinTope)
                return;
            var pagina = g.FindAncestorOfType<ScrollViewer>();
            if (pagina == null || pagina.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
                return; // si la página ya deja mover de lado, no aplica

            EventHandler<AvaloniaPropertyChangedEventArgs> alCambiar = (s, e) =>
            {
                if (e.Property == ScrollViewer.ViewportProperty)
                    Tope();
            };
            pagina.PropertyChanged += alCambiar;
            EventHandler<Avalonia.Interactivity.RoutedEventArgs> alSalir = null;
            alSalir = (s, e) =>
            {
                pagina.PropertyChanged -= alCambiar;
                g.Unloaded -= alSalir;
            };
            g.Unloaded += alSalir;
            Dispatcher.UIThread.Post(Tope, DispatcherPriority.Background);

            void Tope()
            {
                var pos = (g.Parent as Visual ?? g).TranslatePoint(new Point(0, 0), pagina);
                if (pos == null || pagina.Viewport.Width <= 0) return;
                // The left offset is reserved again on the right. Viewport 1000, X 40 and margins
                // 8+8 give 1000-80-16 = 904.
                double espacio = Math.Floor(
                    pagina.Viewport.Width - 2 * Math.Max(0, pos.Value.X)
                    - g.Margin.Left - g.Margin.Right);
                // Caps under 200 are never applied. Changes of 1px or less are ignored so that a
                // viewport change does not set MaxWidth again for nothing.
                if (espacio >= 200 && Math.Abs(g.MaxWidth - espacio) > 1)
                    g.MaxWidth = espacio;
            }
        }

        /// <summary>Congela en su ancho actual lo que está en proporción.</summary>
        public static void FijarElasticas(DataGrid g)
        {
            foreach (var col in g.Columns)
            {
                // Star widths become fixed pixels, so a later resize moves only the dragged
                // column.
                if (col.Width.IsStar && col.ActualWidth > 0)
                    col.Width = new DataGridLength(Math.Round(col.ActualWidth));
            }
        }

        // Una columna de botones necesita su ancho de botones; no la de texto.
        // Aqui se mira que ocupa de verdad el boton.
        private static void AnchoDeBotones(DataGrid g, DataGridRow fila)
        {
            foreach (var col in g.Columns)
            {
                // Only template columns with no header or a blank header are measured here.
                if (!(col is DataGridTemplateColumn))
                    continue; // las columnas de texto sí se adaptan bien
                if (col.Header is string t && t.Trim().Length > 0)
                    continue; // las que llevan nombre llevan texto y salen bien
                if (col.Header != null && !(col.Header is string))
                    continue;
                var celda = col.GetCellContent(fila);
                if (celda == null)
                    continue;
                // An infinite size gives the content's natural width, unclipped by the column.
                celda.Measure(Avalonia.Size.Infinity);
                var contenedor = celda.FindAncestorOfType<DataGridCell>();
                // Cell padding 4+4, no border and content 60 give ceil(60+8+2) = 70. With no cell
                // found, 8 is used.
                double deseado = Math.Ceiling(celda.DesiredSize.Width
                    + (contenedor == null ? 8
                       : contenedor.Padding.Left + contenedor.Padding.Right
                         + contenedor.BorderThickness.Left + contenedor.BorderThickness.Right
                         + 2));
                // Widths of 12 or less are taken as an empty cell. MinWidth only grows here.
                if (deseado <= 12 || deseado <= col.MinWidth + 0.5)
                    continue;
                col.MinWidth = deseado;
            }
        }

        public static void Ajustar(DataGrid g)
        {
            TopeDentroDePagina(g);
            g.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            g.CanUserResizeColumns = true;

            // Ajustar runs on every Loaded, but these handlers are attached once per grid.
            if (!_congeladas.TryGetValue(g, out _))
            {
                _congeladas.Add(g, new object());

                // El primer clic en una cabecera ordena, no reparte: se fija antes.
                g.AddHandler(
                    InputElement.PointerPressedEvent,
                    (_, e) =>
                    {
                        var fuente = e.Source as Visual;
                        if (fuente?.FindAncestorOfType<DataGridColumnHeader>(true) == null)
                            return;
                        FijarElasticas(g);
                    },
                    Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

                // Cada fila se revisa al pintarse: así también las páginas que salen
                // al pasar de hoja.
                g.LoadingRow += (_, e) =>
                {
                    var fila = e.Row;
                    // Loaded priority waits until the row's cells have content.
                    Dispatcher.UIThread.Post(() => AnchoDeBotones(g, fila), DispatcherPriority.Loaded);
                };
            }

            // Refuerzo ya con las filas pintadas (cubre el primer dibujado).
            Dispatcher.UIThread.Post(() =>
            {
                // A snapshot is taken because measuring can change the visual tree.
                foreach (var fila in g.GetVisualDescendants().OfType<DataGridRow>().ToList())
                    AnchoDeBotones(g, fila);
            }, DispatcherPriority.Loaded);

            // Las barras de desplazamiento no se ocultan solas.
            foreach (var hijo in g.GetVisualDescendants())
            {
                // Only scroll bars that already exist at this point are changed.
                if (hijo is ScrollBar bar)
                    bar.AllowAutoHide = false;
            }

            // Ninguna columna nace más estrecha que su cabecera.
            var negrita = new Typeface(g.FontFamily, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
            foreach (var col in g.Columns)
            {
                if (!(col.Header is string titulo) || titulo.Trim().Length == 0)
                    continue;

                // A title 50 wide gives ceil(50+34) = 84.
                double ancho = new FormattedText(
                    titulo.Trim(), System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, negrita, 11, Brushes.Black).Width + Holgura;
                ancho = Math.Ceiling(ancho);

                if (col.MinWidth < ancho)
                    col.MinWidth = ancho;
                // Star and auto widths are held by MinWidth alone.
                if (col.Width.IsAbsolute && col.Width.Value < ancho)
                    col.Width = new DataGridLength(ancho);
            }
        }
    }
}
