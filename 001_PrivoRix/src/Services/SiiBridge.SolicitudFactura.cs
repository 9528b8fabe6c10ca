namespace PrivoRix.Services;

/// <summary>
/// Puente al SII: datos de las solicitudes de emisión de Facturas.
/// </summary>
public static partial class SiiBridge
{
    /// <summary>Una línea de detalle del documento. <c>Codigo</c> es opcional.</summary>
    public sealed partial record LineaFactura(string? Codigo, string Nombre, string? Descripcion,
        double Cantidad, string? Unidad, double PrecioUnitario, double DescuentoPct);

    /// <summary>Datos del receptor que complementan al rut.</summary>
    public sealed partial record DatosReceptor(string RazonSocial, string Giro, string? Direccion,
        string? Comuna, string? Ciudad, string? Contacto);

    /// <summary>Campos opcionales del documento: referencias, pagos y
    /// datos de transporte.</summary>
    public sealed record OpcionalesFactura(
        IReadOnlyList<ReferenciaFactura> Referencias,
        IReadOnlyList<PagoFactura> Pagos,
        string TipoCompra,
        string TipoVenta,
        TransporteFactura? Transporte)
    {
        /// <summary>True cuando ningún campo opcional aporta nada.</summary>
        public bool Vacio => Referencias.Count == 0 && Pagos.Count == 0
            && Transporte is null
            && (TipoCompra.Length == 0 || TipoCompra == "Del Giro")
            && (TipoVenta.Length == 0 || TipoVenta == "Del Giro");
    }

    /// <summary>Una Referencia del documento.</summary>
    public sealed record ReferenciaFactura(string Tipo, string? Folio, DateTime? Fecha, string Razon);

    /// <summary>Pago asociado al documento.</summary>
    public sealed record PagoFactura(DateTime Fecha, double Monto, string Glosa);

    /// <summary>Datos del transportista.</summary>
    public sealed record TransporteFactura(string RutSolicita, string RutTransporte,
        string Patente, string RutChofer, string NombreChofer);

    /// <summary>
    /// Full emission request. Sucursal defaults to an empty string rather than null. Receptor and
    /// Opcionales may be null; nothing in this record derives one from the other or from
    /// ReceptorRut. When Opcionales is present but its Vacio is true, it carries nothing beyond the
    /// defaults, since an empty TipoCompra or TipoVenta counts the same as "Del Giro". Items is
    /// taken as given: no check here rejects an empty list, zero quantities or negative amounts.
    /// </summary>
    public sealed record SolicitudFactura(
        string Empresa, string CiudadEmisor, string ReceptorRut, DateTime FechaEmision,
        string FormaPago, IReadOnlyList<LineaFactura> Items, string Sucursal = "",
        DatosReceptor? Receptor = null,
        OpcionalesFactura? Opcionales = null);
}
