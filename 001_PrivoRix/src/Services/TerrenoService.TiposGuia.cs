using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>Guías de despacho del terreno.</summary>
public static partial class TerrenoService
{
    // === Emisión de guías (migración 65) ===

    /// <summary>Línea de una guía: producto con código y descripción.</summary>
    public sealed partial record LineaGuia(long? ProductoId, string Codigo, string Descripcion, string Unidad, double Cantidad, double NetoUnitario)
    {
        /// <summary>
        /// Net per line, with no rounding: 2.5 units at 1000 each gives 2500.
        /// </summary>
        public double Neto => Cantidad * NetoUnitario;
    }

    /// <summary>Guía ya emitida.</summary>
    public sealed record Guia(long Id, long Numero, DateTime Fecha, string Motivo,
        long? ObraId, string Obra, string Destinatario, string Rut, string Direccion,
        string Transportista, string Vehiculo, string Observacion, string Estado,
        IReadOnlyList<LineaGuia> Lineas)
    {
        /// <summary>
        /// Recomputed on every read from the lines; an empty line list gives 0.
        /// </summary>
        public double Neto => Lineas.Sum(l => l.Neto);
        /// <summary>
        /// Only the exact uppercase "ANULADA" marks a voided guide; any other casing or spelling
        /// counts as not voided.
        /// </summary>
        public bool Anulada => Estado == "ANULADA";
        // Orden de compra (migración 67).
        public string OrdenCompra { get; init; } = "";
        // Contacto al llamar en destino, fecha estimada de entrega, ciudad y el bodeguero (migración 70).
        public string Contacto { get; init; } = "";
        public string ContactoFono { get; init; } = "";
        public string Recibe { get; init; } = "";
        public DateTime? FechaEntrega { get; init; }
        public string Ciudad { get; init; } = "";
        public string EntregadoPor { get; init; } = "";

        // Recepción del cliente (migración 72): quién la recibió, identificado, conforme o no.
        public string RecibidoPor { get; init; } = "";
        public string RecibidoRut { get; init; } = "";
        public DateTime? RecibidoEn { get; init; }
        public string Condicion { get; init; } = "";       // CONFORME | OBSERVACIONES | RECHAZADA
        /// <summary>
        /// Any non-empty condition, including "RECHAZADA", counts as received; an empty string
        /// means the customer reception has not been recorded.
        /// </summary>
        public bool Recibida => Condicion.Length > 0;
        /// <summary>
        /// Any value outside the three known conditions, empty included, shows as blank text.
        /// </summary>
        public string CondicionTexto => Condicion switch
        {
            "CONFORME" => "Conforme",
            "OBSERVACIONES" => "Conforme con observaciones",
            "RECHAZADA" => "Rechazada",
            _ => ""
        };

        /// <summary>Evidencias adjuntas (migración 73).</summary>
        public int Adjuntos { get; init; }

        // Chofer y patente del reparto (migración 74).
        public string ChoferRut { get; init; } = "";
        public string Patente { get; init; } = "";

        // Tipo de la guía (migración 75): traslado o venta.
        public string Tipo { get; init; } = "";
        /// <summary>
        /// EsTraslado and EsVenta are both false when Tipo is empty or unknown, so neither one is
        /// the negation of the other.
        /// </summary>
        public bool EsTraslado => Tipo == TipoTraslado;
        // Comprobante cobrado ligado a la guía (migración 81).
        public long Comprobante { get; init; }
        public bool EsVenta => Tipo == TipoVenta;
        /// <summary>
        /// An empty or unknown type reads the same as a sale, so guides stored before the type
        /// existed show as dispatch guides.
        /// </summary>
        public string TipoTexto => Tipo switch
        {
            TipoTraslado => "Guía de traslado",
            TipoVenta => "Guía de despacho",
            _ => "Guía de despacho"
        };
    }

    // Datos del envío de la guía.
    public sealed partial record DatosGuia(string OrdenCompra = "", string Contacto = "", string ContactoFono = "", string Recibe = "", DateTime? FechaEntrega = null, string Ciudad = "", string EntregadoPor = "")
    {
        public string ChoferRut { get; init; } = "";
        public string Patente { get; init; } = "";
        public string Tipo { get; init; } = "";
        /// <summary>
        /// Null when no destination branch or customer is set on the shipping details.
        /// </summary>
        public long? SucursalDestinoId { get; init; }
        public long? ClienteId { get; init; }
        // Comprobante cobrado ligado a la guía (migración 81).
        public long Comprobante { get; init; }
    }
}
