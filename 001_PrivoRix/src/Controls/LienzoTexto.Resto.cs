using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using PrivoRix.Controls.Texto;

namespace PrivoRix.Controls;

/// <summary>
/// Lo que el lienzo necesita para funcionar: se arma, mide los bloques, dibuja, y recibe
/// el mouse, el teclado y el texto que se escribe.
/// </summary>
public sealed partial class LienzoTexto
{
    public LienzoTexto()
    {
        _doc = new Documento();
        _cache = new Dictionary<Bloque, Medida>();
        _cursor = _ancla = _doc.Inicio;
        _xDeseado = -1;
        _cursorVisible = true;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
    }

    // --- Formatos con valor (color, tamaño, enlace) -----------------------

    /// <summary>Aplica un cambio de formato a la selección; sin selección queda armado para lo que se escriba.</summary>
    private void AplicarValor(Func<Formato, Formato> cambio)
    {
        if (SoloLectura) return;
        if (!HaySeleccion)
        {
            _armado = cambio(_armado ?? _doc.FormatoEn(_cursor));
            SeleccionCambio?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
            return;
        }
        Registrar(Accion.Formato);
        var (a, b) = Documento.Ordenar(_ancla, _cursor);
        _doc.AplicarFormato(a, b, cambio);
        Olvidar(a.Bloque, b.Bloque);
        TrasEditar();
    }

    /// <summary>Color del texto ("#rrggbb"); null vuelve al color del tema.</summary>
    public void FijarColor(string? color) => AplicarValor(f => f with { Color = color });

    /// <summary>Tamaño del texto (small, large, huge); null es el normal.</summary>
    public void FijarTamano(string? tamano) => AplicarValor(f => f with { Tamano = Formato.Normalizar(tamano) });

    /// <summary>Enlace sobre la selección; sin selección se escribe la dirección misma como enlace.</summary>
    public void FijarEnlace(string direccion)
    {
        if (SoloLectura || string.IsNullOrWhiteSpace(direccion)) return;
        if (HaySeleccion)
        {
            AplicarValor(f => f with { Enlace = direccion });
            return;
        }
        Registrar(Accion.Pegar);
        var formato = (_armado ?? _doc.FormatoEn(_cursor)) with { Enlace = direccion };
        Olvidar(_cursor.Bloque, _cursor.Bloque);
        _cursor = _ancla = _doc.Insertar(_cursor, direccion, formato);
        _armado = null;
        Olvidar(_cursor.Bloque, _cursor.Bloque);
        TrasEditar();
    }

    // --- Medida -------------------------------------------------------------

    /// <summary>Tamaño de la letra de un bloque según su tipo.</summary>
    private double TamanoDe(Bloque b) => b.Tipo switch
    {
        TipoBloque.Titulo1 => TamanoBase * 1.6,
        TipoBloque.Titulo2 => TamanoBase * 1.35,
        TipoBloque.Titulo3 => TamanoBase * 1.15,
        _ => TamanoBase,
    };

    private static bool EsTitulo(Bloque b) => b.Tipo is TipoBloque.Titulo1 or TipoBloque.Titulo2 or TipoBloque.Titulo3;

    private static readonly IBrush AzulEnlace = new SolidColorBrush(Color.FromRgb(0x0a, 0x6e, 0xd1));

    /// <summary>El layout de un bloque: cada trozo con su letra, color, tamaño y marcas.</summary>
    private TextLayout Armar(Bloque b, double ancho)
    {
        double tamano = TamanoDe(b);
        bool gruesa = EsTitulo(b) || (b.EsCelda && b.Encabezado);
        var estilo = b.Tipo == TipoBloque.Cita ? FontStyle.Italic : FontStyle.Normal;
        var tinta = b.Tipo == TipoBloque.Cita ? Destenido(Foreground, 190) : Foreground;

        var tramos = new List<ValueSpan<TextRunProperties>>();
        int inicio = 0;
        foreach (var t in b.Trozos)
        {
            if (t.Texto.Length == 0) continue;
            var f = t.Formato;
            var letra = new Typeface(FontFamily,
                f.Cursiva ? FontStyle.Italic : estilo,
                f.Negrita || gruesa ? FontWeight.Bold : FontWeight.Normal);
            TextDecorationCollection? marcas = null;
            if (f.Subrayado || !string.IsNullOrEmpty(f.Enlace) || f.Tachado)
            {
                marcas = new TextDecorationCollection();
                if (f.Subrayado || !string.IsNullOrEmpty(f.Enlace)) marcas.AddRange(TextDecorations.Underline);
                if (f.Tachado) marcas.AddRange(TextDecorations.Strikethrough);
            }
            IBrush color = !string.IsNullOrEmpty(f.Enlace) ? AzulEnlace
                : !string.IsNullOrEmpty(f.Color) && Color.TryParse(f.Color, out var c) ? new SolidColorBrush(c)
                : tinta;
            tramos.Add(new ValueSpan<TextRunProperties>(inicio, t.Texto.Length,
                new GenericTextRunProperties(letra, tamano * Formato.Factor(f.Tamano), marcas, color)));
            inicio += t.Texto.Length;
        }

        return new TextLayout(b.Texto,
            new Typeface(FontFamily, estilo, gruesa ? FontWeight.Bold : FontWeight.Normal),
            tamano, tinta, Alinear(b.Alineacion), TextWrapping.Wrap,
            maxWidth: Math.Max(1, ancho),
            textStyleOverrides: tramos);
    }

