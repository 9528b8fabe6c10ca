namespace PrivoRix.Services;

// Lo propio de ObrasService.ModelosEp.cs (que queda fuera del build: su Avance y su EventoEp repiten los
// de ObrasService.ModelosPartida.cs y ObrasService.ModelosGasto.cs).
public static partial class ObrasService
{
    public sealed record LineaEp(long PartidaId, string Item, string Descripcion,
        string Unidad, double CantidadContrato, double PrecioUnit,
        double Anterior, double Periodo)
    {
        /// <summary>
        /// Example: 40 previous plus 10 this period gives 50.
        /// </summary>
        public double Acumulado => Anterior + Periodo;
        /// <summary>Sin IVA: el IVA lo aplica la cabecera del estado de pago.</summary>
        public double Monto => Math.Round(Periodo * PrecioUnit, 0);
        /// <summary>
        /// Null when the contract quantity is zero or negative, which avoids dividing by zero.
        /// Example: 50 accumulated of 200 contracted gives 25.
        /// </summary>
        public double? Pct => CantidadContrato > 0 ? Acumulado / CantidadContrato * 100 : null;
    }

    public sealed record EstadoPago(long Id, long Numero, DateTime Fecha,
        string Estado, double Monto, double Retencion, double AnticipoDesc,
        double Neto, double Iva, double Total, string Factura, DateTime? FechaPago,
        string Observaciones, IReadOnlyList<LineaEp> Lineas,
        long? VentaId = null, string VentaEstadoPago = "", string FormaPago = "",
        int Adjuntos = 0)
    {
        /// <summary>
        /// Only an exact, case-sensitive "ANULADO" excludes a statement; any other state counts as
        /// in force.
        /// </summary>
        public bool Vigente => Estado != "ANULADO";

        public bool Facturado => VentaId != null;

        /// <summary>
        /// A statement counts as paid when either it or its linked sale is marked PAGADO.
        /// </summary>
        public bool Pagado => Estado == "PAGADO" || VentaEstadoPago == "PAGADO";
    }

    public sealed record AdjuntoEp(long Id, string Nombre, long Tamano,
        DateTime Fecha, string Autor);
}
