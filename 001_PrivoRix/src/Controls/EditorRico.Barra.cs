/*
 * Builds a rich-text editor control: a wrapping toolbar sits above a bordered, vertically
 * scrolling sheet that hosts a LienzoTexto canvas, and the canvas owns the document. Each
 * DocumentoCambio from the canvas is serialized to HTML and written to Html with _propio raised,
 * so OnPropertyChanged does not reload it. An outside write to Html is parsed back into the canvas
 * only when it differs from the current serialization. Selection changes call RefrescarBarra,
 * which copies the canvas's format into the toggles and labels while _refrescando blocks their
 * Click handlers. Every toolbar control is non-focusable and hands focus back to the canvas after
 * acting, so the selection survives a click on the bar.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.Controls.Texto;

namespace PrivoRix.Controls;

// ═══════════════════════════════════════════════════════════════════
// Editor de texto enriquecido — PrivoRix.
// ───────────────────────────────────────────────────────────────────
// Barra arriba + hoja debajo, y en la hoja todo lo demás: la marca de agua
// que pasa por detrás de lo que se escribe, y el texto. La hoja parte en el
// alto mínimo; por encima del alto máximo el texto se mueve dentro.
//
// El documento se guarda como HTML en <see cref="Html"/>.
// ═══════════════════════════════════════════════════════════════════
public partial class EditorRico : UserControl
{
    // ── Propiedades del control ─────────────────────────────────────

    public static readonly StyledProperty<string> HtmlProperty =
        AvaloniaProperty.Register<EditorRico, string>(
            nameof(Html), "",
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>Alto mínimo de la hoja: donde empieza el campo vacío.</summary>
    public static readonly StyledProperty<double> AltoMinimoProperty =
        AvaloniaProperty.Register<EditorRico, double>(nameof(AltoMinimo), 170.0,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>Alto máximo de la hoja. Pasado este alto, el texto se desplaza.</summary>
    public static readonly StyledProperty<double> AltoMaximoProperty =
        AvaloniaProperty.Register<EditorRico, double>(nameof(AltoMaximo), 320.0,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>Texto de la marca de agua.</summary>
    public static readonly StyledProperty<string> MarcaDeAguaProperty =
        AvaloniaProperty.Register<EditorRico, string>(nameof(MarcaDeAgua), "",
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// HTML del documento. Se actualiza con cada cambio del lienzo; si se
    /// asigna desde afuera, el documento se rehace.
    /// </summary>
    public string Html
    {
        get => GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    public double AltoMinimo
    {
        get => GetValue(AltoMinimoProperty);
        set => SetValue(AltoMinimoProperty, value);
    }

    public double AltoMaximo
    {
        get => GetValue(AltoMaximoProperty);
        set => SetValue(AltoMaximoProperty, value);
    }

    public string MarcaDeAgua
    {
        get => GetValue(MarcaDeAguaProperty);
        set => SetValue(MarcaDeAguaProperty, value);
    }

    /// <summary>El lienzo por dentro, por si se quiere llegar a él.</summary>
    public LienzoTexto Lienzo => _lienzo;

    // ── Por dentro ──────────────────────────────────────────────────

    private readonly LienzoTexto _lienzo;
    /// <summary>
    /// Hosts the canvas. Its offset and viewport drive both FijarVentana and AsegurarVisible, and
    /// Acomodar sets its height limits.
    /// </summary>
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Frame around the sheet. PintarFoco swaps its border brush, and a press on it sends focus to
    /// the canvas.
    /// </summary>
    private readonly Border _marco;
    /// <summary>
    /// Labels shown inside the style and size dropdowns. RefrescarBarra rewrites them from the
    /// canvas format.
    /// </summary>
    private readonly TextBlock _txtEstilo;
    private readonly TextBlock _txtTamano;
    /// <summary>
    /// Link field. It is read when Insertar is pressed and cleared only after a link was actually
    /// applied.
    /// </summary>
    private readonly TextBox _txtEnlace;
    /// <summary>
    /// These buttons are fields because their own flyout handlers close them through
    /// _btnX.Flyout?.Hide().
    /// </summary>
    private readonly Button _btnEnlace;
    private readonly Button _btnColor;
    private readonly Button _btnTabla;

    // Los botones que se encienden (negrita, viñetas…), por su clave.
    private readonly Dictionary<string, ToggleButton> _interruptores;

    // Lleva la Html a la propiedad sin que volver a escribirla vuelva a
    // cargar el lienzo.
    private bool _propio;

    // Mientras la barra refleja el formato del cursor, encender un botón no
    // aplica nada.
    private bool _refrescando;

    // Colores ofrecidos en el selector de color del texto.
    private static readonly (string Nombre, string Hex)[] Colores =
    {
        ("Negro",     "#000000"), ("Gris",    "#6b7280"),
        ("Rojo",      "#d13438"), ("Naranjo", "#e8710a"),
        ("Ámbar",     "#c99400"), ("Verde",   "#107c10"),
        ("Turquesa",  "#0f7b7b"), ("Azul",    "#0a6ed1"),
        ("Violeta",   "#7a49c9"), ("Rosado",  "#c2358a"),
        ("Café",      "#8a5a2b"), ("Blanco",  "#ffffff"),
    };

    public EditorRico()
    {
        // All parts are created before ArmarBarra runs, because it configures these fields and
        // Interruptor fills _interruptores.
        _lienzo = new LienzoTexto();
        _scroll = new ScrollViewer();
        _marco = new Border();
        _txtEstilo = new TextBlock();
        _txtTamano = new TextBlock();
        _txtEnlace = new TextBox();
        _btnEnlace = new Button();
        _btnColor = new Button();
        _btnTabla = new Button();
        _interruptores = new Dictionary<string, ToggleButton>();

        // El editor es un lugar donde se escribe, no donde se entra: la
        // pestaña salta del formulario a la barra y de ahí afuera, dentro
        // queda el texto de la hoja.
        Focusable = false;

        // A local style applies to every ToggleButton inside this control. Dynamic resources keep
        // the background and border in step with theme switches.
        Styles.Add(new Style(x => x.OfType<ToggleButton>())
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("BotonFondo")),
                new Setter(BorderBrushProperty, new DynamicResourceExtension("BotonBorde")),
                new Setter(BorderThicknessProperty, new Thickness(1)),
            }
        });

        // ── La barra de formatos ──
        var barra = new WrapPanel { Orientation = Orientation.Horizontal };
        // This must run before the first RefrescarBarra. Until then _interruptores is empty and
        // Marcar would light nothing.
        ArmarBarra(barra);

        // Rounded top corners and no bottom edge. Together with _marco's rounded bottom corners,
        // the bar and the sheet read as one frame.
        var barraInvertida = new Border
        {
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(7, 6, 7, 3),
            BorderThickness = new Thickness(1, 1, 1, 0),
            Child = barra,
        };
        // Binding through GetResourceObservable rather than reading the resource once keeps the
        // brush following theme changes.
        barraInvertida[!BackgroundProperty] = this.GetResourceObservable("SuperficieSuave").ToBinding();
        barraInvertida[!BorderBrushProperty] = this.GetResourceObservable("BotonBorde").ToBinding();

        // ── La hoja ──
        _lienzo[!LienzoTexto.MarcaDeAguaProperty] = this[!MarcaDeAguaProperty];

        // With horizontal scrolling disabled, the canvas is laid out at the viewport's width. The
        // vertical bar appears only once content passes MaxHeight.
        _scroll.Content = _lienzo;
        _scroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        _scroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        _scroll.Padding = new Thickness(0);

        _marco.CornerRadius = new CornerRadius(0, 0, 8, 8);
        _marco.BorderThickness = new Thickness(1);
        _marco.Child = _scroll;
        _marco[!BackgroundProperty] = this.GetResourceObservable("TextControlBackground").ToBinding();
        _marco[!BorderBrushProperty] = this.GetResourceObservable("TextControlBorderBrush").ToBinding();

        // Row 0 is sized to the bar. Row 1, the sheet, takes the rest.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(barraInvertida);
        _marco[Grid.RowProperty] = 1;
        grid.Children.Add(_marco);

        Content = grid;

        // Applied once here because OnPropertyChanged reacts only to later changes of
        // AltoMinimo/AltoMaximo. Without this call the defaults (170 and 320) would never reach
        // the scroll.
        Acomodar();

        // ── Cablear ──
        _lienzo.DocumentoCambio += (_, _) =>
        {
            // _propio is raised while Html is written so OnPropertyChanged skips reparsing the
            // text it just produced. The finally clears it even if AHtml throws.
            _propio = true;
            try { Html = HtmlTexto.AHtml(_lienzo.Doc); }
            finally { _propio = false; }
        };

        // Every selection move re-syncs the toolbar with the format under the cursor.
        _lienzo.SeleccionCambio += (_, _) => RefrescarBarra();

        // El cursor no se sale por donde el editor no mira.
        _lienzo.PidioVer += (_, r) => AsegurarVisible(r);

        // El editor se ilumina cuando lo que se escribe cae en él.
        _lienzo.GotFocus += (_, _) => PintarFoco(true);
        // Losing focus rebinds the frame's border to the normal text-field brush.
        _lienzo.LostFocus += (_, _) => PintarFoco(false);

        // El lienzo sabe qué parte de la hoja queda a la vista.
        _scroll.ScrollChanged += (_, _) =>
            _lienzo.FijarVentana(_scroll.Offset.Y, _scroll.Offset.Y + Math.Max(40, _scroll.Viewport.Height));

        // Presses that reach the frame focus the canvas, but only when it is not already focused.
        _marco.PointerPressed += (_, e) =>
        {
            // Tocar la hoja, en su borde, lleva el foco al lienzo; el clic
            // dentro del lienzo ya lo maneja él.
            if (!_lienzo.IsFocused) _lienzo.Focus();
        };

        // Loads whatever Html holds at construction, the empty default unless it was set earlier.
        // Later assignments arrive through OnPropertyChanged.
        _lienzo.FijarDocumento(HtmlTexto.ADocumento(Html), false);
        // Syncs the toggles and labels with the freshly loaded document.
        RefrescarBarra();
    }

    // ── Propiedades que vienen de afuera ────────────────────────────

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        // The base call comes first so Avalonia's own handling of the change is done before the
        // editor reacts.
        base.OnPropertyChanged(e);

        // Outside writes are reloaded. Writes raised by DocumentoCambio are not, because _propio
        // is set then.
        if (e.Property == HtmlProperty && !_propio)
        {
            // Alguien escribió la Html sin que viniera del propio usuario
            // (cargar un modelo, por ejemplo): el documento se rehace.
            var html = Html ?? "";
            // Comparing with the current serialization avoids rebuilding the document when the
            // value already matches, for example a two-way binding echoing back what the canvas
            // just produced. A null Html is treated as empty.
            if (HtmlTexto.AHtml(_lienzo.Doc) != html)
                _lienzo.FijarDocumento(HtmlTexto.ADocumento(html), false);
        }
        else if (e.Property == AltoMinimoProperty || e.Property == AltoMaximoProperty)
        {
            Acomodar();
        }
    }

    private void Acomodar()
    {
        // The minimum is floored at 60. The maximum is never allowed below the minimum. For
        // AltoMinimo 400 and AltoMaximo 320 the scroll gets MinHeight 400 and MaxHeight 400, so
        // the sheet stays fixed at 400.
        _scroll.MinHeight = Math.Max(60, AltoMinimo);
        // No puede quedar más alta que ella misma: MinHeight por encima
        // de MaxHeight deja el scroll sin nada que desplazar.
        _scroll.MaxHeight = Math.Max(AltoMinimo, AltoMaximo);
        // The canvas receives the same floored minimum as its visible height.
        _lienzo.AltoVisible = Math.Max(60, AltoMinimo);
    }

    /// <summary>
    /// El borde de afuera se ilumina con el color de acento cuando el lienzo
    /// tiene el foco, y vuelve al borde de los campos de texto cuando lo pierde.
    /// </summary>
    private void PintarFoco(bool tiene)
    {
        // Rebinding, rather than assigning a brush, keeps the accent or border colour following
        // theme changes while the focus state lasts.
        _marco[!BorderBrushProperty] = this.GetResourceObservable(tiene ? "Acento" : "TextControlBorderBrush").ToBinding();
    }

    /// <summary>
    /// Empuja la hoja para que la línea donde cae el cursor quepa en lo que se
    /// muestra.
    /// </summary>
    private void AsegurarVisible(Avalonia.Rect r)
    {
        // Before the first layout the viewport height is 0, and nothing can be positioned yet.
        var vis = _scroll.Viewport.Height;
        if (vis <= 0) return;

        // r is in canvas coordinates, which match the scroll offset because the canvas is the
        // scroll content. With offset 100 and viewport 200: r.Y 90 is below 104, so the new offset
        // is 84. Alternatively, r.Bottom 310 is above 296, so the new offset is 310-200+8=118.
        var y = _scroll.Offset.Y;
        if (r.Y < y + 4) y = Math.Max(0, r.Y - 6);
        else if (r.Bottom > y + vis - 4) y = r.Bottom - vis + 8;

        // Moves under half a pixel are skipped. The offset is clamped at 0 and the horizontal
        // offset is kept as is.
        if (Math.Abs(y - _scroll.Offset.Y) > 0.5)
            _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, y));
    }

    // ── La barra ────────────────────────────────────────────────────

    private void ArmarBarra(WrapPanel barra)
    {
        // ── Estilo del párrafo ──
        _txtEstilo.Text = "Normal";
        _txtEstilo.FontSize = 11.5;
        _txtEstilo.VerticalAlignment = VerticalAlignment.Center;

        // Non-focusable, like every bar control, so opening the menu does not pull focus off the
        // canvas.
        var btnEstilo = new DropDownButton
        {
            Width = 120, Height = 28, MinHeight = 28,
            Padding = new Thickness(9, 0),
            Margin = new Thickness(0, 0, 3, 3),
            CornerRadius = new CornerRadius(7),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = _txtEstilo,
            Focusable = false,
        };
        ToolTip.SetTip(btnEstilo, "Estilo del párrafo");

        var menuEstilo = new MenuFlyout { Placement = PlacementMode.Bottom };
        // Each entry applies its block type to the canvas and then returns focus there.
        foreach (var (rotulo, tipo) in new[]
        {
            ("Normal", TipoBloque.Parrafo),
            ("Título 1", TipoBloque.Titulo1),
            ("Título 2", TipoBloque.Titulo2),
            ("Título 3", TipoBloque.Titulo3),
            ("Cita", TipoBloque.Cita),
        })
        {
            var item = new MenuItem { Header = rotulo };
            var destino = tipo;
            item.Click += (_, _) => { _lienzo.FijarTipo(destino); _lienzo.Focus(); };
            menuEstilo.Items.Add(item);
        }
        btnEstilo.Flyout = menuEstilo;
        barra.Children.Add(btnEstilo);

        // ── Tamaño del texto ──
        _txtTamano.Text = "Normal";
        _txtTamano.FontSize = 11.5;
        _txtTamano.VerticalAlignment = VerticalAlignment.Center;

        var btnTamano = new DropDownButton
        {
            Width = 92, Height = 28, MinHeight = 28,
            Padding = new Thickness(9, 0),
            Margin = new Thickness(3, 0, 3, 3),
            CornerRadius = new CornerRadius(7),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = _txtTamano,
            Focusable = false,
        };
        ToolTip.SetTip(btnTamano, "Tamaño del texto");

        var menuTamano = new MenuFlyout { Placement = PlacementMode.Bottom };
        // A null key stands for the normal size. RefrescarBarra maps null and any unknown key back
        // to "Normal". Each header is drawn at its own point size as a preview.
        foreach (var (rotulo, clave, puntos) in new[]
        {
            ("Pequeño", (string?)"small", 10.5),
            ("Normal", null, 12.5),
            ("Grande", (string?)"large", 15.5),
            ("Enorme", (string?)"huge", 19.0),
        })
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = rotulo, FontSize = puntos },
            };
            var destino = clave;
            // The bar is refreshed right after applying, so the size label shows the new value.
            item.Click += (_, _) => { _lienzo.FijarTamano(destino); _lienzo.Focus(); RefrescarBarra(); };
            menuTamano.Items.Add(item);
        }
        btnTamano.Flyout = menuTamano;
        barra.Children.Add(btnTamano);

        barra.Children.Add(Separador());

        // ── Marcas de carácter ──
        barra.Children.Add(Interruptor("negrita", "Negrita (Cmd/Ctrl+B)",
            new TextBlock { Text = "B", FontWeight = FontWeight.ExtraBold, FontSize = 13.5 },
            () => _lienzo.Negrita()));
        barra.Children.Add(Interruptor("cursiva", "Cursiva (Cmd/Ctrl+I)",
            new TextBlock { Text = "I", FontStyle = FontStyle.Italic, FontWeight = FontWeight.SemiBold, FontSize = 13.5,
                FontFamily = new FontFamily("Georgia, serif") },
            () => _lienzo.Cursiva()));
        barra.Children.Add(Interruptor("subrayado", "Subrayado (Cmd/Ctrl+U)",
            new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline, FontWeight = FontWeight.SemiBold, FontSize = 13.5 },
            () => _lienzo.Subrayado()));
        barra.Children.Add(Interruptor("tachado", "Tachado",
            new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough, FontWeight = FontWeight.SemiBold, FontSize = 13.5 },
            () => _lienzo.Tachado()));

        barra.Children.Add(Separador());

        // ── Listas y alineación ──
        barra.Children.Add(Interruptor("vinetas", "Lista con viñetas",
            Icono("IconListaVinetas"), () => _lienzo.FijarTipo(TipoBloque.Vineta)));
        // The list toggles both set the block type. RefrescarBarra lights at most one of them,
        // according to TipoActual.
        barra.Children.Add(Interruptor("numerada", "Lista numerada",
            Icono("IconListaNumerada"), () => _lienzo.FijarTipo(TipoBloque.Numero)));

        barra.Children.Add(Separador());

        // Four alignment toggles. RefrescarBarra checks only the one equal to AlineacionActual.
        barra.Children.Add(Interruptor("izquierda", "Alinear a la izquierda",
            Icono("IconAlinearIzquierda"), () => _lienzo.FijarAlineacion(Alineacion.Izquierda)));
        barra.Children.Add(Interruptor("centro", "Centrar",
            Icono("IconAlinearCentro"), () => _lienzo.FijarAlineacion(Alineacion.Centro)));
        barra.Children.Add(Interruptor("derecha", "Alinear a la derecha",
            Icono("IconAlinearDerecha"), () => _lienzo.FijarAlineacion(Alineacion.Derecha)));
        barra.Children.Add(Interruptor("justificado", "Justificar",
            Icono("IconAlinearJustificado"), () => _lienzo.FijarAlineacion(Alineacion.Justificado)));

        barra.Children.Add(Separador());

        // Each Armar* call configures its field button and flyout before the button is added to
        // the bar.
        ArmarTabla();
        barra.Children.Add(_btnTabla);

        ArmarColor();
        barra.Children.Add(_btnColor);

        ArmarEnlace();
        barra.Children.Add(_btnEnlace);

        // A plain Boton rather than an Interruptor, since clearing formatting has no on/off state
        // to reflect.
        barra.Children.Add(Boton("Limpiar formato (sin selección: todo el texto)",
            Icono("IconLimpiarFormato"), () => _lienzo.LimpiarFormato()));
    }

    /// <summary>
    /// A 1×18 vertical rule whose colour is bound to the LineaSuave resource.
    /// </summary>
    private Border Separador()
    {
        var l = new Border
        {
            Width = 1, Height = 18,
            Margin = new Thickness(4, 0, 7, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        l[!BackgroundProperty] = this.GetResourceObservable("LineaSuave").ToBinding();
        return l;
    }

    /// <summary>
    /// The icon geometry comes from a resource key and stays bound to it.
    /// </summary>
    private PathIcon Icono(string clave)
    {
        var p = new PathIcon { Width = 14, Height = 14, Opacity = 0.82 };
        p[!PathIcon.DataProperty] = this.GetResourceObservable(clave).ToBinding();
        return p;
    }

    /// <summary>
    /// Momentary button: it runs its action, then gives focus back to the canvas so typing
    /// continues where the selection was.
    /// </summary>
    private Button Boton(string tip, object contenido, System.Action accion)
    {
        var b = new Button
        {
            Width = 30, Height = 28, MinHeight = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 3, 3),
            CornerRadius = new CornerRadius(7),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = contenido,
            Focusable = false, // los botones de la barra no roban la selección
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => { accion(); _lienzo.Focus(); };
        return b;
    }

    /// <summary>
    /// Registers the toggle under clave in _interruptores so Marcar can reach it. A repeated key
    /// replaces the earlier entry.
    /// </summary>
    private ToggleButton Interruptor(string clave, string tip, object contenido, System.Action accion)
    {
        var b = new ToggleButton
        {
            Width = 30, Height = 28, MinHeight = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 3, 3),
            CornerRadius = new CornerRadius(7),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = contenido,
            Focusable = false,
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) =>
        {
            // Clicks that arrive while the bar is being synced are ignored, so reflecting a format
            // never re-applies it.
            if (_refrescando) return;
            accion();
            _lienzo.Focus();
            // The toggle flips its own IsChecked on click. Refreshing afterwards resets it to what
            // the canvas actually reports.
            RefrescarBarra();
        };
        _interruptores[clave] = b;
        return b;
    }

    // ═══════════════════════════════════════════════════════════════
    // La tabla.
    //
    // Un botón con una cuadrícula de 6 × 6 que se ilumina hasta el cuadro
    // por donde pasa el cursor, y debajo las órdenes de tabla para cuando
    // el cursor ya está dentro de una.
    // ═══════════════════════════════════════════════════════════════

    private void ArmarTabla()
    {
        // Same size, margin and non-focusable setup as the other bar buttons.
        _btnTabla.Width = 30; _btnTabla.Height = 28; _btnTabla.MinHeight = 28;
        _btnTabla.Padding = new Thickness(0);
        _btnTabla.Margin = new Thickness(0, 0, 3, 3);
        _btnTabla.CornerRadius = new CornerRadius(7);
        _btnTabla.HorizontalContentAlignment = HorizontalAlignment.Center;
        _btnTabla.VerticalContentAlignment = VerticalAlignment.Center;
        _btnTabla.Content = Icono("IconTabla");
        _btnTabla.Focusable = false;
        ToolTip.SetTip(_btnTabla, "Tabla");

        // A 6×6 picker gives 36 cells, so tables from 1×1 up to 6×6 can be inserted.
        const int maximo = 6;

        // La cuadrícula de cuadrados para elegir el tamaño.
        var rotulo = new TextBlock { Text = "Insertar tabla", FontSize = 12, FontWeight = FontWeight.SemiBold };

        var grilla = new Grid();
        for (var i = 0; i < maximo; i++) grilla.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var j = 0; j < maximo; j++) grilla.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var cuadros = new Border[maximo, maximo];
        for (var f = 0; f < maximo; f++)
        {
            for (var c = 0; c < maximo; c++)
            {
                var celda = new Border
                {
                    Width = 18, Height = 16,
                    Margin = new Thickness(0, 0, 2, 2),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                };
                celda[!BorderBrushProperty] = this.GetResourceObservable("BotonBordeFuerte").ToBinding();
                Grid.SetRow(celda, f);
                Grid.SetColumn(celda, c);

                // Counts are 1-based and captured per cell: the cell at f=2, c=3 inserts a 3×4
                // table.
                var filas = f + 1;
                var columnas = c + 1;

                // Hover repaints all 36 cells, lighting those with i<filas and j<columnas. Over
                // f=1, c=2 that is rows 0–1 by columns 0–2, six cells.
                celda.PointerEntered += (_, _) =>
                {
                    rotulo.Text = $"Insertar tabla de {filas} × {columnas}";
                    for (var i = 0; i < maximo; i++)
                        for (var j = 0; j < maximo; j++)
                            cuadros[i, j][!BackgroundProperty] = (i < filas && j < columnas
                                ? this.GetResourceObservable("AcentoSuave")
                                : this.GetResourceObservable("BotonFondo")).ToBinding();
                };

                // The flyout is hidden before the table is inserted, then focus returns to the
                // canvas.
                celda.PointerPressed += (_, _) =>
                {
                    _btnTabla.Flyout?.Hide();
                    _lienzo.InsertarTabla(filas, columnas);
                    _lienzo.Focus();
                };

                cuadros[f, c] = celda;
                grilla.Children.Add(celda);
            }
        }

        // ── Lo mismo para cuando la tabla ya está armada ──
        Button Orden(string texto, System.Action accion)
        {
            // Orden builds the table command buttons. Each one closes the flyout, runs its action
            // and refocuses the canvas, in that order.
            var b = new Button
            {
                Content = texto,
                FontSize = 11.5,
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 3),
                Padding = new Thickness(8, 4),
            };
            b.Click += (_, _) =>
            {
                _btnTabla.Flyout?.Hide();
                accion();
                _lienzo.Focus();
            };
            return b;
        }

        // Row and column commands live in a separate panel so that Opening can hide them as a
        // group.
        var ordenes = new StackPanel { Spacing = 0 };
        ordenes.Children.Add(Orden("Agregar fila debajo", () => _lienzo.AgregarFila()));
        ordenes.Children.Add(Orden("Agregar columna a la derecha", () => _lienzo.AgregarColumna()));
        ordenes.Children.Add(Orden("Quitar esta fila", () => _lienzo.QuitarFila()));
        ordenes.Children.Add(Orden("Quitar esta columna", () => _lienzo.QuitarColumna()));
        ordenes.Children.Add(Orden("Eliminar la tabla", () => _lienzo.QuitarTabla()));

        var panel = new StackPanel { Spacing = 8, Width = 200 };
        panel.Children.Add(rotulo);
        panel.Children.Add(grilla);
        panel.Children.Add(ordenes);

        var flyout = new Flyout { Placement = PlacementMode.Bottom, Content = panel };
        // Each opening recomputes whether the cursor is inside a table and clears any highlight
        // left from the previous hover.
        flyout.Opening += (_, _) =>
        {
            // Con el cursor dentro de una tabla, lo que ofrece es cambiarla.
            ordenes.IsVisible = _lienzo.TablaActual() != null;
            rotulo.Text = "Insertar tabla";
            // Every cell returns to BotonFondo, so the picker always opens with nothing lit.
            foreach (var c in cuadros) c[!BackgroundProperty] = this.GetResourceObservable("BotonFondo").ToBinding();
        };
        _btnTabla.Flyout = flyout;
    }

    private void ArmarColor()
    {
        // Same setup as the other bar buttons.
        _btnColor.Width = 30; _btnColor.Height = 28; _btnColor.MinHeight = 28;
        _btnColor.Padding = new Thickness(0);
        _btnColor.Margin = new Thickness(0, 0, 3, 3);
        _btnColor.CornerRadius = new CornerRadius(7);
        _btnColor.HorizontalContentAlignment = HorizontalAlignment.Center;
        _btnColor.VerticalContentAlignment = VerticalAlignment.Center;
        _btnColor.Content = Icono("IconColorTexto");
        _btnColor.Focusable = false;
        ToolTip.SetTip(_btnColor, "Color del texto");

        var filaColores = new WrapPanel { Orientation = Orientation.Horizontal };
        // One swatch per entry in Colores, filled with its parsed hex value and labelled by name
        // in its tooltip.
        foreach (var (nombre, hex) in Colores)
        {
            var b = new Button
            {
                Width = 26, Height = 26, MinHeight = 26,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 5, 5),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.Parse(hex)),
                BorderBrush = new SolidColorBrush(Color.Parse("#80808080")),
                BorderThickness = new Thickness(1),
                Focusable = false,
            };
            ToolTip.SetTip(b, nombre);
            var elegido = hex;
            b.Click += (_, _) =>
            {
                _btnColor.Flyout?.Hide();
                // The hex string itself is what is passed to the canvas.
                _lienzo.FijarColor(elegido);
                _lienzo.Focus();
            };
            filaColores.Children.Add(b);
        }

        // De regreso al color del tema.
        var quitar = new Button
        {
            Content = "Color del tema",
            FontSize = 11.5,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Passing null to FijarColor is what this button uses to return the text to the theme
        // colour.
        quitar.Click += (_, _) =>
        {
            _btnColor.Flyout?.Hide();
            _lienzo.FijarColor(null);
            _lienzo.Focus();
        };

        var panel = new StackPanel { Spacing = 8, Width = 196 };
        panel.Children.Add(new TextBlock { Text = "Color del texto", FontSize = 12, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(filaColores);
        panel.Children.Add(quitar);

        _btnColor.Flyout = new Flyout { Placement = PlacementMode.Bottom, Content = panel };
    }

    private void ArmarEnlace()
    {
        // Same setup as the other bar buttons.
        _btnEnlace.Width = 30; _btnEnlace.Height = 28; _btnEnlace.MinHeight = 28;
        _btnEnlace.Padding = new Thickness(0);
        _btnEnlace.Margin = new Thickness(0, 0, 3, 3);
        _btnEnlace.CornerRadius = new CornerRadius(7);
        _btnEnlace.HorizontalContentAlignment = HorizontalAlignment.Center;
        _btnEnlace.VerticalContentAlignment = VerticalAlignment.Center;
        _btnEnlace.Content = Icono("IconEnlace");
        _btnEnlace.Focusable = false;
        ToolTip.SetTip(_btnEnlace, "Insertar enlace");

        _txtEnlace.Watermark = "https://nordavan.example";
        _txtEnlace.FontSize = 12;

        var aceptar = new Button
        {
            Content = "Insertar",
            Classes = { "azul" },
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        aceptar.Click += (_, _) =>
        {
            // Hide runs before the blank check, so the flyout closes even when nothing is
            // inserted. The address is passed untrimmed.
            var dir = _txtEnlace.Text ?? "";
            _btnEnlace.Flyout?.Hide();
            if (dir.Trim().Length == 0) return;
            _lienzo.FijarEnlace(dir);
            // The field is cleared only after a successful insert, so a blank attempt leaves its
            // content as it was.
            _txtEnlace.Text = "";
            _lienzo.Focus();
        };

        var panel = new StackPanel { Spacing = 8, Width = 290 };
        panel.Children.Add(new TextBlock { Text = "Dirección del enlace", FontSize = 12, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(_txtEnlace);
        panel.Children.Add(aceptar);

        _btnEnlace.Flyout = new Flyout { Placement = PlacementMode.Bottom, Content = panel };
    }

    // ── Reflejar el formato del cursor en la barra ──────────────────

    private void RefrescarBarra()
    {
        // Guards against re-entry while toggles are being set, and the flag also mutes their Click
        // handlers.
        if (_refrescando) return;
        _refrescando = true;
        try
        {
            // Character marks and the size key come from a single FormatoActual call.
            var f = _lienzo.FormatoActual();

            Marcar("negrita", f.Negrita);
            Marcar("cursiva", f.Cursiva);
            Marcar("subrayado", f.Subrayado);
            Marcar("tachado", f.Tachado);

            var tipo = _lienzo.TipoActual();
            Marcar("vinetas", tipo == TipoBloque.Vineta);
            Marcar("numerada", tipo == TipoBloque.Numero);

            // List blocks show "Normal" because their state is carried by the list toggles. Any
            // type not listed shows "Varios".
            _txtEstilo.Text = tipo switch
            {
                TipoBloque.Titulo1 => "Título 1",
                TipoBloque.Titulo2 => "Título 2",
                TipoBloque.Titulo3 => "Título 3",
                TipoBloque.Cita => "Cita",
                TipoBloque.Parrafo or TipoBloque.Vineta or TipoBloque.Numero => "Normal",
                _ => "Varios",
            };

            // Only the three known keys get their own label. null or anything else reads as
            // "Normal".
            _txtTamano.Text = f.Tamano switch
            {
                "small" => "Pequeño",
                "large" => "Grande",
                "huge" => "Enorme",
                _ => "Normal",
            };

            var alin = _lienzo.AlineacionActual();
            Marcar("izquierda", alin == Alineacion.Izquierda);
            Marcar("centro", alin == Alineacion.Centro);
            Marcar("derecha", alin == Alineacion.Derecha);
            Marcar("justificado", alin == Alineacion.Justificado);
        }
        catch
        {
            // El reflejo nunca bota nada: si falla, la barra queda como estaba.
        }
        finally
        {
            // Cleared in finally, so a failed refresh never leaves the toggles permanently muted.
            _refrescando = false;
        }
    }

    /// <summary>
    /// Unknown keys are ignored, since TryGetValue just misses.
    /// </summary>
    private void Marcar(string clave, bool encendido)
    {
        if (_interruptores.TryGetValue(clave, out var b)) b.IsChecked = encendido;
    }
}
