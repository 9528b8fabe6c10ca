using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    /// <summary>Vigencia de las ofertas por fecha: una oferta (productos.oferta_hasta) solo aplica
    /// mientras hoy no pase de esa fecha.</summary>
    public static class OfertasVigentes
    {
        /// <summary>Guarda contra ejecuciones concurrentes de <see cref="Vencer"/>.</summary>
        private static int _corriendo;
        /// <summary>Corta las ofertas vencidas a lo más una vez por minuto, sin ejecuciones
        /// simultáneas. Los errores se registran en la bitácora y no se propagan.</summary>
        public static void VencerSiToca()
        {
            // Throttle check comes before taking the guard, so calls inside the minute return
            // without touching the flag. The read of _ultima is not synchronized; a rare extra run
            // only repeats an idempotent update.
            if ((DateTime.Now - _ultima).TotalSeconds < 60) return;
            // Exchange sets the flag and returns the old value in one step, so a second caller
            // that finds 1 leaves without running.
            if (Interlocked.Exchange(ref _corriendo, 1) == 1) return;   // ya corre esta misma tanda
            try
            {
                // Stamped before the update, so a failing run also waits a full minute instead of
                // retrying on every call.
                _ultima = DateTime.Now;
                Vencer();
            }
            catch (Exception ex)   // nunca tumba al llamador
            {
                Bitacora.Escribir("OfertasVigentes.Vencer", ex);
            }
            finally { Interlocked.Exchange(ref _corriendo, 0); }
        }

        private static DateTime _ultima = DateTime.MinValue;

        /// <summary>Quita el precio de oferta de todo producto cuya oferta_hasta ya pasó. Devuelve
        /// el resultado de la actualización.</summary>
        public static int Vencer()
        {
            using var cn = Db.Open();
            // The date is compared as text, which orders correctly only for zero-padded
            // yyyy-MM-dd. Strict less-than keeps an offer alive through its whole end day; empty
            // means no offer and is never cleared.
            return Db.Execute(cn,
                @"UPDATE productos
                   SET precio_oferta = 0, oferta_hasta = '', updated_at = datetime('now','localtime')
                 WHERE oferta_hasta <> '' AND oferta_hasta < $hoy",
                ("$hoy", DateTime.Today.ToString("yyyy-MM-dd")));
        }

        /// <summary>Fecha de vigencia de una oferta: null si el texto no es una fecha yyyy-MM-dd.</summary>
        public static DateTime? Leer(string? hasta)
        {
            // Null input is read as empty and fails the parse, so it yields null like any
            // malformed text.
            return DateTime.TryParseExact((hasta ?? "").Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
                ? f : null;
        }
    }
}
