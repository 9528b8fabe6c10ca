using System.Globalization;
using System.Text;

namespace PrivoRix.Services;

/// <summary>
/// Búsqueda de texto sin mirar tildes ni mayúsculas: «cafe molido» encuentra «Café Molido 500g».
/// Las palabras buscadas van todas (en cualquier orden), en memoria o como condición SQL.
/// </summary>
public static class BusquedaTexto
{
    /// <summary>Texto en minúsculas y sin tildes (á→a, ü→u, ñ→n).</summary>
    public static string SinTildes(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var descompuesto = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Las palabras de lo buscado, ya en minúsculas y sin tildes; vacía si no hay nada.</summary>
    public static List<string> Palabras(string? texto)
        => SinTildes(texto).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

    /// <summary>Expresión SQL (SQLite) de la columna en minúsculas y sin tildes, para comparar con
    /// LIKE contra palabras de <see cref="Palabras"/>. lower() de SQLite solo baja las letras ASCII:
    /// las con tilde se cambian en ambas formas.</summary>
    public static string SinTildesSql(string columna)
    {
        var expr = "lower(IFNULL(" + columna + ", ''))";
        foreach (var (con, sin) in Tildes)
            expr = $"replace({expr}, '{con}', '{sin}')";
        return expr;
    }

    private static readonly (string Con, string Sin)[] Tildes =
    {
        ("á", "a"), ("é", "e"), ("í", "i"), ("ó", "o"), ("ú", "u"), ("ü", "u"), ("ñ", "n"),
        ("Á", "a"), ("É", "e"), ("Í", "i"), ("Ó", "o"), ("Ú", "u"), ("Ü", "u"), ("Ñ", "n"),
    };

    /// <summary>
    /// Condición SQL: cada palabra buscada debe estar en alguna de las columnas. Sin palabras la
    /// condición es siempre verdadera. Los parámetros ($bt0, $bt1…) van en la lista devuelta, a la
    /// que el llamador agrega los suyos.
    /// </summary>
    public static (string, List<(string, object)>) Condicion(string? texto, params string[] columnas)
    {
        var palabras = Palabras(texto);
        var pars = new List<(string, object)>();
        if (palabras.Count == 0 || columnas.Length == 0) return ("1 = 1", pars);
        var partes = new List<string>();
        for (var i = 0; i < palabras.Count; i++)
        {
            var nombre = "$bt" + i;
            partes.Add("(" + string.Join(" OR ", columnas.Select(c => SinTildesSql(c) + " LIKE " + nombre)) + ")");
            pars.Add((nombre, "%" + palabras[i] + "%"));
        }
        return (string.Join(" AND ", partes), pars);
    }

    /// <summary>
    /// Qué tan bien calza un texto con lo buscado (frase y palabras ya sin tildes): 0 si falta
    /// alguna palabra; si están todas, más cuando la frase entera aparece (más aún al comienzo)
    /// y cuando las palabras empiezan palabras del texto.
    /// </summary>
    public static double Puntuar(string frase, IReadOnlyList<string> palabras, string texto)
    {
        var t = SinTildes(texto);
        if (palabras.Count == 0 || !palabras.All(p => t.Contains(p, StringComparison.Ordinal))) return 0;
        var puntos = 1.0;
        if (frase.Length > 0)
        {
            if (t == frase) puntos += 4;
            else if (t.StartsWith(frase, StringComparison.Ordinal)) puntos += 3;
            else if (t.Contains(frase, StringComparison.Ordinal)) puntos += 2;
        }
        var trozos = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in palabras)
            if (trozos.Any(w => w.StartsWith(p, StringComparison.Ordinal))) puntos += 0.5;
        return puntos;
    }
}