    /// <summary>La medida de un bloque para un ancho: la del caché si el bloque no cambió.</summary>
    private Medida MedidaDe(Bloque b, double ancho, string marca)
    {
        if (!_cache.TryGetValue(b, out var m) || Math.Abs(m.Ancho - ancho) > 0.5)
        {
            m = new Medida { Layout = Armar(b, ancho), Ancho = ancho };
            _cache[b] = m;
        }
        if (m.MarcaTexto != marca || (marca.Length > 0 && m.Marca is null))
        {
            m.MarcaTexto = marca;
            m.Marca = marca.Length == 0 ? null
                : new TextLayout(marca, new Typeface(FontFamily), TamanoDe(b), Foreground);
        }
        m.Alto = m.Layout.Height;
        return m;
    }

    /// <summary>
    /// Parte cada bloque en el ancho dado y ubica todo: párrafos uno bajo otro, las marcas de
    /// lista a la izquierda y las tablas como una grilla de casillas.
    /// </summary>
    private void Medir(double ancho)
    {
        if (_doc is null) return;
        // Otro ancho u otra letra: nada de lo guardado sirve.
        if (Math.Abs(ancho - _ancho) > 0.01 || Math.Abs(TamanoBase - _tamanoUsado) > 0.001)
        {
            _cache.Clear();
            _ancho = ancho;
            _tamanoUsado = TamanoBase;
        }
        _lineas.Clear();
        _tablas.Clear();

        double util = Math.Max(40, ancho - Relleno.Left - Relleno.Right);
        double y = Relleno.Top;
        var numeros = new int[7];
        var bloques = _doc.Bloques;
        int i = 0;
        while (i < bloques.Count)
        {
            var b = bloques[i];
            if (i > 0) y += Espacio(b);
            if (b.EsCelda)
            {
                Array.Clear(numeros);
                i = MedirTabla(i, ref y, util);
                continue;
            }

            // Numeración de las listas: cada nivel cuenta aparte y se reinicia al salir de la lista.
            string marca = "";
            double sangria = 0;
            if (b.EsLista)
            {
                for (int n = b.Sangria + 1; n < numeros.Length; n++) numeros[n] = 0;
                if (b.Tipo == TipoBloque.Numero) marca = ++numeros[b.Sangria] + ".";
                else { numeros[b.Sangria] = 0; marca = Vinetas[b.Sangria % Vinetas.Length]; }
                sangria = TamanoBase * 1.8 + b.Sangria * TamanoBase * 1.6;
            }
            else
            {
                Array.Clear(numeros);
                if (b.Tipo == TipoBloque.Cita) sangria = TamanoBase * 1.2;
            }

            var m = MedidaDe(b, util - sangria, marca);
            m.X = Relleno.Left + sangria;
            m.Y = y;
            if (m.Marca is not null) m.MarcaX = m.X - m.Marca.WidthIncludingTrailingWhitespace - TamanoBase * 0.5;
            _lineas.Add(m);
            y += m.Alto;
            i++;
        }
        _altoTotal = y + Relleno.Bottom;
    }

