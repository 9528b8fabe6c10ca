/*
 * Draws a Pareto chart with one bar per entry in list order and an orange line through each
 * entry's cumulative percentage. The bars and the line share the plot height but use separate
 * scales: Y for values, and Yp for a fixed 0–100 % scale labelled in the right margin. Each
 * entry's full-height column is recorded in Zonas with its reason, value and cumulative share.
 */
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls
{
    public class ParetoVista : DibujoBase
    {
        public static readonly StyledProperty<IReadOnlyList<CalidadService.BarraPareto>?> DatosProperty =
            AvaloniaProperty.Register<ParetoVista, IReadOnlyList<CalidadService.BarraPareto>?>(nameof(Datos));
        public static readonly StyledProperty<string> UnidadProperty =
            AvaloniaProperty.Register<ParetoVista, string>(nameof(Unidad), "");

        public IReadOnlyList<CalidadService.BarraPareto>? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }
        public string Unidad { get => GetValue(UnidadProperty); set => SetValue(UnidadProperty, value); }

        static ParetoVista()
        {
            AffectsRender<ParetoVista>(DatosProperty, UnidadProperty);
        }

        protected override Size MeasureOverride(Size disponible)
            => new(double.IsInfinity(disponible.Width) ? 500 : disponible.Width,
                   double.IsInfinity(disponible.Height) ? 260 : disponible.Height);

        public override void Render(DrawingContext dc)
        {
            Zonas.Clear();
            var d = Datos;
            if (d is not { Count: > 0 })
            {
                dc.DrawText(Texto("Sin datos para mostrar", 12, Tenue), new Point(8, 10));
                return;
            }
            // The right margin holds the 0–100 % scale of the cumulative line; the bottom one, the reasons.
            const double mL = 8, mR = 44, mB = 30, mT = 18;
            // The floors of 40 and 60 keep the plot positive when the bounds are very small.
            double w = Math.Max(40, Bounds.Width - mL - mR), h = Math.Max(60, Bounds.Height - mB - mT);
            // The 15 % headroom leaves room for the value above the tallest bar.
            double max = d.Max(b => b.Valor) * 1.15;
            // If all values are zero or negative, the maximum is not positive; using 1 keeps Y
            // from dividing by zero.
            if (max <= 0) max = 1;
            double Y(double v) => mT + h - v / max * h;
            double Yp(double pct) => mT + h - pct / 100 * h;

            var rejilla = new Pen(Guia);
            // The grid lines follow the percentage scale, at 0, 25, 50, 75 and 100 %.
            for (int i = 0; i <= 4; i++)
            {
                double y = Yp(i * 25);
                dc.DrawLine(rejilla, new Point(mL, y), new Point(mL + w, y));
                dc.DrawText(Texto(i * 25 + " %", 9.5, Tenue), new Point(mL + w + 4, y - 7));
            }

            int n = d.Count;
            // Each entry gets an equal slot, and its bar is centred at 62 % of the slot width,
            // capped at 70 px. With w = 400 and 5 entries, sep = 80, ancho = 49.6, and the bar
            // starts 15.2 px into its slot.
            double sep = w / n, ancho = Math.Min(70, sep * 0.62);
            string uni = Unidad.Length > 0 ? " " + Unidad : "";
            var puntos = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                var b = d[i];
                double x = mL + i * sep + (sep - ancho) / 2, y = Y(b.Valor);
                // A height of at least 0.5 keeps a zero value visible as a sliver on the baseline.
                var caja = new Rect(x, y, ancho, Math.Max(0.5, mT + h - y));
                dc.DrawRectangle(Pincel("#2E86C1", 0.9), null, caja, 2, 2);
                string valor = b.Valor.ToString("#,##0.##", Cl) + uni;
                var tv = Texto(valor, 10, Tinta, true);
                dc.DrawText(tv, new Point(x + (ancho - tv.Width) / 2, y - 15));
                var nom = Cabe(b.Motivo, 10, Tinta, sep - 4);
                dc.DrawText(nom, new Point(mL + i * sep + (sep - nom.Width) / 2, mT + h + 6));
                // Cumulative points sit at the centre of each slot.
                puntos.Add(new Point(mL + i * sep + sep / 2, Yp(b.PctAcumulado)));
                Zonas.Add((new Rect(mL + i * sep, mT, sep, h), $"{b.Motivo}: {valor}\nAcumulado: {b.PctAcumulado.ToString("0.#", Cl)} %"));
            }

            // The cumulative line with its points, on the 0–100 % scale.
            var linea = Pincel("#E67E22");
            // With a single entry no line is drawn, only its dot.
            if (puntos.Count > 1)
                dc.DrawGeometry(null, new Pen(linea, 2), new PolylineGeometry(puntos, false));
            foreach (var p in puntos)
                dc.DrawEllipse(linea, new Pen(Brushes.White, 1), p, 3.5, 3.5);
        }
    }
}
