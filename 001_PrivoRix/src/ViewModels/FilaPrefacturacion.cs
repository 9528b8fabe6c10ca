using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.Services.PrefacturacionServicios;

namespace PrivoRix.ViewModels;

/// <summary>Prefacturación: en una fecha, lo vendido en la TIENDA (<c>dbo.documentos</c> en la
/// caja) y lo pagado en consola. Se lista y se marca lo que YA se emitió (folio), lo que está
/// PAGADO, y se elige qué facturar y qué no.</summary>
public sealed partial class FilaPrefacturacion : ObservableObject
{
    /// <summary>Cobro de la tienda: fecha y hora + método, numerados por día, con su clave única.</summary>
    public Cobro C { get; init; } = null!;

    // Casilla Aprobar: lo que más se mueve, notifica lo que depende de ella (la ayuda y si se puede tildar).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FaltaRut), nameof(EstadoTexto), nameof(ColorEstado), nameof(RutTexto), nameof(SePuedeAprobar), nameof(PuedeElegir), nameof(AyudaCasilla), nameof(SinFactura), nameof(PuedeRegistrarVenta))] private string _rut = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Producto))] private string _etiqueta = "";
    [ObservableProperty] private string _detalle = "";
    /// <summary>
    /// A total of zero or less leaves the row unselectable, and AyudaCasilla asks for the amount.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Neto), nameof(Iva), nameof(NetoTexto), nameof(IvaTexto), nameof(TotalTexto), nameof(SePuedeAprobar), nameof(PuedeElegir), nameof(AyudaCasilla))] private double _total;
    /// <summary>
    /// Aprobada notifies Elegida, so the checkbox also updates when approval is set directly rather
    /// than through the setter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstadoTexto), nameof(ColorEstado), nameof(SePuedeAprobar), nameof(Pendiente), nameof(Elegida))] private bool _aprobada;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstadoTexto), nameof(ColorEstado), nameof(Facturada), nameof(Pendiente), nameof(SePuedeAprobar), nameof(PuedeElegir))] private string _folio = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstadoTexto), nameof(ColorEstado), nameof(Pendiente), nameof(SePuedeAprobar), nameof(PuedeElegir))] private bool _omitida;
    /// <summary>Venta (de la tienda) en que se liquidó un cobro pagado en consola. Si el cobro no aparece ahí,
    /// se marca sin factura y su pago vuelve a salir como pendiente (no queda invisible ni clavado).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagoTexto), nameof(ColorPago), nameof(PuedePagar), nameof(Enlazada), nameof(PuedeRegistrarVenta), nameof(PagadaSinFactura), nameof(Pendiente), nameof(EstadoTexto), nameof(ColorEstado), nameof(PuedeElegir), nameof(SePuedeAprobar))] private VentaEnlazada? _venta;
    /// <summary>
    /// PagoConsola feeds Pendiente and EstadoTexto. A console payment with no linked sale makes the
    /// row count as paid without an invoice, which takes it out of the pending set.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagoTexto), nameof(ColorPago), nameof(PagadaSinFactura), nameof(Pendiente), nameof(SePuedeAprobar), nameof(PuedeElegir), nameof(EstadoTexto), nameof(ColorEstado), nameof(PuedeRegistrarVenta))] private PagoEnConsola? _pagoConsola;