    /// <summary>Mide la tabla que empieza en el bloque <paramref name="inicio"/>; devuelve el bloque que le sigue.</summary>
    private int MedirTabla(int inicio, ref double y, double util)
    {
        var bloques = _doc.Bloques;
        var tabla = bloques[inicio].Tabla;
        int fin = inicio;
        while (fin < bloques.Count && bloques[fin].EsCelda && bloques[fin].Tabla == tabla) fin++;

        int filas = 0, columnas = 0;
        for (int i = inicio; i < fin; i++)
        {
            filas = Math.Max(filas, bloques[i].Fila + 1);
            columnas = Math.Max(columnas, bloques[i].Columna + 1);
        }
        double anchoCol = util / Math.Max(1, columnas);
        double anchoTexto = Math.Max(10, anchoCol - RellenoCelda.Left - RellenoCelda.Right);

        // Primero se mide cada bloque; el alto de una casilla es la suma de sus bloques.
        var medidas = new List<Medida>();
        var altoCasilla = new Dictionary<(int, int), double>();
        for (int i = inicio; i < fin; i++)
        {
            var b = bloques[i];
            var m = MedidaDe(b, anchoTexto, "");
            medidas.Add(m);
            altoCasilla[(b.Fila, b.Columna)] = altoCasilla.GetValueOrDefault((b.Fila, b.Columna)) + m.Alto;
        }
        var altoFila = new double[filas];
        foreach (var ((f, _), alto) in altoCasilla)
            altoFila[f] = Math.Max(altoFila[f], alto + RellenoCelda.Top + RellenoCelda.Bottom);
        var arriba = new double[filas];
        double acumulado = y;
        for (int f = 0; f < filas; f++)
        {
            // Una fila sin casillas conserva al menos el alto de un renglón.
            if (altoFila[f] <= 0) altoFila[f] = TamanoBase * 1.4 + RellenoCelda.Top + RellenoCelda.Bottom;
            arriba[f] = acumulado;
            acumulado += altoFila[f];
        }

        // Después se ubican: dentro de la casilla, un bloque bajo el otro.
        var usado = new Dictionary<(int, int), double>();
        for (int i = inicio; i < fin; i++)
        {
            var b = bloques[i];
            var m = medidas[i - inicio];
            double dentro = usado.GetValueOrDefault((b.Fila, b.Columna));
            m.X = Relleno.Left + b.Columna * anchoCol + RellenoCelda.Left;
            m.Y = arriba[b.Fila] + RellenoCelda.Top + dentro;
            usado[(b.Fila, b.Columna)] = dentro + m.Alto;
            _lineas.Add(m);
        }

        var dibujo = new TablaDibujo { Total = new Rect(Relleno.Left, y, util, acumulado - y) };
        for (int f = 0; f < filas; f++)
            for (int c = 0; c < columnas; c++)
            {
                var casilla = new Rect(Relleno.Left + c * anchoCol, arriba[f], anchoCol, altoFila[f]);
                dibujo.Casillas.Add(casilla);
                bool encabezado = false;
                for (int i = inicio; i < fin; i++)
                    if (bloques[i].Fila == f && bloques[i].Columna == c && bloques[i].Encabezado) { encabezado = true; break; }
                if (encabezado) dibujo.Encabezados.Add(casilla);
            }
        _tablas.Add(dibujo);
        y = acumulado;
        return fin;
    }

    /// <summary>Mide de nuevo si el documento cambió desde la última pasada de layout.</summary>
    private void AlDia()
    {
        if (_lineas.Count != _doc.Bloques.Count || !IsMeasureValid)
            Medir(_ancho > 0 ? _ancho : Math.Max(1, Bounds.Width));
    }

    /// <summary>El rectángulo del cursor en una posición (coordenadas del control).</summary>
    private Rect RectCursor(Posicion p)
    {
        var pos = _doc.Acotar(p);
        if (pos.Bloque >= _lineas.Count)
            return new Rect(Relleno.Left, Relleno.Top, 1.5, TamanoBase * 1.3);
        var m = _lineas[pos.Bloque];
        var r = m.Layout.HitTestTextPosition(pos.Desplazamiento);
        double alto = r.Height > 0 ? r.Height : TamanoDe(_doc.Bloques[pos.Bloque]) * 1.3;
        return new Rect(m.X + r.X, m.Y + r.Y, 1.5, alto);
    }

    // --- Dibujo -------------------------------------------------------------

