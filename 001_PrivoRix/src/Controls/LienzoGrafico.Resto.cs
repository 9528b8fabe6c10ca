using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

/// <summary>El dibujo de cada tipo de gráfico, las columnas y barras, y la punta al pasar el mouse.</summary>
public partial class LienzoGrafico
{
    public override void Render(DrawingContext ctx)
    {
        _zonas.Clear();
        var g = Fuente;
        var w = Bounds.Width;
        var h = Bounds.Height;
        if (g is null || w <= 0 || h <= 0) return;
        // Fondo transparente: el mouse pega en todo el control y la punta aparece.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        if (g.Series.Count == 0 || !g.HayDatos)
        {
            var vacio = Texto("Sin datos para mostrar", 11, Tenue);
            ctx.DrawText(vacio, new Point((w - vacio.Width) / 2, (h - vacio.Height) / 2));
            return;
        }

        var esTorta = g.Tipo is TipoGrafico.Torta or TipoGrafico.Dona;
        // Sin lugar para ejes y rótulos queda la miniatura: la primera serie, sin escala.
        if (!esTorta && (w < 160 || h < 110))
        {
            DibujarChispa(ctx, g, new Rect(2, 2, System.Math.Max(1, w - 4), System.Math.Max(1, h - 4)));
            return;
        }

        var area = new Rect(0, 0, w, h);
        if (g.ConLeyenda)
        {
            if (g.LadoLeyenda == LadoLeyenda.Derecha)
                area = DibujarLeyendaDerecha(ctx, g, w, h);
            else if (g.LeyendaAbajo)
                area = DibujarLeyendaAbajo(ctx, g, w, h);
            else
            {
                var alto = DibujarLeyenda(ctx, g, w);
                area = new Rect(0, alto, w, System.Math.Max(40, h - alto));
            }
        }

        switch (g.Tipo)
        {
            case TipoGrafico.Torta:
                DibujarTorta(ctx, g, area, false);
                break;
            case TipoGrafico.Dona:
                DibujarTorta(ctx, g, area, true);
                break;
            case TipoGrafico.Linea:
                DibujarLinea(ctx, g, area, false);
                break;
            case TipoGrafico.Area:
                DibujarLinea(ctx, g, area, true);
                break;
            case TipoGrafico.BarrasHorizontales:
                DibujarBarrasHorizontales(ctx, g, area);
                break;
            default:
                DibujarColumnas(ctx, g, area);
                break;
        }
    }

    // ----------------------------------------------------------- columnas --

