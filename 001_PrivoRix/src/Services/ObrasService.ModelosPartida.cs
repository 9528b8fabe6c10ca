namespace PrivoRix.Services;

/// <summary>
/// Gestión de Obras y presupuesto por partidas con APU.
///
/// Un <see cref="Obra"/> opcionalmente vinculada a un cliente. Cada partida puede tener APU
/// con cantidad y costo unitario (CU) por insumo. El precio de venta es el costo directo
/// unitario escalado por un factor de precio, salvo que la partida tenga precio manual.
/// </summary>
public static partial class ObrasService
{
    public sealed record Obra(
        long Id, string Codigo, string Nombre,
        long? ClienteId, string? Cliente, string Direccion,
        DateTime? Inicio, DateTime? Termino, string Estado,
        double GgPct, double UtilPct, double RetencionPct, double Anticipo,
        string Observaciones)
    {
        /// <summary>
        /// Exact, case-sensitive comparison with the state text.
        /// </summary>
        public bool Anulada => Estado == "ANULADA";
    }

    /// <summary>Una línea del APU: un insumo directo de la partida.</summary>
    public sealed record LineaApu(
        string Tipo, long? ProductoId, string Descripcion,
        string Unidad, double Cantidad, double CostoUnit)
    {
        public double Costo => Math.Round(Cantidad * CostoUnit, 2);
    }

    public sealed record Partida(
        long Id, long ObraId, string Item, string Descripcion,
        string Unidad, double Cantidad, double? PrecioManual, bool Adicional,
        DateTime? Inicio, DateTime? Fin, int Orden,
        IReadOnlyList<LineaApu> Apu,
        double FactorPrecio,
        double Avanzado)
    {
        /// <summary>
        /// Each APU line is already rounded to 2 decimals, so this sums rounded line costs. An
        /// empty APU gives 0.
        /// </summary>
        public double CostoDirectoUnit => Math.Round(Apu.Sum(a => a.Costo), 2);

        /// <summary>
        /// A manual price wins even when it is zero. Otherwise the price is rounded to whole units,
        /// e.g. 1234.56 × 1.35 = 1666.656 becomes 1667.
        /// </summary>
        public double PrecioUnit => PrecioManual ?? Math.Round(CostoDirectoUnit * FactorPrecio, 0);

        /// <summary>
        /// Uses the already rounded unit price, e.g. 2.5 × 1667 = 4167.5 becomes 4168 (Math.Round
        /// rounds halves to even).
        /// </summary>
        public double Total => Math.Round(Cantidad * PrecioUnit, 0);

        public double CostoDirecto => Math.Round(Cantidad * CostoDirectoUnit, 2);

        /// <summary>% de avance respecto de la cantidad de la partida.</summary>
        public double? AvancePct => Cantidad > 0 ? Math.Min(100, Avanzado / Cantidad * 100) : null;

        /// <summary>Valor económico del avance (Cantidad avanzada × precio unitario).
        /// El avance nunca cuenta más allá de la cantidad de la partida.</summary>
        public double ValorAvanzado => Math.Round(Math.Min(Avanzado, Cantidad) * PrecioUnit, 0);

        /// <summary>
        /// Type matching is exact and case-sensitive. Because each type is rounded separately, the
        /// per-type costs may not add up exactly to CostoDirecto.
        /// </summary>
        public double CostoPorTipo(string tipo) =>
            Math.Round(Cantidad * Apu.Where(a => a.Tipo == tipo).Sum(a => a.Costo), 2);
    }

    /// <summary>Un avance registrado sobre una partida.</summary>
    public sealed partial record Avance(
        long Id, long PartidaId, string Partida, string Unidad,
        DateTime Fecha, double Cantidad, string? Observaciones);
}
