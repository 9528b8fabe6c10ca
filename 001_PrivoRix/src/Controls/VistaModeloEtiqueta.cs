using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrivoRix.Controls;

/// <summary>
/// Vista previa de una plantilla de etiqueta: suelta, sobre la cinta del rollo con sus vecinas,
/// o en su hoja con las ya impresas atenuadas.
/// </summary>
public class VistaModeloEtiqueta : Control
{
    public static readonly StyledProperty<Plantilla?> MuestraProperty =
        AvaloniaProperty.Register<VistaModeloEtiqueta, Plantilla?>(nameof(Muestra));
    public static readonly StyledProperty<IReadOnlyDictionary<string, string>?> DatosProperty =
        AvaloniaProperty.Register<VistaModeloEtiqueta, IReadOnlyDictionary<string, string>?>(nameof(Datos));
    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<VistaModeloEtiqueta, int>(nameof(Version));
    /// <summary>Cuantas papeletas de la hoja se saltan: las que ya se imprimieron.</summary>
    public static readonly StyledProperty<int> SaltarProperty =
        AvaloniaProperty.Register<VistaModeloEtiqueta, int>(nameof(Saltar));
    /// <summary>Cuantas etiquetas se quieren.</summary>
    public static readonly StyledProperty<int> CuantasProperty =
        AvaloniaProperty.Register<VistaModeloEtiqueta, int>(nameof(Cuantas), 1);

    static VistaModeloEtiqueta()
    {
        // Version is only here to force a redraw when the template changes in place without a new
        // Muestra reference.
        AffectsRender<VistaModeloEtiqueta>(MuestraProperty, DatosProperty, VersionProperty, SaltarProperty, CuantasProperty);
        // Template pieces and neighbour labels are drawn past the edges; clipping keeps them
        // inside the control.
        ClipToBoundsProperty.OverrideDefaultValue<VistaModeloEtiqueta>(true); // lo dibujado no se sale del cuadro
    }
    public int Cuantas { get => GetValue(CuantasProperty); set => SetValue(CuantasProperty, value); }

