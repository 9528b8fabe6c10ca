using System;
using System.Collections.Generic;

namespace PrivoRix.Services;

/// <summary>
/// Geometría de las figuras normalizadas del editor de recetas.
///
/// Se calcula en C#, puro, para poder probarlo en la suite sin abrir una
/// ventana: el editor solo la dibuja. Así el "contorno" de cada figura —la
/// parte que da el significado— queda separado del color y de la interfaz.
///
/// Las figuras siguen la norma: Terminal (óvalo), Pre-definido (rectángulo
/// con barras laterales), Proceso (rectángulo), Decisión (rombo), Documento
/// (rectángulo que termina en ondas) y los conectores entre páginas.
/// </summary>
public static class FigurasIso
{
  public const string Terminal = "TERMINAL";
  public const string Datos = "DATOS";       // entrada
  public const string Proceso = "PROCESO";   // hecho en la propia planta
  public const string Predefinido = "PREDEFINIDO";
  public const string Decision = "DECISION";
  public const string Documento = "DOCUMENTO";
  public const string Conector = "CONECTOR";

  /// <summary>
  /// Contorno de la figura como serie de tramos: Mover (M), Línea (L), curva
  /// de Bézier (C, con su control en cada punta) y cerrar (Z). Coordenadas
  /// absolutas: x, y = esquina superior izquierda, w, h = tamaño.
  ///
  /// El óvalo se pinta con semicírculos —cuatro cuartos de círculo en curvas
  /// de Bézier—, no con una elipse rellena.
  /// </summary>
  public static List<Tramo> Contorno(string figura, double x, double y, double w, double h)
  {
    var p = new List<Tramo>();
    void Mover(double a, double b) => p.Add(new Tramo('M', [a, b]));
    void Linea(double a, double b) => p.Add(new Tramo('L', [a, b]));
    void Curva(double c1x, double c1y, double c2x, double c2y, double fx, double fy) => p.Add(new Tramo('C', [c1x, c1y, c2x, c2y, fx, fy]));
    void Cerrar() => p.Add(new Tramo('Z', []));
    switch (figura)
    {
      case Terminal:
        {
          // Óvalo: las cabezas son semicírculos de radio la mitad del lado menor.
          var r = Math.Min(h / 2, w / 2);
          // 0.5523 is the Bézier handle length, as a fraction of the radius, that makes one cubic
          // curve approximate a quarter circle; Conector uses the same value.
          const double k = 0.5523;            // cuarto de circunferencia con una curva
          Mover(x + r, y);
          Linea(x + w - r, y);
          Curva(x + w - r + k * r, y, x + w, y + r - k * r, x + w, y + r);
          Curva(x + w, y + h - r + k * r, x + w - r + k * r, y + h, x + w - r, y + h);
          Linea(x + r, y + h);
          Curva(x + r - k * r, y + h, x, y + h - r + k * r, x, y + h - r);
          Curva(x, y + r - k * r, x + r - k * r, y, x + r, y);
          Cerrar();
          break;
        }
      case Datos:
        {
          // La entrada: un paralelogramo.
          var b = Math.Min(w * 0.12, h * 0.45);
          Mover(x + b, y);
          Linea(x + w, y);
          Linea(x + w - b, y + h);
          Linea(x, y + h);
          Cerrar();
          break;
        }
      case Decision:
        Mover(x + w / 2, y);
        Linea(x + w, y + h / 2);
        Linea(x + w / 2, y + h);
        Linea(x, y + h / 2);
        Cerrar();
        break;
      case Documento:
        {
          // Rectángulo con el fondo en una curva: la onda que cae y vuelve a subir.
          var b = Math.Min(h * 0.14, 10);
          Mover(x, y);
          Linea(x + w, y);
          Linea(x + w, y + h - b);
          // The first curve starts at y + h - b on the right, dips below y + h toward the middle
          // and lands on y + h at a quarter of the width; the second rises to y + h - 0.8b at the
          // left edge, and Z closes back up to (x, y).
          Curva(x + w * 0.75, y + h - b * 2.4, x + w * 0.50, y + h + b * 0.4, x + w * 0.25, y + h);
          Curva(x + w * 0.12, y + h + b * 0.3, x + w * 0.04, y + h - b * 0.4, x, y + h - b * 0.8);
          Cerrar();
          break;
        }
      case Conector:
        // El conector es un círculo, no un rombo.
        const double kc = 0.5523;
        var rc = Math.Min(w, h) / 2;
        var cxc = x + w / 2;
        var cyc = y + h / 2;
        Mover(cxc, cyc - rc);
        Curva(cxc + kc * rc, cyc - rc, cxc + rc, cyc - kc * rc, cxc + rc, cyc);
        Curva(cxc + rc, cyc + kc * rc, cxc + kc * rc, cyc + rc, cxc, cyc + rc);
        Curva(cxc - kc * rc, cyc + rc, cxc - rc, cyc + kc * rc, cxc - rc, cyc);
        Curva(cxc - rc, cyc - kc * rc, cxc - kc * rc, cyc - rc, cxc, cyc - rc);
        Cerrar();
        break;
      // Proceso, Predefinido and any unknown name fall through to the plain rectangle;
      // Predefinido's bars are added separately by Interiores.
      default:
        Mover(x, y);
        Linea(x + w, y);
        Linea(x + w, y + h);
        Linea(x, y + h);
        Cerrar();
        break;
    }
    return p;
  }

