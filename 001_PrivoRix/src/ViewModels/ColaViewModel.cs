using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>Una fila del histórico de eventos internos de un sensor.</summary>
    public sealed class EventoSensorRow
    {
        /// <summary>
        /// Set with an object initializer; every display property below reads it, so a row built
        /// without it fails as soon as the grid binds.
        /// </summary>
        public SensoresService.EventoSensor E { get; init; } = null!;
        public string Cuando => E.Ts.ToString("dd-MM-yyyy HH:mm:ss");
        public string Tipo => E.Tipo;
        /// <summary>
        /// Numero is a nullable long; the order suffix is added only when it has a value, e.g. 1234
        /// gives " · orden N° 1234".
        /// </summary>
        public string Detalle => E.Detalle + (E.Numero is long n ? $" · orden N° {n}" : "");
        /// <summary>Color del tipo: problema en rojo, vuelta de algo en verde,
        /// el resto neutro.</summary>
        public Avalonia.Media.IBrush Color => E.Tipo switch
        {
            "Salió de su rango" or "Falla de conexión" or "Sin señal"
                or "Abrió una parada" => Paleta.Rojo,
            "Volvió a su rango" or "Volvió la señal" or "Volvió a andar" => Paleta.Verde,
            _ => Paleta.Azul
        };
    }

    /// <summary>Una fila genérica de dato técnico mostrada como Parámetro » Valor.</summary>
    public sealed class DatoTecnicoRow
    {
        public string Nombre { get; init; } = "";
        public string Valor { get; init; } = "";
    }

    /// <summary>Una fila de "salud" de un punto/sensor: color según nivel + texto.</summary>
    public sealed class SaludPuntoRow
    {
        public string Nivel { get; init; } = "";
        public string Texto { get; init; } = "";
        /// <summary>
        /// Matching is exact and case-sensitive, so any level other than "FALLA" or "REVISAR",
        /// including empty or lowercase, shows green.
        /// </summary>
        public Avalonia.Media.IBrush Color => Nivel switch
        {
            "FALLA" => Paleta.Rojo,
            "REVISAR" => Paleta.Ambar,
            _ => Paleta.Verde
        };
    }
}
