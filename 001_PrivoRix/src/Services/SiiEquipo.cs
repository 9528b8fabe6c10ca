using System;
using System.Security.Cryptography;
using System.Text;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Identidad estable del equipo frente a la cola de impresión del SII.
///
/// <para>La huella que se anuncia al consultar el estado tiene que ser IDÉNTICA a la que se
/// estampa en cada documento al enviar, porque el SII identifica el equipo comparando
/// ambas: si el estado anuncia una huella y el documento enviado después trae otra, sale
/// «documento emitido por otro equipo → no se imprime».
/// NO cambiar la fórmula: el token es
/// <c>hex16(SHA256("sii-equipo|" + instalacion + "|" + licencia))</c> — instalación
/// persistente (prefs <c>sii_equipo</c>, hex32, se genera una sola vez) +
/// Licencia.Huella() + SHA-256 truncado.</para></summary>
public static class SiiEquipo
{
    private static string? _id;

    // Se cachea el Id (se pide en cada envío al SII), pero la huella la decide la
    // instalación ACTIVA: si se cambia de base sin reiniciar la app, un caché estático
    // guardaría la huella de la otra instalación => por eso se recalcula cuando
    // cambia `Db.DbPath`.
    private static string? _idDe;
    public static string Id
    {
        get
        {
            // Recalcula si la instalación se cambió en caliente.
            if (_id is not null && _idDe == Db.DbPath) return _id;
            // The path is recorded before computing, so a switch to another database forces a
            // recalculation on the next read.
            _idDe = Db.DbPath;
            return _id = Calcular();
        }
    }

    private static string Calcular()
    {
        // 1) Instalación persistente (se genera una sola vez y se guarda en prefs).
        // GUID "N" = 32 hex, concatenado crudo. Si no se puede leer/guardar,
        // instalación vacía: token = hex16(SHA256('sii-equipo||' + Huella())).
        string instal = "";
        try
        {
            instal = Prefs.GetTexto("sii_equipo", "");
            // Anything that isn't exactly 32 characters, including a missing pref, is replaced by
            // a fresh GUID and saved, so a corrupted value quietly changes the fingerprint.
            if (instal.Length != 32)
            {
                instal = Guid.NewGuid().ToString("N");
                Prefs.SetTexto("sii_equipo", instal);
            }
        }
        catch { }
        string lic = "";
        // If the license fingerprint fails, it stays empty and the token still comes out, just as
        // "sii-equipo|instal|".
        try { lic = Licencia.Huella(); } catch { }
        // Only the first 16 bytes of the 32-byte SHA-256 digest are hex-encoded, so the token is
        // always 32 lowercase hex characters. The input separators and lowercase casing must stay
        // exactly as they are, or the status and send fingerprints diverge.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes($"sii-equipo|{instal}|{lic}")), 0, 16).ToLowerInvariant();
    }

    /// <summary>Nombre del equipo para mostrarlo en la cola del SII:
    /// el nombre del dispositivo, para reconocer la impresora/PC al verlo.
    /// Suele llegar como «NombreDispositivo.local» / con guiones («-», «_») en vez de
    /// espacios → se limpia el «.local» y los separadores pasan a espacios. Nunca vacío:
    /// si no se puede leer se usa un nombre genérico según la plataforma. Máximo 60
    /// caracteres.</summary>
    public static string Nombre
    {
        get
        {
            string nombre = "";
            try { nombre = Plataforma.NombreEquipo() ?? ""; } catch { }
            nombre = nombre.Trim();
            if (nombre.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                nombre = nombre[..^6];
            nombre = nombre.Replace('-', ' ').Replace('_', ' ').Trim();   // "mi-ipad" → "mi ipad"
            if (nombre.Length == 0)
                nombre = OperatingSystem.IsIOS() ? "iPhone" : OperatingSystem.IsAndroid() ? "Teléfono Android" : "Computador";
            // Truncation runs after the fallback, so the result is never empty and never exceeds
            // 60 characters.
            return nombre.Length <= 60 ? nombre : nombre[..60];
        }
    }
}
