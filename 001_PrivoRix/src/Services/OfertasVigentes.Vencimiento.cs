using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Vencimiento de las ofertas (precio_oferta con fecha de vigencia, "oferta_hasta"
/// AAAA-MM-DD). Pasada la fecha, el precio especial deja de aplicarse SOLO.
/// Comparación como TEXTO con la fecha del equipo. Vacío = sin vencimiento.
/// </summary>
public static class OfertasVigentes
{
    /// <summary>Se corre como mucho cada minuto.</summary>
    public static void VencerSiToca()
    {
        if ((DateTime.Now - _ultima).TotalSeconds < 60) return;
        // Only one caller sees 0; overlapping calls return at once.
        if (Interlocked.Exchange(ref _corriendo, 1) == 1) return;
        // Stamped before running, so a failed run also waits a minute.
        try { _ultima = DateTime.Now; Vencer(); }
        catch (Exception ex) { Bitacora.Escribir("OfertasVigentes.Vencer", ex); }
        finally { Interlocked.Exchange(ref _corriendo, 0); }
    }

    private static int _corriendo;
    private static DateTime _ultima = DateTime.MinValue;

    /// <summary>Quita toda oferta con vigencia ya vencida. Devuelve las filas tocadas.</summary>
    public static int Vencer()
    {
        using var c = Db.Open();
        // Zero-padded yyyy-MM-dd text sorts like the date. Strict "<" keeps the offer through its
        // end day. The empty check matters because '' sorts below every date.
        return Db.Execute(c,
            @"UPDATE productos
                                   SET precio_oferta = 0, oferta_hasta = '', updated_at = datetime('now','localtime')
                                 WHERE oferta_hasta <> '' AND oferta_hasta < $hoy",
            ("$hoy", DateTime.Today.ToString("yyyy-MM-dd")));
    }

    /// <summary>Lee y valida la vigencia de una oferta. Vacío = sin vencimiento.</summary>
    public static DateTime? Leer(string? hasta)
    {
        // Null, blank and malformed text all give null, same as no expiry.
        if (!DateTime.TryParseExact((hasta ?? "").Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var f))
            return null;
        return f;
    }
}