    /// <summary>
    /// Columnas verticales: una serie, varias lado a lado, o apiladas. Las series marcadas
    /// ComoLinea van como línea encima de las columnas.
    /// </summary>
    private void DibujarColumnas(DrawingContext ctx, Grafico g, Rect area)
    {
        var (trazo, min, max) = Ejes(ctx, g, area);
        var n = g.Series.Max(s => s.Valores.Count);
        if (n == 0) return;

        var hueco = trazo.Width / n;
        double X(int i) => trazo.X + hueco * (i + 0.5);
        double Y(double v) => trazo.Bottom - (v - min) / (max - min) * trazo.Height;
        var yCero = Y(System.Math.Max(min, 0));

        var barras = Enumerable.Range(0, g.Series.Count).Where(s => !g.Series[s].ComoLinea).ToList();
        var apiladas = g.Tipo is TipoGrafico.BarrasApiladas or TipoGrafico.ColumnasApiladas && barras.Count > 1;

        if (apiladas)
        {
            var ancho = System.Math.Max(2, hueco * 0.62);
            for (var i = 0; i < n; i++)
            {
                double arriba = 0, abajo = 0;
                foreach (var s in barras)
                {
                    var serie = g.Series[s];
                    var v = i < serie.Valores.Count ? serie.Valores[i] : 0;
                    if (double.IsNaN(v) || v == 0) continue;
                    // Los positivos suben desde el cero y los negativos bajan, cada uno sobre su pila.
                    double desde = v > 0 ? arriba : abajo;
                    double hasta = desde + v;
                    if (v > 0) arriba = hasta; else abajo = hasta;
                    var y0 = Y(desde);
                    var y1 = Y(hasta);
                    var r = new Rect(X(i) - ancho / 2, System.Math.Min(y0, y1), ancho, System.Math.Max(1, System.Math.Abs(y1 - y0)));
                    Columna(ctx, serie, i, r);
                    _zonas.Add((r, g.Tooltip(s, i)));
                }
                // El total de la pila, encima.
                if (!g.SinValoresEnBarras && arriba > 0)
                    RotuloSobre(ctx, g.Corto(arriba), X(i), Y(arriba), hueco);
            }
        }
        else if (barras.Count > 0)
        {
            // Varias series: una al lado de la otra dentro del hueco de cada categoría.
            var grupo = hueco * (barras.Count > 1 ? 0.8 : 0.62);
            var ancho = System.Math.Max(1.5, grupo / barras.Count);
            for (var i = 0; i < n; i++)
            {
                for (var k = 0; k < barras.Count; k++)
                {
                    var s = barras[k];
                    var serie = g.Series[s];
                    var v = i < serie.Valores.Count ? serie.Valores[i] : 0;
                    if (double.IsNaN(v)) continue;
                    var yv = Y(v);
                    var x = X(i) - grupo / 2 + ancho * k;
                    var r = new Rect(x, System.Math.Min(yv, yCero), ancho, System.Math.Abs(yCero - yv));
                    if (r.Height > 0) Columna(ctx, serie, i, r);
                    // La zona cubre todo el alto del trazo: una columna baja también se alcanza.
                    _zonas.Add((new Rect(x, trazo.Y, System.Math.Max(4, ancho), trazo.Height), g.Tooltip(s, i)));
                    if (!g.SinValoresEnBarras && v != 0)
                        RotuloSobre(ctx, g.Corto(v), x + ancho / 2, v >= 0 ? yv : yv + 14, ancho + 6);
                }
            }
        }

        // Las series de línea, encima de las columnas y centradas en cada categoría.
        for (var s = 0; s < g.Series.Count; s++)
            if (g.Series[s].ComoLinea)
                DibujarTrazo(ctx, g, s, trazo, n, X, Y, false, yCero);

        DibujarReferencia(ctx, g, trazo, Y);
        EtiquetasX(ctx, g, trazo, n, X);
    }

    /// <summary>Una columna con el color de su punto y, si la serie lo pide, su borde.</summary>
    private static void Columna(DrawingContext ctx, SerieGrafico serie, int i, Rect r)
    {
        var borde = serie.ColorBorde is { Length: > 0 } cb ? new Pen(Pincel(cb), 1) : null;
        var radio = System.Math.Min(2.5, r.Width / 4);
        ctx.DrawRectangle(Pincel(serie.ColorDe(i)), borde, r, radio, radio);
    }

    /// <summary>El valor sobre una columna, solo si cabe en el ancho que tiene.</summary>
    private void RotuloSobre(DrawingContext ctx, string texto, double centroX, double y, double anchoMax)
    {
        var t = Texto(texto, 9, Tenue);
        if (t.Width > anchoMax) return;
        ctx.DrawText(t, new Point(centroX - t.Width / 2, y - t.Height - 1));
    }

    // ------------------------------------------------------ barras horizontales --

    /// <summary>Barras horizontales: el rótulo de cada categoría a la izquierda y el valor al final de la barra.</summary>
    private void DibujarBarrasHorizontales(DrawingContext ctx, Grafico g, Rect area)
    {
        var barras = Enumerable.Range(0, g.Series.Count).Where(s => !g.Series[s].ComoLinea).ToList();
        var n = g.Series.Max(s => s.Valores.Count);
        if (n == 0 || barras.Count == 0) return;

        var valores = barras.SelectMany(s => g.Series[s].Valores).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).ToList();
        var max = TechoRedondo(System.Math.Max(0, valores.Max()));
        var min = valores.Min() < 0 ? -TechoRedondo(-valores.Min()) : 0;
        if (System.Math.Abs(max - min) < 0.0001) max = min + 1;

