using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Services;

/// <summary>
/// Lo que piden el diseñador de etiquetas y su vista: girar y ceñir piezas, leer una imagen,
/// abrir un archivo .etiqueta, revisar el diseño (avisos) y exportarlo como PNG, como archivo
/// .etiqueta o como ZPL (con el diseño adentro, para volver a abrirlo tal cual).
/// </summary>
public static partial class Etiquetador
{
    /// <summary>Lo más grande que se acepta como imagen de una pieza.</summary>
    private const long ImagenMaxBytes = 8 * 1024 * 1024;

    /// <summary>Lado máximo (en puntos) con que se guarda una imagen: más no se ve en una etiqueta.</summary>
    private const int ImagenMaxLado = 1600;

    // ----- Piezas -----

    /// <summary>Gira la pieza <paramref name="grados"/> más y la deja dentro del papel.</summary>
    public static void Girar(Pieza p, Plantilla pl, int grados)
    {
        p.Angulo = Math.Round(Normal(p.Angulo + grados), 2);
        Contener(p, pl);
    }

    /// <summary>
    /// Ciñe una pieza de texto a lo que muestra con estos datos: el ancho sale del texto (sin pasar
    /// del borde <paramref name="anchoMax"/>) y el alto justo para sus líneas.
    /// </summary>
    public static void CenirTexto(Pieza p, IReadOnlyDictionary<string, string> datos, double anchoMax)
        => AjustarTexto(p, datos, anchoMax, anchoDelTexto: true);

    // ----- Imágenes -----