    /// <summary>El cobro está pagado en consola pero todavía no cuadra con ninguna venta de la tienda.</summary>
    public bool PagadaSinFactura => Venta == null && PagoConsola != null;
    /// <summary>El pago del cobro quedó amarrado a una venta de la tienda.</summary>
    public bool Enlazada => Venta != null;
    /// <summary>
    /// These patterns compare EstadoPago against the exact strings "PAGADO" and "DEBE". Any other
    /// value counts as neither paid nor owing.
    /// </summary>
    public bool VentaPagada => Venta is { EstadoPago: "PAGADO" };
    private bool Debe => Venta is { EstadoPago: "DEBE" };
    /// <summary>La venta quedó adeudada: el resto, cuando todavía falta algo, sale como cobro pendiente (abono en tienda\consola).</summary>
    public bool PuedePagar => Debe;
    /// <summary>Lo que la venta adeuda. Si el pago no alcanzó a liquidar: el resto sale como cobro en tienda\consola.</summary>
    public double PorCobrar => Debe ? Venta!.Adeudado : 0;
    /// <summary>Lo que se cobró: todo si quedó pagada, y lo que no queda del saldo cuando la venta queda adeudada.
    /// Si la venta vino sin pago y apareció uno en consola con su mismo monto, también cuenta como cobrado.</summary>
    public double Cobrado => Venta is { EstadoPago: "PAGADO" } v ? v.Total
        : Debe ? Venta!.Total - Venta.Adeudado
        : Venta == null ? PagoConsola?.Monto ?? 0
        : 0;
    /// <summary>Primera letra en mayúscula (transferencia → Transferencia).</summary>
    private static string Titulo(string t) => t.Length == 0 ? "" : char.ToUpper(t[0]) + t[1..].ToLowerInvariant();
    /// <summary>
    /// Order matters here. A linked sale's state wins over the console payment. For example, a sale
    /// with Total 10000 and Adeudado 4000 shows "Abonada · debe $4.000". The console amount is
    /// appended only when it differs from Total by at least one peso.
    /// </summary>
    public string PagoTexto
        => Venta is { EstadoPago: "PAGADO" } v ? "Pagada" + (v.Medio.Length > 0 ? " · " + Titulo(v.Medio) : "")
        : Venta is { EstadoPago: "DEBE" } d ? (d.Adeudado < d.Total ? "Abonada · debe " : "Debe ") + Plata(d.Adeudado) + (PagoConsola != null ? " · pagada en consola" : "")
        : PagoConsola is { } p ? "Pagada" + (p.Metodo.Length > 0 ? " · " + Titulo(p.Metodo) : "") + (p.Monto > 0 && Math.Abs(p.Monto - Total) >= 1 ? " · " + Plata(p.Monto) : "")
        : "Sin pago";
    /// <summary>
    /// Green covers a paid sale and also a console payment that has no sale yet. Red is used only
    /// while the sale owes.
    /// </summary>
    public IBrush ColorPago => Brush.Parse(VentaPagada || (Venta == null && PagoConsola != null) ? "#2E9E5B" : Debe ? "#C94F4F" : "#8A8A8A");

    /// <summary>Cliente: nombre exacto del cobro, sin prefijos.</summary>
    public string Nombre => C.Nombre;

    // Producto (sin el tipo de plan) y período —interpretados del código en "(catálogo)".
    public string Producto => PrefacturacionServicios.NombreProducto(Etiqueta);
    /// <summary>
    /// The period text is derived only from the charge's Periodo and Meses, not from the label.
    /// </summary>
    public string PeriodoTexto => PrefacturacionServicios.TextoPeriodo(C.Periodo, C.Meses);
    public string PeriodoCorto => PrefacturacionServicios.PeriodoCorto(C.Periodo, C.Meses);
    /// <summary>
    /// Neto comes from the service and Iva is the remainder. This keeps Neto plus Iva always equal
    /// to Total, whatever rounding Neto applies.
    /// </summary>
    public double Neto => PrefacturacionServicios.Neto(Total);
    public double Iva => Total - Neto;
    /// <summary>
    /// Amounts are formatted with EmisionFacturas.Cl and no decimals. 1234567.0 becomes "$"
    /// followed by the grouped integer in that culture.
    /// </summary>
    private static string Plata(double v) => "$" + v.ToString("N0", EmisionFacturas.Cl);
    public string NetoTexto => Plata(Neto);
    public string IvaTexto => Plata(Iva);
    public string TotalTexto => Plata(Total);
    /// <summary>
    /// Public-sale clients show a fixed label instead of their RUT. An empty RUT shows "Sin RUT".
    /// </summary>
    public string RutTexto => SinFactura ? "Sin RUT · sin DTE" : (Rut.Length > 0 ? Rut : "Sin RUT");