  /// <summary>Las dos barras verticales interiores del <b>Predefinido</b>; las demás figuras no llevan ninguna.</summary>
  public static List<(double X1, double Y1, double X2, double Y2)> Interiores(string figura, double x, double y, double w, double h)
  {
    if (figura != Predefinido) return [];
    // Bar inset: 6% of the width, at most 10 px; Margen adds 8 to this same value so the text
    // clears the bars.
    var b = Math.Min(10, w * 0.06);
    return [(x + b, y, x + b, y + h), (x + w - b, y, x + w - b, y + h)];
  }

  /// <summary>El margen interior (pl, pt, pr, pb) del texto por figura.</summary>
  public static (double L, double T, double R, double B) Margen(string figura, double w, double h)
    => figura switch
    {
      Terminal => (h / 2, 4, h / 2, 4),                                   // empieza en la curva
      Datos => (Math.Min(w * 0.12, h * 0.45) + 4, 4, Math.Min(w * 0.12, h * 0.45) + 4, 4),
      Decision => (w * 0.22, h * 0.22, w * 0.22, h * 0.22),               // el rombo encoge hacia los lados
      Documento => (8, 6, 8, Math.Min(h * 0.14, 10) + 4),                   // deja sitio a la onda
      Predefinido => (Math.Min(10, w * 0.06) + 8, 6, Math.Min(10, w * 0.06) + 8, 6),
      _ => (8, 6, 8, 6),
    };

  /// <summary>
  /// Lo que significa cada figura: su forma, su nombre y lo que representa
  /// en la receta.
  /// </summary>
  public static readonly IReadOnlyList<(string Forma, string Nombre, string Significa)> Leyenda =
  [
    ("TERMINAL",     "Terminal",         "Empieza la orden / sale el producto terminado"),
    ("DATOS",        "Entrada",          "Los materiales que entran (la receta)"),
    ("PROCESO",      "Proceso",          "Una etapa hecha en la planta"),
    ("PREDEFINIDO",  "Proceso externo",  "Una etapa que se hace afuera"),
    ("DECISION",     "Decisión",         "Control de calidad: Sí sigue, No vuelve"),
    ("DOCUMENTO",    "Documento",        "El registro de lo que se controla"),
  ];

  /// <summary>Un tramo de contorno: Op='M' mover a (X,Y), 'L' línea, 'C' curva de Bézier (C1, C2, F) u 'Z' cerrar. Coordenadas absolutas, px.</summary>
  public readonly record struct Tramo(char Op, double[] P);

}
