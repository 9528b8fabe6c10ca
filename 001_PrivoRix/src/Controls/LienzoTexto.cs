using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using PrivoRix.Controls.Texto;

namespace PrivoRix.Controls;

/// <summary>
/// El lienzo donde el usuario escribe: un <see cref="Control"/> propio que dibuja un
/// <see cref="Documento"/> y responde al mouse y al teclado como un editor de verdad.
/// Nada de esto sale de Avalonia: no hay <c>TextBox</c> ni hosting.
///
/// El control da contenido de altura variable, así que se coloca dentro de un <c>ScrollViewer</c>:
/// el texto se parte solo en el ancho disponible y el espacio vertical lo da el documento.
/// <para/>
/// Al pegar desde Word o el navegador se conserva el formato: el HTML del portapapeles se
/// convierte con <see cref="Texto.HtmlTexto"/>; si no se entiende, se pega el texto plano.
/// </summary>
public sealed partial class LienzoTexto : Control
{
    public static readonly StyledProperty<IBrush> ForegroundProperty =
        AvaloniaProperty.Register<LienzoTexto, IBrush>(nameof(Foreground), Brushes.Black);

    public static readonly StyledProperty<double> FontSizeProperty =
        AvaloniaProperty.Register<LienzoTexto, double>(nameof(FontSize), 13.3);

    public static readonly StyledProperty<FontFamily> FontFamilyProperty =
        AvaloniaProperty.Register<LienzoTexto, FontFamily>(nameof(FontFamily), new FontFamily("Inter"));

    /// <summary>Texto diluido que aparece cuando el documento solo tiene un bloque vacío.</summary>
    public static readonly StyledProperty<string?> MarcaDeAguaProperty =
        AvaloniaProperty.Register<LienzoTexto, string?>(nameof(MarcaDeAgua));

    public static readonly StyledProperty<bool> SoloLecturaProperty =
        AvaloniaProperty.Register<LienzoTexto, bool>(nameof(SoloLectura));

    private static readonly string[] Vinetas = { "•", "◦", "▪" };

    private static readonly Thickness Relleno = new(16, 12);
    private static readonly Thickness RellenoCelda = new(6, 4);

    private Documento _doc;

    // Cursor y ancla: iguales = sin selección.
    private Posicion _cursor;
    private Posicion _ancla;

    /// <summary>Formato pendiente: lo que reemplaza al formato del cursor mientras no se escribe.</summary>
    private Formato? _armado;

    /// <summary>Un bloque no se vuelve a partir mientras no cambie.</summary>
    private Dictionary<Bloque, Medida> _cache;

    // Layout por bloque en el documento (altura visible). Lo rellena Medir.
    private readonly List<Medida> _lineas = new();
    private readonly List<TablaDibujo> _tablas = new();
    private double _ancho;
    private double _altoTotal;
    private double _tamanoUsado;
    private double _xDeseado;

    // La parte del documento que el ScrollViewer tiene en vista.
    private double _visibleDesde;
    private double _visibleHasta;

    // Tras mover el cursor se pide que el ScrollViewer lo lleve a la vista.
    // El cursor está inalcanzable hasta que Arrange lo ubicó: se pide en esa pasada.
    private bool _pendienteVerCursor;

    // Avalonia no trae cursor propio; lo anima un temporizador mientras el lienzo
    // tiene el foco. Mover o escribir lo enciende de nuevo, como en cualquier editor.
    private DispatcherTimer _parpadeo;
    private bool _cursorVisible;

    // Selección con el mouse: arrastre, y doble/triple clic por palabra y línea.
    private bool _arrastrando;
    private int _clicSeguidos;
    private Posicion _palabraA, _palabraB;

    // Historial: una foto del documento + cursor + ancla por paso.
    private readonly List<Estado> _deshacer = new();
    private readonly List<Estado> _rehacer = new();
    private Accion _ultima;
    private DateTime _ultimoRegistro;

