using Avalonia.Media.Imaging;
using SkiaSharp;

namespace PrivoRix.Services;

/// <summary>
/// Guarda las imágenes de los artículos como texto base64 dentro de la base,
/// con un tope de tamaño.
/// </summary>
public static class Imagenes
{
    /// <summary>
    /// Limit applies to the raw encoded bytes. Base64 grows data by 4/3, so 150 KB is stored as
    /// about 205 KB of text.
    /// </summary>
    public const int MaxBytes = 150 * 1024;   // 150 KB reales -> ~205 KB en base64
    private const int LadoMaximo = 800;       // px, suficiente para mostrar en ficha y listado

    /// <summary>Reduce y (si hace falta) recomprime la imagen para que entre en el tope.</summary>
    public static (string base64, string mime)? Comprimir(string ruta)
    {
        // Decode returns null for a missing file or an unsupported format. That becomes a null
        // result instead of an exception.
        using var original = SKBitmap.Decode(ruta);
        if (original == null) return null;

        // bitmap aliases original until a resize happens. The finally block relies on reference
        // identity to decide whether it must dispose the resized copy.
        SKBitmap bitmap = original;
        int lado = Math.Max(original.Width, original.Height);
        if (lado > LadoMaximo)
        {
            // Scales the longer side to 800 and keeps the aspect ratio. For example, 4000x3000
            // gives a scale of 0.2 and a result of 800x600.
            float escala = (float)LadoMaximo / lado;
            var info = new SKImageInfo((int)(original.Width * escala), (int)(original.Height * escala));
            // If Resize fails, it falls back to the full-size original, which is still encoded.
            bitmap = original.Resize(info, SKFilterQuality.Medium) ?? original;
        }

        try
        {
            // JPEG bajando la calidad hasta que entre en el tope.
            byte[]? bytes = null;
            // Tries qualities 85, 75, 65, 55, 45 and 35. If even 35 is over the limit, the last
            // attempt is returned anyway, so the result can exceed MaxBytes.
            for (int q = 85; q >= 30; q -= 10)
            {
                using var image = SKImage.FromBitmap(bitmap);
                using var data  = image.Encode(SKEncodedImageFormat.Jpeg, q);
                bytes = data.ToArray();
                if (bytes.Length <= MaxBytes) break;
            }

            if (bytes == null) return null;
            return (Convert.ToBase64String(bytes), "image/jpeg");
        }
        finally
        {
            // Disposes only a bitmap this method created. The original is released by its own
            // using.
            if (!ReferenceEquals(bitmap, original)) bitmap.Dispose();
        }
    }

    /// <summary>
    /// Compresión más generosa para la galería de fotos del detalle, que sí se ve grande.
    /// Lado máx 1600px y JPEG calidad 88→40 hasta ~700 KB; con transparencia se guarda como PNG.
    /// </summary>
    public static (byte[] bytes, string mime, int w, int h)? ComprimirGrande(string ruta, int ladoMaximo = 1600, int maxBytes = 700 * 1024)
    {
        using var original = SKBitmap.Decode(ruta);
        if (original == null) return null;

        // Checked on the source before resizing, so the choice of PNG versus JPEG does not depend
        // on filtering artifacts.
        bool transparente = TieneTransparencia(original);
        SKBitmap bmp = original;
        int lado = Math.Max(original.Width, original.Height);
        if (lado > ladoMaximo)
        {
            float esc = (float)ladoMaximo / lado;
            // Con transparencia se fuerza RGBA sin premultiplicar; si no, se conserva el formato original.
            var info = new SKImageInfo(Math.Max(1, (int)(original.Width * esc)), Math.Max(1, (int)(original.Height * esc)),
                transparente ? SKColorType.Rgba8888 : original.ColorType,
                transparente ? SKAlphaType.Unpremul : original.AlphaType);
            // Dimensions are clamped to at least 1 so a very thin image does not scale to a
            // zero-width bitmap.
            bmp = original.Resize(info, SKFilterQuality.High) ?? original;
        }

        try
        {
            using var img = SKImage.FromBitmap(bmp);

            if (transparente)
            {
                // Fondo transparente → PNG (sin compresión con pérdida).
                using var dataPng = img.Encode(SKEncodedImageFormat.Png, 100);
                // PNG is returned without checking maxBytes. A transparent photo can be larger
                // than the limit.
                return (dataPng.ToArray(), "image/png", bmp.Width, bmp.Height);
            }

            byte[]? bytes = null;
            // Tries qualities 88, 80, 72, 64, 56, 48 and 40. The last encoding is kept even if it
            // is still above maxBytes.
            for (int q = 88; q >= 40; q -= 8)
            {
                using var data = img.Encode(SKEncodedImageFormat.Jpeg, q);
                bytes = data.ToArray();
                if (bytes.Length <= maxBytes) break;
            }

            return bytes != null ? (bytes, "image/jpeg", bmp.Width, bmp.Height) : null;
        }
        finally
        {
            if (!ReferenceEquals(bmp, original)) bmp.Dispose();
        }
    }

