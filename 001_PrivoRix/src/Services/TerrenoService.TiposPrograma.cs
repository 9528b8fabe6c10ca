/*
 * Immutable records describing a worker's current situation, a starting tower and floor, and a
 * crew's scheduled activity with its completion state. Both LugarPartida and ActividadPrograma
 * build the same tower and zone label.
 */
namespace PrivoRix.Services;

public static partial class TerrenoService
{
    public sealed partial record NovedadPersonal;

    public sealed record Situacion(
        Trabajador T, string Estado, string Detalle, long? ObraId, string Obra,
        DateTime? Desde, double? Latitud, double? Longitud, bool Dentro)
    {
        /// <summary>
        /// A worker on lunch break (EN_COLACION) still counts as on site.
        /// </summary>
        public bool EnObra => Estado is "EN_OBRA" or "EN_COLACION";

        /// <summary>
        /// Map display needs EN_OBRA, Dentro and both coordinates, so EN_COLACION is left off.
        /// </summary>
        public bool EnMapa => Estado == "EN_OBRA" && Dentro && Latitud.HasValue && Longitud.HasValue;
    }

    /// <summary>Torre + piso de partida de un trabajador del día.</summary>
    public sealed record LugarPartida(string Torre, int Piso)
    {
        public string Nombre
        {
            get
            {
                // Torre "B", Piso 3 gives "Torre B · Zona 3"; an empty Torre with Piso 0 falls
                // back to "(Toda la obra)".
                var lugar = (Torre.Length > 0 ? "Torre " + Torre : "")
                          + (Piso > 0 ? (Torre.Length > 0 ? " · " : "") + "Zona " + Piso : "");
                return string.IsNullOrEmpty(lugar) ? "(Toda la obra)" : lugar;
            }
        }
    }

    public sealed record ActividadPrograma(
        long Id, DateTime Fecha, long CuadrillaId, string Cuadrilla, string Linea,
        long ObraId, string Obra, string ObraCodigo, long? ItemId, string Actividad,
        string Torre, int Piso, string Estado, long? HechoPorId, string HechoPor,
        DateTime? HechoEn, string Observacion)
    {
        public bool Hecha => Estado == "HECHA";

        /// <summary>
        /// Same label as LugarPartida.Nombre, but it returns an empty string instead of the
        /// fallback.
        /// </summary>
        public string Lugar =>
            (Torre.Length > 0 ? "Torre " + Torre : "")
            + (Piso > 0 ? (Torre.Length > 0 ? " · " : "") + "Zona " + Piso : "");

        /// <summary>
        /// Compares dates only, so an activity dated today is not late.
        /// </summary>
        public bool Atrasada(DateTime hoy) => !Hecha && Fecha.Date < hoy.Date;

        /// <summary>
        /// Defaults to an empty array when no initializer sets it.
        /// </summary>
        public IReadOnlyList<long> Personal { get; init; } = Array.Empty<long>();
    }
}
