using Avalonia.Platform;
using SkiaSharp;

namespace PrivoRix.Services;

/// <summary>
/// Retratos de las personas de la carga demo: la fotografía que venga con el programa para ese
/// nombre (Assets/avatares) o, si no hay, un bosquejo dibujado con sus iniciales. Todo sale del
/// nombre, así la misma persona tiene siempre la misma imagen.
/// </summary>
public static class AvataresDemo
{
    // Nombres de mujer que no terminan en «a», y de hombre que sí.
    private static readonly HashSet<string> Mujeres = new(StringComparer.OrdinalIgnoreCase)
    {
        "Carmen", "Isabel", "Raquel", "Beatriz", "Inés", "Pilar", "Mercedes", "Ruth", "Rocío", "Soledad",
        "Consuelo", "Belén", "Luz", "Maribel", "Nicole", "Ingrid", "Marisol", "Dolores", "Abigail",
    };
    private static readonly HashSet<string> Hombres = new(StringComparer.OrdinalIgnoreCase) { "Luca", "Borja", "Josua", "Elías" };

    private static readonly string[] Fondos = { "#0F6CBD", "#CA5010", "#107C10", "#8764B8", "#038387", "#C239B3", "#986F0B", "#4F6BED" };

    /// <summary>Si el primer nombre es de mujer: los que terminan en «a», salvo excepciones conocidas.</summary>
    public static bool EsMujer(string nombre)
    {
        var primero = (nombre ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (primero.Length == 0) return false;
        if (Mujeres.Contains(primero)) return true;
        if (Hombres.Contains(primero)) return false;
        return primero.EndsWith('a') || primero.EndsWith('á');
    }

    /// <summary>La fotografía de esa persona que trae el programa (base64), o null si no hay.</summary>
    public static string? Foto(string nombre)
    {
        var archivo = Clave(nombre);
        if (archivo.Length == 0) return null;
        foreach (var ext in new[] { ".jpg", ".png" })
        {
            var uri = new Uri($"avares://Gescom/Assets/avatares/{archivo}{ext}");
            try
            {
                if (!AssetLoader.Exists(uri)) continue;
                using var s = AssetLoader.Open(uri);
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
            // Sin plataforma de Avalonia (una prueba, la consola) no hay recursos que leer.
            catch (InvalidOperationException) { return null; }
        }
        return null;
    }

    /// <summary>Bosquejo de retrato en PNG (base64): fondo de color según el nombre, la silueta y las iniciales.</summary>
    public static string Dibujo(string nombre, int tam)
    {
        nombre = (nombre ?? "").Trim();
        tam = Math.Max(16, tam);
        // Hash FNV-1a del nombre: estable entre ejecuciones (string.GetHashCode no lo es).
        uint h = 2166136261;
        foreach (char c in nombre) { h ^= c; h *= 16777619; }
        var fondo = SKColor.Parse(Fondos[h % (uint)Fondos.Length]);

        using var bmp = new SKBitmap(tam, tam, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var cv = new SKCanvas(bmp))
        {
            cv.Clear(SKColors.Transparent);
            using var pFondo = new SKPaint { Color = fondo, IsAntialias = true };
            cv.DrawCircle(tam / 2f, tam / 2f, tam / 2f, pFondo);
            // La silueta: cabeza y hombros en un tono más claro del fondo.
            var claro = new SKColor((byte)Math.Min(255, fondo.Red + 60), (byte)Math.Min(255, fondo.Green + 60), (byte)Math.Min(255, fondo.Blue + 60));
            using var pSilueta = new SKPaint { Color = claro, IsAntialias = true };
            cv.Save();
            using (var clip = new SKPath()) { clip.AddCircle(tam / 2f, tam / 2f, tam / 2f); cv.ClipPath(clip, antialias: true); }
            cv.DrawCircle(tam / 2f, tam * 0.40f, tam * 0.19f, pSilueta);
            cv.DrawOval(new SKRect(tam * 0.18f, tam * 0.64f, tam * 0.82f, tam * 1.15f), pSilueta);
            cv.Restore();
            using var fuente = new SKFont(SKTypeface.Default, tam * 0.30f) { Embolden = true };
            using var pTexto = new SKPaint { Color = SKColors.White, IsAntialias = true };
            cv.DrawText(Iniciales(nombre), tam / 2f, tam * 0.52f, SKTextAlign.Center, fuente, pTexto);
        }
        using var img = SKImage.FromBitmap(bmp);
        using var png = img.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(png.ToArray());
    }

    /// <summary>El retrato que se le guarda a la persona: su fotografía si la hay, si no el bosquejo de 192 px.</summary>
    public static string Retrato(string nombre) => Foto(nombre) ?? Dibujo(nombre, 192);

    // Dos letras: la del primer nombre y la del último apellido.
    private static string Iniciales(string nombre)
    {
        var partes = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) return "?";
        var ini = char.ToUpperInvariant(partes[0][0]).ToString();
        return partes.Length > 1 ? ini + char.ToUpperInvariant(partes[^1][0]) : ini;
    }

    // Nombre de archivo del retrato: minúsculas, sin tildes y con guiones («Ana Muñoz» → ana-munoz).
    private static string Clave(string nombre)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in (nombre ?? "").Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().Trim('-');
    }
}
