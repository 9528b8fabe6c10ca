/*
 * Immutable records describe a finite-capacity plant schedule: rows with daily hours and working
 * days, timed blocks for each order stage, the whole program with lateness and setup totals, and
 * each row's load against its capacity.
 */
using System.Runtime.CompilerServices;

namespace PrivoRix.Services;

/// <summary>
/// Programación finita de planta.
/// </summary>
public static partial class IndustriaService
{
    public sealed partial record Centro;

    public sealed record Bloque(
        long OrdenId, long Numero, string Cliente,
        long EtapaId, string Etapa, string Color, string Fila,
        DateTime Inicio, DateTime Fin, DateTime Compromiso,
        bool SinEstandar, bool EnCurso)
    {
        /// <summary>
        /// A block is late only when it ends strictly after its commitment; ending exactly on it
        /// counts as on time.
        /// </summary>
        public bool Atrasado => Fin > Compromiso;
        /// <summary>
        /// Duration in minutes, e.g. 08:00 to 09:30 gives 90.
        /// </summary>
        public double Minutos => (Fin - Inicio).TotalMinutes;
        public string Proveedor { get; init; } = "";
        public string Herramental { get; init; } = "";
    }

    public sealed record Fila(string Nombre, string Color, double HorasDia,
        int DiasSemana, bool EsCentro)
    {
        public bool Externa { get; init; }
    }

    public sealed record Programa(
        IReadOnlyList<Fila> Filas,
        IReadOnlyList<Bloque> Bloques,
        DateTime Desde, int OrdenesAtrasadas, int SinEstandar)
    {
        /// <summary>
        /// Defaults to an empty list rather than null when not set.
        /// </summary>
        public IReadOnlyList<long> Orden { get; init; } = Array.Empty<long>();
        public int Cambios { get; init; }
        public double MinPreparacion { get; init; }
        public double MinAhorrados { get; init; }
        public bool ConSecuencia { get; init; }
    }

    public sealed partial record Carga(
        string Fila, string Color, double HorasCarga, double HorasCapacidad)
    {
        /// <summary>
        /// Load as a percentage, e.g. 30 of 40 hours gives 75; zero or negative capacity yields 0
        /// instead of dividing.
        /// </summary>
        public double Uso => HorasCapacidad > 0
            ? HorasCarga / HorasCapacidad * 100.0 : 0;
    }
}