    public override void Render(DrawingContext ctx)
    {
        // Fondo transparente: así el mouse pega en toda la hoja, también donde no hay texto.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_doc is null || _lineas.Count != _doc.Bloques.Count) return;

        bool ventana = _visibleHasta > _visibleDesde;
        bool Visible(double y0, double y1) => !ventana || (y1 >= _visibleDesde && y0 <= _visibleHasta);

        // Tablas: el encabezado con fondo suave y las casillas con su borde.
        if (_tablas.Count > 0)
        {
            var fondo = Pincel("SuperficieSuave", Color.FromRgb(0xf1, 0xf3, 0xf6));
            var borde = new Pen(Pincel("LineaSuave", Color.FromRgb(0xc8, 0xcd, 0xd4)), 1);
            foreach (var t in _tablas)
            {
                if (!Visible(t.Total.Top, t.Total.Bottom)) continue;
                foreach (var r in t.Encabezados) ctx.FillRectangle(fondo, r);
                foreach (var r in t.Casillas) ctx.DrawRectangle(borde, r);
            }
        }

        // La selección, detrás del texto.
        if (HaySeleccion)
        {
            var relleno = Destenido(Pincel("Acento", Color.FromRgb(0x0a, 0x6e, 0xd1)), IsFocused ? (byte)90 : (byte)50);
            var (a, b) = Documento.Ordenar(_doc.Acotar(_ancla), _doc.Acotar(_cursor));
            for (int i = a.Bloque; i <= b.Bloque && i < _lineas.Count; i++)
            {
                var m = _lineas[i];
                if (!Visible(m.Y, m.Y + m.Alto)) continue;
                int desde = i == a.Bloque ? a.Desplazamiento : 0;
                int hasta = i == b.Bloque ? b.Desplazamiento : _doc.Bloques[i].Largo;
                foreach (var r in RectosDe(m, desde, hasta, i < b.Bloque)) ctx.FillRectangle(relleno, r);
            }
        }

        // El texto, con las marcas de lista y la barra de las citas.
        for (int i = 0; i < _lineas.Count; i++)
        {
            var m = _lineas[i];
            if (!Visible(m.Y, m.Y + m.Alto)) continue;
            var b = _doc.Bloques[i];
            if (b.Tipo == TipoBloque.Cita && !b.EsCelda)
                ctx.FillRectangle(Pincel("LineaSuave", Color.FromRgb(0xc8, 0xcd, 0xd4)),
                    new Rect(m.X - TamanoBase * 0.8, m.Y, 3, m.Alto));
            m.Marca?.Draw(ctx, new Point(m.MarcaX, m.Y));
            m.Layout.Draw(ctx, new Point(m.X, m.Y));
        }

        // La marca de agua, donde empieza el texto, solo con el documento vacío.
        if (_doc.EstaVacio && !string.IsNullOrEmpty(MarcaDeAgua) && _lineas.Count > 0)
        {
            var m = _lineas[0];
            using var marca = new TextLayout(MarcaDeAgua, new Typeface(FontFamily), TamanoBase,
                Destenido(Foreground, 110), TextAlignment.Left, TextWrapping.Wrap, maxWidth: Math.Max(1, m.Ancho));
            marca.Draw(ctx, new Point(m.X, m.Y));
        }

        // El cursor, mientras el lienzo tiene el foco.
        if (IsFocused && _cursorVisible && !SoloLectura)
            ctx.FillRectangle(Foreground, RectCursor(_cursor));
    }

