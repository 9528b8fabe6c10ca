/*
 * Plots a control chart for one measured point as a line of measurements, with reference lines for
 * the mean, the control limits and the optional Mín./Máx. range. Render first finds a value range
 * that covers every measurement and every line, then pads it. The grid, the reference lines and
 * the points all go through the same two local mappings, y for values and x for measurement index.
 * Each point is recorded in Zonas with its value, order number and timestamp, and the first and
 * last dates go under the axis.
 */
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls
{
    public class CartaControlVista : DibujoBase
    {
        public static readonly StyledProperty<CalidadService.CartaControl?> DatosProperty =
            AvaloniaProperty.Register<CartaControlVista, CalidadService.CartaControl?>(nameof(Datos));
        public CalidadService.CartaControl? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

        static CartaControlVista()
        {
            AffectsRender<CartaControlVista>(DatosProperty);
        }

        /// <summary>
        /// Takes all the available space, or 500 × 260 when a dimension is unconstrained.
        /// </summary>
        protected override Size MeasureOverride(Size disponible)
            => new(double.IsInfinity(disponible.Width) ? 500 : disponible.Width,
                   double.IsInfinity(disponible.Height) ? 260 : disponible.Height);

        public override void Render(DrawingContext dc)
        {
            Zonas.Clear();
            var c = Datos;
            if (c is null || c.Valores.Count == 0)
            {
                // A null Datos and a chart with no measurements get different messages.
                dc.DrawText(Texto(Datos is null ? "Elige un punto de control de tipo medida."
                                                : "Sin mediciones de este punto en el período.", 12, Tenue), new Point(8, 10));
                return;
            }

            // Escala de la banda: los límites y las mediciones extremas.
            double w = Bounds.Width - 56 - 110, h = Bounds.Height - 14 - 30;
            var valoresExtremos = new List<double>(c.Valores.Select(v => v.Valor).ToList())
                { c.LimiteInferior, c.LimiteSuperior };
            if (c.Minimo is { } minimoRango) valoresExtremos.Add(minimoRango);
            if (c.Maximo is { } maximoRango) valoresExtremos.Add(maximoRango);
            double lo = valoresExtremos.Min(), hi = valoresExtremos.Max();
            // A flat range, such as all values and limits being equal, is widened by 1 on each
            // side so that y never divides by zero.
            if (hi - lo < 1e-9) { hi += 1; lo -= 1; }
            // An 8 % margin is then added at both ends, so a 10–20 range becomes 9.2–20.8.
            var aire = (hi - lo) * 0.08;
            lo -= aire; hi += aire;

            // y maps lo to the bottom edge (14 + h) and hi to the top (14).
            double y(double v) => 14 + h - (v - lo) / (hi - lo) * h;
            // Las mediciones se reparten a lo ancho, con la primera y la última en los bordes.
            double x(int i) => 56 + (c.Valores.Count == 1 ? w / 2 : (i * w) / (c.Valores.Count - 1));

            // Ejes y rótulos.
            var guia = new Pen(Guia, 1);
            for (int i = 0; i <= 4; i++)
            {
                double v = lo + (hi - lo) * i / 4;
                dc.DrawLine(guia, new Point(56, y(v)), new Point(56 + w, y(v)));
                var rotulo = Texto(v.ToString("0.##", Cl), 9.5, Tenue);
                dc.DrawText(rotulo, new Point(56 - rotulo.Width - 4, y(v) - 7));
            }

            // LineaRef draws a full-width line at v and puts its caption, with the value, in the
            // right margin.
            void LineaRef(double v, string color, string rotulo, bool punteada)
            {
                dc.DrawLine(new Pen(Pincel(color), 1.4, punteada ? new DashStyle(new[] { 5.0, 3 }, 0) : null),
                            new Point(56, y(v)), new Point(56 + w, y(v)));
                dc.DrawText(Texto(rotulo + " " + v.ToString("0.##", Cl), 9.5, Pincel(color), true),
                            new Point(56 + w + 4, y(v) - 7));
            }
            LineaRef(c.Promedio, "#0078D4", "Prom.", false);
            // The control limits are drawn only when there are at least two measurements.
            if (c.Valores.Count > 1)
            {
                LineaRef(c.LimiteSuperior, "#D13438", "LCS", true);
                LineaRef(c.LimiteInferior, "#D13438", "LCI", true);
            }
            if (c.Maximo is { } greenUpper)
                LineaRef(greenUpper, "#107C10", "Máx.", true);
            if (c.Minimo is { } greenLower)
                LineaRef(greenLower, "#107C10", "Mín.", true);

            // La curva de mediciones y los puntos, fuera de banda o de rango en rojo.
            var puntos = c.Valores.Select((v, i) => new Point(x(i), y(v.Valor))).ToList();
            if (puntos.Count > 1)
                dc.DrawGeometry(null, new Pen(Tinta, 1.4), new PolylineGeometry(puntos, false));
            for (int i = 0; i < puntos.Count; i++)
            {
                var v = c.Valores[i];
                // Because && binds tighter than ||, a point counts as out when it passes either
                // control limit, or passes Mín. or Máx. when those exist. The 1e-9 tolerance keeps
                // a value that lies exactly on a line from being flagged.
                bool fuera = v.Valor < c.LimiteInferior - 1e-9 || v.Valor > c.LimiteSuperior + 1e-9
                             || c.Minimo is { } lowerSpecification && v.Valor < lowerSpecification - 1e-9
                             || c.Maximo is { } upperSpecification && v.Valor > upperSpecification + 1e-9;
                dc.DrawEllipse(Pincel(fuera ? "#D13438" : "#0078D4"), new Pen(Brushes.White, 1), puntos[i],
                               fuera ? 5 : 3.5, fuera ? 5 : 3.5);
                Zonas.Add((new Rect(puntos[i].X - 7, puntos[i].Y - 7, 14, 14),
                           $"{v.Valor.ToString("0.###", Cl)} {c.Unidad}\nOrden N° {v.Numero} · {v.Fecha:dd-MM-yyyy HH:mm}"
                           + (fuera ? "\n⚠ Fuera de control o de rango" : "")));
            }

            // Fechas del primer y último punto.
            var primero = Texto(c.Valores[0].Fecha.ToString("dd-MM", Cl), 9.5, Tenue);
            dc.DrawText(primero, new Point(56, 14 + h + 8));
            // The last date is right-aligned to the plot's right edge; with a single measurement
            // both labels show the same date.
            var ultimo = Texto(c.Valores[^1].Fecha.ToString("dd-MM", Cl), 9.5, Tenue);
            dc.DrawText(ultimo, new Point(56 + w - ultimo.Width, 14 + h + 8));
        }
    }
}
