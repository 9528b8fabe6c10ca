/*
 * Draws a compact line chart of the numbers in Valores, with optional allowed limits, normal-range
 * bands, segment boundaries, value and time axes, and a hover tooltip. Render rebuilds the whole
 * picture on each call, in layers: the vertical range from data, limits and bands, then grid and
 * labels, limit fills and dashed lines, segment cuts, band polygon, the data line and dots, and
 * finally the tooltip box. The optional per-point lists (Tramos, Bandas, Tiempos, Detalles) are
 * used only when their count equals Valores.Count. Pointer handlers and MostrarDato share the
 * _cursor index that the tooltip reads. A cached StreamGeometry is reused across redraws that only
 * move the cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

namespace PrivoRix.Controls
{
    // Escalón: para variables ON/OFF, un piso en vez de una línea recta — que entre dos tomas nunca estuvo "a medio camino".
    public partial class MiniLinea : Control
    {
        /// <summary>
        /// Values to plot, one per sample, spaced evenly across the width by index rather than by
        /// time.
        /// </summary>
        public static readonly StyledProperty<IReadOnlyList<double>> ValoresProperty =
            AvaloniaProperty.Register<MiniLinea, IReadOnlyList<double>>(nameof(Valores));

        public static readonly StyledProperty<double?> MinimoProperty =
            AvaloniaProperty.Register<MiniLinea, double?>(nameof(Minimo));

        public static readonly StyledProperty<double?> MaximoProperty =
            AvaloniaProperty.Register<MiniLinea, double?>(nameof(Maximo));

        public static readonly StyledProperty<IBrush> ColorProperty =
            AvaloniaProperty.Register<MiniLinea, IBrush>(nameof(Color));

        public static readonly StyledProperty<bool> EscalonProperty =
            AvaloniaProperty.Register<MiniLinea, bool>(nameof(Escalon));

        /// <summary>
        /// Per-sample lower and upper limit plus a segment number; ignored unless its count matches
        /// Valores, in which case it replaces Minimo and Maximo.
        /// </summary>
        public static readonly StyledProperty<IReadOnlyList<(double? Inferior, double? Superior, long? Tramo)>> TramosProperty =
            AvaloniaProperty.Register<MiniLinea, IReadOnlyList<(double? Inferior, double? Superior, long? Tramo)>>(nameof(Tramos));

        public static readonly StyledProperty<bool> ConEjesProperty =
            AvaloniaProperty.Register<MiniLinea, bool>(nameof(ConEjes));

        public static readonly StyledProperty<string> UnidadProperty =
            AvaloniaProperty.Register<MiniLinea, string>(nameof(Unidad), "");

        // A qué hora corresponde cada dato, para que la punta al pasar el mouse lo diga.
        public static readonly StyledProperty<IReadOnlyList<DateTime>> TiemposProperty =
            AvaloniaProperty.Register<MiniLinea, IReadOnlyList<DateTime>>(nameof(Tiempos));

        // Etiqueta legible de cada número de tramo, para la punta al pasar el mouse.
        public static readonly StyledProperty<IReadOnlyDictionary<long, string>> OrdenesProperty =
            AvaloniaProperty.Register<MiniLinea, IReadOnlyDictionary<long, string>>(nameof(Ordenes));

        // Banda: límite inferior / superior vigente en cada período (NaN si la variable no tiene definido ese límite).
        public static readonly StyledProperty<IReadOnlyList<(double Inferior, double Superior)>> BandasProperty =
            AvaloniaProperty.Register<MiniLinea, IReadOnlyList<(double Inferior, double Superior)>>(nameof(Bandas));

        // Puntas en el gráfico — qué pasó con la variable a la hora apuntada.
        public static readonly StyledProperty<IReadOnlyList<string>> DetallesProperty =
            AvaloniaProperty.Register<MiniLinea, IReadOnlyList<string>>(nameof(Detalles));

        /// <summary>
        /// Culture for every number, date and text layout in the chart, so labels do not follow the
        /// machine's locale.
        /// </summary>
        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
        private static readonly Typeface Letra = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal);
        private static readonly Typeface LetraNegra = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

        static MiniLinea()
        {
            // Changing any of these properties invalidates the visual, so Render runs again with
            // the new values.
            AffectsRender<MiniLinea>(ValoresProperty, MinimoProperty, MaximoProperty, ColorProperty,
                EscalonProperty, TramosProperty, ConEjesProperty, UnidadProperty, TiemposProperty, OrdenesProperty,
                BandasProperty, DetallesProperty);
        }

        /// <summary>
        /// Theme changes recolor the text, and pointer movement drives the hover tooltip; all three
        /// only trigger a redraw.
        /// </summary>
        public MiniLinea()
        {
            ActualThemeVariantChanged += AlCambiarTema;
            PointerMoved += AlMoverPuntero;
            PointerExited += AlSalirPuntero;
        }

        public IReadOnlyList<double> Valores { get => GetValue(ValoresProperty); set => SetValue(ValoresProperty, value); }
        public double? Minimo { get => GetValue(MinimoProperty); set => SetValue(MinimoProperty, value); }
        public double? Maximo { get => GetValue(MaximoProperty); set => SetValue(MaximoProperty, value); }
        public IBrush Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public bool Escalon { get => GetValue(EscalonProperty); set => SetValue(EscalonProperty, value); }

        // Un elemento por cada dato de Valores: límites vigentes y número de tramo.
        public IReadOnlyList<(double? Inferior, double? Superior, long? Tramo)> Tramos
        {
            get => GetValue(TramosProperty);
            set => SetValue(TramosProperty, value);
        }

        // Una franja suave entre esos límites por período — qué es normal y qué no, sin tener que calcularlo en la cabeza.
        public IReadOnlyList<(double Inferior, double Superior)> Bandas
        {
            get => GetValue(BandasProperty);
            set => SetValue(BandasProperty, value);
        }

        public IReadOnlyList<string> Detalles
        {
            get => GetValue(DetallesProperty);
            set => SetValue(DetallesProperty, value);
        }

        public bool ConEjes { get => GetValue(ConEjesProperty); set => SetValue(ConEjesProperty, value); }
        public string Unidad { get => GetValue(UnidadProperty); set => SetValue(UnidadProperty, value); }
        public IReadOnlyList<DateTime> Tiempos { get => GetValue(TiemposProperty); set => SetValue(TiemposProperty, value); }
        public IReadOnlyDictionary<long, string> Ordenes { get => GetValue(OrdenesProperty); set => SetValue(OrdenesProperty, value); }

        // Marca el dato i desde fuera, como si el mouse estuviera encima.
        private int _cursor = -1;
        /// <summary>
        /// Any index is accepted; Render draws the tooltip only when i is within Valores and
        /// ConEjes is on, and -1 hides it.
        /// </summary>
        public void MostrarDato(int i)
        {
            _cursor = i;
            InvalidateVisual();
        }

        // Geometría de la línea guardada; se rehace solo si cambian los datos, el tamaño, el rango o el escalón.
        private StreamGeometry? _geo;
        /// <summary>
        /// Cache key for _geo: the Valores list, plot width and height, vertical range and step
        /// flag, compared as a whole with Equals on each redraw.
        /// </summary>
        private (object S, double W, double H, double Lo, double Hi, bool Esc) _geoDe;
        /// <summary>
        /// Room left for axis labels (left values, top unit, bottom times); without axes the plot
        /// fills the control.
        /// </summary>
        private Thickness Marco => ConEjes ? new Thickness(54, 18, 14, 22) : new Thickness(0);

        // En qué índice queda el dato de esa abscisa dentro del gráfico — para la punta del mouse.
        private int IndiceEn(double x)
        {
            // Inverse of the X mapping in Render, rounded to the nearest sample.
            var v = Valores;
            if (v == null || v.Count == 0) { return -1; }
            var m = Marco;
            var w = Bounds.Width - m.Left - m.Right;
            if (w <= 0) { return -1; }
            // Example: left margin 54, plot width 300, 11 values, pointer at x=204 gives
            // (150/300)*10 = 5, so index 5; positions beyond the edges clamp to 0 or Count-1.
            return Math.Clamp((int)Math.Round((x - m.Left) / w * (v.Count - 1)), 0, v.Count - 1);
        }

        // Separadores de miles y decimales según la magnitud del número.
        private static string N(double x) =>
            Math.Abs(x) >= 1000 ? x.ToString("#,##0", Cl) :
            Math.Abs(x) >= 100 ? x.ToString("#,##0.#", Cl) : x.ToString("#,##0.##", Cl);

        // Paso de 1, 2 o 5 por potencia de diez, para que las líneas dejen números redondos al usuario.
        private static double PasoRedondo(double bruto)
        {
            // Zero, negative, NaN or infinite input falls back to a step of 1, which keeps the
            // grid loop in Render from stalling.
            if (bruto <= 0 || double.IsNaN(bruto) || double.IsInfinity(bruto)) return 1;
            var mag = Math.Floor(Math.Log10(bruto));
            var r = bruto / Math.Pow(10, mag);
            // The leading digits pick 1, 2, 5 or 10; example: bruto 23 gives mag 1, r 2.3, base 2,
            // so a step of 20.
            var base_ = r < 1.5 ? 1 : r < 3 ? 2 : r < 7 ? 5 : 10;
            return base_ * Math.Pow(10, mag);
        }

        public override void Render(DrawingContext dc)
        {
            var v = Valores;
            var m = Marco;
            var w = Bounds.Width - m.Left - m.Right;
            var h = Bounds.Height - m.Top - m.Bottom;
            // Nothing is drawn without data or when the inner plot is smaller than 10 units in
            // either direction.
            if (v == null || v.Count == 0 || w < 10 || h < 10) { return; }

            var dark = ActualThemeVariant == ThemeVariant.Dark;
            // Tramos is used only when it has exactly one entry per value; otherwise TermsVec
            // falls back to Minimo and Maximo for every index.
            var tramos = Tramos != null && Tramos.Count == v.Count ? Tramos : null;
            // Límites vigentes en el dato i: los de su tramo o, sin tramos, los fijos (Minimo/Maximo).
            (double? Inferior, double? Superior) TermsVec(int i) => tramos != null ? (tramos[i].Inferior, tramos[i].Superior) : (Minimo, Maximo);

            // The vertical range starts at the data extremes and widens to include every limit and
            // band edge, so limit lines and fills stay inside the plot.
            var lo = v.Min();
            var hi = v.Max();
            for (var i = 0; i < v.Count; i++)
            {
                var (li, ls) = TermsVec(i);
                if (li.HasValue) lo = Math.Min(lo, li.Value);
                if (ls.HasValue) hi = Math.Max(hi, ls.Value);
            }
            // Band edges set to NaN mean that side is undefined and are skipped for the range.
            var bandas = Bandas != null && Bandas.Count == v.Count ? Bandas : null;
            if (bandas != null)
            {
                foreach (var (bi, bs) in bandas)
                {
                    if (!double.IsNaN(bi)) { lo = Math.Min(lo, bi); }
                    if (!double.IsNaN(bs)) { hi = Math.Max(hi, bs); }
                }
            }

            // A flat series with no wider limits would divide by zero in A; example: all values 5
            // gives lo 4, hi 6.
            if (hi - lo < 1e-9) { hi += 1; lo -= 1; }
            // Extra headroom of 12 % with axes or 8 % without; continuing the example, a span of 2
            // adds 0.24 each side, giving 3.76 to 6.24.
            var margenEje = (hi - lo) * (ConEjes ? 0.12 : 0.08);
            lo -= margenEje;
            hi += margenEje;

            // Maps a value to a vertical pixel, with lo at the bottom of the plot; example: lo 0,
            // hi 100, top 18, h 200 puts 50 at 118.
            double A(double x) => m.Top + h - (x - lo) / (hi - lo) * h;
            // Samples are spaced evenly by index; a single sample sits at the horizontal center.
            double X(int i) => m.Left + (v.Count == 1 ? w / 2 : i * w / (v.Count - 1));

            var negro = new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#C9CDD2" : "#4A4F55"), 1);
            var rejillaPincel = new SolidColorBrush(Avalonia.Media.Color.Parse("#9AA0A6"), 0.22);
            var reja = new Pen(rejillaPincel);

            if (ConEjes)
            {
                // Líneas horizontales con su valor a la izquierda.
                var pasoY = PasoRedondo((hi - lo) / 4.5);
                // Starts at the first multiple of the step at or above lo and stops once past hi,
                // so every line and label is a round number inside the range.
                for (double y = Math.Ceiling(lo / pasoY) * pasoY; y <= hi + 1e-9; y += pasoY)
                {
                    var yy = A(y);
                    dc.DrawLine(reja, new Point(m.Left, yy), new Point(m.Left + w, yy));
                    var txtY = new FormattedText(N(y), Cl, FlowDirection.LeftToRight, Letra, 11, negro);
                    dc.DrawText(txtY, new Point(m.Left - 8 - txtY.Width, yy - txtY.Height / 2));
                }
                // The unit is drawn at the top-left, right-aligned with the value labels.
                if (Unidad.Length > 0)
                {
                    var txtU = new FormattedText(Unidad, Cl, FlowDirection.LeftToRight, LetraNegra, 11, negro);
                    dc.DrawText(txtU, new Point(m.Left - 8 - txtU.Width, 0));
                }

                // Marcas con la hora abajo — solo si hay un tiempo por cada dato.
                var tiempos = Tiempos;
                if (tiempos != null && tiempos.Count == v.Count && v.Count >= 2)
                {
                    // Spans of more than a day and a half include the day in tick labels, since
                    // hours alone would repeat.
                    var span = tiempos[^1] - tiempos[0];
                    var fmt = span.TotalDays > 1.5 ? "dd-MM HH:mm" : "HH:mm";
                    // About one tick per 110 units of width, kept between 2 and 8; example: width
                    // 440 gives 4 ticks.
                    var max = Math.Max(2, Math.Min(8, (int)(w / 110)));
                    for (var k = 0; k < max; k++)
                    {
                        // Ticks land on evenly spaced sample indices; example: 100 values and 4
                        // ticks pick 0, 33, 66 and 99.
                        var i = (int)Math.Round((double)k * (v.Count - 1) / (max - 1));
                        var txtT = new FormattedText(tiempos[i].ToString(fmt, Cl), Cl, FlowDirection.LeftToRight, Letra, 11, negro);
                        // Labels are centered on their tick but shifted to stay within the plot's
                        // left and right edges.
                        var xx = Math.Clamp(X(i) - txtT.Width / 2, m.Left, Math.Max(m.Left, m.Left + w - txtT.Width));
                        dc.DrawText(txtT, new Point(xx, m.Top + h + 6));
                        dc.DrawLine(reja, new Point(X(i), m.Top + h), new Point(X(i), m.Top + h + 3));
                    }
                }
            }

            // Relleno entre los límites, pintado antes de la línea para que quede por debajo.
            var relleno = new SolidColorBrush(Avalonia.Media.Color.Parse("#27AE60"), 0.12);

            // Con un solo dato, el relleno ocupa todo el ancho.
            if (v.Count == 1)
            {
                var (li, ls) = TermsVec(0);
                if (li.HasValue || ls.HasValue)
                {
                    // A missing bound fills up to the top (hi) or down to the bottom (lo) of the
                    // plot.
                    var yTop = A(ls ?? hi);
                    dc.FillRectangle(relleno, new Rect(m.Left, yTop, w, Math.Max(1, A(li ?? lo) - yTop)));
                }
            }
            for (var i = 0; i < v.Count - 1; i++)
            {
                var (li, ls) = TermsVec(i);
                if (!li.HasValue && !ls.HasValue) { continue; }
                // Each segment from point i to i+1 uses the limits of point i, so a limit change
                // shows up as a step at the next sample.
                var yTop = A(ls ?? hi);
                var yBot = A(li ?? lo);
                // The extra half unit overlaps the next rectangle so neighboring segments meet
                // without a visible seam.
                dc.FillRectangle(relleno, new Rect(X(i), yTop, X(i + 1) - X(i) + 0.5, Math.Max(1, yBot - yTop)));
            }

            // Las líneas de límite, una por cada borde del relleno.
            // Punteado, ambar y separado del color de la línea principal: mezclarlo con el marco de la escala deja un gráfico indescifrable.
            if (ConEjes)
            {
                // Limit lines and their labels are drawn only in the full chart with axes.
                var limite = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#E6A100"), 0.9), 1.2)
                { DashStyle = new DashStyle(new double[] { 5, 3 }, 0) };
                // Draws one dashed limit as horizontal pieces per segment, skipping segments whose
                // limit is null; a single value gets one line across the width.
                void Limite(Func<int, double?> de)
                {
                    if (v.Count == 1)
                    {
                        var k0 = de(0);
                        if (k0 is { } y) { dc.DrawLine(limite, new Point(m.Left, A(y)), new Point(m.Left + w, A(y))); }
                        return;
                    }
                    for (var i = 0; i < v.Count - 1; i++)
                        if (de(i) is { } y) { dc.DrawLine(limite, new Point(X(i), A(y)), new Point(X(i + 1), A(y))); }
                }
                // El valor de cada límite del último período, escrito al extremo derecho.
                Limite(i => TermsVec(i).Superior);
                Limite(i => TermsVec(i).Inferior);
                // Labels show the limits of the last sample at the right edge, max above its line
                // and min below.
                var (lI, lS) = TermsVec(v.Count - 1);
                var txtPal = new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#F2C14E" : "#B07A00"), 1);
                if (lS is { } lsv)
                {
                    var txtLs = new FormattedText("máx. " + N(lsv) + (Unidad.Length > 0 ? " " + Unidad : ""), Cl, FlowDirection.LeftToRight, LetraNegra, 11, txtPal);
                    dc.DrawText(txtLs, new Point(m.Left + w - txtLs.Width - 4, A(lsv) - txtLs.Height - 2));
                }
                if (lI is { } liv)
                {
                    var txtLi = new FormattedText("mín. " + N(liv) + (Unidad.Length > 0 ? " " + Unidad : ""), Cl, FlowDirection.LeftToRight, LetraNegra, 11, txtPal);
                    dc.DrawText(txtLi, new Point(m.Left + w - txtLi.Width - 4, A(liv) + 2));
                }
            }

            // Una raya vertical punteada donde cambia el tramo.
            if (tramos != null)
            {
                var corte = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#9AA0A6"), 0.8), 1)
                { DashStyle = new DashStyle(new double[] { 2, 2 }, 0) };
                for (var i = 1; i < v.Count; i++)
                {
                    // Equals on the boxed long? values treats two nulls as the same segment and a
                    // null next to a number as a change.
                    if (!Equals(tramos[i].Tramo, tramos[i - 1].Tramo)) { dc.DrawLine(corte, new Point(X(i), m.Top), new Point(X(i), m.Top + h)); }
                }
            }

            var color = Color ?? Brushes.SteelBlue;
            var marca = new SolidColorBrush(Avalonia.Media.Color.Parse("#D13438"), 1);

            // La banda de lo normal, pintada antes que la línea para no taparla.
            if (bandas != null)
            {
                // Bands take the line color at 10 % opacity when it is a solid brush; any other
                // brush gets a fixed fallback color.
                var colorBanda = (color as ISolidColorBrush) is { } s ? new SolidColorBrush(s.Color, 0.10) : new SolidColorBrush(Avalonia.Media.Color.Parse("#4682B4"), 0.10);
                if (v.Count == 1)
                {
                    var (bi, bs) = bandas[0];
                    if (!double.IsNaN(bi) && !double.IsNaN(bs))
                    {
                        // A single sample gets a small rounded bar centered on the point instead
                        // of a polygon.
                        dc.DrawRectangle(colorBanda, null, new RoundedRect(new Rect(X(0) - 6, A(bs), 12, Math.Max(2, A(bi) - A(bs))), 4));
                    }
                }
                else
                {
                    // The band is one closed polygon: the upper edge traced left to right, then
                    // the lower edge right to left.
                    var banda = new StreamGeometry();
                    using (var f = banda.Open())
                    {
                        bool abierta = false;
                        for (var i = 0; i < v.Count; i++)
                        {
                            var (bi, bs) = bandas[i];
                            // Points with either bound NaN are skipped on both passes, so the
                            // polygon connects straight across them.
                            if (double.IsNaN(bi) || double.IsNaN(bs)) continue;
                            if (!abierta) { f.BeginFigure(new Point(X(i), A(bs)), true); abierta = true; }
                            else f.LineTo(new Point(X(i), A(bs)), true);
                        }
                        for (var i = v.Count - 1; i >= 0; i--)
                        {
                            var (bi, bs) = bandas[i];
                            if (double.IsNaN(bi) || double.IsNaN(bs)) continue;
                            f.LineTo(new Point(X(i), A(bi)), true);
                        }
                        if (abierta) f.EndFigure(true);
                    }
                    dc.DrawGeometry(colorBanda, null, banda);
                }
            }

            if (v.Count >= 2)
            {
                // Se vuelve a empezar solo si cambió algo de verdad: el desplazamiento del cursor no aplica, que son miles de nodos.
                var firma = (v, (double)w, (double)h, lo, hi, Escalon);
                // Moving the cursor does not change the key, so hover redraws reuse the stored
                // path instead of rebuilding thousands of nodes.
                if (_geo == null || !_geoDe.Equals(firma))
                {
                    var geo = new StreamGeometry();
                    using (var f = geo.Open())
                    {
                        f.BeginFigure(new Point(X(0), A(v[0])), false);
                        for (var i = 1; i < v.Count; i++)
                        {
                            // In step mode each sample first runs flat at the previous value up to
                            // the new X, then rises or falls vertically.
                            if (Escalon) { f.LineTo(new Point(X(i), A(v[i - 1])), true); }
                            f.LineTo(new Point(X(i), A(v[i])), true);
                        }
                        f.EndFigure(false);
                    }
                    _geo = geo;
                    _geoDe = firma;
                }
                dc.DrawGeometry(null, new Pen(color, 2) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, _geo);
            }
            for (var i = 0; i < v.Count; i++)
            {
                var (li, ls) = TermsVec(i);
                // Samples outside their own limits get a small red dot; samples with no limits are
                // never marked.
                if ((li.HasValue && v[i] < li.Value) || (ls.HasValue && v[i] > ls.Value))
                {
                    dc.DrawEllipse(marca, null, new Point(X(i), A(v[i])), 2.5, 2.5);
                }
            }
            // The most recent value gets a larger dot, bigger still when it is the only one.
            dc.DrawEllipse(color, null, new Point(X(v.Count - 1), A(v[^1])), v.Count == 1 ? 5 : 3.5, v.Count == 1 ? 5 : 3.5);

            // The single-value caption is hidden while a tooltip is shown, so the two texts do not
            // overlap.
            if (v.Count == 1 && ConEjes && _cursor < 0)
            {
                // Con un solo dato, su valor escrito al lado del punto.
                var txtSolo = new FormattedText((N(v[0]) + " " + Unidad).Trim() + " (un solo dato en este período)", Cl, FlowDirection.LeftToRight, LetraNegra, 12, negro);
                dc.DrawText(txtSolo, new Point(X(0) + 10, A(v[0]) - txtSolo.Height / 2));
            }

            // The tooltip needs axes and a cursor inside Valores; an index left over from longer
            // data is ignored.
            if (ConEjes && _cursor >= 0 && _cursor < v.Count)
            {
                var i = _cursor;
                var xx = X(i);
                var yy = A(v[i]);
                dc.DrawLine(new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse("#9AA0A6"), 0.7), 1), new Point(xx, m.Top), new Point(xx, m.Top + h));
                var (li, ls) = TermsVec(i);
                var fuera = (li.HasValue && v[i] < li.Value) || (ls.HasValue && v[i] > ls.Value);
                // The hover ring turns red when the sample is outside its limits.
                dc.DrawEllipse(Brushes.White, new Pen(fuera ? marca : color, 2.5), new Point(xx, yy), 5, 5);

                var lineas = new List<(string T, Typeface F, double Tam, IBrush C)>();
                var col = new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#F4F6F8" : "#1E2328"), 1);
                var colDim = new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#B8BEC5" : "#5C636B"), 1);
                // El valor es lo que el usuario busca con la punta; el tiempo, que se mira pasando el mouse, va debajo y más reposado.
                var valorFmt = Escalon ? (v[i] > 0.5 ? "En marcha" : "Detenida") : (N(v[i]) + " " + Unidad).Trim();
                lineas.Add((valorFmt, LetraNegra, 15, fuera ? new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#FF7B7E" : "#C62828"), 1) : col));
                var tA = Tiempos;
                // The full date and seconds appear only when there is one time per value.
                if (tA != null && tA.Count == v.Count) lineas.Add((tA[i].ToString("dd-MM-yyyy HH:mm:ss", Cl), Letra, 11.5, colDim));
                // The band line is shown only when both edges exist and differ, since a zero-width
                // band adds nothing.
                if (bandas != null && !double.IsNaN(bandas[i].Inferior) && !double.IsNaN(bandas[i].Superior) && bandas[i].Superior - bandas[i].Inferior > 1e-9)
                {
                    lineas.Add(($"entre {N(bandas[i].Inferior)} y {N(bandas[i].Superior)} {Unidad}".Trim(), Letra, 11.5, colDim));
                }
                var detA = Detalles;
                if (detA != null && detA.Count == v.Count && detA[i].Length > 0) lineas.Add((detA[i], Letra, 11.5, colDim));
                var tramoA = tramos?[i].Tramo;
                // The segment label comes from Ordenes when it has an entry for that number,
                // otherwise a generic text with the number.
                if (tramoA is long nTramo) lineas.Add((Ordenes is { } od && od.TryGetValue(nTramo, out var etqT) ? etqT : $"orden {nTramo}", Letra, 11.5, colDim));
                // A missing bound is formatted from NaN and the resulting NaN text is replaced by
                // a dash.
                if (fuera) lineas.Add(($"Fuera de rango ({N(li ?? double.NaN)} a {N(ls ?? double.NaN)})".Replace("NaN", "—"), Letra, 11.5, colDim));

                var texto = lineas.Select(l => new FormattedText(l.T, Cl, FlowDirection.LeftToRight, l.F, l.Tam, l.C)).ToList();
                // Box size: widest line plus 12 padding each side; height is all lines plus 8
                // padding top and bottom plus 2 between lines.
                var wT = texto.Max(f => f.Width) + 24;
                var hT = texto.Sum(f => f.Height) + 16 + (texto.Count - 1) * 2;
                var xCaja = xx + 14;
                // The box sits to the right of the cursor and flips to the left when it would pass
                // the control's right edge.
                if (xCaja + wT > Bounds.Width - 4) { xCaja = xx - 14 - wT; }
                // Vertically centered on the point, clamped 2 units inside the control; the Max
                // keeps the clamp valid when the box is taller than the control.
                var yCaja = Math.Clamp(yy - hT / 2, 2, Math.Max(2, Bounds.Height - hT - 2));
                // 0.96, no 0.12 como la franja: el lector se queda parado leyendo, no pasa volando por encima.
                var fondo = new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#2A2F36" : "#FFFFFF"), 0.96);
                var borde = new Pen(new SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#FFFFFF" : "#000000"), 0.14), 1);
                dc.DrawRectangle(fondo, borde, new RoundedRect(new Rect(xCaja, yCaja, wT, hT), 9));
                var ety = yCaja + 8;
                foreach (var f in texto) { dc.DrawText(f, new Point(xCaja + 12, ety)); ety += f.Height + 2; }
            }
        }

        /// <summary>
        /// Colors are chosen from ActualThemeVariant inside Render, so a redraw is enough to follow
        /// a theme switch.
        /// </summary>
        private void AlCambiarTema(object? sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Hover is active only with axes; repainting happens only when the pointer moves to a
        /// different sample index.
        /// </summary>
        private void AlMoverPuntero(object? sender, PointerEventArgs e)
        {
            if (!ConEjes) { return; }
            var i = IndiceEn(e.GetPosition(this).X);
            if (i != _cursor) { _cursor = i; InvalidateVisual(); }
        }

        private void AlSalirPuntero(object? sender, PointerEventArgs e)
        {
            // Leaving the control clears the cursor, which also clears a sample set through
            // MostrarDato.
            if (_cursor != -1) { _cursor = -1; InvalidateVisual(); }
        }
    }
}
