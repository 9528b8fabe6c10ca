using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Cuánto usa cada persona cada pantalla: las veces que la abrió, guardadas en ui_prefs bajo
/// «uso_ventana:USUARIO:TÍTULO». El buscador del menú lo usa para desempatar: primero la más usada.
/// </summary>
public static class UsoVentanaService
{
    private const string Prefijo = "uso_ventana:";

    // El buscador pregunta por cada resultado en cada tecla: se lee una vez por usuario y se
    // vuelve a leer pasado un minuto.
    private static Dictionary<string, double> _usos = new(StringComparer.OrdinalIgnoreCase);
    private static long _usuario = -1;
    private static DateTime _leido = DateTime.MinValue;
    private static readonly object Sync = new();

    /// <summary>Las veces que el usuario de la sesión abrió la pantalla con ese título (0 si nunca).</summary>
    public static double Uso(string titulo)
    {
        lock (Sync)
        {
            if (_usuario != Session.UserId || DateTime.UtcNow - _leido > TimeSpan.FromMinutes(1))
            {
                var prefijo = Prefijo + Session.UserId.ToString(CultureInfo.InvariantCulture) + ":";
                using var cn = Db.Open();
                _usos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in Db.Query(cn, "SELECT clave, valor FROM ui_prefs WHERE substr(clave, 1, length($p)) = $p", ("$p", prefijo)))
                    if (double.TryParse(Convert.ToString(r["valor"]), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        _usos[(Convert.ToString(r["clave"]) ?? "")[prefijo.Length..]] = v;
                _usuario = Session.UserId;
                _leido = DateTime.UtcNow;
            }
            return _usos.GetValueOrDefault(titulo ?? "");
        }
    }
}
