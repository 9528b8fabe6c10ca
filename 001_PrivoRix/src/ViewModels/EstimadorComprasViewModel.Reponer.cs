/*
 * Adds replenishment to the estimator's detail modal through two sub-panels, one that records a
 * purchase from a supplier and one that adds to or sets stock by hand. Opening either panel closes
 * the other. Both read the selected row from Detalle and prefill their fields from it. They check
 * only that the typed numbers parse, and ReposicionService applies every other rule and returns
 * any error text. On success both go through TrasReponer, which reloads the estimator, keeps or
 * closes the modal, calls the stock-change callback and shows a notice. The derived texts are
 * computed on read, so each input change has to raise PropertyChanged for them explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reponer desde el Estimador: compra a un proveedor y entrada de inventario manual.
/// </summary>
public partial class EstimadorComprasViewModel
{
    /// <summary>
    /// The permission flags come straight from ReposicionService, and PuedeReponer is true when at
    /// least one of the two panels may be used.
    /// </summary>
    public bool PuedeComprar => ReposicionService.PuedeComprar;
    public bool PuedeEntrada => ReposicionService.PuedeEntrada;
    public bool PuedeFijarStock => ReposicionService.PuedeFijarStock;
    public bool PuedeReponer => PuedeComprar || PuedeEntrada;

    /// <summary>
    /// This is the unit of the selected product, or empty when nothing is selected, which lets the
    /// labels drop their parenthesis.
    /// </summary>
    private string UnidadDetalle => Detalle?.Dato.Unidad ?? "";
    /// <summary>
    /// Trim removes the trailing space when there is no unit, so 12 with unit kg gives "12 kg" and
    /// with no unit just "12".
    /// </summary>
    private string ConUnidad(double v) => (Cant(v) + " " + UnidadDetalle).Trim();

    /// <summary>Qué producto se repone y cómo queda. Sale completo en el mensaje de cada caso.</summary>
    public string ReponerSubtitulo => Detalle is { } f
        ? $"{f.NombreTexto} · {f.CodigoTexto} · stock {ConUnidad(f.Stock)}"
        : "";

    /// <summary>
    /// Every text that depends on the selected product is computed on read. Without these
    /// notifications the panels would keep showing the previous product's unit, VAT label and
    /// totals.
    /// </summary>
    partial void OnDetalleChanged(EstimadorRow? value)
    {
        OnPropertyChanged(nameof(ReponerSubtitulo));
        OnPropertyChanged(nameof(CompraCantidadEtiqueta));
        OnPropertyChanged(nameof(CompraIvaEtiqueta));
        OnPropertyChanged(nameof(EntradaCantidadEtiqueta));
        OnPropertyChanged(nameof(EntradaQuedaTexto));
        AvisarTotalesCompra();
    }

    // ═══════════════════════════════════════ Compra ═══════════════════════════════════════

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeRefrescarSolo))] private bool _subCompraAbierta;
    /// <summary>
    /// AbrirCompra resets every one of these purchase-form fields each time the panel opens.
    /// </summary>
    [ObservableProperty] private List<ProveedorItem> _compraProveedores = new();
    [ObservableProperty] private ProveedorItem? _compraProveedor;
    [ObservableProperty] private string _compraProveedorAyuda = "";
    [ObservableProperty] private string _compraTipoDoc = "Factura";
    [ObservableProperty] private string _compraFolio = "";
    [ObservableProperty] private DateTime? _compraFecha = DateTime.Today;
    [ObservableProperty] private string _compraCantidadTxt = "";
    [ObservableProperty] private string _compraCostoTxt = "";
    [ObservableProperty] private string _compraPago = "PAGADO";
    [ObservableProperty] private string _compraMedio = "TRANSFERENCIA";
    [ObservableProperty] private string _compraNota = "";
    [ObservableProperty] private string _compraEstado = "";
    [ObservableProperty] private bool _compraEstadoEsError;

    public IReadOnlyList<string> CompraTiposDoc => CompraService.TiposDoc;
    public IReadOnlyList<string> CompraPagos => CompraService.Pagos;
    public IReadOnlyList<string> CompraMedios => CompraService.MediosPago;
    /// <summary>
    /// This is true only when CompraPago is exactly "PAGADO", and OnCompraPagoChanged announces it
    /// again on each change.
    /// </summary>
    public bool CompraPagoContado => CompraPago == "PAGADO";

    public string CompraCantidadEtiqueta => "Cantidad" + (UnidadDetalle.Length > 0 ? $" ({UnidadDetalle})" : "");

    /// <summary>
    /// Quantity and cost feed the three totals and the cost hint, so each edit refreshes all four.
    /// </summary>
    partial void OnCompraCantidadTxtChanged(string value) => AvisarTotalesCompra();
    partial void OnCompraCostoTxtChanged(string value) => AvisarTotalesCompra();
    partial void OnCompraPagoChanged(string value) => OnPropertyChanged(nameof(CompraPagoContado));

    /// <summary>
    /// This returns null unless a product is selected, the quantity parses and is above zero, and
    /// the cost parses and is zero or more. The service then splits the amount using the product's
    /// exempt flag and VAT rate. Each of the three total texts calls this again.
    /// </summary>
    private (double Neto, double Iva, double Total)? CompraTotales()
    {
        var f = Detalle;
        if (f is null || !InvComun.LeerNumero(CompraCantidadTxt, out var cant) || cant <= 0
            || !InvComun.LeerNumero(CompraCostoTxt, out var costo) || costo < 0) return null;
        return ReposicionService.Totales(cant, costo, f.Dato.IvaExento, f.Dato.TasaIva);
    }

    /// <summary>
    /// The texts show a dash while the inputs are incomplete or out of range.
    /// </summary>
    public string CompraNetoTexto => CompraTotales() is { } t ? "$" + InvComun.N0(t.Neto) : "—";
    public string CompraIvaTexto => CompraTotales() is { } t ? "$" + InvComun.N0(t.Iva) : "—";
    public string CompraTotalTexto => CompraTotales() is { } t ? "$" + InvComun.N0(t.Total) : "—";
    public string CompraIvaEtiqueta => Detalle?.Dato.IvaExento == true ? "IVA (producto exento)" : "IVA";

    /// <summary>Pista junto al costo: el costo que se tipea es neto; con IVA aparte si aplica.</summary>
    public string CompraCostoAyuda
    {
        get
        {
            var f = Detalle;
            if (f is null || !InvComun.LeerNumero(CompraCostoTxt, out var costo) || costo < 0)
                return "Neto, sin IVA (como en Compras → Facturas).";
            // TasaIva is applied as a fraction, so a net cost of 1000 with a rate of 0.19 shows
            // 1190. An exempt product keeps the cost unchanged.
            var conIva = f.Dato.IvaExento ? costo : costo * (1 + f.Dato.TasaIva);
            return f.Dato.IvaExento
                ? "Neto; el producto es exento de IVA."
                : "Neto, sin IVA · con IVA $" + InvComun.N2(conIva);
        }
    }

    /// <summary>
    /// This is called from the quantity and cost change hooks and from OnDetalleChanged.
    /// </summary>
    private void AvisarTotalesCompra()
    {
        OnPropertyChanged(nameof(CompraNetoTexto));
        OnPropertyChanged(nameof(CompraIvaTexto));
        OnPropertyChanged(nameof(CompraTotalTexto));
        OnPropertyChanged(nameof(CompraCostoAyuda));
    }

    /// <summary>
    /// RUTs are compared through Rut.Normalizar. When that yields empty text, the trimmed
    /// upper-case input is used instead, so an unparsable RUT can still match the same text.
    /// </summary>
    private static string RutClave(string rut)
    {
        var n = Rut.Normalizar(rut);
        return n.Length > 0 ? n : rut.Trim().ToUpperInvariant();
    }

    [RelayCommand]
    private void AbrirCompra()
    {
        var f = Detalle;
        if (f is null || !PuedeComprar) return;

        // Only one sub-panel is open at a time.
        SubEntradaAbierta = false;

        var ps = new List<ProveedorItem>();
        // A failed supplier query is logged and leaves the list empty, so the panel still opens.
        try
        {
            using var c = Db.Open();
            ps = Db.Query(c, "SELECT rut, razon_social FROM proveedores ORDER BY razon_social")
                .Select(r => new ProveedorItem { Rut = Convert.ToString(r["rut"]) ?? "", RazonSocial = Convert.ToString(r["razon_social"]) ?? "" })
                .ToList();
        }
        catch (Exception ex) { Bitacora.Escribir("Estimador.AbrirCompra", ex); }

        ProveedorItem? elegido = null;
        var rut = f.Dato.ProveedorRut.Trim();
        var nombre = f.Dato.ProveedorNombre.Trim();
        // The product's last supplier is preselected, first by normalized RUT (skipping list
        // entries with a blank RUT) and then by case-insensitive trimmed name.
        if (rut.Length > 0)
            elegido = ps.FirstOrDefault(p => p.Rut.Trim().Length > 0 && RutClave(p.Rut) == RutClave(rut));
        if (elegido is null && nombre.Length > 0)
            elegido = ps.FirstOrDefault(p => string.Equals(p.RazonSocial.Trim(), nombre, StringComparison.OrdinalIgnoreCase));
        if (elegido is null && nombre.Length > 0)
        {
            // Proveedor del historial que ya no está en la lista: se ofrece igual.
            elegido = new ProveedorItem { Rut = rut, RazonSocial = nombre };
            // The item is inserted first so the preselected supplier heads the list, and its RUT
            // may be empty.
            ps.Insert(0, elegido);
        }

        CompraProveedores = ps;
        CompraProveedor = elegido;
        CompraProveedorAyuda = elegido is not null
            ? "Por defecto, el último proveedor de este producto."
            : "Este producto no tiene compras: elige el proveedor.";

        CompraTipoDoc = CompraService.TiposDoc[0];
        CompraFolio = "";
        CompraFecha = DateTime.Today;
        // The suggested quantity is rounded up at three decimals, and a suggestion of zero or less
        // leaves the field empty.
        CompraCantidadTxt = TextoCantidad(f.Sugerido, 3);
        // The cost is prefilled with the product's net cost at up to twelve decimals, and stays
        // empty when that cost is not positive.
        CompraCostoTxt = f.Dato.CostoNeto > 0 ? f.Dato.CostoNeto.ToString("0.############", InvComun.Cl) : "";
        CompraPago = "PAGADO";
        CompraMedio = "TRANSFERENCIA";
        CompraNota = "";
        CompraEstado = "";
        CompraEstadoEsError = false;
        SubCompraAbierta = true;
    }

    [RelayCommand]
    private void CerrarSubCompra()
    {
        SubCompraAbierta = false;
        CompraEstado = "";
    }

    [RelayCommand]
    private void GuardarCompra()
    {
        var f = Detalle;
        if (f is null) return;
        // Error hasta que se grabe, así cada salida temprana se muestra como error.
        CompraEstadoEsError = true;
        // Only presence and parsing are checked here, so a zero or negative quantity is passed to
        // the service to judge.
        if (CompraProveedor is null) { CompraEstado = "Indica el proveedor."; return; }
        if (CompraFecha is not DateTime fecha) { CompraEstado = "Indica la fecha del documento."; return; }
        if (!InvComun.LeerNumero(CompraCantidadTxt, out var cant)) { CompraEstado = "Indica la cantidad comprada."; return; }
        if (!InvComun.LeerNumero(CompraCostoTxt, out var costo)) { CompraEstado = "Indica el costo neto unitario."; return; }

        // Las demás reglas (permiso, tipo, pago, topes) las revisa el servicio; su texto se muestra tal cual.
        var (numero, error) = ReposicionService.IngresarCompra(new CompraReposicion
        {
            ProductoId = f.Id, Fecha = fecha.Date,
            RutProveedor = CompraProveedor.Rut, RazonSocial = CompraProveedor.RazonSocial,
            TipoDoc = CompraTipoDoc, Folio = CompraFolio, Pago = CompraPago, MedioPago = CompraMedio,
            Nota = CompraNota, Cantidad = cant, NetoUnitario = costo,
        });
        // A service error keeps the panel open and shows the message as the error state.
        if (error is not null) { CompraEstado = error; return; }

        // The panel closes before TrasReponer so that the reload and the notice happen with no
        // form open.
        SubCompraAbierta = false;
        CompraEstado = "";
        TrasReponer(f.Id, $"Compra N° {numero} registrada: +{ConUnidad(cant)} de {f.NombreTexto} a {CompraProveedor.RazonSocial}.");
    }

    /// <summary>Redondea hacia arriba con lo que el campo deja ver: lo justo no debe quedar corto y el texto en otro decimal.</summary>
    public static string TextoCantidad(double v, int decimales)
    {
        // Worked example: v = 2.0001 with 3 decimals gives ceiling(2000.1 - 1e-7) = 2001, which
        // shows as 2.001. The small epsilon keeps float noise from pushing an exact value such as
        // 1.5 up a step.
        if (v <= 0) return "";
        var factor = Math.Pow(10, decimales);
        var r = Math.Ceiling(v * factor - 1e-7) / factor;
        return r.ToString(decimales >= 3 ? "0.###" : "0.##", InvComun.Cl);
    }

    // ═══════════════════════════════════════ Entrada ═══════════════════════════════════════

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeRefrescarSolo))] private bool _subEntradaAbierta;
    /// <summary>
    /// EntradaFijar switches between adding a quantity and setting the final stock level.
    /// </summary>
    [ObservableProperty] private bool _entradaFijar;
    [ObservableProperty] private string _entradaCantidadTxt = "";
    [ObservableProperty] private string _entradaMotivo = "";
    [ObservableProperty] private string _entradaEstado = "";
    [ObservableProperty] private bool _entradaEstadoEsError;

    /// <summary>
    /// Switching mode refills the quantity rounded up at two decimals. Set mode proposes the
    /// current stock (negative counts as zero) plus the suggestion, and add mode proposes just the
    /// suggestion. For example, stock -3 with a suggestion of 10.004 proposes 10.01 in set mode.
    /// </summary>
    partial void OnEntradaFijarChanged(bool value)
    {
        OnPropertyChanged(nameof(EntradaSumar));
        OnPropertyChanged(nameof(EntradaCantidadEtiqueta));
        OnPropertyChanged(nameof(EntradaAyuda));
        var f = Detalle;
        if (f is not null)
            EntradaCantidadTxt = value ? TextoCantidad(Math.Max(0, f.Stock) + f.Sugerido, 2) : TextoCantidad(f.Sugerido, 2);
        OnPropertyChanged(nameof(EntradaQuedaTexto));
    }

    partial void OnEntradaCantidadTxtChanged(string value) => OnPropertyChanged(nameof(EntradaQuedaTexto));

    /// <summary>
    /// EntradaSumar is the inverse of EntradaFijar, and its setter writes EntradaFijar only when
    /// the new value differs from the current state.
    /// </summary>
    public bool EntradaSumar { get => !EntradaFijar; set { if (value == EntradaFijar) EntradaFijar = !value; } }
    public string EntradaCantidadEtiqueta =>
        (EntradaFijar ? "Dejar el stock en" : "Cantidad a sumar") + (UnidadDetalle.Length > 0 ? $" ({UnidadDetalle})" : "");

    public string EntradaQuedaTexto
    {
        get
        {
            var f = Detalle;
            if (f is null) return "";
            var ahora = "Stock actual " + ConUnidad(f.Stock);
            // An unparsable or negative number, or zero in add mode, shows only the current stock.
            // With stock 4 and an input of 6, add mode shows "queda en 10" and set mode shows
            // "queda en 6".
            if (!InvComun.LeerNumero(EntradaCantidadTxt, out var c) || c < 0 || (!EntradaFijar && c == 0))
                return ahora;
            var queda = EntradaFijar ? c : f.Stock + c;
            return ahora + " → queda en " + ConUnidad(queda);
        }
    }

    public string EntradaAyuda =>
        EntradaFijar
            ? "Queda en el kardex como «Nuevo Saldo» con el motivo, igual que al corregir el stock en Inventario. Solo sube el stock."
            : "Se registra como Movimiento de Inventario (ENTRADA) con su N°; el motivo queda en el detalle del movimiento.";

    [RelayCommand]
    private void AbrirEntrada()
    {
        var f = Detalle;
        if (f is null || !PuedeEntrada) return;

        SubCompraAbierta = false;
        // Each opening starts in add mode.
        if (EntradaFijar) EntradaFijar = false;
        // Lo que falta, al segundo decimal.
        EntradaCantidadTxt = TextoCantidad(f.Sugerido, 2);
        EntradaMotivo = "";
        EntradaEstado = "";
        EntradaEstadoEsError = false;
        // This is raised explicitly because writing the same quantity text again fires no change
        // hook.
        OnPropertyChanged(nameof(EntradaQuedaTexto));
        SubEntradaAbierta = true;
    }

    [RelayCommand]
    private void CerrarSubEntrada()
    {
        SubEntradaAbierta = false;
        EntradaEstado = "";
    }

    [RelayCommand]
    private void GuardarEntrada()
    {
        var f = Detalle;
        if (f is null) return;
        EntradaEstadoEsError = true;

        // Only parsing is checked here, and range limits for either mode are left to the service.
        if (!InvComun.LeerNumero(EntradaCantidadTxt, out var cant))
        {
            EntradaEstado = EntradaFijar ? "Indica en cuánto debe quedar el stock." : "Indica la cantidad a sumar.";
            return;
        }

        var r = ReposicionService.Entrada(f.Id, cant, EntradaFijar, EntradaMotivo);
        if (r.Error is not null) { EntradaEstado = r.Error; return; }

        SubEntradaAbierta = false;
        EntradaEstado = "";
        // A null Numero means the stock was set, and the notice then reports the before and after
        // levels. Otherwise the notice quotes the movement number.
        var aviso = r.Numero is null
            ? $"Stock de {f.NombreTexto} fijado en {ConUnidad(r.StockDespues)} (+{Cant(r.Entrada)}; antes {Cant(r.StockAntes)})."
            : $"Entrada de inventario N° {r.Numero} registrada: +{ConUnidad(r.Entrada)} de {f.NombreTexto} (stock {Cant(r.StockAntes)} → {Cant(r.StockDespues)}).";
        TrasReponer(f.Id, aviso);
    }

    /// <summary>Recalcula: lo que aún falta se queda; lo cubierto desaparece.</summary>
    private void TrasReponer(long productoId, string aviso)
    {
        // Cargar rebuilds the rows with the current filters. The product is then looked up again
        // by id among the shown rows and, failing that, among all rows, to tell whether a purchase
        // is still suggested.
        Cargar();

        var fila = Filas.FirstOrDefault(f => f.Id == productoId);
        var enTodas = fila ?? _todas.FirstOrDefault(f => f.Id == productoId);
        var resto = enTodas is not null && enTodas.Sugerido > 0
            ? " Aún se sugiere comprar " + enTodas.SugeridoTexto + "."
            : " Ya no requiere compra.";

        // If the product no longer passes the filters (for example "only with suggestion" once it
        // is covered), the modal closes. Otherwise Detalle is rebound to the fresh row, which
        // refreshes the panel texts.
        if (fila is not null) Detalle = fila;
        else CerrarModal();

        // Avisa que cambió el stock.
        try { _alCambiarStock?.Invoke(); }
        catch (Exception ex) { Bitacora.Escribir("Estimador.TrasReponer", ex); }

        UltimoAvisoReponer = aviso + resto;
        Dialogo.Avisar(UltimoAvisoReponer);
    }

    /// <summary>Último aviso mostrado tras reponer.</summary>
    public string UltimoAvisoReponer { get; private set; } = "";
}
