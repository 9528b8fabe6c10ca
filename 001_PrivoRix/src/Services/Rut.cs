/*
 * Normalizar reduces input to a "body-check" form with only digits and K, and EsValido splits that
 * form at the hyphen and recomputes the mod-11 check character to compare.
 */
namespace PrivoRix.Services;

using System.Linq;

/// <summary>
/// Normaliza RUT chilenos a formato canónico: sin puntos/espacios, mayúscula,
/// con guion. Ej: "12.345.678-5" → "12345678-5"; "123456785" → "12345678-5".
/// </summary>
public static class Rut
{
    public static string Normalizar(string? crudo)
    {
        string limpio = (crudo ?? "").Trim().ToUpperInvariant()
            .Replace(".", "").Replace(" ", "");
        // With no hyphen, the last character becomes the check part: "123456785" becomes
        // "12345678-5".
        if (limpio.Length > 1 && !limpio.Contains('-'))
            limpio = limpio[..^1] + "-" + limpio[^1];
        var p = limpio.Split('-', 2);
        string cuerpo = new(p[0].Where(char.IsDigit).ToArray());
        string dv     = p.Length > 1 ? new(p[1].Where(c => char.IsDigit(c) || c == 'K').ToArray()) : "";
        // An empty result makes EsValido return false.
        if (cuerpo.Length == 0 || dv.Length == 0) return "";
        return cuerpo + "-" + dv;
    }

    /// <summary>Valida el RUT con el algoritmo módulo 11.</summary>
    public static bool EsValido(string? crudo)
    {
        string n = Normalizar(crudo);
        if (n.Length == 0) return false;
        var p = n.Split('-', 2);
        string cuerpo = p[0], dvDado = p[1];
        int suma = 0, mult = 2;
        for (int i = cuerpo.Length - 1; i >= 0; i--)
        {
            suma += (cuerpo[i] - '0') * mult;
            // Weights cycle 2 to 7 from the rightmost digit.
            mult = mult == 7 ? 2 : mult + 1;
        }
        // For "12345678" the sum is 138, 138 % 11 = 6, and 11 - 6 = 5, so the check character is
        // "5".
        int resto = 11 - suma % 11;
        string dvCalc = resto == 11 ? "0" : resto == 10 ? "K" : resto.ToString();
        return dvDado == dvCalc;
    }
}
