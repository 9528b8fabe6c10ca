using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace PrivoRix.ViewModels;

/// <summary>Colores y letras de la tienda web: las variables de un tema, las paletas de serie,
/// el modo oscuro calculado del claro y el contraste mínimo de los textos.</summary>
public static class TemasTienda
{
    /// <summary>Una variable de color del tema: su clave, su nombre y cuándo se ve.</summary>
    public sealed record Token(string Clave, string Etiqueta, string Ayuda);

    /// <summary>Las variables que un tema define, en el orden de la tabla.</summary>
    public static readonly Token[] Tokens =
    {
        new("bg", "Fondo", "El fondo de toda la página."),
        new("bg2", "Fondo secundario", "Franjas y secciones alternadas."),
        new("surf", "Tarjetas", "El fondo de las tarjetas de producto."),
        new("surf2", "Tarjetas (resalte)", "Tarjetas al pasar el mouse y cajas de filtros."),
        new("text", "Texto", "Títulos y texto principal."),
        new("muted", "Texto suave", "Bajadas y descripciones."),
        new("dim", "Texto tenue", "Notas y textos de apoyo."),
        new("line", "Líneas", "Bordes y separadores."),
        new("accent", "Acento", "Botones, enlaces y precios."),
        new("accent2", "Acento secundario", "Etiquetas sobre los títulos."),
        new("accentDeep", "Acento profundo", "Botones al pasar el mouse."),
        new("onAccent", "Texto sobre acento", "El texto de los botones."),
        new("nav", "Barra superior", "El fondo del menú de arriba."),
        new("navText", "Texto de la barra", "Los enlaces del menú de arriba."),
        new("cta", "Franja de llamado", "La franja que invita a comprar."),
        new("ctaText", "Texto de la franja", "El título de esa franja."),
        new("ctaMuted", "Texto suave de la franja", "La bajada de esa franja."),
        new("footer", "Pie de página", "El fondo del pie."),
        new("footerText", "Texto del pie", "Los títulos del pie."),
        new("footerMuted", "Texto suave del pie", "Los enlaces del pie."),
    };

    /// <summary>Un color escrito como #rgb o #rrggbb (con o sin #) → "#rrggbb"; otra cosa → null.</summary>
    public static string? Hex(string? c)
    {
        var s = (c ?? "").Trim().TrimStart('#').ToLowerInvariant();
        if (!s.All(Uri.IsHexDigit)) return null;
        if (s.Length == 3) s = string.Concat(s.Select(ch => new string(ch, 2)));
        return s.Length == 6 ? "#" + s : null;
    }

    /// <summary>Los colores válidos de un objeto JSON {clave: "#hex"}.</summary>
    public static Dictionary<string, string> Colores(JsonElement e)
    {
        var r = new Dictionary<string, string>();
        if (e.ValueKind != JsonValueKind.Object) return r;
        foreach (var p in e.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String && Hex(p.Value.GetString()) is { } h)
                r[p.Name] = h;
        return r;
    }

    /// <summary>Completa un juego de colores: lo que falta se calcula del fondo, el texto y el acento.</summary>
    public static Dictionary<string, string> Completar(IReadOnlyDictionary<string, string>? colores, bool oscuro)
    {
        var r = new Dictionary<string, string>();
        if (colores != null)
            foreach (var kv in colores)
                if (Hex(kv.Value) is { } h) r[kv.Key] = h;
        string C(string k, Func<string> calc) => r.TryGetValue(k, out var v) ? v : r[k] = calc();
        var bg = C("bg", () => oscuro ? "#0f1115" : "#ffffff");
        var text = C("text", () => oscuro ? "#f1f3f5" : "#111111");
        var accent = C("accent", () => oscuro ? "#4d8ff0" : "#1f6fe0");
        C("bg2", () => Mezclar(bg, text, 0.04));
        C("surf", () => oscuro ? Mezclar(bg, text, 0.06) : bg);
        C("surf2", () => Mezclar(bg, text, 0.08));
        C("muted", () => Mezclar(text, bg, 0.3));
        C("dim", () => Mezclar(text, bg, 0.5));
        C("line", () => Mezclar(bg, text, 0.12));
        C("accent2", () => Mezclar(accent, text, 0.25));
        C("accentDeep", () => Mezclar(accent, "#000000", 0.2));
        var onAccent = C("onAccent", () => TextoSobre(accent));
        C("nav", () => bg);
        C("navText", () => text);
        var cta = C("cta", () => accent);
        var ctaText = C("ctaText", () => cta == accent ? onAccent : TextoSobre(cta));
        C("ctaMuted", () => Mezclar(ctaText, cta, 0.25));
        var footer = C("footer", () => oscuro ? Mezclar(bg, "#000000", 0.3) : Mezclar(text, bg, 0.05));
        var footerText = C("footerText", () => TextoSobre(footer));
        C("footerMuted", () => Mezclar(footerText, footer, 0.35));
        return r;
    }

    /// <summary>El modo oscuro de un juego claro: fondo oscuro, texto claro y el mismo acento aclarado.</summary>
    public static Dictionary<string, string> CalcularOscuro(IReadOnlyDictionary<string, string> claro)
    {
        var c = Completar(claro, oscuro: false);
        return Completar(new Dictionary<string, string>
        {
            ["bg"] = Mezclar("#0f1115", c["accent"], 0.05),
            ["text"] = "#f1f3f5",
            ["accent"] = Mezclar(c["accent"], "#ffffff", 0.2),
        }, oscuro: true);
    }

