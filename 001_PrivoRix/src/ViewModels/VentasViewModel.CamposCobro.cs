/*
 * Holds the sale screen's customer, payment-medium, status and cash-collection fields, with change
 * hooks that keep them consistent. Choosing a medium or a client copies data into the view model
 * and runs a command through RunQueryVoid. Changes to the medium, document number or business name
 * all rebuild the status text, so the warning shown always matches the latest selection. A client
 * id change sets the cost center through Coalescer entries that share the key "CentroCosto" and
 * run on the UI dispatcher. Cash, change and credit-card payment fields recompute their derived
 * amounts on every edit.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    [ObservableProperty] private MedioItem? _medioSel;
    [ObservableProperty] private string _docNumero = "·";
    [ObservableProperty] private ClienteItem? _clienteSel;
    [ObservableProperty] private string _razonSocial;
    [ObservableProperty] private string _avisoCaja;

    private static readonly HashSet<string> CodigosOkTest = new() { "0", "E0", "000", "E000", "106", "107" };

    partial void OnMedioSelChanged(MedioItem? value)
    {
        // The medium only sets the prefix and runs the update command for a named customer. With
        // the default Rut "1-9", the Rut "44444444-4" or the anonymous business name, only the
        // status text is rebuilt.
        if (value != null && Rut != "1-9" && Rut != "44444444-4" && RazonSocial != "A Consumidor Final")
        {
            _sup.Prefijo = value.Prefijo;
            DocNumero = MapeoPrefijos.MapearPrefijoADocNumero(value.Prefijo);
            // Passes Refrescar as the completion callback, so every list reloads after the medium
            // update and the status is recomputed at the end.
            RunQueryVoid(new PrivoRix.Commands.ActualizarPorMedioCommand(value.IdMedio, DocNumero, RazonSocial), Refrescar, showBusy: true);
        }
        ActualizarEstadoTexto();
    }


    partial void OnDocNumeroChanged(string value)
    {
        ActualizarEstadoTexto();
    }
    partial void OnClienteSelChanged(ClienteItem? value)
    {
        // Clearing the selection keeps the fields of the previously chosen client instead of
        // resetting them.
        if (value == null) return;
        // ⚡ Asignación inmediata: los campos quedan visibles al instante.
        RazonSocial = value.RazonSocial;
        Rut = value.Rut;
        NombreFantasia = value.NombreFantasia;
        Direccion = value.Direccion;
        DetalleAdicional = value.DetalleAdicional;
        Fono = value.Fono;
        Comuna = value.Comuna;
        Ciudad = value.Ciudad;
        IdClienteSel = value.IdCliente;
        // Both flags are true only when the client's Exento value is 0.
        BubblegumTag = value.Exento==0;
        BubblegumNoti = value.Exento==0;
        IdCliente = value.IdCliente;
        // Saldo is stored as text, so the balance is formatted at the moment of selection.
        Saldo = value.Saldo.ToString();
        CuentaBancoElec = value.CuentaBancoElec ?? "";
        ActualizarEstadoTexto();
        // No completion callback is passed here, unlike the medium update, so no refresh follows
        // this command.
        RunQueryVoid(new PrivoRix.Commands.ActKryptonCommand(value), null);
        // Fire-and-forget al login: sugiere canal, moneda y lista de precio del cliente.
        var main = (((Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow)?.DataContext as PrivoRix.ViewModels.MainViewModel);
        main?.Session?.AsignarClienteRapido?.Invoke(value.IdCliente, value.IdListaPrecio);
    }

    partial void OnRazonSocialChanged(string value)
    {
        ActualizarEstadoTexto();
    }

    /// <summary>
    /// The anonymous sale takes precedence over a missing medium. For example, with RazonSocial "A
    /// Consumidor Final" and no MedioSel the status is not an error. Otherwise the next number
    /// joins DocNumero and Correlativo, so "B" and 15 give "B15".
    /// </summary>
    private void ActualizarEstadoTexto()
    {
        if (RazonSocial == "A Consumidor Final")
        {
            EstadoEsError = false;
            AvisoCaja = ("Venta Anónima - Vende");
            Estado = ("Venta Anónima - Vende");
        }
        else if (MedioSel == null)
        {
            EstadoEsError = true;
            AvisoCaja = ("Falta Medio de Venta");
            Estado = ("Falta Medio de Venta");
        }
        else
        {
            EstadoEsError = false;
            AvisoCaja = ("Todo OK - Vende");
            Estado = ($"Todo OK - Vende. Próximo Numero {DocNumero}{MedioSel.Correlativo}");
        }
    }

    [ObservableProperty] private bool _vistaMiniaturas = true;

    partial void OnVistaMiniaturasChanged(bool value)
    {
        // Thumbnails load only when the view is switched on and none are loaded yet.
        if (value && SinMiniaturas)
            _ = CargarMiniaturasAsync();
    }
    [ObservableProperty] private string _estado;
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _rut = "1-9";
    [ObservableProperty] private string _direccion = "Sin Dirección";
    [ObservableProperty] private string _detalleAdicional = "S/C";
    [ObservableProperty] private long _idCliente = 6;
    [ObservableProperty] private string _atencion = "S/A";
    [ObservableProperty] private string _condiciones = "1 Días";
    [ObservableProperty] private string _validezDoc = "1 Días";

    private int _diasValidez = 1;

    partial void OnIdClienteChanged(long value)
    {
        // heredado (val_idCliente → val_CentroCosto). El refresco de controles sugeridos
        // se dispara desde Ventas.axaml.cs (OnIdClienteSelectedByUser) sólo al seleccionar
        // un cliente, para coincidir con el comportamiento VB.
        CentroCosto = null;
        // The cost center is matched by comparing its Id with the client id.
        var proximo = _centrosCosto.FirstOrDefault(c => c.Id == value);
        if (proximo != null)
            Coalescer.Actualizar("CentroCosto", 250, () => Dispatcher.UIThread.InvokeAsync(() =>
                CentroCosto = proximo, DispatcherPriority.Background));
        else
            Coalescer.Actualizar("CentroCosto", 250, () => CargarCentroCosto());
    }
    [ObservableProperty] private ComboItem? _centroCosto;

    partial void OnCentroCostoChanged(ComboItem? value)
    {
        // A non-null cost center is cast to Ubicacion and copied into UbicacionSel, through the
        // same coalescer key as the client-driven updates.
        if (value != null)
            Coalescer.Actualizar("CentroCosto", 250, () => Dispatcher.UIThread.InvokeAsync(() =>
                UbicacionSel = (Ubicacion?)value, DispatcherPriority.Background));
    }

    private void CargarCentroCosto()
    {
        var cc = _centrosCosto.FirstOrDefault(c => c.Id == IdCliente);
        if (cc != null)
            Coalescer.Actualizar("CentroCosto", 250, () => Dispatcher.UIThread.InvokeAsync(() =>
                CentroCosto = cc, DispatcherPriority.Background));
    }


    public void Refrescar()
    {
        CargarCorrelativos();
        CargarCondiciones();
        CargarMedios();
        CargarListasPrecio();
        CargarAyudantes();
        CargarCentroCosto();
        CargarVendedores();
        CargarDocumentos();
        CargarSucursales();
        CargarBodegas();
        CargarBancos();
        CargarDepartamentos();
        // The status is rebuilt last so it reflects the freshly loaded medium and correlatives.
        ActualizarEstadoTexto();
    }

    [ObservableProperty] private string _progresoMiniaturas = "...";
    [ObservableProperty] private bool _sinMiniaturas;
    [ObservableProperty] private bool _hayMasMiniaturas;
    partial void OnVerStockAbiertoChanged(bool value)
    {
        // Stock loads only on the first opening, and only if the per-warehouse list is still
        // empty; later openings reuse it.
        if (value && _primeraVezStock)
        {
            _primeraVezStock = false;
            if (StockPorBodega.Count == 0)
                _ = CargarStockAsync();
        }
    }
    [ObservableProperty] private double _ladoFotoMiniatura = 100.0;
    [ObservableProperty] private bool _vrAvisoVaciadoAbierto;
    [ObservableProperty] private string _vrAvisoVaciadoTexto;
    [RelayCommand]
    private void CerrarAvisoVaciado() => VrAvisoVaciadoAbierto = false;

    [ObservableProperty] private bool _vrCobrarAbierto;
    [ObservableProperty] private bool _vrEfectivoAbierto;
    [ObservableProperty] private string _vrRecibido;
    /// <summary>
    /// Every edit of the received amount recomputes the change text and the enough/short flags.
    /// </summary>
    partial void OnVrRecibidoChanged(string value) => CalcularVrVuelto();

    [ObservableProperty] private string _vrVueltoTexto = "$ 0";
    [ObservableProperty] private bool _vrVueltoOk;
    [ObservableProperty] private bool _vrVueltoFalta;

    // --- Abono tarjeta de crédito ---
    [ObservableProperty] private bool _vrAbonoAbierto;
    [ObservableProperty] private string _vrAbEfectivo;
    /// <summary>
    /// Each of the four payment amounts triggers the same recalculation, so the totals follow any
    /// field edited.
    /// </summary>
    partial void OnVrAbEfectivoChanged(string value) => CalcularVrAbMontos();
    [ObservableProperty] private string _vrAbTransfer;
    partial void OnVrAbTransferChanged(string value) => CalcularVrAbMontos();
    [ObservableProperty] private string _vrAbTarjeta;
    partial void OnVrAbTarjetaChanged(string value) => CalcularVrAbMontos();
    [ObservableProperty] private string _vrAbCheque;
    partial void OnVrAbChequeChanged(string value) => CalcularVrAbMontos();
    /// <summary>
    /// Changing the points also raises a change notice for VrAbPuntosMontoTexto, so its displayed
    /// amount refreshes with the points value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VrAbPuntosMontoTexto))]
    private string _vrAbPuntos = "0";
    partial void OnVrAbPuntosChanged(string value) => CalcularVrAbPuntos();
}