    public Plantilla? Muestra { get => GetValue(MuestraProperty); set => SetValue(MuestraProperty, value); }
    public IReadOnlyDictionary<string, string>? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }
    public int Version { get => GetValue(VersionProperty); set => SetValue(VersionProperty, value); }
    public int Saltar { get => GetValue(SaltarProperty); set => SetValue(SaltarProperty, value); }

    private static readonly IReadOnlyDictionary<string, string> SinDatos = new Dictionary<string, string>();
    private static readonly IBrush Cinta = new SolidColorBrush(Color.Parse("#E4E7EC"));      // la cinta del rollo
    private static readonly IBrush HojaFondo = new SolidColorBrush(Color.Parse("#F3F4F7"));  // la hoja entera
    private static readonly IPen HojaBorde = new Pen(new SolidColorBrush(Color.Parse("#D5D9E0")), 1);
    private static readonly IBrush Usada = new SolidColorBrush(Color.Parse("#E9EBEF"));        // ya impresas: atenuadas sin moverse
    private static readonly IBrush TintaMedida = new SolidColorBrush(Color.Parse("#9AA1AC"));
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    private const double BordeCinta = 2; // mm alrededor de la etiqueta principal
    private const double Separa = 3;     // mm entre etiquetas del rollo

    /// <summary>Cuánto reduce el documento: lo que más apriete entre el espacio y el papel.</summary>
    public static double EscalaPara(Plantilla p, Size espacio)
    {
        // La de etiqueta suelta deja sitio para la cinta y las vecinas; la de hoja mira a las
        // dos medidas de papel que hay que caber.
        if (p.Hoja is { } hoja)
            return Math.Max(0.05, Math.Min((espacio.Width - 28) / hoja.Ancho, (espacio.Height - 28) / hoja.Alto));
        // The 84 px leaves side room around the tape; the height allows 1.6 label heights plus 6
        // so the neighbours above and below peek in. Example: a 50×30 mm label in 400×300 px gives
        // min(316/54, 300/54) ≈ 5.56.
        return Math.Max(0.05, Math.Min((espacio.Width - 84) / (p.Ancho + 2 * BordeCinta), espacio.Height / (p.Alto * 1.6 + 6)));
    }

    public override void Render(DrawingContext dc)
    {
        var p = Muestra;
        // Below 20 px or with a label that has no size nothing is drawn, which also avoids
        // dividing by zero in EscalaPara.
        if (p is null || Bounds.Width < 20 || Bounds.Height < 20 || p.Ancho <= 0 || p.Alto <= 0) return;
        var datos = Datos ?? SinDatos;
        double escala = EscalaPara(p, Bounds.Size);

        // Una papeleta con su sombra; la usada se atenúa sin otra cosa, y la principal pinta
        // sus piezas, o su medida si no tiene ninguna.
        void Etiqueta(Point donde, bool usada, bool principal, double sombra)
        {
            var rect = new Rect(donde.X, donde.Y, p.Ancho * escala, p.Alto * escala);
            double radio = p.RadioVisible * escala;
            Services.Etiquetador.DibujarPapel(dc, rect, radio, p.Redonda, sombra);
            if (usada)
            {
                dc.DrawGeometry(Usada, null, Services.Etiquetador.Silueta(rect.Deflate(0.5), radio, p.Redonda));
                return;
            }
            if (!principal) return;
            if (p.Piezas.Count > 0)
            {
                using (dc.PushGeometryClip(Services.Etiquetador.Silueta(rect, radio, p.Redonda)))
                using (dc.PushTransform(Matrix.CreateTranslation(rect.X, rect.Y)))
                    Services.Etiquetador.Dibujar(dc, p, datos, escala, false, 203);
                return;
            }
            // Sin piezas no hay nada que dibujar: solo la medida en medio, como un plano.
            var medida = new FormattedText(p.Redonda && Math.Abs(p.Ancho - p.Alto) < 0.05
                    ? "Ø " + p.Ancho.ToString("0.#", Cl) + " mm"
                    : p.Ancho.ToString("0.#", Cl) + " × " + p.Alto.ToString("0.#", Cl) + " mm",
                Cl, FlowDirection.LeftToRight, new Typeface(FontFamily.Default), Math.Clamp(rect.Height * 0.14, 9, 15), TintaMedida);
            // The size text is drawn only if it fits with some margin; otherwise the label stays
            // blank.
            if (medida.Width < rect.Width - 8 && medida.Height < rect.Height - 4)
                dc.DrawText(medida, new Point(rect.Center.X - medida.Width / 2, rect.Center.Y - medida.Height / 2));
        }

        // Cuantas below 1 is treated as 1 so at least one label shows content.
        int n = Math.Max(1, Cuantas);
        if (p.Hoja is { } hoja)
        {
            // La hoja entera, con las ya impresas atenuadas y las que se van a imprimir con
            // su contenido.
            var papel = new Rect((Bounds.Width - hoja.Ancho * escala) / 2, (Bounds.Height - hoja.Alto * escala) / 2,
                hoja.Ancho * escala, hoja.Alto * escala);
            Services.Etiquetador.DibujarPapel(dc, papel, 1.5, false, 1);
            dc.DrawRectangle(HojaFondo, HojaBorde, papel, 1.5, 1.5);
            using (dc.PushClip(papel))
                for (int i = 0; i < hoja.PorHoja; i++)
                {
                    var (x, y) = hoja.Lugar(i);
                    // Positions before Saltar are dimmed; the next n positions get content and any
                    // after that stay blank. Example: Saltar 3 and n 2 fill positions 3 and 4.
                    Etiqueta(new Point(papel.X + x * escala, papel.Y + y * escala), i < Saltar, i >= Saltar && i - Saltar < n, 0);
                }
            return;
        }

        // La cinta del rollo, de arriba abajo, un poco más ancha que la etiqueta.
        double total = (p.Ancho + 2 * BordeCinta) * escala;
        double left = (Bounds.Width - total) / 2;
        // The tape runs 2 px beyond the top and bottom so its ends never show inside the control.
        dc.FillRectangle(Cinta, new Rect(left, -2, total, Bounds.Height + 4));

        // La etiqueta en medio y sus vecinas arriba y abajo, como van en el rollo.
        double y0 = (Bounds.Height - p.Alto * escala) / 2;
        double paso = (p.Alto + Separa) * escala;
        // Neighbours above and below sit one label height plus the 3 mm gap away from the centre;
        // the lower one shows content only when more than one label is wanted.
        for (int i = -1; i <= 1; i++)
            // La del medio lleva contenido; la de abajo también si se pide más de una.
            Etiqueta(new Point(left + BordeCinta * escala, y0 + i * paso), false, i == 0 || (i == 1 && n > 1),
                i == 0 ? 0.8 : 0.5);
    }
}
