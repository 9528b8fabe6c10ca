using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace PrivoRix.Services;

public static partial class SiiBridge
{
    public sealed partial record DocumentoEmitido
    {
        /// <summary>
        /// Lets a DocumentoEmitido be unpacked positionally, as in var (tipo, folio, rut, rep, pdf)
        /// = doc. The out parameters keep this order, so reordering them silently swaps the two
        /// leading strings at every call site.
        /// </summary>
        public void Deconstruct(
            out string Tipo, out string Folio, out string ReceptorRut,
            out RepresentacionDte Representacion, out byte[] Pdf)
        {
            Tipo = this.Tipo;
            Folio = this.Folio;
            ReceptorRut = this.ReceptorRut;
            Representacion = this.Representacion;
            // Pdf hands out the same array reference, not a copy, so writing into the unpacked
            // bytes changes this record's data too.
            Pdf = this.Pdf;
        }
    }

    /// <summary>Documento que el SII reporta como recibido por la empresa
    /// (DTEs de proveedores).</summary>
    public sealed partial record DocumentoRecibido(
        string Codigo, string EmisorRut, string RazonSocial,
        string Tipo, string Folio, string Fecha, double Monto);

    /// <summary>
    /// Cantidad, Precio and Valor stay strings as the SII publishes them; parse them before doing
    /// arithmetic.
    /// </summary>
    public sealed record LineaRecibida(
        string Codigo, string Descripcion, string Cantidad, string Precio, string Valor);

    /// <summary>Detalle íntegro de un recibido tal como lo publica el SII:
    /// líneas Detalle, totales y referencias.</summary>
    public sealed partial record RecibidoSii(
        string Codigo,
        string RazonSocialEmisor,
        string GiroEmisor,
        double Neto,
        double Exento,
        double Iva,
        double Total,
        List<LineaRecibida> Detalle,
        List<(string Tipo, string Folio, string Fecha, string Motivo)> Referencias);

    /// <summary>Avance del instalador del navegador.</summary>
    public sealed record AvanceNavegador(bool Instalando, int Pct, string Pieza, string Tamano);
}
