using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Ajustes de la balanza tipificadora: los prefijos de las etiquetas que llevan el peso (o el
/// precio) dentro del código de barras, guardados en config_empresa.</summary>
public static class CodigoBalanza
{
    /// <summary>Los prefijos guardados ("20,25,26") y el modo ("peso" o "precio").</summary>
    public static (string Prefijos, string Modo) Ajustes()
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT balanza_prefijos, balanza_modo FROM config_empresa WHERE id = $id", ("$id", 1));
        if (r.Count == 0) return ("20,25,26", "peso");
        return (r[0]["balanza_prefijos"]?.ToString() ?? "", r[0]["balanza_modo"]?.ToString() ?? "peso");
    }

    /// <summary>Los prefijos escritos que son números de 2 dígitos, limpios y sin repetir
    /// ("20, 25,x,26" → "20,25,26"); texto vacío si no queda ninguno.</summary>
    public static string Normalizar(string? texto)
        => string.Join(",", (texto ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length == 2 && p.All(char.IsAsciiDigit)).Distinct());
}
