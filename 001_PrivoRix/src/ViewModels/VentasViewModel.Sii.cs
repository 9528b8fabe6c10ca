/*
 * Closes a sale from the cart, and drives a quick invoice flow that fills an invoice on the SII
 * through a bridge and waits for it to be emitted. FinalizarInterno checks the cart, the cash
 * shift, the payment method and the customer, calls VentaService.Finalizar, and then resets the
 * screen and prints or offers the document; the web form and the desktop program follow different
 * paths. The quick invoice code shares state in fields such as _vrFactCliente, _vrFactMedio and
 * _vrFactCobroAutorizado. The customer picker and the payment modal each store a one-shot
 * continuation that runs once a choice is made. LlenarFacturaRapida checks the company data and
 * the SII session, and EnviarFacturaAlSiiAsync sends the request and starts polling.
 * TrasEstadoEmisionRapida reacts to the polled state, and PuedeCobrarFacturaRapida holds back the
 * charge until the emitted amount matches the cart or the user authorizes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;
using static PrivoRix.Services.SiiBridge;

namespace PrivoRix.ViewModels
{
    /// <summary>Flujo rápido de venta + emisión SII: Boleta y Factura sobre la misma pantalla.</summary>
    public partial class VentasViewModel
    {
        // --------------------------------------------------------
        //  GUARDAR LA VENTA
        // --------------------------------------------------------


        private void FinalizarInterno()
        {
            // Toda salida por fuera del camino feliz se muestra como error.
            EstadoEsError = true;
            // EstadoEsError was set to true just above, so every early return here leaves its
            // message shown as an error; the wording of the empty-cart message differs between the
            // web form and the desktop program.
            if (Carro.Count == 0) { Estado = FormaWeb ? "No hay productos en la venta." : "El carro está vacío."; return; }
            // esVenta decides whether a payment method is required, and whether a missing method
            // falls back to DEBE further down.
            bool esVenta = VentaService.EsVenta(TipoSel);
            // En la forma web no se vende sin turno de caja abierto: se ofrece abrirlo con su monto inicial.
            if (FormaWeb && TipoSel != "COTIZACIÓN")
            {
                // Refrescar runs first so that AvisoCaja reflects the current cash shift. A
                // non-empty AvisoCaja stops the sale and opens the shift modal, with its initial
                // amount reset to "0".
                Refrescar();
                if (AvisoCaja.Length > 0)
                {
                    MontoInicialCaja = "0";
                    CajaMsg = "";
                    ModalCajaAbierto = true;
                    Estado = "No tienes un turno de caja abierto. Abre tu turno para poder vender.";
                    return;
                }
            }
            // Una venta necesita medio de pago; en la web la factura puede seguir sin él.
            if (esVenta && MedioSel == null && (!FormaWeb || TipoSel != "FACTURA"))
            { Estado = FormaWeb ? "Seleccione un medio de pago antes de guardar." : "Selecciona un medio de pago."; return; }
            // Si el RUT a mano coincide con uno del maestro, lo usamos.
            if (IdCliente <= 0 && Rut.Trim().Length > 0)
            {
                // The lookup runs only when no customer id is set and a RUT was typed. A null
                // result leaves IdCliente at 0, which the checks below treat as no customer.
                var porRut = ClientePorRut(Rut);
                if (porRut != null) IdCliente = porRut.Id;
            }
            // This is called after the RUT lookup, so it sees the final IdCliente, including one
            // that was just found by RUT.
            TomarSocioDelCliente(IdCliente);
            // La forma web exige N° Doc y cliente para la Factura Electrónica.
            if (FormaWeb)
            {
                // On the web an invoice needs both a document number and a customer from the
                // master. On the desktop a typed RazonSocial is enough to continue.
                if (TipoSel == "FACTURA")
                {
                    if (DocNumero.Trim().Length == 0) { Estado = "Debe ingresar N° Doc para la Factura Electrónica."; return; }
                    if (IdCliente <= 0) { Estado = "Debe seleccionar un cliente para la Factura Electrónica."; return; }
                }
                else if ((TipoSel == "NOTA DE VENTA" || TipoSel == "COTIZACIÓN") && IdCliente <= 0)
                { Estado = $"Debe seleccionar un cliente para {TipoSel}"; return; }
            }
            else if (TipoSel == "FACTURA" && IdCliente <= 0 && RazonSocial.Trim().Length == 0)
            { Estado = "Una factura necesita cliente."; return; }
            // Fuera de la web, la nota de venta y la cotización sin cliente SÍ se cierran (son informales).
            string medioTxt = MedioSel?.Nombre ?? (esVenta ? "DEBE" : "");
            // Fiar (DEBE) exige un cliente del maestro.
            if (esVenta && medioTxt == "DEBE" && IdCliente <= 0)
            { Estado = FormaWeb ? "Para fiar (Debe) elige un cliente del maestro: escribe su RUT o búscalo en «Datos Cliente»." : "Para fiar elige un cliente (o créalo con «Agregar cliente»)."; return; }
            // Builds the sale lines from the cart. The flag passed is true for quotations and in
            // Industrial mode.
            var items = LineasDelCarro(EsCotizacion || Industrial);
            var tipo = TipoSel;
            // Abono mode is detected by identity with the _medioAbono item, not by its name. On
            // the desktop, any other item that EsMedioAbono recognises is rejected, because it
            // cannot pay a whole sale.
            bool esAbono = ReferenceEquals(MedioSel, _medioAbono);
            if (!FormaWeb && !esAbono && EsMedioAbono(MedioSel)) { Estado = "«Abonos» no es un medio de pago completo: elige otro medio de pago."; return; }
            var (origen, cobro) = PuntosParaVenta(tipo);
            // The folio is sent only when PideFolio is set. The payment id is null when there is
            // no method, when its id is not positive, or in abono mode, where _abonos carries the
            // split. Attention text is sent on the web or for quotations; conditions and validity
            // are sent only for quotations.
            var r = VentaService.Finalizar(items, tipo, PideFolio ? DocNumero : "", (MedioSel == null || MedioSel.Id <= 0 || esAbono) ? null : MedioSel.Id,
                medioTxt, IdCliente, RazonSocial, Rut,
                FormaWeb || EsCotizacion ? Atencion : "",
                EsCotizacion ? Condiciones : "",
                EsCotizacion ? ValidezDoc : "", DetalleAdicional,
                esAbono ? _abonos : null, true, null, ListaPrecioVenta, origen, cobro, true);
            // On error nothing below runs, so the cart, the draft and the points stay as they were
            // and the user can retry.
            if (r.Error != null) { Estado = r.Error; return; }
            SoltarBorrador();
            // The points text is read by sale id before LimpiarPuntos clears the points state, so
            // it still describes this sale.
            var avisoPuntos = TextoPuntosVenta(r.VentaId);
            LimpiarPuntos();
            var siiAviso = GuardarPdfSii(r.VentaId);
            // The SII notice is matched by its text. A notice containing «NO se adjuntó» marks the
            // attachment as failed, and the final message is then shown as an error even though
            // the sale was saved.
            bool siiFallo = siiAviso.Contains("NO se adjuntó");
            // El documento YA quedó registrado: el mensaje y la impresión deben reflejar eso.
            EstadoEsError = false;
            if (!FormaWeb)
            {
                // Programa Windows: volver a dejarlo todo limpio, sin el número — el correlativo
                // ya avanzó en la base, así que sugerirlo otra vez repetiría la misma venta.
                Estado = $"{tipo} N° {r.DocNumero} registrada." + siiAviso + avisoPuntos;
                // On the desktop the error flag follows only the result of attaching the SII PDF.
                EstadoEsError = siiFallo;
                Carro.Clear();
                DocNumero = ""; ClienteSel = null; Rut = Direccion = RazonSocial = ""; IdCliente = 0;
                VolverADetallista();
                DesbloquearSii();
                Refrescar();
                // Se imprime en el acto, en el formato que corresponda al documento.
                if (tipo == "FACTURA") ImprimirFacturaTrasVenta(r.VentaId, r.DocNumero ?? "");
                else if (!PapelPorBoletaSii(tipo)) Plataforma.MostrarVoucherVenta(r.VentaId);
                // Runs for every document type, after the paper output above. That paper output is
                // skipped when PapelPorBoletaSii returns true for the type.
                EmitirBoletaSiiTrasCobro(r.VentaId, tipo);
                return;
            }
            // The dialogs below use the local ventaId and r rather than screen state, because
            // Resetear has already cleared the form.
            Resetear();
            Refrescar();
            EstadoEsError = false; // el mensaje de "documento creado" se lee como éxito
            long ventaId = r.VentaId;
            if (avisoPuntos.Length > 0) Estado = avisoPuntos.Trim(); // se ve ANTES de los diálogos de impresión
            switch (tipo)
            {
                case "NOTA DE VENTA":
                    Estado = $"La NOTA DE VENTA N° {r.DocNumero} fue creada exitosamente.";
                    // OK prints the thermal voucher and cancel opens the letter-size PDF. Both
                    // callbacks capture ventaId.
                    Confirmar("Nota de Venta Creada",
                        $"La NOTA DE VENTA N° {r.DocNumero} fue creada exitosamente. " +
                        "¿Imprimir en impresora térmica?",
                        okTexto: "Térmica", cancelTexto: "Formato carta",
                        ok: () => Plataforma.MostrarVoucherVenta(ventaId),
                        cancel: () => AbrirPdf(ventaId));
                    break;
                case "COTIZACIÓN":
                    Estado = $"La COTIZACIÓN N° {r.DocNumero} fue creada exitosamente.";
                    // Only an OK action is given, so declining just closes the dialog.
                    Confirmar("Cotización Creada",
                        $"La COTIZACIÓN N° {r.DocNumero} fue creada exitosamente, " +
                        "¿quieres visualizarla?",
                        okTexto: "Sí, ver", cancelTexto: "Cancelar",
                        ok: () => AbrirPdf(ventaId));
                    break;
                case "FACTURA":
                    Estado = "La Factura fue guardada exitosamente.";
                    ImprimirFacturaTrasVenta(ventaId, r.DocNumero ?? "");
                    break;
                default:
                    Estado = "La Venta fue guardada exitosamente.";
                    // Covers every other sale type, such as the boleta. The voucher is skipped
                    // when the SII ticket takes the place of the paper.
                    if (!PapelPorBoletaSii(tipo)) Plataforma.MostrarVoucherVenta(ventaId);
                    EmitirBoletaSiiTrasCobro(ventaId, tipo);
                    break;
            }
            // The SII notice is appended after the message for the type. Only when a notice exists
            // does the error flag follow siiFallo; otherwise the sale is shown as a success.
            if (siiAviso.Length > 0) { Estado += siiAviso; EstadoEsError = siiFallo; }
        }

        private void AbrirPdf(long ventaId)
        {
            try
            {
                // Generates the PDF with CotizacionPdf for any sale id, and this method is also
                // used for sales notes. The folder named in the message comes from Carpetas on iOS
                // and Android, and is Descargas elsewhere. Any exception becomes an error message,
                // so a failure inside a dialog callback does not propagate.
                var ruta = CotizacionPdf.Generar(ventaId);
                Plataforma.AbrirEnSistema(ruta);
                EstadoEsError = false;
                Estado = $"PDF guardado en {(OperatingSystem.IsIOS() || OperatingSystem.IsAndroid() ? Carpetas.DescargasNombre : "Descargas")}: {Path.GetFileName(ruta)}";
            }
            catch (Exception e) { EstadoEsError = true; Estado = "No se pudo generar el PDF: " + e.Message; }
        }

        #region Facturación rápida (vista Ventas)

        /// <summary>
        /// VrFactOcupado holds the busy text shown while connecting or sending. An empty string
        /// means idle, and LlenarFacturaRapida will not start while it is non-empty.
        /// </summary>
        public bool VrFactHayOcupado => VrFactOcupado.Length > 0;
        /// <summary>La tarjeta de Ventas va grande mientras hay algo de la factura en pantalla.</summary>
        public bool VrMostrarEsperaFactura => VrModoFactura && FacturaSiiPendiente;
        /// <summary>
        /// Both flags also require quick invoice mode, so leftover SII state is not shown on the
        /// Boleta view.
        /// </summary>
        public bool VrMostrarFolioFactura => VrModoFactura && FacturaSiiEmitida;
        /// <summary>
        /// For example, with EFECTIVO chosen the text ends in " Pago: EFECTIVO."; with no method
        /// chosen the payment part is left out.
        /// </summary>
        public string VrTextoEsperaFactura => "Esperando que la emitas en el SII… Al emitirla se guarda sola." + (_vrFactMedio != null ? " Pago: " + _vrFactMedio.Nombre + "." : "");
        public string VrTextoFolioFactura => "Factura N° " + DocNumero + " emitida";

        /// <summary>
        /// _siiPdf holds the bytes of the emitted invoice PDF, and OlvidarFacturaSii sets it back
        /// to null.
        /// </summary>
        public bool VrHayPdfFactura => _siiPdf != null;

        [RelayCommand]
        private void VerPdfFacturaRapida()
        {
            if (_siiPdf == null) return;
            // The PDF goes to the temp folder under the name SiiArchivo or, when that is empty, a
            // name such as Factura_1234.pdf. A file with the same name is overwritten.
            var path = Path.Combine(Path.GetTempPath(), SiiArchivo.Length > 0 ? SiiArchivo : "Factura_" + DocNumero + ".pdf");
            File.WriteAllBytes(path, _siiPdf);
            Plataforma.AbrirEnSistema(path);
        }

        private void AvisarEstadoFacturaRapida()
        {
            // Computed properties raise no change notifications of their own, so this must be
            // called after the pending or emitted flags, DocNumero, the payment method or the PDF
            // change.
            OnPropertyChanged(nameof(VrMostrarEsperaFactura));
            OnPropertyChanged(nameof(VrMostrarFolioFactura));
            OnPropertyChanged(nameof(VrTextoEsperaFactura));
            OnPropertyChanged(nameof(VrTextoFolioFactura));
            OnPropertyChanged(nameof(VrHayPdfFactura));
        }

        private void PintarClienteFactura()
        {
            var c = _vrFactCliente;
            // For example, a customer whose RazonSocial is empty or equal to the RUT shows as "RUT
            // 12345678-9"; otherwise it shows as "Name · 12345678-9".
            VrFactClienteTexto = c == null
                ? "Sin cliente — toca «Elegir»"
                : c.RazonSocial.Length > 0 && c.RazonSocial != c.Rut
                    ? c.RazonSocial + " · " + c.Rut
                    : "RUT " + c.Rut;
            VrFactClienteBoton = c == null ? "Elegir" : "Cambiar";
        }

        /// <summary>
        /// Switches between the Boleta and Factura quick modes, and choosing the current mode again
        /// does nothing. Leaving an invoice that was already emitted asks for confirmation first
        /// and then forgets that invoice. Leaving a pending invoice cancels its emission. Entering
        /// Factura opens the customer picker when no customer is chosen.
        /// </summary>
        [RelayCommand]
        private void CambiarModoRapido(string modo)
        {
            bool aFactura = modo == "FACTURA";
            if (aFactura == VrModoFactura) return;
            // Boleta con la factura ya timbrada: pedir confirmación de no vincular
            // la venta a ese N° antes de cambiar.
            if (!aFactura && FacturaSiiEmitida)
            {
                Confirmar("La factura N° " + DocNumero + " ya se emitió",
                    "Si cambias a Boleta, esta venta no quedará asociada a esa factura.",
                    "Cambiar igual", "Seguir en Factura",
                    ok: () => { OlvidarFacturaSii(); PasarABoleta(); });
                return;
            }
            if (!aFactura)
            {
                // Not awaited. DejarDeEsperarAsync clears the local state synchronously before its
                // first await, and the cancellation on the bridge finishes in the background.
                DejarDeEsperarAsync();
                PasarABoleta();
                return;
            }
            VrModoFactura = true;
            PintarClienteFactura();
            // Dejar el cliente listo antes de cerrar la venta.
            if (_vrFactCliente == null) AbrirClienteFactura(null);
        }

        private void PasarABoleta()
        {
            // Resets every quick invoice choice, including the authorization that lets
            // PuedeCobrarFacturaRapida skip its checks, so the next invoice starts from scratch.
            VrModoFactura = false;
            _vrFactCliente = null;
            _vrFactMedio = null;
            _vrFactCobroAutorizado = false;
            VrFactOcupado = "";
            PintarClienteFactura();
        }

        /// <summary>Olvida la factura SII en curso (terminada o cancelada).</summary>
        private void OlvidarFacturaSii()
        {
            // Also empties DocNumero, which FinalizarInterno uses for the regular sale, along with
            // the PDF bytes and the file name.
            LimpiarEstadoFacturaSii();
            DocNumero = "";
            _siiPdf = null;
            SiiArchivo = "";
        }

        private async Task DejarDeEsperarAsync()
        {
            // Only a pending emission is cancelled. The id is read before OlvidarFacturaSii clears
            // it, and any failure on the bridge is swallowed because the local state is already
            // gone.
            if (!FacturaSiiPendiente) return;
            var id = EmisionSiiId;
            OlvidarFacturaSii();
            // Solo la que espera: una ya emitida YA está en el SII y no se puede "cancelar" desde allí.
            try { await SiiPuente.Actual.CancelarEmisionAsync(id!); } catch { }
        }

        private void DescartarFacturaRapida(string? aviso = null)
        {
            // Starts the cancellation without waiting for it, clears the invoice and returns to
            // Boleta. A non-null aviso is shown through MostrarResultado, which is how
            // TrasEstadoEmisionRapida reports a closed or expired window.
            _ = DejarDeEsperarAsync();
            OlvidarFacturaSii();
            PasarABoleta();
            if (aviso != null) MostrarResultado(false, "Factura descartada", aviso, "");
        }

        [RelayCommand]
        private void DescartarFactura() => DescartarFacturaRapida(null);

        #endregion

        #region Cliente y medio de pago de la factura rápida

        public bool VrFactHayActual => _vrFactCliente != null;
        /// <summary>
        /// For example, "Name · 12345678-9". With no RazonSocial the RUT appears on both sides of
        /// the dot.
        /// </summary>
        public string VrFactActualTexto =>
            _vrFactCliente == null ? "" :
            (_vrFactCliente.RazonSocial.Length > 0 ? _vrFactCliente.RazonSocial : _vrFactCliente.Rut) + " · " + _vrFactCliente.Rut;

        private void AbrirClienteFactura(Action? despues)
        {
            // Stores the action to run after a customer is chosen, clears the search and the
            // manual fields, refreshes the current-customer properties and opens the picker.
            // CalentarSii is called while the user chooses.
            _trasElegirClienteFactura = despues;
            VrFactBuscador.Limpiar();
            VrFactManualDir = VrFactManualRazon = VrFactManualError = VrFactManualRut = "";
            OnPropertyChanged(nameof(VrFactHayActual));
            OnPropertyChanged(nameof(VrFactActualTexto));
            VrFactClienteAbierto = true;
            CalentarSii();
        }

        [RelayCommand]
        private void ElegirClienteFactura() => AbrirClienteFactura(null);

        [RelayCommand]
        private void CerrarClienteFactura()
        {
            // Closing without a choice drops the pending continuation, so a flow that was waiting
            // for the customer, such as LlenarFacturaRapida, simply stops.
            _trasElegirClienteFactura = null;
            VrFactClienteAbierto = false;
        }

        [RelayCommand]
        private void MantenerClienteFactura()
        {
            // Keeping the current customer still runs any pending continuation through
            // UsarClienteFactura.
            if (_vrFactCliente != null) UsarClienteFactura(_vrFactCliente);
        }

        /// <summary>Cliente que no está en Gescom: el mismo criterio de «Cliente a mano» en Venta.</summary>
        [RelayCommand]
        private void UsarClienteManual()
        {
            // The RUT is validated and cleaned with ClienteSii. An empty company name falls back
            // to the RUT, which PintarClienteFactura then shows as «RUT ...».
            if (!ClienteSii.RutValido(VrFactManualRut))
            {
                VrFactManualError = "Ingresa un RUT válido (ej.: 12345678-9).";
                return;
            }
            var rut = ClienteSii.RutLimpio(VrFactManualRut);
            UsarClienteFactura(new FichaCliente
            {
                Rut = rut,
                RazonSocial = VrFactManualRazon.Trim().Length > 0 ? VrFactManualRazon.Trim() : rut,
                Direccion = VrFactManualDir.Trim()
            });
        }

        private void UsarClienteFactura(FichaCliente c)
        {
            _vrFactCliente = c;
            PintarClienteFactura();
            VrFactClienteAbierto = false;
            // The continuation is taken and cleared before it runs, so it fires only once, even if
            // it reopens the picker.
            var despues = _trasElegirClienteFactura;
            _trasElegirClienteFactura = null;
            despues?.Invoke();
        }

        private void PedirMedioFactura(string titulo, string nota, Action<MedioItem> despues)
        {
            // Uses the same one-shot continuation pattern as the customer picker, here for the
            // payment method modal. Each caller supplies its own title and note.
            VrFactMedioTitulo = titulo;
            VrFactMedioNota = nota;
            _trasElegirMedio = despues;
            VrFactMedioAbierto = true;
        }

        [RelayCommand]
        private void ElegirMedioFactura(MedioItem? medio)
        {
            // A null choice keeps the modal open and the continuation pending.
            if (medio == null) return;
            VrFactMedioAbierto = false;
            var despues = _trasElegirMedio;
            _trasElegirMedio = null;
            despues?.Invoke(medio);
        }

        [RelayCommand]
        private void CerrarMedioFactura()
        {
            // Cancelling drops the continuation, so the waiting action never runs.
            _trasElegirMedio = null;
            VrFactMedioAbierto = false;
        }

        /// <summary>Antes de confirmar el cobro se puede corregir el medio sin cerrar la factura.</summary>
        [RelayCommand]
        private void CambiarMedioEnEspera()
        {
            // Only updates _vrFactMedio and the waiting text; the invoice already sent to the SII
            // is not touched.
            PedirMedioFactura("¿Cómo paga el cliente?", "En el SII la factura dirá siempre CONTADO. Esto queda solo en Gescom.",
                m => { _vrFactMedio = m; OnPropertyChanged(nameof(VrTextoEsperaFactura)); });
        }

        #endregion

        #region Emitir la factura en el SII desde la venta rápida

        /// <summary>
        /// Wraps the static SiiBridge flag so that every quick invoice check reads it the same way.
        /// </summary>
        private static bool ConSiiRapido() => PuedeConsultarSii;

        [RelayCommand]
        private async Task LlenarFacturaRapida()
        {
            // Nothing happens when SII queries are unavailable, an invoice is already pending or
            // emitted, the view is busy, or the cart is empty.
            if (!ConSiiRapido() || FacturaSiiPendiente || FacturaSiiEmitida || VrFactHayOcupado || Carro.Count == 0) return;
            // Desde el teléfono la venta debe caber en una sola factura; si no cabe, se avisa
            // antes de pedir nada.
            if (SiiPuente.EsADistancia)
            {
                // Builds the SII lines from the cart, marking a line exempt when its IvaRate is
                // not positive, and asks EmisionFacturas how many invoices they need. More than
                // one cannot be split from a remote session.
                var soloRef = EmisionFacturas.Partes(Carro.Select(i => LineaFacturaSii.DesdeVenta(i.ProductoId, i.Codigo, i.Nombre, "",
                    i.Unidad, i.Cantidad, i.PrecioUnitario, i.DescuentoPct, i.IvaRate <= 0))).Count;
                if (soloRef > 1)
                {
                    MostrarResultado(true, "Demasiadas líneas",
                        $"El SII acepta {MaxLineasSii} líneas y {17} renglones impresos por factura (los nombres largos ocupan renglones), y " +
                        "este carrito no cabe en una. Desde el teléfono no se puede repartir en varias facturas: hazla en el computador (la reparte sola) o divide la venta.",
                        "", "");
                    return;
                }
            }
            // 1) Necesitamos cliente antes de mandar nada.
            if (_vrFactCliente == null)
            {
                // The continuation restarts this method from the top, so once a customer is picked
                // the run passes this check.
                AbrirClienteFactura(() => _ = LlenarFacturaRapida());
                return;
            }
            // 2) RUT y ciudad de la empresa para llenar la factura.
            string empresa, ciudad;
            using (var cnEmp = Db.Open())
            {
                // Company data comes from row id 1 of config_empresa. A missing row or null
                // columns become empty strings, which stop the flow below.
                var rec = Db.Query(cnEmp, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
                empresa = (rec?["rut"] as string ?? "").Trim();
                ciudad = (rec?["ciudad_sii"] as string ?? "").Trim();
            }
            if (empresa.Length == 0 || ciudad.Length == 0)
            {
                MostrarResultado(true, "Factura en el SII",
                    empresa.Length == 0
                        ? "Falta el RUT de la empresa en Parámetros → Empresa."
                        : "Indica la Ciudad para emisión SII en Parámetros → Empresa (el SII la exige).", "", "");
                return;
            }
            // 3) Asegurar el puente y la sesión del SII.
            VrFactOcupado = "Conectando con el SII…";
            try
            {
                var puente = SiiPuente.Actual;
                // Remote mode needs both the start check and the status check to be available,
                // plus an active session on the bridge computer. Any failure, whether thrown here
                // or by the bridge, ends as a message with the busy text cleared.
                if (puente.ADistancia)
                {
                    // Desde el teléfono hace falta un computador con el puente encendido y sesión activa.
                    var inicio = await puente.AsegurarInicioAsync();
                    var estado = await puente.ConsultarEstadoAsync();
                    if (!inicio.Disponible || !estado.Disponible)
                        throw new InvalidOperationException(inicio.Mensaje.Length > 0 ? inicio.Mensaje : "No hay ningún computador con el puente SII encendido.");
                    if (!estado.SesionActiva)
                        throw new InvalidOperationException(estado.Mensaje.Length > 0 ? estado.Mensaje : "El computador con puente no tiene una sesión del SII activa.");
                }
                else await puente.AsegurarSesionAsync();
            }
            catch (Exception e)
            {
                VrFactOcupado = "";
                MostrarResultado(true, "SII", e.Message, "", "");
                return;
            }
            // The busy text is cleared before the payment modal, so the view is not blocked while
            // the user chooses.
            VrFactOcupado = "";
            // 4) Medio de pago: SII siempre "contado"; aun así lo guardamos en Gescom con el que eligieron.
            PedirMedioFactura("¿Cómo paga el cliente?", "En el SII la factura dirá siempre CONTADO. Esto queda solo en Gescom.",
                m => { _vrFactMedio = m; _ = EnviarFacturaAlSiiAsync(empresa, ciudad); });
        }

        private async Task EnviarFacturaAlSiiAsync(string empresa, string ciudad)
        {
            var cliente = _vrFactCliente;
            // The customer is read once; if it was cleared in the meantime, nothing is sent.
            if (cliente == null) return;
            // En el escritorio se abre el asistente de factura para llenarla a mano; desde el celular
            // el formulario se llena en un computador de la empresa.
            if (!SiiPuente.EsADistancia)
            {
                // On the desktop the invoice wizard opens with the customer and the chosen method,
                // and the method returns here. Only a remote session goes on to the request and
                // polling below.
                var error = AbrirAsistenteFactura(
                    cliente.Rut, cliente.RazonSocial, cliente.Direccion, cliente.Id, _vrFactMedio, null, true);
                if (error != null) MostrarResultado(true, "No se pudo facturar", error, "", "");
                return;
            }
            VrFactOcupado = SiiPuente.EsADistancia ? "Pidiendo la factura… se abrirá en el SII, en un computador de la empresa, para emitirla allí." : "Llenando la factura en el SII… se abrirá una ventana del SII con esta venta.";
            try
            {
                // Unit prices are sent net of tax. For example, 1190 with an IvaRate of 0.19
                // becomes 1190 / 1.19 = 1000.00. A negative rate counts as 0, so the price is sent
                // unchanged. The date is today and the payment is always "contado".
                var solicitud = new SolicitudFactura(empresa, ciudad.ToUpperInvariant(), cliente.Rut, System.DateTime.Today, "contado",
                    Carro.Select(i => new LineaFactura(i.Codigo, i.Nombre, "", i.Cantidad,
                        UnidadSii(i.Unidad),
                        System.Math.Round(i.PrecioUnitario / (1 + System.Math.Max(0, i.IvaRate)), 2), i.DescuentoPct)).ToList());
                // The reference is created only while the field is empty, so a retry for the same
                // sale reuses the same value.
                if (_referenciaFacturaSii.Length == 0) _referenciaFacturaSii = Guid.NewGuid().ToString("N");
                var prep = await SiiPuente.Actual.LlenarFacturaAsync(solicitud, referencia: _referenciaFacturaSii);
                // When the customer had no real name (empty, or equal to the RUT), the receiver
                // name returned by the SII replaces it and the label is redrawn.
                if (prep.Receptor.Length > 0 && (cliente.RazonSocial.Length == 0 || cliente.RazonSocial == cliente.Rut))
                {
                    cliente.RazonSocial = prep.Receptor;
                    PintarClienteFactura();
                }
                // Storing the emission id and marking it pending lets DejarDeEsperarAsync cancel
                // it, and starts polling its state.
                EmisionSiiId = prep.EmisionId;
                FacturaSiiPendiente = true;
                IniciarSondeoEmisionSii();
            }
            catch (Exception e)
            {
                MostrarResultado(true, "El SII respondió", e.Message, "", "");
            }
            finally
            {
                // Runs on both success and failure, so the view never stays busy.
                VrFactOcupado = "";
            }
        }

        private void TrasEstadoEmisionRapida(EmisionFactura emision)
        {
            // Updates that arrive after the view has left Factura mode are ignored.
            if (!VrModoFactura) return;
            switch (emision.Estado)
            {
                case "emitida" when FacturaSiiEmitida:
                    // Si el empleado eligió medio de pago, con el monto correcto, registrar la venta de inmediato.
                    var sum = Math.Round(Carro.Sum(i => i.Subtotal));
                    // Both the cart total and the SII amount are rounded to whole units, and a gap
                    // of up to 2 is accepted. For example, SII 10000 against a cart of 10001.6
                    // (rounded to 10002) gives dif -2, and the sale is charged at once; a gap of 3
                    // asks the user to review.
                    var dif = Math.Round(emision.Monto - sum);
                    if (_vrFactMedio != null && Math.Abs(dif) <= 2 && Carro.Count > 0)
                    {
                        // Setting the authorization first makes PuedeCobrarFacturaRapida return
                        // true at once.
                        _vrFactCobroAutorizado = true;
                        RegistrarCobro(_vrFactMedio, null);
                    }
                    else
                    {
                        // The first argument is true only for an amount mismatch. With matching
                        // amounts but no method chosen, the message just asks the user to press
                        // «Cobrar».
                        var monto = Math.Abs(dif) > 2;
                        MostrarResultado(monto, "Factura N° " + emision.Folio + " emitida",
                            Math.Abs(dif) > 2
                                ? "El SII la emitió por $ " + emision.Monto.ToString("N0", Cl) + " y el carrito suma $ " + sum.ToString("N0", Cl) + ": revisa y presiona «Cobrar»."
                                : "Presiona «Cobrar» para registrar la venta con ese N° y su PDF.", "", "");
                    }
                    break;
                // A closed window and an expiry both discard the invoice and return to Boleta,
                // each with its own message. Other states are ignored.
                case "cerrada":
                case "vencida":
                    DescartarFacturaRapida(emision.Estado == "vencida"
                        ? "Pasó demasiado tiempo sin emitir la factura. La venta volvió a Boleta."
                        : "Se cerró la ventana del SII sin emitir la factura. La venta volvió a Boleta.");
                    break;
            }
        }

        /// <summary>true cuando el cobro puede seguir; si hay algo pendiente abre el aviso correspondiente.</summary>
        private bool PuedeCobrarFacturaRapida()
        {
            // Marks the charge as approved and reopens the charge dialog, so the second pass
            // returns true at the first check.
            void Autorizar() { _vrFactCobroAutorizado = true; AbrirCobrar(); }
            if (!VrModoFactura || _vrFactCobroAutorizado) return true;
            // Without a customer, the picker opens with AbrirCobrar as its continuation, so
            // charging resumes after the choice.
            if (_vrFactCliente == null) { AbrirClienteFactura(AbrirCobrar); return false; }
            // Without SII access, an invoice is charged with no SII checks.
            if (!ConSiiRapido()) return true;
            var total = Math.Round(Carro.Sum(i => i.Subtotal));
            if (FacturaSiiEmitida)
            {
                // _ultimoMontoEmision is the amount of the last emission, and the same tolerance
                // of 2 as in TrasEstadoEmisionRapida applies.
                var dif = _ultimoMontoEmision;
                // Comparamos contra el total redondeado como lo timbra el SII.
                var coincide = Math.Abs(Math.Round(dif - total)) <= 2;
                if (coincide) return true;
                Confirmar("Los montos no coinciden",
                    $"La factura N° {DocNumero} se emitió por $ {dif.ToString("N0", Cl)} y el carrito suma $ {total.ToString("N0", Cl)}.",
                    okTexto: "Cobrar igual", ok: () => Autorizar(), cancelTexto: "Revisar");
                return false;
            }
            if (FacturaSiiPendiente)
            {
                // OK keeps waiting and returns no action; cancel authorizes saving the sale
                // without a document number.
                Confirmar("La factura aún no se emite",
                    "Todavía no se detecta la emisión en el SII. Puedes esperar o guardar la venta sin N° de documento.",
                    okTexto: "Seguir esperando", ok: null,
                    cancelTexto: "Guardar sin N°", cancel: () => Autorizar());
                return false;
            }
            // The invoice is neither pending nor emitted here, so the user can fill it in now or
            // save without a number; the third button cancels.
            Confirmar("Falta emitir la factura en el SII",
                "Puedes llenarla en el SII ahora, o guardar la venta como factura sin N° de documento.",
                "Llenar en el SII", "Guardar sin N°",
                () => _ = LlenarFacturaRapida(),
                () => Autorizar(),
                "Cancelar");
            return false;
        }

        /// <summary>Venta ya registrada → PDF del SII, vuelta a modo boleta y texto del resultado.</summary>
        private string TrasGuardarFacturaRapida(long ventaId, MedioItem medio, double total)
        {
            var sii = GuardarPdfSii(ventaId);
            _ = DejarDeEsperarAsync();
            // DocNumero is copied before OlvidarFacturaSii empties it, so the result text still
            // names the folio.
            var nro = DocNumero;
            OlvidarFacturaSii();
            // Una venta a crédito (DEBE) no ofrece cambiar luego la forma de pago.
            _vrUltimaVentaFactura = medio.Nombre.Equals("DEBE", StringComparison.OrdinalIgnoreCase) ? 0 : ventaId;
            // A value of 0 for a DEBE sale makes CambiarMedioVentaFactura do nothing; the total is
            // kept for its result line.
            _vrUltimoTotalFactura = total;
            PasarABoleta();
            // For example, "Factura N° 1234. " followed by the SII notice, or "Factura sin N° de
            // documento. " when no folio was set.
            return (nro.Length > 0 ? "Factura N° " + nro + ". " : "Factura sin N° de documento. ") + sii.Trim();
        }

        /// <summary>Corrige cómo se registró el pago de la factura recién cobrada.</summary>
        [RelayCommand]
        private void CambiarMedioVentaFactura()
        {
            // Works only on the last invoice sale recorded by TrasGuardarFacturaRapida; 0 means
            // DEBE or no sale yet, and nothing happens.
            var ventaId = _vrUltimaVentaFactura;
            if (ventaId <= 0) return;
            PedirMedioFactura("Cambiar forma de pago", "Solo cambia cómo quedó registrado el pago en Gescom y en la caja.",
                m =>
                {
                    // «Debe» no es un medio de pago: para dejarla a deber se usa Consulta de Ventas.
                    if (m.Id <= 0) { MostrarResultado(true, "No se cambió la forma de pago", "Para dejarla debiendo, usa Consulta de Ventas.", ""); return; }
                    // Only a method with a positive id reaches VentaService. The result shows
                    // either the sale id and method or the error, and the change option stays
                    // available only after a success.
                    var err = VentaService.CambiarMedioPago(ventaId, m.Id, m.Nombre);
                    MostrarResultado(err != null, err == null ? "Forma de pago actualizada" : "No se cambió la forma de pago",
                        err ?? $"VENTA N° {ventaId} · {m.Nombre}", "$ " + _vrUltimoTotalFactura.ToString("N0", Cl));
                    VrResultadoPuedeCambiarMedio = err == null;
                });
        }
        #endregion

        // Mientras la factura se prepara o ya se emitió en el SII, la venta no se edita.
        public bool EdicionSiiBloqueada => ModoSii || FacturaSiiPendiente || FacturaSiiEmitida;
        /// <summary>
        /// These flags drive the regular sale form. Editing and payment methods lock while ModoSii
        /// is on or an invoice is pending or emitted, and preparing an invoice needs FACTURA with
        /// editing unlocked.
        /// </summary>
        public bool MostrarEstadoFacturaSii => FacturaSiiPendiente || FacturaSiiEmitida;
        public bool PuedePrepararFacturaSii => TipoSel == "FACTURA" && !EdicionSiiBloqueada;
        /// <summary>
        /// A check needs a pending emission with a non-blank id to ask about.
        /// </summary>
        public bool PuedeComprobarFacturaSii => FacturaSiiPendiente && !string.IsNullOrWhiteSpace(EmisionSiiId);
        public bool MediosSiiHabilitados => MediosHabilitados && !EdicionSiiBloqueada;
    }
}
