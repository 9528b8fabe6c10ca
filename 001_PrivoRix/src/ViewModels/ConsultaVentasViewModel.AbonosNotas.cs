/*
 * Drives several dialogs that act on the sale in Seleccionada: the reason picker, adding payments
 * (abonos), turning a boleta into a factura, fetching an emitted invoice from the SII, and opening
 * credit or debit notes there. Dialogs that finish with a follow-up action keep it in a field
 * (_alConfirmarMotivo, _alConfirmarServicio); confirming runs it once and cancelling drops it. The
 * SII note flows share the pending-note fields (NotaSiiPendiente, NotaSiiEmisionId,
 * TipoNotaSiiPendiente, _notaEsDeBoleta). A note flow sets these, starts polling, and the polling
 * stops once the emitted note is linked or the fields are cleared. Most flows end by reloading the
 * sale or by writing a status message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;

namespace PrivoRix.ViewModels;

public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Checks the chosen reason before passing it on. Choosing OtroMotivo needs at least 5
    /// characters after trimming, and the text is sent as "Otro: " plus that text. For example, "
    /// abc " trims to 3 characters and keeps the dialog open with an error.
    /// </summary>
    [RelayCommand]
    private void ConfirmarMotivo()
    {
        if (MotivoSel is null) { MotivoError = "Selecciona un motivo"; return; }
        var motivo = MotivoSel;
        if (MotivoSel == OtroMotivo)
        {
            var texto = MotivoOtroTxt.Trim();
            if (texto.Length < 5) { MotivoError = "Describe el motivo (mínimo 5 caracteres)"; return; }
            motivo = "Otro: " + texto;
        }
        // The callback is read and the field cleared before it runs. A second confirm then does
        // nothing, and an action that opens a new reason dialog can store its own callback without
        // it being wiped afterwards.
        var accion = _alConfirmarMotivo;
        _alConfirmarMotivo = null;
        MotivoAbierto = false;
        accion?.Invoke(motivo);
    }

    /// <summary>
    /// Dropping the stored callback means the pending action never runs.
    /// </summary>
    [RelayCommand]
    private void CancelarMotivo()
    {
        _alConfirmarMotivo = null;
        MotivoAbierto = false;
    }

    /// <summary>
    /// Records a sale event under module "ventas" and entity "venta". The detail object holds the
    /// sale id, the origin and the reason.
    /// </summary>
    private static void Auditar(long ventaId, string accion, string referencia, string severidad, string origen, string motivo)
        => ConsultaVentaService.Auditar("ventas", accion, "venta", ventaId, referencia, severidad,
            new { venta_id = ventaId, origen, motivo });

    /// <summary>
    /// Records a PAGADO to DEBE change as a warning. The lote text is appended right after "DEBE",
    /// and an empty reason is written as "Sin motivo". The detail object also keeps the previous
    /// and new states.
    /// </summary>
    private static void AuditarPagadoADebe(long ventaId, double total, string motivo, string origen, string lote = "")
        => ConsultaVentaService.Auditar("ventas", "pagado_a_debe", "venta", ventaId,
            $"VENTA N° {ventaId} cambió de PAGADO a DEBE{lote} · Monto: $ {InvComun.N0(total)}" +
            (motivo.Length > 0 ? " · Motivo: " + motivo : " · Sin motivo") +
            " (revisar: ¿el vendedor se quedó con el efectivo?)",
            "warning", new
            {
                venta_id = ventaId, total,
                origen, estado_anterior = "PAGADO", estado_nuevo = "DEBE", motivo
            });

    /// <summary>
    /// Resets the four payment boxes and the error, then decides whether the sale can take more
    /// payments. The decision uses the debt and payment state already loaded for the sale, not a
    /// fresh read.
    /// </summary>
    private void AbrirAbonos()
    {
        // Solo con una venta seleccionada.
        if (Seleccionada is null) return;

        AbonoEfectivoTxt = AbonoTarjetasTxt = AbonoChequeTxt = AbonoTransferTxt = "";
        AbonosError = "";
        // The sale counts as settled when the loaded debt is zero or less, or when the state is
        // anything but "DEBE". For example, a debt of 3000 with state "PAGADO" is still treated as
        // settled.
        AbonosSaldada = _adeudadoCargado <= 0 || _estadoPagoCargado != "DEBE";
        OnPropertyChanged(nameof(AbonosEditables));
        RefrescarResumenAbonos();
        AbonosAbierto = true;
    }

    /// <summary>
    /// Keeps only the digit characters and then parses them, so separators and signs are dropped.
    /// For example, "$1.500" gives 1500 and "12,5" gives 125. Null, empty or digit-free text parses
    /// as nothing and yields 0.
    /// </summary>
    private static double Digitos(string? t)
        => double.TryParse(new string((t ?? "").Where(char.IsDigit).ToArray()), out var n) ? n : 0;

    /// <summary>
    /// Recomputed on each read from the current text of the four boxes, so it always reflects what
    /// is typed.
    /// </summary>
    private double NuevosAbonos => Digitos(AbonoEfectivoTxt) + Digitos(AbonoTarjetasTxt)
                                 + Digitos(AbonoChequeTxt) + Digitos(AbonoTransferTxt);

    /// <summary>
    /// The amount paid so far is the loaded total minus the loaded debt, plus the new entries. For
    /// example, a total of 10000 with 4000 owed and 1500 typed shows Abonado 7500 and DEBE 2500.
    /// </summary>
    private void RefrescarResumenAbonos()
    {
        var abonado = _totalCargado - _adeudadoCargado + NuevosAbonos;
        AbonosResumen = $"Venta: ${InvComun.N0(_totalCargado)}   |   Abonado: ${InvComun.N0(abonado)}   |   DEBE: ${InvComun.N0(_totalCargado - abonado)}";
    }

    private static string SoloDigitos(string? v) => new string((v ?? "").Where(char.IsDigit).ToArray());

    [RelayCommand]
    private void CancelarAbonos() => AbonosAbierto = false;

    [RelayCommand]
    private void GuardarAbonos()
    {
        // Without a selected sale there is nothing to post to, so the command does nothing.
        if (Seleccionada is null) return;
        var ventaId = Seleccionada.Id;          // ancla al que estaba en pantalla

        var total = NuevosAbonos;
        // Boxes that are empty or hold no digits add up to 0 and are rejected here, before any
        // database access.
        if (total <= 0) { AbonosError = "No se ingresó ningún abono nuevo."; return; }

        using (var cn = Db.Open())
        {
            // The debt is read again from the database instead of using the loaded value, so the
            // limit reflects what is stored now. The 0.005 margin absorbs floating-point rounding:
            // with 1000 owed, 1000 passes and 1001 is refused.
            var adeudado = Db.Scalar<double>(cn, "SELECT adeudado FROM ventas WHERE id = $id", ("$id", ventaId));
            if (total > adeudado + 0.005)
            {
                AbonosError = "El monto total de los nuevos abonos excede el adeudado ($" + InvComun.N0(adeudado) + ").";
                return;
            }
        }

        // Each payment method is posted as its own call, and a failure in one does not stop the
        // others. Only boxes with a positive amount count as attempts.
        int intentados = 0;
        var errores = new System.Collections.Generic.List<string>();
        var medios = new (string forma, string? txt)[]
        {
            ("EFECTIVO", AbonoEfectivoTxt), ("TARJETAS", AbonoTarjetasTxt),
            ("CHEQUE", AbonoChequeTxt), ("TRANSFERENCIA", AbonoTransferTxt),
        };
        foreach (var (forma, txt) in medios)
        {
            var monto = Digitos(txt);
            if (monto <= 0) continue;
            intentados++;
            // A form name that does not map to a payment method becomes an error entry, and no
            // payment is posted for it.
            var medio = MedioPorForma(forma);
            if (medio is null) { errores.Add(forma + ": medio de pago no válido"); continue; }
            // A non-null result is the error text for that method and is kept with the method name
            // in front.
            var err = VentaService.Abonar(ventaId, monto, medio.Id, medio.Nombre);
            if (err is not null) errores.Add(forma + ": " + err);
        }

        // Cerrar el modal en cuanto haya algún abono que sí entró.
        if (errores.Count == intentados) { AbonosError = "Error: " + string.Join(" · ", errores); return; }
        // Because the total was positive, at least one method was attempted, so reaching this line
        // means at least one payment went through. For example, 2 attempts with 1 failure close
        // the dialog and reload with the partial message marked as an error.
        AbonosAbierto = false;
        Recargar(ventaId, errores.Count == 0 ? "Abonos actualizados correctamente"
            : "Algunos abonos no se registraron: " + string.Join(" · ", errores), esError: errores.Count > 0);
    }

    // ---------------- Convertir boleta a factura ----------------
    [RelayCommand]
    private void AbrirConvertir()
    {
        // Clears the search, document number, client and results left over from a previous use of
        // the dialog.
        if (Seleccionada is null) return;
        CvBuscar = "";
        CvDocNumero = "";
        CvError = "";
        CvTrabajando = false;
        CvResultados.Clear();
        CvCliente = null;

        // Un documento ya emitido se anula con nota de crédito. Una boleta puede
        // traer factura adjunta sin llegar a aparecer tipado como factura.
        var emitido = VerFacturaPdf && Seleccionada.Folio.Length > 0
                      && Seleccionada.Folio.All(char.IsDigit);
        // A sale counts as emitted only when it has an attached PDF and a numeric folio.
        // BoletaAFactura.NoSePuede returns blocking text, or null when the conversion is allowed.
        // The SII path is taken only when the sale is emitted and not blocked.
        var noSePuede = emitido ? BoletaAFactura.NoSePuede(Seleccionada.Id) : null;
        CvEnSii = emitido && noSePuede is null;
        // Si la nota de crédito ya está emitida en el SII pero falta la factura,
        // no se vuelve a anular: se reanuda emitiendo la factura con la MISMA
        // nota. Es el callejón que deja un corte entre las dos emisiones.
        var reanudar = CvEnSii ? BoletaAFactura.NcPendienteFolio(Seleccionada.Id) : null;
        // Chooses the notice to show. A sale that is not emitted converts locally and a blocked
        // one shows its reason in CvError, so both get no notice. A pending credit note names its
        // folio and asks only for the client. Otherwise the text warns that two tax documents will
        // be issued.
        CvAvance = !emitido ? "" :
                   noSePuede is not null ? "" :
                   reanudar is not null
                       ? $"La nota de crédito N° {reanudar} ya está emitida: falta la factura. " +
                         "Elige el cliente y continúa."
                       : $"La boleta N° {Seleccionada.Folio} está emitida en el SII. Gescom " +
                         "emitirá, firmadas por el puente: la nota de crédito que la anula y la " +
                         "factura al cliente, con las mismas líneas. Son documentos tributarios: " +
                         "no se pueden deshacer.";
        if (emitido && noSePuede is not null) CvError = noSePuede;
        ConvertirAbierto = true;
    }

    [RelayCommand]
    private void LimpiarCvCliente() => CvCliente = null;

    /// <summary>
    /// While CvTrabajando is set, the dialog cannot be closed, so an in-progress conversion keeps
    /// its screen.
    /// </summary>
    [RelayCommand]
    private void CancelarConvertir() { if (!CvTrabajando) ConvertirAbierto = false; }

    [RelayCommand]
    private void ConfirmarConvertir()
    {
        if (Seleccionada is null) { CvError = "No se pudo obtener el ID de la venta."; return; }
        // The null-forgiving uses of CvCliente below assume a client is chosen whenever
        // CvPuedeConfirmar is true.
        if (!CvPuedeConfirmar) return;

        // Emitted boletas go to the SII assistant without waiting. Any problem found there is
        // reported through CvError.
        if (CvEnSii) { _ = ConvertirEnSiiAsync(Seleccionada.Id, CvCliente!); return; }

        // Local conversion hands the typed document number and the chosen client to
        // ConsultaVentaService.ConvertirAFactura. On success it receives the id of the new sale.
        var r = ConsultaVentaService.ConvertirAFactura(Seleccionada.Id, CvDocNumero, CvCliente!.Id, CvCliente.Rut, CvCliente.RazonSocial);
        if (r.Error is not null) { CvError = r.Error; return; }

        ConvertirAbierto = false;
        // The reload moves to the new factura sale rather than the annulled boleta.
        Recargar(r.NuevaVentaId, "Boleta anulada y Factura Electrónica creada.");
    }

    /// <summary>
    /// Checks the issuer data and that the sale has lines, then closes the dialog and opens the
    /// factura assistant. The checks run before ConvertirAbierto is cleared, so a failure keeps the
    /// dialog open with its error visible. The assistant's callbacks tie it back to the sale:
    /// guardar stores the conversion, emitirNc emits the cancelling note, alTerminar reloads and
    /// alCancelar closes it.
    /// </summary>
    private Task ConvertirEnSiiAsync(long ventaId, ClienteItem cliente)
    {
        var (error, empresa, ciudad) = EmisionFacturas.DatosEmisor();
        if (error is not null) { CvError = error; return Task.CompletedTask; }
        var docNumero = Seleccionada?.Folio ?? "";

        var lineas = EmisionFacturas.LineasDeVenta(ventaId);
        if (lineas.Count == 0) { CvError = "La venta no tiene líneas."; return Task.CompletedTask; }

        ConvertirAbierto = false;
        var receptor = EmisionFacturas.ReceptorDeCliente(cliente.Id, cliente.Rut, cliente.RazonSocial, "");

        // The pending-note folio is read again to choose the assistant's notice. If a note is
        // pending, the text says only the factura remains.
        var pendiente = BoletaAFactura.NcPendienteFolio(ventaId);
        // When saving, the receiver's RazonSocial from EmisionFacturas is used if it is not empty;
        // otherwise the chosen client's name is used.
        AsistenteFactura = new FacturaSiiAsistenteViewModel(
            titulo: $"Boleta N° {docNumero} a factura",
            empresa: empresa, ciudad: ciudad,
            receptorBusqueda: cliente.Rut,
            receptor: receptor,
            lineas: lineas,
            usaOtroItem: false,
            guardar: facturas => BoletaAFactura.GuardarConversion(ventaId, facturas, cliente.Id, cliente.Rut,
                receptor.RazonSocial.Length > 0 ? receptor.RazonSocial : cliente.RazonSocial),
            alTerminar: (ventas, mensaje) =>
            {
                // The assistant is cleared before the reload, and the reload targets the first
                // sale returned by the save.
                AsistenteFactura = null;
                Recargar(ventas.FirstOrDefault(),
                    mensaje + (pendiente is null ? "" : ""));
            },
            alCancelar: () => AsistenteFactura = null,
            emitirNc: avance => BoletaAFactura.EmitirNcAsync(ventaId, cliente.Rut, avance),
            aviso: pendiente is null
                ? $"Al guardar, primero se emite la nota de crédito que anula la boleta " +
                  $"N° {docNumero} y luego la factura. Las líneas son las de la venta " +
                  "(no se cambian)."
                : $"La nota de crédito N° {pendiente} que anula la boleta ya " +
                  "está emitida: falta la factura. Las líneas son las de la venta.");
        return Task.CompletedTask;
    }

    // ---------------- Traer la factura emitida en el SII ----------------
    // Una venta que nació en el SII ya trae la factura: se baja y se guarda,
    // sin escribirla otra vez.

    public bool PuedeTraerFacturaSii =>
        Seleccionada is not null && !VerFacturaPdf && !TrayendoFactura
        && Seleccionada.Estado != "ANULADO"
        && PrivoRix.Services.Session.HasPerm("sii_consultar")
        && FacturaDelSii.SePuedeTraer(Seleccionada.Tipo, Seleccionada.Folio);

    [RelayCommand]
    private async Task TraerFacturaSii()
    {
        // The TrayendoFactura check stops a second fetch from starting while one is running. The
        // sale id is captured because the selection can change during the await.
        var venta = Seleccionada;
        if (venta is null || TrayendoFactura) return;
        var ventaId = venta.Id;

        TrayendoFactura = true;
        AvanceFactura = "Pidiendo la factura al SII…";
        // The token source is kept in a field so that CancelarTraerFactura can cancel the running
        // fetch.
        _esperaFactura = new CancellationTokenSource();
        try
        {
            // Progress text from the fetch is written straight into AvanceFactura as it arrives.
            var aviso = await FacturaDelSii.TraerAsync(ventaId, _esperaFactura.Token,
                new AvanceDirecto(t => AvanceFactura = t));

            // Solo si sigue abierta la misma venta: si mientras tanto se cambió de
            // registro, el aviso puede seguir siendo de él, pero la ficha no.
            if (Seleccionada?.Id == ventaId)
            {
                using var cn = Db.Open();
                VerFacturaPdf = FacturaAdjunta.Tiene(cn, ventaId);
                NombreFactura = FacturaAdjunta.Nombre(cn, ventaId);
            }
            // A non-null result is warning text and is shown as an error. Null means the invoice
            // was stored.
            EstadoEsError = aviso is not null;
            Estado = aviso ?? "Factura traída del SII y guardada en la venta.";
        }
        finally
        {
            // This block runs whether the fetch returns or throws, so the busy flag and the token
            // source are always released. PuedeTraerFacturaSii is refreshed because it depends on
            // TrayendoFactura.
            AvanceFactura = "";
            _esperaFactura?.Dispose();
            _esperaFactura = null;
            TrayendoFactura = false;
            OnPropertyChanged(nameof(PuedeTraerFacturaSii));
        }
    }

    /// <summary>
    /// With no fetch running, the field is null and the call does nothing.
    /// </summary>
    [RelayCommand]
    private void CancelarTraerFactura() => _esperaFactura?.Cancel();

    // ---------------- Facturas electrónicas: nota de crédito/débito -----------
    // La venta solo guarda el folio final. Emitimos el documento real en la
    // factura original y, al aceptarlo, Gescom vincula ese folio a la venta.

    public bool PuedePrepararNotaSii =>
        Seleccionada is not null && Seleccionada.Estado != "ANULADO"
        && Seleccionada.Tipo.Contains("FACTURA", StringComparison.OrdinalIgnoreCase)
        && Seleccionada.Folio.All(char.IsDigit) && !NotaSiiPendiente;

    /// <summary>
    /// The status box stays visible while a note is pending, or while it holds any message.
    /// </summary>
    public bool MostrarEstadoNotaSii =>
        NotaSiiPendiente || !string.IsNullOrWhiteSpace(EstadoNotaSii);

    // Anular una boleta también puede exigir una nota: si ya estaba aceptada por
    // el SII, no basta con marcar ANULADO en Gescom. El usuario abre la boleta,
    // emite la nota en el SII y Gescom la detecta sola y, al verla emitida,
    // anula la venta y devuelve stock y dinero.
    public bool PuedeAnularBoletaConNota =>
        Seleccionada is not null && Seleccionada.Estado != "ANULADO"
        && string.Equals((Seleccionada.Tipo ?? "").Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase)
        && Seleccionada.Folio.Length > 0 && Seleccionada.Folio.All(char.IsDigit)
        && VerFacturaPdf && !NotaSiiPendiente;

    // Anular exige otro documento cuando el original ya fue emitido en el SII.
    //   · BOLETA + PDF adjunto = emitida → nota de crédito (61) por la boleta.
    //   · FACTURA = emitida en el SII     → nota de crédito (61) por la factura.
    // Sin documento emitido la anulación es solo interna.
    private static bool ExigeNotaCredito(VentaRow v)
    {
        // An annulled sale, or one whose folio is empty or not numeric, never needs a note. For
        // example, type "Factura" with folio "123" needs one, while folio "B-45" does not.
        if (v.Estado == "ANULADO"
            || string.IsNullOrEmpty(v.Folio) || !v.Folio.All(char.IsDigit)) return false;
        var tipo = (v.Tipo ?? "").Trim().ToUpperInvariant();
        if (tipo.Contains("FACTURA")) return true;              // factura: siempre lleva nota
        if (tipo != "BOLETA") return false;
        // Only a boleta reaches this line, and its own connection checks for the attached PDF that
        // marks it as emitted.
        using var cn = Db.Open();
        return FacturaAdjunta.Tiene(cn, v.Id);                  // boleta: con su PDF
    }

    private static string DocumentoDe(VentaRow v) =>
        ((v.Tipo ?? "").Contains("FACTURA", StringComparison.OrdinalIgnoreCase) ? "La factura" : "La boleta") + " N° " + v.Folio;

    /// <summary>
    /// Returns true when annulling must go through a note instead of an internal annulment. In
    /// order: on a phone or in test mode it only reports, with a pending note it refuses, a factura
    /// opens a credit note, and a boleta goes to the boleta-note flow.
    /// </summary>
    private bool DesviarANotaCredito(VentaRow v)
    {
        if (!ExigeNotaCredito(v)) return false;
        // The commands run below read Seleccionada and their guards check it, so it must point at
        // v before they run.
        if (!ReferenceEquals(Seleccionada, v)) Seleccionada = v;   // el lanzador pudo pedir otro
        if (Plataforma.EsTelefono || BoletaSii.ModoPruebas)
        {
            EstadoEsError = true;
            Estado = DocumentoDe(v) + " ya está emitida en el SII: se anula con nota de crédito" +
                     (Plataforma.EsTelefono ? " desde el computador." : ".");
            return true;
        }
        if (NotaSiiPendiente)
        {
            EstadoNotaSiiEsError = true;
            EstadoNotaSii = "Ya hay una nota de crédito en curso para esta venta: emítela en el SII y Gescom la registra sola.";
            return true;
        }
        if ((v.Tipo ?? "").Contains("FACTURA", StringComparison.OrdinalIgnoreCase))
        {
            EstadoNotaSiiEsError = false;
            EstadoNotaSii = DocumentoDe(v) + " ya está emitida en el SII: se anula con nota de crédito.";
            // This runs PrepararNotaSii with 61, which may first ask to confirm a linked service.
            PrepararNotaCreditoSiiCommand.Execute(null);
        }
        else AnularBoletaConNota();
        return true;
    }

    [RelayCommand]
    private void AnularBoletaConNota()
    {
        // Uses the Detalle Adicional text, with line breaks turned into spaces, as the reason when
        // one was written. Otherwise it opens the reason picker with five preset reasons and opens
        // the note with the reason chosen.
        if (Seleccionada is not { } venta || !PuedeAnularBoletaConNota) return;

        // Si se escribió un Detalle Adicional, va ese como razón —recortado—.
        var texto = (NcDetalle ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Starts the note without waiting. AbrirNotaBoleta turns every failure inside its try
        // block into a status message.
        if (texto.Length > 0) { _ = AbrirNotaBoleta(venta, texto); return; }

        AbrirMotivo("¿Anular la boleta con nota de crédito?",
            $"Se abrirá en el SII la nota de crédito que anula la boleta N° {venta.Folio}.",
            "El motivo va como razón de la referencia (máx. 55 letras). Para escribir otro, usa «Detalle Adicional».",
            "Razón de la anulación:", "Abrir en el SII",
            new[] { "Cliente devolvió el producto", "Error en la venta", "Error en el monto",
                    "Cliente se arrepintió", "Producto defectuoso" },
            motivo => _ = AbrirNotaBoleta(venta, motivo));
    }

    /// <summary>
    /// Reads the company RUT and city, gets the boleta data, and makes sure the bridge has started
    /// and the SII session is active. It then opens the prefilled note, records it as pending,
    /// audits it and starts polling. Any failure ends in an error status.
    /// </summary>
    private async Task AbrirNotaBoleta(VentaRow venta, string razon)
    {
        EstadoNotaSiiEsError = false;
        EstadoNotaSii = "Comprobando la sesión del SII y llenando la nota de crédito de la boleta…";
        try
        {
            string empresa, ciudad;
            using (var cn = Db.Open())
            {
                var fila = Db.Query(cn, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
                // With no config_empresa row, the values stay empty and the RUT check below stops
                // the flow.
                empresa = fila is not null ? Convert.ToString(fila["rut"]) ?? "" : "";
                ciudad = fila is not null ? Convert.ToString(fila["ciudad_sii"]) ?? "" : "";
            }
            if (string.IsNullOrWhiteSpace(empresa)) throw new InvalidOperationException("Falta el RUT de empresa en Parámetros → Empresa.");
            var (monto, tipoBoleta, fecha, clienteNombre, clienteRut) = BoletaSii.DatosParaNota(venta.Id);

            var inicio = await SiiBridge.AsegurarInicioAsync();
            var estado = await SiiBridge.ComprobarSesionRealAsync();
            if (!inicio.Disponible || !estado.SesionActiva)
                throw new InvalidOperationException("Inicia la sesión desde Impuestos → Configuración SII antes de crear la nota.");

            // The reason is cut to 55 characters before being sent, so a 60-character reason loses
            // its last 5.
            var p = await SiiBridge.AbrirNotaBoletaAsync(empresa,
                venta.Folio, tipoBoleta, monto, fecha,
                razon.Length > 55 ? razon[..55] : razon, clienteNombre, ciudad, clienteRut);
            // These fields tell the polling what to look for. Type 61 is the credit note, matching
            // the 61 that PrepararNotaCreditoSii passes and the "Nota de crédito" text in
            // PrepararNotaSii.
            NotaSiiEmisionId = p.EmisionId; TipoNotaSiiPendiente = 61; _notaEsDeBoleta = true;
            _montoBoletaNota = monto; NotaSiiPendiente = true;
            // A pending note makes PuedeAnularBoletaConNota false, so the view is told to refresh
            // it.
            OnPropertyChanged(nameof(PuedeAnularBoletaConNota));
            Auditar(venta.Id, "nota_boleta",
                "Nota de crédito abierta en el SII para anular la boleta N° " + venta.Folio + " · Razón: " + razon,
                "warning", "consulta_ventas", razon);
            // Names who the note is addressed to. If it goes to the company, the text says whether
            // the client lacked tax data or the boleta had no client with a RUT. Otherwise it
            // names the receiver.
            var quien = p.ReceptorEsEmpresa
                ? p.ClienteSinDatos ? " El cliente no tiene RUT tributario: va a nombre de la empresa." : " A nombre de la empresa (la boleta no tenía cliente con RUT)."
                : $" A nombre de {p.Receptor}.";
            // When the form's total differs from the boleta amount (Cuadra is false), the message
            // adds that total so it can be checked before emitting.
            EstadoNotaSii = $"Nota de crédito lista en el SII para anular la boleta N° {venta.Folio} (${monto:N0})." +
                quien + (p.Cuadra ? "" : $" Ojo: el formulario suma ${p.TotalFormulario:N0}; revisa el precio antes de emitir.") +
                " Revísala y presiona Emitir: Gescom la detecta sola, guarda su PDF, anula la venta y devuelve stock y dinero.";
            IniciarSondeoNotaSii();
        }
        catch (Exception ex) { EstadoNotaSiiEsError = true; EstadoNotaSii = "No se pudo abrir la nota de crédito de la boleta: " + ex.Message; }
    }

    // Buscar la nota ya emitida y, al verla, anular la boleta y devolverlo todo.
    [RelayCommand]
    private async Task BuscarNotaBoletaSii()
    {
        // This is a manual search, so avisarSiNoEsta is true and a note that is not found is
        // reported to the user.
        if (Seleccionada is not { } venta || !PuedeAnularBoletaConNota) return;
        EstadoNotaSiiEsError = false;
        EstadoNotaSii = "Buscando en el SII la nota de crédito de la boleta N° " + venta.Folio + "…";
        await VincularBoletaDesdeSii(venta, avisarSiNoEsta: true);
    }

    // Busca la nota de crédito que anuló una boleta y, si la encuentra, la vincula:
    // anula la boleta y devuelve stock y dinero.
    private async Task<bool> VincularBoletaDesdeSii(VentaRow venta, bool avisarSiNoEsta)
    {
        // Returns true only when the note was found and linked. With avisarSiNoEsta false,
        // not-found results and exceptions return false without touching the status. Remote use
        // throws and goes through the same catch.
        try
        {
            if (SiiPuente.EsADistancia)
                throw new InvalidOperationException("La búsqueda se hace en el computador con el puente SII.");

            var r = await NotasSii.VincularNotaDeBoletaAsync(venta.Id);
            if (r.Error is not null)
            {
                if (!avisarSiNoEsta) return false;
                EstadoNotaSiiEsError = true; EstadoNotaSii = r.Error; return false;
            }
            // Once linked, the pending state and the polling stop, and the sale's note list is
            // reloaded. Refrescar runs only when the result reports Bloqueada.
            NotaSiiPendiente = false; DetenerSondeoNotaSii();
            CargarNotasSii(venta);
            EstadoNotaSiiEsError = false; EstadoNotaSii = r.Mensaje;
            if (r.Bloqueada) Refrescar();
            return true;
        }
        catch (Exception ex)
        {
            if (avisarSiNoEsta) { EstadoNotaSiiEsError = true; EstadoNotaSii = "No se pudo buscar la nota: " + ex.Message; }
            return false;
        }
    }

    public bool HayNotasTributarias => NotasTributarias.Count > 0;

    // Las notas del SII vinculadas a esta venta.
    private void CargarNotasSii(VentaRow venta)
    {
        // Replaces the whole list, so calling this again does not leave duplicates.
        NotasTributarias.Clear();
        foreach (var n in NotasSii.DeVenta(venta.Id)) NotasTributarias.Add(n);
        OnPropertyChanged(nameof(HayNotasTributarias));
    }

    /// <summary>
    /// Stops polling and resets every pending-note field, including the type and the boleta flag,
    /// then refreshes the two dependent properties.
    /// </summary>
    private void LimpiarNotasSii()
    {
        DetenerSondeoNotaSii();
        NotaSiiPendiente = false;
        NotaSiiEmisionId = "";
        TipoNotaSiiPendiente = 0;
        _notaEsDeBoleta = false;
        EstadoNotaSii = ""; EstadoNotaSiiEsError = false;
        NotasTributarias.Clear();
        OnPropertyChanged(nameof(HayNotasTributarias));
        OnPropertyChanged(nameof(PuedePrepararNotaSii));
    }

    [RelayCommand]
    private Task PrepararNotaCreditoSii() => PrepararNotaSii(61);

    [RelayCommand]
    private Task PrepararNotaDebitoSii() => PrepararNotaSii(56);

    // Si la venta está enlazada a un servicio en prefacturación, se avisa antes
    // de abrir la nota de crédito en el SII; declinar deja la venta intacta.
    private bool PedirConfirmacionServicio(VentaRow venta, Action continuar)
    {
        // Returns false when the sale has no linked service, so the caller continues at once.
        // Returning true means the notice is showing and continuar is stored until confirm or
        // cancel.
        var enlace = PrefacturacionServicios.EnlaceDeVenta(venta.Id);
        if (enlace is null) return false;
        // Enlace con total en 0: el total del aviso es el de la boleta.
        ServicioCliente = venta.Cliente;
        ServicioCodigo = enlace.Codigo;
        ServicioNombre = enlace.Etiqueta;
        ServicioDetalle = enlace.Detalle;
        // With a linked total of 0, the sale total is used. For example, 11900.4 rounds to 11900
        // and is formatted with N0 using Clp.
        ServicioTotal = "$" + Math.Round(enlace.Total > 0 ? enlace.Total : venta.Total).ToString("N0", Clp);
        ServicioFolio = venta.Folio;
        _alConfirmarServicio = continuar;
        ServicioAbierto = true;
        return true;
    }

    [RelayCommand]
    private void ConfirmarServicio()
    {
        // The same read-and-clear order as ConfirmarMotivo: the continuation runs at most once,
        // and it can store a new one.
        var continuar = _alConfirmarServicio;
        _alConfirmarServicio = null;
        ServicioAbierto = false;
        continuar?.Invoke();
    }

    [RelayCommand]
    private void CancelarServicio()
    {
        _alConfirmarServicio = null;
        ServicioAbierto = false;
        EstadoNotaSii = "";     // la caja creada para el aviso no queda encendida
    }

    /// <summary>
    /// Only credit notes (61) ask about a linked service. The stored continuation calls back with
    /// servicioConfirmado true so it does not ask again, and it checks the selection and
    /// PuedePrepararNotaSii again at that point. Debit notes (56) go straight to the session
    /// checks.
    /// </summary>
    private async Task PrepararNotaSii(int tipoNota, bool servicioConfirmado = false)
    {
        if (Seleccionada is not { } venta || !PuedePrepararNotaSii) return;
        if (tipoNota == 61 && !servicioConfirmado
            && PedirConfirmacionServicio(venta, () => _ = PrepararNotaSii(61, true))) return;
        EstadoNotaSiiEsError = false;
        EstadoNotaSii = "Comprobando la sesión SII y abriendo la factura original…";
        try
        {
            // The connection stays open until the end of the try block, including across the
            // bridge awaits.
            using var cn = Db.Open();
            var empresa = Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "";
            if (string.IsNullOrWhiteSpace(empresa)) throw new InvalidOperationException("Falta el RUT de empresa en Parámetros → Empresa.");

            var inicio = await SiiBridge.AsegurarInicioAsync();
            var estado = await SiiBridge.ComprobarSesionRealAsync();
            if (!inicio.Disponible || !estado.SesionActiva)
                throw new InvalidOperationException("Inicia la sesión desde Impuestos → Configuración SII antes de crear una nota.");

            // The original document is opened by folio and note type. The returned emission id is
            // stored so the polling can find the note once it is emitted.
            var preparada = await SiiBridge.AbrirNotaDesdeDocumentoAsync(empresa, venta.Folio, tipoNota);
            NotaSiiEmisionId = preparada.EmisionId;
            TipoNotaSiiPendiente = tipoNota; _notaEsDeBoleta = false;
            NotaSiiPendiente = true;
            EstadoNotaSiiEsError = false;
            EstadoNotaSii = $"Se abrió la factura N° {venta.Folio} en el SII. Allí elige {(tipoNota == 61 ? "Nota de crédito" : "Nota de débito")}, revisa y emite. Gescom detectará el folio y PDF automáticamente.";
            IniciarSondeoNotaSii();
        }
        catch (Exception ex)
        {
            EstadoNotaSiiEsError = true;
            EstadoNotaSii = "No se pudo abrir el documento en el SII: " + ex.Message;
        }
    }
}
