/*
 * Declares the immutable records that TerrenoService uses for material requisitions, their lines
 * and their history steps, and for workshop stages and workshop step entries. A Requisicion
 * carries its lines and steps. Its computed members derive openness, shortage count and lateness
 * from the state string, the required date and each line's Falta.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    // ════════════════════════════════════════════════════════════════
    //  REQUISICIÓN → BODEGA → COMPRA
    // ════════════════════════════════════════════════════════════════
    public sealed record LineaRequisicion(
        long? ProductoId, string Codigo, string Descripcion, string Unidad,
        double Cantidad, double EnBodega, bool Inventariable, string Proveedor,
        long Id, string EstadoItem, string Obs, long? ObraId, string ObraItem)
    {
        /// <summary>
        /// Both flags compare exactly against uppercase strings, so any other value, including a
        /// different casing, makes both false.
        /// </summary>
        public bool Rechazado => EstadoItem == "RECHAZADO";
        public bool Aprobado => EstadoItem == "APROBADO";

        /// <summary>Lo que se pide menos lo que hay en bodega. Cero cuando alcanza o cuando no es inventariable.</summary>
        public double Falta => Inventariable ? Math.Max(0, Math.Round(Cantidad - EnBodega, 4)) : 0;
    }

    public sealed record PasoRequisicion(DateTime Momento, string Estado, string Quien, string Nota);

    public sealed record Requisicion(
        long Id, long Numero, DateTime Fecha, DateTime? Requerida,
        long? ObraId, string? Obra, long? SolicitanteId, string Solicitante,
        string? Observacion, string Estado, DateTime? Entregada,
        IReadOnlyList<LineaRequisicion> Lineas,
        string Motivo, string Ordenes, IReadOnlyList<PasoRequisicion> Pasos)
    {
        /// <summary>
        /// Only these four states count as open. Any other state makes ConFalta zero and Atrasada
        /// false.
        /// </summary>
        public bool Abierta => Estado is "SOLICITADA" or "EN_OPERACIONES" or "EN_GERENCIA" or "APROBADA";
        /// <summary>
        /// Lines whose Falta values are 2, 0 and 0.5 give a count of 2.
        /// </summary>
        public int ConFalta => Abierta ? Lineas.Count(l => l.Falta > 0) : 0;
        /// <summary>
        /// Only the dates are compared, so the time of day is ignored. Required on the 5th at 18:00
        /// and checked on the 6th at 08:00 is late, while the same day is not. A null Requerida is
        /// never late.
        /// </summary>
        public bool Atrasada(DateTime hoy) => Abierta && Requerida is { } r && r.Date < hoy.Date;
        public string NombreEstado => NombreEstadoRequisicion(Estado);
    }

    // ════════════════════════════════════════════════════════════════
    //  CATÁLOGO DE ETAPAS DEL TALLER
    // ════════════════════════════════════════════════════════════════
    public sealed record EtapaTaller(string Clave, string Nombre, string Grupo, bool EsRevision);

    // ════════════════════════════════════════════════════════════════
    //  REVISIÓN, ARMADO Y PRUEBAS
    // ════════════════════════════════════════════════════════════════
    public sealed partial record PasoTaller(long Id, DateTime Momento, string Etapa, string Tipo, string Texto, string Quien);
}
