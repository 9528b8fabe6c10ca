/*
 * Builds the whole results report view in code rather than markup. The layout is a title row that
 * is hidden when the view is embedded, a toolbar with date pickers, period shortcuts and export
 * buttons, and a vertically scrolling column. That column holds six colored stat widgets, three
 * chart cards, a members table, a cashiers table and two status messages. Every value, command and
 * visibility flag is bound by string path to the DataContext, so this code only lays out controls
 * and holds no report data. Colors are kept as 24-bit RGB and get their alpha from ConAlfa.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteResultadosPuntosView : UserControl
    {
        /// <summary>
        /// Plain RGB values with no alpha byte. Each use passes one through ConAlfa, which supplies
        /// the opacity, so one hue can serve as a faint background, a border and a solid chip.
        /// </summary>
        private const uint Azul = 0x2F80ED;
        private const uint Turquesa = 0x0EA5A5;
        private const uint Ambar = 0xE08A00;
        private const uint Verde = 0x1FA971;
        private const uint Violeta = 0x6C5CE7;
        private const uint Rojo = 0xE5484D;

        /// <summary>
        /// Shown as the tooltip of the members card legend, which is trimmed with an ellipsis and
        /// may not fit on screen in full. Nothing in this view applies these rules.
        /// </summary>
        private const string AyudaSegmentos = "Mejor: entre el 20 % que más gastó, con 2 o más compras · Frecuente: 2 o más compras · Ocasional: una compra · Nuevo: inscrito en el período · En riesgo: lleva más de la mitad del plazo de inactividad sin comprar · Perdido: cumplió el plazo de inactividad sin comprar";

        public ReporteResultadosPuntosView()
        {
            // The markup is loaded first. ConstruirContenido then assigns Content, so the
            // code-built tree is what gets displayed.
            InitializeComponent();
            ConstruirContenido();
        }

        private void ConstruirContenido()
        {
            // These styles are added to this control's own Styles, so they affect only TextBlocks
            // inside this view that carry the matching class. w-det is used for widget details,
            // and cmp-num and cmp-cab for the comparison table.
            Styles.Add(EstiloTexto("w-det",
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Visual.OpacityProperty, 0.75),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));
            Styles.Add(EstiloTexto("cmp-num",
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right)));
            Styles.Add(EstiloTexto("cmp-cab",
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(Visual.OpacityProperty, 0.7),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right)));

            // Rows are title, toolbar and content. The star row lets the ScrollViewer take
            // whatever height is left. The page margin comes from the MargenPagina binding.
            var raiz = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            raiz.Bind(Layoutable.MarginProperty, new Binding("MargenPagina"));
            Content = raiz;

            var titulo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, Margin = new Thickness(2, 0, 0, 10) };
            // The leading "!" negates the bound value, so the title shows only when Incrustado is
            // false.
            titulo.Bind(Visual.IsVisibleProperty, new Binding("!Incrustado"));
            titulo.Children.Add(new PathIcon { Data = (Geometry?)Recurso("IconBarras"), Classes = { "title-icon" } });
            titulo.Children.Add(new TextBlock { Text = "Resultados del programa", Classes = { "page-title" }, VerticalAlignment = VerticalAlignment.Center });
            raiz.Children.Add(titulo);

            // The star column gives the period controls the free width so they can wrap. The Auto
            // column keeps the export buttons at their natural size on the right.
            var barra = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(barra, 1);
            var periodo = new WrapPanel();
            // The same string serves as the label text, the picker's Rango and the binding path.
            periodo.Children.Add(CrearFecha("Desde", "Desde", new Thickness(0, 0, 10, 0)));
            periodo.Children.Add(CrearFecha("Hasta", "Hasta", new Thickness(0, 0, 14, 0)));
            periodo.Children.Add(CrearBotonPeriodo("Este mes", "EsteMesCommand", new Thickness(0, 0, 6, 0)));
            periodo.Children.Add(CrearBotonPeriodo("Este año", "EsteAnioCommand", new Thickness(0, 0, 6, 0)));
            // default is a zero Thickness, so the last button adds no trailing gap.
            periodo.Children.Add(CrearBotonPeriodo("Últimos 12 meses", "UltimosDoceMesesCommand", default));
            barra.Children.Add(periodo);

            var exportar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(exportar, 1);
            exportar.Children.Add(CrearBoton("PDF", "ExportarPdfCommand"));
            var excel = CrearBoton("Excel", "ExportarExcelCommand");
            excel.Classes.Add("verde");
            exportar.Children.Add(excel);
            barra.Children.Add(exportar);
            raiz.Children.Add(barra);

            // With horizontal scrolling disabled, children are measured against the viewport
            // width. This lets the star columns below share that width instead of growing without
            // limit.
            var desplazamiento = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(desplazamiento, 2);
            var contenido = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 10, 0) };
            desplazamiento.Content = contenido;
            raiz.Children.Add(desplazamiento);

            // Six equal star columns, one per widget. The first argument of each CrearWidget call
            // is the column it is placed in.
            var widgets = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*"), Margin = new Thickness(0, 0, -8, 0) };
            widgets.Children.Add(CrearWidget(0, Azul, "IconClientes", "Socios", "TotalSocios", "SociosDetalle"));
            widgets.Children.Add(CrearWidget(1, Turquesa, "IconPersonaCirculo", "Activos", "SociosActivos", "ActivosDetalle"));
            widgets.Children.Add(CrearWidget(2, Ambar, "IconEstrella", "Puntos emitidos", "PuntosEmitidos", "EmitidosDetalle"));
            widgets.Children.Add(CrearWidget(3, Verde, "IconReciboDinero", "Canjeados", "PuntosCanjeados", "CanjeadosDetalle"));
            // Only this widget passes a resource key, so its number color comes from that resource
            // and not from the widget's hue.
            widgets.Children.Add(CrearWidget(4, Violeta, "IconBilletera", "Saldo vivo", "SaldoVivo", "SaldoVivoDetalle", "WidgetVioletaNumero"));
            widgets.Children.Add(CrearWidget(5, Rojo, "IconPorcentaje", "Costo", "Costo", "CostoDetalle"));
            contenido.Children.Add(widgets);

            // Cards go in columns 0, 2 and 4, and columns 1 and 3 are fixed 12 px gaps. The star
            // ratios 3:3:2 split the rest; with 812 px available, 24 go to gaps and 800 split into
            // 300, 300 and 200.
            var graficos = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,12,3*,12,2*") };
            graficos.Children.Add(CrearTarjetaComparacion());
            var meses = CrearTarjetaMeses();
            Grid.SetColumn(meses, 2);
            graficos.Children.Add(meses);
            var medios = CrearTarjetaMedios();
            Grid.SetColumn(medios, 4);
            graficos.Children.Add(medios);
            contenido.Children.Add(graficos);

            contenido.Children.Add(CrearTarjetaSocios());
            contenido.Children.Add(CrearTarjetaCajeros());
            // Both messages show the same Mensaje text with opposite visibility bindings, so for a
            // boolean MensajeEsError only one is visible. The success or danger color follows.
            contenido.Children.Add(CrearMensaje("TextoExito", "!MensajeEsError"));
            contenido.Children.Add(CrearMensaje("TextoPeligro", "MensajeEsError"));
        }

        /// <summary>
        /// Creates a Style whose selector matches TextBlocks with the given class and copies every
        /// setter into it in order.
        /// </summary>
        private static Style EstiloTexto(string clase, params Setter[] setters)
        {
            var estilo = new Style(x => x.OfType<TextBlock>().Class(clase));
            foreach (var setter in setters)
                estilo.Setters.Add(setter);
            return estilo;
        }

        /// <summary>
        /// Shifts alpha into the top byte and ORs in the RGB. For example, ConAlfa(Azul, 0x33)
        /// gives 0x332F80ED, which is about 20 % opacity. This is correct only while rgb fits in 24
        /// bits, as every constant here does.
        /// </summary>
        private static Color ConAlfa(uint rgb, uint alfa) => Color.FromUInt32((alfa << 24) | rgb);

        /// <summary>
        /// Looks in this control's resource scope first, then in the application's, and returns
        /// null if neither has the key. The lookup runs once at build time, so callers get a fixed
        /// value. Callers cast the result to Geometry?, so a value of another type would throw.
        /// </summary>
        private object? Recurso(string clave)
        {
            if (this.TryFindResource(clave, out var valor))
                return valor;
            return Application.Current != null && Application.Current.TryFindResource(clave, out valor) ? valor : null;
        }

        /// <summary>
        /// Creates a TextBlock whose Text follows the given DataContext path, optionally adding one
        /// style class.
        /// </summary>
        private static TextBlock TextoEnlazado(string ruta, string? clase = null)
        {
            var texto = new TextBlock();
            if (clase != null)
                texto.Classes.Add(clase);
            texto.Bind(TextBlock.TextProperty, new Binding(ruta));
            return texto;
        }

        /// <summary>
        /// Wraps any control in a Border with the "card" class and the same padding on all sides.
        /// </summary>
        private static Border Tarjeta(double relleno, Control hijo) =>
            new Border { Classes = { "card" }, Padding = new Thickness(relleno), Child = hijo };

        /// <summary>
        /// Creates a labeled date picker whose Fecha is bound to the given path, with the outer
        /// margin applied to the whole stack.
        /// </summary>
        private static StackPanel CrearFecha(string rango, string ruta, Thickness margen)
        {
            var panel = new StackPanel { Spacing = 3, Margin = margen };
            panel.Children.Add(new TextBlock { Text = rango, Classes = { "label" } });
            var selector = new SelectorFecha { Rango = rango, MinWidth = 150 };
            selector.Bind(SelectorFecha.FechaProperty, new Binding(ruta));
            panel.Children.Add(selector);
            return panel;
        }

        /// <summary>
        /// The button's Command comes from the DataContext by path, so it is enabled and run by
        /// whatever command object the view model exposes.
        /// </summary>
        private static Button CrearBoton(string texto, string comando)
        {
            var boton = new Button { Padding = new Thickness(12, 7), Content = new TextBlock { Text = texto } };
            boton.Bind(Button.CommandProperty, new Binding(comando));
            return boton;
        }

        /// <summary>
        /// Bottom alignment lines the period buttons up with the date pickers, which are taller
        /// because of their labels.
        /// </summary>
        private static Button CrearBotonPeriodo(string texto, string comando, Thickness margen)
        {
            var boton = CrearBoton(texto, comando);
            boton.VerticalAlignment = VerticalAlignment.Bottom;
            boton.Margin = margen;
            return boton;
        }

        /// <summary>
        /// Creates one stat card for the given grid column. The hue is used at three strengths: a
        /// diagonal gradient from alpha 0x33 to 0x0D for the background, 0x40 for the border, and
        /// opaque for the icon chip and normally the number. The title is fixed text, while the
        /// number and the detail line are bound by path.
        /// </summary>
        private Border CrearWidget(int columna, uint rgb, string icono, string titulo, string rutaNumero, string rutaDetalle, string? recursoNumero = null)
        {
            var fondo = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(ConAlfa(rgb, 0x33), 0),
                    new GradientStop(ConAlfa(rgb, 0x0D), 1)
                }
            };
            var widget = new Border
            {
                Classes = { "widget" },
                BorderBrush = new ImmutableSolidColorBrush(ConAlfa(rgb, 0x40)),
                Background = fondo
            };
            Grid.SetColumn(widget, columna);

            var cuerpo = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            cuerpo.Children.Add(new Border
            {
                Classes = { "chip-icono" },
                Background = new ImmutableSolidColorBrush(ConAlfa(rgb, 0xFF)),
                Child = new PathIcon { Data = (Geometry?)Recurso(icono) }
            });

            var textos = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(textos, 1);
            textos.Children.Add(new TextBlock { Text = titulo, Classes = { "w-titulo" } });
            var numero = new TextBlock { Classes = { "w-num" } };
            // Without a resource key the number keeps the fixed opaque hue.
            if (recursoNumero == null)
                numero.Foreground = new ImmutableSolidColorBrush(ConAlfa(rgb, 0xFF));
            else
                numero.Bind(TextBlock.ForegroundProperty, numero.GetResourceObservable(recursoNumero));
            numero.Bind(TextBlock.TextProperty, new Binding(rutaNumero));
            textos.Children.Add(numero);
            textos.Children.Add(TextoEnlazado(rutaDetalle, "w-det"));
            cuerpo.Children.Add(textos);

            widget.Child = cuerpo;
            return widget;
        }

        /// <summary>
        /// Creates a four-row table. Row 0 holds the two column headers, rows 1 to 3 hold the
        /// figures, and column 0 has the row labels. Below it come two wrapping text lines with the
        /// summary and the note.
        /// </summary>
        private static Border CrearTarjetaComparacion()
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = "Con socio y sin socio", Classes = { "section-title" } });

            var tabla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
            };
            // The local Opacity of 1 overrides the 0.7 from the cmp-cab style, so this header is
            // drawn at full strength in green while the other keeps the dimmed style.
            var conSocio = new TextBlock
            {
                Text = "Con socio",
                Classes = { "cmp-cab" },
                Foreground = new ImmutableSolidColorBrush(ConAlfa(Verde, 0xFF)),
                FontWeight = FontWeight.SemiBold,
                Opacity = 1,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(conSocio, 1);
            tabla.Children.Add(conSocio);
            var sinSocio = new TextBlock
            {
                Text = "Sin socio",
                Classes = { "cmp-cab" },
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(sinSocio, 2);
            tabla.Children.Add(sinSocio);
            AgregarFilaComparacion(tabla, 1, "Ventas", "VentasConSocio", "VentasSinSocio");
            AgregarFilaComparacion(tabla, 2, "Monto", "MontoConSocio", "MontoSinSocio");
            AgregarFilaComparacion(tabla, 3, "Ticket promedio", "TicketConSocio", "TicketSinSocio");
            panel.Children.Add(tabla);

            var resumen = TextoEnlazado("ResumenComparacion");
            resumen.FontSize = 12;
            resumen.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(resumen);

            var nota = TextoEnlazado("NotaComparacion");
            nota.FontSize = 12;
            nota.Opacity = 0.8;
            nota.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(nota);

            return Tarjeta(14, panel);
        }

        /// <summary>
        /// Puts the label in column 0 and the bound "with member" and "without member" values in
        /// columns 1 and 2 of the given row. The row must be one of those declared by the caller.
        /// </summary>
        private static void AgregarFilaComparacion(Grid tabla, int fila, string etiqueta, string rutaCon, string rutaSin)
        {
            var texto = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 };
            Grid.SetRow(texto, fila);
            tabla.Children.Add(texto);

            var con = TextoEnlazado(rutaCon, "cmp-num");
            con.Margin = new Thickness(12, 2, 0, 2);
            Grid.SetRow(con, fila);
            Grid.SetColumn(con, 1);
            tabla.Children.Add(con);

            var sin = TextoEnlazado(rutaSin, "cmp-num");
            sin.Margin = new Thickness(12, 2, 0, 2);
            Grid.SetRow(sin, fila);
            Grid.SetColumn(sin, 2);
            tabla.Children.Add(sin);
        }

        /// <summary>
        /// Card header: a star column for the title, then two Auto columns for the color legends.
        /// </summary>
        private Border CrearTarjetaMeses()
        {
            var panel = new StackPanel { Spacing = 8 };

            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            cabecera.Children.Add(new TextBlock { Text = "Puntos por mes", Classes = { "section-title" } });
            cabecera.Children.Add(CrearLeyenda(1, Ambar, "Emitidos", new Thickness(0, 0, 10, 0)));
            cabecera.Children.Add(CrearLeyenda(2, Verde, "Canjeados", default));
            panel.Children.Add(cabecera);

            // Items come from BarrasMes. CrearPanelMeses supplies the layout panel and
            // CrearBarraMes draws each BarraMesPuntos item.
            var barras = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(CrearPanelMeses),
                ItemTemplate = new FuncDataTemplate<BarraMesPuntos>((barra, _) => CrearBarraMes(barra))
            };
            barras.Bind(ItemsControl.ItemsSourceProperty, new Binding("BarrasMes"));
            panel.Children.Add(barras);

            return Tarjeta(14, panel);
        }

        /// <summary>
        /// Builds a legend entry from a 10 px opaque color square and a small dimmed label, placed
        /// in the given column of the header grid.
        /// </summary>
        private static StackPanel CrearLeyenda(int columna, uint rgb, string texto, Thickness margen)
        {
            var leyenda = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margen
            };
            Grid.SetColumn(leyenda, columna);
            leyenda.Children.Add(new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(2),
                Background = new ImmutableSolidColorBrush(ConAlfa(rgb, 0xFF))
            });
            leyenda.Children.Add(new TextBlock { Text = texto, FontSize = 11, Opacity = 0.8 });
            return leyenda;
        }

        /// <summary>
        /// Uses the ItemsControl's default vertical panel, one row per BarraMedio from BarrasMedio.
        /// A fallback line appears when HayBarrasMedio is false.
        /// </summary>
        private Border CrearTarjetaMedios()
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = "Puntos por forma de pago", Classes = { "section-title" } });

            var barras = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<BarraMedio>((barra, _) => CrearBarraMedio(barra))
            };
            barras.Bind(ItemsControl.ItemsSourceProperty, new Binding("BarrasMedio"));
            panel.Children.Add(barras);

            var vacio = new TextBlock { Text = "Sin compras de socios en el período.", FontSize = 12, Opacity = 0.7 };
            vacio.Bind(Visual.IsVisibleProperty, new Binding("!HayBarrasMedio"));
            panel.Children.Add(vacio);

            return Tarjeta(14, panel);
        }

        private Border CrearTarjetaSocios()
        {
            var panel = new StackPanel { Spacing = 4 };

            // The legend column takes the remaining width and trims with an ellipsis. The full
            // segment rules stay reachable through its tooltip.
            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(8, 6, 8, 2) };
            cabecera.Children.Add(new TextBlock { Text = "Socios", Classes = { "section-title" }, VerticalAlignment = VerticalAlignment.Center });
            var leyenda = TextoEnlazado("LeyendaSegmentos");
            leyenda.FontSize = 12;
            leyenda.Opacity = 0.75;
            leyenda.VerticalAlignment = VerticalAlignment.Center;
            leyenda.Margin = new Thickness(12, 0, 0, 0);
            leyenda.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(leyenda, AyudaSegmentos);
            Grid.SetColumn(leyenda, 1);
            cabecera.Children.Add(leyenda);
            panel.Children.Add(cabecera);

            // The table and the empty-state panel share one Grid cell. When HaySocios is false,
            // the empty state is drawn over the table.
            var contenedor = new Grid();
            // MaxHeight 380 makes the table scroll on its own instead of stretching the page.
            // MinHeight keeps room for the empty-state overlay.
            var socios = CrearTabla("Socios", 380);
            socios.MinHeight = 150;
            socios.Columns.Add(Columna("Cliente", "Cliente", new DataGridLength(1, DataGridLengthUnitType.Star), 200));
            socios.Columns.Add(Columna("RUT", "Rut", new DataGridLength(124), 124));
            // The fifth argument sets a separate sort member. Inscrito, Monto and Última compra
            // show display text but sort by the value in the named property, such as Monto instead
            // of MontoTexto.
            socios.Columns.Add(Columna("Inscrito", "Inscrito", new DataGridLength(110), 110, "InscritoOrden"));
            socios.Columns.Add(Columna("Compras", "Compras", new DataGridLength(100), 100));
            socios.Columns.Add(Columna("Monto", "MontoTexto", new DataGridLength(110), 110, "Monto"));
            socios.Columns.Add(Columna("Ganados", "Ganados", new DataGridLength(100), 100));
            socios.Columns.Add(Columna("Saldo", "Saldo", new DataGridLength(100), 100));
            socios.Columns.Add(Columna("Última compra", "UltimaCompra", new DataGridLength(126), 126, "UltimaOrden"));
            socios.Columns.Add(Columna("Segmento", "Segmento", new DataGridLength(110), 110));
            contenedor.Children.Add(socios);

            var vacio = new StackPanel { Classes = { "empty-state" } };
            vacio.Bind(Visual.IsVisibleProperty, new Binding("!HaySocios"));
            vacio.Children.Add(new PathIcon { Data = (Geometry?)Recurso("IconEstrella") });
            vacio.Children.Add(new TextBlock
            {
                Text = "Aún no hay socios inscritos en el programa.",
                MaxWidth = 320,
                TextWrapping = TextWrapping.Wrap
            });
            contenedor.Children.Add(vacio);
            panel.Children.Add(contenedor);

            return Tarjeta(6, panel);
        }

        /// <summary>
        /// Creates the per-cashier table inside a card. The whole card, title included, is hidden
        /// while HayCajeros is false.
        /// </summary>
        private static Border CrearTarjetaCajeros()
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = "Por cajero", Classes = { "section-title" }, Margin = new Thickness(8, 6, 8, 2) });

            var cajeros = CrearTabla("Cajeros", 240);
            cajeros.Columns.Add(Columna("Usuario", "Usuario", new DataGridLength(1, DataGridLengthUnitType.Star), 200));
            cajeros.Columns.Add(Columna("Inscripciones", "Inscripciones", new DataGridLength(130), 130));
            cajeros.Columns.Add(Columna("Canjes", "Canjes", new DataGridLength(100), 100));
            cajeros.Columns.Add(Columna("Puntos canjeados", "PuntosCanjeados", new DataGridLength(150), 150));
            cajeros.Columns.Add(Columna("Ajustes a mano", "Ajustes", new DataGridLength(140), 140));
            cajeros.Columns.Add(Columna("Puntos ajustados", "PuntosAjustados", new DataGridLength(150), 150));
            panel.Children.Add(cajeros);

            var tarjeta = Tarjeta(6, panel);
            tarjeta.Bind(Visual.IsVisibleProperty, new Binding("HayCajeros"));
            return tarjeta;
        }

        /// <summary>
        /// Builds a read-only, sortable table bound to the given collection path. MaxHeight caps it
        /// so long lists scroll inside the table.
        /// </summary>
        private static DataGrid CrearTabla(string ruta, double altoMaximo)
        {
            var tabla = new DataGrid
            {
                IsReadOnly = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
                CanUserSortColumns = true,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = altoMaximo
            };
            tabla.Bind(DataGrid.ItemsSourceProperty, new Binding(ruta));
            return tabla;
        }

        /// <summary>
        /// Width can be star or pixel sized, and MinWidth stops columns from collapsing. Without
        /// orden, the column sorts by its Binding path.
        /// </summary>
        private static DataGridTextColumn Columna(string cabecera, string ruta, DataGridLength ancho, double anchoMinimo, string? orden = null)
        {
            var columna = new DataGridTextColumn
            {
                Header = cabecera,
                Binding = new Binding(ruta),
                Width = ancho,
                MinWidth = anchoMinimo
            };
            if (orden != null)
                columna.SortMemberPath = orden;
            return columna;
        }

        /// <summary>
        /// Creates a wrapping message bound to Mensaje. Its color follows the named resource live,
        /// and its visibility follows the given path, which may be negated with "!".
        /// </summary>
        private static TextBlock CrearMensaje(string recursoColor, string rutaVisible)
        {
            var mensaje = TextoEnlazado("Mensaje");
            mensaje.TextWrapping = TextWrapping.Wrap;
            mensaje.FontSize = 12;
            mensaje.Bind(TextBlock.ForegroundProperty, mensaje.GetResourceObservable(recursoColor));
            mensaje.Bind(Visual.IsVisibleProperty, new Binding(rutaVisible));
            return mensaje;
        }
    }
}
