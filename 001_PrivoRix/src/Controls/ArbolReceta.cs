using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>Un nodo del árbol de la receta: el producto o un insumo, con sus propios insumos si se fabrica.</summary>
public sealed record NodoArbolReceta(string Nombre, string Cantidad, string Costo, bool EsElaborado, IReadOnlyList<NodoArbolReceta> Hijos);

/// <summary>
/// Árbol de requerimientos de produccion: el producto final a la izquierda
/// y, a la derecha, cada insumo y, si éste se fabrica como semielaborado, sus propios insumos.
/// </summary>
public class ArbolReceta : DibujoBase
{
    public static readonly StyledProperty<NodoArbolReceta?> RaizProperty =
        AvaloniaProperty.Register<ArbolReceta, NodoArbolReceta?>(nameof(Raiz));

    const double AnchoNodo = 260, AltoNodo = 48, SepX = 50, SepY = 10;
    public NodoArbolReceta? Raiz { get => GetValue(RaizProperty); set => SetValue(RaizProperty, value); }

    static ArbolReceta()
    {
        AffectsRender<ArbolReceta>(RaizProperty);
        AffectsMeasure<ArbolReceta>(RaizProperty);
    }

    /// <summary>
    /// Each leaf takes one row of the tree, so the leaf count sets the height. The tree must not
    /// contain cycles, or this recursion never ends.
    /// </summary>
    static int Hojas(NodoArbolReceta n) => n.Hijos.Count == 0 ? 1 : n.Hijos.Sum(Hojas);
    static int Niveles(NodoArbolReceta n) => 1 + (n.Hijos.Count == 0 ? 0 : n.Hijos.Max(Niveles));

    protected override Size MeasureOverride(Size disponible)
    {
        var r = Raiz;
        if (r == null) return new Size(300, 60);
        // Each level is a 260 node plus a 50 gap: two levels need 2 × 310 + 20 = 640 wide.
        return new Size(Math.Max(Niveles(r) * (AnchoNodo + 50) + 20, double.IsInfinity(disponible.Width) ? 0 : disponible.Width),
            Hojas(r) * (AltoNodo + 10) + 20);
    }

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        var raiz = Raiz; if (raiz == null) return;
        double fila = 0;
        // The row counter is shared across the whole recursion, so leaves are placed top to bottom
        // in the order they are visited.
        Dibujar(dc, raiz, 0, ref fila);
    }

    // Dibuja el subárbol y devuelve la altura donde quedó el nodo de este nivel (su centralización
    // vertical depende de dónde están sus hijos, que se dibujan primero)
    double Dibujar(DrawingContext dc, NodoArbolReceta n, int nivel, ref double fila)
    {
        double x = SepY + nivel * (AnchoNodo + 50);
        double cy;
        var alturas = new List<double>();
        if (n.Hijos.Count == 0)
        {
            // A leaf takes the next free row: the third row (fila 2) is centred at 10 + 2 × 58 +
            // 24 = 150.
            cy = SepY + fila * (AltoNodo + 10) + AltoNodo / 2;
            fila++;
        }
        else
        {
            foreach (var h in n.Hijos) alturas.Add(Dibujar(dc, h, nivel + 1, ref fila));
            // A parent is centred between its first and last child, so it lines up with the span
            // of its subtree.
            cy = (alturas.First() + alturas.Last()) / 2;
        }

        var caja = new Rect(x, cy - AltoNodo / 2, AnchoNodo, AltoNodo);
        var color = nivel == 0 ? "#0078D4" : (n.EsElaborado ? "#8E44AD" : "#5D6D7E");
        dc.DrawRectangle(Recurso("FondoMiniatura", Brushes.White), new Pen(Pincel(color), 1.5), caja, 8, 8);
        dc.DrawRectangle(Pincel(color), null, new Rect(caja.X, caja.Y, 6, caja.Height), 3, 3);
        dc.DrawText(Cabe(n.Nombre, 11.5, Tinta, AnchoNodo - 18, true), new Point(caja.X + 12, caja.Y + 6));
        var linea = string.Join(" · ", new[] { n.Cantidad, n.Costo }.Where(s => s.Length > 0));
        dc.DrawText(Cabe(linea, 10, Tenue, AnchoNodo - 18), new Point(caja.X + 12, caja.Y + 25));
        Zonas.Add((caja, n.Nombre + "\n" + n.Cantidad + "\n" + n.Costo +
            (n.EsElaborado && nivel > 0 ? "\nSemielaborado: se fabrica con su propia receta" : "")));

        // Conectores ortogonales del nodo padre a sus hijos
        if (alturas.Count > 0)
        {
            var c = new Pen(Tenue, 1.2);
            // The vertical connector runs halfway across the gap, and each child gets a horizontal
            // branch from it.
            double bus = caja.Right + SepX / 2;
            dc.DrawLine(c, new Point(caja.Right, cy), new Point(bus, cy));
            dc.DrawLine(c, new Point(bus, alturas.First()), new Point(bus, alturas.Last()));
            foreach (var h in alturas) dc.DrawLine(c, new Point(bus, h), new Point(caja.Right + SepX, h));
        }
        return cy;
    }
}
