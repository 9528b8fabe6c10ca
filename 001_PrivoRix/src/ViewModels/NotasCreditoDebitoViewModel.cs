/*
 * Drives the screen for issuing or linking SII credit and debit notes on invoices and receipts
 * that already carry a folio. Consultar builds the list from ventas with optional text, date and
 * document-type filters. The modal then either asks the SII bridge to open the original document
 * for a new note (CrearNotaAsync, CrearNotaBoletaAsync), or checks and registers a note already
 * issued (VincularAsync, BuscarNotaBoletaAsync). When creation hands back an emission id, a
 * SeguimientoNota is queued and a DispatcherTimer polls it until the bridge reports a final state
 * or polling gives up. Trabajando blocks overlapping modal actions, and status text goes through
 * Mensaje/MensajeEsError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Notas de crédito y débito del SII (DTE 61 y 56).
/// <para/>
/// A diferencia de la emisión de una factura, el SII no tiene formularios listos para estos
/// documentos: la nota se emite SIEMPRE sobre un documento original. Aquí se arma la decisión y la referencia.
/// </summary>
public partial class NotasCreditoDebitoViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Number of polls with a non-final state a follow-up survives before Sondear drops it
    /// silently. At the 2-second local tick that is about 920 seconds, and at the 6-second remote
    /// tick about 2760.
    /// </summary>
    const int MaxIntentos = 460;
    /// <summary>
    /// Limit on exceptions while polling one follow-up. Once its counter passes this value, the
    /// follow-up is dropped and the error is logged.
    /// </summary>
    const int MaxFallos = 12;

    [ObservableProperty] DateTime? _desde;
    [ObservableProperty] DateTime? _hasta;

    public bool ADistancia => SiiPuente.EsADistancia;

    /// <summary>
    /// Locally, creating a note is always offered. Remotely it depends on SiiRemoto reporting a
    /// machine able to issue it.
    /// </summary>
    public bool CrearNotaDisponible => !ADistancia || SiiRemoto.HayQuienEmita();

    /// <summary>
    /// An empty string means no warning. HayAvisoCrearNota tests its length, and AbrirCrearNota
    /// shows the same text as an error.
    /// </summary>
    public string AvisoCrearNota => CrearNotaDisponible
        ? ""
        : "Crear una nota se hace en el computador: el SII la muestra en su ventana oficial para revisarla y emitirla. Desde aquí puedes vincular una nota que ya emitiste.";

    public bool HayAvisoCrearNota => AvisoCrearNota.Length > 0;

    public bool HayMensaje => Mensaje.Length > 0;

    [ObservableProperty] bool _mensajeEsError;
    [ObservableProperty] bool _trabajando;

    // Modal de creación / vinculación.
    [ObservableProperty] bool _modalAbierto;
    [ObservableProperty] bool _modalVincular;
    [ObservableProperty] FacturaNotaFila? _facturaModal;

    [ObservableProperty] bool _puedeCancelar;
    /// <summary>
    /// Exists only between AbrirEspera and CerrarEspera on a remote wait. While it is null,
    /// CancelarEspera does nothing and callers pass a default token.
    /// </summary>
    CancellationTokenSource? _espera;

    public bool HayFacturas => Facturas.Count > 0;
    public bool HaySeguimientos => Seguimientos.Count > 0;
    public string CantidadTexto => $"{Facturas.Count:N0} documento" + (Facturas.Count == 1 ? "" : "s");

    /// <summary>
    /// Holds no state of its own; it mirrors EsCredito. OnEsCreditoChanged raises the change notice
    /// for this property.
    /// </summary>
    public bool EsDebito
    {
        get => !EsCredito;
        set => EsCredito = !value;
    }

    /// <summary>Boletas: una boleta solo se anula con nota de crédito.</summary>
    public bool ModalEsBoleta => FacturaModal is { EsBoleta: true };
    public bool MostrarTipoNota => !ModalEsBoleta;

    /// <summary>La boleta se anula entera: no hay nota parcial, así que el modo no se elige.</summary>
    public bool MostrarModo => EsCredito && !ModalEsBoleta;

    /// <summary>
    /// The reason box only matters when creating a receipt note, because CrearNotaBoletaAsync is
    /// the path that reads RazonNota.
    /// </summary>
    public bool MostrarRazon => ModalEsBoleta && !ModalVincular;

    public string TituloModal => FacturaModal is null ? ""
        : ModalVincular ? "Vincular nota ya emitida"
        : (FacturaModal.EsBoleta ? "Anular boleta N° " : "Nota sobre factura N° ") + FacturaModal.Folio;

    /// <summary>
    /// Three cases: linking (which adds a hint about leaving the folio empty for receipts), filling
    /// a receipt note, or opening an invoice. The invoice case falls back from client name to RUT
    /// to a generic phrase.
    /// </summary>
    public string DescripcionModal
    {
        get
        {
            if (FacturaModal is null) return "";
            if (ModalVincular)
                return FacturaModal.TipoTexto + " original N° " + FacturaModal.Folio
                     + ". Ingresa el folio de la nota que ya emitiste en el SII; PrivoRix comprobará en su PDF que referencia este documento."
                     + (FacturaModal.EsBoleta ? " Si no lo sabes, déjalo vacío: Gescom la busca en el SII." : "");
            return FacturaModal.EsBoleta
                ? "Se llenará en el SII la nota de crédito que anula la boleta N° " + FacturaModal.Folio
                  + ": a nombre del cliente (o de la empresa, si no tiene RUT tributario), con la boleta como referencia y «Anula doc de referencia»."
                  + " Tú revisas y presionas Emitir."
                : "Se abrirá la factura de " + (string.IsNullOrWhiteSpace(FacturaModal.Cliente)
                    ? string.IsNullOrWhiteSpace(FacturaModal.Rut) ? "este cliente" : FacturaModal.Rut
                    : FacturaModal.Cliente)
                  + " en el SII. Luego eliges el motivo y revisas el documento antes de emitir.";
        }
    }

    public string TextoAccionModal
        => ModalVincular ? (ModalEsBoleta ? "Buscar y vincular" : "Verificar y vincular")
        : ModalEsBoleta ? "Llenar nota en el SII" : "Abrir factura en el SII";

    /// <summary>
    /// Rebuilt wholesale by Cargar. Each Clear/Add cycle replaces the rows, so references to old
    /// rows, such as FacturaModal, keep the previous snapshot.
    /// </summary>
    public ObservableCollection<FacturaNotaFila> Facturas { get; } = new();
    /// <summary>
    /// Pending note emissions being polled by AlTick. Entries are added by Vigilar and removed only
    /// through Quitar, so the timer stops when the list empties.
    /// </summary>
    public ObservableCollection<SeguimientoNota> Seguimientos { get; } = new();

    [ObservableProperty] string _buscar = "";
    /// <summary>
    /// Any change reloads the list through OnDocumentoFiltroChanged.
    /// </summary>
    [ObservableProperty] string _documentoFiltro = "Todos";
    /// <summary>
    /// These strings must match the switch in Consultar. Any other value selects both invoices and
    /// receipts.
    /// </summary>
    public List<string> DocumentosFiltro { get; } = new() { "Todos", "Factura", "Boleta" };
    [ObservableProperty] string _razonNota = "";
    [ObservableProperty] string _rutEmpresa = "";
    /// <summary>
    /// Starts true so that ValidarPuente does not block before ComprobarPuenteAsync has answered.
    /// </summary>
    [ObservableProperty] bool _puenteDisponible = true;
    [ObservableProperty] string _mensaje = "";
    [ObservableProperty] bool _esCredito = true;
    [ObservableProperty] bool _anulaCompleta = true;
    [ObservableProperty] string _folioVincular = "";
    [ObservableProperty] string _errorModal = "";
    [ObservableProperty] string _avanceModal = "";

    /// <summary>
    /// The list and company RUT load synchronously. The bridge check runs without being awaited and
    /// later sets PuenteDisponible.
    /// </summary>
    public NotasCreditoDebitoViewModel()
    {
        CargarRutEmpresa();
        Cargar();
        if (ComprobarPuenteAlAbrir) _ = ComprobarPuenteAsync();
    }

    /// <summary>
    /// Lo llama el contenedor al volver a mostrar un módulo YA construido. El constructor no corre
    /// de nuevo, así que sin esto una factura quedaba sin anular después de haber llenado su nota.
    /// </summary>
    public void Refrescar()
    {
        CargarRutEmpresa();
        Cargar();
        // These three derive from SiiRemoto state, which may have changed while the module was
        // hidden, so they are raised explicitly.
        OnPropertyChanged(nameof(CrearNotaDisponible));
        OnPropertyChanged(nameof(AvisoCrearNota));
        OnPropertyChanged(nameof(HayAvisoCrearNota));
    }

    /// <summary>
    /// La consulta el constructor (arriba): el puente es un proceso aparte que los tests no tienen.
    /// </summary>
    public static bool ComprobarPuenteAlAbrir = true;

    [RelayCommand]
    void CancelarEspera() => _espera?.Cancel();

    /// <summary>
    /// Una espera SOLO cuando la hace el puente a distancia: el del equipo local ya responde casi
    /// al instante, y el recuadro con cruz al lado del «Creando nota...» se veía como si hubiera
    /// que cancelar alguna tarea, cuando en local ya terminó.
    /// </summary>
    AvanceDirecto AbrirEspera()
    {
        AvanceModal = "";
        // Locally there is no token source and PuedeCancelar stays false. The returned progress
        // callback discards its text.
        if (!ADistancia) return new AvanceDirecto(_ => { });
        _espera = new CancellationTokenSource();
        PuedeCancelar = true;
        // Remotely, progress text from the bridge is shown in AvanceModal until CerrarEspera
        // clears it.
        return new AvanceDirecto(t => AvanceModal = t);
    }

    void CerrarEspera()
    {
        PuedeCancelar = false;
        AvanceModal = "";
        // Disposing and nulling the source makes a later CancelarEspera a no-op and forces the
        // next wait to create a fresh one.
        _espera?.Dispose();
        _espera = null;
    }

    /// <summary>UUID estable de la venta: es la llave con que quien atiende la cola por el puente deja el resultado.</summary>
    static string UuidDeVenta(long ventaId)
    {
        using var cn = Db.Open();
        // Returns an empty string when the sale or its uuid is missing.
        return Db.Scalar<string>(cn, "SELECT uuid FROM ventas WHERE id = $v", ("$v", ventaId)) ?? "";
    }

    void CargarRutEmpresa()
    {
        try
        {
            using var cn = Db.Open();
            // Reads the single configuration row with id 1. If the row is missing, RutEmpresa
            // becomes empty, which ValidarPuente then rejects.
            RutEmpresa = (Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
        }
        catch (Exception ex)
        {
            // Only logged; RutEmpresa keeps whatever value it had before.
            Bitacora.Escribir("NotasCreditoDebito.RutEmpresa", ex);
        }
    }

    async Task ComprobarPuenteAsync()
    {
        try
        {
            // Any failure, including an exception, leaves PuenteDisponible false. ValidarPuente
            // ignores it when running remotely.
            var inicio = await SiiPuente.Actual.AsegurarInicioAsync();
            PuenteDisponible = inicio.Disponible;
        }
        catch
        {
            PuenteDisponible = false;
        }
    }

    /// <summary>
    /// Facturas y boletas del rango que tienen folio. Se marca si ya están anuladas y qué notas SII
    /// tienen registradas, como recordatorio y para no duplicarlas sin querer.
    /// </summary>
    [RelayCommand]
    void Cargar()
    {
        // Cleared before querying, so a failed query leaves an empty list. The count properties
        // are still raised afterwards.
        Facturas.Clear();
        try
        {
            foreach (var f in Consultar(Buscar, Desde, Hasta, DocumentoFiltro))
                Facturas.Add(f);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("NotasCreditoDebito.Cargar", ex);
            MostrarError("No se pudieron consultar los documentos: " + ex.Message);
        }
        OnPropertyChanged(nameof(HayFacturas));
        OnPropertyChanged(nameof(CantidadTexto));
    }

    /// <summary>
    /// Quita filtros y rango, recargando la lista una sola vez.
    /// </summary>
    [RelayCommand]
    void LimpiarFiltros()
    {
        Buscar = "";
        Desde = Hasta = null;
        if (DocumentoFiltro != "Todos") DocumentoFiltro = "Todos"; // recarga solo si cambia
        else Cargar();
    }

    /// <summary>
    /// Static and database-only, so it can run without a view model. Receipts qualify only when
    /// they have a stored, non-deleted document with content.
    /// </summary>
    public static List<FacturaNotaFila> Consultar(string? q, DateTime? desde, DateTime? hasta, string documento = "Todos")
    {
        using var cn = Db.Open();
        // Boletas con su documento guardado.
        const string conPdfOFirmada = "(TRIM(v.tipo_documento) = 'BOLETA' AND EXISTS (SELECT 1 FROM ventas_documentos d\n                                    WHERE d.venta_id = v.id AND d.borrado = 0 AND d.contenido IS NOT NULL))";
        // Qualifies the column with the v alias so the condition fits inside the joined query.
        string esFactura = "TRIM(tipo_documento) IN ('FACTURA','FACTURA ELECTRÓNICA')".Replace("tipo_documento", "v.tipo_documento");
        string cond = documento switch
        {
            "Factura" => esFactura,
            "Boleta" => conPdfOFirmada,
            _ => $"({esFactura} OR {conPdfOFirmada})"
        };
        // The subquery joins each sale's non-deleted notes into text such as "NC N° 15, ND N° 16".
        // Type 61 becomes NC and every other type becomes ND. Rows without a non-empty doc_numero
        // are excluded.
        var sql = @"SELECT v.id, v.fecha, v.doc_numero, v.razon_social, v.rut_cliente, v.neto, v.iva, v.total,
                            v.estado_pago, v.estado_documento, TRIM(v.tipo_documento) AS tipo, v.detalle,
                            (SELECT group_concat(CASE n.tipo_dte WHEN 61 THEN 'NC' ELSE 'ND' END || ' N° ' || n.folio, ', ')
                               FROM ventas_notas_sii n WHERE n.venta_id = v.id AND n.borrado = 0) notas
                       FROM ventas v
                      WHERE v.borrado = 0 AND " + cond + @"
                        AND TRIM(COALESCE(v.doc_numero, '')) <> ''";
        var lista = new List<(string, object?)>();
        string f = (q ?? "").Trim();
        // A non-blank search term is matched as a substring, wrapped in % and bound as $q, against
        // folio, business name and RUT.
        if (f.Length > 0)
        {
            sql += " AND (v.doc_numero LIKE $q OR v.razon_social LIKE $q OR v.rut_cliente LIKE $q)";
            lista.Add(("$q", "%" + f + "%"));
        }
        // Both bounds are inclusive and compared as yyyy-MM-dd text against date(v.fecha). A
        // date-only value therefore covers the whole day.
        if (desde is { } dDesde) { sql += " AND date(v.fecha) >= $d"; lista.Add(("$d", dDesde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); }
        if (hasta is { } dHasta) { sql += " AND date(v.fecha) <= $h"; lista.Add(("$h", dHasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); }
        // Newest first with id as tie-breaker, and at most 250 rows, so older documents need a
        // narrower filter to appear.
        sql += " ORDER BY v.fecha DESC, v.id DESC LIMIT 250";
        return Db.Query(cn, sql, lista.ToArray()).Select(r =>
        {
            string estado = (Convert.ToString(r["estado_pago"]) ?? "").Trim();
            string docEstado = (Convert.ToString(r["estado_documento"]) ?? "").Trim();
            // A row counts as annulled if either the payment state or the document state equals
            // ANULADO, ignoring case.
            bool anulada = string.Equals(estado, "ANULADO", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(docEstado, "ANULADO", StringComparison.OrdinalIgnoreCase);
            // The date keeps only the part before the first space. Any type other than BOLETA is
            // reported as FACTURA. Line breaks in the detail become spaces so it shows on one
            // line.
            return new FacturaNotaFila(
                Convert.ToInt64(r["id"]),
                (Convert.ToString(r["fecha"]) ?? "").Split(' ')[0],
                (Convert.ToString(r["doc_numero"]) ?? "").Trim(),
                Convert.ToString(r["razon_social"]) ?? "",
                Convert.ToString(r["rut_cliente"]) ?? "",
                Convert.ToDouble(r["neto"] ?? 0), Convert.ToDouble(r["iva"] ?? 0), Convert.ToDouble(r["total"] ?? 0),
                anulada,
                Convert.ToString(r["notas"]) ?? "",
                string.Equals(Convert.ToString(r["tipo"]), "BOLETA", StringComparison.OrdinalIgnoreCase) ? "BOLETA" : "FACTURA",
                (Convert.ToString(r["detalle"]) ?? "").Replace("\r", " ").Replace("\n", " ").Trim());
        }).ToList();
    }

    [RelayCommand]
    async Task AbrirNota(NotasSii.Nota? nota)
    {
        if (nota is null) return;
        // AbrirPdf returns null on success, "SIN_PDF" when no PDF is stored, and any other string
        // as an error message.
        var abrir = NotasSii.AbrirPdf(nota);
        if (abrir is null)
        {
            MostrarOk(nota.Tipo + " N° " + nota.Folio + " abierta. Desde el visor puedes imprimirla, guardarla o enviarla por correo.");
            return;
        }
        if (abrir != "SIN_PDF") { MostrarError(abrir); return; }

        // Nota emitida desde el computador de al lado y vinculada desde la web: la ventana la tiene ese
        // equipo, y sin sesión aquí no hay de dónde sacar el PDF. Se abre su ficha oficial.
        try
        {
            // A session must exist before the bridge can open the official record of an issued
            // document.
            await SiiPuente.Actual.AsegurarSesionAsync();
            await SiiBridge.AbrirDocumentoEmitidoAsync(RutEmpresa, nota.Folio, nota.TipoDte);
            MostrarOk(nota.Tipo + " N° " + nota.Folio + " no tiene su PDF guardado: se abrió su ficha oficial en el SII.");
        }
        catch (Exception ex) { MostrarError("No se pudo abrir la nota: " + ex.Message); }
    }

    [RelayCommand]
    void AbrirCrearNota(FacturaNotaFila? factura)
    {
        // Annulled documents cannot get a new note, although AbrirVincular still lets one be
        // linked to them.
        if (factura is null || factura.Anulada) return;
        if (!CrearNotaDisponible) { MostrarError(AvisoCrearNota); return; }
        // Bridge and company RUT are checked before the modal opens, so the modal's actions can
        // assume both.
        if (!ValidarPuente()) return;
        AbrirModal(factura, vincular: false);
    }

    [RelayCommand]
    void AbrirVincular(FacturaNotaFila? factura)
    {
        if (factura is null) return;
        if (!ValidarPuente()) return;
        AbrirModal(factura, vincular: true);
    }

    void AbrirModal(FacturaNotaFila factura, bool vincular)
    {
        ModalVincular = vincular;
        FacturaModal = factura;
        // Every modal opens as credit. Creation defaults to full annulment, while linking defaults
        // to partial correction.
        EsCredito = true;                 // la NC es el documento más habitual
        AnulaCompleta = !vincular;
        FolioVincular = "";
        // Pre-fills the reason with at most the first 55 characters of the detail.
        // CrearNotaBoletaAsync applies the same 55-character cap.
        RazonNota = factura.Detalle.Length > 55 ? factura.Detalle[..55] : factura.Detalle;
        ErrorModal = "";
        ModalAbierto = true;
    }

    [RelayCommand]
    void CerrarModal()
    {
        // Closing is ignored while an action runs, so the modal stays open until its result or
        // error appears.
        if (Trabajando) return;
        ModalAbierto = false;
        ErrorModal = "";
    }

    /// <summary>
    /// Bridge availability only matters locally, because remotely the bridge belongs to the machine
    /// with the SII window. A blank company RUT always blocks.
    /// </summary>
    bool ValidarPuente()
    {
        // A distancia el puente es el del equipo con la ventana del SII, no el local.
        if (!PuenteDisponible && !ADistancia) { MostrarError("El puente SII no está disponible en este equipo."); return false; }
        if (string.IsNullOrWhiteSpace(RutEmpresa)) { MostrarError("Falta el RUT de la empresa en Parámetros → Empresa."); return false; }
        return true;
    }

    [RelayCommand]
    Task AccionModal() => ModalVincular ? VincularAsync() : CrearNotaAsync();

    async Task CrearNotaAsync()
    {
        var factura = FacturaModal;
        if (factura is null || Trabajando) return;
        if (factura.EsBoleta) { await CrearNotaBoletaAsync(factura); return; }

        // Type 61 with full annulment gives "anula". Any debit note (56), or a credit note without
        // full annulment, gives "corrige".
        int tipoDte = EsCredito ? 61 : 56;
        string modo = tipoDte == 61 && AnulaCompleta ? "anula" : "corrige";
        Trabajando = true;
        ErrorModal = "";
        // Opened before the try so that the finally block always closes it, including on cancel or
        // error.
        var avance = AbrirEspera();
        try
        {
            var puente = SiiPuente.Actual;
            await puente.AsegurarSesionAsync();
            // The sale uuid is sent only remotely, where it keys the result in the bridge queue.
            // Locally the token is default because no source exists.
            var nota = await puente.AbrirNotaDesdeDocumentoAsync(RutEmpresa, factura.Folio, tipoDte,
                _espera?.Token ?? default,
                puente.ADistancia ? UuidDeVenta(factura.Id) : "", modo, avance);
            ModalAbierto = false;

            // A distancia se dice en qué equipo quedó abierta la factura.
            string donde = puente.ADistancia ? SiiRemoto.EquipoDeEmision(nota.EmisionId) : "";
            // The message tells the user to generate the note in the SII window; the later
            // registration comes from the follow-up.
            MostrarOk((donde.Length > 0 ? $"Factura abierta en el SII en «{donde}». " : "Factura abierta en el SII. ")
                + $"En esa ventana elige «Generar nota de {(tipoDte == 61 ? "crédito" : "débito")}». "
                + "Revisa el motivo y los montos antes de emitir. Al emitirla, PrivoRix vinculará automáticamente ambos documentos.");
            // Polling starts only when the bridge returned an emission id. Without one, the note
            // has to be linked by hand.
            if (!string.IsNullOrWhiteSpace(nota.EmisionId))
                Vigilar(new SeguimientoNota { Factura = factura, TipoDte = tipoDte, Modo = modo, EmisionId = nota.EmisionId });
        }
        catch (OperationCanceledException)
        {
            ErrorModal = "Se canceló.";
        }
        catch (Exception ex)
        {
            // A message containing "404" is shown as a hint to restart the bridge; any other
            // message is shown as it is.
            ErrorModal = ex.Message.Contains("404") ? "El puente SII de este equipo requiere reinicio para habilitar Notas de crédito y débito."
                       : ex.Message;
        }
        finally { CerrarEspera(); Trabajando = false; }
    }

    /// <summary>
    /// Anulación de una BOLETA: se llena en el SII la nota de crédito con la boleta como referencia
    /// y la razón escrita. El usuario la revisa y presiona Emitir: PrivoRix la detecta y la vincula.
    /// </summary>
    async Task CrearNotaBoletaAsync(FacturaNotaFila boleta)
    {
        // Line breaks are flattened to spaces because the reason goes into the note's reference
        // field.
        string razon = (RazonNota ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (razon.Length == 0) { ErrorModal = "Escribe la razón de la anulación (va en la referencia de la nota)."; return; }
        // Refused remotely before Trabajando is set, so nothing needs to be undone.
        if (ADistancia) { ErrorModal = "La nota de una boleta se llena en el computador con el puente SII: hazla desde allá."; return; }
        Trabajando = true;
        ErrorModal = "";
        try
        {
            string ciudad;
            using (var cn = Db.Open())
                ciudad = Db.Scalar<string>(cn, "SELECT ciudad_sii FROM config_empresa WHERE id = 1") ?? "";
            // Amount, receipt DTE type, date and receiver data all come from the stored sale. The
            // amount is also kept for the follow-up.
            var (monto, tipoDteBoleta, fecha, datosReceptor, datosExtra) = BoletaSii.DatosParaNota(boleta.Id);
            await SiiPuente.Actual.AsegurarSesionAsync();
            // The reason is capped at 55 characters here as well.
            SiiBridge.NotaBoletaPreparada prep = await SiiBridge.AbrirNotaBoletaAsync(
                RutEmpresa, boleta.Folio, tipoDteBoleta, monto, fecha,
                (razon.Length <= 55 ? razon : razon[..55]),
                datosReceptor, ciudad, datosExtra, default, false);
            ModalAbierto = false;
            // An audit entry is written as soon as the form is filled, before the user has issued
            // anything.
            ConsultaVentaService.Auditar("ventas", "nota_boleta", "venta", boleta.Id,
                "Nota de crédito llenada en el SII para anular la boleta N° " + boleta.Folio + " · Razón: " + razon,
                "warning", new { folio = boleta.Folio, monto, razon });
            // La nota DEBE llevar receptor: sin cliente con RUT el formulario va a nombre de la empresa.
            string aNombreDe = prep.ReceptorEsEmpresa
                ? (prep.ClienteSinDatos ? " El cliente no tiene RUT tributario: va a nombre de la empresa."
                                        : " Va a nombre de la empresa (la boleta no tenía cliente con RUT).")
                : " A nombre de " + prep.Receptor + ".";
            // When prep.Cuadra is false, the form total differs from the receipt amount and a
            // warning with both figures is appended.
            MostrarOk($"Nota de crédito lista en el SII para anular la boleta N° {boleta.Folio} (${monto:N0})." + aNombreDe
                + (prep.Cuadra ? "" : $" Ojo: el formulario suma ${prep.TotalFormulario:N0}; revisa el precio antes de emitir.")
                + " Revísala y presiona Emitir: PrivoRix la vincula, anula la venta y devuelve stock y dinero.");
            // Unlike invoices, a receipt note is queued without checking EmisionId. MontoBoleta is
            // kept for when the bridge reports no amount.
            Vigilar(new SeguimientoNota { Factura = boleta, TipoDte = 61, Modo = "anula",
                                          EmisionId = prep.EmisionId, MontoBoleta = monto });
        }
        catch (Exception ex) { ErrorModal = ex.Message; }
        finally { Trabajando = false; }
    }

    async Task VincularAsync()
    {
        var factura = FacturaModal;
        if (factura is null || Trabajando) return;
        string folio = (FolioVincular ?? "").Trim();
        // An empty folio on a receipt switches to automatic search. On an invoice it fails the
        // digit check below.
        if (factura.EsBoleta && folio.Length == 0) { await BuscarNotaBoletaAsync(factura); return; }
        // Accepts 1 to 18 digits only. For example, "00123" passes, while "12-3" or "123 " before
        // the trim would not.
        if (!Regex.IsMatch(folio, @"^\d{1,18}$")) { ErrorModal = "Ingresa sólo el folio numérico."; return; }

        int tipoDte = EsCredito ? 61 : 56;
        string modo = tipoDte == 61 && AnulaCompleta ? "anula" : "corrige";
        Trabajando = true;
        ErrorModal = "";
        var avanceVincular = AbrirEspera();
        try
        {
            await SiiPuente.Actual.AsegurarSesionAsync();
            var doc = (await SiiPuente.Actual.ObtenerDocumentoEmitidoAsync(RutEmpresa, folio, tipoDte, _espera?.Token ?? default,
                avanceVincular)).Representacion;
            // The issued note's representation must reference the original folio, otherwise
            // nothing is registered.
            if (!doc.Referencia(factura.Folio))
                throw new InvalidOperationException($"La nota N° {folio} no referencia a la factura N° {factura.Folio} en el PDF del SII.");
            // Checked after the fetch, so a debit folio entered for a receipt still costs one
            // bridge call before it is rejected.
            if (factura.EsBoleta && tipoDte != 61)
                throw new InvalidOperationException("Una boleta solo se anula con nota de crédito.");

            // For receipts, the mode comes from amounts rather than the switch. With a receipt of
            // 10000, a note total of 9999 or more means "anula", and a total of 5000 means
            // "corrige".
            double? montoBoleta = factura.EsBoleta ? BoletaSii.DatosParaNota(factura.Id).Item1 : null;
            if (montoBoleta is { } v) modo = doc.Total >= v - 1 ? "anula" : "corrige";

            // IVA y bruto son los del documento.
            var r = NotasSii.Registrar(factura.Id, tipoDte, folio, doc.FechaIso, doc.Neto, doc.Iva, doc.Total,
                                      modo, null, soloFactura: !factura.EsBoleta, totalDocumento: montoBoleta);
            // Registration errors are rethrown so they land in ErrorModal and the modal stays
            // open.
            if (r.Error is not null) throw new InvalidOperationException(r.Error);
            ModalAbierto = false;
            // Reloads so that the new note and any annulment show in the list.
            Cargar();
            MostrarOk(r.Mensaje);
        }
        catch (OperationCanceledException)
        {
            ErrorModal = "Se canceló.";
        }
        catch (Exception ex) { ErrorModal = ex.Message; }
        finally { CerrarEspera(); Trabajando = false; }
    }

    /// <summary>
    /// Folio vacío en una boleta: se busca su nota de crédito en el SII y se vincula.
    /// </summary>
    async Task BuscarNotaBoletaAsync(FacturaNotaFila boleta)
    {
        // Searching needs the local bridge, so it is refused remotely; typing the folio still
        // works there.
        if (ADistancia) { ErrorModal = "La búsqueda se hace en el computador con el puente SII; o escribe el folio de la nota."; return; }
        Trabajando = true;
        ErrorModal = "";
        try
        {
            // On error the modal stays open with the message; on success the list reloads.
            var r = await NotasSii.VincularNotaDeBoletaAsync(boleta.Id);
            if (r.Error is not null) { ErrorModal = r.Error; return; }
            ModalAbierto = false;
            Cargar();
            MostrarOk(r.Mensaje);
        }
        catch (Exception ex) { ErrorModal = ex.Message; }
        finally { Trabajando = false; }
    }

    // ---------------- seguimiento tras decir «emitida» -----------------

    void Vigilar(SeguimientoNota s)
    {
        Seguimientos.Add(s);
        OnPropertyChanged(nameof(HaySeguimientos));
        // The timer is created once, and its interval is fixed then: 6 seconds remotely, 2
        // locally. Removing before adding keeps exactly one handler across repeated calls.
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(SiiPuente.EsADistancia ? 6 : 2) };
        _timer.Tick -= AlTick;
        _timer.Tick += AlTick;
        _timer.Start();
    }

    void Quitar(SeguimientoNota s)
    {
        Seguimientos.Remove(s);
        OnPropertyChanged(nameof(HaySeguimientos));
        // Polling stops when no follow-up remains; Vigilar restarts it.
        if (Seguimientos.Count == 0) _timer?.Stop();
    }

    [RelayCommand]
    async Task CancelarSeguimiento(SeguimientoNota? s)
    {
        if (s is null) return;
        Quitar(s);
        // The follow-up is removed first. Failures to cancel on the bridge are ignored, so the
        // user always sees the message.
        try { await SiiPuente.Actual.CancelarEmisionAsync(s.EmisionId); } catch { }
        MostrarOk("Se dejó de seguir la nota; la ventana y cualquier documento del SII no se alteran. Si ya la emitiste, usa «Vincular».");
    }

    /// <summary>
    /// The flag stops ticks from overlapping, since each await lets the timer fire again. The loop
    /// walks a copy because Sondear removes entries.
    /// </summary>
    async void AlTick(object? sender, EventArgs e)
    {
        if (_sondeando) return;
        _sondeando = true;
        try { foreach (var s in Seguimientos.ToList()) await Sondear(s); }
        finally { _sondeando = false; }
    }
    bool _sondeando;

    async Task Sondear(SeguimientoNota s)
    {
        try
        {
            var consulta = await SiiPuente.Actual.ConsultarEmisionAsync(s.EmisionId);
            switch (consulta.Estado)
            {
                // The bridge already registered the note itself, so only a reload and its message
                // are needed.
                case "registrada":
                    Quitar(s);
                    Cargar();
                    MostrarOk(string.IsNullOrWhiteSpace(consulta.Mensaje) ? "Nota vinculada." : consulta.Mensaje);
                    return;

                // Issued with a folio but not yet registered: it is removed and registered here
                // with the returned document data.
                case "emitida" when !string.IsNullOrWhiteSpace(consulta.Folio):
                {
                    Quitar(s);
                    var doc = consulta.Representacion;
                    // Prefers the document total when positive and otherwise uses the reported
                    // amount. A receipt falls back to MontoBoleta when both are zero or less.
                    double monto = doc is not null && doc.Total > 0 ? doc.Total : consulta.Monto;
                    // Nota de BOLETA sin monto de regreso: el monto es el de la anulación.
                    if (s.Factura.EsBoleta && monto <= 0) monto = s.MontoBoleta;
                    // The receipt amount is passed as the document total only when it is positive.
                    var r = NotasSii.Registrar(s.Factura.Id, s.TipoDte, consulta.Folio, doc?.FechaIso ?? "",
                                              doc?.Neto ?? 0, doc?.Iva ?? 0, monto, s.Modo, consulta.Pdf,
                                              soloFactura: !s.Factura.EsBoleta,
                                              totalDocumento: s.Factura.EsBoleta && s.MontoBoleta > 0 ? s.MontoBoleta : null);
                    Cargar();
                    // A blocked registration shows its own message without the "Nota vinculada."
                    // prefix.
                    if (r.Error is not null) MostrarError(r.Error);
                    else MostrarOk(r.Bloqueada ? r.Mensaje : "Nota vinculada. " + r.Mensaje);
                    return;
                }

                // Final states. A receipt polled locally gets one automatic search unless the user
                // cancelled; otherwise only a remote message is shown.
                case "cerrada" or "vencida" or "cancelada":
                    Quitar(s);
                    // En una boleta la nota puede haberse emitido sin aviso: se busca en el SII y se liga.
                    if (s.Factura.EsBoleta && !ADistancia && consulta.Estado != "cancelada")
                    {
                        var r = await NotasSii.VincularNotaDeBoletaAsync(s.Factura.Id);
                        if (r.Error is null) { Cargar(); MostrarOk(r.Mensaje); return; }
                    }
                    if (ADistancia && !string.IsNullOrWhiteSpace(consulta.Mensaje)) MostrarError(consulta.Mensaje);
                    return;

                default:
                    // Any other state counts as one attempt, and the follow-up is dropped once
                    // MaxIntentos is passed.
                    if (++s.Intentos > MaxIntentos) Quitar(s);
                    return;
            }
        }
        catch (Exception ex)
        {
            // Exceptions count separately from attempts. After MaxFallos, a local receipt gets one
            // search before the user is told to link it by hand.
            if (++s.Fallos > MaxFallos)
            {
                Quitar(s);
                Bitacora.Escribir("NotasCreditoDebito.Sondear", ex);
                // En una boleta, si el puente dejó de contestar la nota puede haberse emitido igual:
                // se intenta la búsqueda automática antes de rendirse.
                if (s.Factura.EsBoleta && !ADistancia)
                {
                    try
                    {
                        var r = await NotasSii.VincularNotaDeBoletaAsync(s.Factura.Id);
                        if (r.Error is null) { Cargar(); MostrarOk(r.Mensaje); return; }
                        MostrarError("Se perdió el seguimiento de la nota. Si ya la emitiste, usa «Vincular» en la boleta (sin folio: Gescom la busca).");
                    }
                    catch (Exception ex2) { Bitacora.Escribir("NotasCreditoDebito.BuscarBoleta", ex2); }
                }
            }
        }
    }

    /// <summary>
    /// Created lazily by Vigilar and shared by all follow-ups.
    /// </summary>
    DispatcherTimer? _timer;

    /// <summary>
    /// Both helpers set the error flag before the text, so the change handler for Mensaje sees the
    /// flag already updated.
    /// </summary>
    void MostrarOk(string texto) { MensajeEsError = false; Mensaje = texto; }
    void MostrarError(string texto) { MensajeEsError = true; Mensaje = texto; }

    /// <summary>
    /// Each filter change reloads at once; text and dates need an explicit Cargar.
    /// </summary>
    partial void OnDocumentoFiltroChanged(string value) => Cargar();
    partial void OnMensajeChanged(string value) => OnPropertyChanged(nameof(HayMensaje));

    /// <summary>
    /// Title, description and visibility flags all depend on the modal row and mode, so both
    /// changes raise them together.
    /// </summary>
    partial void OnModalVincularChanged(bool value) => AvisarModal();
    partial void OnFacturaModalChanged(FacturaNotaFila? value) => AvisarModal();

    /// <summary>
    /// MostrarModo depends on the credit/debit choice, and EsDebito mirrors it.
    /// </summary>
    partial void OnEsCreditoChanged(bool value)
    {
        OnPropertyChanged(nameof(MostrarModo));
        OnPropertyChanged(nameof(EsDebito));
    }

    partial void OnAnulaCompletaChanged(bool value)
    {
        OnPropertyChanged(nameof(CorrigeParcial));
    }

    /// <summary>«Corrige importe / otros» es exactamente lo contrario de anular el doc de referencia.</summary>
    public bool CorrigeParcial
    {
        get => !AnulaCompleta;
        set => AnulaCompleta = !value;
    }

    /// <summary>
    /// Raises every computed modal property in one go; any new property derived from FacturaModal
    /// or ModalVincular belongs here.
    /// </summary>
    void AvisarModal()
    {
        OnPropertyChanged(nameof(TituloModal));
        OnPropertyChanged(nameof(DescripcionModal));
        OnPropertyChanged(nameof(TextoAccionModal));
        OnPropertyChanged(nameof(ModalEsBoleta));
        OnPropertyChanged(nameof(MostrarTipoNota));
        OnPropertyChanged(nameof(MostrarRazon));
        OnPropertyChanged(nameof(MostrarModo));
    }
}
