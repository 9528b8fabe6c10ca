using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>Lo pedido al almacén para hacer la pieza — el detalle de la
    /// orden de la maestranza.</summary>
    public sealed record PiezaMaestranza(string Descripcion, double Cantidad, string Unidad);

    public sealed record HoraMaestranza(long Id, long OrdenId, long TrabajadorId,
        string Trabajador, DateTime Inicio, DateTime? Fin, double Horas,
        double ValorHh, string? Nota, bool AMano)
    {
        public string Etapa { get; init; } = "";
        /// <summary>
        /// A row with no end time counts as running only when it was not entered by hand;
        /// hand-entered rows without an end never count.
        /// </summary>
        public bool EnCurso => Fin == null && !AMano;
        /// <summary>
        /// Rounded per row to whole units, with ties to the nearest even value (2.5 h × 1001 =
        /// 2502.5 gives 2502), so labour cost is a sum of already-rounded rows.
        /// </summary>
        public double Costo => Math.Round(Horas * ValorHh);
    }

    /// <summary>Una orden de la maestranza: piezas pedidas, horas cargadas y
    /// los costos que de ahí salen.</summary>
    public sealed record OrdenMaestranza(long Id, long Numero, DateTime Fecha,
        DateTime? Requerida, long ObraId, string? Obra, string Descripcion,
        string Estado, DateTime? Terminada, DateTime? Despachada,
        string? Observacion, IReadOnlyList<PiezaMaestranza> Piezas,
        IReadOnlyList<HoraMaestranza> Horas, double CostoMaterial,
        double Producido = 0, string Etapa = "", string Analisis = "",
        string Complejidad = "", DateTime? EtapaDesde = null)
    {
        /// <summary>Días que lleva en la etapa actual.</summary>
        public int DiasEnEtapa(DateTime hoy) => EtapaDesde is { } d
            ? Math.Max(0, (hoy.Date - d.Date).Days) : 0;
        /// <summary>Cantidad total pedida de todas las piezas.</summary>
        public double Pedido => Piezas.Sum(p => p.Cantidad);
        /// <summary>La guía de salida de inventario.</summary>
        public long? GuiaId { get; init; }
        public long? GuiaNumero { get; init; }

        /// <summary>El material ya salió de la fábrica.</summary>
        public bool Salio => Estado is "DESPACHADA" or "EN_OBRA" or "ARMADA";
        /// <summary>Está abierta.</summary>
        public bool Abierta => Estado == "ABIERTA";
        /// <summary>Cómo la nombra el taller: su número, la obra a la que va, lo que hay que hacer, y si
        /// sigue abierta con la fecha requerida ya encima (hoy o antes).</summary>
        public string Patente => "N° " + Numero;
        public string Equipo => Obra ?? "";
        public string Falla => Descripcion;
        public bool Urgente => Abierta && Requerida is { } r && r.Date <= DateTime.Today;
        /// <summary>Sigue viva: abierta, terminada, despachada o en obra.</summary>
        public bool Viva => Estado is "ABIERTA" or "TERMINADA" or "DESPACHADA" or "EN_OBRA";

        /// <summary>
        /// Rounded to two decimals only after summing, so each row keeps its full precision.
        /// </summary>
        public double HorasTotal => Math.Round(Horas.Sum(h => h.Horas), 2);
        /// <summary>
        /// Sums the rounded row costs, so it can differ from rounding hours times rate over the
        /// whole order.
        /// </summary>
        public double CostoManoObra => Horas.Sum(h => h.Costo);
        /// <summary>
        /// Material cost is taken as given.
        /// </summary>
        public double CostoTotal => CostoManoObra + CostoMaterial;
        /// <summary>
        /// Counts the rows still running, not the workers, so one worker with two open rows counts
        /// twice.
        /// </summary>
        public int EnCurso => Horas.Count(h => h.EnCurso);

        /// <summary>Abierta y con la fecha requerida ya pasada.</summary>
        public bool Atrasada(DateTime hoy) => Abierta && Requerida is { } r && r.Date < hoy.Date;

        public string NombreEstado => NombreEstadoMaestranza(Estado);
    }
}
