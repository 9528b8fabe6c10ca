/*
 * Plain models for the commerce module: shipping options per branch, online-store orders with
 * their detail lines, history movements and attached payment receipts. Each class holds raw values
 * in settable properties and adds read-only text properties for display. Those text properties are
 * computed again on every read, mostly by passing the raw value to the static formatting helpers
 * on TiendaService, so changing a raw property changes its text at once. The classes hold no
 * shared state and need no calls in a set order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivoRix.Services
{
    // Módulo Comercio — pedidos y opciones de envío por sucursal.

    /// <summary>Método de envío activo.</summary>
    public class OpcionEnvio
    {
        public long Id { get; set; }
        public string OptionKey { get; set; } = "";
        public string Tipo { get; set; } = "flat";
        public string Etiqueta { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public double Costo { get; set; }
        public double CompraMinima { get; set; }
        public double EnvioGratisDesde { get; set; }
        public bool Activa { get; set; } = true;
        public bool PideDireccion { get; set; } = true;
        public long? ProductoDespachoId { get; set; }
        /// <summary>
        /// Starts as an empty list, not null, so code can loop over or add branch ids on a new
        /// option without a null check.
        /// </summary>
        public List<long> Sucursales { get; set; } = new();
        public int Orden { get; set; }

        /// <summary>
        /// Tipo starts as "flat", so a new option is shown with whatever label EtiquetaTipoEnvio
        /// gives that key.
        /// </summary>
        public string TipoTexto => TiendaService.EtiquetaTipoEnvio(Tipo);
        public string CostoTexto => TiendaService.Pesos(Costo);
        /// <summary>
        /// A threshold of zero or below means free shipping never applies and shows a dash; for
        /// example, 0 gives "—" while 30000 goes through Pesos.
        /// </summary>
        public string GratisTexto => EnvioGratisDesde > 0 ? TiendaService.Pesos(EnvioGratisDesde) : "—";
        public string ActivaTexto => Activa ? "Sí" : "No";
    }

    /// <summary>Pedido recibido desde la tienda online.</summary>
    public class PedidoTienda
    {
        public long Id { get; set; }
        public string Codigo { get; set; } = "";
        public string CreadoEn { get; set; } = "";
        public double Total { get; set; }
        public double Subtotal { get; set; }
        public double EnvioCosto { get; set; }
        public string ClienteNombre { get; set; } = "";
        public string ClienteRut { get; set; } = "";
        public string ClienteEmail { get; set; } = "";
        public string ClienteTelefono { get; set; } = "";
        /// <summary>
        /// The payment and logistics states start as "pending" and "pendiente", and the text
        /// properties below turn these keys into labels.
        /// </summary>
        public string PagoEstado { get; set; } = "pending";
        public string PagoMetodo { get; set; } = "";
        public string PagoMetodoDetalle { get; set; } = "";
        public string PagoReferencia { get; set; } = "";
        public string Estado { get; set; } = "";
        public string EstadoLogistico { get; set; } = "pendiente";
        public long? VentaId { get; set; }
        public string DocTipo { get; set; } = "";
        public string EnvioNombre { get; set; } = "";
        public string EnvioDireccion { get; set; } = "";
        public string EnvioComuna { get; set; } = "";
        public string EnvioCiudad { get; set; } = "";
        public string EnvioIndicaciones { get; set; } = "";

        /// <summary>Marca de selección en la lista de pedidos.</summary>
        public bool Seleccionado { get; set; }

        public string FechaTexto => TiendaService.FechaCorta(CreadoEn);
        public string TotalTexto => TiendaService.Pesos(Total);
        public string PagoTexto => TiendaService.EtiquetaPago(PagoEstado);
        public string LogisticaTexto => TiendaService.EtiquetaLogistica(EstadoLogistico);
        public string EstadoTexto => TiendaService.EtiquetaEstado(Estado);
        /// <summary>
        /// A blank or whitespace RUT leaves only the name; a name "Nombre" with RUT "1-9" gives
        /// "Nombre  ·  1-9", with two spaces on each side of the dot.
        /// </summary>
        public string ClienteTexto => string.IsNullOrWhiteSpace(ClienteRut)
            ? ClienteNombre : ClienteNombre + "  ·  " + ClienteRut;
        /// <summary>
        /// A null or non-positive sale id counts as unlinked; for example, null or 0 gives "Sin
        /// venta vinculada" and 42 gives "#42".
        /// </summary>
        public string VentaTexto => VentaId.HasValue && VentaId.Value > 0 ? "#" + VentaId.Value : "Sin venta vinculada";
        /// <summary>
        /// The match ignores case, so "Anulado" or "ANULADO" also count as voided, but text with
        /// extra spaces does not.
        /// </summary>
        public bool EstaAnulado => string.Equals(Estado, "anulado", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Línea de detalle de un pedido.</summary>
    public class LineaPedido
    {
        public string Producto { get; set; } = "";
        public double Cantidad { get; set; }
        public double PrecioUnitario { get; set; }
        public double Subtotal { get; set; }

        /// <summary>
        /// Uses the Chilean culture, so the decimal separator is a comma and at most two decimals
        /// show; 2.5 gives "2,5", 3 gives "3", and 1.256 gives "1,26".
        /// </summary>
        public string CantidadTexto => Cantidad.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-CL"));
        public string PrecioTexto => TiendaService.Pesos(PrecioUnitario);
        public string SubtotalTexto => TiendaService.Pesos(Subtotal);
    }

    /// <summary>Movimiento del historial de un pedido.</summary>
    public class MovimientoPedido
    {
        public string Estado { get; set; } = "";
        public string Comentario { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string CreadoEn { get; set; } = "";

        public string EstadoTexto => TiendaService.EtiquetaHistorial(Estado);
        public string FechaTexto => TiendaService.FechaCorta(CreadoEn);
        /// <summary>
        /// A blank user gives an empty string, and HayUsuario lets the view hide the line.
        /// </summary>
        public string UsuarioTexto => string.IsNullOrWhiteSpace(Usuario) ? "" : "Registrado por " + Usuario;
        public bool HayComentario => !string.IsNullOrWhiteSpace(Comentario);
        public bool HayUsuario => !string.IsNullOrWhiteSpace(Usuario);
    }

    /// <summary>Archivo adjunto de un pedido (comprobante de pago).</summary>
    public class AdjuntoPedido
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Tipo { get; set; } = "";
        public long Tamano { get; set; }
        public string CreadoEn { get; set; } = "";

        public string FechaTexto => TiendaService.FechaCorta(CreadoEn);
        /// <summary>
        /// The size is divided by 1024 and rounded to a whole number; 2048 gives "2 KB" and 300
        /// gives "0 KB", while zero or a negative size gives an empty string.
        /// </summary>
        public string PesoTexto => Tamano > 0 ? (Tamano / 1024.0).ToString("0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) + " KB" : "";
    }
}
