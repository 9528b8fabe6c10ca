using System;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// "Terreno": el control de obra del día a día. Tres cosas, sobre la información
/// que se va capturando y que antes se apuntaba aparte:
///
/// 1. La PROGRAMACIÓN diaria de cada obra (qué se va a hacer y quién) y las encargadas
///    que generan los trabajadores (<see cref="Tarea"/>).
/// 2. La intensidad de trabajo: cuánto se rinde (horas que se estimaban contra las que
///    realmente tomó) y los tiempos reales de cada actividad
///    (<see cref="Eficiencia"/>).
/// 3. El avance de obra en terreno: cada obra propia o de contrato con su grado físico
///    hoy y su intensidad, comparándola con su propio histórico y con el plazo de
///    contrato (lo que se llama Curva S o HH).
///
/// ENLACE con lo que ya existe, para no contar dos veces: lo que un trabajador da por
/// terminado en su encargada ES la producción de la obra (como la App del Trabajador),
/// y desde ahí se descarga material. Así el control de obra se alimenta solo, sin que
/// nadie lo cargue dos veces.
/// </summary>
public static partial class TerrenoService
{
    // ───────────────────────── Protocolo: Vivienda tipo ──────────────────────

    public sealed partial record PartidaEjecutada;

    // ───────────────────────── CENTROS DE COSTO (resumen) ────────────────────

    /// <summary>
    /// El RESUMEN de rentabilidad de TODOS los centros de costo en una sola pantalla:
    /// el principal (ObraId 0) y cada obra de contrato, con lo que vale el contrato y lo
    /// que se lleva gastado en materiales, mano de obra, maestranza y otros, el margen y
    /// el avance físico. Sirve para ver de un vistazo cuáles están perdiendo plata
    /// (el 82256 maestranza, el 86604 movilización, etc.).
    /// Reparto del período activo del módulo; los montos están al día de hoy.
    /// </summary>
    public sealed record CentroCosto(long ObraId, string Codigo, string Nombre, string Estado,
        double Ingresos, double Materiales, double ManoObra, double Otros,
        double Contrato, double AvancePct,
        double Maestranza = 0, double Movilizacion = 0)
    {
        /// <summary>
        /// ObraId 0 is reserved for the principal cost center, and every other id is a contract
        /// work site.
        /// </summary>
        public bool Principal => ObraId == 0;
        /// <summary>
        /// This is an exact, case-sensitive comparison against the stored state text, so a value
        /// with different casing or extra spaces does not count as terminated.
        /// </summary>
        public bool Terminada => Estado == "TERMINADA";
        /// <summary>
        /// Maestranza and Movilizacion default to 0, so a record built without them counts only
        /// materials, labour and other costs. Every cost field is added as given, so a negative
        /// amount lowers Costos.
        /// </summary>
        public double Costos => Materiales + ManoObra + Maestranza + Movilizacion + Otros;
        /// <summary>
        /// Utilidad is Ingresos minus Costos, and it goes negative when costs exceed income. For
        /// example, Ingresos 1000 and Costos 1200 give Utilidad -200, and MargenPct is then -20.0.
        /// </summary>
        public double Utilidad => Ingresos - Costos;
        /// <summary>Utilidad sobre lo que se factura* (* lo imputado a compras del CC).
        /// Distinto al margen económico, que el bloque calcula sobre el valor del contrato.</summary>
        public double? MargenPct => Ingresos > 0 ? Math.Round(Utilidad * 100 / Ingresos, 1) : null;
    }

    // ──────────────────────────── PROGRAMACIÓN ───────────────────────────────

    /// <summary>Cada ACTIVIDAD terminada vuelve con su FECHA REAL de término (cuándo se prendió
    /// de verdad en la pauta) y la de inicio (de la tarjeta), y se contrasta con la PROGRAMADA.
    /// Así se ve lo que justifica con atraso y, sobre todo, LO QUE SE ADELANTA por el efecto
    /// dominó: en todo programa hay un espacio de actividades sin secuencia, y el que termina
    /// yendo bien hace que las que siguen se hagan antes de lo previsto.</summary>
    public sealed record Tarea(long Id, long? ObraId, string Obra,
        long TrabajadorId, string Trabajador, string Titulo, string Detalle,
        DateTime Fecha, double HorasEstimadas,
        string Estado, DateTime? Inicio, DateTime? Termino,
        double HorasReales, string NotaTermino,
        /// <summary>Cargo para el que se pidió la faena (planificación de RRHH: aún
        /// no se sabe a quién se le pondrá adelante). Si está, manda sobre
        /// <see cref="Trabajador"/> al mostrarla.</summary>
        string Cargo = "")
    {
        /// <summary>A quién toca: el trabajador si ya se le asignó, el cargo si se
        /// pidió así (el recurso se busca o se contrata), o nada.</summary>
        public string Asignada => Trabajador.Length > 0 ? Trabajador
            : Cargo.Length > 0 ? "Cargo: " + Cargo : "Sin asignar";
        /// <summary>
        /// Only these two states count as open. Any other Estado string is treated as closed, so it
        /// can neither be atrasada while open nor feed into Rendimiento.
        /// </summary>
        public bool Abierta => Estado is "PENDIENTE" or "EN_CURSO";
        /// <summary>Abierta con el día previsto ya pasado, o terminada después del día previsto.</summary>
        public bool Atrasada(DateTime hoy) =>
            Estado == "TERMINADA" ? (Termino?.Date ?? DateTime.MinValue) > Fecha.Date
                                  : Abierta && hoy.Date > Fecha.Date;
        /// <summary>Qué tanto se rindió: las horas que se estimaban entre las que
        /// tomó de verdad. Sobre 1 se adelantó, bajo 1 se atrasó.</summary>
        public double? Rendimiento => Estado == "TERMINADA"
            && HorasEstimadas > 0 && HorasReales > 0
                ? HorasEstimadas / HorasReales : null;
    }

    // ──────────────────────────── EFICIENCIA ─────────────────────────────────

    /// <summary>Qué tan rápido y de acuerdo a lo que se estimaba trabaja cada
    /// persona, en el período pedido. El índice de tiempo es horas reales sobre
    /// las estimadas: menor a 1 significa que terminó antes de lo que se calculaba
    /// (el puntaje ya descuenta lo despachado a destiempo).</summary>
    public sealed partial record Eficiencia(long TrabajadorId, string Trabajador, string Cargo,
        int Tareas, int Obras, double HorasEstimadas, double HorasReales,
        double IndiceTiempo, double EnPlazoPct, double? IndiceMaterial,
        double Puntaje, bool PocosDatos)
    {
        /// <summary>
        /// Lugar is not part of the positional constructor, so it stays 0 until it is set with an
        /// init, for example when the ranking is built. Records that compare equal except for Lugar
        /// are still different, because Lugar takes part in record equality.
        /// </summary>
        public int Lugar { get; init; }
    }
}
