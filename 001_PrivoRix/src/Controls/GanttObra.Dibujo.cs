using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls
{
    /// <summary>Diagrama de Gantt (cronograma de la obra). Dibujo propio sobre Control: columna
    /// de tareas a la izquierda; a la derecha una regla de fechas y, por fila, la barra de la
    /// tarea desde su inicio hasta su término con relleno proporcional al % de avance. La barra
    /// va en rojo si la tarea está vencida, en verde si está completa y en azul si va en curso;
    /// las críticas (ruta crítica del CPM) llevan borde ámbar, punteado si hay conflicto. Las
    /// dependencias se dibujan como flechas y una línea marca el día de hoy.</summary>
    public class GanttObra : Control
    {
        public static readonly StyledProperty<GanttDatos?> DatosProperty =
            AvaloniaProperty.Register<GanttObra, GanttDatos?>(nameof(Datos));

        public GanttDatos? Datos
        {
            get => GetValue(DatosProperty);
            set => SetValue(DatosProperty, value);
        }

        private const double AnchoNombre = 230;   // columna de tareas a la izquierda
        private const double AltoFila    = 28;
        private const double AltoRegla   = 26;     // banda de fechas arriba
        private static readonly System.Globalization.CultureInfo Cl =
            System.Globalization.CultureInfo.GetCultureInfo("es-CL");

        static GanttObra()
        {
            AffectsRender<GanttObra>(DatosProperty);
            // The row count sets the height, so new data must re-measure as well as redraw.
            AffectsMeasure<GanttObra>(DatosProperty);
        }

        public GanttObra()
        {
            // Theme brushes are looked up on each render, so a theme change only needs a redraw.
            ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        }

        private IBrush Recurso(string clave, IBrush d) =>
            this.TryFindResource(clave, ActualThemeVariant, out var r) && r is IBrush b ? b : d;

        private static FormattedText Texto(string t, double tam, IBrush c, bool negrita = false) =>
            new(t, Cl, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, negrita ? FontWeight.SemiBold : FontWeight.Normal, FontStretch.Normal),
                tam, c);

        protected override Size MeasureOverride(Size disponible)
        {
            var alto = AltoRegla + (Datos?.Filas.Count ?? 0) * AltoFila + 10;
            // When the width is finite, it is taken as given. When unconstrained, the chart asks
            // for 9 px per day, clamped to 900–6000.
            if (!double.IsInfinity(disponible.Width)) return new Size(disponible.Width, alto);
            var d = Datos;
            var dias = d is { Filas.Count: > 0 }
                ? Math.Max(1, (d.Filas.Max(f => f.Fin) - d.Filas.Min(f => f.Inicio)).TotalDays + 1) : 0;
            return new Size(Math.Clamp(AnchoNombre + dias * 9 + 6, 900, 6000), alto);
        }

        public override void Render(DrawingContext dc)
        {
            // With no rows nothing is drawn, and this also keeps Min/Max below from throwing on an
            // empty list.
            if (Datos is not { Filas.Count: > 0 } d) return;
            var textoFg = Recurso("TextoPrincipal", Brushes.Black);
            var textoTenue = Recurso("TextoTenue", Brushes.Gray);
            var linea = new Pen(Recurso("LineaSuave", Brushes.LightGray), 1);
            // rango: del inicio del plan a su término, ampliado si alguna tarea se sale
            var ini = (d.Inicio ?? d.Filas.Min(f => f.Inicio)).Date;
            var fin = (d.Termino ?? d.Filas.Max(f => f.Fin)).Date;
            if (d.Filas.Min(f => f.Inicio) < ini) ini = d.Filas.Min(f => f.Inicio).Date;
            if (d.Filas.Max(f => f.Fin) > fin) fin = d.Filas.Max(f => f.Fin).Date;
            var dias = Math.Max(1, (fin - ini).TotalDays + 1);
            double x0 = AnchoNombre;
            var ancho = Math.Max(100, Bounds.Width - x0 - 6);
            // Each day gets ancho / dias pixels. For example, 30 days over 600 px gives 20 px per
            // day, measured from ini.
            double X(DateTime dt) => x0 + (dt.Date - ini).TotalDays / dias * ancho;

            // regla de fechas: cada lunes (o cada mes si el rango es grande) + líneas verticales
            bool porMes = dias > 120;
            // The first tick is the first Monday on or after ini, or the first 1st of a month on
            // or after it. For example, a Wednesday start gives (1 − 3 + 7) % 7 = 5 days, and a
            // Monday start gives 0.
            for (var t = porMes ? new DateTime(ini.Year, ini.Month, 1).AddMonths(ini.Day == 1 ? 0 : 1)
                         : ini.AddDays((1 - (int)ini.DayOfWeek + 7) % 7);
                 t <= fin;
                 t = porMes ? t.AddMonths(1) : t.AddDays(7))
            {
                var x = X(t);
                dc.DrawLine(linea, new Point(x, AltoRegla - 4), new Point(x, AltoRegla + d.Filas.Count * AltoFila));
                var et = Texto(t.ToString(porMes ? "MMMM yyyy" : "dd-MM", Cl), 9.5, textoTenue);
                if (x + 2 + et.Width < Bounds.Width) dc.DrawText(et, new Point(x + 2, 4));
            }
            var hoy = DateTime.Today;

            // aristas fin-a-inicio entre tareas: una flecha desde el fin del antecesor hasta el
            // inicio del sucesor, en ámbar si conecta dos críticas.
            if (d.ConRuta)
            {
                // Only rows with a positive Id can be targets. A predecessor Id with no row is
                // skipped below. A duplicate Id makes ToDictionary throw.
                var fila = d.Filas.Select((f, i) => (f, i)).Where(x => x.f.Id > 0)
                    .ToDictionary(x => x.f.Id, x => x.i);
                var flecha = new Pen(new SolidColorBrush(
                    (textoTenue as SolidColorBrush) is { } tb ? tb.Color : Colors.Gray, 0.7), 1.0);
                var flechaCrit = new Pen(new SolidColorBrush(Color.Parse("#D35400"), 0.9), 1.6);
                foreach (var (f, i) in d.Filas.Select((f, i) => (f, i)))
                    foreach (var pred in f.Predecesoras ?? Array.Empty<long>())
                    {
                        if (!fila.TryGetValue(pred, out var ip)) continue;
                        var pf = d.Filas[ip];
                        // Bars end after their Fin day (see x2), so the arrow starts at Fin + 1 to
                        // meet the bar's right edge.
                        var xa = X(pf.Fin.AddDays(1));                     // fin del antecesor
                        var ya = AltoRegla + ip * AltoFila + AltoFila / 2;
                        var xb = X(f.Inicio);                              // inicio del sucesor
                        var yb = AltoRegla + i * AltoFila + AltoFila / 2;
                        var p = (f.Critica && pf.Critica) ? flechaCrit : flecha;
                        // The elbow sits 5 to 10 px right of the predecessor's end and moves left
                        // toward xb − 5 when the successor starts soon, but never left of xa + 5.
                        // With xa = 100 and xb = 108, the elbow is at 105.
                        var quiebre = Math.Max(xa + 5, Math.Min(xb - 5, xa + 10));
                        dc.DrawLine(p, new Point(xa, ya), new Point(quiebre, ya));
                        dc.DrawLine(p, new Point(quiebre, ya), new Point(quiebre, yb));
                        dc.DrawLine(p, new Point(quiebre, yb), new Point(xb, yb));
                        // If the successor starts before the elbow (overlapping tasks), the
                        // arrowhead is flipped so it still points at the successor.
                        var sentido = xb >= quiebre ? 1 : -1;              // punta hacia el sucesor
                        dc.DrawLine(p, new Point(xb, yb), new Point(xb - 4 * sentido, yb - 3));
                        dc.DrawLine(p, new Point(xb, yb), new Point(xb - 4 * sentido, yb + 3));
                    }
            }

            double y = AltoRegla;
            foreach (var f in d.Filas)
            {
                // nombre (truncado a la columna)
                var tNom = Texto(f.Nombre, 11.5, textoFg);
                var nom = f.Nombre;
                // Trims two characters per pass until the name plus ellipsis fits, but never below
                // 4 characters.
                while (tNom.Width > AnchoNombre - 12 && nom.Length > 4)
                { nom = nom[..^2]; tNom = Texto(nom + "…", 11.5, textoFg); }
                dc.DrawText(tNom, new Point(4, y + 7));

                // barra de planificación con su relleno de avance
                var x1 = X(f.Inicio); var x2 = X(f.Fin.AddDays(1));
                // Treats 99.9 % and above as complete so rounded progress values still count as
                // done.
                var col = Color.Parse(f.Fin.Date < hoy && f.Avance < 99.9 ? "#C0392B"   // vencida → rojo
                    : f.Avance >= 99.9 ? "#27AE60" : "#2E86C1");                        // completa / en curso
                var rect = new Rect(x1, y + 6, Math.Max(3, x2 - x1), AltoFila - 12);
                dc.DrawRectangle(new SolidColorBrush(col, 0.22), null, rect, 4, 4);
                dc.DrawRectangle(new SolidColorBrush(col, 0.9), null,
                    new Rect(rect.X, rect.Y, rect.Width * Math.Clamp(f.Avance / 100, 0, 1), rect.Height), 4, 4);
                // marca de ruta crítica: borde ámbar (punteado si hay conflicto)
                if (f.Critica || f.Conflicto)
                    dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse("#D35400"), 1.0), 2,
                        f.Conflicto ? new DashStyle(new double[] { 3, 2 }, 0) : null), rect.Inflate(1), 5, 5);
                // avance + holgura o criticidad a un costado de la barra
                var et = Texto(f.Avance.ToString("0", Cl) + " %"
                    + (f.Holgura is { } hg ? (hg == 0 ? " · crítica" : $" · holgura {hg} d") : ""),
                    9.5, f.Critica ? new SolidColorBrush(Color.Parse("#D35400"), 1.0) : textoFg, true);
                // The label goes right of the bar if it fits inside the control, otherwise to its
                // left.
                dc.DrawText(et, new Point(rect.Right + 4 + et.Width < Bounds.Width
                    ? rect.Right + 4 : rect.X - et.Width - 4, y + 8));

                y += AltoFila;
            }
            // línea de hoy, si cae dentro del rango
            if (hoy >= ini && hoy <= fin)
            {
                // This adds half a day's width, so the line sits in the middle of today's column
                // rather than at its left edge.
                var x = X(hoy) + ancho / dias / 2;
                dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#E67E22"), 1.0), 1.5, new DashStyle(new double[] { 4, 3 }, 0)),
                    new Point(x, AltoRegla - 6), new Point(x, AltoRegla + d.Filas.Count * AltoFila));
                dc.DrawText(Texto("hoy", 9.5, new SolidColorBrush(Color.Parse("#E67E22")), true), new Point(x + 3, AltoRegla + d.Filas.Count * AltoFila - 14));
            }
        }
    }
}
