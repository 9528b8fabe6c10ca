/*
 * Implements the actions of the sales query screen: editing a sale's customer and payment method,
 * voiding and deleting, changing the payment state, recording partial payments, reprinting,
 * opening or attaching the document, bulk edits over checked rows, and export. Commands act on
 * `Seleccionada` and call `VentaService`. After a successful change they call `Cargar()`, which
 * rebuilds `_todas`, and then reselect the sale by id. Detail-panel messages go through
 * `Estado`/`EstadoEsError`, and list messages through `AvisoLista`/`AvisoListaEsError`. Voiding,
 * deleting and reverting PAGADO to DEBE first open the reason dialog through `AbrirMotivo`, which
 * stores the action as a callback that runs once a reason is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ===== Edición de venta =====
    [RelayCommand]
    private void Editar()
    {
        // Every panel command starts like this: with no sale selected it does nothing.
        if (Seleccionada is not { } v) return;
        using var con = Db.Open();
        // The stored row is read from the database, not from the list row, so the form starts from
        // the customer fields actually saved on the sale.
        var r = Db.Query(con, "SELECT id_cliente, razon_social, rut_cliente, medio_pago_id, estado_pago FROM ventas WHERE id = $id",
            ("$id", v.Id))[0];
        // Cambiar el medio de pago solo aplica a las ya PAGADAS (un DEBE usa Marcar como pagada).
        PuedeEditarMedio = (string)r["estado_pago"] == "PAGADO";
        // `as long?` gives null when the column holds no value, which leaves the payment-method
        // picker empty.
        long? medioId = r["medio_pago_id"] as long?;
        EditMedioSel = medioId == null ? null : MediosPago.FirstOrDefault(m => m.Id == medioId);
        // Active customers are listed, plus the sale's own customer even if it is inactive, so it
        // opens preselected.
        ClientesLista = Db.Query(con, "SELECT id, rut, razon_social FROM clientes WHERE estado = 'Activo' OR id = $cid ORDER BY razon_social",
                ("$cid", (long)r["id_cliente"]))
            .Select(r => new ClienteItem { Id = (long)r["id"], Rut = (string)r["rut"], RazonSocial = (string)r["razon_social"] }).ToList();
        // Raised by hand so the customer combo holds the new list before `EditClienteSel` is
        // searched in it.
        OnPropertyChanged(nameof(ClientesLista));
        var idCliente = (long)r["id_cliente"];
        // An `id_cliente` of 0 is what `GuardarEdicion` writes for a customer typed by hand, so
        // nothing is preselected and the name and RUT come only from the text fields.
        EditClienteSel = idCliente > 0 ? ClientesLista.FirstOrDefault(c => c.Id == idCliente) : null;
        EditRazonSocial = (string)r["razon_social"];
        EditRutCliente = (string)r["rut_cliente"];
        EditandoVenta = true;
        // `PuedeEditar` depends on `EditandoVenta` and is notified manually, here and in
        // `CancelarEdicion`.
        OnPropertyChanged(nameof(PuedeEditar));
        Estado = "";
    }

    [RelayCommand] private void CancelarEdicion()
    {
        EditandoVenta = false;
        OnPropertyChanged(nameof(PuedeEditar));
    }

    /// Aplica el nuevo cliente de la venta y reabre el panel con el detalle recargado.
    [RelayCommand]
    private void GuardarEdicion()
    {
        if (Seleccionada is not { } v) return;
        var id = v.Id;
        long idCliente; string razon, rut;
        // A customer picked from the list wins, and its name and RUT are copied onto the sale.
        // Otherwise the trimmed typed text is saved with `id_cliente` 0.
        if (EditClienteSel is { } c) { idCliente = c.Id; razon = c.RazonSocial; rut = c.Rut; }
        else { idCliente = 0; razon = EditRazonSocial.Trim(); rut = EditRutCliente.Trim(); }
        // The customer update is committed before the payment method is changed. If
        // `CambiarMedioPago` then fails, the new customer stays saved and the panel stays in edit
        // mode, showing the error.
        using (var con = Db.Open())
            Db.Execute(con, "UPDATE ventas SET id_cliente = $c, razon_social = $r, rut_cliente = $rut WHERE id = $id",
                ("$c", idCliente), ("$r", razon), ("$rut", rut), ("$id", id));
        // El medio de pago se aplica aparte (solo en ventas PAGADAS).
        string avisoMedio = "";
        // The payment method is only changed when the sale was PAGADO at the moment `Editar` ran
        // and a method is selected.
        if (PuedeEditarMedio && EditMedioSel is { } med)
        {
            var err = VentaService.CambiarMedioPago(id, med.Id, med.Nombre);
            if (err is not null) { EstadoEsError = true; Estado = err; return; }
            avisoMedio = " Medio de pago: " + med.Nombre + ".";
        }
        EditandoVenta = false;
        EstadoEsError = false;
        Estado = "Cliente de la venta actualizado." + avisoMedio;
        // `Cargar` rebuilds `_todas`, so the old row object is stale. The sale is found again by
        // id, and if it is no longer in the list the selection becomes null.
        Cargar();
        Seleccionada = _todas.FirstOrDefault(x => x.Id == id);
    }

    [RelayCommand] private void CerrarPanel() => Seleccionada = null;
    /// Cierra el detalle.
    [RelayCommand] private void CerrarDetalle() => CerrarPanel();

    /// El panel de detalle se cierra con Escape (como la ventana "Nueva Venta").
    public bool CerrarModalSuperior()
    {
        // Un modal que abre este mismo panel tiene prioridad y se cierra primero.
        if (MotivoAbierto) { CancelarMotivoCommand.Execute(null); return true; }
        // Modals opened from this panel are checked before the panel itself, so each Escape closes
        // only the topmost one.
        if (ServicioAbierto) { CancelarServicioCommand.Execute(null); return true; }
        if (AbonosAbierto) { CancelarAbonosCommand.Execute(null); return true; }
        if (ConvertirAbierto) { CancelarConvertirCommand.Execute(null); return true; }
        if (!PanelAbierto) return false;
        // While editing, Escape only leaves edit mode; a second Escape closes the panel.
        if (EditandoVenta) CancelarEdicion(); else CerrarPanel();
        return true;
    }

    [RelayCommand]
    private void Reimprimir()
    {
        if (Seleccionada is not { } v) return;
        // Una factura se reimprime en el medio de ImpresionAjustes: hoja Carta o térmica.
        if (SeleccionEsFactura && !Plataforma.EsTelefono)
        {
            var medio = ImpresionAjustes.MedioDe("factura");
            // A null folio is passed as an empty string. The status shows the printer's error
            // text, or the success text when there is none.
            if (medio == "carta") { var err = ImpresionFactura.Carta(v.Id, v.Folio ?? ""); EstadoEsError = err != null; Estado = err ?? "Factura abierta en formato carta."; return; }
            // Thermal printing is started without awaiting; its result reaches `Estado` when the
            // task finishes. Any other configured medium falls through to the voucher.
            if (medio == "termica") { _ = ImprimirBoletaSiiAsyncDeFactura(); return; }
        }
        Plataforma.MostrarVoucherVenta(v.Id);
    }

    /// Envía la factura seleccionada a la impresora térmica.
    private async System.Threading.Tasks.Task ImprimirBoletaSiiAsyncDeFactura()
    {
        // The selection is read once before the await, so the message refers to that sale even if
        // the selection changes while printing.
        var v = Seleccionada; if (v is null) return;
        var err = await ImpresionFactura.TermicaAsync(v.Id);
        EstadoEsError = err != null; Estado = err ?? "Factura enviada a la impresora.";
    }
    [RelayCommand]
    private void Anular()
    {
        if (Seleccionada is not { } v) return;
        // When `DesviarANotaCredito` returns true, the sale was handled by the credit-note path
        // and nothing here runs.
        if (DesviarANotaCredito(v)) return;   // emitida en el SII: nota de crédito, no anular
        // Two presses are needed: the first only sets `ConfirmandoAnulacion` and shows the warning
        // in error color, and a later press with the flag still set performs the void.
        if (!ConfirmandoAnulacion)
        {
            ConfirmandoAnulacion = true; EstadoEsError = true;
            Estado = $"¿Anular {v.Tipo} N° {v.Folio}? Repone el stock. Pulsa \"Anular\" otra vez para confirmar.";
            return;
        }
        var err = VentaService.Anular(v.Id);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        Cargar();
        EstadoEsError = false;
        Estado = "Venta anulada y stock repuesto.";
    }

    /// Anular con motivo (quién, cuándo y por qué) para el libro de antecedentes.
    [RelayCommand]
    private void PedirAnular()
    {
        if (Seleccionada is not { } v) return;
        if (DesviarANotaCredito(v)) return;
        // The id is captured now, so the callback voids this sale even if the selection changes
        // before the reason is confirmed.
        long id = v.Id;
        AbrirMotivoAnulacion("¿Anular venta?", esEliminar: false, motivo =>
        {
            var err = VentaService.Anular(id);
            if (err is not null) { EstadoEsError = true; Estado = "Error: " + err; return; }
            Auditar(id, "anular", $"Anulación VENTA N° {id} (desde Consulta) · Motivo: {motivo}",
                "warning", "consulta_ventas", motivo);
            // The audit entry is written only after `Anular` succeeds, so a failed void leaves no
            // audit record.
            Recargar(id, "Venta anulada correctamente", esError: false);
        });
    }

    [RelayCommand]
    private void EliminarVenta(VentaRow fila)
    {
        if (fila is null) return;
        // Rows that are already voided get a message and never open the reason dialog.
        if (fila.Estado == "ANULADO") { AvisoListaEsError = true; AvisoLista = $"La venta #{fila.Id} ya está anulada."; return; }
        // Eliminar es anular: una emitida en el SII se anula por nota de crédito.
        if (ExigeNotaCredito(fila))
        {
            AvisoListaEsError = true;
            AvisoLista = $"{DocumentoDe(fila)} ya está emitida en el SII: no se elimina, se anula con nota de crédito.";
            // The list message is set first, then the credit-note path is opened; its return value
            // is not needed here.
            DesviarANotaCredito(fila); return;
        }
        var id = fila.Id;
        AbrirMotivoAnulacion($"¿ELIMINAR venta #{id}?", esEliminar: true, motivo =>
        {
            var err = VentaService.Anular(id);
            if (err is not null) { AvisoListaEsError = true; AvisoLista = "Error al eliminar: " + err; return; }
            Auditar(id, "eliminar", $"ELIMINACIÓN VENTA N° {id} (queda ANULADA) · Motivo: {motivo}",
                "danger", "consulta_ventas", motivo);
            Cargar(); AvisoListaEsError = false;
            AvisoLista = "Venta eliminada correctamente (queda ANULADA y con el stock repuesto).";
        });
    }

    [RelayCommand]
    private void MarcarPagada()
    {
        // Marking as paid requires a payment method to be selected; without one the command does
        // nothing.
        if (Seleccionada is not { } v || MedioPagoSel is null) return;
        var id = v.Id;
        var err = VentaService.MarcarPagada(id, MedioPagoSel.Id, MedioPagoSel.Nombre);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        EstadoEsError = false; Cargar();
        Seleccionada = _todas.FirstOrDefault(x => x.Id == id);
        // `MedioPagoSel` is read again after `Cargar()` only to build the message.
        Estado = "Venta marcada como pagada (" + MedioPagoSel.Nombre + ").";
    }

    /// Registra un pago a cuenta sobre la venta seleccionada (descuenta el saldo adeudado).
    [RelayCommand]
    private void Abonar()
    {
        if (Seleccionada is not { } v || MedioPagoSel is null) return;
        // The error flag is set first so every early return shows in error color; only the success
        // path clears it.
        EstadoEsError = true;
        // Dots are taken as thousands separators and the comma as the decimal mark: "12.500,5"
        // becomes "12500,5", then "12500.5", which parses as 12500.5. For the same reason "1.5"
        // reads as 15.
        var raw = AbonoMontoTxt.Trim().Replace(".", "").Replace(",", ".");
        // Text that is not a number, zero or a negative amount is rejected before any database
        // call.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double monto) || monto <= 0)
        {
            Estado = "Monto del abono no válido.";
            return;
        }
        var id = v.Id;
        var err = VentaService.Abonar(id, monto, MedioPagoSel.Id, MedioPagoSel.Nombre);
        if (err is not null) { Estado = err; return; }
        EstadoEsError = false; Cargar();
        Seleccionada = _todas.FirstOrDefault(x => x.Id == id);
        // The message depends on the reloaded row. If the payment cleared the debt the row is
        // PAGADO; otherwise the remaining debt is shown from `AdeudadoTexto`.
        Estado = Seleccionada?.Estado == "PAGADO"
            ? "Abono registrado: la deuda quedó saldada y la venta pasó a PAGADO. ✓"
            : $"Abono registrado ({MedioPagoSel.Nombre}). Queda pendiente {Seleccionada?.AdeudadoTexto}.";
    }

    /// Pasa a DEBE una venta marcada como PAGADO por error: revierte el cobro de la caja.
    [RelayCommand]
    private void PedirMarcarDebe()
    {
        // Only a sale currently PAGADO can be reverted; any other state is ignored silently.
        if (Seleccionada is not { } v || v.Estado != "PAGADO") return;
        if (SeleccionBloqueada) { EstadoEsError = true; Estado = "Factura anulada por nota de crédito del SII: no se puede modificar."; return; }
        // The total is captured for the audit entry written after the revert succeeds.
        long id = v.Id; double total = v.Total;
        AbrirMotivoPagadoADebe(1, motivo =>
        {
            var err = VentaService.MarcarDebe(id);
            if (err is not null) { EstadoEsError = true; Estado = "Error: " + err; return; }
            AuditarPagadoADebe(id, total, motivo, "consulta_ventas");
            Recargar(id, "Venta pasada a DEBE; el cobro se revirtió de la caja.", esError: false);
        });
    }

    /// <summary>
    /// Same revert as `PedirMarcarDebe`, but with no reason dialog and no audit entry.
    /// </summary>
    [RelayCommand] private void MarcarDebe()
    {
        if (Seleccionada is not { } v) return;
        var id = v.Id;
        var err = VentaService.MarcarDebe(id);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        EstadoEsError = false; Cargar();
        Seleccionada = _todas.FirstOrDefault(x => x.Id == id);
        Estado = "Venta pasada a DEBE; el cobro se revirtió de la caja.";
    }

    /// Descarga a Descargas el archivo que el SII guardó al emitir la venta,
    /// sin mandarlo a ningún correo.
    [RelayCommand]
    private async System.Threading.Tasks.Task DescargarFacturaPdf()
    {
        if (Seleccionada is not { } v) return;
        await AbrirFactura(v);
    }

    /// Abre el documento de una fila del listado.
    [RelayCommand]
    private async System.Threading.Tasks.Task AbrirFacturaFila(VentaRow fila)
    { if (fila is not null) await AbrirFactura(fila); }

    /// <summary>
    /// The type is trimmed and compared case-insensitively. A null row or null type counts as not a
    /// boleta, so the texts say "factura".
    /// </summary>
    private static bool EsBoleta(VentaRow fila) => string.Equals((fila?.Tipo ?? "").Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase);

    /// Texto del botón según lo que se registró: factura para las facturas,
    /// boleta para las boletas (incluidas las electrónicas del SII).
    public string TextoDescargarDte => EsBoleta(Seleccionada) ? "Descargar boleta" : "Descargar factura";

    public string TextoVerDte       => EsBoleta(Seleccionada) ? "Ver boleta" : "Ver factura";
    /// Texto de ver-factura para una fila concreta.
    public string TextoVerDteDe(VentaRow fila) => EsBoleta(fila) ? "Ver boleta" : "Ver factura";

    /// <summary>
    /// Resolves the local file first. When there is none, `ArchivoDte` has already set the error
    /// message and nothing is opened.
    /// </summary>
    private async System.Threading.Tasks.Task AbrirFactura(VentaRow fila)
    {
        var ruta = await ArchivoDte(fila);
        if (ruta is null) return;
        Plataforma.AbrirEnSistema(ruta);
        EstadoEsError = false;
        Estado = $"{(EsBoleta(fila) ? "Boleta" : "Factura")} guardada en {Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}";
    }

    /// El archivo local del documento, o null con el aviso.
    private async System.Threading.Tasks.Task<string?> ArchivoDte(VentaRow fila)
    {
        // `DocumentoVenta` may return a reason for the missing file; when it gives none, a default
        // message is used.
        var (ruta, motivo) = await DocumentoVenta.ArchivoAsync(fila.Id);
        if (ruta is null) { EstadoEsError = true; Estado = motivo ?? "Esta venta no tiene factura guardada."; return null; }
        return ruta;
    }

    /// Aviso de envío (correo al cliente) desde el panel.
    public void AvisarEnvio(string texto, bool esError) { EstadoEsError = esError; Estado = texto; }

    /// Adjunta a la venta el PDF de la factura (la que el SII timbró aparte, por
    /// ejemplo). Queda guardada y se consulta desde "Ver factura".
    [RelayCommand]
    private async System.Threading.Tasks.Task AdjuntarFactura()
    {
        if (Seleccionada is not { } v) return;
        // The permission is checked before the file picker opens, so a user without it never
        // chooses a file.
        if (!PuedeAdjuntarFactura) { EstadoEsError = true; Estado = "No tienes permiso para adjuntar la factura."; return; }
        var id = v.Id;
        var ruta = await Plataforma.ElegirArchivo("Factura de la venta (PDF, JPG o PNG)", "pdf,jpg,jpeg,png");
        // A cancelled picker returns null or empty and leaves everything unchanged.
        if (string.IsNullOrEmpty(ruta)) return;
        // Whether a file was already attached decides if the message says "reemplazada" or
        // "adjunta".
        bool reemplazar = VerFacturaPdf;
        var err = FacturaAdjunta.Guardar(id, ruta);
        if (err is not null) { EstadoEsError = true; Estado = err; return; }
        // The flags are read back from the database after saving, rather than assumed from the
        // save call.
        using (var con = Db.Open()) { VerFacturaPdf = FacturaAdjunta.Tiene(con, id); NombreFactura = FacturaAdjunta.Nombre(con, id); }
        // `PuedeTraerFacturaSii` depends on the attachment state and is notified by hand.
        OnPropertyChanged(nameof(PuedeTraerFacturaSii));
        EstadoEsError = false;
        Estado = (reemplazar ? "Factura reemplazada: " : "Factura adjunta: ") + Path.GetFileName(ruta);
    }

    // ===== Selección masiva con checkboxes y edición masiva =====
    public void MarcarTodas(bool marcar)
    {
        // Only rows that are `Marcable` change; the others keep their current check.
        foreach (var v in Ventas) if (v.Marcable) v.Marcada = marcar;
        RevisarMarcaGlobal();
    }

    public void RevisarMarcaGlobal()
    {
        // `_marcandoTodas` is held true only while `MarcaGlobal` is recomputed. It is cleared in
        // `finally` so it can never stay set after an exception.
        _marcandoTodas = true;
        try
        {
            var alcanzables = Ventas.Count(v => v.Marcable);
            // Example: 5 rows, 4 markable, 4 checked gives true; 3 checked gives false. With no
            // markable rows it is always false.
            MarcaGlobal = alcanzables > 0 && Ventas.Count(v => v.Marcada) == alcanzables;
        }
        finally { _marcandoTodas = false; }
    }

    [RelayCommand]
    private void AplicarMasivo()
    {
        AvisoListaEsError = true;   // por defecto error; el mensaje de éxito lo cambia a false
        var marcadas = Ventas.Where(v => v.Marcada).ToList();
        if (marcadas.Count == 0) { AvisoLista = "No se ha seleccionado ningún documento."; return; }
        if (!PuedeMasivo) { AvisoLista = "No tienes permiso para cambiar el estado de pago."; return; }

        var est = MassEstado;
        // The first entry of `MassFormas` stands for "no payment method" and becomes an empty
        // string.
        var forma = MassForma == MassFormas[0] ? "" : MassForma;  // primera opción → sin forma
        // Only PAGADO, DEBE and ANULADO are actions; any other state choice applies nothing.
        if (est is not ("PAGADO" or "DEBE" or "ANULADO")) { AvisoLista = "Ningún cambio en estado o medio"; return; }
        if (est == "PAGADO" && forma.Length == 0) { AvisoLista = "Para marcar \"PAGADO\", debe seleccionar una Forma de Pago."; return; }

        if (est == "ANULADO")
        {
            // Una emitida en el SII se anula por nota de crédito, no con el masivo.
            var con = marcadas.Where(ExigeNotaCredito).ToArray();
            // The whole batch is refused only when every checked sale needs a credit note. In a
            // mixed batch the others proceed, and the SII-issued ones fail one by one in
            // `EjecutarMasivo`.
            if (con.Length == marcadas.Count)
            {
                AvisoListaEsError = true;
                AvisoLista = marcadas.Count == 1
                    ? DocumentoDe(marcadas[0]) + " ya está emitida en el SII: se anula con nota de crédito, desde el detalle de la venta."
                    : "Las ventas elegidas tienen boleta o factura emitida en el SII: se anulan con nota de crédito, una por una desde su detalle.";
                return;
            }
        }
        var ids = marcadas.Select(x => x.Id).ToList();
        // ANULADO and DEBE first ask for a reason, and the batch runs from the dialog callback.
        // PAGADO runs at once with an empty reason.
        if (est == "ANULADO")
            AbrirMotivoAnulacion($"¿Anular {ids.Count} documento(s)?", esEliminar: false, m => EjecutarMasivo(ids, est, "", m));
        else if (est == "DEBE")
            AbrirMotivoPagadoADebe(ids.Count, m => EjecutarMasivo(ids, est, "", m));
        else
            EjecutarMasivo(ids, est, forma, "");
    }

    private void EjecutarMasivo(List<long> ids, string est, string forma, string motivo)
    {
        AvisoListaEsError = true;   // por defecto error; el mensaje de éxito lo cambia a false
        // Collects, for each sale that may change, its id, current payment state and total, all
        // read from the database.
        var vigentes = new List<(long id, string pago, double total)>();
        var conAbono = new List<long>();
        using (var con = Db.Open())
        {
            foreach (var id in ids)
            {
                // Each id is read again from the database, not from the list rows. Ids with no
                // row, or with a voided document or payment, are skipped without a message.
                var r = Db.Query(con, "SELECT estado_pago, estado_documento, total, adeudado FROM ventas WHERE id = $id", ("$id", id));
                if (r.Count == 0) continue;
                if ((string)r[0]["estado_documento"] == "ANULADO" || (string)r[0]["estado_pago"] == "ANULADO") continue;
                var total = Convert.ToDouble(r[0]["total"]); var adeudado = Convert.ToDouble(r[0]["adeudado"]);
                // Una venta con abonos descontados del saldo (adeudado entre 1 y el total)
                // no se mueve en el masivo: se modifica desde su detalle.
                if (adeudado > 0 && adeudado < total) { conAbono.Add(id); continue; }
                vigentes.Add((id, (string)r[0]["estado_pago"], total));
            }
        }
        // Nothing left to change: the message names the sales skipped for partial payments, or,
        // when there are none, says everything was voided.
        if (vigentes.Count == 0)
        {
            AvisoLista = conAbono.Count > 0
                ? "Las ventas " + string.Join(", ", conAbono) + " tienen abonos registrados (adeudado menor que el total) y sólo pueden modificarse desde su detalle."
                : "Todas las ventas seleccionadas están ANULADAS; no se puede modificar su estado.";
            return;
        }

        ComboItem? medio = null;
        // The payment method is resolved once for the whole batch; if it is invalid, no sale is
        // touched.
        if (est == "PAGADO" && (medio = MedioPorForma(forma)) is null) { AvisoLista = "Medio de pago no válido"; return; }

        var fallos = new List<string>();
        // Each sale is processed on its own; a failure is recorded and does not stop the rest.
        foreach (var (id, pago, _) in vigentes)
        {
            string? err = null;
            switch (est)
            {
                // PAGADO acts only on DEBE sales and DEBE only on PAGADO sales. Other pairs, such
                // as DEBE on a DEBE sale, fall through without a call.
                case "PAGADO" when pago == "DEBE":
                    err = VentaService.MarcarPagada(id, medio!.Id, medio.Nombre); break;
                case "DEBE" when pago == "PAGADO":
                    err = VentaService.MarcarDebe(id);
                    if (err is null)
                        AuditarPagadoADebe(id, vigentes.First(x => x.id == id).total, motivo,
                            "editarMasivo", $" (edición MASIVA · {vigentes.Count} ventas en lote)");
                    break;
                case "ANULADO":
                    // Defensa: si una emitida en el SII llegase hasta aquí, no se repone stock.
                    var del = _todas.FirstOrDefault(x => x.Id == id);
                    if (del is not null && ExigeNotaCredito(del)) err = DocumentoDe(del) + " está emitida en el SII: se anula con nota de crédito";
                    else
                    {
                        err = VentaService.Anular(id);
                        if (err is null)
                            Auditar(id, "anular", $"Anulación VENTA N° {id} (MASIVA · {vigentes.Count} en lote) · Motivo: {motivo}",
                                "warning", "editarMasivo", motivo);
                    }
                    break;
            }
            // A PAGADO sale set to PAGADO only gets its payment method changed; the switch made no
            // call for this pair.
            if (est == "PAGADO" && pago == "PAGADO")   // cambio de forma
                err = VentaService.CambiarMedioPago(id, medio!.Id, medio.Nombre);
            if (err is not null) fallos.Add($"Venta {id}: {err}");
        }

        var msg = "Edición masiva completada.";
        if (conAbono.Count > 0) msg += " Las ventas " + string.Join(", ", conAbono) + " tienen abonos registrados y no fueron modificadas; edítelas desde su detalle.";
        if (fallos.Count > 0) msg += " No se aplicó en: " + string.Join(" · ", fallos);
        // After the batch the state picker resets, all checks clear and the list reloads, so the
        // next batch starts empty.
        MassEstado = MassEstados[0];
        foreach (var x in Ventas) x.Marcada = false;
        Cargar();
        // Any failed sale turns the message red, even when the others succeeded.
        AvisoListaEsError = fallos.Count > 0;   // éxito total → verde; algún fallo → rojo
        AvisoLista = msg;
    }

    [RelayCommand]
    private void ReimprimirMultiple()
    {
        var marcadas = Ventas.Where(v => v.Marcada).ToList();
        if (marcadas.Count == 0)
        {
            AvisoListaEsError = true;   // aviso de error (rojo)
            AvisoLista = "No hay ventas seleccionadas para reimprimir.";
            return;
        }
        try
        {
            // Every voucher is generated before the viewer opens, so an exception on any sale
            // shows nothing and reports the error instead.
            var vouchers = marcadas.Select(v => Voucher.Generar(v.Id)).ToList();
            // Vouchers are joined with blank lines between them into one text shown in a single
            // viewer.
            Plataforma.MostrarVoucherTexto(string.Join("\n\n\n", vouchers));
            AvisoLista = "";   // éxito: sin mensaje (el visor ya se abrió)
        }
        catch (Exception ex)
        {
            AvisoListaEsError = true;   // error (rojo)
            AvisoLista = "Ocurrió un error al generar los vouchers: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Exportar()
    {
        // Headers, row values and column widths are in the same order and must stay aligned. All
        // of `_todas` is exported, not only the checked rows, and Neto and IVA are rounded.
        var (ok, msg) = InvComun.Exportar("consulta_ventas", "Ventas",
            new[] { "Fecha", "Sucursal", "Cliente", "Documento", "N° Doc.", "N° Venta", "Neto", "IVA", "Total", "Adeudado", "Estado", "Forma Pago" },
            _todas.Select(v => (IReadOnlyList<object>)new object[] { v.Fecha, v.Sucursal, v.Cliente, v.Tipo, v.Folio, v.NVenta, Math.Round(v.Neto), Math.Round(v.Iva), v.Total, v.Adeudado, v.Estado, v.Forma }).ToList(),
            new double[] { 12, 16, 26, 18, 10, 12, 14, 12, 14, 14, 12, 16 }); AvisoListaEsError = !ok; AvisoLista = msg;
    }

    // ===== Motivo de anulación (quién, cuándo y por qué) =====
    /// Abre la ventanita de motivo antes de anular o eliminar.
    private void AbrirMotivoAnulacion(string titulo, bool esEliminar, Action<string> alConfirmar)
    {
        // The number shown is today's count of voids plus one. Example: with 2 voids today it
        // reads "N° 3 del día (ya llevas 2)".
        var numero = ConsultaVentaService.ConteoAnulacionesHoy() + 1;   // este sería su N° del día
        var quien = Session.Usuario ?? "";
        var saludo = quien.Length > 0 ? $"{quien}, esta" : "Esta";
        var conteo = numero == 1 ? saludo + " sería tu primera anulación del día." : $"{saludo} es tu anulación N° {numero} del día (ya llevas {numero - 1}).";
        AbrirMotivo(
            titulo,
            conteo + " Se almacena en el registro permanente bajo tu nombre.",
            esEliminar ? "En este equipo la venta no se borra: queda ANULADA, con el stock repuesto." : "",
            "Selecciona el motivo de la anulación:", "Anular",
            new[] { "Error de digitación", "Cliente se arrepintió", "Producto defectuoso / sin stock real",
                    "Error en el medio de pago", "Cobro incorrecto al cliente", "Cliente solicitó devolución" },
            alConfirmar);
    }

    /// Ventanita de motivo para revertir un PAGADO a DEBE: el dinero ya cobrado
    /// debe estar en caja.
    private void AbrirMotivoPagadoADebe(int cantidad, Action<string> alConfirmar)
    {
        var quien = Session.Usuario ?? "";
        var pre = quien.Length > 0 ? $"{quien}, estás" : "Estás";
        var todas = cantidad > 1
            ? $"{pre} marcando {cantidad} ventas como NO PAGADAS (DEBE)."
            : $"{pre} marcando esta venta como NO PAGADA (DEBE) aunque estaba PAGADA.";
        AbrirMotivo(
            "¿Cambiar a DEBE?",
            todas,
            "El dinero ya cobrado debe estar en caja. Se almacena con tu nombre.",
            "¿Por qué se cambia a DEBE?", "Sí, marcar como DEBE",
            new[] { "Cliente no pagó realmente (estaba mal marcado)",
                    "Error de digitación al cobrar",
                    "Cliente devolvió el dinero",
                    "Pago rebotado / cheque sin fondo",
                    "Acuerdo de pago a plazo con el cliente" },
            alConfirmar);
    }

    /// Abre la ventanita de motivo genérica.
    private void AbrirMotivo(string titulo, string banner, string banner2, string pregunta, string boton,
                             IEnumerable<string> motivos, Action<string> alConfirmar)
    {
        Motivos.Clear();
        foreach (var m in motivos) Motivos.Add(m);
        // `OtroMotivo` is always added last, after the caller's reasons.
        Motivos.Add(OtroMotivo);
        MotivoTitulo = titulo; MotivoBanner = banner; MotivoBanner2 = banner2; MotivoPregunta = pregunta;
        MotivoBotonTexto = boton;
        // Any selection, free text or error left from a previous opening is cleared.
        MotivoSel = null; MotivoOtroTxt = ""; MotivoError = "";
        // Only one callback is kept; opening the dialog again replaces any pending action.
        _alConfirmarMotivo = alConfirmar;
        MotivoAbierto = true;
    }
}
