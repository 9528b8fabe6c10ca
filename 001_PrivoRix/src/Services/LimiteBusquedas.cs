using System;

namespace PrivoRix.Services;

/// <summary>
/// Cuotas de la búsqueda: un intervalo mínimo entre búsquedas y un cupo por hora.
/// Cuando se supera, se bloquea con un mensaje que dice cuánto falta.
/// </summary>
public class LimiteBusquedas
{
    public const int IntervaloMs = 2000;
    public const int CupoPorHora = 30;

    /// <summary>
    /// MinValue makes the first gap huge, so the first search never waits.
    /// </summary>
    private DateTime _ultima = DateTime.MinValue;
    private DateTime _inicioVentana = DateTime.MinValue;
    private int _cuenta;

    /// <summary>Reloj inyectable, para poder probar sin esperar de verdad.</summary>
    public Func<DateTime> Reloj { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Devuelve el motivo si hay que bloquear, o null si se puede buscar.
    /// No consume: solo mira, para poder avisar antes de gastar la llamada.
    /// </summary>
    public string? Revisar()
    {
        var ahora = Reloj();
        var desdeUltima = (ahora - _ultima).TotalMilliseconds;
        if (desdeUltima < IntervaloMs)
        {
            // Rounds up so the wait shown is never short; 500 ms after the last search, 1500 ms
            // remain and the message says 2s.
            int falta = (int)Math.Ceiling((IntervaloMs - desdeUltima) / 1000);
            return $"Espera {falta}s antes de buscar de nuevo";
        }
        // The window restarts only after strictly more than one hour. With the MinValue start, the
        // first check always opens a fresh window.
        if ((ahora - _inicioVentana).TotalHours > 1)
        {
            _inicioVentana = ahora;
            _cuenta = 0;
        }
        if (_cuenta >= CupoPorHora)
        {
            // Minutos de espera hasta abrir ventana nueva, redondeando hacia arriba.
            var minutos = (int)Math.Ceiling((3600000 - (ahora - _inicioVentana).TotalMilliseconds) / 60000);
            return $"Límite alcanzado ({CupoPorHora}/hora). Vuelve en {minutos} min.";
        }
        return null;
    }

    /// <summary>Cuenta una búsqueda hecha — llamar solo tras un intento.</summary>
    public void Consumir()
    {
        var ahora = Reloj();
        // Recorded on every attempt, so the pause applies even once the quota is reached.
        _ultima = ahora;
        if ((ahora - _inicioVentana).TotalHours > 1)
        {
            _inicioVentana = ahora;
            _cuenta = 0;
        }
        _cuenta++;
    }
}
