/*
 * Immutable read models for analysis and maintenance results: stage and profile aggregates,
 * production yield, maintenance plans with a readable frequency, and maintenance records.
 */
using System.Globalization;

namespace PrivoRix.Services;

public static partial class IndustriaService
{
    // ───────────── Modelos de lectura ─────────────

    public sealed record EtapaAnalisis(string Etapa, string Color,
        double MinReal, double MinEstandar, double CostoManoObra,
        double MinEspera, int Ordenes);

    public sealed record PerfilAnalisis(string Perfil, string Color,
        int Ordenes, double Horas, double LeadTimeHoras);

    public sealed partial record Rinde(string Producto, double Pedido, double Producido, double Merma);

    public sealed record PlanMant(long Id, long CentroId, string Centro, string Tarea,
        int CadaDias, double CadaHoras, DateTime Desde, bool Activo,
        DateTime? Ultima, DateTime? Proxima, double HorasDesdeUltima, string Estado)
    {
        /// <summary>
        /// Only non-empty parts are joined. With CadaDias 30 and CadaHoras 12.5 this gives "cada 30
        /// días o cada 12,5 h de uso", using the es-CL decimal comma. With both zero it gives an
        /// empty string.
        /// </summary>
        public string CadaTxt => string.Join(" o ", new[] {
            CadaDias  > 0 ? $"cada {CadaDias} días" : "",
            CadaHoras > 0 ? "cada " + CadaHoras.ToString("0.#", CultureInfo.GetCultureInfo("es-CL")) + " h de uso" : ""
        }.Where(x => x.Length > 0));
    }

    /// <summary>
    /// PlanId is nullable, so a record may have no linked plan.
    /// </summary>
    public sealed record RegistroMant(long Id, long CentroId, string Centro, long? PlanId,
        string Tipo, DateTime Fecha, string Descripcion, double Minutos, double Costo,
        string Usuario);
}
