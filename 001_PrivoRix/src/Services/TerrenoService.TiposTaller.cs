using System.IO;

namespace PrivoRix.Services;

/// <summary>
/// Control de calidad en taller.
/// </summary>
public static partial class TerrenoService
{
    // ─────────────────────────────────────────────────────────────────────
    //  Línea de tiempo de la orden
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Avance de una orden, para la línea de tiempo.</summary>
    public sealed partial record PasoTaller;

    // ─────────────────────────────────────────────────────────────────────
    //  Control de calidad
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Una revisión de taller de una orden.</summary>
    public sealed record RevisionTaller(long Id, long OrdenId, long Numero,
        long ObraId, string Obra, string Orden, string Etapa, DateTime Momento,
        string Resultado, string Observacion, string Revisor, int Fotos)
    {
        /// <summary>
        /// Exact, case-sensitive match: any other Resultado counts as not approved.
        /// </summary>
        public bool Aprobada => Resultado == "APROBADA";
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Adjuntos del taller
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Un archivo adjunto a una orden de fabricación.</summary>
    public sealed record AdjuntoTaller(long Id, long OrdenId, string Nombre,
        string Ruta, long Tamano, DateTime Momento, string Quien)
    {
        /// <summary>
        /// An empty Ruta marks an attachment held remotely, so the record never stores a local path
        /// for it.
        /// </summary>
        public bool EnLaNube => Ruta.Length == 0;
        /// <summary>
        /// A cloud attachment always counts as existing, so the disk is checked only for local
        /// paths. File.Exists hits the file system on every read and returns false for an
        /// unreadable or malformed path.
        /// </summary>
        public bool Existe => EnLaNube || File.Exists(Ruta);
    }

}
