using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class VentasViewModel
    {
        [RelayCommand]
        private async System.Threading.Tasks.Task PrepararFacturaSii()
        {
            // Re-entry guard: a second press while a preparation is running, or while the sale is
            // being saved, is ignored. The flag is always cleared in finally, so an early return
            // or an exception never leaves the command stuck.
            if (!PuedePrepararFacturaSii || _guardando || _preparandoFacturaSii) return;
            _preparandoFacturaSii = true;
            // The status starts as an error so that every early validation return below shows its
            // message as an error; it only turns non-error after the bridge reports the invoice as
            // opened.
            EstadoFacturaSiiEsError = true;
            try
            {
                if (Carro.Count == 0) { EstadoFacturaSii = "Agrega productos antes de preparar la factura en el SII."; return; }
                if (string.IsNullOrWhiteSpace(Rut)) { EstadoFacturaSii = "Indica el RUT del cliente antes de preparar la factura."; return; }
                if (IdCliente <= 0) { EstadoFacturaSii = "Selecciona un cliente del maestro antes de preparar la factura."; return; }
                {
                    // Without a remote bridge the local wizard handles everything and its message
                    // (or "" when it opened) replaces the status. The bridge path below is taken
                    // only when the bridge runs on another company computer.
                    if (!PrivoRix.Services.SiiPuente.EsADistancia)
                    {
                        var nl = AbrirAsistenteFactura(Rut.Trim(), RazonSocial, Direccion, IdCliente, MedioSel, _abonos, false);
                        EstadoFacturaSii = nl ?? "";
                        return;
                    }
                    string emp, ciu;
                    Dictionary<string, object> e;
                    // Only the configuration row with id 1 is read. A missing row or null columns
                    // become "", which then fails the checks that follow, so the request is never
                    // sent without an issuer RUT and city.
                    using (var con = Db.Open()) e = Db.Query(con, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
                    emp = e != null ? Convert.ToString(e["rut"]) ?? "" : "";
                    ciu = e != null ? Convert.ToString(e["ciudad_sii"]) ?? "" : "";
                    if (string.IsNullOrWhiteSpace(emp)) { EstadoFacturaSii = "Falta el RUT de la empresa en Parámetros → Empresa."; return; }
                    if (string.IsNullOrWhiteSpace(ciu)) { EstadoFacturaSii = "Indica la Ciudad para emisión SII en Parámetros → Empresa."; return; }

                    var puente = PrivoRix.Services.SiiPuente.Actual;
                    EstadoFacturaSii = puente.ADistancia ? "Pidiendo a un computador de la empresa que prepare la factura en el SII…"
                                                        : "Comprobando la sesión y preparando la factura en el SII…";
                    // Both the start-up and the status check must report Disponible before the
                    // session is looked at. Remotely the relay status is asked for; locally the
                    // real SII session is tested.
                    var init = await puente.AsegurarInicioAsync();
                    var est = puente.ADistancia ? await puente.ConsultarEstadoAsync() : await puente.ComprobarSesionRealAsync();
                    if (!init.Disponible || !est.Disponible)
                        throw new InvalidOperationException(puente.ADistancia
                            ? (init.Mensaje.Length > 0 ? init.Mensaje : "No hay ningún computador con el puente SII encendido.")
                            : "El puente SII no está disponible. Ábrelo desde Impuestos → Configuración SII.");
                    if (!est.SesionActiva)
                        throw new InvalidOperationException(puente.ADistancia
                            ? (est.Mensaje.Length > 0 ? est.Mensaje : "El computador con puente no tiene una sesión del SII activa.")
                            : "No hay una sesión SII activa. Iníciala desde Impuestos → Configuración SII.");

                    // The reference is created once and kept until LimpiarEstadoFacturaSii clears
                    // it, so retrying after a failure sends the same reference to the bridge
                    // rather than a new one.
                    if (_referenciaFacturaSii.Length == 0) _referenciaFacturaSii = Guid.NewGuid().ToString("N");
                    var solicitud = new PrivoRix.Services.SiiBridge.SolicitudFactura(
                        emp.Trim(), ciu.Trim().ToUpperInvariant(), Rut.Trim(), DateTime.Today, FormaPagoSii(),
                        Carro.Select(i => new PrivoRix.Services.SiiBridge.LineaFactura(
                            i.Codigo, i.Nombre, i.Detalle, i.Cantidad, UnidadSii(i.Unidad),
                            Math.Round(i.PrecioUnitario / (1.0 + Math.Max(0.0, i.IvaRate)), 2), i.DescuentoPct)).ToList());
                    // Progress text from the bridge is written straight into the status while the
                    // form is filled.
                    var preparada = await puente.LlenarFacturaAsync(solicitud, default, _referenciaFacturaSii,
                        new AvanceDirecto(t => EstadoFacturaSii = t));
                    // The emission id must be set before polling starts, because every poll
                    // queries it.
                    EmisionSiiId = preparada.EmisionId;
                    FacturaSiiPendiente = true;
                    IniciarSondeoEmisionSii();
                    EstadoFacturaSiiEsError = false;

                    // The receptor name comes from the SII when it returns one; otherwise the RUT
                    // typed in the sale is shown.
                    var receptor = string.IsNullOrWhiteSpace(preparada.Receptor) ? Rut : preparada.Receptor;
                    var equipo = puente.ADistancia ? PrivoRix.Services.SiiRemoto.EquipoDeEmision(preparada.EmisionId) : "";
                    EstadoFacturaSii = puente.ADistancia
                        ? $"Factura abierta en el SII para {receptor}, en {(equipo.Length > 0 ? "«" + equipo + "»" : "el computador")}. " +
                          "Revísala y pulsa Emitir en ese computador: el folio llega aquí solo."
                        : "Factura abierta en el SII para " + receptor +
                          (preparada.Sucursal.Length > 0 ? ", desde " + preparada.Sucursal : "") +
                          ". Revísala y pulsa Emitir allá: al emitirse, la venta se guarda y se imprime sola." +
                          (preparada.SucursalNoEncontrada
                              ? " Ojo: la sucursal configurada en Impuestos → Configuración SII no existe en el SII; revisa la «Dirección» antes de emitir."
                              : "");
                }
            }
            catch (Exception ex)
            {
                EstadoFacturaSiiEsError = true;
                EstadoFacturaSii = "No se pudo preparar la factura: " + ex.Message;
            }
            finally { _preparandoFacturaSii = false; }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task ComprobarEmisionFacturaSii()
        {
            // This runs both from the button and from the polling timer, so the guard property is
            // checked on every tick.
            if (!PuedeComprobarFacturaSii) return;
            EstadoFacturaSiiEsError = false;
            EstadoFacturaSii = "Consultando la emisión en el SII…";
            try
            {
                var em = await PrivoRix.Services.SiiPuente.Actual.ConsultarEmisionAsync(EmisionSiiId);
                switch (em.Estado)
                {
                    case "esperando":
                        EstadoFacturaSii = "Aún no se detecta la emisión. Revisa la factura en la ventana del SII y vuelve a comprobar.";
                        break;
                    case "emitida":
                        // An "emitida" state that has no folio gives the caller nothing to save,
                        // so it is handled as an invalid answer.
                        if (string.IsNullOrWhiteSpace(em.Folio)) goto default;
                        // El folio y el PDF llegan al instante: el PDF queda LISTO para imprimirse al pulsar guardar.
                        DocNumero = em.Folio;
                        _siiPdf = em.Pdf;
                        SiiArchivo = "Factura_" + em.Folio + ".pdf";
                        // Each field here is set before FacturaSiiPendiente turns false, and that
                        // flag is what stops the polling loop in SondearEmisionSii.
                        _ultimoMontoEmision = em.Monto;
                        FacturaSiiPendiente = false;
                        FacturaSiiEmitida = true;
                        if (VrModoFactura) { TrasEstadoEmisionRapida(em); break; }
                        // The difference is rounded to whole pesos. A tolerance of ±2 absorbs the
                        // decimals in the SII total. Example: SII 11900.4 against cart 11899 gives
                        // 1, so the sale saves and prints with no question asked.
                        var diferencia = Math.Round(em.Monto - Carro.Sum(i => i.Subtotal));
                        EstadoFacturaSiiEsError = Math.Abs(diferencia) > 2;
                        if (Math.Abs(diferencia) <= 2)
                        {
                            // Sobras de redondeo (el SII manda el total con decimales): cuadra solo, sin seguir preguntando.
                            EstadoFacturaSii = "Factura N° " + em.Folio + " emitida: guardando la venta…";
                            await Finalizar();                               // guarda + imprime el PDF solo
                        }
                        else
                        {
                            // This branch only runs when |diferencia| > 2, so the zero and
                            // within-2 texts below are never selected here.
                            EstadoFacturaSii = em.Pdf == null
                                ? "Factura N° " + em.Folio + " emitida. El SII aún no entregó su PDF; " +
                                  "puedes guardar y adjuntarlo después desde Consulta de Ventas."
                                : diferencia == 0
                                    ? "Factura N° " + em.Folio + " emitida y PDF oficial adjunto. Guarda la venta."
                                    : Math.Abs(diferencia) <= 2
                                        ? $"Factura N° {em.Folio} emitida y PDF oficial adjunto. " +
                                          $"Diferencia de ${Math.Abs(diferencia):N0} por redondeo; guarda la venta."
                                        : $"Factura N° {em.Folio} emitida, pero el total SII difiere en " +
                                          $"${Math.Abs(diferencia):N0}. Revisa antes de guardar.";
                        }
                        break;
                    case "cerrada":
                        // "cerrada" and "vencida" are final states, so the timer stops here even
                        // though FacturaSiiPendiente stays true, which leaves Cancelar available.
                        DetenerSondeoEmisionSii();
                        if (VrModoFactura) { TrasEstadoEmisionRapida(em); break; }
                        EstadoFacturaSiiEsError = true;
                        EstadoFacturaSii = "La ventana SII se cerró sin detectar una factura nueva. " +
                                           "Puedes cancelar el seguimiento y corregir la venta.";
                        break;
                    case "vencida":
                        DetenerSondeoEmisionSii();
                        if (VrModoFactura) { TrasEstadoEmisionRapida(em); break; }
                        EstadoFacturaSiiEsError = true;
                        EstadoFacturaSii = "Se agotó la espera de la emisión. " +
                                           "Puedes cancelar el seguimiento y comprobar el folio manualmente.";
                        break;
                    default:
                        EstadoFacturaSiiEsError = true;
                        EstadoFacturaSii = string.IsNullOrWhiteSpace(em.Mensaje)
                            ? "El SII no entregó una emisión válida todavía."
                            : "El SII informó: " + em.Mensaje;
                        break;
                }
            }
            catch (Exception ex)
            {
                EstadoFacturaSiiEsError = true;
                EstadoFacturaSii = "No se pudo comprobar la emisión: " + ex.Message;
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task CancelarPreparacionFacturaSii()
        {
            if (!FacturaSiiPendiente) return;
            // Any failure from the remote cancel is ignored: local tracking is always cleared, and
            // the SII window itself is left as it is.
            try { await PrivoRix.Services.SiiPuente.Actual.CancelarEmisionAsync(EmisionSiiId); } catch { }
            LimpiarEstadoFacturaSii();
            EstadoEsError = false;
            Estado = "Se dejó de seguir la factura. La ventana del SII no se modifica; puedes corregir la venta local.";
        }

        string AbrirAsistenteFactura(string rut, string razonSocial, string direccion,
                                     long idCliente, MedioItem medio, PrivoRix.Services.AbonosVenta abonos,
                                     bool rapida)
        {
            if (Carro.Count == 0) return "Agrega productos antes de facturar.";
            // Issuer data and pre-emission warnings are checked before anything is built, so a
            // returned message means no wizard and no draft were created.
            var (err, emp, ciu) = PrivoRix.Services.EmisionFacturas.DatosEmisor();
            if (err != null) return err;  // falta RUT de empresa
            var aviso = PrivoRix.Services.EmisionFacturas.AntesDeEmitir();
            if (aviso != null) return aviso;

            // Abonos are detected by reference to the special abono medium and not by name.
            var conAbonos = medio != null && ReferenceEquals(medio, _medioAbono);
            var formaPago = medio?.Nombre ?? "DEBE";            // crédito por defecto
            var medioId = medio is { Id: > 0 } m && !conAbonos ? m.Id : (long?)null;  // con abonos reales va por Abonos
            // Puente linea→original para marcar lo guardado y poder emitir el resto después.
            var deLaVenta = new Dictionary<PrivoRix.Services.LineaFacturaSii, ItemCarro>();
            // Every line produced keeps a link to its cart item, so that parts saved later in
            // AlGuardarParte can be taken out of the cart.
            var lineas = Carro.Select(i =>
            {
                var linea = PrivoRix.Services.LineaFacturaSii.DesdeVenta(
                    i.ProductoId, i.Codigo, i.Nombre,
                    i.Detalle.Trim() == i.Nombre.Trim() ? "" : i.Detalle.Trim(),
                    i.Unidad, i.Cantidad, i.PrecioUnitario, i.DescuentoPct, i.IvaRate <= 0);
                deLaVenta[linea] = i;
                return linea;
            }).ToList();
            // A sale with abonos cannot be split over several invoices, so a line split that
            // yields more than one part is rejected before the wizard opens.
            if (conAbonos && PrivoRix.Services.EmisionFacturas.Partes(lineas, 0).Count > 1)
                return $"Con abonos (pago mixto) la venta debe caber en una sola factura del SII ({MaxLineasSii} líneas " +
                       "y 17 renglones impresos; los nombres largos ocupan renglones). Cobra con un solo " +
                       "medio o divide la venta.";
            var receptor = PrivoRix.Services.EmisionFacturas.ReceptorDeCliente(idCliente, rut, razonSocial, direccion);
            var datos = new PrivoRix.Services.EmisionFacturas.DatosVenta(
                idCliente, receptor.RazonSocial.Length > 0 ? receptor.RazonSocial : razonSocial, rut,
                medioId, formaPago,
                FormaWeb ? Atencion : "", DetalleAdicional,
                conAbonos ? abonos : null,
                ListaPrecioVenta,
                PuntosSocio?.ClienteId ?? 0L,
                conAbonos && abonos != null ? abonos.Puntos : 0L);

            // The draft is saved before the wizard opens. If the SII step fails, the sale can
            // still be restored.
            GuardarBorradorInterno("factura");   // red: la venta no se pierde si el SII falla
            AsistenteFactura = new FacturaSiiAsistenteViewModel(
                "Factura electrónica", emp, ciu, rut, receptor, lineas, true,
                facturas => PrivoRix.Services.EmisionFacturas.GuardarVentas(facturas, datos),
                (ventas, mensaje) =>
                {
                    AsistenteFactura = null;
                    SoltarBorrador();          // token definitivo: el .json y el botón Restaurar se van
                    LimpiarTrasFacturaEmitida(rapida);
                    if (rapida) MostrarResultado(titulo: "Factura emitida", doc: mensaje);
                    EstadoEsError = false;
                    Estado = mensaje;
                },
                () =>
                {
                    // FoliosGuardados is read before AsistenteFactura is set to null; in the
                    // reverse order it would always come out empty.
                    var guardados = AsistenteFactura?.FoliosGuardados ?? Array.Empty<string>();
                    AsistenteFactura = null;
                    if (guardados.Count == 0) return;
                    EstadoEsError = false;
                    Estado = (guardados.Count == 1
                                 ? "La factura N° " + guardados[0] + " quedó guardada."
                                 : "Las facturas N° " + string.Join(", ", guardados) + " quedaron guardadas.")
                             + (Carro.Count > 0
                                 ? " En la venta " + (Carro.Count == 1 ? "queda 1 producto" : $"quedan {Carro.Count} productos") +
                                   " por facturar: presiona facturar para seguir."
                                 : "");
                    if (rapida) MostrarResultado(titulo: "Factura guardada", doc: Estado);
                });
            // Each part is saved as soon as it is issued, so the parts already issued stay
            // recorded even if a later part fails.
            AsistenteFactura.GuardarCadaUna = true;
            // Parte facturada = sale de la venta: ya no se puede reemitir y el borrador refleja lo pendiente.
            AsistenteFactura.AlGuardarParte = f =>
            {
                // Only lines that came from this sale are removed. The draft is rewritten only
                // while items remain, so it always shows what is still to be invoiced.
                foreach (var l in f.Lineas)
                    if (deLaVenta.TryGetValue(l, out var item)) Carro.Remove(item);
                if (Carro.Count > 0) GuardarBorradorInterno("factura");
            };
            if (medio == null || conAbonos || medio.Nombre == "DEBE")
                AsistenteFactura.FormaPago = "Crédito";
            return null;
        }

        /// <summary>Lo que pasa tras emitir y guardar: en modo venta-rápida se olvida la factura
        /// SII y vuelve a boleta; después se limpia la venta para la siguiente.</summary>
        private void LimpiarTrasFacturaEmitida(bool rapida)
        {
            LimpiarEstadoFacturaSii();
            // In quick-sale mode the SII invoice is dropped and the document goes back to boleta
            // before the cart is cleared.
            if (rapida) { OlvidarFacturaSii(); PasarABoleta(); }
            // The web form is fully reset, while the counter form clears the customer and the cart
            // by hand.
            if (FormaWeb && !rapida) Resetear();
            else
            {
                Carro.Clear(); DocNumero = ""; ClienteSel = null;
                Rut = Direccion = RazonSocial = ""; IdCliente = 0;
                VolverADetallista();
                DesbloquearSii();           // tras la venta hay que poder facturar de nuevo
            }
            Refrescar();
        }

        /// <summary>Nombre de la unidad de nuestra tabla al de la tabla SII. El SII no conoce
        /// "UNIDS." ni "KILOS" (campo de 4 caracteres). Vacío = sin unidad.</summary>
        internal static string UnidadSii(string unidad)
        {
            var u = (unidad ?? "").Trim();
            // A "-" counts as no unit. Unknown units are cut to the 4-character SII field, for
            // example "METROS" becomes "METR".
            if (u.Length == 0 || u == "-") return "";
            return u.ToUpperInvariant() switch
            {
                "UNIDS." or "UNIDAD" or "UNIDADES" => "UN",
                "HORAS" => "HR",
                "KILOS" or "KILO" => "KG",
                "SERVICIO" => "Serv",
                "VARIAS" => "VR",
                _ => u.Length <= 4 ? u : u.Substring(0, 4),   // el campo es de 4 caracteres
            };
        }

        /// <summary>Forma de pago según el medio elegido: contado; sin medio, con abonos o
        /// con «DEBE», crédito.</summary>
        private string FormaPagoSii() =>
            MedioSel != null && !ReferenceEquals(MedioSel, _medioAbono) && MedioSel.Nombre != "DEBE"
                ? "contado" : "credito";

        private void LimpiarEstadoFacturaSii()
        {
            DetenerSondeoEmisionSii();
            FacturaSiiPendiente = false;
            FacturaSiiEmitida = false;
            EmisionSiiId = "";
            _referenciaFacturaSii = "";
            EstadoFacturaSii = "";
            EstadoFacturaSiiEsError = false;
        }

        private void IniciarSondeoEmisionSii()
        {
            // The timer is created once and its interval is fixed at creation time, so later
            // switching between local and remote does not change the interval.
            _sondeoEmisionSii ??= new Avalonia.Threading.DispatcherTimer
            {
                // A distancia cada comprobación cruza el relé: se espacia un poco para no saturarlo.
                Interval = TimeSpan.FromSeconds(PrivoRix.Services.SiiPuente.EsADistancia ? 4 : 2)
            };
            // Unhooking before hooking keeps a single handler attached even when polling is
            // restarted several times.
            _sondeoEmisionSii.Tick -= SondearEmisionSii;
            _sondeoEmisionSii.Tick += SondearEmisionSii;
            _sondeoEmisionSii.Start();
        }

        private void DetenerSondeoEmisionSii() => _sondeoEmisionSii?.Stop();

        private async void SondearEmisionSii(object sender, EventArgs e)
        {
            // async void tick handler: the flag stops overlapping checks when a query takes longer
            // than the interval. Polling stops on its own once nothing is pending.
            if (_sondeandoEmisionSii || !FacturaSiiPendiente) return;
            _sondeandoEmisionSii = true;
            try { await ComprobarEmisionFacturaSii(); }
            finally
            {
                _sondeandoEmisionSii = false;
                if (!FacturaSiiPendiente) DetenerSondeoEmisionSii();
            }
        }

        /// <summary>Bandeja 1: el archivo importado toma la misma posición visual del chip SMART.</summary>
        public string ChipSiiTexto => "Factura SII: " + SiiArchivo;

        /// <summary>+ con el permiso y la edición desbloqueada.</summary>
        public bool PuedeAgregarProducto => PuedeCrearProducto && !EdicionSiiBloqueada;
        public bool PuedeImportarSii => !EdicionSiiBloqueada;
        public string PlaceholderBuscador => EdicionSiiBloqueada
            ? "Factura SII importada · Limpiar para editar"
            : "Buscar producto o código";

        /// <summary>
        /// Created lazily on first access, and reused until DesbloquearSii clears it.
        /// </summary>
        public SmartMatchSii SmartMatch => _smartMatch ??= new SmartMatchSii
        {
            Buscador = SmartMatchSii.BuscarComoVentas,
            AlAplicar = AplicarAlCarro,
        };

        [RelayCommand]
        private async System.Threading.Tasks.Task ImportarFacturaSii()
        {
            if (EdicionSiiBloqueada || HayModalAbierto) return;
            var path = await PrivoRix.Services.Plataforma.ElegirArchivo.Invoke("Importar Factura SII (PDF)", "pdf");
            if (string.IsNullOrEmpty(path)) return;
            byte[] datos;
            try { datos = System.IO.File.ReadAllBytes(path); }
            catch (Exception ex) { AvisoSii("No se pudo leer el PDF: " + ex.Message); return; }
            ImportarFacturaSii(System.IO.Path.GetFileName(path), datos);
        }

        /// <summary>Importa el PDF de una factura SII: pasa el documento a FACTURA y toma folio y cliente.
        /// Devuelve el aviso si no se pudo; null si se importó.</summary>
        public string ImportarFacturaSii(string nombreArchivo, byte[] datos)
        {
            if (EdicionSiiBloqueada)
                return "Hay una factura SII abierta o emitida en esta venta.";
            var err = SmartMatchSii.LeerFactura(datos, out var f);
            if (err != null || f == null) return AvisoSii(err ?? "No se pudo leer el PDF.");
            _siiPdf = datos;
            SiiArchivo = string.IsNullOrWhiteSpace(nombreArchivo) ? "factura.pdf" : nombreArchivo.Trim();
            // While this flag is set, the TipoSel change is marked as coming from the import. It
            // is reset in finally so a failure cannot leave it on.
            _siiImportando = true;
            try
            {
                if (TipoSel != "FACTURA") TipoSel = "FACTURA";
            }
            finally { _siiImportando = false; }
            if (f.Folio.Length > 0) DocNumero = f.Folio;
            if (f.RutCliente.Length > 0) Rut = f.RutCliente;
            if (f.NombreCliente.Length > 0) RazonSocial = f.NombreCliente;
            if (f.DireccionCliente.Length > 0) Direccion = f.DireccionCliente;
            // Cliente por RUT: lo exacto manda. Si no existe en el maestro, EP-D abre la
            // ficha SMART en ALTA con los datos leídos: al cerrarse (guarde o cancele) sigue
            // la detección de productos que queda diferida aquí.
            bool abrirNuevoCliente = false;
            // A customer found by RUT replaces the name and address read from the PDF, and the
            // stored RUT is used only when it is not empty.
            if (f.RutCliente.Length > 0)
            {
                var cliente = ClientePorRut(f.RutCliente);
                if (cliente != null)
                {
                    IdCliente = cliente.Id;
                    if (cliente.RazonSocial.Length > 0) RazonSocial = cliente.RazonSocial;
                    if (cliente.Direccion.Length > 0) Direccion = cliente.Direccion;
                    Rut = cliente.Rut.Length > 0 ? cliente.Rut : f.RutCliente;
                }
                else abrirNuevoCliente = true;
            }
            if (abrirNuevoCliente)
            {
                var ficha = new PrivoRix.Services.FichaCliente
                {
                    Rut = PrivoRix.Services.FacturaSiiParser.RutLimpio(f.RutCliente),
                    RazonSocial = f.NombreCliente, Direccion = f.DireccionCliente, Giro = f.GiroCliente,
                };
                AbrirFichaCliente(ficha, false, PrivoRix.Services.ClienteSii.RutValido(ficha.Rut), null);
                // When the customer is new, applying the products waits until the customer card
                // closes, whether it was saved or cancelled.
                _alCerrarNuevoCliente = () => AplicarImportacion(f);
            }
            else AplicarImportacion(f);
            return null;
        }

        /// <summary>El aviso de validación SMART NO cambia de página ni abre el diff: en este programa
        /// los avisos de validación viven en el resultado central, no como modal.</summary>
        private string AvisoSii(string mensaje)
        {
            MostrarResultado(true, "Importar Factura SII", mensaje);
            return mensaje;
        }

        // Apply-aware: valida stock y, si alcanza, inserta las líneas en el carro; devuelve null
        // únicamente cuando se aplicó.
        string AplicarAlCarro(IReadOnlyList<SiiLinea> aplicar)
        {
            if (_validarStock)
            {
                // Quantities are summed per product across the imported lines plus the amount
                // already in the cart, and compared with stock. Only products that track inventory
                // are checked, and one shortage blocks the whole set.
                var conExceso = aplicar.GroupBy(l => l.Producto.Id)
                    .Where(g => g.First().Producto.ManejaInventario &&
                                g.Sum(l => l.Item.Cantidad) + Carro.Where(c => c.ProductoId == g.Key).Sum(c => c.Cantidad)
                                > g.First().Producto.Stock)
                    .Select(g => g.First().Producto.Nombre + " (stock " +
                                  g.First().Producto.Stock.ToString("0.##", Cl) + ")")
                    .ToList();
                if (conExceso.Count > 0)
                    return "⚠️ Stock insuficiente: " + string.Join(", ", conExceso) + ".";
            }

            foreach (var l in aplicar)
            {
                var p = l.Producto;
                // El SII trae precios sin IVA: el carro los lleva con IVA; sin precio, el vigente de la ficha.
                double conIva = SmartMatchSii.PrecioConIva(l.Item.Precio, _ivaRate);
                var item = new ItemCarro
                {
                    ProductoId = p.Id, Codigo = p.Codigo, Nombre = p.Nombre,
                    Cantidad = l.Item.Cantidad, PrecioUnitario = conIva > 0 ? conIva : Math.Round(p.PrecioVigente, MidpointRounding.AwayFromZero), Stock = p.Stock, Unidad = p.Unidad,
                    SinInventario = !p.ManejaInventario, IvaRate = _ivaRate,
                    // La cotización invita al matiz comercial de la línea (la marca se ve al instante en el título).
                    MostrarDetalle = EsCotizacion,
                };
                item.StockInsuficiente = AvisoStock;
                // Items are inserted at position 0, so the imported lines appear at the top of the
                // cart.
                Carro.Insert(0, item);   // arriba
            }
            EstadoEsError = false;
            Estado = "";             // el flujo de venta sigue; la confirmación es pasar a Registrar la venta
            return null;   // aplicado
        }

        /// <summary>
        /// Deshace por completo la importación SII (confirmado): el cliente aplicado, el N° Doc
        /// dejado por la sugerencia y los productos que la importación cargó al carro. Al cancelar
        /// la confirmación no pasa nada.
        /// </summary>
        [RelayCommand]
        private void QuitarImportacionSii()
        {
            if (!ModoSii) return;
            Confirmar(
                "Quitar importación",
                "Se quitará la factura importada: el cliente, el N° Doc, el detalle y los productos que cargó " +
                "en la venta. ¿Continuar?",
                "Sí, quitar", "Cancelar",
                () => Limpiar());
        }

        /// <summary>Quita el modo importado y lo pendiente de la factura SII: la edición vuelve a quedar libre.</summary>
        private void DesbloquearSii()
        {
            ModoSii = false;
            _siiPdf = null;
            SiiArchivo = "";
            _smartMatch?.Limpiar();           // borrador SMART integrado
            _alCerrarNuevoCliente = null;     // EP-D: una ficha a medias no flota en la siguiente venta
            LimpiarEstadoFacturaSii();
        }

        /// <summary>Al guardar una venta: el PDF de Factura SII importado se adjunta automáticamente.
        /// Devuelve " Factura SII adjunta." / un aviso si no se pudo adjuntar; "" si no había PDF.</summary>
        private string GuardarPdfSii(long ventaId)
        {
            if (_siiPdf is null) return "";
            // The PDF is taken and cleared before the attach attempt, so it is attached at most
            // once even when the attempt fails.
            var pdf = _siiPdf;
            var nombre = SiiArchivo;
            _siiPdf = null;
            var err = FacturaAdjunta.Guardar(ventaId, nombre, pdf, true);
            return err != null ? " La factura NO se adjuntó (" + err + "); súbela desde Consulta Venta." : " Factura SII adjunta.";
        }

        /// <summary>Imprime la factura recién guardada según el medio elegido en parámetros (Parámetros → Impresión).
        /// La térmica y la carta salen solas; si no, se pregunta.</summary>
        private void ImprimirFacturaTrasVenta(long ventaId, string folio)
        {
            // En el teléfono se muestra el comprobante de la venta.
            if (PrivoRix.Services.Plataforma.EsTelefono)
            {
                PrivoRix.Services.Plataforma.MostrarVoucherVenta(ventaId);
                return;
            }
            // A failure while downloading the issued document is shown, but printing still carries
            // on with the configured medium.
            var fBorr = PrivoRix.Services.ImpresionFactura.BajarEmitida(ventaId, folio);
            if (fBorr != null) { EstadoEsError = true; Estado = fBorr; }
            var medio = PrivoRix.Services.ImpresionAjustes.MedioDe("factura");
            // The task is not awaited, so thermal printing runs outside the calling flow.
            if (medio == "termica") { FacturaTermicaAsync(ventaId); return; }      // fire-and-forget (afuera del candado)
            if (medio == "carta")   { FacturaCarta(ventaId, folio); return; }
            var num = folio.Trim().Length > 0 ? " N° " + folio.Trim() : "";
            // No imprimir: la factura queda SOLO guardada en Consulta de Ventas (imprímela después,
            // como cualquier documento del SII). Descargar PDF la baja a su carpeta FIJA.
            Confirmar("Imprimir factura", "La factura" + num + " quedó guardada. ¿Cómo quieres imprimirla?",
                      $"Térmica {PrivoRix.Services.ImpresionAjustes.PapelMm} mm", "Carta",
                      () => FacturaTermicaAsync(ventaId),
                      () => FacturaCarta(ventaId, folio),
                      "No imprimir",
                      "Descargar PDF", () => FacturaDescargar(ventaId, folio));
        }

        private void FacturaDescargar(long ventaId, string folio)
        {
            var (ruta, errDescarga) = PrivoRix.Services.ImpresionFactura.DescargarPdf(ventaId, folio);
            EstadoEsError = ruta == null;
            Estado = ruta != null ? "Factura descargada en " + PrivoRix.Services.Carpetas.ParaMostrar(ruta)
                                  : (errDescarga ?? "No se pudo descargar la factura.");
        }

        /// <summary>Térmica directa de la factura recién guardada.</summary>
        private async System.Threading.Tasks.Task FacturaTermicaAsync(long ventaId)
        {
            // Imprime → si falla (cajón no conectado/apagado…) cae al voucher en pantalla:
            // así NUNCA se pierde el comprobante de una venta ya paga.
            var errT = await PrivoRix.Services.ImpresionFactura.TermicaAsync(ventaId);
            // On a print error the error is shown and the on-screen voucher is displayed as a
            // fallback.
            if (errT == null) return;  // impreso
            EstadoEsError = true; Estado = errT;
            PrivoRix.Services.Plataforma.MostrarVoucherVenta(ventaId);  // respaldo: un cobrado no queda sin comprobante
        }

        private void FacturaCarta(long ventaId, string folio)
        {
            var errC = PrivoRix.Services.ImpresionFactura.Carta(ventaId, folio);
            if (errC != null) { EstadoEsError = true; Estado = errC; return; }
        }

        /// <summary>True si hay más de una lista de precio: solo entonces se muestra el selector.</summary>
        public bool HayListasPrecio => ListasPrecio.Count > 1;
    }
}