    /// <summary>Cliente de venta al público: no se factura, se registra como venta sin DTE.</summary>
    public bool SinFactura => PrefacturacionServicios.EsSinFactura(Rut);
    /// <summary>
    /// Public-sale RUTs are excluded from FaltaRut, so they never block approval even though they
    /// are not invoiceable.
    /// </summary>
    public bool FaltaRut => !PrefacturacionServicios.RutFacturable(Rut) && !SinFactura;
    public bool Facturada => Folio.Length > 0;
    /// <summary>Se registró como venta sin factura: el folio dice «VENTA» en vez del número de un DTE.</summary>
    public bool RegistradaSinDte => Facturada && PrefacturacionServicios.EsFolioSinFactura(Folio);
    /// <summary>Cobro sin factura pagado en consola que todavía no tiene venta: se puede registrar como venta.</summary>
    public bool PuedeRegistrarVenta => SinFactura && Venta == null && PagoConsola != null;
    /// <summary>
    /// A row is pending only if it has no folio, was not skipped, and is not a console payment
    /// still lacking a sale. Either of the last two being true also blocks approval.
    /// </summary>
    public bool Pendiente => !Facturada && !Omitida && !PagadaSinFactura;
    /// <summary>Cliente con RUT pero sin monto: la casilla queda desactivada hasta que se complete con la lupa.</summary>
    public bool PuedeElegir => Pendiente && !FaltaRut && Total > 0;
    /// <summary>Pendiente, completo y todavía sin aprobar.</summary>
    public bool SePuedeAprobar => PuedeElegir && !Aprobada;
    /// <summary>Al cambiar la casilla (por el usuario, el tile o el doble clic) avisa a la vista, que ajusta el estado de los tiles.</summary>
    public Action<FilaPrefacturacion>? AlElegir { get; init; }

    /// <summary>Se emite sólo lo aprobado y facturable: no lo ya facturado o omitido, y nunca sin RUT.</summary>
    public bool Elegida
    {
        get => Aprobada;
        // The setter only accepts a change when the row can be chosen. Otherwise it re-raises
        // Elegida so a checkbox the user clicked snaps back to the stored value. AlElegir fires
        // only on a real change.
        set { if (value != Aprobada && PuedeElegir) { Aprobada = value; AlElegir?.Invoke(this); } else OnPropertyChanged(nameof(Elegida)); }
    }

    /// <summary>Lo que falta o lo que haría la casilla, para leerlo en el cursor.</summary>
    public string AyudaCasilla =>
        FaltaRut ? "Falta el RUT: agrégalo con la lupa"
        : !(Total > 0) ? "Falta el monto: agrégalo con la lupa"
        : !SinFactura ? "Marcar para facturar"
        : "Marcar para registrar como venta sin DTE";

    /// <summary>
    /// The state follows a priority order: a folio first, then a console payment, then skipped,
    /// then missing RUT, then approval. A skipped row that later gets a folio shows as invoiced.
    /// </summary>
    public string EstadoTexto => RegistradaSinDte ? "Venta sin DTE"
        : Facturada ? "Facturada"
        : PagadaSinFactura ? "Pagada sin factura"
        : Omitida ? "No facturar"
        : FaltaRut ? "Falta RUT"
        : Aprobada ? (SinFactura ? "Aprobada · sin DTE" : "Aprobada")
        : "Por revisar";
    /// <summary>
    /// This uses the same priority as EstadoTexto, so keep the two in step when adding states.
    /// </summary>
    public IBrush ColorEstado => Brush.Parse(Facturada || PagadaSinFactura ? "#2E9E5B" : Omitida ? "#8A8A8A"
                                            : FaltaRut ? "#C94F4F" : Aprobada ? "#3A7BD5" : "#D9902F");
}
