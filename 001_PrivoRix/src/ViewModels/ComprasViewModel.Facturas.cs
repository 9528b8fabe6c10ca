/*
 * Purchase-invoice screens are handled here in three flows: a review form for a scanned document,
 * the filtered invoice list with payment, credit payment (abono), import and export actions, and a
 * detail panel for one invoice with its stored document and PDF. Scan data is copied into the
 * editable Esc properties by EscPintar, rebuilt by EscArmar, checked and saved through
 * EscanerFacturas.Guardar. CargarFacturas rebuilds the list only after a search has set
 * FacHayFiltros. It merges service rows with per-invoice pending-line counts and the set of
 * invoices that have a stored document. Saving, visado, payments, abonos, imports and closing the
 * detail all end by reloading the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ComprasViewModel : ViewModelBase, IRefrescable
    {
        /// <summary>
        /// Copies a scan result into the form fields. A document type not found in EscTipos falls
        /// back to "Factura". A date that is not exactly yyyy-MM-dd becomes null. Pago "CREDITO"
        /// maps to "DEBE" and any other value maps to "PAGADO", which is the reverse of the mapping
        /// in EscArmar.
        /// </summary>
        private void EscPintar(PrivoRix.Services.EscanerFacturas.FacturaLeida f)
        {
            EscTipo = EscTipos.Contains(f.TipoDoc) ? f.TipoDoc : "Factura";
            EscFolio = f.Folio;
            EscFecha = DateTime.TryParseExact(f.Fecha, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fe) ? fe : null;
            EscRut = f.RutEmisor;
            EscRazon = f.RazonSocial;
            EscGiro = f.Giro;
            EscNeto = Monto(f.Neto);
            EscExento = Monto(f.Exento);
            EscIva = Monto(f.Iva);
            EscTotal = Monto(f.Total);
            EscPago = f.Pago == "CREDITO" ? "DEBE" : "PAGADO";
            EscEsMercaderia = f.EsMercaderia;
            EscTipoGasto = f.TipoGasto;
            EscNotas = f.Notas;
            EscModelo = f.ModeloTexto;
            // Confidence is shown as a rounded percentage, so 0.873 gives Math.Round(87.3) = 87
            // and the text "… 87 %". A confidence of zero or less leaves the text empty.
            EscConfianza = f.Confianza > 0 ? $"Seguridad de la lectura: {Math.Round(f.Confianza * 100)} %" : "";
            EscLineas.Clear();
            // Quantities keep up to three decimals in the EscanerFacturas.Cl culture. Each row
            // gets EscAvisarTodo as its AlCambiar hook, so editing a row refreshes the derived
            // totals and flags.
            foreach (var l in f.Lineas)
                EscLineas.Add(new EscLineaVM { Codigo = l.Codigo, Descripcion = l.Descripcion, Cantidad = l.Cantidad.ToString("#,##0.###", EscanerFacturas.Cl), Unitario = Monto(l.Unitario), Total = Monto(l.Total), AlCambiar = EscAvisarTodo });
            EscAvisos.Clear();
            foreach (var a in f.Avisos) EscAvisos.Add(a);
            EscAvisarTodo();
        }

        /// <summary>
        /// Raises change notifications for the six computed properties that depend on the lines,
        /// the warnings and other fields. Call it after any change to EscLineas or EscAvisos so
        /// those properties are re-read.
        /// </summary>
        private void EscAvisarTodo()
        {
            foreach (var p in new[] { nameof(EscHayAvisos), nameof(EscHayLineas), nameof(EscSumaLineas), nameof(EscVaAEgresos), nameof(EscDestinoTexto), nameof(EscPuedeVisar) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// Sets the form's status text and error flag together; an empty message with false clears
        /// the status.
        /// </summary>
        private void EscAviso(string m, bool error) { EscEstado = m; EscEstadoEsError = error; }

        /// <summary>
        /// Adds an empty row that is wired to the same refresh hook as the scanned rows, then
        /// refreshes the computed properties.
        /// </summary>
        [RelayCommand]
        private void EscAgregarLinea() { EscLineas.Add(new EscLineaVM { AlCambiar = EscAvisarTodo }); EscAvisarTodo(); }

        /// <summary>
        /// A null row is ignored, but the computed properties are still refreshed.
        /// </summary>
        [RelayCommand]
        private void EscQuitarLinea(EscLineaVM? l) { if (l != null) EscLineas.Remove(l); EscAvisarTodo(); }

        /// <summary>Totales a partir de las líneas: neto = suma; IVA 19% salvo exenta.</summary>
        [RelayCommand]
        private void EscCalcularDesdeLineas()
        {
            // Sums the numeric totals of all rows. A sum of zero or less stops with an error and
            // leaves every total unchanged.
            var suma = EscLineas.Sum(l => l.TotalNum);
            if (suma <= 0) { EscAviso("Las líneas no tienen totales para sumar.", true); return; }
            // The exempt amount is taken from the form as typed and is not recomputed from the
            // rows.
            var ex = Num(EscExento);
            // Example: lines summing to 10000 with an exempt amount of 2000 give IVA 1900 and a
            // total of 13900. For "Factura exenta" the IVA is 0 and the total is 12000. Math.Round
            // uses banker's rounding at .5.
            var iva = EscTipo == "Factura exenta" ? 0 : Math.Round(suma * 0.19);
            EscNeto = Monto(suma);
            EscIva = Monto(iva);
            EscTotal = Monto(suma + ex + iva);
            EscAviso("Totales calculados desde las líneas.", false);
        }

        /// <summary>
        /// Rebuilds a FacturaLeida from the form, normalizing as it goes. The folio is trimmed and
        /// passed through SoloFolio, and the RUT goes through RutLimpio. A null date becomes "".
        /// DEBE maps to CREDITO and anything else to CONTADO. An empty expense type defaults
        /// according to EsMercaderia. Modelo, CostoUsd and Confianza come from the last scan in
        /// _escLeida, or default to empty or zero when there is none.
        /// </summary>
        private PrivoRix.Services.EscanerFacturas.FacturaLeida EscArmar()
        {
            var f = new PrivoRix.Services.EscanerFacturas.FacturaLeida
            {
                TipoDoc = EscTipo,
                Folio = PrivoRix.Services.EscanerFacturas.SoloFolio(EscFolio.Trim()),
                Fecha = EscFecha?.ToString("yyyy-MM-dd") ?? "",
                RutEmisor = PrivoRix.Services.EscanerFacturas.RutLimpio(EscRut),
                RazonSocial = EscRazon.Trim(),
                Giro = EscGiro.Trim(),
                Neto = Num(EscNeto),
                Exento = Num(EscExento),
                Iva = Num(EscIva),
                Total = Num(EscTotal),
                Pago = EscPago == "DEBE" ? "CREDITO" : "CONTADO",
                EsMercaderia = EscEsMercaderia,
                TipoGasto = EscTipoGasto.Length > 0 ? EscTipoGasto : (EscEsMercaderia ? "Mercadería (inventario)" : "Otros gastos"),
                Notas = EscNotas.Trim(),
                Modelo = _escLeida?.Modelo ?? "",
                CostoUsd = _escLeida?.CostoUsd ?? 0,
                Confianza = _escLeida?.Confianza ?? 0,
            };
            // Rows with a blank description are dropped. A quantity of zero or less is saved as 1,
            // while the unit price and total are kept as typed.
            foreach (var l in EscLineas.Where(l => l.Descripcion.Trim().Length > 0))
                f.Lineas.Add(new PrivoRix.Services.EscanerFacturas.LineaLeida
                {
                    Codigo = l.Codigo.Trim(),
                    Descripcion = l.Descripcion.Trim(),
                    Cantidad = l.CantidadNum <= 0 ? 1 : l.CantidadNum,
                    Unitario = l.UnitarioNum,
                    Total = l.TotalNum,
                });
            return f;
        }

        /// <summary>
        /// Saves the document without visar, so it stays pending for the administration.
        /// </summary>
        [RelayCommand]
        private void EscGuardar() => EscGuardarInterno(visar: false);

        /// <summary>
        /// Saves the document and marks it as visada in the same call.
        /// </summary>
        [RelayCommand]
        private void EscVisarYGuardar() => EscGuardarInterno(visar: true);

        /// <summary>
        /// Checks run in order: the prepared document must exist, the total must be positive, a RUT
        /// is required unless the document goes to egresos, and a RUT that is given must pass
        /// RutValido. The first failure shows an error and returns before anything is saved.
        /// </summary>
        private void EscGuardarInterno(bool visar)
        {
            if (_escPreparado == null) { EscAviso("Falta el documento.", true); return; }
            var f = EscArmar();
            if (f.Total <= 0) { EscAviso("Falta el total del documento.", true); return; }
            // Documents that VaAEgresos accepts (such as boletas, per the message) may be saved
            // without a supplier RUT.
            if (!PrivoRix.Services.EscanerFacturas.VaAEgresos(f) && f.RutEmisor.Length == 0)
            { EscAviso("Falta el RUT del proveedor (o marca el tipo «Boleta» si es una boleta).", true); return; }
            if (f.RutEmisor.Length > 0 && !PrivoRix.Services.EscanerFacturas.RutValido(f.RutEmisor))
            { EscAviso("El RUT " + f.RutEmisor + " no es válido: revísalo en la imagen.", true); return; }

            // Passes the current session user, or "" when none is logged in. If the service
            // returns an error, the form stays open with that message.
            var r = PrivoRix.Services.EscanerFacturas.Guardar(f, _escPreparado, visar, PrivoRix.Services.Session.Usuario ?? "");
            if (r.Error != null) { EscAviso(r.Error, true); return; }
            // Keeps the saved id and its kind so EscConciliarAhora can open conciliation for this
            // record later.
            _escGuardadaId = r.Id;
            _escGuardadaEsEgreso = r.EsEgreso;
            EscGuardada = true;
            EscGuardadaTexto = (r.EsEgreso ? "Egreso vario guardado" : "Factura N° " + f.Folio + " guardada")
                               + (visar ? " y visada." : " · queda POR VISAR para la administración.");
            // Conciliation is offered only for a visada, non-egreso merchandise invoice that has
            // at least one line. The button also requires the bulk prototype to be available.
            EscConciliable = visar && !r.EsEgreso && f.EsMercaderia && f.Lineas.Count > 0;
            EscOfreceConciliar = EscConciliable && PrototipoCompras.SubidaMasivaDisponible;
            EscAviso("", false);
            // Reloads the list; this has no effect unless a search has been applied.
            CargarFacturas();
        }

        [RelayCommand]
        private void EscConciliarAhora()
        {
            // Closes the scanner panel first, then opens conciliation for the saved id. An id of
            // zero or less skips it.
            var id = _escGuardadaId;
            EscCerrar();
            if (id > 0) ConciliarFactura(id);
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task EscSiguiente()
        {
            // With an empty queue, "next" simply closes the panel; otherwise it processes the next
            // pending file.
            if (_escPendientes.Count == 0) { EscCerrar(); return; }
            await EscProcesarSiguiente();
        }

        [RelayCommand]
        private void EscCerrar()
        {
            // Clears the pending queue, the image, the prepared document, the scan result and the
            // path. The saved-id fields are not reset here.
            _escPendientes.Clear();
            EscAbierto = false;
            EscImagen = null;
            _escPreparado = null;
            _escLeida = null;
            _escRuta = "";
        }

        // ================= Facturas de compra =================
        private void AvisoFac(string m, bool error) { FacEstado = m; FacEstadoEsError = error; }
        /// <summary>
        /// Detail-panel messages are also copied to the list status, so they stay visible after the
        /// detail closes.
        /// </summary>
        private void AvisoFd(string m, bool error) { FdEstado = m; FdEstadoEsError = error; AvisoFac(m, error); }

        /// <summary>
        /// Sets the mark on every loaded row, then recomputes the header checkbox.
        /// </summary>
        public void MarcarTodas(bool marcar)
        {
            foreach (var f in Facturas) f.Sel = marcar;
            RevisarMarcaGlobal();
        }

        /// <summary>
        /// _marcandoTodas stays true only while MarcaGlobal is assigned. The finally block clears
        /// it even if the assignment throws.
        /// </summary>
        public void RevisarMarcaGlobal()
        {
            _marcandoTodas = true;
            try
            {
                var total = Facturas.Count;
                // The header checkbox is checked only when the list is not empty and every row is
                // marked; an empty list gives false.
                MarcaGlobal = total > 0 && Facturas.Count(f => f.Sel) == total;
            }
            finally { _marcandoTodas = false; }
        }

        [RelayCommand] private void MesActual()
        {
            // The range runs from the first day of the current month to today, then the search
            // runs.
            FacDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            FacHasta = DateTime.Today;
            BuscarFacturas();
        }

        [RelayCommand] private void MesAnterior()
        {
            // The start is the first day of the previous month. The end is one day before the
            // first of the current month, so month lengths and the January-to-December year change
            // are handled.
            var ini = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            FacDesde = ini;
            FacHasta = ini.AddMonths(1).AddDays(-1);
            BuscarFacturas();
        }

        [RelayCommand]
        private void BuscarFacturas()
        {
            // Enables loading; without this flag CargarFacturas returns without querying.
            FacHayFiltros = true;
            CargarFacturas();
        }

        [RelayCommand]
        private void LimpiarFacturas()
        {
            // Resets the filters to today and the "all" placeholders, turns loading off and
            // empties the list. Later reloads do nothing until the next search.
            FacDesde = DateTime.Today;
            FacHasta = DateTime.Today;
            FacTipoDoc = TodosTipos;
            FacPago = SinFiltroPago;
            FacBuscar = "";
            FacHayFiltros = false;
            Facturas.Clear();
            FacVacio = "No se han aplicado filtros => No hay datos";
            FacMuestraTotales = false;
            RevisarMarcaGlobal();
            FacEstado = "";
        }

        /// <summary>
        /// Both values derive from FacPorVisar, which CargarFacturas sets on each load.
        /// </summary>
        public bool HayPorVisar => FacPorVisar > 0;
        public string PorVisarTxt => $"Por visar ({FacPorVisar})";

        /// <summary>
        /// Visa la factura desde la ficha: pasa a VISADA.
        /// Queda separada de Conciliar, que mira el inventario y no la administración.
        /// </summary>
        public void VisarFactura(long id)
        {
            // An error text returned by the service is shown and stops the flow.
            var err = EscanerFacturas.Visar(id, false, Session.Usuario ?? "");
            if (err != null)
            {
                AvisoFac(err, true);
                return;
            }

            AvisoFac("Factura visada. Si trae mercadería, ya puede conciliarse con el inventario (botón de la balanza).", false);
            // The open detail is refreshed only when it shows this same invoice.
            if (FdAbierto && FdCab?.Id == id) VerFactura(id);
            CargarFacturas();
        }

        [RelayCommand]
        private void VisarDesdeDetalle()
        {
            // Does nothing when no detail header is loaded.
            if (FdCab != null) VisarFactura(FdCab.Id);
        }

        [RelayCommand]
        private void VerPorVisar()
        {
            // Filters the loaded rows in memory without querying again. It iterates over a copy
            // because removing items from the collection being enumerated would throw.
            foreach (var f in Facturas.ToList())
                if (!f.PorVisar) Facturas.Remove(f);
            AvisoFac(Facturas.Count == 0 ? "No hay facturas por visar en estas fechas."
                : $"{Facturas.Count} factura(s) por visar. «Buscar» vuelve a la lista completa.", false);
        }

        /// <summary>
        /// The count is shown only when it is above zero.
        /// </summary>
        public string ConciliarPendientesTxt =>
            FacPendientes > 0 ? $"Conciliar pendientes ({FacPendientes})" : "Conciliar pendientes";

        /// <summary>
        /// Maps each purchase id to its pending and total line counts. A line is pending when it is
        /// not conciliated and either its invoice is not manual (a null is_manual counts as 0) or
        /// it has no product. Example: a manual invoice with 3 unconciliated lines, one of them
        /// without a product, gives (1, 3). Invoices with no lines get no entry. On any failure,
        /// whatever was read before the failure is returned.
        /// </summary>
        private static Dictionary<long, (int pend, int total)> PendientesPorCompra()
        {
            var d = new Dictionary<long, (int pend, int total)>();
            try
            {
                using var c = Db.Open();
                foreach (var r in Db.Query(c, @"SELECT d.compra_id AS c, COUNT(*) AS n,
                        SUM(CASE WHEN d.conciliado = 0 AND (COALESCE(f.is_manual, 0) = 0 OR d.producto_id IS NULL) THEN 1 ELSE 0 END) AS p
                   FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id GROUP BY d.compra_id"))
                    d[Convert.ToInt64(r["c"])] = (Convert.ToInt32(r["p"]), Convert.ToInt32(r["n"]));
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Abre la conciliación de UNA sola factura. Es el botón de cada fila.
        /// </summary>
        public void ConciliarFactura(long id)
        {
            // Without the bulk prototype or a navigation callback, this falls back to the classic
            // conciliation page when a callback exists. Otherwise it sets the static target id
            // before navigating to the prototype page by its title.
            if (!PrototipoCompras.SubidaMasivaDisponible || _irA == null)
            {
                _irA?.Invoke("Conciliación de Compras");
                return;
            }
            PrototipoComprasViewModel.RevisarCompraId = id;
            _irA(PrototipoComprasViewModel.Titulo);
        }

        [RelayCommand]
        private void ConciliarPendientes()
        {
            if (!PrototipoCompras.SubidaMasivaDisponible || _irA == null)
            {
                _irA?.Invoke("Conciliación de Compras");
                return;
            }
            // Same fallback as ConciliarFactura, but it flags the prototype to review all pending
            // items on entry instead of a single id.
            PrototipoComprasViewModel.RevisarAlEntrar = true;
            _irA(PrototipoComprasViewModel.Titulo);
        }

        private void CargarFacturas()
        {
            if (!FacHayFiltros) return;
            try
            {
                var (filas, tot) = FacturaCompraService.Consultar(
                    FacPago == SinFiltroPago ? "" : FacPago,
                    FacDesde, FacHasta,
                    FacTipoDoc == TodosTipos ? "all" : FacTipoDoc,
                    FacBuscar);

                // Pending counts and the set of invoices with documents are fetched once per load,
                // not once per row.
                Facturas.Clear();
                var pend = PendientesPorCompra();
                var conDoc = EscanerFacturas.ComprasConDocumento();
                foreach (var f in filas)
                {
                    // Each row calls RevisarMarcaGlobal when its mark changes. Rows without a
                    // pending entry keep their default line counts.
                    var item = new FacturaCompraItem(f) { AlMarcar = RevisarMarcaGlobal, TieneDocumento = conDoc.Contains(f.Id) };
                    if (pend.TryGetValue(f.Id, out var pp))
                    {
                        item.LineasPendientes = pp.pend;
                        item.LineasTotal = pp.total;
                    }
                    Facturas.Add(item);
                }
                // Both counters are computed from the rebuilt rows and drive the button captions
                // above.
                FacPendientes = Facturas.Count(x => x.PuedeConciliar);
                FacPorVisar = Facturas.Count(x => x.PorVisar);
                RevisarMarcaGlobal();

                // This empty-list message appears only after a real query, unlike the text set by
                // LimpiarFacturas.
                FacVacio = "No hay facturas que mostrar";
                TotNeto = InvComun.N0(tot.Neto);
                TotIva = InvComun.N0(tot.Iva);
                TotExtras = InvComun.N0(tot.Extras);
                TotTotal = InvComun.N0(tot.Total);
                TotCreditos = InvComun.N0(tot.Creditos);
                TotAdeudado = InvComun.N0(tot.Adeudado);
                FacMuestraTotales = Facturas.Count > 0;
            }
            catch (Exception e)
            {
                // A failure leaves the list as far as it was rebuilt and reports the exception
                // message.
                AvisoFac("No se pudo cargar la consulta de compras: " + e.Message, true);
            }
        }

        [RelayCommand]
        private void AplicarPago()
        {
            // The "empty" placeholders become "", and at least one of action or payment method
            // must be chosen.
            string accion = FacAccion == AccionVacia ? "" : FacAccion;
            string medio = FacMedio == MedioVacio ? "" : FacMedio;
            if (accion == "" && medio == "")
            {
                AvisoFac("Seleccione una acción (DEBE, PAGADO, ABONO, ANULADO) o un medio de pago.", true);
                return;
            }

            // Works only on the marked rows; with none marked it stops with an error.
            var sel = Facturas.Where(f => f.Sel).ToList();
            if (sel.Count == 0)
            {
                AvisoFac("No hay documentos seleccionados.", true);
                return;
            }

            // se omiten los documentos no editables (NC, ND o Guías)
            var filas = sel.Where(f => !FacturaCompraService.NoEditable(f.TipoDoc)).ToList();
            // Example: 5 marked documents with 2 credit notes means 3 are processed, and the
            // message starts with "2 documento(s) no se pueden editar…".
            var bloqueadas = sel.Count - filas.Count;
            if (filas.Count == 0)
            {
                AvisoFac("Los documentos seleccionados no son editables (NC, ND o Guías).", true);
                return;
            }
            var avisoBloq = bloqueadas > 0
                ? $"{bloqueadas} documento(s) no se pueden editar y se omitirán. "
                : "";

            // Regla exclusiva: ABONO no puede ir junto con acción ni medio → modal fila a fila
            if (accion == "ABONO")
            {
                // An ABONO opens the per-document modal, and any chosen payment method is not
                // applied in this branch. The skipped-documents notice is shown as an error.
                MostrarModalAbono(filas);
                if (avisoBloq.Length > 0) AvisoFac(avisoBloq, true);
                return;
            }

            var ids = filas.Select(f => f.Id).ToList();
            // Sends the action and method for all editable ids in one call. An error stops the
            // flow before the reload.
            var (n, devueltos, repuestos, manuales, error) = FacturaCompraService.ActualizarEstadoPago(accion, medio, ids);
            if (error != null)
            {
                AvisoFac(avisoBloq + "No se pudo actualizar: " + error, true);
                return;
            }
            // The status message is written after the reload, so it replaces any status the reload
            // set.
            CargarFacturas();

            // Example: action PAGADO with a payment method on 3 ids gives "Se aplicó "PAGADO" y
            // medio "…" a 3 documento(s).", followed by any stock notes.
            string msg = (accion != "" && medio != "")
                ? $"Se aplicó \"{accion}\" y medio \"{medio}\" a {ids.Count} documento(s)."
                : (accion != "" ? $"Se aplicó \"{accion}\" a {ids.Count} documento(s)." : $"Se aplicó medio \"{medio}\" a {ids.Count} documento(s).");
            if (devueltos > 0) msg += $" Stock devuelto en {devueltos} producto(s).";
            if (repuestos > 0) msg += $" Stock repuesto en {repuestos} producto(s).";
            AvisoFac(avisoBloq + msg, false);
        }

        /// <summary>Modal de ABONO por documento.</summary>
        private void MostrarModalAbono(List<FacturaCompraItem> filas)
        {
            // The owed amount is stored as an absolute value, so -5000 becomes 5000 and is used as
            // the upper limit for the abono. A previous error is cleared.
            AbonoFilas.Clear();
            foreach (var f in filas)
                AbonoFilas.Add(new AbonoFacturaItem
                {
                    Id = f.Id,
                    DocNum = f.Folio,
                    Adeudado = Math.Abs(f.Adeudado),
                });
            AbonoError = "";
            AbonoAbierto = true;
        }

        [RelayCommand]
        private void CerrarAbono() => AbonoAbierto = false;

        [RelayCommand]
        private void ConfirmarAbono()
        {
            // Validates every row before sending anything. A single invalid row blocks the whole
            // batch, and all row errors are listed together.
            var errores = new List<string>();
            var abonos = new List<(long Id, double Abono)>();
            foreach (var f in AbonoFilas)
            {
                var t = (f.Abono ?? "").Trim();
                // Only plain digits with an optional dot decimal are accepted. "1500" and "1500.5"
                // pass, while "1.500,5", "-3" and an empty box fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+(\.\d+)?$"))
                {
                    errores.Add($"Documento {f.DocNum}: abono no es numérico.");
                    continue;
                }
                double abono = double.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
                if (abono < 0)
                {
                    errores.Add($"Documento {f.DocNum}: abono no puede ser negativo.");
                    continue;
                }
                // An abono equal to the owed amount is allowed, as is zero; only a larger amount
                // is rejected.
                if (abono > f.Adeudado)
                {
                    errores.Add($"Documento {f.DocNum}: abono {abono.ToString(System.Globalization.CultureInfo.InvariantCulture)} excede Adeudado {f.Adeudado.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
                    continue;
                }
                abonos.Add((f.Id, abono));
            }

            if (errores.Count > 0)
            {
                AbonoError = string.Join("\n", errores);
                return;
            }

            // A service error keeps the modal open with the message, and no reload happens.
            var err = FacturaCompraService.AplicarAbonos(abonos);
            if (err != null)
            {
                AbonoError = "Error al aplicar abonos en servidor: " + err;
                return;
            }
            AbonoAbierto = false;
            CargarFacturas();
            AvisoFac($"Se aplicó “ABONO” a {abonos.Count} documento(s).", false);
        }

        /// <summary>Importa facturas de compra desde archivos XML DTE.</summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task ImportarFacturas()
        {
            // Lets the user pick several XML files. A cancelled or empty selection does nothing.
            var archivos = await PrivoRix.Services.Plataforma.ElegirArchivos.Invoke(
                "Importar facturas de compra (XML DTE)", "xml");
            if (archivos == null || archivos.Count == 0) return;

            var r = FacturaCompraService.Importar(archivos);
            MostrarResultadoImportacion(r);
        }

        /// <summary>Muestra el panel de resultado y recarga la lista.</summary>
        public void MostrarResultadoImportacion(PrivoRix.Services.ResultadoImportacion r)
        {
            // The result panel opens only when there is at least one error, warning or info line.
            // The list is reloaded either way.
            ImportErrores.Clear();
            ImportAdvertencias.Clear();
            ImportInfo.Clear();
            foreach (var e in r.Errores) ImportErrores.Add(e);
            foreach (var a in r.Advertencias) ImportAdvertencias.Add(a);
            foreach (var i in r.Info) ImportInfo.Add(i);
            ImportAbierto = ImportErrores.Count + ImportAdvertencias.Count + ImportInfo.Count > 0;
            CargarFacturas();
        }

        [RelayCommand]
        private void CerrarImport() => ImportAbierto = false;

        /// <summary>Exporta la lista filtrada.</summary>
        [RelayCommand]
        private void ExportarFacturas()
        {
            // Exports the rows currently shown, including any in-memory filtering done by
            // VerPorVisar.
            if (Facturas.Count == 0)
            {
                AvisoFac("No hay datos para exportar", true);
                return;
            }
            string baseNombre;
            // When both dates are null the plain base name is used. Otherwise both dates are
            // formatted as dd-MM-yyyy, and a null date leaves its part of the name empty.
            if (FacDesde == null && FacHasta == null)
                baseNombre = "compras_facturas";
            else
                baseNombre = $"compras_facturas_entre_{FacDesde:dd-MM-yyyy}_{FacHasta:dd-MM-yyyy}";

            // The folio is written as a number when it parses as an integer and as text otherwise.
            // The widths array has one entry per header. The returned path or message is shown as
            // an error when ok is false.
            var (ok, ruta) = InvComun.Exportar(baseNombre, "Compras",
                new[] { "Fecha", "RUT", "Razón Social", "Tipo Doc", "N° Doc", "Neto", "IVA", "Gastos Extras", "Total", "Pago", "Adeudado" },
                Facturas.Select(f => (IReadOnlyList<object>)new object[]
                {
                    f.Fecha, f.Rut, f.RazonSocial, f.TipoDoc,
                    double.TryParse(f.Folio, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var nNum) ? nNum : f.Folio,
                    f.Neto, f.Iva, f.Extras, f.Total, f.Pago, f.Adeudado,
                }),
                new[] { 10.0, 12, 30, 18, 10, 12, 10, 14, 12, 10, 12 });

            AvisoFac(ruta, !ok);
        }

        /// <summary>
        /// Switches to the tab at index 1.
        /// </summary>
        [RelayCommand]
        private void IngresarFacturaManual() => PestanaSel = 1;

        // ================= Detalle factura + PDF =================
        public bool FdEsVisada => FdVisadoTexto == "Visada";
        /// <summary>
        /// True only when the loaded invoice has an expense type.
        /// </summary>
        public bool FdHayTipoGasto => FdTipoGasto.Length > 0;

        [RelayCommand]
        private void AbrirDocumentoFactura()
        {
            // Does nothing until VerFactura has loaded a document.
            if (_fdDoc == null) return;
            try
            {
                // Uses "documento.jpg" when the stored name is empty.
                var nombre = _fdDoc.Nombre.Length > 0 ? _fdDoc.Nombre : "documento.jpg";
                // The file is named "Compra <folio> - <name>" in the downloads folder.
                // File.WriteAllBytes overwrites an existing file with that name.
                var ruta = Path.Combine(Carpetas.Descargas, "Compra " + FdCab?.Folio + " - " + nombre);
                File.WriteAllBytes(ruta, _fdDoc.Bytes);
                Plataforma.AbrirEnSistema(ruta);
                AvisoFd("Documento guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
            }
            catch (Exception e)
            {
                AvisoFd("No se pudo abrir el documento: " + e.Message, true);
            }
        }

        /// <summary>
        /// Loads the header and lines. A null header shows a generic error and leaves the panel as
        /// it was.
        /// </summary>
        public void VerFactura(long id)
        {
            var (cab, lineas) = FacturaCompraService.Detalle(id);
            if (cab == null)
            {
                AvisoFac("Error consultando detalle: Desconocido", true);
                return;
            }
            FdCab = cab;
            FdEstado = "";
            FdRazon = cab.RazonSocial.ToUpperInvariant();

            // La referencia solo aplica a Nota de Crédito con factura origen; en NC manuales o sin
            // origen queda en blanco y sin enlace.
            FdTieneRef = cab.TipoDoc == "Nota de Crédito Electrónica" && cab.FacturaRefId > 0;
            // The reference text is always filled, with "???" when no referenced folio exists;
            // only FdTieneRef decides whether the link applies.
            FdRefTexto = "Referencia a Factura N° " + (cab.FolioRef.Length > 0 ? cab.FolioRef : "???");
            FdEsManual = cab.EsManual;
            FdNeto = InvComun.N0(cab.Neto);
            FdIva = InvComun.N0(cab.Iva);
            FdExtras = InvComun.N0(cab.Extras);
            FdTotal = InvComun.N0(cab.Total);
            FdPorVisar = cab.PorVisar;
            // Visado is allowed only for a pending invoice and when EscanerFacturas.PuedeVisar
            // permits it.
            FdPuedeVisar = cab.PorVisar && EscanerFacturas.PuedeVisar();
            // VISADA maps to "Visada", a pending invoice to "POR VISAR", and anything else to an
            // empty label.
            FdVisadoTexto = cab.Visado == "VISADA" ? "Visada" : cab.PorVisar ? "POR VISAR" : "";
            FdTipoGasto = cab.TipoGasto;

            // el documento original (foto o PDF) de esta factura
            FdDocImagen = null;
            // Resets the document state first, so a failed load never leaves the previous
            // invoice's document on screen.
            FdDocTexto = "";
            FdTieneDoc = false;
            _fdDoc = null;
            try
            {
                // Only image MIME types are decoded into a Bitmap. Other types, such as PDF, show
                // just their name and size.
                _fdDoc = EscanerFacturas.Documento(id, 0);
                if (_fdDoc != null)
                {
                    FdTieneDoc = true;
                    FdDocTexto = _fdDoc.Nombre + " · " + EscanerFacturas.Peso(_fdDoc.Bytes.Length);
                    if (_fdDoc.Mime.StartsWith("image/", StringComparison.Ordinal))
                        FdDocImagen = new Bitmap(new MemoryStream(_fdDoc.Bytes));
                }
            }
            catch { /* sin documento guardado: no bloquea mostrar la cuenta */ }
            // Display columns round to 4 and 2 decimals, while the exact fields keep up to 15
            // decimals, all in the InvComun.Cl culture.
            FdLineas.Clear();
            foreach (var l in lineas)
            {
                FdLineas.Add(new DetalleFacturaItem
                {
                    Descripcion = l.Descripcion,
                    Cantidad = l.Cantidad.ToString("#,##0.####", InvComun.Cl),
                    Neto = l.Neto.ToString("#,##0.##", InvComun.Cl),
                    Subtotal = l.Subtotal.ToString("#,##0.##", InvComun.Cl),
                    // exactos para la hoja de conciliación — no se debe perder precisión
                    CantidadExacta = l.Cantidad.ToString("#,##0.###############", InvComun.Cl),
                    NetoExacto = l.Neto.ToString("#,##0.###############", InvComun.Cl),
                });
            }
            // The panel opens only after every field has been filled.
            FdAbierto = true;
        }

        [RelayCommand]
        private void VerReferencia()
        {
            // Replaces the current detail with the referenced invoice by reusing VerFactura.
            if (FdCab?.FacturaRefId > 0) VerFactura(FdCab.FacturaRefId);
        }

        /// <summary>
        /// Reloads the list on close so changes made from the detail appear.
        /// </summary>
        [RelayCommand]
        private void CerrarFactura() { FdAbierto = false; CargarFacturas(); }

        [RelayCommand]
        private void ImprimirFactura()
        {
            // Generates the PDF from the invoice id and opens it; errors go to both the detail and
            // list status.
            if (FdCab == null) return;
            try
            {
                var ruta = FacturaCompraPdf.Generar(FdCab.Id);
                Plataforma.AbrirEnSistema(ruta);
                AvisoFd("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
            }
            catch (Exception e)
            {
                AvisoFd("No se pudo generar el PDF: " + e.Message, true);
            }
        }

        /// <summary>
        /// Para las facturas ingresadas a mano: abre esas mismas cajas editables con lo
        /// guardado.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task EditarFactura()
        {
            // Only manual invoices can be edited. If the row for this id is not found, the method
            // returns silently; otherwise it closes the detail and runs the detail command with
            // that row.
            if (FdCab == null || !FdCab.EsManual) return;
            var fila = CompraRowPorId(FdCab.Id);
            if (fila == null) return;
            FdAbierto = false;
            await VerDetalleCommand.ExecuteAsync(fila);
        }
    }
}