        // Los rótulos de la izquierda ocupan lo que necesitan, hasta un tercio del ancho.
        var anchoRotulo = System.Math.Min(area.Width / 3,
            Enumerable.Range(0, n).Select(i => i < g.Etiquetas.Count ? Medir(g.Etiquetas[i], 10) : 0).DefaultIfEmpty(0).Max() + 8);
        // A la derecha queda aire para el valor de la barra más larga.
        var reservaValor = g.SinValoresEnBarras ? MargenDer : System.Math.Max(MargenDer, Medir(g.Corto(max), 9.5) + 10);
        var trazo = new Rect(area.X + anchoRotulo + 6, area.Y + MargenSup,
            System.Math.Max(MargenSup, area.Width - anchoRotulo - 6 - reservaValor),
            System.Math.Max(MargenSup, area.Height - MargenSup - 20));

        double X(double v) => trazo.X + (v - min) / (max - min) * trazo.Width;
        var xCero = X(0);

        // Cinco guías verticales con su valor al pie.
        var guia = new Pen(Guia, 1) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
        for (var k = 0; k <= 4; k++)
        {
            var v = min + (max - min) * k / 4;
            var x = X(v);
            ctx.DrawLine(guia, new Point(x, trazo.Y), new Point(x, trazo.Bottom));
            var rot = Texto(g.Corto(v), 9, Tenue);
            ctx.DrawText(rot, new Point(x - rot.Width / 2, trazo.Bottom + 4));
        }

        var fila = trazo.Height / n;
        var grueso = System.Math.Min(26, fila * 0.68);
        var cadaUna = grueso / barras.Count;
        for (var i = 0; i < n; i++)
        {
            var yFila = trazo.Y + fila * i;
            var nombre = i < g.Etiquetas.Count ? g.Etiquetas[i] : "";
            if (nombre.Length > 0 && fila >= 9)
            {
                var t = Texto(Recortar(nombre, anchoRotulo, 10), 10, Tenue);
                ctx.DrawText(t, new Point(trazo.X - 6 - t.Width, yFila + (fila - t.Height) / 2));
            }
            for (var k = 0; k < barras.Count; k++)
            {
                var s = barras[k];
                var serie = g.Series[s];
                var v = i < serie.Valores.Count ? serie.Valores[i] : 0;
                if (double.IsNaN(v)) continue;
                var y = yFila + (fila - grueso) / 2 + cadaUna * k;
                var xv = X(v);
                var r = new Rect(System.Math.Min(xv, xCero), y, System.Math.Abs(xv - xCero), cadaUna);
                if (r.Width > 0) Columna(ctx, serie, i, r);
                _zonas.Add((new Rect(trazo.X, y, trazo.Width, System.Math.Max(4, cadaUna)), g.Tooltip(s, i)));
                if (!g.SinValoresEnBarras && v != 0 && cadaUna >= 8)
                {
                    var t = Texto(g.Corto(v), 9.5, Tinta);
                    var xt = v >= 0 ? xv + 4 : xv - 4 - t.Width;
                    ctx.DrawText(t, new Point(xt, y + (cadaUna - t.Height) / 2));
                }
            }
        }
    }

    // ------------------------------------------------------------- la punta --

    /// <summary>Al pasar el mouse, la punta dice el dato de la zona que hay debajo.</summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        string? texto = null;
        // La última zona agregada es la que quedó dibujada encima.
        for (var i = _zonas.Count - 1; i >= 0 && texto == null; i--)
            if (_zonas[i].Zona.Contains(p)) texto = _zonas[i].Texto;
        if (!Equals(ToolTip.GetTip(this), texto))
            ToolTip.SetTip(this, texto);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        ToolTip.SetTip(this, null);
    }
}
