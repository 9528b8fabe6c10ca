/*
 * Renders label elements, laid out by EtiquetasService.Disenar for a label size in millimetres,
 * into a 203-dpi PNG or an Avalonia Bitmap without opening a window. Png builds an off-screen
 * Lienzo control, measures and arranges it at the label size in device-independent units, renders
 * it into a RenderTargetBitmap and encodes it as PNG. Vista decodes those PNG bytes into a Bitmap
 * for preview. Lienzo paints a white background, then draws each element as either text or a
 * barcode with its caption.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Services;

/// <summary>Sin ventana: el mismo dibujo pero renderizado a imagen (vista previa de diseñador y PNG).</summary>
public static class EtiquetasImagen
{
    /// <summary>
    /// Output resolution in dots per inch. The bitmap pixel size and barcode module widths are
    /// derived from it.
    /// </summary>
    public const double Ppp = 203;

    /// <summary>Una unidad de Avalonia = 1/96", así que 1 mm = 96/25,4.</summary>
    private static double Dip(double mm) => mm / 25.4 * 96;

    public static byte[] Png(EtiquetasService.Etiqueta e, double anchoMm, double altoMm)
    {
        var lienzo = new Lienzo(EtiquetasService.Disenar(e, anchoMm, altoMm), anchoMm, altoMm);
        lienzo.Measure(new Size(Dip(anchoMm), Dip(altoMm)));
        lienzo.Arrange(new Rect(0, 0, Dip(anchoMm), Dip(altoMm)));
        // Pixel dimensions round up to whole dots. For example, 50 mm becomes 50/25.4*203 ≈ 399.6,
        // which gives 400 px. Passing Ppp as the DPI scales the 96-per-inch layout onto those
        // pixels.
        using var bmp = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(anchoMm / 25.4 * Ppp), (int)Math.Ceiling(altoMm / 25.4 * Ppp)),
            new Vector(Ppp, Ppp));
        bmp.Render(lienzo);
        using var ms = new MemoryStream();
        bmp.Save(ms);
        return ms.ToArray();
    }

    public static Bitmap Vista(EtiquetasService.Etiqueta e, double anchoMm, double altoMm)
    {
        using var ms = new MemoryStream(Png(e, anchoMm, altoMm));
        return new Bitmap(ms);
    }

    private sealed class Lienzo : Control
    {
        private readonly System.Collections.Generic.IReadOnlyList<EtiquetasService.Elemento> _el;
        private readonly double _w, _h;

        public Lienzo(System.Collections.Generic.IReadOnlyList<EtiquetasService.Elemento> el,
            double anchoMm, double altoMm)
        {
            _el = el; _w = anchoMm; _h = altoMm;
            Width = Dip(anchoMm); Height = Dip(altoMm);
        }

        public override void Render(DrawingContext dc)
        {
            dc.FillRectangle(Brushes.White, new Rect(0, 0, Dip(_w), Dip(_h)));
            var cl = CultureInfo.GetCultureInfo("es-CL");
            foreach (var e in _el)
            {
                if (!e.EsBarras)
                {
                    // Point size is converted to device-independent units by multiplying by 96/72.
                    var ft = new FormattedText(e.Texto, cl, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, weight: e.Negrita ? FontWeight.Bold : FontWeight.Normal),
                        e.Pt * 96 / 72, Brushes.Black);
                    // When Alinear is 1, the text is centred on X. When it is 2, the text is
                    // right-aligned to X. Any other value left-aligns it.
                    double x = Dip(e.X) - (e.Alinear == 1 ? ft.Width / 2 : e.Alinear == 2 ? ft.Width : 0);
                    dc.DrawText(ft, new Point(x, Dip(e.Y)));
                }
                else
                {
                    var m = e.Modulos;
                    // The module width is floored to a whole number of printer dots, with a
                    // minimum of 1. For example, with W=40 mm and 95 modules, 40/115/25.4*203 ≈
                    // 2.78, so the width becomes 2 dots, or about 0.946 dip.
                    double px = Math.Max(1, Math.Floor(e.W / (m.Length + 20) / 25.4 * Ppp))
                              / Ppp * 96;                      // módulo entero; fondo blanco de 10 a cada lado
                    double total = px * (m.Length + 20);
                    // Centres the bars within W when they fit, skips the 10-module left margin,
                    // and rounds to a whole physical pixel so that bar edges land on dot
                    // boundaries.
                    double x0 = Math.Round((Dip(e.X) + Math.Max(0, (Dip(e.W) - total) / 2) + 10 * px)
                              / 96 * Ppp) / Ppp * 96;          // alineado a los píxeles físicos
                    // Each run of consecutive true modules becomes one rectangle. False modules
                    // only advance the index.
                    for (int i = 0; i < m.Length; )
                    {
                        if (!m[i]) { i++; continue; }
                        int j = i;
                        while (j < m.Length && m[j]) j++;
                        dc.FillRectangle(Brushes.Black,
                            new Rect(x0 + i * px, Dip(e.Y), (j - i) * px, Dip(e.H)));
                        i = j;
                    }
                    var ft = new FormattedText(e.Texto, cl, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default), e.Pt * 96 / 72, Brushes.Black);
                    // The caption is centred under the bars, 0.3 mm below their bottom edge.
                    dc.DrawText(ft, new Point(Dip(e.X + e.W / 2) - ft.Width / 2, Dip(e.Y + e.H + .3)));
                }
            }
        }
    }
}