    /// <summary>
    /// Lee una imagen para ponerla en la etiqueta: su contenido como PNG en base64 (achicada si
    /// es enorme) y su tamaño en puntos. Si no se puede, el mensaje de error.
    /// </summary>
    public static (string Imagen, double Ancho, double Alto, string? Error) LeerImagen(string ruta)
    {
        try
        {
            if (!File.Exists(ruta)) return ("", 0, 0, "No se encontró la imagen.");
            var ext = Path.GetExtension(ruta).ToLowerInvariant();
            if (!ExtensionesImagen.Contains(ext))
                return ("", 0, 0, "Ese archivo no es una imagen que se pueda poner (PNG, JPG, BMP, GIF, WEBP o ICO).");
            var info = new FileInfo(ruta);
            if (info.Length > ImagenMaxBytes) return ("", 0, 0, "La imagen es muy pesada (más de 8 MB).");

            using var original = new Bitmap(ruta);
            var tam = original.PixelSize;
            if (tam.Width <= 0 || tam.Height <= 0) return ("", 0, 0, "La imagen está vacía.");
            double k = Math.Min(1, (double)ImagenMaxLado / Math.Max(tam.Width, tam.Height));
            using var ms = new MemoryStream();
            if (k < 1)
            {
                var nuevo = new PixelSize(Math.Max(1, (int)(tam.Width * k)), Math.Max(1, (int)(tam.Height * k)));
                using var chica = original.CreateScaledBitmap(nuevo, BitmapInterpolationMode.HighQuality);
                chica.Save(ms);
                return (Convert.ToBase64String(ms.ToArray()), nuevo.Width, nuevo.Height, null);
            }
            original.Save(ms);
            return (Convert.ToBase64String(ms.ToArray()), tam.Width, tam.Height, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Etiquetador: leer imagen", ex);
            return ("", 0, 0, "No se pudo leer la imagen: " + ex.Message);
        }
    }

    // ----- Archivo .etiqueta -----

    /// <summary>La plantilla de un archivo .etiqueta, o el motivo por el que no se pudo abrir.</summary>
    public static (Plantilla? P, string? Error) AbrirArchivo(string ruta)
    {
        try
        {
            if (!File.Exists(ruta)) return (null, "No se encontró el archivo.");
            var p = DeArchivoJson(File.ReadAllText(ruta));
            return p is null ? (null, "Ese archivo no es una etiqueta de Gescom.") : (p, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Etiquetador: abrir archivo", ex);
            return (null, "No se pudo leer el archivo: " + ex.Message);
        }
    }

    // ----- Revisión -----

    /// <summary>
    /// Lo que conviene avisar del diseño con estos datos: piezas que se salen del papel, códigos
    /// que no sirven para su simbología, campos sin dato, letras muy chicas y textos que no caben.
    /// </summary>
    public static IEnumerable<string> Avisos(Plantilla p, IReadOnlyDictionary<string, string> datos)
    {
        foreach (var pz in p.Piezas.Where(z => !z.Oculta).ToList())
        {
            var nombre = pz.Resumen;
            var o = Ocupa(pz);
            if (o.X < -0.3 || o.Y < -0.3 || o.Right > p.Ancho + 0.3 || o.Bottom > p.Alto + 0.3)
                yield return $"«{nombre}» se sale de la etiqueta.";

            if (pz.EsTexto || pz.EsBarras || pz.EsQr)
            {
                var campo = CampoDe(pz);
                var dato = TextoDe(pz, datos).Trim();
                if (campo.Length > 0 && (!datos.TryGetValue(campo, out var v) || string.IsNullOrWhiteSpace(v)))
                    yield return $"«{nombre}» no tiene dato para {{{campo}}} con estos datos.";
                else if (pz.EsBarras && dato.Length > 0 && ModulosDe(pz, dato) is null)
                    yield return $"El código de «{nombre}» no sirve para {NombreSimbologia(pz.Simbologia)}.";
            }

            if (pz.EsTexto)
            {
                if (pz.Pt < 5) yield return $"La letra de «{nombre}» es muy chica para una impresora térmica (menos de 5 pt).";
                if (TextoDe(pz, datos).Length > 0 && AltoTexto(pz, datos, Math.Max(0.1, pz.W)) > pz.H + 0.5)
                    yield return $"El texto de «{nombre}» no cabe en su caja.";
            }
            else if (pz.EsBarras && pz.ConNumero && pz.Pt < 5)
                yield return $"El número bajo «{nombre}» es muy chico para leerse (menos de 5 pt).";
        }
    }

    // ----- Exportar -----

    /// <summary>La etiqueta con estos datos como imagen PNG (a la resolución de las térmicas). Devuelve la ruta.</summary>
    public static string ExportarPng(Plantilla p, IReadOnlyDictionary<string, string> datos, string carpeta)
    {
        var ruta = RutaLibre(carpeta, p.Nombre, ".png");
        File.WriteAllBytes(ruta, Png(p, datos, false));
        return ruta;
    }

    /// <summary>El diseño como archivo .etiqueta (con los datos conectados, si los hay). Devuelve la ruta.</summary>
    public static string ExportarArchivo(Plantilla p, string carpeta, DatosEtiqueta? datos)
    {
        var ruta = RutaLibre(carpeta, p.Nombre, ".etiqueta");
        File.WriteAllText(ruta, ArchivoJson(p, datos), new UTF8Encoding(false));
        return ruta;
    }

    /// <summary>
    /// La etiqueta con estos datos como ZPL para impresoras Zebra: el dibujo va como gráfico
    /// (^GFA, a 203 ppp) y el diseño viaja en un comentario tras <see cref="MarcaZpl"/> (base64 del
    /// JSON comprimido con deflate), así al abrir el .zpl vuelve el diseño y no solo el dibujo.
    /// Devuelve la ruta.
    /// </summary>
    public static string ExportarZpl(Plantilla p, IReadOnlyDictionary<string, string> datos, string carpeta)
    {
        var ruta = RutaLibre(carpeta, p.Nombre, ".zpl");
        File.WriteAllText(ruta, Zpl(p, datos), new UTF8Encoding(false));
        return ruta;
    }

    /// <summary>El texto ZPL de la etiqueta (ver <see cref="ExportarZpl"/>).</summary>
    public static string Zpl(Plantilla p, IReadOnlyDictionary<string, string> datos)
    {
        var (porFila, filas, hex) = Puntos(p, datos);
        var sb = new StringBuilder();
        sb.Append("^XA\n");
        sb.Append("^FX").Append(MarcaZpl).Append(Comprimir(ArchivoJson(p, null))).Append('\n');
        sb.Append("^CI28\n");
        sb.Append("^PW").Append(porFila * 8).Append('\n');
        sb.Append("^LL").Append(filas).Append('\n');
        sb.Append("^LH0,0\n");
        sb.Append("^FO0,0^GFA,").Append(porFila * filas).Append(',').Append(porFila * filas).Append(',')
          .Append(porFila).Append(',').Append(hex).Append("^FS\n");
        sb.Append("^PQ1\n");
        sb.Append("^XZ\n");
        return sb.ToString();
    }

    /// <summary>Texto comprimido con deflate y pasado a base64: lo que lee <see cref="Descomprimir"/>.</summary>
    public static string Comprimir(string texto)
    {
        using var salida = new MemoryStream();
        using (var z = new DeflateStream(salida, CompressionLevel.Optimal, leaveOpen: true))
        {
            var bytes = Encoding.UTF8.GetBytes(texto ?? "");
            z.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(salida.ToArray());
    }

    /// <summary>
    /// La etiqueta dibujada a 203 ppp y pasada a puntos blancos y negros: bytes por fila, filas y
    /// los puntos en hexadecimal (1 = negro, como los pide ^GFA).
    /// </summary>
    private static (int PorFila, int Filas, string Hex) Puntos(Plantilla p, IReadOnlyDictionary<string, string> datos)
    {
        double puntosPorMm = PppEtiquetas / 25.4;
        int ancho = Math.Max(1, (int)Math.Round(p.Ancho * puntosPorMm));
        int alto = Math.Max(1, (int)Math.Round(p.Alto * puntosPorMm));
        using var rtb = new RenderTargetBitmap(new PixelSize(ancho, alto), new Vector(96, 96));
        using (var dc = rtb.CreateDrawingContext())
        {
            dc.FillRectangle(Brushes.White, new Rect(0, 0, ancho, alto));
            Dibujar(dc, p, datos, puntosPorMm, false, PppEtiquetas);
        }
        int stride = ancho * 4;
        var pixeles = new byte[stride * alto];
        var buffer = Marshal.AllocHGlobal(pixeles.Length);
        try
        {
            rtb.CopyPixels(new PixelRect(0, 0, ancho, alto), buffer, pixeles.Length, stride);
            Marshal.Copy(buffer, pixeles, 0, pixeles.Length);
        }
        finally { Marshal.FreeHGlobal(buffer); }

        int porFila = (ancho + 7) / 8;
        var hex = new StringBuilder(porFila * alto * 2);
        for (int y = 0; y < alto; y++)
        {
            for (int b = 0; b < porFila; b++)
            {
                int valor = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = b * 8 + bit;
                    if (x >= ancho) continue;
                    int i = y * stride + x * 4;
                    // BGRA premultiplicado sobre blanco: lo oscuro (luminancia bajo la mitad) es tinta.
                    double lum = 0.114 * pixeles[i] + 0.587 * pixeles[i + 1] + 0.299 * pixeles[i + 2];
                    double alfa = pixeles[i + 3] / 255.0;
                    double sobreBlanco = lum + 255 * (1 - alfa);
                    if (sobreBlanco < 128) valor |= 0x80 >> bit;
                }
                hex.Append(valor.ToString("X2"));
            }
        }
        return (porFila, alto, hex.ToString());
    }

    /// <summary>Una ruta libre en la carpeta para el nombre dado: «Nombre.ext», «Nombre (2).ext»…</summary>
    private static string RutaLibre(string carpeta, string nombre, string ext)
    {
        Directory.CreateDirectory(carpeta);
        var baseNombre = (nombre ?? "").Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) baseNombre = baseNombre.Replace(c, '_');
        if (baseNombre.Length == 0) baseNombre = "Etiqueta";
        var ruta = Path.Combine(carpeta, baseNombre + ext);
        for (int i = 2; File.Exists(ruta); i++) ruta = Path.Combine(carpeta, $"{baseNombre} ({i}){ext}");
        return ruta;
    }
}
