using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.Services.Plataforma;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivoRix.Controls;

/// <summary>
/// Deja ver un HTML sencillo como controles: títulos, párrafos, listas, citas, tablas, colores
/// y enlaces. Las tablas bajan a una cuadrícula de &lt;Grid&gt; con una celda por casilla.
/// </summary>
public class VistaHtml : UserControl
{
    public static readonly StyledProperty<string> HtmlProperty =
        AvaloniaProperty.Register<VistaHtml, string>(nameof(Html));

    /// <summary>Lo que se muestra cuando no hay nada: que no quede un cuadrado vacío.</summary>
    public static readonly StyledProperty<string> VacioTextoProperty =
        AvaloniaProperty.Register<VistaHtml, string>(nameof(VacioTexto), "");

    /// <summary>Cuantos renglones dejar; 0 = todos.</summary>
    public static readonly StyledProperty<int> MaxLineasProperty =
        AvaloniaProperty.Register<VistaHtml, int>(nameof(MaxLineas), 0);

    public string Html
    {
        get => GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }
    public string VacioTexto
    {
        get => GetValue(VacioTextoProperty);
        set => SetValue(VacioTextoProperty, value);
    }
    public int MaxLineas
    {
        get => GetValue(MaxLineasProperty);
        set => SetValue(MaxLineasProperty, value);
    }

    private readonly StackPanel _pila;

