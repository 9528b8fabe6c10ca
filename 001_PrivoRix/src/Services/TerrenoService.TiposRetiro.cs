using System;

namespace PrivoRix.Services;

/// <summary>
/// Retiros de material a obra: cada retiro queda trazado por obra, trabajador y producto.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>Un despacho ligado a una obra, a un trabajador y a un producto.</summary>
    public sealed record Retiro(long Id, long ObraId, string Obra, long TrabajadorId, string Trabajador,
        long ProductoId, string Codigo, string Producto, string Unidad, double Cantidad, double CostoUnit,
        DateTime Fecha, string Item, string Torre, int Piso, bool Anulado)
    {
        /// <summary>Lo que queda cargado a la obra.</summary>
        public double Costo => Math.Round(Cantidad * CostoUnit);
    }

    /// <summary>
    /// Lo que un trabajador ha retirado de un producto, comparado contra su propio promedio
    /// y no contra la obra entera.
    /// </summary>
    public sealed record ConsumoTrabajador(long TrabajadorId, string Trabajador, long ProductoId,
        string Producto, string Unidad, double Cantidad, double Costo, int Retiros, double Promedio)
    {
        /// <summary>Cuántas veces su promedio se llevó.</summary>
        public double Veces => Promedio > 0 ? Cantidad / Promedio : 0;

        /// <summary>Marca para revisar lo que llega a 1,5 veces el promedio.</summary>
        public bool Revisar => Veces >= 1.5 && Retiros > 0;
    }

    /// <summary>Un producto bajo su mínimo.</summary>
    public sealed record StockCritico(long ProductoId, string Codigo, string Producto, string Unidad,
        double Stock, double Minimo)
    {
        /// <summary>
        /// Never negative: a product at or above its minimum gives 0 instead of a negative
        /// shortfall. Example: Minimo 20, Stock 8 gives 12; Stock 25 gives 0.
        /// </summary>
        public double Falta => Math.Max(Minimo - Stock, 0);
    }

    /// <summary>La obra puesta al lado de lo que ha costado.</summary>
    public sealed record CostoObra(ObraT Obra, double Contrato, double Materiales, double ManoObra,
        double Horas, double OtrosGastos, double AvancePct, double Maestranza = 0, double HorasMaestranza = 0,
        double Movilizacion = 0)
    {
        /// <summary>
        /// Horas and HorasMaestranza are left out on purpose, since they are hours and not money;
        /// only cost amounts add into the total.
        /// </summary>
        public double Total => Materiales + ManoObra + Maestranza + Movilizacion + OtrosGastos;
        /// <summary>
        /// Goes negative when the costs pass the contract. With no contract (Contrato 0) it equals
        /// minus Total, which is why MargenPct returns null in that case. Example: Contrato
        /// 1000000, Total 850000 gives Margen 150000 and MargenPct 15.0.
        /// </summary>
        public double Margen => Contrato - Total;

        /// <summary>% de margen sobre el contrato. null si la obra no tiene contrato.</summary>
        public double? MargenPct => Contrato > 0 ? Math.Round(Margen * 100d / Contrato, 1) : null;
    }
}