    /// <summary>Textos que no llegan al contraste mínimo (WCAG AA, 4,5:1) sobre su fondo.</summary>
    public static IEnumerable<string> AvisosContraste(IReadOnlyDictionary<string, string> colores, string modo)
    {
        var pares = new[]
        {
            ("text", "bg", "el texto sobre el fondo"),
            ("text", "surf", "el texto sobre las tarjetas"),
            ("onAccent", "accent", "el texto de los botones"),
            ("navText", "nav", "el texto de la barra superior"),
            ("ctaText", "cta", "el texto de la franja de llamado"),
            ("footerText", "footer", "el texto del pie"),
        };
        foreach (var (t, f, que) in pares)
        {
            if (!colores.TryGetValue(t, out var ct) || !colores.TryGetValue(f, out var cf)) continue;
            var ratio = Contraste(ct, cf);
            if (ratio < 4.5)
                yield return $"{modo}: {que} tiene contraste {ratio.ToString("0.0", CultureInfo.InvariantCulture)}:1 (mínimo 4.5:1).";
        }
    }

    /// <summary>Un id de tema propio que no choca con ninguno de los dados.</summary>
    public static string NuevoId(IEnumerable<string> usados)
    {
        var set = new HashSet<string>(usados, StringComparer.OrdinalIgnoreCase);
        int n = 1;
        while (set.Contains("propio-" + n)) n++;
        return "propio-" + n;
    }

    /// <summary>Los colores (claro, oscuro) de una paleta: la de la tienda si la trae, si no una de serie.</summary>
    public static (Dictionary<string, string>, Dictionary<string, string>)? Paleta(string id, JsonElement? paletasTienda = null)
    {
        if (paletasTienda is { ValueKind: JsonValueKind.Array } arr)
            foreach (var p in arr.EnumerateArray())
                if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("id", out var pid)
                    && pid.ValueKind == JsonValueKind.String && pid.GetString() == id)
                {
                    var claro = Completar(p.TryGetProperty("light", out var l) ? Colores(l) : null, oscuro: false);
                    var oscuro = p.TryGetProperty("dark", out var d) && Colores(d) is { Count: > 0 } od
                        ? Completar(od, oscuro: true) : CalcularOscuro(claro);
                    return (claro, oscuro);
                }
        var serie = OpcionDiseno.PaletasDeRespaldo.FirstOrDefault(o => o.Id == id);
        if (serie == null) return null;
        var cl = Completar(new Dictionary<string, string>
        {
            ["bg"] = serie.Color1, ["text"] = serie.Color2, ["accent"] = serie.Color3,
        }, oscuro: false);
        return (cl, CalcularOscuro(cl));
    }

    // Letras de serie: id, nombre, descripción, familia de títulos y de texto, peso y mayúsculas.
    private const string FuentesJson = """
    [
      {"id":"arial","nombre":"Clásica","desc":"Arial en todo: se lee bien en cualquier equipo.","display":"Arial","body":"Arial","wght":700,"tt":"none"},
      {"id":"inter","nombre":"Moderna","desc":"Inter, limpia y actual.","display":"Inter","body":"Inter","wght":700,"tt":"none"},
      {"id":"georgia","nombre":"Editorial","desc":"Títulos con serifa y texto sin serifa.","display":"Georgia","body":"Arial","wght":700,"tt":"none"},
      {"id":"impacto","nombre":"Impacto","desc":"Títulos gruesos en mayúsculas.","display":"Arial Black","body":"Arial","wght":900,"tt":"uppercase"}
    ]
    """;

    private static readonly JsonElement _fuentes = JsonDocument.Parse(FuentesJson).RootElement;

    /// <summary>La entrada de serie de una letra (por id), o null si no es de serie.</summary>
    public static JsonElement? Fuente(string id)
    {
        foreach (var f in _fuentes.EnumerateArray())
            if (f.GetProperty("id").GetString() == id) return f;
        return null;
    }

    /// <summary>Las letras de serie como opciones de la galería.</summary>
    public static IEnumerable<OpcionDiseno> FuentesIncorporadas()
        => _fuentes.EnumerateArray().Select(f => OpcionDiseno.DeFuente(f, f));

    // ---- cuentas de color ----

    private static (double R, double G, double B) Rgb(string hex)
    {
        var h = Hex(hex) ?? "#000000";
        return (Convert.ToInt32(h.Substring(1, 2), 16), Convert.ToInt32(h.Substring(3, 2), 16), Convert.ToInt32(h.Substring(5, 2), 16));
    }

    /// <summary>a mezclado con b en la proporción t (0 = a, 1 = b).</summary>
    private static string Mezclar(string a, string b, double t)
    {
        var (r1, g1, b1) = Rgb(a);
        var (r2, g2, b2) = Rgb(b);
        int M(double x, double y) => (int)Math.Round(x + (y - x) * t);
        return $"#{M(r1, r2):x2}{M(g1, g2):x2}{M(b1, b2):x2}";
    }

    private static double Luminancia(string hex)
    {
        var (r, g, b) = Rgb(hex);
        double L(double c) { c /= 255; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        return 0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b);
    }

    private static double Contraste(string a, string b)
    {
        double la = Luminancia(a), lb = Luminancia(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>Blanco o casi negro, el que más contraste haga sobre el fondo.</summary>
    private static string TextoSobre(string fondo)
        => Contraste("#ffffff", fondo) >= Contraste("#111111", fondo) ? "#ffffff" : "#111111";
}
