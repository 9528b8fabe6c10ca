/*
 * Records for workers, sites and clock-ins, with computed properties for phone clock-in
 * eligibility, geofence presence and the tower list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>Trabajador de planta con capacidad operativa en terreno.</summary>
    public sealed record Trabajador(long Id, string Rut, string Nombre, string Cargo,
        double ValorHh, long? UsuarioId, string Usuario, bool Activo,
        bool ConFoto = false, bool UsaGeo = false, DateTime? ConsentEn = null)
    {
        /// <summary>
        /// Requires both the geolocation flag and a recorded consent time.
        /// </summary>
        public bool PuedeMarcarPorTelefono => UsaGeo && ConsentEn is not null;
    }

    /// <summary>Obra con su geocerca y torres.</summary>
    public sealed record ObraT(long Id, string Codigo, string Nombre, string Cliente,
        string Direccion, string Estado, double? Latitud, double? Longitud, double RadioM,
        string Torres, int Pisos, long? ProtocoloId, string Protocolo, double MontoContrato,
        string Contacto = "", string ContactoFono = "")
    {
        /// <summary>
        /// A geofence needs both coordinates.
        /// </summary>
        public bool TieneGeocerca => Latitud is not null && Longitud is not null;
        /// <summary>
        /// Splits on commas, trims, drops empties and duplicates: "A, B,,A" gives A and B; a blank
        /// string gives one empty entry, so the list is never empty.
        /// </summary>
        public IReadOnlyList<string> ListaTorres =>
            Torres.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct().ToList() is { Count: > 0 } l ? l : [""];
        // Texto compuesto para mostrar la obra en combos.
        public string Rotulo => $"{Codigo} · {Nombre}";
    }

    /// <summary>Marcación registrada.</summary>
    public sealed partial record Marcacion(long Id, long TrabajadorId, string Trabajador,
        long ObraId, string Obra, string Tipo, DateTime Momento,
        double? Latitud, double? Longitud, double? DistanciaM,
        bool Dentro, string Origen, bool ConFoto, string Nota);
}
