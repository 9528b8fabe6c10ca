/*
 * Draws one stacked bar per station from a BalanceoService.Resultado. Each element's minutes are
 * stacked bottom-up, and a dashed takt line is drawn across the chart. The vertical scale is
 * shared by the gridlines, the stacks, the totals and the takt line through the local Y mapping.
 * Every segment adds a rectangle and its description to Zonas, which is cleared at the start of
 * each render.
 */
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>
/// Gráfica Yamazumi: cada puesto un apilado, cada color un producto y la línea del takt. Se ve de un vistazo el
/// puesto que manda y si nadie se pasa.
/// </summary>
public class YamazumiVista : DibujoBase
{
    public static readonly StyledProperty<BalanceoService.Resultado?> DatosProperty =
        AvaloniaProperty.Register<YamazumiVista, BalanceoService.Resultado?>(nameof(Datos));

    public BalanceoService.Resultado? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

    static YamazumiVista() => AffectsRender<YamazumiVista>(DatosProperty);

    protected override Size MeasureOverride(Size disponible) =>
        new(double.IsInfinity(disponible.Width) ? 600 : disponible.Width,
            double.IsInfinity(disponible.Height) ? 320 : disponible.Height);

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        var r = Datos;
        // Missing data or an empty station list draws only a hint message.
        if (r == null || r.Puestos is not { Count: > 0 })
        {
            dc.DrawText(Texto("Elige un producto con su camino de etapas y su tiempo estándar.", 12, Tenue, false), new Point(8, 10));
            return;
        }
        // The wide right margin leaves room for the takt label drawn after the line ends.
        const double mL = 54, mR = 104, mB = 30, mT = 18;
        double aBase = Math.Max(40, Bounds.Width - mL - mR), hBase = Math.Max(60, Bounds.Height - mB - mT);
        // The scale tops out 15% above the larger of the cycle and the takt. For Ciclo=5 and
        // Takt=4 the top is 5.75. Y reads max when it is called, so the zero guard after it still
        // applies.
        double max = Math.Max(r.Ciclo, r.Takt) * 1.15;
        double Y(double t) => mT + hBase - t / max * hBase;
        if (max <= 0) max = 1;

        var rejilla = new Pen(Guia);
        // Five gridlines are drawn at 0, 25, 50, 75 and 100% of the scale.
        for (int i = 0; i <= 4; i++)
        {
            double v = max * i / 4;
            dc.DrawLine(rejilla, new Point(mL, Y(v)), new Point(mL + aBase, Y(v)));
            var t = Texto(BalanceoService.Min(v), 9.5, Tenue, false);
            dc.DrawText(t, new Point(mL - t.Width - 4, Y(v) - 7));
        }

        int n = r.Puestos.Count;
        // Each bar takes 62% of its slot, capped at 90 pixels.
        double sep = aBase / n, ancho = Math.Min(90, sep * 0.62);
        for (int i = 0; i < n; i++)
        {
            var puesto = r.Puestos[i];
            double x = mL + i * sep + (sep - ancho) / 2;
            double t0 = 0;
            int j = 0;
            foreach (var el in puesto.Elementos)
            {
                double y1 = Y(t0 + el.Minutos), y0 = Y(t0);
                // A minimum height of half a pixel keeps zero-minute elements visible and gives
                // them a hover rectangle.
                var caja = new Rect(x, y1, ancho, Math.Max(0.5, y0 - y1));
                // Alternating opacity separates adjacent segments even when they share a colour.
                dc.DrawRectangle(Pincel(el.Color, j % 2 == 0 ? 0.95 : 0.7), new Pen(Oscuro ? Brushes.Black : Brushes.White, 0.8),
                    caja);
                // Names are drawn only in segments taller than 13 pixels.
                if (caja.Height > 13)
                {
                    var et = Cabe(el.Nombre, 9, Brushes.White, ancho - 6);
                    dc.DrawText(et, new Point(x + 3, y1 + (caja.Height - et.Height) / 2));
                }
                Zonas.Add((caja, $"{puesto.Nombre} · {el.Etapa}\n{el.Nombre}: {BalanceoService.Min(el.Minutos)}" +
                    (el.Centro.Length > 0 ? $"\nMáquina: {el.Centro}" : "")));
                t0 += el.Minutos;
                j++;
            }
            // The small tolerance keeps a station exactly at takt from being flagged through
            // rounding. A takt of zero disables the red total.
            bool excede = r.Takt > 0 && puesto.Minutos > r.Takt + 1e-9;
            var tm = Texto(BalanceoService.Min(puesto.Minutos), 10, excede ? Pincel("#D13438", 1) : Tinta, true);
            // The total label is positioned from puesto.Minutos, not from the stacked sum t0.
            dc.DrawText(tm, new Point(x + (ancho - tm.Width) / 2, Y(puesto.Minutos) - 15));
            var nom = Cabe(puesto.Nombre, 10, Tinta, sep - 4, true);
            dc.DrawText(nom, new Point(mL + i * sep + (sep - nom.Width) / 2, mT + hBase + 6));
        }

        // The takt line and its label appear only for a positive takt.
        if (r.Takt > 0)
        {
            double y = Y(r.Takt);
            dc.DrawLine(new Pen(Pincel("#D13438", 1), 2) { DashStyle = new DashStyle(new double[] { 6, 4 }, 0) },
                new Point(mL, y), new Point(mL + aBase, y));
            dc.DrawText(Texto("Ritmo " + BalanceoService.Min(r.Takt), 10, Pincel("#D13438", 1), true), new Point(mL + aBase + 4, y - 8));
        }
    }
}
