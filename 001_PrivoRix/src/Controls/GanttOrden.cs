using Avalonia;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>Datos del Gantt de una orden: fecha de creación, fecha hasta la que se dibuja y las filas.</summary>
public sealed record GanttOrdenDatos(
    System.DateTime Creada,
    System.DateTime Hasta,
    System.Collections.Generic.IReadOnlyList<GanttOrdenFila> Filas);

/// <summary>Una operación de la orden: su nombre y color, los tramos trabajados (con quién), las marcas
/// del checklist en su momento y el estado en texto.</summary>
public sealed record GanttOrdenFila(
    string Nombre,
    string Color,
    System.Collections.Generic.IReadOnlyList<(System.DateTime Inicio, System.DateTime Fin, string Quien)> Tramos,
    System.Collections.Generic.IReadOnlyList<(System.DateTime Momento, string Que)> Marcas,
    string Estado);

/// <summary>Diagrama de Gantt de la orden de fabricación: una fila por operación con sus tramos
/// y, bajo cada fila, sus marcas en su momento. Solo pintado.</summary>
public class GanttOrden : DibujoBase
{
    public static readonly StyledProperty<GanttOrdenDatos?> DatosProperty =
        AvaloniaProperty.Register<GanttOrden, GanttOrdenDatos?>(nameof(Datos));

    public GanttOrdenDatos? Datos
    {
        get => GetValue(DatosProperty);
        set => SetValue(DatosProperty, value);
    }

    static GanttOrden()
    {
        // Measure is invalidated too, so the control resizes when the number of rows changes.
        AffectsRender<GanttOrden>(DatosProperty);
        AffectsMeasure<GanttOrden>(DatosProperty);
    }

    /// <summary>
    /// Height is the ruler plus one row per operation plus a 30 margin, so three rows give 26 + 3 ×
    /// 34 + 30 = 158; without data it reserves one row. Infinite width falls back to 560.
    /// </summary>
    protected override Size MeasureOverride(Size disponible)
        => new(double.IsInfinity(disponible.Width) ? 560 : disponible.Width,
               AltoRegla + (Datos?.Filas.Count ?? 1) * AltoFila + 30);

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        if (Datos is not { } d) return;
        var ini = d.Creada;
        // Sin rango (o al revés) se dibuja una hora desde la creación.
        var fin = d.Hasta > ini ? d.Hasta : ini.AddHours(1);
        var sc = (ini, fin, ancho: System.Math.Max(40, Bounds.Width - AnchoNombre - 16));
        var guia = new Pen(Guia, 1);
        double alto = AltoRegla + d.Filas.Count * AltoFila;

        // Regla: marcas repartidas en el rango, con la hora (y el día si el rango pasa de un día).
        var largo = fin - ini;
        var formato = largo.TotalDays > 1 ? "dd-MM HH:mm" : "HH:mm";
        int marcas = System.Math.Max(2, System.Math.Min(8, (int)(sc.ancho / 90)));
        for (int k = 0; k <= marcas; k++)
        {
            var t = ini + System.TimeSpan.FromTicks(largo.Ticks / marcas * k);
            double x = Px(t, ref sc);
            dc.DrawLine(guia, new Point(x, AltoRegla - 4), new Point(x, alto));
            var et = Texto(t.ToString(formato, Cl), 9.5, Tenue);
            double ex = System.Math.Min(x - et.Width / 2, Bounds.Width - et.Width - 2);
            dc.DrawText(et, new Point(System.Math.Max(AnchoNombre, ex), 4));
        }

        for (int i = 0; i < d.Filas.Count; i++)
        {
            var f = d.Filas[i];
            double y = AltoRegla + i * AltoFila;
            dc.DrawLine(guia, new Point(0, y + AltoFila), new Point(Bounds.Width, y + AltoFila));
            dc.DrawEllipse(Pincel(f.Color), null, new Point(8, y + 10), 4, 4);
            dc.DrawText(Cabe(f.Nombre, 11.5, Tinta, AnchoNombre - 24, true), new Point(16, y + 3));
            dc.DrawText(Cabe(f.Estado, 9.5, Tenue, AnchoNombre - 24), new Point(16, y + 18));

            // Los tramos trabajados: una barra en el color de la operación.
            foreach (var (desde, hasta, quien) in f.Tramos)
            {
                double x1 = Px(desde < ini ? ini : desde, ref sc), x2 = Px(hasta > fin ? fin : hasta, ref sc);
                var barra = new Rect(x1, y + 5, System.Math.Max(2, x2 - x1), 14);
                dc.DrawRectangle(Pincel(f.Color, 0.85), null, barra, 3, 3);
                Zonas.Add((barra, f.Nombre + "\n" + desde.ToString("dd-MM HH:mm", Cl) + " a " + hasta.ToString("HH:mm", Cl)
                                  + (quien.Length > 0 ? "\n" + quien : "")));
            }
            // Las marcas del checklist, bajo la barra, en su momento.
            foreach (var (momento, que) in f.Marcas)
            {
                double x = Px(momento < ini ? ini : momento > fin ? fin : momento, ref sc);
                var punta = new Rect(x - 4, y + 22, 8, 8);
                dc.DrawGeometry(Pincel(f.Color), new Pen(Superficie, 1), new PolylineGeometry(new[]
                    { new Point(x, y + 22), new Point(x + 4, y + 26), new Point(x, y + 30), new Point(x - 4, y + 26) }, true));
                Zonas.Add((punta, momento.ToString("dd-MM HH:mm", Cl) + "\n" + que));
            }
        }
    }

    private const double AnchoNombre = 150;
    private const double AltoFila = 34;
    private const double AltoRegla = 26;

    /// <summary>
    /// Linear map from time to x after the name column: the midpoint of the range lands at 150 +
    /// ancho / 2.
    /// </summary>
    private static double Px(System.DateTime t, ref (System.DateTime ini, System.DateTime fin, double ancho) sc)
        => AnchoNombre + (t - sc.ini).TotalMinutes / (sc.fin - sc.ini).TotalMinutes * sc.ancho;
}