    public IBrush Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public double FontSize { get => GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    public FontFamily FontFamily { get => GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

    public string? MarcaDeAgua { get => GetValue(MarcaDeAguaProperty); set => SetValue(MarcaDeAguaProperty, value); }

    public bool SoloLectura { get => GetValue(SoloLecturaProperty); set => SetValue(SoloLecturaProperty, value); }

    /// <summary>Se levanta cuando el texto o su formato cambian (lo que dispara el guardado).</summary>
    public event EventHandler DocumentoCambio;

    /// <summary>Se levanta cuando el cursor o la selección se mueven (poner/quitar negrita).</summary>
    public event EventHandler SeleccionCambio;

    /// <summary>Pide que el rectángulo (local al control) se lleve a la vista.</summary>
    public event EventHandler<Rect> PidioVer;

    public Documento Doc => _doc;
    public Posicion Cursor2 => _cursor;
    public Posicion Ancla => _ancla;
    public bool HaySeleccion => _cursor != _ancla;

    /// <summary>Alto de la parte visible del control, en sus mismas unidades; lo fija FijarVentana.</summary>
    public double AltoVisible { get; set; }

    // El tamaño de la letra del cuerpo; si no es válido, 13.
    private double TamanoBase => FontSize is > 0 and var f && !double.IsNaN(f) ? f : 13;

    // --- Documento del lienzo ---------------------------------------------

    /// <summary>Cambia el documento que se muestra; limpia el layout en caché y, si no conserva el cursor, el historial.</summary>
    public void FijarDocumento(Documento doc, bool conservarCursor = false)
    {
        _doc = doc;
        _cache.Clear();
        _armado = null;
        if (conservarCursor)
        {
            // Keeping the cursor with a new document only works if it is clamped; its old block or
            // offset may not exist there.
            _cursor = _doc.Acotar(_cursor);
            _ancla = _doc.Acotar(_ancla);
        }
        else
        {
            // Without keeping the cursor, the history is cleared too, since its snapshots belong
            // to the old document.
            _cursor = _ancla = _doc.Inicio;
            _deshacer.Clear();
            _rehacer.Clear();
            _ultima = Accion.Ninguna;
        }
        InvalidateMeasure();
        InvalidateVisual();
        SeleccionCambio?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>La parte del documento que el ScrollViewer tiene en vista (en las unidades del control).</summary>
    public void FijarVentana(double desde, double hasta)
    {
        // Un margen, para que al bajar despacio el texto ya esté listo y no aparezca;
        // al pasar de aquí se miden los que faltan.
        _visibleDesde = desde - 80;
        _visibleHasta = hasta + 80;
        // Never below 60, even when the window reported is tiny or inverted.
        AltoVisible = Math.Max(60, hasta - desde);
        InvalidateVisual();
    }

    // --- Medida y ubicación -----------------------------------------------

    protected override Size MeasureOverride(Size disponible)
    {
        // An unbounded or zero width (for example inside a horizontal scroller) falls back to 560
        // so text can still wrap.
        var ancho = double.IsInfinity(disponible.Width) || disponible.Width <= 0 ? 560 : disponible.Width;
        Medir(ancho);
        return new Size(ancho, _altoTotal);
    }

    protected override Size ArrangeOverride(Size final)
    {
        Medir(final.Width);
        // The caret rectangle is only valid after Medir in this pass, so the scroll request is
        // raised here and not where the cursor moved.
        if (_pendienteVerCursor)
        {
            _pendienteVerCursor = false;
            PidioVer?.Invoke(this, RectCursor(_cursor));
        }
        // El alto del documento, nunca menos que lo que el contenedor le entregó.
        return new Size(final.Width, Math.Max(_altoTotal, final.Height));
    }

    /// <summary>Espacio antes de un bloque, según su tipo.</summary>
    private double Espacio(Bloque b) => b.Tipo switch
    {
        TipoBloque.Titulo1 or TipoBloque.Titulo2 or TipoBloque.Titulo3 => TamanoBase * 0.75,
        TipoBloque.Vineta or TipoBloque.Numero => TamanoBase * 0.2,
        TipoBloque.Cita => TamanoBase * 0.5,
        _ => TamanoBase * 0.45,
    };

    private static TextAlignment Alinear(Alineacion a)
        => a switch
        {
            Alineacion.Centro => TextAlignment.Center,
            Alineacion.Derecha => TextAlignment.Right,
            Alineacion.Justificado => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };

    /// <summary>Apaga un pincel: el mismo color con otro alfa; si no es de color sólido, un azul.</summary>
    private static IBrush Destenido(IBrush pincel, byte alfa)
    {
        // Without a solid colour there is no colour to fade, so a fixed blue is used.
        var c = (pincel as ISolidColorBrush)?.Color ?? Color.FromRgb(0x0a, 0x6e, 0xd1);
        return new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B), 1);
    }

    private IBrush Pincel(string recurso, Color respaldo)
        => this.TryFindResource(recurso, ActualThemeVariant, out var v) && v is IBrush b ? b : new SolidColorBrush(respaldo, 1);

    // --- Lo que pintan los rectángulos de una medida ----------------------

    /// <summary>Rectángulos de un tramo dentro de una medida (coordenadas del control).</summary>
    private IEnumerable<Rect> RectosDe(Medida m, int a, int z, bool hastaElFinal)
    {
        double y = 0;
        foreach (var linea in m.Layout.TextLines)
        {
            int l0 = linea.FirstTextSourceIndex, l1 = l0 + linea.Length;
            int ini = Math.Max(a, l0), fin = Math.Min(z, l1);
            // A line counts if it shares characters with the range. An empty line also counts when
            // the range covers it whole, so blank lines in a selection still get a rectangle.
            if (fin >= ini && (fin > ini || (a <= l0 && z >= l1)))
            {
                var x0 = linea.GetDistanceFromCharacterHit(new CharacterHit(ini));
                var x1 = linea.GetDistanceFromCharacterHit(new CharacterHit(fin));
                double ancho = Math.Max(0, x1 - x0);
                // A selection that runs past the end of a line gets a visible stub (40% of the
                // base size). Without it, a selected line break would draw nothing.
                if (ancho < 3 && hastaElFinal && fin >= l1) ancho = TamanoBase * 0.4;
                if (ancho > 0)
                    yield return new Rect(m.X + x0, m.Y + y, ancho, linea.Height);
            }
            y += linea.Height;
        }
    }

    // --- Entrada de mouse -------------------------------------------------

    /// <summary>Lugar del documento para un punto del control.</summary>
    public Posicion Posicionar(Point pt)
    {
        // With nothing measured there are no rows to test, so the start of the document is
        // returned.
        if (_lineas.Count == 0) return new Posicion(0, 0);
        // El renglón más cercano: el de dentro, o el de más abajo/arriba si el punto se fue del
        // borde — así arrastrar con el mouse afuera del texto sigue seleccionando.
        int bloque = 0;
        double mejor = double.MaxValue;
        for (int i = 0; i < _lineas.Count; i++)
        {
            var m = _lineas[i];
            // Zero when the point's Y falls inside the block, so every block the point overlaps
            // ties on the vertical term.
            double dv = pt.Y < m.Y ? m.Y - pt.Y : pt.Y > m.Y + m.Alto ? pt.Y - (m.Y + m.Alto) : 0;
            double dh = pt.X < m.X ? m.X - pt.X : pt.X > m.X + m.Ancho ? pt.X - (m.X + m.Ancho) : 0;
            // Vertical distance is weighted 1000 times more than horizontal, so the nearest row
            // always wins. A point 2 units below one block and 300 units to its side scores 2300.
            // That still beats a block 3 units away vertically, which scores at least 3000.
            double d = dv * 1000 + dh;
            if (d < mejor) { mejor = d; bloque = i; }
        }
        var med = _lineas[bloque];
        int largo = _doc.Bloques[bloque].Largo;
        double y = pt.Y - med.Y;
        double acumulado = 0;
        var lineas = med.Layout.TextLines;
        for (int i = 0; i < lineas.Count; i++)
        {
            var tl = lineas[i];
            // The last line catches any point below the block, so the result is always a position
            // inside the block.
            if (y < acumulado + tl.Height || i == lineas.Count - 1)
            {
                var hit = tl.GetCharacterHitFromDistance(pt.X - med.X);
                // Leading index plus trailing length gives the caret offset. Clicking the right
                // half of a character lands after it.
                int n = hit.FirstCharacterIndex + hit.TrailingLength;
                // Clamped because the hit index can go past the block's text length.
                return new Posicion(bloque, Math.Clamp(n, 0, largo));
            }
            acumulado += tl.Height;
        }
        return new Posicion(bloque, 0);
    }

    // --- Foco y cursor que parpadea ---------------------------------------

    protected override void OnGotFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        Parpadear(true);
        InvalidateVisual();
        SeleccionCambio?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnLostFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        Parpadear(false);
        InvalidateVisual();
    }

