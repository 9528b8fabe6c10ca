using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Services;

/// <summary>
/// La impresión de las etiquetas diseñadas: cada etiqueta se dibuja a la resolución de las
/// impresoras de etiquetas y va como PNG a la impresora de etiquetas elegida.
/// </summary>
public static partial class Etiquetador
{
    /// <summary>Puntos por pulgada de las impresoras térmicas de etiquetas.</summary>
    private const double PppEtiquetas = 203;

    /// <summary>
    /// Imprime la plantilla una vez por cada juego de datos. <paramref name="saltar"/> = etiquetas
    /// que se dejan en blanco antes de la primera (las ya usadas del rollo o la hoja). Devuelve el
    /// mensaje para el usuario y si es un error.
    /// </summary>
    public static (string Mensaje, bool Error) Imprimir(Plantilla p, IEnumerable<IReadOnlyDictionary<string, string>> datos,
        string titulo, int saltar = 0)
    {
        var lista = datos.ToList();
        if (lista.Count == 0) return ("No hay etiquetas que imprimir.", true);
        var pngs = new List<byte[]>();
        try
        {
            var enBlanco = new Dictionary<string, string>();
            foreach (var d in Enumerable.Repeat((IReadOnlyDictionary<string, string>)enBlanco, Math.Max(0, saltar)).Concat(lista))
                pngs.Add(Png(p, d, d == enBlanco));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Etiquetador: dibujar para imprimir", ex);
            return ("No se pudieron dibujar las etiquetas: " + ex.Message, true);
        }
        return ImprimirPngs(p.Ancho, p.Alto, pngs, titulo);
    }

    /// <summary>
    /// Manda a la impresora de etiquetas las etiquetas ya dibujadas (un PNG por etiqueta, de
    /// <paramref name="anchoMm"/> × <paramref name="altoMm"/>).
    /// </summary>
    public static (string Mensaje, bool Error) ImprimirPngs(double anchoMm, double altoMm, IReadOnlyList<byte[]> pngs, string titulo)
    {
        if (pngs.Count == 0) return ("No hay etiquetas que imprimir.", true);
        string impresora = ImpresionDirecta.ImpresoraEtiquetas;
        string? error = ImpresionDirecta.ImprimirEtiquetas(pngs, impresora, anchoMm, altoMm);
        return error != null
            ? (error, true)
            : ($"{titulo}: {pngs.Count} etiqueta(s) enviadas a {(impresora.Length > 0 ? impresora : "la impresora del sistema")}.", false);
    }

    /// <summary>La etiqueta dibujada en un PNG a <see cref="PppEtiquetas"/>; en blanco, solo el papel.</summary>
    private static byte[] Png(Plantilla p, IReadOnlyDictionary<string, string> datos, bool enBlanco)
    {
        double puntosPorMm = PppEtiquetas / 25.4;
        var tamano = new PixelSize(Math.Max(1, (int)Math.Round(p.Ancho * puntosPorMm)),
                                   Math.Max(1, (int)Math.Round(p.Alto * puntosPorMm)));
        // A 96 ppp una unidad de dibujo es un punto de la impresora.
        using var rtb = new RenderTargetBitmap(tamano, new Vector(96, 96));
        using (var dc = rtb.CreateDrawingContext())
        {
            dc.FillRectangle(Brushes.White, new Rect(0, 0, tamano.Width, tamano.Height));
            if (!enBlanco) Dibujar(dc, p, datos, puntosPorMm, false, PppEtiquetas);
        }
        using var ms = new MemoryStream();
        rtb.Save(ms);
        return ms.ToArray();
    }
}