    // --- Mouse ----------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var punto = e.GetCurrentPoint(this);
        if (!punto.Properties.IsLeftButtonPressed) return;
        Focus();
        AlDia();
        var pos = Posicionar(punto.Position);
        _xDeseado = -1;
        _clicSeguidos = e.ClickCount;
        if (_clicSeguidos == 2)
        {
            // Doble clic: la palabra entera.
            (_palabraA, _palabraB) = _doc.Palabra(pos);
            _ancla = _palabraA;
            _cursor = _palabraB;
            _armado = null;
            TrasMover();
        }
        else if (_clicSeguidos >= 3)
        {
            // Triple clic: el renglón entero.
            _palabraA = InicioDeLinea(pos);
            _palabraB = FinDeLinea(pos);
            _ancla = _palabraA;
            _cursor = _palabraB;
            _armado = null;
            TrasMover();
        }
        else
        {
            Mover(pos, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }
        _arrastrando = true;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_arrastrando) return;
        AlDia();
        var pos = Posicionar(e.GetPosition(this));
        if (_clicSeguidos >= 2)
        {
            // Arrastrar tras doble/triple clic amplía por palabras o renglones enteros.
            var (a, b) = _clicSeguidos == 2 ? _doc.Palabra(pos) : (InicioDeLinea(pos), FinDeLinea(pos));
            if (pos < _palabraA) { _ancla = _palabraB; _cursor = a; }
            else { _ancla = _palabraA; _cursor = b > _palabraB ? b : _palabraB; }
        }
        else
        {
            if (pos == _cursor) return;
            _cursor = pos;
        }
        TrasMover();
        e.Handled = true;
    }

    // --- Teclado ----------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _doc is null) return;
        AlDia();
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool manejada = true;

        switch (e.Key)
        {
            case Key.Left:
            case Key.Right:
            {
                bool adelante = e.Key == Key.Right;
                _xDeseado = -1;
                if (HaySeleccion && !shift)
                {
                    // Con selección, la flecha la cierra hacia su lado.
                    var (a, b) = Documento.Ordenar(_ancla, _cursor);
                    Mover(adelante ? b : a, false);
                    break;
                }
                var destino = adelante
                    ? (ctrl ? _doc.PalabraSiguiente(_cursor) : _doc.Siguiente(_cursor))
                    : (ctrl ? _doc.PalabraAnterior(_cursor) : _doc.Anterior(_cursor));
                Mover(destino, shift);
                break;
            }
            case Key.Up:
            case Key.Down:
            {
                // MoverVertical recuerda la columna; Mover no la toca.
                Mover(MoverVertical(_cursor, e.Key == Key.Up ? -1 : 1), shift);
                break;
            }
            case Key.PageUp:
            case Key.PageDown:
            {
                // Una página: el alto de lo que se ve.
                var r = RectCursor(_cursor);
                double paso = Math.Max(60, AltoVisible) * (e.Key == Key.PageUp ? -1 : 1);
                double y = r.Y + r.Height / 2 + paso;
                var destino = y < 0 ? _doc.Inicio : y > _altoTotal ? _doc.Fin : Posicionar(new Point(r.X, y));
                Mover(destino, shift);
                break;
            }
            case Key.Home:
                _xDeseado = -1;
                Mover(ctrl ? _doc.Inicio : InicioDeLinea(_cursor), shift);
                break;
            case Key.End:
                _xDeseado = -1;
                Mover(ctrl ? _doc.Fin : FinDeLinea(_cursor), shift);
                break;
            case Key.Back when !SoloLectura:
                if (ctrl && !HaySeleccion) _cursor = _doc.PalabraAnterior(_cursor);
                Retroceso();
                break;
            case Key.Delete when !SoloLectura:
                if (ctrl && !HaySeleccion) _cursor = _doc.PalabraSiguiente(_cursor);
                Suprimir();
                break;
            case Key.Enter when !SoloLectura:
                Entrar();
                break;
            case Key.Tab when !ctrl:
                // En una tabla salta de casilla; en una lista cambia el nivel. Fuera de eso, el foco sigue.
                if (TablaActual() is not null) SaltarCelda(shift ? -1 : 1);
                else if (!SoloLectura && _doc.Bloques[_doc.Acotar(_cursor).Bloque].EsLista) Sangrar(shift ? -1 : 1);
                else manejada = false;
                break;
            case Key.A when ctrl:
                SeleccionarTodo();
                break;
            case Key.B when ctrl:
                Negrita();
                break;
            case Key.I when ctrl:
                Cursiva();
                break;
            case Key.U when ctrl:
                Subrayado();
                break;
            case Key.Z when ctrl && !SoloLectura:
                if (shift) Rehacer(); else Deshacer();
                break;
            case Key.Y when ctrl && !SoloLectura:
                Rehacer();
                break;
            case Key.C when ctrl:
            case Key.Insert when ctrl:
                _ = CopiarAsync(false);
                break;
            case Key.X when ctrl:
                _ = CopiarAsync(true);
                break;
            case Key.V when ctrl:
                _ = PegarAsync();
                break;
            default:
                manejada = false;
                break;
        }
        if (manejada) e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || SoloLectura || string.IsNullOrEmpty(e.Text)) return;
        // Los caracteres de control (Retroceso, Enter, Tab) llegan por OnKeyDown.
        var texto = new string(e.Text.Where(c => !char.IsControl(c)).ToArray());
        if (texto.Length == 0) return;
        AlDia();
        Escribir(texto);
        e.Handled = true;
    }
}
