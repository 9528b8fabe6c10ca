using System.Collections.Generic;
using System.Globalization;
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

// Lo propio de ConsultaVentasViewModel.SeguimientoSii.cs (seguimiento de la nota SII) y .CambiosFiltro.cs (los manejadores
// de cambio de los filtros); los campos de esas piezas repiten los de .Rejilla y de ConsultaVentasViewModel.cs.
public partial class ConsultaVentasViewModel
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


    // La consulta se re-ejecuta sola al cambiar cualquier filtro.
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    /// <summary>
    /// Each filter change runs its own Cargar. Setting several filters in a row reloads the list
    /// once per change.
    /// </summary>
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnFiltroTextoChanged(string value) => Cargar();
    partial void OnTipoFiltroChanged(string value) => Cargar();
    partial void OnEstadoFiltroChanged(string value) => Cargar();
    partial void OnFiltroDocChanged(string value) => Cargar();       // Documento
    partial void OnFiltroClienteChanged(string value) => Cargar();   // Cliente
    partial void OnSucursalFiltroChanged(ComboItem? value) => Cargar(); // Sucursal

    // Los filtros web guardan el texto visible "(Todos)"; el valor real es "TODOS".
    partial void OnTipoFiltroWebChanged(string? value) => TipoFiltro = (value is null or "(Todos)") ? "TODOS" : value;
    partial void OnEstadoFiltroWebChanged(string? value) => EstadoFiltro = (value is null or "(Todos)") ? "TODOS" : value;

    /// <summary>
    /// Any edit to these fields tells the view to re-read CamposModificados.
    /// </summary>
    partial void OnNumDocChanged(string value) => OnPropertyChanged("CamposModificados");
    partial void OnNcAtencionChanged(string value) => OnPropertyChanged("CamposModificados");
    partial void OnNcDetalleChanged(string value) => OnPropertyChanged("CamposModificados");

    // ------------------------------------------------------------------
    // Cambio masivo: elegir el estado nuevo abre/cierra la selección de forma.
    // PAGADO la habilita (la primera por defecto); ANULADO y los demás la deshabilitan.
    // ------------------------------------------------------------------
    partial void OnMassEstadoChanged(string value)
    {
        // MassFormas[0] needs MassFormas to have at least one item. For ANULADO, the form is set
        // to "ANULADO" even though it stays disabled. Any other state puts the first form back.
        switch (value)
        {
            case "PAGADO":
                MassFormaHabilitada = true;
                MassForma = MassFormas[0];
                break;
            case "ANULADO":
                MassForma = "ANULADO";
                MassFormaHabilitada = false;
                break;
            default:
                MassFormaHabilitada = false;
                MassForma = MassFormas[0];
                break;
        }
    }

    // ====== Anular con motivo ======
    partial void OnMotivoSelChanged(string value) { OnPropertyChanged("MotivoEsOtro"); MotivoError = ""; }

    // ====== Abonos del saldo ======
    // Re-sanea el texto y refresca el resumen en vivo al teclear.
    partial void OnAbonoEfectivoTxtChanged(string value)  { var n = SoloDigitos(value); if (n != value) AbonoEfectivoTxt = n; else RefrescarResumenAbonos(); }
    /// <summary>
    /// Writing the cleaned text back re-enters this handler. The second pass sees only digits, so
    /// the summary refreshes once, with the clean value. For example, "1.500" becomes "1500".
    /// </summary>
    partial void OnAbonoTarjetasTxtChanged(string value) { var n = SoloDigitos(value); if (n != value) AbonoTarjetasTxt = n; else RefrescarResumenAbonos(); }
    partial void OnAbonoChequeTxtChanged(string value)      { var n = SoloDigitos(value); if (n != value) AbonoChequeTxt = n; else RefrescarResumenAbonos(); }
    partial void OnAbonoTransferTxtChanged(string value)      { var n = SoloDigitos(value); if (n != value) AbonoTransferTxt = n; else RefrescarResumenAbonos(); }

    // Buscador de cliente para el cambio a crédito: sugerencias por RUT/nombre
    // y click para elegir.
    partial void OnCvBuscarChanged(string value)
    {
        CvResultados.Clear();
        // A blank or whitespace-only query leaves the suggestions empty and skips the database.
        // Otherwise at most 8 active clients come back, ordered by name.
        var q = (value ?? "").Trim(); if (q.Length == 0) return;
        using var cn = Db.Open();
        // The casts expect id as an integer and rut and razon_social as non-null text. A NULL in
        // any of these would throw here.
        foreach (var r in Db.Query(cn, @"
            SELECT id, rut, razon_social FROM clientes
             WHERE estado = 'Activo' AND (rut LIKE '%' || $q || '%' OR razon_social LIKE '%' || $q || '%')
             ORDER BY razon_social LIMIT 8", ("$q", q)))
            CvResultados.Add(new ClienteItem { Id = (long)r["id"], Rut = (string)r["rut"], RazonSocial = (string)r["razon_social"] });
    }
    /// <summary>
    /// A null selection is ignored, which covers the list being cleared. Emptying CvBuscar re-runs
    /// its handler, and that clears CvResultados.
    /// </summary>
    partial void OnCvResultadoSelChanged(ClienteItem? value) { if (value == null) return; CvCliente = value; CvBuscar = ""; }
    partial void OnCvClienteChanged(ClienteItem? value) => OnPropertyChanged(nameof(CvPuedeConfirmar));
    partial void OnCvDocNumeroChanged(string value) => OnPropertyChanged(nameof(CvPuedeConfirmar));

    /// <summary>
    /// Switching the SII mode changes the manual flag, the button text and whether confirming is
    /// allowed. All three are re-notified together.
    /// </summary>
    partial void OnCvEnSiiChanged(bool value) { OnPropertyChanged(nameof(CvManual)); OnPropertyChanged(nameof(CvTextoBoton)); OnPropertyChanged(nameof(CvPuedeConfirmar)); }
    partial void OnCvTrabajandoChanged(bool value) => OnPropertyChanged(nameof(CvPuedeConfirmar));

    // Marcar/desmarcar todas las filas.
    partial void OnMarcaGlobalChanged(bool value)
    {
        // While _marcandoTodas is set, a change to MarcaGlobal does not re-mark the rows.
        if (!_marcandoTodas) MarcarTodas(value);
    }

    partial void OnNotaSiiPendienteChanged(bool value) {
        OnPropertyChanged(nameof(PuedeAnularBoletaConNota));
        OnPropertyChanged(nameof(PuedePrepararNotaSii));
    }

    // ===== La consulta: filtros → rejilla y totales =====

    /// <summary>
    /// Vuelve a leer las ventas del rango con todos los filtros, muestra el primer lote
    /// (<see cref="PorParteMovil"/>) y rehace totales y tarjetas.
    /// </summary>
    private void Cargar()
    {
        if (_suspenderCarga) return;
        ActualizarPeriodoActivo();
        var prms = new List<(string, object?)>
        {
            ("$desde", (Desde ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$hasta", (Hasta ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        };
        var where = new List<string> { "v.es_venta = 1", "v.borrado = 0", "date(v.fecha) BETWEEN $desde AND $hasta" };
        void Como(string texto, string param, string columnas)
        {
            var t = (texto ?? "").Trim();
            if (t.Length == 0) return;
            prms.Add((param, "%" + t + "%"));
            where.Add("(" + string.Join(" OR ", columnas.Split(',').Select(c => c.Trim() + " LIKE " + param)) + ")");
        }
        Como(FiltroTexto, "$txt", "v.doc_numero, v.folio, v.razon_social, v.rut_cliente, CAST(v.id AS TEXT)");
        Como(FiltroDoc, "$doc", "v.doc_numero, v.folio, CAST(v.id AS TEXT)");
        Como(FiltroCliente, "$cli", "v.razon_social, v.rut_cliente");
        // Tipo y estado llegan de dos combos (escritorio y web); cada uno filtra si no es «todos».
        foreach (var (tipo, n) in new[] { (TipoFiltro, 1), (TipoFiltroWeb, 2) })
        {
            if (string.IsNullOrEmpty(tipo) || tipo is "TODOS" or "(Todos)") continue;
            prms.Add(("$tipo" + n, tipo.StartsWith("FACTURA") ? "FACTURA%" : tipo + "%"));
            where.Add("UPPER(TRIM(v.tipo_documento)) LIKE $tipo" + n);
        }
        foreach (var (est, n) in new[] { (EstadoFiltro, 1), (EstadoFiltroWeb, 2) })
        {
            if (string.IsNullOrEmpty(est) || est is "TODOS" or "(Todos)") continue;
            prms.Add(("$est" + n, est));
            where.Add(est == "ANULADO"
                ? "(v.estado_documento = 'ANULADO' OR v.estado_pago = 'ANULADO')"
                : "(v.estado_pago = $est" + n + " AND IFNULL(v.estado_documento, '') <> 'ANULADO')");
        }
        if (SucursalFiltro is { Id: > 0 } suc)
        {
            prms.Add(("$suc", suc.Id));
            where.Add("v.sucursal_id = $suc");
        }

        bool puedeEditar = Session.HasPerm("consv_editar"), puedeAnular = Session.HasPerm("ventas_anular");
        using var cn = Db.Open();
        var filas = Db.Query(cn, @"
            SELECT v.id, v.fecha, v.tipo_documento, v.doc_numero, v.folio, v.razon_social, v.id_cliente,
                   v.total, v.adeudado, v.neto, v.iva, v.estado_pago, IFNULL(v.estado_documento, '') AS estado_documento,
                   IFNULL(mp.tipo, '') AS medio, IFNULL(u.usuario, '') AS vendedor, IFNULL(s.nombre, '') AS sucursal,
                   (SELECT group_concat(CASE n.tipo_dte WHEN 61 THEN 'NC ' ELSE 'ND ' END || n.folio, ' · ')
                      FROM ventas_notas_sii n WHERE n.venta_id = v.id AND n.borrado = 0) AS notas,
                   EXISTS (SELECT 1 FROM ventas_notas_sii n WHERE n.venta_id = v.id AND n.borrado = 0
                                                              AND n.bloquea_factura = 1) AS bloqueada_nota,
                   EXISTS (SELECT 1 FROM ventas_documentos d WHERE d.venta_id = v.id AND d.borrado = 0
                                                              AND d.contenido IS NOT NULL) AS con_factura
              FROM ventas v
              LEFT JOIN medios_de_pago mp ON mp.id = v.medio_pago_id
              LEFT JOIN usuarios u ON u.id = v.usuario_id
              LEFT JOIN sucursales s ON s.id = v.sucursal_id
             WHERE " + string.Join(" AND ", where) + @"
             ORDER BY v.fecha DESC, v.id DESC", prms.ToArray());

        _todas = filas.Select(r =>
        {
            string estDoc = Convert.ToString(r["estado_documento"]) ?? "";
            string estPago = Convert.ToString(r["estado_pago"]) ?? "";
            bool anulada = estDoc == "ANULADO" || estPago == "ANULADO";
            string fecha = Convert.ToString(r["fecha"]) ?? "";
            string folio = (Convert.ToString(r["folio"]) ?? "").Trim();
            return new VentaRow
            {
                Id = Convert.ToInt64(r["id"]),
                PorEmitir = estDoc == DocumentoPendiente.Estado,
                Fecha = DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
                    ? f.ToString("dd-MM-yyyy HH:mm") : fecha,
                FechaOrden = fecha,
                Tipo = (Convert.ToString(r["tipo_documento"]) ?? "").Trim(),
                Folio = folio.Length > 0 ? folio : (Convert.ToString(r["doc_numero"]) ?? "").Trim(),
                Cliente = Convert.ToString(r["razon_social"]) ?? "",
                ClienteId = r["id_cliente"] is null ? 0 : Convert.ToInt64(r["id_cliente"]),
                Vendedor = Convert.ToString(r["vendedor"]) ?? "",
                Total = Convert.ToDouble(r["total"] ?? 0),
                Adeudado = anulada ? 0 : Convert.ToDouble(r["adeudado"] ?? 0),
                Neto = Convert.ToDouble(r["neto"] ?? 0),
                Iva = Convert.ToDouble(r["iva"] ?? 0),
                Estado = anulada ? "ANULADO" : estPago,
                Medio = Convert.ToString(r["medio"]) ?? "",
                Forma = anulada ? "ANULADO" : estPago == "DEBE" ? "DEBE" : Convert.ToString(r["medio"]) ?? "",
                Sucursal = Convert.ToString(r["sucursal"]) ?? "",
                NotasSii = Convert.ToString(r["notas"]) ?? "",
                BloqueadaPorNota = Convert.ToInt64(r["bloqueada_nota"] ?? 0L) == 1,
                TieneFactura = Convert.ToInt64(r["con_factura"] ?? 0L) == 1,
                Bloqueada = anulada,
                VerLapiz = puedeEditar && !anulada,
                VerBasurero = puedeAnular && !anulada,
            };
        }).ToList();
        foreach (var v in _todas) { var fila = v; fila.AlMarcar = () => ActualizarMarcas(); }

        var lote = _todas.Take(PorParteMovil).ToList();
        Ventas = new ObservableCollection<VentaRow>(lote);
        _mostradas = lote.Count;
        OnPropertyChanged(nameof(HayMas));
        OnPropertyChanged(nameof(TextoMas));

        var validas = _todas.Where(v => v.Estado != "ANULADO").ToList();
        double total = validas.Sum(v => v.Total), debe = validas.Sum(v => v.Adeudado);
        int nPagadas = validas.Count(v => v.Estado == "PAGADO");
        StatVentas = "$" + InvComun.N0(total);
        StatPagado = "$" + InvComun.N0(total - debe);
        StatPorCobrar = "$" + InvComun.N0(debe);
        TotalFiltradoTxt = InvComun.N0(total);
        TotalDebeTxt = InvComun.N0(debe);
        CardTotal = "$" + InvComun.N0(total);
        CardPagado = "$" + InvComun.N0(total - debe);
        CardPorCobrar = "$" + InvComun.N0(debe);
        CardDocumentos = _todas.Count.ToString("N0", Clp);
        int anuladas = _todas.Count - validas.Count;
        CardDocumentosDetalle = $"{nPagadas} pagado{(nPagadas == 1 ? "" : "s")} · {validas.Count - nPagadas} por cobrar"
            + (anuladas > 0 ? $" · {anuladas} anulado{(anuladas == 1 ? "" : "s")}" : "");
        Resumen = _todas.Count == 1 ? "1 documento" : $"{_todas.Count.ToString("N0", Clp)} documentos";
        AvisoBusqueda = _todas.Count == 0 ? "No hay ventas con estos filtros." : "";
        // La venta abierta se vuelve a tomar de la lista nueva (o se cierra si ya no está).
        if (Seleccionada is { } sel) Seleccionada = _todas.FirstOrDefault(x => x.Id == sel.Id);
    }

    /// <summary>Al marcar o desmarcar filas, la casilla global queda como la suma de ellas.</summary>
    private void ActualizarMarcas()
    {
        if (_marcandoTodas) return;
        _marcandoTodas = true;
        MarcaGlobal = Ventas.Count > 0 && Ventas.Where(v => v.Marcable).All(v => v.Marcada);
        _marcandoTodas = false;
    }

    /// <summary>Elegir una venta abre su ficha: cabecera, ítems, abonos y notas SII.</summary>
    partial void OnSeleccionadaChanged(VentaRow? value)
    {
        foreach (var p in new[] { nameof(HaySeleccion), nameof(PuedeEditar), nameof(PuedeAnular), nameof(PuedeMarcarPagada),
                                  nameof(PuedeMarcarDebe), nameof(PuedeAbonar), nameof(EsDebe) })
            OnPropertyChanged(p);
        Detalles.Clear();
        Abonos.Clear();
        LimpiarNotasSii();
        if (value is null) { PanelAbierto = false; return; }
        using (var cn = Db.Open())
        {
            CargarCabeceraConsulta(cn, value);
            foreach (var r in Db.Query(cn, @"
                SELECT IFNULL(p.codigo, '') AS codigo, IFNULL(p.nombre, '') AS nombre, d.descripcion, d.cantidad,
                       d.precio_unitario, d.descuento, d.subtotal, IFNULL(un.nombre, '') AS unidad
                  FROM ventas_detalles d
                  LEFT JOIN productos p ON p.id = d.producto_id
                  LEFT JOIN unidades un ON un.id = p.unidad_id
                 WHERE d.venta_id = $v ORDER BY d.id", ("$v", value.Id)))
            {
                string nombre = Convert.ToString(r["nombre"]) ?? "", desc = Convert.ToString(r["descripcion"]) ?? "";
                double cant = Convert.ToDouble(r["cantidad"] ?? 0), precio = Convert.ToDouble(r["precio_unitario"] ?? 0);
                double dscto = Convert.ToDouble(r["descuento"] ?? 0), sub = Convert.ToDouble(r["subtotal"] ?? 0);
                Detalles.Add(new DetalleRow
                {
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Producto = nombre.Length > 0 ? nombre : desc,
                    Descripcion = nombre.Length > 0 ? nombre : desc,
                    Extra = nombre.Length > 0 && desc.Length > 0 && desc != nombre ? desc : "",
                    Unidad = Convert.ToString(r["unidad"]) is { Length: > 0 } u ? u : "-",
                    Cantidad = cant,
                    CantidadTxt = cant.ToString("#,##0.##", Clp),
                    Precio = "$" + InvComun.N0(precio),
                    PrecioTxt = InvComun.N0(precio),
                    NetoTxt = InvComun.N0(precio / 1.19),
                    DsctoTxt = dscto > 0 ? dscto.ToString("0.##", Clp) + "%" : "",
                    Subtotal = "$" + InvComun.N0(sub),
                    SubtotalTxt = InvComun.N0(sub),
                });
            }
            foreach (var r in Db.Query(cn, @"
                SELECT a.fecha, IFNULL(mp.tipo, '') AS medio, a.monto
                  FROM ventas_abonos a LEFT JOIN medios_de_pago mp ON mp.id = a.medio_pago_id
                 WHERE a.venta_id = $v AND a.borrado = 0 ORDER BY a.fecha", ("$v", value.Id)))
                Abonos.Add(new AbonoRow
                {
                    Fecha = DateTime.TryParse(Convert.ToString(r["fecha"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
                        ? f.ToString("dd-MM-yyyy HH:mm") : Convert.ToString(r["fecha"]) ?? "",
                    Medio = Convert.ToString(r["medio"]) ?? "",
                    Monto = "$" + InvComun.N0(Convert.ToDouble(r["monto"] ?? 0)),
                });
        }
        CargarNotasSii(value);
        PanelAbierto = true;
    }
}
