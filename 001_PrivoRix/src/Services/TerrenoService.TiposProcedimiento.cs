namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>Una cuadrilla de campo, con la gente que la compone.</summary>
    public sealed partial record Cuadrilla;

    /// <summary>
    /// Un procedimiento de trabajo asignado: la cabecera con la que se reconoce el documento y los
    /// numeros que dicen de un vistazo hasta donde esta escrito. <see cref="Pasos"/> y
    /// <see cref="Adjuntos"/> son recuentos y no se traen aqui, porque el listado los necesita al
    /// levantarse y el listado no tiene que descargarse el cuerpo de nada.
    /// </summary>
    public sealed record Procedimiento(long Id, string Codigo, string Revision, string Titulo,
        string Resumen, string ElaboradoPor, string ElaboradoCargo, string RevisadoPor,
        string RevisadoCargo, bool Activo, int Pasos, int Adjuntos)
    {
        /// <summary>"PROT-006 · Rev. 1.2": lo que lleva un procedimiento para localizarlo en la
        /// obra y para que nadie trabaje con uno viejo. SIEMPRE empieza por el documento y no por
        /// el titulo, porque "el de la revision 1.2" es como se pregunta en la oficina.</summary>
        public string Referencia => string.Join(" · ",
            new[] { Codigo, Revision.Length > 0 ? "Rev. " + Revision : "" }.Where(x => x.Length > 0));

        /// <summary>Autor con su cargo, que es lo que firma: sin el cargo no pone de que da fe
        /// la firma.</summary>
        public string Autor => ElaboradoPor.Length > 0
            ? ElaboradoPor + (ElaboradoCargo.Length > 0 ? " · " + ElaboradoCargo : "") : "";

        /// <summary>Quien aprueba: quien lo da por bueno para obra y con que responsabilidad.</summary>
        public string Aprueba => RevisadoPor.Length > 0
            ? RevisadoPor + (RevisadoCargo.Length > 0 ? " · " + RevisadoCargo : "") : "";
    }

    /// <summary>Un paso en orden dentro de un procedimiento.</summary>
    public sealed record PasoProcedimiento(long Id, long ProcedimientoId, int Numero,
        string Titulo, string Texto);

    /// <summary>Una linea de la bitacora. <paramref name="Estado"/> es la clave estable
    /// (hecho/avanzado/bloqueo).</summary>
    public sealed record LineaBitacora(DateTime Dia, string Actividad, string Unidades, string Estado);

    public sealed partial record PartidaEjecutada(
        long ItemId, long ProtocoloId, string Protocolo, string Grupo, string Nombre,
        bool Propia, bool PorPiso, string Repite,
        int Total, int Hechos, int Visados, int EnPeriodo,
        DateTime? Ultima, string UltimoQuien)
    {
        /// <summary>
        /// Clamped at zero, so recording more items than the total (Hechos 12 of Total 10) shows
        /// nothing left rather than -2.
        /// </summary>
        public int Falta => Math.Max(0, Total - Hechos);
        /// <summary>
        /// With no total the percentage is 0 instead of dividing by zero; otherwise it is rounded
        /// to one decimal, e.g. 2 of 3 gives 66.7. It is not capped, so 12 of 10 gives 120.
        /// </summary>
        public double Pct => Total <= 0 ? 0 : Math.Round(Hechos * 100.0 / Total, 1);
        /// <summary>
        /// A partida with Total 0 is never finished, even though Falta is 0 and Pct is 0 for it;
        /// over-recording still counts as finished.
        /// </summary>
        public bool Terminada => Total > 0 && Hechos >= Total;
        /// <summary>
        /// Depends only on Hechos, so a partida with Total 0 and some recorded items counts as
        /// started but never as finished.
        /// </summary>
        public bool Empezada => Hechos > 0;

        /// <summary>
        /// Como se registra esta partida, o "" cuando no hay nada que contar.
        /// </summary>
        public string ComoSeRegistra { get; init; } = "";
    }
}
