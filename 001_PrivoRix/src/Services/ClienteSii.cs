namespace PrivoRix.Services;

/// <summary>
/// Clientes por RUT para los documentos del SII: validar el RUT (dígito verificador módulo 11),
/// dejarlo en su forma de la tabla clientes («12345678-5») y buscar o guardar la ficha local.
/// </summary>
public static partial class ClienteSii
{
    /// <summary>Solo dígitos y K, en mayúscula: «12.345.678-k» → «12345678K».</summary>
    private static string Compacto(string? rut)
        => new string((rut ?? "").ToUpperInvariant().Where(c => char.IsDigit(c) || c == 'K').ToArray());

    /// <summary>RUT sin puntos ni espacios, con guion antes del dígito verificador y en mayúscula;
    /// vacío si no alcanza para cuerpo y dígito.</summary>
    public static string RutLimpio(string? rut)
    {
        var r = Compacto(rut);
        return r.Length < 2 ? "" : r[..^1] + "-" + r[^1];
    }

    /// <summary>Cuerpo de solo dígitos y dígito verificador correcto: los pesos 2..7 desde la
    /// derecha; 11 − (suma mod 11) da el dígito, 11 → 0 y 10 → K. «12345678-5» es válido.</summary>
    public static bool RutValido(string? rut)
    {
        var r = Compacto(rut);
        if (r.Length < 2) return false;
        var cuerpo = r[..^1];
        if (!cuerpo.All(char.IsDigit) || cuerpo.TrimStart('0').Length == 0) return false;
        int suma = 0, peso = 2;
        for (var i = cuerpo.Length - 1; i >= 0; i--)
        {
            suma += (cuerpo[i] - '0') * peso;
            peso = peso == 7 ? 2 : peso + 1;
        }
        var resto = 11 - suma % 11;
        var esperado = resto == 11 ? '0' : resto == 10 ? 'K' : (char)('0' + resto);
        return r[^1] == esperado;
    }
}
