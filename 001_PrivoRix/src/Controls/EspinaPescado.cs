/*
 * Draws an Ishikawa fishbone diagram from an IshikawaDatos record: a boxed problem on the right, a
 * horizontal spine, and up to six slanted branches with up to four causes each. Render clears and
 * refills the inherited Zonas list with one rectangle and text per problem box and per cause.
 * Setting Datos triggers a redraw because of the AffectsRender registration.
 */
using Avalonia;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>Datos del diagrama de espina: el problema, sus ramas y qué rama es la raíz señalada.</summary>
public sealed record IshikawaDatos(string Problema,
    IReadOnlyList<(string Categoria, string Titulo, IReadOnlyList<string> Causas)> Ramas, string Raiz);

/// <summary>
/// Espina de Ishikawa: el problema a la derecha y cada categoría del 6M colgando de la espina con
/// sus causas; la rama raíz se marca en color.
/// </summary>
public class EspinaPescado : DibujoBase
{
    public static readonly StyledProperty<IshikawaDatos?> DatosProperty =
        AvaloniaProperty.Register<EspinaPescado, IshikawaDatos?>(nameof(Datos));

    public IshikawaDatos? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

    static EspinaPescado() => AffectsRender<EspinaPescado>(DatosProperty);

    /// <summary>
    /// When the parent offers unbounded space, the control asks for a fixed 760×320; otherwise it
    /// takes all that is offered.
    /// </summary>
    protected override Size MeasureOverride(Size disponible) =>
        new(double.IsInfinity(disponible.Width) ? 760 : disponible.Width,
            double.IsInfinity(disponible.Height) ? 320 : disponible.Height);

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        var d = Datos;
        if (d == null) return;
        double w = Bounds.Width, h = Bounds.Height, mitad = h / 2;
        const double cabezaAncho = 170;
        var fina = new Pen(Tinta, 2.4);
        var ramaFina = new Pen(Tenue, 1.6);
        var acento = Pincel("#D13438", 1);

        // cabeza del pez: el problema, encajonado a la derecha
        var caja = new Rect(w - cabezaAncho - 8, mitad - 34, cabezaAncho, 68);
        dc.DrawRectangle(Pincel("#D13438", Oscuro ? 0.28 : 0.12), new Pen(acento, 1.4), caja, 8, 8);
        // The problem is wrapped at 22 characters and cut to three lines. An empty string falls
        // back to a placeholder, but a whitespace-only one yields no lines at all.
        var lineas = Partir(d.Problema.Length > 0 ? d.Problema : "El problema", 22).Take(3).ToList();
        for (int i = 0; i < lineas.Count; i++)
        {
            var t = Cabe(lineas[i], 11.5, Tinta, cabezaAncho - 14, i == 0);
            // This centres the block on the box in 16-pixel steps. With three lines the tops sit
            // at Center.Y−24, −8 and +8.
            dc.DrawText(t, new Point(caja.X + 8, caja.Center.Y - lineas.Count * 8 + i * 16));
        }
        Zonas.Add((caja, d.Problema));

        // espina principal
        dc.DrawLine(fina, new Point(12, mitad), new Point(w - cabezaAncho - 8, mitad));
        // seis ramas en espejo arriba/abajo
        int n = Math.Min(d.Ramas.Count, 6);
        // With no branches only the head and the spine remain.
        if (n == 0) return;
        // The free width is split into three columns. For w=760 that is (760−170−60)/3 ≈ 176.7
        // pixels.
        double pasoX = (w - cabezaAncho - 20 - 40) / 3; // tres pares de ramas en el ancho
        for (int i = 0; i < n; i++)
        {
            var (cat, tit, causas) = d.Ramas[i];
            bool arriba = i < 3;
            // Branch i and branch i+3 share a column, so the bottom half mirrors the top. With
            // pasoX≈176.7 the roots land at x≈218.7, 395.3 and 572.
            int par = i % 3;
            double xp = 52 + pasoX * (par + 1) - 10;
            double rectT = h / 2 - 34;
            // The tip shifts left by 55% of the half-height minus 34. For h=320 that is
            // 126×0.55≈69.3 pixels.
            double xt = xp - rectT * 0.55; // la rama va ligeramente canteada hacia la izquierda
            double yt = arriba ? 26 : h - 26;
            // The root mark compares Raiz with the category, not the displayed title.
            bool raiz = d.Raiz == cat;
            dc.DrawLine(raiz ? new Pen(acento, 2.4) : ramaFina, new Point(xp, mitad), new Point(xt, yt));
            var nt = Texto(tit, 12, raiz ? acento : Tinta, true);
            var pnt = new Point(Math.Max(2, xt - nt.Width / 2), arriba ? 4 : h - 20);
            dc.DrawText(nt, pnt);
            int mostrar = Math.Min(causas.Count, 4);
            for (int c = 0; c < mostrar; c++)
            {
                // Causes sit at even fractions along the branch. With four causes these are 0.2,
                // 0.4, 0.6 and 0.8.
                double tRama = (c + 1.0) / (mostrar + 1);
                double cx = xp + (xt - xp) * tRama, cy = mitad + (yt - mitad) * tRama;
                // Cause lines reach left at least 60 pixels, or the column width minus 46. For
                // pasoX≈176.7 the reach is about 130.7.
                double alcance = Math.Max(60, pasoX - 46);
                dc.DrawLine(new Pen(Guia), new Point(cx - alcance, cy), new Point(cx, cy));
                var ct = Cabe(causas[c], 10, Tinta, alcance - 4);
                dc.DrawText(ct, new Point(cx - alcance + 2, cy - 13));
                Zonas.Add((new Rect(cx - alcance, cy - 14, alcance, 16), $"{tit}: {causas[c]}"));
            }
            // Causes beyond the fourth are not drawn; only a count of them is shown near the
            // branch tip.
            if (causas.Count > 4)
                dc.DrawText(Texto($"+{causas.Count - 4} más", 9.5, Tenue, false),
                    new Point(xt + 4, arriba ? yt + 4 : yt - 18));
        }
    }

    /// <summary>
    /// Greedy word wrap. A word is moved to a new line only when the current line is non-empty, so
    /// a word longer than max stays whole on its own line.
    /// </summary>
    static IEnumerable<string> Partir(string t, int max)
    {
        var palabras = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string linea = "";
        foreach (var p in palabras)
        {
            if (linea.Length > 0 && linea.Length + 1 + p.Length > max)
            {
                yield return linea;
                linea = p;
            }
            else linea = linea.Length == 0 ? p : linea + " " + p;
        }
        if (linea.Length > 0) yield return linea;
    }
}
