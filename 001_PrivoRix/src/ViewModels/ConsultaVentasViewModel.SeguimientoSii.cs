using System;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

// ==================== CONSULTA DE VENTAS ====================
public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Consulta al proceso del SII el estado de la emisión de la nota pendiente
    /// y, si ya fue emitida, la registra junto a su PDF oficial.</summary>
    [RelayCommand]
    private async Task ComprobarNotaSii()
    {
        var venta = Seleccionada;
        // Nothing to check unless a sale is selected and a note is still being tracked; the poll
        // timer and the command both come in here.
        if (venta == null || !NotaSiiPendiente) return;
        try
        {
            var e = await SiiBridge.ConsultarEmisionAsync(NotaSiiEmisionId);
            // "esperando" is a normal state while the user finishes on the official window, so it
            // is not shown as an error.
            if (e.Estado == "esperando")
            {
                EstadoNotaSiiEsError = false;
                EstadoNotaSii = "Aún no se detecta la nota en el SII. Termina la emisión en la ventana oficial.";
                return;
            }
            if (e.Estado == "emitida" && !string.IsNullOrWhiteSpace(e.Folio))
            {
                var rep = e.Representacion;
                // el monto real de la nota lo dicta la representación del SII (puede ser
                // parcial, aunque la mayoría de las veces coincide con el de la boleta)
                var monto = rep != null && rep.Total > 0 ? rep.Total : e.Monto;
                // A note of type 61 counts as "anula" only if NotasSii.BloqueaFactura says this
                // amount, checked against the sale total, voids the document; any other case is
                // recorded as "corrige".
                var tipoNotaEmitida = TipoNotaSiiPendiente == 61 &&
                    NotasSii.BloqueaFactura(
                        61,
                        "anula",
                        monto,
                        venta.Total)
                    ? "anula"
                    : "corrige";

                // Si la nota viene de una boleta y el SII no informó monto, se toma el
                // de la boleta y se trata como anulación.
                if (_notaEsDeBoleta && monto <= 0)
                {
                    // Use the boleta amount and fall back to the sale total, so a note is never
                    // registered with an amount of zero.
                    monto = _montoBoletaNota > 0 ? _montoBoletaNota : venta.Total;
                    tipoNotaEmitida = "anula";
                }
                else if (_notaEsDeBoleta &&
                    TipoNotaSiiPendiente == 61 &&
                    _montoBoletaNota > 0 && monto >= _montoBoletaNota - 1)
                {
                    // Esta app solo anula boletas completas. Si el total del SII
                    // cubre el de la boleta, tratarlo como anulación evita una nota
                    // parcial indebida.
                    tipoNotaEmitida = "anula";
                }
                // A boleta passes false for the fourth argument and its full amount as the last,
                // so the note is registered against the whole boleta.
                var res = NotasSii.Registrar(venta.Id, TipoNotaSiiPendiente, e.Folio,
                    rep?.FechaIso ?? "", rep?.Neto ?? 0, rep?.Iva ?? 0, monto,
                    tipoNotaEmitida, e.Pdf,
                    !_notaEsDeBoleta,
                    null,
                    _notaEsDeBoleta && _montoBoletaNota > 0 ? _montoBoletaNota : null);
                // Turn a registration error into an exception so the shared catch shows it and the
                // note stays pending for the next poll.
                if (res.Error != null) throw new InvalidOperationException(res.Error);
                NotaSiiPendiente = false;
                DetenerSondeoNotaSii();
                CargarNotasSii(venta);
                EstadoNotaSiiEsError = false;
                // Read TipoNotaSiiPendiente before any reset so the message names the note type
                // that was just registered.
                EstadoNotaSii = (TipoNotaSiiPendiente == 61
                                    ? "Nota de crédito"
                                    : "Nota de débito") +
                                $" N° {e.Folio} vinculada y PDF oficial guardado. {res.Mensaje}";
                // When the note blocks the sale, reload the list so its new state shows.
                if (res.Bloqueada) Refrescar();
                return;
            }
            if (e.Estado is "cerrada" or "vencida") DetenerSondeoNotaSii();
            // The || binds looser than &&, so this reads as (_notaEsDeBoleta && "cerrada") or
            // "vencida": a "vencida" emission also tries the boleta search even when the note is
            // not from a boleta.
            if (_notaEsDeBoleta && e.Estado is "cerrada" or "vencida" &&
                await VincularBoletaDesdeSii(venta, false)) return;
            EstadoNotaSiiEsError = true;
            EstadoNotaSii = e.Estado == "cerrada"
                ? "La ventana SII se cerró sin detectar la nota. Puedes volver a iniciar el proceso."
                : e.Estado == "vencida"
                    ? "Se agotó la espera de la nota. Revisa el portal SII antes de intentarlo nuevamente."
                    : (string.IsNullOrWhiteSpace(e.Mensaje)
                        ? "El SII no entregó una nota válida todavía."
                        : e.Mensaje);
        }
        catch (Exception ex)
        {
            // El proceso ya no existe, pero la nota pudo emitirse justo antes del
            // cierre: se busca en el SII antes de mostrar el error.
            if (_notaEsDeBoleta && ex.Message.Contains("No hay una emisión", StringComparison.OrdinalIgnoreCase))
            {
                DetenerSondeoNotaSii();
                // Passing false keeps the search from showing its own prompts; when it finds and
                // links the note, no error is shown.
                if (await VincularBoletaDesdeSii(venta, false)) return;
                NotaSiiPendiente = false;
                EstadoNotaSiiEsError = true;
                EstadoNotaSii = "Se perdió el seguimiento de la nota. Si ya la emitiste, usa «Buscar nota en el SII».";
                return;
            }
            EstadoNotaSiiEsError = true;
            EstadoNotaSii = "No se pudo comprobar la nota: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CancelarNotaSii()
    {
        if (!NotaSiiPendiente) return;
        // Errors from the bridge are ignored on purpose: local tracking stops either way and
        // nothing on the SII side changes.
        try { await SiiBridge.CancelarEmisionAsync(NotaSiiEmisionId); } catch { }
        NotaSiiPendiente = false;
        DetenerSondeoNotaSii();
        EstadoNotaSiiEsError = false;
        EstadoNotaSii = "Se dejó de seguir la nota; la ventana y cualquier documento del SII no se alteran.";
    }

    /// <summary>Abre el PDF guardado de una nota asociada a la venta; si no hay
    /// PDF, abre la ficha oficial de la nota en el SII.</summary>
    [RelayCommand]
    private async Task AbrirNotaEmitidaSii(NotasSii.Nota nota)
    {
        if (nota == null) return;
        // null means the PDF opened, "SIN_PDF" means no PDF is saved, and any other value is an
        // error message to show.
        var abierta = NotasSii.AbrirPdf(nota);
        if (abierta == null)
        {
            EstadoNotaSiiEsError = false;
            EstadoNotaSii = $"{nota.Tipo} N° {nota.Folio} abierta (PDF guardado en {Carpetas.DescargasNombre}).";
            return;
        }
        if (abierta != "SIN_PDF")
        {
            EstadoNotaSiiEsError = true;
            EstadoNotaSii = abierta;
            return;
        }
        EstadoNotaSiiEsError = false;
        EstadoNotaSii = "Abriendo la ficha oficial de la nota en el SII…";
        try
        {
            using var cn = Db.Open();
            // The company RUT is read from the single config row with id 1; an empty value stops
            // the process before any SII call.
            var empresa = Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "";
            if (string.IsNullOrWhiteSpace(empresa))
                throw new InvalidOperationException("Falta el RUT de empresa en Parámetros → Empresa.");
            // Check the real SII session before opening the document, because the official page
            // needs a logged-in session.
            var sesion = await SiiBridge.ComprobarSesionRealAsync();
            if (!sesion.SesionActiva)
                throw new InvalidOperationException("Inicia la sesión desde Impuestos → Configuración SII.");
            await SiiBridge.AbrirDocumentoEmitidoAsync(empresa, nota.Folio, nota.TipoDte);
            EstadoNotaSii = $"Ficha oficial de {nota.Tipo} N° {nota.Folio} abierta en el SII.";
        }
        catch (Exception ex)
        {
            EstadoNotaSiiEsError = true;
            EstadoNotaSii = "No se pudo abrir la nota: " + ex.Message;
        }
    }

    private void IniciarSondeoNotaSii()
    {
        // A través del puente remoto cada consulta tarda más: se sondea cada 4 s
        // en vez de cada 2 s.
        _sondeoNotaSii ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(SiiPuente.EsADistancia ? 4 : 2)
        };
        // Removing the handler first keeps it subscribed once, because the timer is reused across
        // repeated starts.
        _sondeoNotaSii.Tick -= SondearNotaSii;
        _sondeoNotaSii.Tick += SondearNotaSii;
        _sondeoNotaSii.Start();
    }

    private void DetenerSondeoNotaSii() => _sondeoNotaSii?.Stop();

    private async void SondearNotaSii(object? sender, EventArgs e)
    {
        // The timer keeps ticking while a check is awaited, so this flag stops ticks from stacking
        // up overlapping checks of the same emission.
        if (_sondeandoNotaSii || !NotaSiiPendiente) return;
        _sondeandoNotaSii = true;
        try { await ComprobarNotaSii(); }
        finally { _sondeandoNotaSii = false; if (!NotaSiiPendiente) DetenerSondeoNotaSii(); }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeEmitirBoletaSii))]
    private bool _emitiendoBoleta;
    [ObservableProperty] private ObservableCollection<VentaRow> _ventas = new();
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private string _filtroTexto = "";
    [ObservableProperty] private string _tipoFiltro = "";        // '' = todos
    [ObservableProperty] private string _estadoFiltro = "";      // '' = todos
    [ObservableProperty] private string _filtroDoc = "";
    [ObservableProperty] private string _filtroCliente = "";     // filtro por Cliente
    /// <summary>Sucursal de filtro.</summary>
    [ObservableProperty] private ComboItem? _sucursalFiltro;
    [ObservableProperty] private string _tipoFiltroWeb = "";      // '' = todos
    [ObservableProperty] private string _estadoFiltroWeb = "";    // '' = todos
    [ObservableProperty] private VentaRow? _seleccionada;
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _statVentas = "Ventas $0 (0)";
    [ObservableProperty] private string _statPagado = "Pagado $0 (0)", _statPorCobrar = "Pendiente $0";
    [ObservableProperty] private string _totalFiltradoTxt = "$0";
    [ObservableProperty] private string _totalDebeTxt = "$0";
    [ObservableProperty] private string _abonoMontoTxt = "0";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    // Avisos propios de la consulta, distintos del "Estado" de emisión.
    [ObservableProperty] private string _avisoLista = "";
    [ObservableProperty] private bool _avisoListaEsError;
}
