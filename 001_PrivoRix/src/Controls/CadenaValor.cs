/*
 * Draws a value-stream chain for Datos, with a wait triangle and then a process box for each link,
 * a connector beneath, and a summary of totals and flow efficiency. Each link takes a fixed slot
 * of 70 for the wait gap plus 150 for the box, so MeasureOverride sizes the width from the link
 * count and Render advances x by the same two constants. Each triangle and each box is recorded in
 * Zonas with a descriptive text.
 */
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls
{
    public class CadenaValor : DibujoBase
    {
        public static readonly StyledProperty<IReadOnlyList<EslabonValor>?> DatosProperty =
            AvaloniaProperty.Register<CadenaValor, IReadOnlyList<EslabonValor>?>(nameof(Datos));
        public IReadOnlyList<EslabonValor> Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

        static CadenaValor()
        {
            AffectsRender<CadenaValor>(DatosProperty);
            // Measure is invalidated as well as render, because the desired width depends on how
            // many links Datos holds.
            AffectsMeasure<CadenaValor>(DatosProperty);
        }

        private const double AnchoCaja = 150, Hueco = 70;

        /// <summary>
        /// The width is the larger of the chain width and any finite available width: 3 links give
        /// 3 × 220 + 40 = 700. A null Datos counts as one link, an empty list gives 40, and the
        /// height stays at 260.
        /// </summary>
        protected override Size MeasureOverride(Size disponible)
            => new(Math.Max((Datos?.Count ?? 1) * (AnchoCaja + Hueco) + 40,
                   double.IsInfinity(disponible.Width) ? 0 : disponible.Width), 260);

        public override void Render(DrawingContext dc)
        {
            // Zonas is cleared first so that zones from an earlier render do not linger, including
            // when the empty message returns early.
            Zonas.Clear();
            var eslabones = Datos;
            if (eslabones is null || eslabones.Count == 0)
            {
                dc.DrawText(Texto("Sin órdenes trabajadas en el período.", 12, Tenue), new Point(8, 10));
                return;
            }

            double x = 20, y = 30, alto = 190;
            var flechaPen = new Pen(Tenue, 1.4);

            foreach (var e in eslabones)
            {
                // Triángulo de espera promedio antes de la etapa.
                double tx = x + 35;
                // The triangle is centred 35 px into the wait gap, so the first one lies at x =
                // 55, with its hour label centred below it.
                var tri = new PolylineGeometry(new[] { new Point(tx, y + 18), new Point(tx + 16, y + 46),
                                                       new Point(tx - 16, y + 46) }, true);
                dc.DrawGeometry(new SolidColorBrush(Col("#B25E00"), 0.25), new Pen(Pincel("#B25E00"), 1.4), tri);
                var formattedText = Texto(Horas(e.MinEspera), 10.5, Pincel("#B25E00"), true);
                dc.DrawText(formattedText, new Point(tx - formattedText.Width / 2, y + 50));
                Zonas.Add((new Rect(tx - 20, y + 14, 40, 52), $"Espera antes de {e.Etapa}: {Horas(e.MinEspera)} en promedio"));
                x += Hueco;

                // Caja de la etapa.
                var caja = new Rect(x, y, AnchoCaja, 92);
                dc.DrawRectangle(Recurso("FondoMiniatura", Brushes.White), new Pen(Pincel(e.Color), 1.6), caja, 8, 8);
                dc.FillRectangle(Pincel(e.Color), new Rect(caja.X, caja.Y, caja.Width, 6));
                dc.DrawText(Cabe(e.Etapa, 12.5, Tinta, AnchoCaja - 16, true), new Point(caja.X + 8, caja.Y + 14));
                dc.DrawText(Texto("Proceso", 10, Tenue), new Point(caja.X + 8, caja.Y + 40));
                dc.DrawText(Texto(Horas(e.MinProceso), 14, Tinta, true), new Point(caja.X + 8, caja.Y + 56));
                Zonas.Add((caja, $"{e.Etapa}: {Horas(e.MinProceso)} de trabajo por orden en promedio"));

                // The connector runs along y = 190 from the start of this slot to the box's left
                // edge, drops 26 px, crosses under the box and rises again. The next slot starts
                // at this box's right edge, so the segments join into one line.
                dc.DrawLine(flechaPen, new Point(x - Hueco, alto), new Point(x, alto));
                dc.DrawLine(flechaPen, new Point(x, alto), new Point(x, alto + 26));
                dc.DrawLine(flechaPen, new Point(x, alto + 26), new Point(x + AnchoCaja, alto + 26));
                dc.DrawLine(flechaPen, new Point(x + AnchoCaja, alto + 26), new Point(x + AnchoCaja, alto));
                x += AnchoCaja;
            }

            // Resumen del flujo: total y eficiencia (proceso real / lead time).
            double proceso = eslabones.Sum(e => e.MinProceso), espera = eslabones.Sum(e => e.MinEspera);
            double total = proceso + espera;
            // Efficiency is process time as a share of lead time: 120 min of process and 360 min
            // of wait give 120 / 480 × 100 = 25 %. A zero total shows 0 rather than dividing by
            // zero.
            double eficiencia = total > 0 ? proceso / total * 100 : 0;
            var resumen = Texto($"Lead time promedio: {Horas(total)}  ·  Proceso (valor agregado): {Horas(proceso)}  ·  Espera: {Horas(espera)}  ·  Eficiencia del flujo: {eficiencia.ToString("0.#", Cl)} %",
                                11.5, Tinta, true);
            dc.DrawText(resumen, new Point(20, alto + 40));
            dc.DrawText(Texto("Triángulos: espera promedio antes de cada etapa · Cajas: trabajo promedio en la etapa",
                              9.5, Tenue), new Point(20, alto - 22));
        }
    }
}
