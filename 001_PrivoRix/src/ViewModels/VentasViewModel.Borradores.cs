using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    public partial class VentasViewModel : ViewModelBase, IRefrescable
    {
        public bool HayEstadoBoletaSii => EstadoBoletaSii.Length > 0;

        /// <summary>
        /// La boleta por la que se está cobrando sale del SII, no del voucher común.
        /// </summary>
        private static bool PapelPorBoletaSii(string tipoDocumento) => BoletaSii.SeHaceCargo(tipoDocumento);

        /// <summary>
        /// Cierra el aviso de la boleta del SII.
        /// </summary>
        [RelayCommand]
        private void CerrarEstadoBoletaSii() => EstadoBoletaSii = "";

        /// <summary>
        /// Ver en pantalla la boleta del SII de la venta del aviso.
        /// </summary>
        [RelayCommand]
        private async Task VerBoletaSii()
        {
            // Zero or negative means no sale has been recorded for the notice yet, so there is
            // nothing to show.
            if (_avisoBoletaVenta <= 0) return;
            string? fallo = await BoletaTermica.VerAsync(_avisoBoletaVenta, _avisoBoletaMotivo,
                $"Boleta venta {_avisoBoletaVenta}");
            // A null result means the receipt was shown; any text is the failure and replaces the
            // notice as an error.
            if (fallo != null) { EstadoBoletaSiiEsError = true; EstadoBoletaSii = fallo; }
        }

        private void EmitirBoletaSiiTrasCobro(long ventaId, string tipoDocumento)
        {
            // Document types the SII receipt does not cover keep the usual voucher flow, and
            // nothing is shown here.
            if (!PapelPorBoletaSii(tipoDocumento)) return;

            // Venta que queda debiendo: la boleta no se emite aún, sale cuando la paguen.
            if (DocumentoPendiente.EnVentasDebe)
            {
                using var c = Db.Open();
                // Only a sale whose stored payment state is exactly "DEBE" defers the receipt; any
                // other state, or a missing row (null), falls through to normal issuing.
                if (Db.Scalar<string>(c, "SELECT estado_pago FROM ventas WHERE id = $id",
                        ("$id", ventaId)) == "DEBE")
                {
                    // The receipt is left marked as pending for this sale and only the voucher is
                    // shown now; the return skips the background issuing below.
                    DocumentoPendiente.Marcar(c, ventaId);
                    Services.Plataforma.MostrarVoucherVenta(ventaId);
                    EstadoBoletaSiiEsError = false;
                    PuedeVerBoletaSii = false;
                    EstadoBoletaSii = $"Venta N° {ventaId}: la boleta queda por emitir y sale cuando el cliente pague (según cómo pague).";
                    return;
                }
            }

            // El voucher no se imprime acá: primero se emite.
            EstadoBoletaSiiEsError = false;
            PuedeVerBoletaSii = false;
            EstadoBoletaSii = $"Emitiendo en el SII la boleta de la venta N° {ventaId}…";
            // The last argument prints the plain sale voucher; the result callback updates the
            // notice and the open result panel, so it must run where bound properties may be set.
            BoletaSii.EmitirEnSegundoPlano(ventaId, tipoDocumento, r =>
            {
                // A card payment result ends here without recording the sale for "view receipt",
                // so the view button stays off and no earlier notice target is overwritten.
                if (r.PorTarjeta)
                {
                    EstadoBoletaSiiEsError = false;
                    PuedeVerBoletaSii = false;
                    EstadoBoletaSii = $"Venta N° {ventaId}: {r.Mensaje}";
                    return;
                }
                EstadoBoletaSiiEsError = !r.Ok;
                _avisoBoletaVenta = ventaId;
                _avisoBoletaMotivo = r.Ok ? null : r.Mensaje;
                // The receipt can be viewed when it was issued, or when the result is certain and
                // a sample receipt is printed on failure; an uncertain result never offers the
                // view, since nothing definite exists to show.
                PuedeVerBoletaSii = r.Ok
                    || !r.Incierta && BoletaSii.BorradorSiNoEmite;
                EstadoBoletaSii = r.Ok
                    ? $"Venta N° {ventaId}: {r.Mensaje}"
                    : $"Venta N° {ventaId}: la boleta del SII NO se emitió. {r.Mensaje}" +
                      (r.Incierta ? ""
                       : r.Reintentable ? (r.Mensaje.Contains("cola") ? "" : " Quedó en cola: se emite sola cuando vuelva la conexión con el SII.")
                       : BoletaSii.BorradorSiNoEmite ? " Salió la boleta de muestra."
                       : " Emítela desde Consulta de Ventas → «Emitir boleta SII».");

                // Solo se anota en el resultado si el que está abierto es el de esta venta.
                if (VrResultadoAbierto && VrResultadoDoc == $"VENTA N° {ventaId}")
                    VrResultadoDetalle += "\n" + (r.Ok ? r.Mensaje : "Boleta SII pendiente: " + r.Mensaje);
            },
            _ => Services.Plataforma.MostrarVoucherVenta(ventaId));
        }

        public string BorradoresTexto => BorradoresN == 0 ? "Borradores" : $"Borradores ({BorradoresN})";
        public bool SinBorradores => Borradores.Count == 0;

        /// <summary>
        /// Lo que hoy describe la venta a medio armar.
        /// </summary>
        private BorradoresVenta.Datos DatosDeLaVenta() => new(
            TipoSel,
            IdCliente, Rut, RazonSocial, Direccion,
            DocNumero, Atencion, DetalleAdicional, Condiciones, ValidezDoc,
            ListaPrecioSel?.Id ?? 0L,
            MedioSel?.Id ?? 0L, MedioSel?.Nombre ?? "",
            VrModoFactura, _vrFactCliente?.Id ?? 0L,
            Carro.Reverse().Select(i => new BorradoresVenta.Linea(
                i.ProductoId, i.Codigo, i.Nombre, i.Cantidad, i.PrecioUnitario,
                i.DescuentoPct, i.Detalle, i.CantidadFija)).ToList());

        /// <summary>
        /// Guarda la venta a medio armar. Guarda lo ya elegido; si el RUT está escrito en el
        /// buscador de cliente, eso no se guarda (no hay selección hecha).
        /// Devuelve si se guardó de verdad.
        /// </summary>
        private bool GuardarBorradorInterno(string origen)
        {
            // An empty cart is never saved and reports false.
            if (Carro.Count == 0) return false;
            try
            {
                var datos = DatosDeLaVenta();
                // Sin razón social escrita, se guarda la del receptor de la factura.
                if (datos.RazonSocial.Trim().Length == 0 && _vrFactCliente != null)
                    datos = datos with { RazonSocial = _vrFactCliente.RazonSocial, Rut = _vrFactCliente.Rut };
                // The saved total is quantity × unit price less discount, e.g. 3 × 1000 at 10%
                // gives 2700; it is not rounded here.
                _borradorId = BorradoresVenta.Guardar(_borradorId, datos,
                    Carro.Sum(i => i.Cantidad * i.PrecioUnitario * (1 - i.DescuentoPct / 100.0)), origen);
                BorradoresN = BorradoresVenta.Cuantos();
                return true;
            }
            catch (Exception ex) { Bitacora.Escribir("Ventas.GuardarBorrador", ex); return false; }
        }

        [RelayCommand]
        private void GuardarBorrador()
        {
            if (Carro.Count == 0) { EstadoEsError = true; Estado = "Agrega productos antes de guardar un borrador."; return; }
            bool ok = GuardarBorradorInterno("manual");
            EstadoEsError = !ok;
            Estado = ok ? "Borrador guardado en este equipo. Lo encuentras en «Borradores»."
                        : "No se pudo guardar el borrador.";
        }

        /// <summary>Suelta el borrador de la venta en curso.</summary>
        private void SoltarBorrador()
        {
            if (_borradorId <= 0) return;
            BorradoresVenta.Borrar(_borradorId);
            _borradorId = 0;
            BorradoresN = BorradoresVenta.Cuantos();
        }

        [RelayCommand]
        private void AbrirBorradores()
        {
            BorradoresEstado = ""; BorradoresEstadoEsError = false;
            PintarBorradores();
            BorradoresAbierto = true;
        }

        private void PintarBorradores()
        {
            Borradores.Clear();
            try
            {
                foreach (var b in BorradoresVenta.Lista())
                    Borradores.Add(new BorradorFila(b));
            }
            catch (Exception ex) { BorradoresEstadoEsError = true; BorradoresEstado = "No se pudieron leer los borradores: " + ex.Message; }

            // The count comes from the rows shown; after a read error it is zero.
            BorradoresN = Borradores.Count;
            OnPropertyChanged(nameof(SinBorradores));
        }

        [RelayCommand]
        private void CerrarBorradores() => BorradoresAbierto = false;

        [RelayCommand]
        private void EliminarBorrador(BorradorFila? f)
        {
            if (f == null) return;
            BorradoresVenta.Borrar(f.B.Id);
            // Deleting the draft of the open sale unlinks it, so the next save creates a new
            // draft.
            if (_borradorId == f.B.Id) _borradorId = 0;
            PintarBorradores();
            BorradoresEstadoEsError = false;
            BorradoresEstado = "Borrador del " + f.Fecha + " eliminado.";
        }

        [RelayCommand]
        private void RecuperarBorrador(BorradorFila? f)
        {
            if (f == null) return;
            // Si no se puede dejar la venta actual, el aviso queda en el modal.
            if (!PuedeCambiarDeVenta())
            {
                BorradoresEstadoEsError = true;
                BorradoresEstado = Estado;
                return;
            }

            // Si la venta actual ya trae algo, no se pisa: se abre una pestaña nueva.
            if (Carro.Count > 0)
            {
                if (!PuedeAgregarPestana)
                {
                    BorradoresEstadoEsError = true;
                    BorradoresEstado = "Hay demasiadas ventas abiertas: cierra una pestaña y vuelve a intentar.";
                    return;
                }
                NuevaPestana();
            }

            var d = f.B.Datos;
            int saltados = 0;

            // While this flag is set, property changes made by the restore can be told apart from
            // user edits; finally always clears it, even on error.
            _restaurandoVenta = true;
            try
            {
                Carro.Clear();
                LimpiarPuntos();
                Buscar = "";

                // Se prefiere la lista con que se armó; si ya no existe, la que está elegida
                // y, en su defecto, la primera.
                if (ListasPrecio.Count > 0)
                    ListaPrecioSel = ListasPrecio.FirstOrDefault(l => l.Id == d.ListaId) ?? ListaPrecioSel
                                     ?? ListasPrecio[0];
                if (TipoSel != d.Tipo && TiposBotones.Any(t => t.Tipo == d.Tipo))
                    TipoSel = d.Tipo;

                ClienteSel = null;
                IdCliente = d.IdCliente;
                Rut = d.Rut; RazonSocial = d.RazonSocial; Direccion = d.Direccion;
                DocNumero = d.DocNumero; Atencion = d.Atencion;
                DetalleAdicional = d.DetalleAdicional; Condiciones = d.Condiciones; ValidezDoc = d.ValidezDoc;

                foreach (var l in d.Lineas)
                {
                    // El producto se vuelve a buscar: pudo cambiar precio o descatalogarse.
                    var p = LeerProducto("p.id = $x", l.ProductoId);
                    if (p == null) { saltados++; continue; }

                    var it = new ItemCarro
                    {
                        ProductoId = p.Id, Codigo = p.Codigo, Nombre = p.Nombre,
                        PrecioBase = PrecioCobrar(p.Id, p.Precio),
                        Tramos = TramosDe(p.Id),
                        Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario,
                        DescuentoPct = l.DescuentoPct, Detalle = l.Detalle ?? "", CantidadFija = l.CantidadFija,
                        PrecioDetallista = p.Precio, PrecioAuto = 0,
                        Stock = p.Stock, Unidad = p.Unidad,
                        SinInventario = p.SinInventario,
                        IvaRate = _ivaRate,
                        MostrarDetalle = EsCotizacion || Industrial,
                    };
                    it.StockInsuficiente = AvisoStock;
                    // Lines are inserted at the top because the draft stores the cart reversed;
                    // inserting in stored order rebuilds the original order.
                    Carro.Insert(0, it);
                }

                // The payment method must match both id and name; if it was renamed or removed,
                // the current one stays.
                var medio = MediosBotones.FirstOrDefault(m => m.Id == d.MedioId && m.Nombre == d.MedioNombre);
                if (medio != null) ElegirMedio(medio);

                // Documento rápido: el modo factura y su receptor vuelven con el borrador.
                // El receptor se vuelve a buscar por RUT: sus datos pudieron cambiar.
                VrModoFactura = d.ModoFactura;
                if (d.FactClienteId > 0 || d.ModoFactura)
                {
                    // The invoice receiver is found again by the saved RUT; an empty RUT leaves no
                    // receiver.
                    _vrFactCliente = d.Rut.Trim().Length > 0 ? ClienteSii.BuscarLocal(d.Rut) : null;
                    PintarClienteFactura();
                }
                Estado = ""; EstadoEsError = false;
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("Ventas.RecuperarBorrador", ex);
                BorradoresEstadoEsError = true;
                BorradoresEstado = "No se pudo recuperar: " + ex.Message;
                return;
            }
            finally { _restaurandoVenta = false; }

            RecalcularTotal();

            if (VistaMiniaturas)
                PedirFotosPorId(Carro.Select(i => i.ProductoId).ToArray());

            // Later saves overwrite this same draft instead of creating a copy.
            _borradorId = f.B.Id;             // seguir guardando sobre el mismo borrador
            ActualizarDetallePestana();
            BorradoresAbierto = false;
            EstadoEsError = saltados > 0;
            Estado = $"Borrador del {f.Fecha} recuperado: {Carro.Count} línea(s)."
                     + (saltados > 0 ? $" {saltados} producto(s) ya no existen o están descatalogados y no se trajeron." : "");
        }

        // ---------------- Ficha de cliente desde el SII ----------------

        /// <summary>El SII dio más de una dirección: se ofrece elegir.</summary>
        public bool NcHayDireccionesSii => NcDireccionesSii.Count > 1;

        /// <summary>Lo mismo con los giros.</summary>
        public bool NcHayGirosSii => NcGirosSii.Count > 1;
        /// <summary>
        /// La consulta al SII por RUT está activa y el equipo la admite (Windows o macOS).
        /// </summary>
        private static bool PuedeConsultarSii => ConsultarSiiPorRut
                                                 && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS());

        private static string RutEmpresa()
        {
            using var c = Db.Open();
            return (Db.Scalar<string>(c, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
        }

        /// <summary>
        /// Abre el modal de ficha ya cargado. Con <paramref name="consultarSii"/> intenta completar
        /// lo que falta del SII en segundo plano — la ficha se muestra enseguida, con lo que se tiene.
        /// <paramref name="alUsar"/> dice a dónde va la ficha al guardarla (null: a la venta).
        /// </summary>
        private void AbrirFichaCliente(FichaCliente @base, bool actualizar, bool consultarSii,
                                       Action<FichaCliente>? alUsar)
        {
            // Any query still running for the previous form is cancelled first, so its late answer
            // cannot land on this one.
            _ncCts?.Cancel();
            _ncActualizar = actualizar;
            _alUsarFicha = alUsar;

            NcRut = @base.Rut;
            NcRazon = @base.RazonSocial;
            NcDireccion = @base.Direccion;
            NcComuna = @base.Comuna;
            NcGiro = @base.Giro;
            NcTelefono = @base.Telefono;
            NcEmail = @base.Email;
            NcContacto = @base.Contacto;
            NcError = NcAviso = "";
            NcAvisoEsAdvertencia = false;
            NcDireccionesSii.Clear();
            NcGirosSii.Clear();
            NcDireccionSiiSel = null;
            NcGiroSiiSel = null;
            RefrescarSelectoresSii();

            NcTitulo = actualizar ? "Completar ficha del cliente" : "Nuevo cliente";
            NcBotonGuardar = actualizar ? "Actualizar ficha y usar" : "Guardar cliente y usar";
            ModalNuevoClienteAbierto = true;

            // The query starts only for a valid RUT on a platform that allows it; the form is
            // already shown and the task is not awaited.
            if (consultarSii && PuedeConsultarSii && ClienteSii.RutValido(@base.Rut))
                _ = CompletarConSiiAsync(@base, actualizar);
        }

        private void RefrescarSelectoresSii()
        {
            OnPropertyChanged(nameof(NcHayDireccionesSii));
            OnPropertyChanged(nameof(NcHayGirosSii));
        }

        /// <summary>
        /// Consulta el SII y COMPLETA la ficha. La razón social del SII manda; la dirección, la
        /// comuna y el giro solo se llenan si la ficha no los tenía, y las opciones que da el SII
        /// quedan en los selectores para elegir.
        /// </summary>
        private async Task CompletarConSiiAsync(FichaCliente @base, bool actualizar)
        {
            var cts = new System.Threading.CancellationTokenSource();
            _ncCts = cts;
            NcConsultando = true;
            NcAvisoEsAdvertencia = false;
            NcAviso = actualizar ? "Consultando en el SII…" : "No está en Gescom. Consultando en el SII…";
            try
            {
                // The shop's own RUT comes from config_empresa row 1; a missing row gives an empty
                // string, not null.
                var r = await SiiBridge.ConsultarReceptorAsync(RutEmpresa(), ClienteSii.RutLimpio(@base.Rut), cts.Token);
                // Quedó anticuada: se cerró el modal o se volvió a consultar.
                if (cts.IsCancellationRequested || !ModalNuevoClienteAbierto) return;

                // The SII business name always wins when it sends one; an empty name keeps the one
                // already in the form.
                if (r.RazonSocial.Length > 0) NcRazon = r.RazonSocial;

                foreach (var d in r.Direcciones) NcDireccionesSii.Add(d);
                foreach (var g in r.Giros) NcGirosSii.Add(g);
                RefrescarSelectoresSii();

                var primera = r.Direcciones.FirstOrDefault();

                // Address and comuna are taken together from the first SII address only when the
                // form had no address; with an address but no comuna, only the comuna of the
                // matching SII address is filled.
                if (@base.Direccion.Length == 0 && primera != null)
                {
                    NcDireccion = primera.Direccion;
                    NcComuna = primera.Comuna;
                }
                else if (@base.Comuna.Length == 0)
                {
                    // Se deja elegida la comuna de la dirección que el cliente venía usando, si el SII la tiene.
                    var coincide = r.Direcciones.FirstOrDefault(x => Limpio(x.Direccion) == Limpio(@base.Direccion));
                    if (coincide != null) NcComuna = coincide.Comuna;
                }

                if (@base.Giro.Length == 0 && r.Giros.Count > 0)
                    NcGiro = r.Giros[0];

                NcAviso = r.Direcciones.Count > 1 || r.Giros.Count > 1
                    ? "Datos del SII. Elige la dirección y el giro que corresponden; todo se puede corregir antes de guardar."
                    : "Datos del SII. Revisa y completa teléfono, email y contacto antes de guardar.";
            }
            catch (OperationCanceledException) { /* el modal se cerró o se volvió a consultar — gana ese */ }
            catch (Exception ex)
            {
                if (cts.IsCancellationRequested || !ModalNuevoClienteAbierto) return;
                NcAvisoEsAdvertencia = true;
                NcAviso = "No se pudo consultar el SII: " + ex.Message + " Puedes completar la ficha a mano.";
            }
            // Una consulta vieja (cancelada) no apaga el indicador de la que corre ahora.
            finally
            {
                // Only the query that still owns _ncCts turns the spinner off, so a cancelled
                // older query finishing late cannot hide the indicator of the newer one.
                if (ReferenceEquals(_ncCts, cts)) NcConsultando = false;
            }
        }

        private void GuardarFichaCliente()
        {
            var f = new FichaCliente
            {
                Rut = NcRut.Trim(), RazonSocial = NcRazon.Trim(), Direccion = NcDireccion.Trim(),
                Comuna = NcComuna.Trim(), Giro = NcGiro.Trim(), Telefono = NcTelefono.Trim(),
                Email = NcEmail.Trim(), Contacto = NcContacto.Trim(),
            };

            if (!ClienteSii.RutValido(f.Rut))
            {
                NcError = "El RUT no es válido (revisa el dígito verificador).";
                return;
            }

            long id;
            try
            {
                (id, _) = ClienteSii.Guardar(f, _ncActualizar);
                // The RUT is stored in the clean format so the sale and later lookups use the same
                // form as the database.
                f.Id = id; f.Rut = ClienteSii.RutLimpio(f.Rut);
            }
            catch (Exception ex) { NcError = ex.Message; return; }

            // La lista de clientes de la venta ya no es la misma.
            using (var c = Db.Open()) CargarClientes(c);

            // The result of a query still running is no longer needed once the form is saved, so
            // it is cancelled before the modal closes.
            _ncCts?.Cancel();                 // la consulta en curso ya no se espera
            // The target is read and cleared before use, so a later form opened for the sale does
            // not reuse a stale target.
            var usar = _alUsarFicha ?? UsarFichaEnVenta;
            _alUsarFicha = null;
            ModalClienteAbierto = false;
            ModalNuevoClienteAbierto = false;
            usar(f);
            EstadoEsError = false;
            Estado = _ncActualizar ? "Ficha del cliente actualizada."
                                   : "Cliente guardado con su ficha completa.";
        }

        /// <summary>
        /// La ficha recién guardada pasa a ser el cliente de la venta: se llenan RUT,
        /// razón social y dirección — lo único que se usa al cobrar y al imprimir.
        /// </summary>
        private void UsarFichaEnVenta(FichaCliente f)
        {
            IdCliente = f.Id;
            Rut = f.Rut;
            RazonSocial = f.RazonSocial;
            Direccion = f.DireccionCompleta;

            // El contacto entra como Atención solo si esa línea está vacía.
            if (Atencion.Trim().Length == 0 && f.Contacto.Length > 0)
                Atencion = f.Contacto;

            BuscarCliente = "";
            AplicarListaDelCliente(f.Id);
        }

        /// <summary>Tras una búsqueda: si parece RUT y no hay nada, se ofrece crear — en segundo
        /// plano, para que escribir el RUT no dispare una consulta al SII por cada dígito.</summary>
        private void TrasBuscarCliente(string q)
        {
            _buscarRutCts?.Cancel();
            OnPropertyChanged(nameof(PuedeCompletarConSii));
            OnPropertyChanged(nameof(ModoRutCliente));
            OnPropertyChanged(nameof(TextoCompletarSii));

            // Only an unmatched valid RUT starts the delayed lookup; any match in the list, or
            // non-RUT text, stops here.
            if (ClientesEncontrados.Count > 0 || !ClienteSii.RutValido(q)) return;

            var cts = new System.Threading.CancellationTokenSource();
            _buscarRutCts = cts;
            // Waits 700 ms after the last keystroke; each new search cancels the pending wait, so
            // typing a RUT triggers at most one lookup.
            Task.Delay(700, cts.Token).ContinueWith(t =>
            {
                if (t.IsCanceled) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // Checked again on the UI thread: the search modal must still be open and the
                    // text unchanged, otherwise the lookup is stale.
                    if (cts.IsCancellationRequested || !ModalClienteAbierto || BuscarCliente.Trim() != q) return;
                    ResolverRut(q);
                });
            }, TaskScheduler.Default);
        }

        /// <summary>RUT completo: si el cliente ya existe se usa; si no, se abre la ficha
        /// para crearlo con los datos del SII.</summary>
        private void ResolverRut(string rut, Action<FichaCliente>? alUsar = null)
        {
            var local = ClienteSii.BuscarLocal(rut);
            if (local != null) { (alUsar ?? UsarFichaEnVenta)(local); ModalClienteAbierto = false; return; }
            AbrirFichaCliente(new FichaCliente { Rut = ClienteSii.RutLimpio(rut) }, false, true, alUsar);
        }

        /// <summary>Un solo cliente encontrado por RUT y el SII disponible: el botón de la lista es útil.</summary>
        public bool PuedeCompletarConSii =>
            PuedeConsultarSii && ClientesEncontrados.Count == 1 && ClienteSii.RutValido(BuscarCliente);

        /// <summary>La ficha del cliente no tiene giro.</summary>
        private static bool FaltaGiro(long id)
        {
            using var c = Db.Open();
            return (Db.Scalar<string>(c, "SELECT giro FROM clientes WHERE id = $id", ("$id", id)) ?? "").Trim().Length == 0;
        }

        /// <summary>Abre la ficha del cliente encontrado para completarla o actualizarla con el SII;
        /// al guardarla se usa en la venta.</summary>
        [RelayCommand]
        private void CompletarClienteConSii()
        {
            var f = ClienteSii.BuscarLocal(BuscarCliente);
            if (f == null) return;
            AbrirFichaCliente(f, actualizar: true, consultarSii: true, alUsar: null);
        }

        // ---------------- Documento rápido: datos del cliente ----------------

        /// <summary>Hay receptor elegido para el documento rápido.</summary>
        public bool VrDocHayCliente => VrDocClienteTexto.Length > 0;

        private void UsarFichaEnDocRapido(FichaCliente f)
        {
            _vrDocCliente = f;
            VrDocClienteTexto = $"✓ {f.RazonSocial} ({f.Rut})";
            // Lo que ya se escribió en el detalle no se toca.
            if (VrDocReferencia.Trim().Length == 0) VrDocReferencia = f.RazonSocial;
            VrDocBuscador.Limpiar();
        }

        [RelayCommand]
        private void QuitarClienteDocRapido()
        {
            if (_vrDocCliente != null && VrDocReferencia == _vrDocCliente.RazonSocial) VrDocReferencia = "";
            _vrDocCliente = null;
            VrDocClienteTexto = "";
        }

        /// <summary>Prepara en segundo plano la consulta al SII, para que la primera no nazca fría.</summary>
        private static void CalentarSii()
        {
            if (!PuedeConsultarSii) return;
            _ = Services.SiiBridge.CalentarReceptorAsync(RutEmpresa());
        }

        /// <summary>Lo que se escribió es un RUT válido.</summary>
        public bool ModoRutCliente => ClienteSii.RutValido(BuscarCliente);

        /// <summary>
        /// Texto del botón según qué hay en la lista:
        /// - uno, sin dirección o sin giro → «Completar ficha con el SII»
        /// - si no → «Actualizar con el SII»
        /// </summary>
        public string TextoCompletarSii
        {
            get
            {
                if (ClientesEncontrados.Count != 1) return "Actualizar con el SII";
                // The missing giro is read from the database for each evaluation, since the listed
                // row holds only the address.
                return ClientesEncontrados[0].Direccion.Trim().Length == 0 || FaltaGiro(ClientesEncontrados[0].Id)
                    ? "Completar ficha con el SII" : "Actualizar con el SII";
            }
        }

        public bool FormaWeb { get; set; }
        public bool MostrarResultados => !VistaMiniaturas && Resultados.Count > 0;

        /// <summary>
        /// Pill pulsada directamente desde la UI (no por binding a IsSelected).
        /// Desmarca todas y marca la pulsada, luego recarga las miniaturas del filtro.
        /// </summary>
        [RelayCommand]
        private void SeleccionarCategoriaPill(CatPill? pill)
        {
            if (pill == null) return;

            foreach (var c in CategoriasPills) c.IsSelected = false;
            pill.IsSelected = true;

            // Ya estaba seleccionada: no hay por qué recargar.
            if (_categoriaFiltro == pill.Id) return;

            _categoriaFiltro = pill.Id;
            CargarMiniaturas();
        }

        /// <summary>
        /// The total is rounded to whole pesos and grouped with the Cl culture, e.g. 12345.6
        /// becomes 12.346.
        /// </summary>
        public string TotalTexto => "$" + Math.Round(Carro.Sum(i => i.Subtotal)).ToString("N0", Cl);
        public string TotalNumero => Math.Round(Carro.Sum(i => i.Subtotal)).ToString("N0", Cl);
        public int TotalItems => Carro.Count;
        public bool PideFolio => TipoSel is "BOLETA" or "FACTURA";
        public bool EsCotizacion => TipoSel == "COTIZACIÓN";
        /// <summary>Los medios de pago solo se usan en documentos de venta.</summary>
        public bool MediosHabilitados => VentaService.EsVenta(TipoSel);
        public bool PuedeCrearProducto => Session.HasPerm("crear_producto") && Session.HasPerm("cfg_productos");

        public VentasViewModel() : this(null) { }
    }
}
