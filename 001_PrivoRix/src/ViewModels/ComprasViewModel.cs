using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
namespace PrivoRix.ViewModels;

public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    // ── Escaneo asistido de facturas de compra (fase 2) ──
    // Flujo: el usuario elige uno o varios archivos → la IA lee cada uno →
    // se revisa/corrige el formulario → se guarda. Ver Services/EscanerFacturas.cs.
    [ObservableProperty] private bool _escAbierto;
    [ObservableProperty] private bool _escCargando;
    [ObservableProperty] private bool _escEstadoEsError;
    [ObservableProperty] private Bitmap? _escImagen;
    [ObservableProperty] private bool _escEsMercaderia;
    [ObservableProperty] private bool _escGuardada;
    [ObservableProperty] private bool _escOfreceConciliar;
    private long _escGuardadaId;
    private bool _escGuardadaEsEgreso;

    private Services.EscanerFacturas.Preparado? _escPreparado;
    private Services.EscanerFacturas.FacturaLeida? _escLeida;
    [ObservableProperty] private bool _escLecturaFallida;
    [ObservableProperty] private bool _escConciliable;

    public const string SinFiltroPago = "(Sin Filtro)";

    /// <summary>Estado del campo «Estado» de los filtros de Facturas de
    /// Compra: sin acotar por estado.</summary>
    public const string TodosTipos = "Todos";

    public const string AccionVacia = "-- PAGO --";

    /// <summary>Marca del combo de pagos: medio de pago no elegido
    /// todavía.</summary>
    public const string MedioVacio = "-- MEDIO --";

    /// <summary>Pestaña seleccionada del panel: 0 = Facturas de Compra, 1 = Entregas de Mercadería.</summary>
    [ObservableProperty] private int _pestanaSel;

    // ── Facturas de Compra ──

    /// <summary>Hay algún filtro distinto de «Todos».</summary>
    [ObservableProperty] private bool _facHayFiltros;

    /// <summary>Marca global de la grilla de facturas.</summary>
    [ObservableProperty] private bool _marcaGlobal;

    /// <summary>Guardia contra el eco de marcar todas al sincronizar la grilla.</summary>
    private bool _marcandoTodas;

    /// <summary>Muestra la banda de totales.</summary>
    [ObservableProperty] private bool _facMuestraTotales;

    [ObservableProperty] private bool _facEstadoEsError;

    /// <summary>Conteo de facturas pendientes de la pestaña.</summary>
    [ObservableProperty] private int _facPendientes;

    /// <summary>Conteo de facturas por visar de la pestaña.</summary>
    [ObservableProperty] private int _facPorVisar;

    // ── FC_ABONO: modal de pago parcial ──

    [ObservableProperty] private bool _abonoAbierto;

    // ── FC_IMPORTACION: modal de importación masiva ──

    [ObservableProperty] private bool _importAbierto;

    // ── FC_FACTURA_DETALLE: detalle de la factura seleccionada ──
    [ObservableProperty] private bool _fdAbierto;
    [ObservableProperty] private FacturaCompraFila _fdCab = null!;
    [ObservableProperty] private bool _fdTieneRef;
    [ObservableProperty] private bool _fdEsManual;
    [ObservableProperty] private bool _fdEstadoEsError;
    [ObservableProperty] private bool _fdPorVisar;
    [ObservableProperty] private bool _fdPuedeVisar;
    [ObservableProperty] private bool _fdTieneDoc;
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _fdDocImagen;

    private Services.EscanerFacturas.DocumentoGuardado? _fdDoc;

    // ── Factura que falta en una Orden de Compra ──
    [ObservableProperty] private bool _mlApareoAbierto;
    [ObservableProperty] private bool _mlApareoEstadoEsError;
    [ObservableProperty] private bool _mlApareoEsperando;
    private System.Threading.CancellationTokenSource? _mlApareoCts;

    // ── Mercado Libre: modal puente ──

    [ObservableProperty] private bool _mlAbierto;
    [ObservableProperty] private bool _mlBuscando;
    [ObservableProperty] private bool _mlImportando;
    [ObservableProperty] private bool _mlEstadoEsError;
    [ObservableProperty] private bool _mlMarcaGlobal;
    private bool _mlMarcandoTodas;
    /// <summary>Hubo al menos una búsqueda exitosa esta sesión del modal.</summary>
    private bool _mlTraidas;
    [ObservableProperty] private ComboItemTexto? _mlFiltroSel;

    // ── Descarga de facturas ──
    [ObservableProperty] private bool _descargarAbierto;

    /// <summary>Página actual de la búsqueda del SII. 1 es el mínimo.</summary>
    private int _siiPagina = 1;

    // ── Envío al SII ──
    [ObservableProperty] private bool _siiAbierto;
    [ObservableProperty] private DateTime? _siiDesde;
    [ObservableProperty] private DateTime? _siiHasta;
    [ObservableProperty] private ComboItemTexto? _siiFiltroSel;
    [ObservableProperty] private bool _siiCargando;
    [ObservableProperty] private bool _siiImportando;
    [ObservableProperty] private bool _siiSinMas;
    [ObservableProperty] private bool _siiEstadoEsError;
    [ObservableProperty] private bool _siiMarcaGlobal;
    [ObservableProperty] private int _siiMarcadas;
    private bool _siiMarcando;
    private bool _siiImportadas;

    [ObservableProperty] private bool _siiOfreceSubida;
    [ObservableProperty] private bool _mlOfreceSubida;

    // ── Líneas ──

    [ObservableProperty] private ProveedorItem? _proveedorSel;
    [ObservableProperty] private ResultadoBusqueda? _resultadoSel;
    [ObservableProperty] private LineaCompraVM? _lineaSel;

    // ── Compras ──

    [ObservableProperty] private bool _estadoEsError;

    /// <summary>Guardia mientras se cargan los filtros.</summary>
    private bool _cargandoFiltros;

    [ObservableProperty] private CompraRow? _compraSel;

    [ObservableProperty] private bool _detEstadoEsError;

    [ObservableProperty] private bool _detFaltaDetalle;

    [ObservableProperty] private bool _detalleCompraAbierto;

    [ObservableProperty] private bool _addLibre;

    /// <summary>Confirmación de anulación de la compra del detalle.</summary>
    [ObservableProperty] private bool _confirmandoAnulacion;

    /// <summary>Abre otra pestaña del programa por su clave.</summary>
    private readonly Action<string> _irA;
    // ══════════════════════════════════════════════════════
    // ESCANEO ASISTIDO DE FACTURAS DE COMPRA (fase 2)
    // ══════════════════════════════════════════════════════

    [RelayCommand]
    private async Task EscanearFactura() {
        var rutas = await Plataforma.ElegirArchivos(
            "Factura escaneada o fotografiada (JPG, PNG o PDF)",
            "jpg,jpeg,png,pdf");
        // Cancelling the file picker returns an empty list; nothing is queued and the panel is not
        // opened.
        if (rutas.Count == 0) return;
        foreach (var r in rutas) _escPendientes.Enqueue(r);
        await EscProcesarSiguiente();
    }

    /// <summary>Para cuando ya hay rutas en mano. Comparte la cola con el
    /// botón «Escanear factura…»: lo que entra por acá se revisa igual.</summary>
    public Task EscanearArchivos(IReadOnlyList<string> rutas) {
        foreach (var r in rutas) _escPendientes.Enqueue(r);
        if (EscAbierto || EscCargando) {
            EscCola = _escPendientes.Count > 0
                ? $"Después de esta quedan {_escPendientes.Count} archivo(s)"
                : "";
            OnPropertyChanged(nameof(EscSiguienteTexto));
            return Task.CompletedTask;
        }
        return EscProcesarSiguiente();
    }

    /// <summary>
    /// Takes one path from the queue per call; when the queue is empty the scan panel closes. The
    /// next file is only processed when this method is called again.
    /// </summary>
    private async Task EscProcesarSiguiente() {
        if (_escPendientes.Count == 0) { EscAbierto = false; return; }
        var ruta = _escPendientes.Dequeue();
        // The count is taken after Dequeue, so it excludes the file now being read.
        EscCola = _escPendientes.Count > 0
            ? $"Después de esta quedan {_escPendientes.Count} archivo(s)"
            : "";
        await EscProcesar(ruta);
    }

    [RelayCommand]
    private Task EscReintentar() => (_escRuta.Length > 0 && !EscCargando) ? EscProcesar(_escRuta) : Task.CompletedTask;

    /// <summary>
    /// Ignored while a read is in progress, for the same reason as EscReintentar.
    /// </summary>
    public Task EscCambiarArchivo(string ruta) => (!EscCargando) ? EscProcesar(ruta) : Task.CompletedTask;

    private async Task EscProcesar(string ruta) {
        // The path is saved before anything else so EscReintentar can repeat this file even if
        // preparation throws.
        _escRuta = ruta;
        // Clears the previous invoice's result first, so fields left over from an earlier file
        // cannot be saved together with this one.
        EscLimpiar();
        EscArchivo = System.IO.Path.GetFileName(ruta);
        EscAbierto = true;
        EscCargando = true;
        EscAviso("Preparando la imagen (escala de grises, ≤ 100 KB)…", false);
        try {
            // Preparation and reading run on Task.Run so the UI thread stays responsive; their
            // results are assigned back after each await.
            _escPreparado = await Task.Run(() => EscanerFacturas.Preparar(ruta));
            EscPeso = _escPreparado.MimeGuardar == "image/jpeg"
                ? $"{_escPreparado.PesoTexto} · escala de grises · {_escPreparado.Ancho}×{_escPreparado.Alto}"
                : _escPreparado.MimeGuardar == "application/pdf"
                    ? "PDF · " + _escPreparado.PesoTexto
                    : "texto · " + _escPreparado.PesoTexto;
            if (_escPreparado.MimeGuardar == "image/jpeg") {
                // A preview is only built for JPEG output; if the Bitmap cannot be built, the
                // preview stays empty instead of failing the whole read.
                try { EscImagen = new Bitmap(new System.IO.MemoryStream(_escPreparado.ParaGuardar)); }
                catch { EscImagen = null; }
            }
            EscAviso("Leyendo el documento con la IA…", false);
            // Copied to a local so the background lambda keeps this result even if _escPreparado
            // is cleared while it runs.
            var p = _escPreparado;
            var (leida, modelo, estado) = await Task.Run(() => EscanerFacturas.Leer(p));
            // A null result is not an exception. 403 means the feature is disabled and 402 means
            // the monthly quota is used up; any other status shows the message returned in the
            // model slot. In every case the form stays open for manual entry.
            if (leida == null) {
                EscLecturaFallida = true;
                EscAviso(estado == 403
                    ? "La lectura de facturas con IA no está habilitada para esta empresa. Puedes llenar el formulario a mano."
                    : estado == 402
                        ? "Se agotó el cupo de IA de este mes. Puedes llenar el formulario a mano."
                        : "La IA no pudo leer el documento: " + modelo + ". Puedes llenar el formulario a mano.", true);
                // Gives the manual form a default expense category.
                EscTipoGasto = "Otros gastos";
            } else {
                _escLeida = leida;
                EscPintar(leida);
                EscAviso(leida.Avisos.Count > 0
                    ? "Leída. Revisa lo marcado antes de guardar."
                    : "Leída. Revisa y guarda.", false);
            }
        }
        catch (Exception ex) { EscLecturaFallida = true; EscAviso(ex.Message, true); }
        finally { EscCargando = false; }
    }

    private void EscLimpiar() {
        _escPreparado = null; _escLeida = null;
        EscImagen = null;
        EscPeso = EscModelo = EscConfianza = ""; 
        EscTipo = "Factura"; EscFolio = "";
        EscFecha = DateTime.Today; EscRut = EscRazon = EscGiro = "";
        EscNeto = EscExento = EscIva = EscTotal = "";
        EscPago = "PAGADO"; EscTipoGasto = ""; EscEsMercaderia = false;
        EscNotas = "";
        EscLineas.Clear();
        EscAvisos.Clear();
        EscGuardada = false; EscGuardadaTexto = "";
        // Resetting the saved id to 0 marks the new form as unsaved; EscGuardadaId depends on
        // this.
        EscOfreceConciliar = false; EscConciliable = false; EscLecturaFallida = false; _escGuardadaId = 0;
        // Computed properties such as EscVaAEgresos and EscSumaLineas read the fields set above,
        // so they are notified after all of them have been reset.
        EscAvisarTodo();
    }

    /// <summary>
    /// Read against the queue after Dequeue, so "Listo" means this is the last file.
    /// </summary>
    public string EscSiguienteTexto => _escPendientes.Count > 0 ? "Siguiente archivo" : "Listo";

    public string[] EscTiposGasto => EscanerFacturas.TiposGasto;

    public bool EscPuedeVisar => EscanerFacturas.PuedeVisar();

    /// <summary>Boletas, y documentos «Otro» sin RUT, van a Egresos Varios.</summary>
    public bool EscVaAEgresos => EscTipo == "Boleta" || (EscTipo == "Otro" && EscRut.Trim().Length == 0);

    /// <summary>Dónde va a quedar la factura cuando se guarde.</summary>
    public string EscDestinoTexto => EscVaAEgresos
        ? "Se guardará en Compras → Egresos Varios (boleta sin IVA desglosado)."
        : (EscEsMercaderia
            ? "Se guardará en Facturas de Compra y, una vez visada, se podrá conciliar con el inventario."
            : "Se guardará en Facturas de Compra como gasto (no entra al inventario).");

    /// <summary>Id de la factura ya guardada; 0 si todavía no se guardó.</summary>
    public long EscGuardadaId => _escGuardadaId;

    public bool EscHayAvisos => EscAvisos.Count > 0;

    public bool EscHayLineas => EscLineas.Count > 0;

    /// <summary>
    /// Each line is summed by its TotalNum so the user can compare it with the total read from the
    /// invoice; the result is empty when there are no lines.
    /// </summary>
    public string EscSumaLineas =>
        EscLineas.Count == 0 ? "" :
        "Las líneas suman $" + EscLineas.Sum(l => l.TotalNum).ToString("#,##0", EscanerFacturas.Cl);

    /// <summary>Lee un monto escrito con «$», espacios y separadores de miles
    /// o decimales (punto o coma). Lo que no se entiende vale 0.</summary>
    public static double Num(string? t) {
        var s = (t ?? "").Trim().Replace("$", "").Replace(" ", "");
        if (s.Length == 0) return 0;
        // A comma marks the decimal part, so dots are thousands separators: "1.234,50" becomes
        // 1234.50.
        if (s.Contains(','))
            s = s.Replace(".", "").Replace(',', '.');
        else if (s.Count(c => c == '.') != 1 || s.Length - s.IndexOf('.') - 1 > 2)
            s = s.Replace(".", "");
        // Parsing uses the invariant culture because the string has already been normalised to a
        // dot decimal; anything unparseable returns 0 instead of throwing.
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Zero shows as an empty field, so a blank form field and a zero amount look the same; other
    /// values are rounded to two decimals and printed with the Chilean culture from
    /// EscanerFacturas.
    /// </summary>
    private static string Monto(double v) =>
        v == 0 ? "" : Math.Round(v, 2).ToString("#,##0.##", EscanerFacturas.Cl);
}
