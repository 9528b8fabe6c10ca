/*
 * Draws a vertical production flowchart from a FlujoDatos. It stacks a title, a start terminal, an
 * optional materials input, one box per step, an end terminal and a legend. Steps with controls
 * get a quality decision diamond, the document where results are recorded, and a loop back to the
 * step. MeasureOverride adds up the same heights that Render advances y through, so the two must
 * change together. Render rebuilds Zonas on every pass, pairing each shape with its tooltip text.
 * Shapes are drawn by name through FigurasIsoGeo, and the legend lists only the names this diagram
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>
/// Diagrama de flujo de producción que sigue los símbolos de flujo normados por
/// ISO 5807.
/// </summary>
public partial class Flujograma : DibujoBase
{
    public static readonly StyledProperty<FlujoDatos?> DatosProperty =
        AvaloniaProperty.Register<Flujograma, FlujoDatos?>(nameof(Datos));

    /// <summary>
    /// AnchoCaja 340 pairs with the cx - 170 offset that centers step boxes, and AnchoRombo 190
    /// pairs with cx - 95 for the diamond.
    /// </summary>
    const double AnchoCaja = 340, Flecha = 34, AltoRombo = 70, AnchoRombo = 190, AnchoDoc = 190, AltoEntrada = 44, AltoLeyenda = 70;

    public FlujoDatos? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

    static Flujograma()
    {
        AffectsRender<Flujograma>(DatosProperty);
        AffectsMeasure<Flujograma>(DatosProperty);
    }

    /// <summary>
    /// A 50 header plus 15 per task up to 8, plus one more line for the overflow note; 10 tasks
    /// give 50 + 120 + 15 = 185.
    /// </summary>
    static double AltoCaja(PasoFlujo p) => 50 + Math.Min(p.Tareas.Count, 8) * 15 + (p.Tareas.Count > 8 ? 15 : 0);
    /// <summary>
    /// A 26 header, 14 per control up to 5, 14 for the overflow note and 8 of padding; 3 controls
    /// give 26 + 42 + 8 = 76.
    /// </summary>
    static double AltoDoc(PasoFlujo p) => 26 + Math.Min(p.Controles.Count, 5) * 14 + (p.Controles.Count > 5 ? 14 : 0) + 8;
    /// <summary>
    /// The block is never shorter than the 70-high diamond; 3 controls give max(70, 76) = 76.
    /// </summary>
    static double AltoControl(PasoFlujo p) => Math.Max(70, AltoDoc(p));  // el rombo de decisión y el documento que lo acompaña

    protected override Size MeasureOverride(Size disponible)
    {
        var d = Datos; if (d == null) return new Size(400, 80);
        // 108 = 10 top margin + 30 title + 34 start terminal + 34 arrow, the same advance Render
        // makes before the materials.
        double alto = 108;
        // AltoEntrada 44 plus one arrow of 34.
        if (d.Materiales.Length > 0) alto += 78;
        // Mirrors the Render loop: box plus arrow, plus the control block and its arrow when the
        // step has controls.
        foreach (var p in d.Pasos) alto += AltoCaja(p) + Flecha + (p.Controles.Count > 0 ? AltoControl(p) + Flecha : 0);
        // 58 matches Render's advance past the end terminal.
        alto += 58 + AltoLeyenda;
        // El callout del condicional que cierra hacia atrás ocupa su propia columna a la derecha
        return new Size(Math.Max(780, double.IsInfinity(disponible.Width) ? 0 : disponible.Width), alto);
    }

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        var d = Datos;
        if (d == null) return;
        // The axis stays at least 390 so the document, whose left edge is cx - 311, does not start
        // at a negative x.
        double cx = Math.Max(390, Bounds.Width / 2);
        var linea = new Pen(Tenue, 1.6);
        var fondo = Recurso("FondoMiniatura", Brushes.White);
        // Flecha hacia abajo por el eje, de y1 a y2, con su punta.
        void Flecha1(double y1, double y2)
        {
            // The shaft stops 6 short so the 8-high triangular head covers its end.
            dc.DrawLine(linea, new Point(cx, y1), new Point(cx, y2 - 6));
            dc.DrawGeometry(Tenue, null, new PolylineGeometry(new[] {
                new Point(cx - 5, y2 - 8), new Point(cx + 5, y2 - 8), new Point(cx, y2) }, true));
        }

        double y = 10;
        dc.DrawText(Texto(d.Titulo, 15, Tinta, bold: true), new Point(cx - Texto(d.Titulo, 15, Tinta, bold: true).Width / 2, y));
        y += 30;
        Terminal(dc, cx, y, d.Inicio, "#107C10");
        // The terminal takes one Flecha of height and the arrow another, giving the 108 counted in
        // MeasureOverride.
        y += Flecha;
        Flecha1(y, y + Flecha);
        y += Flecha;

        // La lista de materiales entra al proceso como uno más de los documentos
        if (d.Materiales.Length > 0)
        {
            var r = new Rect(cx - 170, y, AnchoCaja, AltoEntrada);
            FigurasIsoGeo.Dibujar(dc, "DATOS", r, Pincel("#8E44AD", .12), new Pen(Pincel("#8E44AD"), 1.6));
            var fmt = Cabe("Entran los materiales", 12.5, Tinta, 280, true);
            dc.DrawText(fmt, new Point(cx - fmt.Width / 2, y + 6));
            var fm = Cabe(d.Materiales, 10.5, Tenue, 280);
            dc.DrawText(fm, new Point(cx - fm.Width / 2, y + 24));
            y += AltoEntrada;
            Flecha1(y, y + Flecha);
            y += Flecha;
        }

        int n = 0;
        // Las figuras que realmente aparecen en este diagrama: la leyenda sólo lista esas
        var usadas = new HashSet<string> { "TERMINAL" };
        if (d.Materiales.Length > 0) usadas.Add("DATOS");
        foreach (var p in d.Pasos)
        {
            n++;
            double alto = AltoCaja(p);
            var r = new Rect(cx - 170, y, AnchoCaja, alto);
            // Los procesos normales son rectángulos; los que se hacen afuera, un rectángulo con las líneas del proceso predefinido
            string figura = p.Externo ? "PREDEFINIDO" : "PROCESO";
            usadas.Add(figura);
            FigurasIsoGeo.Dibujar(dc, figura, r, fondo, new Pen(Pincel(p.Color), 1.6));
            // The predefined-process shape has inner side lines, so its content moves 22 right
            // instead of 12.
            double nudge = p.Externo ? 22 : 12;
            dc.DrawEllipse(Pincel(p.Color), null, new Point(r.X + nudge + 4, r.Y + 16), 4, 4);
            dc.DrawText(Cabe($"{n}. {p.Nombre}", 13.5, Tinta, 290, true), new Point(r.X + nudge + 14, r.Y + 8));
            // Empty center or time values are skipped; if both are empty, a placeholder is shown
            // instead.
            var linea2 = string.Join(" · ", new[] { p.Centro, p.Tiempo }.Where(s => s.Length > 0));
            dc.DrawText(Cabe(linea2.Length > 0 ? linea2 : "Sin máquina ni tiempo estándar", 10.5, Tenue, 290),
                new Point(r.X + nudge + 14, r.Y + 27));
            // Tasks start 44 below the box top, under the two header lines.
            double ty = r.Y + AltoEntrada;
            // Only 8 tasks are drawn, matching the height from AltoCaja.
            foreach (var t in p.Tareas.Take(8))
            {
                dc.DrawText(Cabe(t, 10.5, Tinta, 290), new Point(r.X + nudge + 18, ty));
                ty += 15;
            }
            if (p.Tareas.Count > 8) dc.DrawText(Texto($"… y {p.Tareas.Count - 8} más", 10, Tenue), new Point(r.X + nudge + 18, ty));
            // The tooltip shows up to 20 tasks, more than the box itself.
            Zonas.Add((r, p.Nombre + "\n" + linea2 + "\n" + string.Join("\n", p.Tareas.Take(20))));

            y += alto;

            // El control de calidad es un condicional que se repite hasta aprobar, con su documento al lado
            if (p.Controles.Count > 0)
            {
                usadas.Add("DECISION");
                usadas.Add("DOCUMENTO");
                Flecha1(y, y + Flecha);
                y += Flecha;
                // cy is the middle of the control block, so with a tall document the 70-high
                // diamond sits centered beside it.
                double hc = AltoControl(p), cy = y + hc / 2;
                var rombo = new Rect(cx - 95, cy - AltoRombo / 2, AnchoRombo, AltoRombo);
                FigurasIsoGeo.Dibujar(dc, "DECISION", rombo, new SolidColorBrush(Col("#B25E00"), .14), new Pen(Pincel("#B25E00"), 1.6));
                var tRombo = Texto("¿Pasa el control?", 11, Tinta, bold: true);
                dc.DrawText(tRombo, new Point(cx - tRombo.Width / 2, cy - tRombo.Height / 2));
                Zonas.Add((rombo, "Control de calidad:\n" + string.Join("\n", p.Controles)));

                // The document sits 26 left of the diamond and is vertically centered on the same
                // cy.
                var dr = new Rect(rombo.X - 26 - AnchoDoc, cy - AltoDoc(p) / 2, AnchoDoc, AltoDoc(p));
                FigurasIsoGeo.Dibujar(dc, "DOCUMENTO", dr, fondo, new Pen(Pincel("#B25E00"), 1.3));
                dc.DrawLine(new Pen(Tenue, 1.2, new DashStyle(new[] { 3d, 3d }, 0)), new Point(dr.Right, cy), new Point(rombo.X, cy));
                dc.DrawText(Texto("Se registra", 10, Tenue, bold: true), new Point(dr.X + 8, dr.Y + 6));
                double ny = dr.Y + 22;
                foreach (var t in p.Controles.Take(5)) { dc.DrawText(Cabe("• " + t, 10, Tinta, AnchoDoc - 16), new Point(dr.X + 8, ny)); ny += 14; }
                if (p.Controles.Count > 5) dc.DrawText(Texto($"… y {p.Controles.Count - 5} más", 9.5, Tenue), new Point(dr.X + 8, ny));
                Zonas.Add((dr, "Se registra:\n" + string.Join("\n", p.Controles)));

                // Negativa: vuelve a hacerse el mismo proceso, por la derecha
                var salDer = new Point(rombo.Right, cy);
                // The return column is 40 right of the box edge, outside the 340-wide column, so
                // the line passes no box.
                double split = cx + AnchoCaja / 2 + 40;
                dc.DrawLine(linea, salDer, new Point(split, salDer.Y));
                // The loop climbs to the middle of this step's box r, and the arrowhead then
                // points left into its right edge.
                dc.DrawLine(linea, new Point(split, salDer.Y), new Point(split, r.Y + r.Height / 2));
                dc.DrawLine(linea, new Point(split, r.Y + r.Height / 2), new Point(r.Right + 6, r.Y + r.Height / 2));
                dc.DrawGeometry(Tenue, null, new PolylineGeometry(new[] {
                    new Point(r.Right + 8, r.Y + r.Height / 2 - 5), new Point(r.Right + 8, r.Y + r.Height / 2 + 5), new Point(r.Right, r.Y + r.Height / 2) }, true));
                dc.DrawText(Texto("No → se repite", 10, Pincel("#D13438"), true), new Point(salDer.X + 6, salDer.Y - 16));
                // y moves past the whole control block before the Sí label and the next arrow are
                // drawn.
                y += hc;
                dc.DrawText(Texto("Sí", 10, Pincel("#107C10"), true), new Point(cx + 6, y + 4));
            }
            Flecha1(y, y + Flecha);
            y += Flecha;
        }
        Terminal(dc, cx, y, d.Fin, "#0078D4");
        y += 58;

        // Leyenda: una figura por símbolo que realmente se usa
        var leyenda = FigurasIso.Leyenda.Where(l => usadas.Contains(l.Forma)).ToList();
        double anchoLeyenda = 196;
        // Entries per row depend on the width, with at least 1; a width of 780 gives (760 / 196) =
        // 3.
        int cadaFila = Math.Max(1, (int)((Bounds.Width - 20) / anchoLeyenda));
        dc.DrawText(Texto("Figuras (norma ISO 5807)", 10.5, Tenue, bold: true), new Point(10, y));
        for (int i = 0; i < leyenda.Count; i++)
        {
            // The index gives the column and row, with rows 24 apart; with 3 per row, i = 4 lands
            // at lx = 206 and ly = y + 42.
            double lx = 10 + (i % cadaFila) * anchoLeyenda, ly = y + 18 + (i / cadaFila) * 24;
            FigurasIsoGeo.Dibujar(dc, leyenda[i].Forma, new Rect(lx, ly, 30, 18), Superficie, new Pen(Tenue, 1.2));
            dc.DrawText(Cabe($"{leyenda[i].Nombre}: {leyenda[i].Significa}", 9.5, Tinta, anchoLeyenda - 40), new Point(lx + 36, ly + 2));
        }
    }

    /// <summary>
    /// A pill sized to the text plus 22 on each side, centered on cx; it spans y - 2 to y + 28, and
    /// the text is centered at y + 13.
    /// </summary>
    void Terminal(DrawingContext dc, double cx, double y, string texto, string color)
    {
        var fmt = Texto(texto, 12, Brushes.White, bold: true);
        var r = new Rect(cx - fmt.Width / 2 - 22, y - 2, fmt.Width + 44, 30);
        FigurasIsoGeo.Dibujar(dc, "TERMINAL", r, Pincel(color), null);
        dc.DrawText(fmt, new Point(cx - fmt.Width / 2, y + 13 - fmt.Height / 2));
    }
}
