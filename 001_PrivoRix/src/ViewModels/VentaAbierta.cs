using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Una pestaña del POS: una venta abierta con su carro y su cliente/medio. Solo lo que resume la
// franja de pestañas (EsActiva/Detalle) es observable; el resto son datos internos sin notificación.
public partial class VentaAbierta : ObservableObject
{
    public int Numero { get; init; }
    /// <summary>
    /// Numero is init-only, so the title never changes and needs no notification.
    /// </summary>
    public string Titulo => "Venta " + Numero;

    [ObservableProperty] private bool _esActiva;

    // Resumen bajo el título.
    [ObservableProperty] private string _detalle = "Vacía";

    /// <summary>
    /// These fields raise no notifications, so changing the cart or the customer does not refresh
    /// the tab strip. Detalle has to be set explicitly.
    /// </summary>
    internal List<ItemCarro> Items = new();
    internal string Tipo = "BOLETA";
    internal string Rut = "", RazonSocial = "", Direccion = "";
    /// <summary>
    /// These ids default to 0 until a customer, price list or payment method is chosen.
    /// </summary>
    internal long IdCliente, ListaId, MedioId;
    internal string DocNumero = "";
    internal PrivoRix.Services.AbonosVenta Abonos;

    // Datos de documento de la venta:
    internal string Atencion = "";              // "Aux. atención"
    internal string DetalleAdicional = "";      // texto libre del comprobante
    internal string Condiciones = "";           // condiciones de la oferta
    internal string ValidezDoc = "";            // validez que coloca el usuario
    internal string MedioNombre = "";

    internal string OfertaNombre = "";

    // Puntos que paga esta venta con abonos.
    internal double AbonoPuntosTotal;

    // Socio de los puntos.
    internal PrivoRix.Services.SocioPuntos Socio;

    internal long Saldo;
    internal bool Oferta;
    internal long OfertaClienteId;

    // Facturación al cobrar: cliente, medio de pago y autorización del cobro.
    internal bool ModoFactura;
    internal FichaCliente FactCliente;
    internal MedioItem FactMedio;
    internal bool FactCobroAutorizado;

    // Borrador persistido de la venta.
    internal long BorradorId;
}