    private void Rearmar()
    {
        _pila.Children.Clear();
        List<BloqueHtml> bloques;
        // Any failure while parsing falls back to an empty list, so malformed HTML shows
        // VacioTexto instead of throwing from the control.
        try { bloques = HtmlLigero.Analizar(Html).ToList(); }
        catch { bloques = []; }

        if (bloques.Count == 0)
        {
            if (VacioTexto.Length > 0)
                _pila.Children.Add(new TextBlock
                {
                    Text = VacioTexto,
                    Opacity = 0.55,                       // aviso: más tenue que el cuerpo
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
            return;
        }

        // FontSize can be unset or NaN; 13 is the fallback base from which every heading, margin
        // and table spacing is scaled.
        var baseFs = FontSize > 0 && !double.IsNaN(FontSize) ? FontSize : 13;

        for (int i = 0; i < bloques.Count; i++)
        {
            // Los bloques seguidos de una misma tabla bajan a su cuadrícula.
            if (bloques[i].Tabla.Length > 0)
            {
                var tabla = bloques[i].Tabla;
                var j = i;
                while (j < bloques.Count && bloques[j].Tabla == tabla) j++;
                // Consecutive blocks that share the same non-empty Tabla value form one table, so
                // two tables only split when that value changes; i is then moved to the last
                // consumed block so the loop resumes right after the table.
                _pila.Children.Add(DibujarTabla(bloques.Skip(i).Take(j - i).ToList(), baseFs, i == 0));
                i = j - 1;
                continue;
            }
            _pila.Children.Add(Dibujar(bloques[i], baseFs, i == 0));
        }
    }

    /// <summary>
    /// Una tabla como cuadrícula de &lt;Grid&gt;, columnas del mismo ancho. Las celdas de
    /// encabezado van en negrita y con fondo suave.
    /// </summary>
    private Control DibujarTabla(List<BloqueHtml> celdas, double baseFs, bool primero)
    {
        // Row and column counts come from the highest index seen plus one, so a table whose cells
        // are all at 0,0 gives a 1×1 grid and gaps in the indexes become empty cells.
        var filas = celdas.Select(c => c.Fila).DefaultIfEmpty(0).Max() + 1;
        var cols  = celdas.Select(c => c.Columna).DefaultIfEmpty(0).Max() + 1;

        var grilla = new Grid { Margin = new Thickness(0, primero ? 0 : baseFs * 0.5, 0, baseFs * 0.2) };
        for (int i = 0; i < filas; i++) grilla.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int i = 0; i < cols; i++)  grilla.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        for (int f = 0; f < filas; f++)
            for (int c = 0; c < cols; c++)
            {
                // Several blocks can share one cell; only the first decides whether the cell is a
                // header.
                var delantero = celdas.Where(x => x.Fila == f && x.Columna == c).ToList();
                var encabezado = delantero.Count > 0 && delantero[0].Encabezado;

                var caja = new StackPanel();                // un celda puede traer varios párrafos
                for (int i = 0; i < delantero.Count; i++)
                {
                    var pintado = Dibujar(delantero[i], baseFs, i == 0);
                    // Dibujar may return a TextBlock, a SelectableTextBlock or a wrapper; only the
                    // first two get bold, so a list item or quote inside a header cell keeps its
                    // own weight.
                    if (encabezado && pintado is TextBlock tb) tb.FontWeight = FontWeight.Bold;
                    if (encabezado && pintado is SelectableTextBlock stb) stb.FontWeight = FontWeight.Bold;
                    caja.Children.Add(pintado);
                }
                // An empty cell still gets a space at the base size so its row keeps a text height
                // instead of collapsing.
                if (delantero.Count == 0) caja.Children.Add(new TextBlock { Text = " ", FontSize = baseFs });

                // Only the first column draws a left edge and only the first row a top edge, so
                // neighbouring cells never double the 1 px lines.
                var celda = new Border
                {
                    BorderThickness = new Thickness(c == 0 ? 1 : 0, f == 0 ? 1 : 0, 1, 1),
                    Padding = new Thickness(8, 5),
                    Child = caja,
                };
                // Los hilos siguen al color del tema.
                celda[!Border.BorderBrushProperty] = this.GetResourceObservable("BotonBordeFuerte").ToBinding();
                if (encabezado) celda[!Border.BackgroundProperty] = this.GetResourceObservable("SuperficieSuave").ToBinding();

                celda[Grid.RowProperty] = f;
                celda[Grid.ColumnProperty] = c;
                grilla.Children.Add(celda);
            }

        return grilla;
    }

    private Control Dibujar(BloqueHtml b, double baseFs, bool primero)
    {
        if (b.Tipo == "linea")
            return new Border                                              // la raya de división
            {
                Height = 1,
                Margin = new Thickness(0, baseFs * 0.55, 0, baseFs * 0.55),
                [!Border.BackgroundProperty] = this.GetResourceObservable("LineaSuave").ToBinding(),
            };

        // Tamaño de la letra: títulos más grandes, el resto a la letra del control.
        double escala = b.Tipo switch { "h1" => 1.6, "h2" => 1.35, "h3" => 1.18, "h4" => 1.06, _ => 1 };
        // Example: with base 13, an h2 is 13 × 1.35 = 17.55.
        double fs = Math.Round(baseFs * escala, 2);

        // SelectableTextBlock, no TextBlock: así se puede copiar (Ctrl+C o clic derecho → copiar)
        // el texto de un reporte o de un diálogo.
        var txt = new SelectableTextBlock { FontSize = fs, TextWrapping = TextWrapping.Wrap };
        txt.TextAlignment = b.Alineacion switch
        {
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };
        if (b.Tipo is "h1" or "h2" or "h3" or "h4") txt.FontWeight = FontWeight.Bold;
        if (b.Tipo == "cita") txt.FontStyle = FontStyle.Italic;
        // MaxLineas is applied per block, so with 2 lines each paragraph is cut at two lines with
        // an ellipsis, not the document as a whole.
        if (MaxLineas > 0) { txt.MaxLines = MaxLineas; txt.TextTrimming = TextTrimming.CharacterEllipsis; }

        bool vacio = true;
        foreach (var t in b.Trozos)
        {
            // A line break counts as content, so a block holding only breaks does not get the
            // filler space.
            if (t.Salto) { txt.Inlines!.Add(new LineBreak()); vacio = false; continue; }
            if (t.Texto.Length == 0) continue;
            vacio = false;
            // El corrido de un enlace guarda su propio recorrido: pincharlo abre la liga.
            txt.Inlines!.Add(t.Enlace.Length > 0 ? Enlace(t, fs) : Corrida(t, fs));
        }
        if (vacio) txt.Inlines!.Add(new Run(" "));               // un párrafo vacío igual ocupa su alto

        // El aire entre párrafos según el tipo de bloque.
        double arriba = primero ? 0 : (b.Tipo switch
        {
            "texto" => 0,          // un párrafo normal va sin margen: no se inventa aire
            "h1" or "h2" or "h3" or "h4" => baseFs * 0.7,   // un título va aparte, con respiro
            "li" => baseFs * 0.18, // un renglón de lista se acomoda con su marca
            _ => baseFs * 0.45,    // un párrafo suelto lleva un poco más que la letra sola
        });

        if (b.Tipo == "cita")
        {
            var caja = new Border
            {
                Margin = new Thickness(b.Sangria * 16, arriba, 0, 0),
                Padding = new Thickness(12, 2, 0, 2),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Child = txt,
            };
            caja[!Border.BorderBrushProperty] = this.GetResourceObservable("Acento").ToBinding();
            return caja;
        }

        if (b.Tipo == "li")
        {
            // Marca fija a la izquierda + texto que envuelve solo, para que no se encimen.
            var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // Each nesting level adds 18 px on top of the 12 px base indent; a level-2 item starts
            // at 48 px.
            fila.Margin = new Thickness(12 + b.Sangria * 18, arriba, 0, 0);
            var marca = new TextBlock { Text = b.Marca.Length > 0 ? b.Marca : "•", FontSize = fs, MinWidth = fs * 1.25, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top, Opacity = 0.75 };
            fila.Children.Add(marca);
            txt[Grid.ColumnProperty] = 1;
            fila.Children.Add(txt);
            return fila;
        }

        txt.Margin = new Thickness(0, arriba, 0, 0);
        return txt;
    }

    private Inline Corrida(TrozoHtml t, double fs = 0)
    {
        // Cada pedazo lleva su negrita, cursiva, tamaño, decoración y color.
        var run = new Run(t.Texto)
        {
            FontWeight = t.Negrita ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = t.Cursiva ? FontStyle.Italic : FontStyle.Normal,
        };
        // The size factor is applied only when a base size is passed, so Corrida called without fs
        // keeps the inherited size.
        if (fs > 0 && t.Tamano.Length > 0) run.FontSize = Math.Round(fs * Texto.Formato.Factor(t.Tamano), 2);
        var deco = Decoraciones(t.Subrayado, t.Tachado);
        if (deco != null) run.TextDecorations = deco;
        var color = Pincel(t.Color);
        if (color != null) run.Foreground = color;
        return run;
    }

    private static TextDecorationCollection? Decoraciones(bool subrayado, bool tachado)
    {
        if (!subrayado && !tachado) return null;
        var col = new TextDecorationCollection();
        if (subrayado) col.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
        if (tachado) col.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough });
        return col;
    }

    /// <summary>
    /// El color del documento, si se lee sobre el tema: un color muy oscuro en modo oscuro o
    /// muy claro en modo claro se deja de lado y queda el color del tema.
    /// </summary>
    private IBrush? Pincel(string valor)
    {
        if (valor.Length == 0) return null;
        var limpio = valor.Trim();
        Color color;

        // rgb(...) y rgba(...) se leen aparte de Color.TryParse.
        var rgb = Regex.Match(limpio, @"rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.IgnoreCase);
        if (rgb.Success)
        {
            // Components are clamped to 0–255, so rgb(300,0,0) reads as 255,0,0 instead of
            // overflowing the byte; any alpha part of rgba is ignored.
            byte Byte(string s) => (byte)Math.Clamp(int.TryParse(s, out int n) ? n : 0, 0, 255);
            color = Color.FromRgb(Byte(rgb.Groups[1].Value), Byte(rgb.Groups[2].Value), Byte(rgb.Groups[3].Value));
        }
        else if (!Color.TryParse(limpio, out color)) return null;

        // Perceived brightness on a 0–1 scale using weights 0.299/0.587/0.114; pure white is 1.0
        // and black 0.0, so e.g. #333333 gives 0.2 and is dropped in dark mode.
        double luz = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
        // The brush is decided when the block is built, so a theme change only takes effect after
        // the content is rebuilt.
        bool oscura = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        if (oscura && luz < 0.28) return null;     // negro sobre negro no se lee: se vuelve al del tema
        if (!oscura && luz > 0.80) return null;    // blanco sobre blanco tampoco
        return new SolidColorBrush(color);
    }

    private Inline Enlace(TrozoHtml t, double fs = 0)
    {
        // Un pedazo dentro de un enlace puede traer su propio color o subrayado: se guarda con
        // cuidado y no se pierde.
        var corrida = Corrida(t, fs);
        var destino = t.Enlace;
        var textoEnlace = new TextBlock();
        textoEnlace.Inlines!.Add(corrida);
        var boton = new HyperlinkButton
        {
            Content = textoEnlace,
            Padding = new Thickness(0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The press is marked handled so the text selection underneath does not react to it; an
        // error opening the link is swallowed so a bad address cannot break the view.
        boton.Click += (_, e) => { e.Handled = true; try { AbrirEnSistema.Invoke(destino); } catch { } };
        var contenedor = new InlineUIContainer
        {
            Child = boton
        };
        return contenedor;
    }
}