    private void Parpadear(bool encender)
    {
        if (!encender)
        {
            _parpadeo?.Stop();
            _parpadeo = null;
            // Left on, so the caret shows immediately when focus returns.
            _cursorVisible = true;
            return;
        }
        _cursorVisible = true;
        // A running timer is reused; a second one would double the toggling rate.
        if (_parpadeo is not null) return;
        _parpadeo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
        _parpadeo.Tick += (_, _) => { _cursorVisible = !_cursorVisible; InvalidateVisual(); };
        _parpadeo.Start();
    }

    /// <summary>Tecla o movimiento: el cursor prendido, como en Word.</summary>
    private void ReiniciarParpadeo()
    {
        _cursorVisible = true;
        // Reiniciar el timer, así el prendido dura el medio ciclo entero.
        if (_parpadeo is null) return;
        // Stop/Start restarts the interval, giving a full 530 ms of visible caret after each key.
        _parpadeo.Stop();
        _parpadeo.Start();
    }

    // --- Entrada de mouse -------------------------------------------------

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_arrastrando) return;
        _arrastrando = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    // --- Movimientos del cursor -------------------------------------------

    /// <summary>Inicio del renglón donde está <paramref name="p"/> (Inicio / Shift+Inicio).</summary>
    private Posicion InicioDeLinea(Posicion p)
    {
        var pos = _doc.Acotar(p);
        // A block not yet measured has no line layout, so its start is used.
        if (pos.Bloque >= _lineas.Count) return new Posicion(pos.Bloque, 0);
        foreach (var tl in _lineas[pos.Bloque].Layout.TextLines)
            if (pos.Desplazamiento <= tl.FirstTextSourceIndex + tl.Length)
                return new Posicion(pos.Bloque, tl.FirstTextSourceIndex);
        return new Posicion(pos.Bloque, 0);
    }

    /// <summary>Fin del renglón donde está <paramref name="p"/>, sin el salto (Fin/Shift+Fin).</summary>
    private Posicion FinDeLinea(Posicion p)
    {
        var pos = _doc.Acotar(p);
        int largo = _doc.Bloques[pos.Bloque].Largo;
        // Unmeasured block: its full length stands in for the line end.
        if (pos.Bloque >= _lineas.Count) return new Posicion(pos.Bloque, largo);
        var lineas = _lineas[pos.Bloque].Layout.TextLines;
        for (int i = 0; i < lineas.Count; i++)
        {
            var tl = lineas[i];
            int fin = tl.FirstTextSourceIndex + tl.Length;
            if (pos.Desplazamiento < fin || i == lineas.Count - 1)
                return new Posicion(pos.Bloque, Math.Clamp(fin - tl.NewLineLength, 0, largo));
        }
        return new Posicion(pos.Bloque, largo);
    }

    /// <summary>Línea de arriba (−1) o de abajo (+1), en la misma columna de pantalla.</summary>
    private Posicion MoverVertical(Posicion p, int direccion)
    {
        var r = RectCursor(p);
        // The remembered column survives repeated up/down moves through short lines. TrasEditar
        // sets it to -1 so the next vertical move takes it from the cursor again.
        double x = _xDeseado >= 0 ? _xDeseado : r.X;
        // Probing 3 units past the caret's top or bottom edge lands in the adjacent row.
        double y = direccion < 0 ? r.Y - 3 : r.Y + r.Height + 3;
        _xDeseado = x;
        // Above the first row or below the last, the move goes to the document's ends.
        if (y < 0) return _doc.Inicio;
        if (y > _altoTotal) return _doc.Fin;
        var destino = Posicionar(new Point(x, y));
        // En el borde de un bloque de una línea no cambia nada: al extremo del documento.
        if (destino == p) return direccion >= 0 ? _doc.Fin : _doc.Inicio;
        return destino;
    }

    /// <summary>Nuevo cursor; con extender se amplía la selección, sin extender el ancla lo sigue.</summary>
    private void Mover(Posicion destino, bool extender)
    {
        _cursor = _doc.Acotar(destino);
        // Without extend, the anchor follows the cursor and the selection collapses.
        if (!extender) _ancla = _cursor;
        // Any cursor move drops the pending format.
        _armado = null;
        TrasMover();
    }

    private void TrasMover()
    {
        ReiniciarParpadeo();
        InvalidateVisual();
        _pendienteVerCursor = true;
        InvalidateArrange();
        SeleccionCambio?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pone el cursor y quita la selección.</summary>
    public void Poner(Posicion p)
    {
        Mover(p, false);
    }

    public void SeleccionarTodo()
    {
        _ancla = _doc.Inicio;
        _cursor = _doc.Fin;
        TrasMover();
    }

    /// <summary>Los bloques cambiaron: se olvida su medida y la de sus vecinos.</summary>
    private void Olvidar(int desde, int hasta)
    {
        // One block on each side is also forgotten, since neighbours' spacing and list numbering
        // can depend on the edited blocks. The range is clamped to the document's bounds.
        int i0 = Math.Max(0, Math.Min(desde, hasta) - 1);
        int i1 = Math.Min(_doc.Bloques.Count - 1, Math.Max(desde, hasta) + 1);
        for (int i = i0; i <= i1; i++) _cache.Remove(_doc.Bloques[i]);
    }

    /// <summary>Después de cualquier edit o cambio de formato: nueva altura posible, repinta, avisa.</summary>
    private void TrasEditar()
    {
        _xDeseado = -1;
        ReiniciarParpadeo();
        InvalidateMeasure();
        InvalidateVisual();
        _pendienteVerCursor = true;
        DocumentoCambio?.Invoke(this, EventArgs.Empty);
        SeleccionCambio?.Invoke(this, EventArgs.Empty);
    }

    // --- Historial (Ctrl+Z / Ctrl+Y) ---------------------------------------

    private void Registrar(Accion accion)
    {
        var ahora = DateTime.UtcNow;
        // Only consecutive typing or consecutive deleting are merged into one undo step.
        // Formatting, block changes and pastes always get their own step.
        var agrupa = accion == _ultima && accion is Accion.Escribir or Accion.Borrar;
        // Keystrokes less than 1.5 s apart extend the open step. The timestamp still advances, so
        // steady typing stays in a single step however long it runs.
        if (agrupa && ahora - _ultimoRegistro < TimeSpan.FromSeconds(1.5))
        {
            _ultimoRegistro = ahora;
            return;
        }
        // The snapshot is taken before the change, so undo returns to the state before the edit.
        _deshacer.Add(new Estado(_doc.Clonar(), _cursor, _ancla));
        // The history keeps at most 150 steps; the oldest is dropped.
        if (_deshacer.Count > 150) _deshacer.RemoveAt(0);
        // Any new step cancels the redo branch.
        _rehacer.Clear();
        _ultima = accion;
        _ultimoRegistro = ahora;
    }

    public void Deshacer()
    {
        if (_deshacer.Count == 0) return;
        var estado = _deshacer[^1];
        _deshacer.RemoveAt(_deshacer.Count - 1);
        // The current state goes onto the opposite stack first, so Rehacer can return to it.
        _rehacer.Add(new Estado(_doc.Clonar(), _cursor, _ancla));
        _doc = estado.Doc;
        _cursor = _doc.Acotar(estado.Cursor);
        _ancla = _doc.Acotar(estado.Ancla);
        _cache.Clear();
        // Resetting the last action makes the next keystroke open a fresh step instead of merging
        // into a restored one.
        _ultima = Accion.Ninguna;
        TrasEditar();
    }

    public void Rehacer()
    {
        if (_rehacer.Count == 0) return;
        var estado = _rehacer[^1];
        _rehacer.RemoveAt(_rehacer.Count - 1);
        _deshacer.Add(new Estado(_doc.Clonar(), _cursor, _ancla));
        _doc = estado.Doc;
        _cursor = _doc.Acotar(estado.Cursor);
        _ancla = _doc.Acotar(estado.Ancla);
        _cache.Clear();
        _ultima = Accion.Ninguna;
        TrasEditar();
    }

    // --- Edición ------------------------------------------------------------

    /// <summary>Saca el texto de la selección y deja el cursor donde estaba.</summary>
    private void BorrarSeleccion()
    {
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        Olvidar(a.Bloque, b.Bloque);
        _cursor = _ancla = _doc.Borrar(a, b);
        Olvidar(_cursor.Bloque, _cursor.Bloque);
    }

    /// <summary>Escribe el texto donde está el cursor; reemplaza la selección.</summary>
    public void Escribir(string texto)
    {
        if (SoloLectura || string.IsNullOrEmpty(texto)) return;
        // Text of more than two characters is recorded as a paste. It never merges with typing, so
        // one undo removes it whole.
        Registrar(texto.Length > 2 ? Accion.Pegar : Accion.Escribir);
        if (HaySeleccion) BorrarSeleccion();
        // A pending format from a toolbar toggle with no selection wins over the format at the
        // cursor. It is used once, then cleared.
        var formato = _armado ?? _doc.FormatoEn(_cursor);
        Olvidar(_cursor.Bloque, _cursor.Bloque);
        _cursor = _doc.Insertar(_cursor, texto, formato);
        _ancla = _cursor;
        _armado = null;
        Olvidar(_cursor.Bloque, _cursor.Bloque);
        TrasEditar();
    }

    private void Retroceso()
    {
        if (HaySeleccion)
        {
            Registrar(Accion.Borrar);
            BorrarSeleccion();
            TrasEditar();
            return;
        }
        var p = _doc.Acotar(_cursor);
        // At the start of a block, Backspace removes structure before any text: first joining
        // within a cell, then the indent, then the block type, and only then a join with the
        // previous block.
        if (p.Desplazamiento == 0)
        {
            var b = _doc.Bloques[p.Bloque];
            if (b.EsCelda)
            {
                // Solo se une con el bloque anterior si es de la misma celda.
                if (p.Bloque == 0) return;
                var anterior = _doc.Bloques[p.Bloque - 1];
                if (!anterior.EsCelda || anterior.Tabla != b.Tabla || anterior.Fila != b.Fila || anterior.Columna != b.Columna)
                    return;
                Registrar(Accion.Borrar);
                Olvidar(p.Bloque - 1, p.Bloque);
                _cursor = _ancla = _doc.UnirConAnterior(p.Bloque);
                Olvidar(_cursor.Bloque, _cursor.Bloque);
                TrasEditar();
                return;
            }
            // No se cruza hacia una celda desde fuera: el salto sería parar dentro de la tabla.
            if (p.Bloque > 0 && _doc.Bloques[p.Bloque - 1].EsCelda) return;
            // Con sangría, Retroceso la quita antes que nada.
            if (b.Sangria > 0) { Sangrar(-1); return; }
            if (b.Tipo != TipoBloque.Parrafo)
            {
                Registrar(Accion.Bloque);
                b.Tipo = TipoBloque.Parrafo;
                Olvidar(p.Bloque, p.Bloque);
                TrasEditar();
                return;
            }
            // The first block has nothing before it to join with.
            if (p.Bloque == 0) return;
            Registrar(Accion.Borrar);
            Olvidar(p.Bloque - 1, p.Bloque);
            _cursor = _ancla = _doc.UnirConAnterior(p.Bloque);
            Olvidar(_cursor.Bloque, _cursor.Bloque);
            TrasEditar();
            return;
        }
        Registrar(Accion.Borrar);
        var antes = _doc.Anterior(p);
        Olvidar(p.Bloque, p.Bloque);
        _cursor = _ancla = _doc.Borrar(antes, p);
        TrasEditar();
    }

    private void Suprimir()
    {
        if (HaySeleccion)
        {
            Registrar(Accion.Borrar);
            BorrarSeleccion();
            TrasEditar();
            return;
        }
        var p = _doc.Acotar(_cursor);
        var despues = _doc.Siguiente(p);
        // Siguiente returns the same position at the very end of the document, so Delete there
        // does nothing.
        if (despues == p) return; // al final del todo
        if (despues.Bloque != p.Bloque)
        {
            // Si hay una celda de por medio, solo se une dentro de la misma celda.
            var deCelda = _doc.Bloques[p.Bloque].EsCelda;
            var hastaCelda = _doc.Bloques[despues.Bloque].EsCelda;
            // Joining across a cell boundary is allowed only between two blocks of the same cell
            // (same table, row and column).
            if (deCelda || hastaCelda)
            {
                bool misma = deCelda && hastaCelda
                    && _doc.Bloques[p.Bloque].Tabla == _doc.Bloques[despues.Bloque].Tabla
                    && _doc.Bloques[p.Bloque].Fila == _doc.Bloques[despues.Bloque].Fila
                    && _doc.Bloques[p.Bloque].Columna == _doc.Bloques[despues.Bloque].Columna;
                if (!misma) return;
            }
        }
        Registrar(Accion.Borrar);
        Olvidar(p.Bloque, despues.Bloque);
        _cursor = _ancla = _doc.Borrar(p, despues);
        Olvidar(_cursor.Bloque, _cursor.Bloque);
        TrasEditar();
    }

    private void Entrar()
    {
        Registrar(Accion.Bloque);
        if (HaySeleccion) BorrarSeleccion();
        var p = _doc.Acotar(_cursor);
        var bloque = _doc.Bloques[p.Bloque];
        // Enter en una viñeta o cita vacía: el bloque pierde un nivel de sangría o se vuelve párrafo.
        if (bloque.Vacio && (bloque.EsLista || bloque.Tipo == TipoBloque.Cita))
        {
            if (bloque.Sangria > 0) bloque.Sangria--;
            else bloque.Tipo = TipoBloque.Parrafo;
            Olvidar(p.Bloque, p.Bloque);
            TrasEditar();
            return;
        }
        Olvidar(p.Bloque, p.Bloque);
        _cursor = _ancla = _doc.Partir(p);
        // Partir leaves the cursor in the new block, so the block before it is forgotten too.
        Olvidar(_cursor.Bloque - 1, _cursor.Bloque);
        _armado = null;
        TrasEditar();
    }

    // --- Cambios de formato (sobre la selección, o pendientes) -------------

    private void Alternar(Func<Formato, bool> tiene, Func<Formato, bool, Formato> poner)
    {
        if (SoloLectura) return;
        // With no selection, the toggle only arms a pending format for the next typed text. It
        // changes no document content and records no undo step.
        if (!HaySeleccion)
        {
            var base_ = _armado ?? _doc.FormatoEn(_cursor);
            _armado = poner(base_, !tiene(base_));
            SeleccionCambio?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
            return;
        }
        Registrar(Accion.Formato);
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        // Si todo está prendido se apaga; si no, se prende todo.
        bool todo = _doc.TodoCumple(a, b, tiene);
        _doc.AplicarFormato(a, b, f => poner(f, !todo));
        Olvidar(a.Bloque, b.Bloque);
        TrasEditar();
    }

    public void Negrita() => Alternar(f => f.Negrita, (f, v) => f with { Negrita = v });
    public void Cursiva() => Alternar(f => f.Cursiva, (f, v) => f with { Cursiva = v });
    public void Subrayado() => Alternar(f => f.Subrayado, (f, v) => f with { Subrayado = v });
    public void Tachado() => Alternar(f => f.Tachado, (f, v) => f with { Tachado = v });

    public void FijarTipo(TipoBloque tipo)
    {
        if (SoloLectura) return;
        Registrar(Accion.Bloque);
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        // El botón prende: sobre la selección alterna entre el tipo y párrafo.
        var uno = _doc.TipoDe(a, b);
        // Only lists and quotes toggle back to paragraph when they are already applied. Headings
        // are always set.
        var destino = tipo is TipoBloque.Vineta or TipoBloque.Numero or TipoBloque.Cita
                      && uno == tipo
            ? TipoBloque.Parrafo
            : tipo;
        _doc.CambiarTipo(a, b, destino);
        Olvidar(a.Bloque, b.Bloque);
        for (int i = a.Bloque; i <= b.Bloque; i++) _cache.Remove(_doc.Bloques[i]);
        TrasEditar();
    }

    public void FijarAlineacion(Alineacion alineacion)
    {
        if (SoloLectura) return;
        Registrar(Accion.Bloque);
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        _doc.CambiarAlineacion(a, b, alineacion);
        for (int i = a.Bloque; i <= b.Bloque; i++) _cache.Remove(_doc.Bloques[i]);
        TrasEditar();
    }

    /// <summary>Mueve la sangría de los párrafos de la selección (Tab / Shift+Tab).</summary>
    public void Sangrar(int delta)
    {
        if (SoloLectura) return;
        Registrar(Accion.Bloque);
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        _doc.CambiarSangria(a, b, delta);
        for (int i = a.Bloque; i <= b.Bloque; i++) _cache.Remove(_doc.Bloques[i]);
        TrasEditar();
    }

    public void LimpiarFormato()
    {
        if (SoloLectura) return;
        Registrar(Accion.Formato);
        // With no selection, formatting is cleared from the whole document.
        var (a, b) = HaySeleccion ? Documento.Ordenar(_ancla, _cursor) : (_doc.Inicio, _doc.Fin);
        _doc.LimpiarFormato(a, b);
        _doc.CambiarTipo(a, b, TipoBloque.Parrafo);
        _doc.CambiarAlineacion(a, b, Alineacion.Izquierda);
        // Text typed right after clearing also comes out plain, instead of taking the format at
        // the cursor.
        _armado = Formato.Normal;
        _cache.Clear();
        TrasEditar();
    }

    /// <summary>El formato de la selección (los prendidos de todo lo seleccionado) o del cursor.</summary>
    public Formato FormatoActual()
    {
        if (!HaySeleccion) return _armado ?? _doc.FormatoEn(_cursor);
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        // Each flag is true only if the whole selection has it, which is what the toolbar shows
        // for mixed text.
        return new Formato(
            _doc.TodoCumple(a, b, f => f.Negrita),
            _doc.TodoCumple(a, b, f => f.Cursiva),
            _doc.TodoCumple(a, b, f => f.Subrayado),
            _doc.TodoCumple(a, b, f => f.Tachado),
            null, null, null);
    }

    public TipoBloque? TipoActual()
    {
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        return _doc.TipoDe(a, b);
    }

    public Alineacion? AlineacionActual()
    {
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        return _doc.AlineacionDe(a, b);
    }

    // --- Tablas -------------------------------------------------------------

    public string TablaActual() => _doc.TablaEn(_cursor);

    /// <summary>Filas y columnas de la tabla del cursor; (0,0) si no hay tabla.</summary>
    public (int filas, int columnas) MedidaTablaActual()
    {
        var id = TablaActual();
        return id is null ? (0, 0) : _doc.MedidaDe(id);
    }

    public void InsertarTabla(int filas, int columnas)
    {
        if (SoloLectura) return;
        Registrar(Accion.Bloque);
        _cache.Clear();
        _cursor = _ancla = _doc.InsertarTabla(_cursor, filas, columnas);
        TrasEditar();
    }

    /// <summary>
    /// Mueve el cursor a la celda vecina.
    /// Tab sobre la última celda agrega una fila y sigue, como en Word.
    /// </summary>
    public void SaltarCelda(int delta)
    {
        var destino = _doc.CeldaVecina(_cursor, delta);
        if (destino is null)
        {
            // Hacia adelante desde la última celda se agrega una fila al final.
            if (delta < 0) return;
            var id = TablaActual();
            if (id is null) return;
            Registrar(Accion.Bloque);
            _cache.Clear();
            _doc.AgregarFila(id, -1);
            // The neighbour is looked up again now that the new row exists.
            destino = _doc.CeldaVecina(_cursor, 1);
            TrasEditar();
            if (destino is null) return;
        }
        Mover(destino.Value, false);
    }

    private void ConTabla(Action<string> hacer)
    {
        if (SoloLectura) return;
        var id = TablaActual();
        if (id is null) return;
        Registrar(Accion.Bloque);
        _cache.Clear();
        hacer(id);
        // The cursor is clamped again because removing a row, column or table can leave it past
        // the end of the document.
        _cursor = _ancla = _doc.Acotar(_cursor);
        TrasEditar();
    }

    public void AgregarFila() => ConTabla(id => _doc.AgregarFila(id, _doc.Bloques[_doc.Acotar(_cursor).Bloque].Fila));
    public void AgregarColumna() => ConTabla(id => _doc.AgregarColumna(id, _doc.Bloques[_doc.Acotar(_cursor).Bloque].Columna));
    public void QuitarFila() => ConTabla(id => _doc.QuitarFila(id, _doc.Bloques[_doc.Acotar(_cursor).Bloque].Fila));
    public void QuitarColumna() => ConTabla(id => _doc.QuitarColumna(id, _doc.Bloques[_doc.Acotar(_cursor).Bloque].Columna));
    public void QuitarTabla() => ConTabla(id => _doc.QuitarTabla(id));


    // --- Portapapeles -------------------------------------------------------

    private IClipboard Portapapeles => TopLevel.GetTopLevel(this)?.Clipboard;

    public async Task CopiarAsync(bool cortar)
    {
        if (!HaySeleccion) return;
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        var texto = _doc.TextoEntre(a, b);
        try
        {
            // Only plain text is put on the clipboard.
            if (Portapapeles is { } cb) await cb.SetTextAsync(texto);
        }
        catch { /* sin portapapeles disponible (sesión headless) */ }
        // Cutting still deletes the selection when the clipboard write failed. Read-only mode
        // turns cut into a plain copy.
        if (!cortar || SoloLectura) return;
        Registrar(Accion.Borrar);
        BorrarSeleccion();
        TrasEditar();
    }

    // --- Pegar desde Word ------------------------------------------------

    public async Task PegarAsync()
    {
        if (SoloLectura) return;
        string texto = null, html = null;
        try
        {
            if (Portapapeles is not { } cb) return;
            html = await LeerHtmlAsync(cb);
            texto = await cb.TryGetTextAsync();
        }
        catch { /* sin portapapeles disponible */ }

        // HTML is tried first so that formatting is kept. Plain text is used when there is no
        // HTML, it fails to parse, or it yields an empty document.
        if (!string.IsNullOrWhiteSpace(html))
        {
            try
            {
                var doc = HtmlTexto.ADocumento(Recortar(html));
                if (!doc.EstaVacio) { PegarDocumento(doc); return; }
            }
            catch { /* HTML que no se entendió: se cae al texto plano */ }
        }

        if (!string.IsNullOrEmpty(texto)) Escribir(texto);
    }

    /// <summary>El portapapeles con formato: Word y el navegador lo entregan como HTML.</summary>
    private static async Task<string> LeerHtmlAsync(IClipboard portapapeles)
    {
        // Avalonia no trae un atajo para el formato HTML: se piden los que lo nombran
        // según la plataforma, y solo si vienen con texto.
        foreach (var formato in new[] { "public.html", "text/html", "HTML Format" })
        {
            try
            {
                var valor = await portapapeles.TryGetValueAsync(DataFormat.CreateStringPlatformFormat(formato));
                if (!string.IsNullOrWhiteSpace(valor)) return valor;
            }
            catch { /* el portapapeles no tiene ese formato */ }
        }
        return null;
    }

    /// <summary>
    /// El marco que agrega Windows al portapapeles HTML: el fragmento lleva los comentarios
    /// StartFragment/EndFragment, el resto es encabezado que no es HTML.
    /// </summary>
    private static string Recortar(string html)
    {
        int a = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        int b = html.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        // A fragment with both markers is sliced between them, markers excluded. With the markers
        // at 100 and 150, the result is characters 120 to 149.
        if (a >= 0 && b > a) return html[(a + "<!--StartFragment-->".Length)..b];
        int inicio = html.IndexOf('<');
        // Without markers, any text before the first '<' (the header) is dropped. Input that
        // already starts with '<', or has no '<', is returned unchanged.
        return inicio > 0 ? html[inicio..] : html;
    }

    private void PegarDocumento(Documento pegado)
    {
        Registrar(Accion.Pegar);
        if (HaySeleccion) BorrarSeleccion();
        var p = _doc.Acotar(_cursor);

        var primero = pegado.Bloques[0];
        var bloque = _doc.Bloques[p.Bloque];

        // El primer párrafo del portapapeles se pega donde estaba el cursor: lo que
        // seguía al cursor queda al final de lo pegado, igual que al escribir texto.
        int k = bloque.Cortar(p.Desplazamiento);
        var resto = bloque.Trozos.Skip(k).ToList();
        bloque.Trozos.RemoveRange(k, bloque.Trozos.Count - k);
        // Pasted runs are cloned so the pasted document never shares objects with this one.
        foreach (var tr in primero.Trozos) bloque.Trozos.Add(tr.Clonar());
        bloque.Normalizar();
        var fin = new Posicion(p.Bloque, bloque.Largo);

        for (int i = 1; i < pegado.Bloques.Count; i++)
        {
            var nuevo = pegado.Bloques[i].Clonar();
            // Blocks after the first are inserted in order right after the cursor's block.
            _doc.Bloques.Insert(p.Bloque + i, nuevo);
            fin = new Posicion(p.Bloque + i, nuevo.Largo);
        }
        if (resto.Count > 0)
        {
            var b = _doc.Bloques[fin.Bloque];
            // The kept tail joins whatever block ended the paste, which is the cursor's own block
            // when only one block was pasted.
            foreach (var tr in resto) b.Trozos.Add(tr);
            b.Normalizar();
        }

        _cursor = _ancla = _doc.Acotar(fin);
        _cache.Clear();
        TrasEditar();
    }

    // --- Cambios de propiedades que ajustan el medidor -------------------

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Colour, font and size feed every cached layout, so the cache is dropped and everything
        // is measured again.
        if (e.Property == ForegroundProperty || e.Property == FontFamilyProperty || e.Property == FontSizeProperty)
        {
            _cache.Clear();
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    // --- Tipos internos ---------------------------------------------------

    /// <summary>Lo medido de un bloque: su layout, la marca de lista y dónde va.</summary>
    private sealed class Medida
    {
        public TextLayout Layout;
        public TextLayout Marca;
        public double X;
        public double MarcaX;
        public double Y;
        public double Alto;
        public double Ancho;
        public string MarcaTexto = "";
    }

    /// <summary>Lo que se dibuja de una tabla: el marco, las casillas y los encabezados.</summary>
    private sealed class TablaDibujo
    {
        public Rect Total;
        public readonly List<Rect> Casillas = new();
        public readonly List<Rect> Encabezados = new();
    }

    /// <summary>Una foto del historial.</summary>
    private sealed record Estado(Documento Doc, Posicion Cursor, Posicion Ancla);

    private enum Accion
    {
        Ninguna = 0,
        Escribir = 1,
        Borrar = 2,
        Formato = 3,
        Bloque = 4,
        Pegar = 5,
    }
}
