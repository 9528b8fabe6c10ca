namespace PrivoRix.Services;

public static partial class SiiBridge
{
    public sealed partial record NotaBoletaPreparada
    {
        public FirmaAutomatica Firma
        {
            get => aons;
            init => aons = value;
        }
    }

    /// <summary>Un documento de un registro RCV (venta o compra).</summary>
    public sealed record DocumentoRcv(
        string TipoDte,        // "33", "39", "61"…
        string Folio,
        string RutContraparte, // receptor en ventas, emisor en compras
        string RazonSocial,
        string FechaEmision,
        double Neto,
        double Iva,
        double Exento,
        double Total,
        string TipoReferencia,
        string FolioReferencia);

    /// <summary>Registro RCV ya interpretado, con sus banderas de completitud.</summary>
    public sealed record RegistroRcv(
        string Rut,
        string Periodo,
        bool EsVenta,
        IReadOnlyList<DocumentoRcv> Documentos,
        bool Incompleto,
        IReadOnlyList<string> TiposRechazados);

    /// <summary>Receptor según el SII: razón social, direcciones y giros conocidos.</summary>
    public sealed record ReceptorSii(
        string Rut,
        string RazonSocial,
        IReadOnlyList<DireccionSii> Direcciones,
        IReadOnlyList<string> Giros);

    /// <summary>Una dirección del receptor conocida por el SII.</summary>
    public sealed record DireccionSii(string Direccion, string Comuna, string Ciudad = "")
    {
        /// <summary>
        /// When the commune is empty, only the address is shown; Ciudad never appears in the text.
        /// </summary>
        public override string ToString() => Comuna.Length > 0 ? $"{Direccion} — {Comuna}" : Direccion;
    }

    /// <summary>Un documento ya emitido, con su representación y su PDF.</summary>
    public sealed partial record DocumentoEmitido(
        string Tipo,
        string Folio,
        string ReceptorRut,
        RepresentacionDte Representacion,
        byte[] Pdf)
    {
        public bool EsFactura
        {
            get
            {
                var tipo = (Tipo ?? "").ToUpperInvariant();
                // The check is case-insensitive, and a name containing "NOTA" (for example a
                // credit note) is never counted as an invoice. A null Tipo is treated as an empty
                // string and gives false.
                return tipo.Contains("FACTURA") && !tipo.Contains("NOTA");
            }
        }

        public bool FolioEs(string folio)
        {
            // Leading zeros are dropped on both sides, so "00123" and "123" are treated as the
            // same folio.
            var propio = SoloDigitos(Folio).TrimStart('0');
            // A folio with no digits, or only zeros, leaves nothing to compare, so it never
            // matches anything, not even another empty folio.
            return propio.Length > 0 && propio == SoloDigitos(folio).TrimStart('0');
        }
    }
}
