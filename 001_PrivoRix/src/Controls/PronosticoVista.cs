/*
 * Draws weekly bars for up to the last 52 weeks of real demand, followed by the forecast weeks.
 * Each forecast bar can sit over a band of ± its test error. One x slot per week is shared by
 * history and forecast, and a dashed "Hoy" line marks where the forecast begins. Render also
 * rebuilds Zonas with one rectangle-and-text pair per week.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>Un dibujo de Avalonia para el pronóstico de la demanda. — PronosticoVista.cs</summary>
public class PronosticoVista : DibujoBase
{
    public static readonly StyledProperty<PronosticoService.Vista?> DatosProperty =
        AvaloniaProperty.Register<PronosticoVista, PronosticoService.Vista?>(nameof(Datos));

    /// <summary>Historia real + pronóstico semanal del producto elegido.</summary>
    public PronosticoService.Vista? Datos
    {
        get => GetValue(DatosProperty);
        set => SetValue(DatosProperty, value);
    }

    static PronosticoVista() =>
        AffectsRender<PronosticoVista>(DatosProperty);

    protected override Size MeasureOverride(Size disponible) =>
        new(double.IsInfinity(disponible.Width) ? 600 : disponible.Width,
            double.IsInfinity(disponible.Height) ? 280 : disponible.Height);

    /// <summary>Las barras de las semanas pasadas y las de la proyección.</summary>
    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        var d = Datos;
        if (d is null)
        {
            dc.DrawText(Texto("Elige un producto de la lista.", 12, Tenue), new Point(8, 10));
            return;
        }

        const double izquierda = 52, derecha = 14, arriba = 26, abajo = 26;
        // Las últimas 52 semanas de historia.
        double[] todas = d.Historia.Valores;
        // d0 is the offset of the first shown week, so Historia.Semana(d0 + i) still finds the
        // right date for the trimmed array.
        int d0 = Math.Max(0, todas.Length - 52);
        double[] real = todas.Skip(d0).ToArray();
        double[] pron = d.R.Semanas;
        int total = real.Length + pron.Length;
        if (total == 0) return;

        double w = Math.Max(40, Bounds.Width - izquierda - derecha);
        double h = Math.Max(60, Bounds.Height - arriba - abajo);
        // ErrorPct is a percentage, turned here into a fraction; null counts as no error and
        // disables the bands.
        double err = (d.R.ErrorPct ?? 0) / 100;
        // The top of the scale includes the upper edge of the error band and is at least 1e-9 to
        // avoid dividing by zero; e.g. real peak 100 with forecast 90 and 20% error gives 108.
        double max = Math.Max(1e-9, Math.Max(real.DefaultIfEmpty(0).Max(),
                                              pron.DefaultIfEmpty(0).Max() * (1 + err)));
        double Y(double v) => arriba + h - v / max * h;
        // Y captures max as a variable, so this 10% headroom applies to every later call; 108
        // becomes 118.8.
        max *= 1.1;
        // Every week, real or forecast, gets an equal slot of w / total.
        double paso = w / total;

        var fino = new Pen(Guia, 1);
        for (int k = 0; k <= 4; k++)
        {
            double v = max * k / 4;
            dc.DrawLine(fino, new Point(izquierda, Y(v)), new Point(izquierda + w, Y(v)));
            var et = Texto(v.ToString(v >= 10 ? "#,##0" : "0.#", Cl), 9.5, Tenue);
            dc.DrawText(et, new Point(izquierda - et.Width - 4, Y(v) - 7));
        }

        var gris = Pincel(Oscuro ? "#8A8F98" : "#9AA0A6", 0.85);
        for (int i = 0; i < real.Length; i++)
        {
            double x = izquierda + i * paso;
            double altura = real[i] / max * h;
            // Bars under 0.3 px are skipped, but their week still gets a hover region.
            if (altura > 0.3)
                dc.DrawRectangle(gris, null,
                    new Rect(x + paso * 0.12, arriba + h - altura, Math.Max(1, paso * 0.76), altura),
                    1.5, 1.5);
            var fecha = d.Historia.Semana(d0 + i);
            Zonas.Add((new Rect(x, arriba, paso, h),
                $"Semana del {fecha:dd-MM-yyyy}\nReal: {real[i].ToString("#,##0.##", Cl)} {d.Unidad}".TrimEnd()));
        }

        // La línea de "hoy": donde empieza la proyección.
        double xHoy = izquierda + real.Length * paso;
        dc.DrawLine(new Pen(Tinta, 1.2, new DashStyle(new[] { 4.0, 3 }, 0)),
            new Point(xHoy, arriba - 6), new Point(xHoy, arriba + h));
        dc.DrawText(Texto("Hoy", 10, Tinta, true), new Point(xHoy + 4, arriba - 20));

        // Forecast weeks are dated from PronosticoService.Lunes(DateTime.Today) in steps of seven
        // days.
        DateTime lunes = PronosticoService.Lunes(DateTime.Today);
        for (int i = 0; i < pron.Length; i++)
        {
            double x = izquierda + (real.Length + i) * paso;
            double v = pron[i];
            // La banda del intervalo primero (si hay), y la barra encima.
            if (err > 0 && v > 0)
            {
                // The lower edge is clamped at zero so the band never goes below the axis.
                double yAlto = Y(v * (1 + err)), yBajo = Y(Math.Max(0, v * (1 - err)));
                dc.DrawRectangle(Pincel("#0078D4", Oscuro ? 0.22 : 0.14), null,
                    new Rect(x + paso * 0.05, yAlto, Math.Max(1, paso * 0.9), yBajo - yAlto));
            }
            double altura = v / max * h;
            if (altura > 0.3)
                dc.DrawRectangle(Pincel("#0078D4", 0.90), null,
                    new Rect(x + paso * 0.12, arriba + h - altura, Math.Max(1, paso * 0.76), altura),
                    1.5, 1.5);
            Zonas.Add((new Rect(x, arriba, paso, h),
                $"Semana del {lunes.AddDays(7 * i):dd-MM-yyyy}\nPronóstico: {v.ToString("#,##0.##", Cl)} {d.Unidad}".TrimEnd()
                + (err > 0 ? $"\nError de prueba ± {(err * 100).ToString("0", Cl)} %" : "")));
        }

        // Los meses bajo la barra: uno por cada mes que toca el campo.
        int mesAnt = -1;
        for (int i = 0; i < real.Length; i++)
        {
            var fecha = d.Historia.Semana(d0 + i);
            if (fecha.Month == mesAnt) continue;
            mesAnt = fecha.Month;
            // A first week past day 7 belongs to a month only partly shown, so it gets no label;
            // January labels also carry the year.
            if (i == 0 && fecha.Day > 7) continue;   // el mes que recién empieza a entrar
            var mt = Texto(Cl.DateTimeFormat.GetAbbreviatedMonthName(fecha.Month).TrimEnd('.')
                           + (fecha.Month == 1 ? " " + fecha.ToString("yy") : ""), 9, Tenue);
            // A label is drawn only if it ends before the Hoy line, so it never overlaps "Próximas
            // semanas".
            if (izquierda + i * paso + mt.Width < xHoy - 2)
                dc.DrawText(mt, new Point(izquierda + i * paso, arriba + h + 6));
        }
        dc.DrawText(Texto("Próximas semanas", 9.5, Pincel("#0078D4"), true), new Point(xHoy + 4, arriba + h + 6));

        // TrimEnd removes the trailing " · " when Unidad is empty.
        dc.DrawText(Texto(("Real (gris) y pronóstico (azul, con la franja de su error de prueba) · " + d.Unidad)
                          .TrimEnd(' ', '·'), 10, Tenue), new Point(izquierda, 4));
    }
}