    /// <summary>
    /// Compresión para logos: conserva la transparencia. Si la imagen tiene pixeles
    /// translúcidos se guarda como PNG, reduciendo el lado hasta que entre en ~300 KB.
    /// </summary>
    public static (string base64, string mime)? ComprimirLogo(string ruta)
    {
        using var original = SKBitmap.Decode(ruta);
        if (original == null) return null;

        // Si no tiene canal alfa con valores reales, usa la compresión normal (JPEG) que reduce más.
        if (!TieneTransparencia(original))
            return Comprimir(ruta);

        // PNG iterativo: de tamaño 600 → 150px hasta que entre en el tope.
        int maxLado = Math.Max(original.Width, original.Height);
        // Tries longest sides of 600, 450, 300 and then 150. Images already smaller than a step
        // are encoded at their own size.
        for (int lado = 600; lado >= 150; lado -= 150)
        {
            SKBitmap bmp = original;
            if (maxLado > lado)
            {
                float esc = (float)lado / maxLado;
                bmp = original.Resize(new SKImageInfo((int)(original.Width * esc), (int)(original.Height * esc), SKColorType.Rgba8888, SKAlphaType.Unpremul), SKFilterQuality.High) ?? original;
            }

            try
            {
                using var image = SKImage.FromBitmap(bmp);
                using var data  = image.Encode(SKEncodedImageFormat.Png, 100);
                var bytes = data.ToArray();
                // At 150 the result is accepted whatever its size, so the loop always returns
                // inside. The Comprimir call after the loop is reached only if that never happens.
                if (bytes.Length <= 300 * 1024 || lado == 150)
                    return (Convert.ToBase64String(bytes), "image/png");
            }
            finally
            {
                if (!ReferenceEquals(bmp, original)) bmp.Dispose();
            }
        }
        return Comprimir(ruta);
    }

    /// <summary>
    /// Sampling can miss isolated translucent pixels. A false "no" sends a logo down the JPEG path,
    /// where it loses its alpha channel.
    /// </summary>
    private static bool TieneTransparencia(SKBitmap b)
    {
        if (b.AlphaType == SKAlphaType.Opaque) return false;
        // Muestra rápida de pixeles: si encuentra al menos uno no totalmente opaco, sí.
        int pasos = Math.Max(1, Math.Max(b.Width, b.Height) / 200);
        for (int y = 0; y < b.Height; y += pasos)
        for (int x = 0; x < b.Width; x += pasos)
            if (b.GetPixel(x, y).Alpha < 255) return true;
        return false;
    }

    /// <summary>Tipo MIME deducido de los primeros caracteres del base64.</summary>
    public static string MimeDe(string base64) =>
        base64.StartsWith("iVBOR", StringComparison.Ordinal) ? "image/png"
        : base64.StartsWith("UklGR", StringComparison.Ordinal) ? "image/webp"
        : base64.StartsWith("R0lGOD", StringComparison.Ordinal) ? "image/gif"
        : "image/jpeg";

    /// <summary>Base64 (con o sin prefijo data:) a un Bitmap de Avalonia.</summary>
    public static Bitmap? Decodificar(string base64, int ancho = 0)
    {
        try
        {
            // Strips a "data:image/png;base64," style prefix. A data: string with no comma is
            // passed on as is and fails decoding.
            if (base64.StartsWith("data:", StringComparison.Ordinal))
            {
                int coma = base64.IndexOf(',');
                if (coma >= 0) base64 = base64[(coma + 1)..];
            }
            // Invalid base64 throws FormatException here. The catch below turns that, and any
            // decode error, into null.
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            return ancho > 0
                ? Bitmap.DecodeToWidth(stream, ancho, BitmapInterpolationMode.HighQuality)
                : new Bitmap(stream);
        }
        catch { return null; }
    }
}
