/*
 * Draws a two-panel control chart from a Carta: means with control limits, sigma bands and
 * acceptance limits on top, and the subgroup variation on its own scale below. Render recomputes
 * the whole layout from Bounds on every pass. It rebuilds Zonas, a list of rectangle-and-text
 * pairs for each plotted point, so Zonas always matches the last frame drawn. Points break a SPC
 * rule from ReglasEn, or fall outside the acceptance minimum or maximum, are drawn red and larger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.Services.SpcService;

namespace PrivoRix.Controls;

/// <summary>Un dibujo de Avalonia para la carta del CEP (X̄-R o I-MR). — CartaSpcVista.cs</summary>
public class CartaSpcVista : DibujoBase
{
    /// <summary>
    /// Together with the AffectsRender call in the static constructor, this makes assigning a new
    /// Carta trigger a fresh Render.
    /// </summary>
    public static readonly StyledProperty<Carta?> DatosProperty =
        AvaloniaProperty.Register<CartaSpcVista, Carta?>(nameof(Datos));

    /// <summary>Lo que dibuja: una medida y sus subgrupos, con los límites calculados.</summary>
    public Carta? Datos
    {
        get => GetValue(DatosProperty);
        set => SetValue(DatosProperty, value);
    }

    static CartaSpcVista() =>
        AffectsRender<CartaSpcVista>(DatosProperty);

    /// <summary>
    /// With unbounded space the control asks for 600 by 380; otherwise it takes exactly what it is
    /// offered.
    /// </summary>
    protected override Size MeasureOverride(Size disponible) =>
        // La carta se dibuja al ancho y alto con que se mostró.
        new(double.IsInfinity(disponible.Width) ? 600 : disponible.Width,
            double.IsInfinity(disponible.Height) ? 380 : disponible.Height);

    /// <summary>La carta: arriba las medidas con sus límites, abajo la variación.</summary>
    public override void Render(DrawingContext dc)
    {
        // Cleared first so the regions from the previous frame are dropped; the early returns
        // below leave it empty or partly filled.
        Zonas.Clear();
        Carta? d = Datos;
        if (d is null || d.Subgrupos.Count == 0)
        {
            // Returning here keeps Xn and the Min/Max calls below from running on an empty list.
            dc.DrawText(Texto(Datos is null ? "Elige una medida de la lista." : "Sin mediciones de este punto en el período.",
                12, Tenue), new Point(8, 10));
            return;
        }

        const double izquierda = 58;
        // 58 px on the left for tick labels, 12 px plus 100 px on the right for line captions;
        // e.g. an 800×400 control gives w = 630, alto = 332, h1 ≈ 225.8, h2 ≈ 106.2 and y2 ≈
        // 271.8.
        double w = Math.Max(40, Bounds.Width - izquierda - 12 - 100);
        double alto = Math.Max(120, Bounds.Height - 12 - 34 - 22);
        double h1 = alto * 0.68, h2 = alto - h1;   // medidas / variación
        const double y1 = 12;
        double y2 = y1 + h1 + 34;

        int n = d.Subgrupos.Count;

        // One subgroup sits mid-width, which avoids dividing by n - 1 = 0; otherwise the first
        // point is at the left edge and the last at izquierda + w.
        double Xn(int i) => izquierda + (n == 1 ? w / 2 : i * w / (n - 1));

        // Escala de cada panel, con sus límites visibles.
        double lo, hi;
        // Yn reads lo and hi when it is called, so it is only valid once they are assigned below.
        double Yn(double v) => y1 + h1 - (v - lo) / (hi - lo) * h1;
        var vals = d.Subgrupos.Select(g => g.Media).ToList();
        var L = d.L;
        var todo = new List<double>(vals);
        // The scale covers the means, both control limits and the acceptance minimum and maximum,
        // so every line drawn later stays inside the panel.
        if (L is not null) { todo.Add(L.Lci); todo.Add(L.Lcs); }
        if (d.Minimo is { } smin) todo.Add(smin);   // los extremos también entran
        if (d.Maximo is { } smax) todo.Add(smax);
        lo = todo.Min(); hi = todo.Max();
        // Flat data would make hi - lo zero and Yn divide by it, so the range is widened by 1 each
        // way.
        if (hi - lo < 1e-9) { hi += 1; lo -= 1; }
        // Un margen para no pegar los puntos al borde.
        double margenAlto = (hi - lo) * 0.08;
        // E.g. lo 9.7 and hi 10.3 give a margin of 0.048, so the panel spans 9.652 to 10.348.
        lo -= margenAlto; hi += margenAlto;

        var suave = new Pen(Guia, 1);
        // Five evenly spaced gridlines, labelled with up to two decimals.
        for (int tk = 0; tk <= 4; tk++)
        {
            double v = lo + (hi - lo) * tk / 4;
            dc.DrawLine(suave, new Point(izquierda, Yn(v)), new Point(izquierda + w, Yn(v)));
            var etq = Texto(v.ToString("0.##", Cl), 9.5, Tenue);
            dc.DrawText(etq, new Point(izquierda - etq.Width - 4, Yn(v) - 7));
        }

        // Zonas sigma (reglas de Western Electric): 1σ verde, 2σ amarillo, 3σ rojo.
        if (L is not null && L.Sigma > 0)
        {
            double s = L.Sigma, c = L.Centro;
            double op = Oscuro ? 0.16 : 0.10;   // Texto() se dibuja encima después: no la tapa
            void Banda(double desde, double hasta, string color, double opa)
            {
                // Each band is clamped to the visible range and skipped when under half a pixel
                // tall. Bands are drawn before lines and points, so those stay on top.
                double t = Yn(Math.Min(hi, Math.Max(lo, hasta))), b = Yn(Math.Min(hi, Math.Max(lo, desde)));
                if (b - t > 0.5)
                    dc.DrawRectangle(Pincel(color, opa), null, new Rect(izquierda, t, w, b - t));
            }
            Banda(c - s, c + s, "#107C10", op);
            Banda(c + s, c + 2 * s, "#F7A600", op); Banda(c - 2 * s, c - s, "#F7A600", op);
            Banda(c + 2 * s, c + 3 * s, "#D13438", op); Banda(c - 3 * s, c - 2 * s, "#D13438", op);
        }

        // Líneas con rótulo: centro, LCS, LCI, máximo y mínimo.
        void Linea(double v, double y0, Func<double, double> yf, string color, string rotulo, bool punteada)
        {
            double yy = yf(v);
            var p = new Pen(Pincel(color, 1), 1.4,
                punteada ? new DashStyle(new[] { 5.0, 3 }, 0) : null);
            dc.DrawLine(p, new Point(izquierda, yy), new Point(izquierda + w, yy));
            var etq = Texto(rotulo + " " + v.ToString("0.##", Cl), 9.5, Pincel(color, 1), bold: true);
            dc.DrawText(etq, new Point(izquierda + w + 4, yy - 7));
        }

        if (L is not null)
        {
            Linea(L.Centro, 12, Yn, "#0078D4", "Centro", false);
            Linea(L.Lcs, 12, Yn, "#D13438", "LCS", true);
            Linea(L.Lci, 12, Yn, "#D13438", "LCI", true);
        }
        if (d.Maximo is { } smaxima) Linea(smaxima, 12, Yn, "#107C10", "Máx.", true);
        if (d.Minimo is { } smaxima2) Linea(smaxima2, 12, Yn, "#107C10", "Mín.", true);

        // Without limits the chart is still learning, and the caption shows how many orders are
        // still missing.
        string rotuloMedida = L is not null ? (L.Tipo == "I-MR" ? "Valores individuales" : $"Promedio de cada orden ({L.N} piezas)")
                                            : $"Medidas (aprendiendo: faltan {d.Faltan} órdenes para calcular los límites)";
        dc.DrawText(Texto(rotuloMedida, 10, Tenue, bold: true), new Point(izquierda + 4, y1));

        // Los puntos y la línea que los une.
        var puntos = vals.Select((v, i) => new Point(Xn(i), Yn(v))).ToList();
        if (puntos.Count > 1)
            dc.DrawGeometry(null, new Pen(Tinta, 1.3), new PolylineGeometry(puntos, false));

        for (int i = 0; i < n; i++)
        {
            var g = d.Subgrupos[i];
            // Distinct keeps a rule reported twice from appearing twice in the point's text.
            var reglas = d.ReglasEn(i).Distinct().ToList();
            // The 1e-9 tolerance keeps a mean equal to a limit, up to rounding, from counting as
            // outside.
            bool fueraLimites = d.Minimo is { } minimo && g.Media < minimo - 1e-9
                                || d.Maximo is { } maximo && g.Media > maximo + 1e-9;
            bool fuera = reglas.Count > 0 || fueraLimites;
            dc.DrawEllipse(Pincel(fuera ? "#D13438" : "#0078D4"), new Pen(Oscuro ? Brushes.Black : Brushes.White, 1),
                puntos[i], fuera ? 5 : 3.5, fuera ? 5 : 3.5);
            Zonas.Add((new Rect(puntos[i].X - 7, puntos[i].Y - 7, 14, 14),
                $"{(g.Valores.Count > 1 ? $"Promedio de {g.Valores.Count}: " : "")}{g.Media.ToString("0.###", Cl)} {d.Unidad}\n" +
                $"Orden N° {g.Numero} · {g.Fecha:dd-MM-yyyy HH:mm}"
                + (fueraLimites ? "\n⚠ Fuera de lo aceptado" : "")
                + string.Concat(reglas.Select(r => "\n⚠ " + NombreRegla(r)))));
        }

        // Panel inferior: la variación, con su propia escala.
        IReadOnlyList<double?> var = d.Variacion;
        var validos = var.Where(v => v is not null).Select(v => v!.Value).ToList();
        string tituloVar = L?.VariacionNombre ?? (TamanoTipico(d.Subgrupos) <= 1 ? "Rango móvil (salto entre medidas seguidas)" : "Rango (mayor − menor de la orden)");
        dc.DrawText(Texto(tituloVar, 10, Tenue, bold: true), new Point(izquierda + 4, y2 - 16));
        // With no variation values the method ends here, which also skips the date labels at the
        // bottom.
        if (validos.Count == 0) return;

        // The scale starts at zero and reaches 10% above the larger of the highest value and
        // VarLcs; e.g. 0.4 and 0.5 give vhi = 0.55.
        double vhi = Math.Max(validos.Max(), L?.VarLcs ?? 0) * 1.1;
        if (vhi < 1e-9) vhi = 1;
        double YY(double v) => y2 + h2 - v / vhi * h2;

        dc.DrawLine(suave, new Point(izquierda, YY(0)), new Point(izquierda + w, YY(0)));
        var et0 = Texto("0", 9.5, Tenue);
        dc.DrawText(et0, new Point(izquierda - et0.Width - 4, YY(0) - 7));
        if (L is not null)
        {
            Linea(L.VarCentro, y2, YY, "#0078D4", "Prom.", false);
            if (L.VarLcs > 0) Linea(L.VarLcs, y2, YY, "#D13438", "LCS", true);
        }

        // Los puntos: los que pasan el límite de la variación, en rojo.
        // Un punto nulo (la serie salta valores) corta la línea: se dibuja aparte.
        var seg = new List<Point>();
        for (int i = 0; i < n; i++)
        {
            // A missing or null entry ends the current line segment, so gaps are never bridged.
            if (i >= var.Count || var[i] is null) { Flush(); continue; }
            double v = var[i]!.Value;
            var p = new Point(Xn(i), YY(v));
            seg.Add(p);
            bool fuera = L is not null && L.VarLcs > 0 && v > L.VarLcs + 1e-9;
            dc.DrawEllipse(Pincel(fuera ? "#D13438" : "#5C6BC0"), null, p, fuera ? 4.5 : 3, fuera ? 4.5 : 3);
            Zonas.Add((new Rect(p.X - 6, p.Y - 6, 12, 12),
                $"{tituloVar}: {v.ToString("0.###", Cl)} {d.Unidad}\nOrden N° {d.Subgrupos[i].Numero}"
                + (fuera ? "\n⚠ La variación creció" : "")));
        }
        Flush();
        void Flush()
        {
            // A single-point segment gets only its dot, with no line.
            if (seg.Count > 1)
                dc.DrawGeometry(null, new Pen(Tinta, 1.2), new PolylineGeometry(seg, false));
            seg.Clear();
        }

        // Only the first and last subgroup dates are written, at the two ends of the axis.
        var t0 = Texto(d.Subgrupos[0].Fecha.ToString("dd-MM", Cl), 9.5, Tenue);
        dc.DrawText(t0, new Point(izquierda, y2 + h2 + 5));
        var t1 = Texto(d.Subgrupos[^1].Fecha.ToString("dd-MM", Cl), 9.5, Tenue);
        dc.DrawText(t1, new Point(izquierda + w - t1.Width, y2 + h2 + 5));
    }
}
