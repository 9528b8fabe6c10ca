/*
 * Drives the work-order screen, which has a form for creating or editing an order and a query tab
 * that lists, filters, bulk-updates and cancels orders. Text typed into the client and product
 * search fields runs searches through OrdenTrabajoService and fills suggestion lists, and picking
 * a suggestion copies its data into the form fields. Each item row calls RecalcularTotales back
 * through AlCambiar, so the totals, margin and balance texts follow every edit. Guardar sends the
 * whole form as one OtDatos, then creates the sale on the first save or syncs its payment on later
 * saves. The _suprimir flag is shared by the search and RUT handlers and wraps every programmatic
 * write, so those writes do not run the handlers again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class OrdenesTrabajoViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // ---- tabs / modal ----
        [ObservableProperty] private int _pestania;  // 0 Nueva OT · 1 Consulta
        [ObservableProperty] private bool _modalOtAbierto;
        /// <summary>
        /// True only on the query tab with neither the confirm dialog nor the order modal open, the
        /// same condition Refrescar checks before re-querying.
        /// </summary>
        public bool PuedeRefrescarSolo => Pestania == 1 && !ConfirmAbierto && !ModalOtAbierto;

        // refresco INCREMENTAL disparado por la emisión EN VIVO (Invalidar).
        public IReadOnlyCollection<string> TablasQueMira { get; } =
            new[] { "ot_ingreso", "ot_items", "clientes", "ventas" };
        /// <summary>
        /// Read once at construction from the service's static value, so it does not change while
        /// this instance lives.
        /// </summary>
        public bool PuedeCostos { get; } = OrdenTrabajoService.PuedeCostos;

        // ---- ORDEN DE TRABAJO : encabezado ----
        [ObservableProperty] private string _clienteBusqueda = "";
        [ObservableProperty] private string _clienteRut = "";
        [ObservableProperty] private string _clienteNombre = "";
        [ObservableProperty] private string _clienteFono = "";
        /// <summary>
        /// Set only by RutSalio, and cleared by FijarRut or by any manual edit of the RUT (see
        /// OnClienteRutChanged).
        /// </summary>
        [ObservableProperty] private bool _rutInvalido;
        [ObservableProperty] private string _observaciones = "";
        public ObservableCollection<OtClienteSug> ClienteSugerencias { get; } = new();
        /// <summary>
        /// Sent with every save; Guardar replaces it with the id the service returns, so a second
        /// save does not create the client again.
        /// </summary>
        private long _clienteId;            // 0 = cliente nuevo
        /// <summary>
        /// Every programmatic write to ClienteBusqueda, ClienteRut or ProductoBusqueda is wrapped
        /// in true … false, so the change handlers return early for it.
        /// </summary>
        private bool _suprimir;             // evita recursión al formatear / autocompletar

        /// <summary>
        /// A blank or whitespace-only name shows as an em dash; OnClienteNombreChanged raises the
        /// change for this property.
        /// </summary>
        public string ResumenCliente => ClienteNombre.Trim().Length > 0
            ? ClienteNombre : "—";

        /// <summary>
        /// Example: typing "12.345.678-k-9k" first drops the dots, then keeps only the first dash,
        /// giving "12345678-k9k", then keeps only the first k, giving "12345678-k9". The result is
        /// written back and the search runs on it.
        /// </summary>
        partial void OnClienteBusquedaChanged(string value)
        {
            // A programmatic write stops here, and this also skips clearing the suggestion list.
            if (_suprimir) return;
            // El campo sólo acepta dígitos, el guion y la K del DV — descarta lo demás.
            string limpio = new(((value ?? "")
                .Where(c => char.IsDigit(c) || c == '-' || c == 'K' || c == 'k')).ToArray());
            // Un RUT tiene UN solo guion: el que se escriba después se ignora.
            int g1 = limpio.IndexOf('-');
            // Everything up to and including the first dash is kept as is; the rest of the text
            // loses its dashes.
            if (g1 >= 0) limpio = limpio[..(g1 + 1)] + limpio[(g1 + 1)..].Replace("-", "");
            // El DV tiene UN solo carácter: una segunda 'k' se ignora.
            int k1 = limpio.IndexOfAny(new[] { 'k', 'K' });
            if (k1 >= 0) limpio = limpio[..(k1 + 1)] + limpio[(k1 + 1)..].Replace("k", "").Replace("K", "");
            // The write-back happens under suppression, so the nested change call returns at once
            // and this call goes on with limpio.
            if (limpio != value) { _suprimir = true; ClienteBusqueda = limpio; _suprimir = false; }
            ClienteSugerencias.Clear();
            // With fewer than two characters the suggestion list stays empty and no search runs.
            if (limpio.Trim().Length < 2) return;
            foreach (var c in OrdenTrabajoService.BuscarClientes(limpio))
                ClienteSugerencias.Add(c);
        }

        /// <summary>
        /// Clears name, phone and _clienteId before searching, so a match that is not chosen leaves
        /// the form describing a new client. The RUT field is left as it is.
        /// </summary>
        [RelayCommand] private void BuscarCliente()
        {
            // Buscar un cliente NUEVO no debe arrastrar el nombre/teléfono ya tipeados.
            LimpiarDatosCliente();
            ClienteSugerencias.Clear();
            foreach (var c in OrdenTrabajoService.BuscarClientes(ClienteBusqueda.Trim()))
                ClienteSugerencias.Add(c);
        }

        /// <summary>Enter en el buscador: si hay sugerencia la elige; si no, busca y toma
        /// el primer resultado; sin resultados, el texto queda como RUT.</summary>
        public void ClienteEnter()
        {
            // Any suggestion already shown wins, and the first one is taken.
            if (ClienteSugerencias.Count > 0) { ElegirCliente(ClienteSugerencias[0]); return; }
            string q = ClienteBusqueda.Trim();
            if (q.Length == 0) return;
            // The lookup runs only when the list was empty. With no result, the query text becomes
            // the formatted RUT of a new client, since _clienteId is still 0.
            LimpiarDatosCliente();
            var res = OrdenTrabajoService.BuscarClientes(q);
            if (res.Count > 0) ElegirCliente(res[0]);
            else FijarRut(q);
        }

        /// <summary>Perder el foco del buscador: cerrar su lista.</summary>
        public void CerrarSugerenciasCliente() => ClienteSugerencias.Clear();

        /// <summary>
        /// Copies id, name, RUT and phone from the suggestion. The search text is cleared under
        /// suppression, so clearing it does not start another filter pass.
        /// </summary>
        public void ElegirCliente(OtClienteSug c)
        {
            _clienteId = c.Id;
            ClienteNombre = c.RazonSocial;
            FijarRut(c.Rut);
            ClienteFono = c.Telefono;
            _suprimir = true; ClienteBusqueda = ""; _suprimir = false;
            ClienteSugerencias.Clear();
        }

        private void LimpiarDatosCliente()
        {
            _clienteId = 0;          // sigue nuevo: un guardado posterior creará su ficha
            ClienteNombre = "";
            ClienteFono = "";
        }

        /// <summary>
        /// Formats the RUT without running OnClienteRutChanged and resets the invalid flag. The
        /// check digit is not validated here; only RutSalio validates it.
        /// </summary>
        private void FijarRut(string rut)
        {
            _suprimir = true;
            ClienteRut = OrdenTrabajoService.FormatearRut(rut);
            _suprimir = false;
            RutInvalido = false;
        }

        /// <summary>Al salir del campo RUT: formatea e indica si el dígito no cuadra.</summary>
        public void RutSalio()
        {
            // An empty result is never flagged as invalid; only a non-empty RUT whose digit fails
            // RutValido is.
            string f = OrdenTrabajoService.FormatearRut(ClienteRut);
            _suprimir = true; ClienteRut = f; _suprimir = false;
            RutInvalido = f.Length > 0 && !OrdenTrabajoService.RutValido(f);
        }

        /// <summary>
        /// A manual edit hides the invalid mark until the field is left again.
        /// </summary>
        partial void OnClienteRutChanged(string value) { if (!_suprimir) RutInvalido = false; }
        partial void OnClienteNombreChanged(string value) => OnPropertyChanged(nameof(ResumenCliente));

        // ---- ORDEN DE TRABAJO : ítems ----
        [ObservableProperty] private string _productoBusqueda = "";
        [ObservableProperty] private string _itemCantidadTxt = "1";
        [ObservableProperty] private string _itemPrecioTxt = "0";
        [ObservableProperty] private string _totalTxt = "$0";
        [ObservableProperty] private string _costoTotalTxt = "$0";
        [ObservableProperty] private string _margenTotalTxt = "$0";
        [ObservableProperty] private string _margenPctTxt = "—";
        /// <summary>
        /// Starts green; RecalcularTotales switches it to red only when the margin is negative.
        /// </summary>
        [ObservableProperty] private IBrush _margenTotalColor = Paleta.Verde;
        [ObservableProperty] private string _avisoSinCostear = "";
        public ObservableCollection<OtProductoSug> ProductoSugerencias { get; } = new();
        public ObservableCollection<OtItemVm> Items { get; } = new();
        /// <summary>
        /// Set only by ElegirProducto and cleared on any manual edit of the product text, so a line
        /// keeps a catalog id only if its name was not retyped after choosing.
        /// </summary>
        private OtProductoSug? _productoElegido;

        partial void OnProductoBusquedaChanged(string value)
        {
            if (_suprimir) return;
            _productoElegido = null;
            ProductoSugerencias.Clear();
            // The length check uses the trimmed text, but the search receives the value as typed.
            if ((value ?? "").Trim().Length < 2) return;
            foreach (var p in OrdenTrabajoService.BuscarProductos(value))
                ProductoSugerencias.Add(p);
        }

        public void CerrarSugerenciasProducto() => ProductoSugerencias.Clear();

        /// <summary>
        /// Resets the quantity to 1 and fills the price from the catalog sale price in invariant
        /// format with up to two decimals, e.g. 1200 gives "1200" and 1500.5 gives "1500.5".
        /// </summary>
        public void ElegirProducto(OtProductoSug p)
        {
            _productoElegido = p;
            _suprimir = true; ProductoBusqueda = p.Nombre; _suprimir = false;
            ItemCantidadTxt = "1";
            ItemPrecioTxt = p.PrecioVenta.ToString("0.##", CultureInfo.InvariantCulture);
            ProductoSugerencias.Clear();
        }

        /// <summary>
        /// Builds one line from the input fields, then resets the inputs and recalculates the
        /// totals.
        /// </summary>
        [RelayCommand] private void AgregarItem()
        {
            // Si el nombre tecleado coincide EXACTO con un producto del catálogo
            // (Codigo o Nombre, sin importar la caja), se agrega ese producto directo
            // — el cajero no necesita tocar la lista gris. Si no coincide, se registra
            // como ítem suelto (manual) con su nombre y precio tal cual se escribieron.
            if (_productoElegido == null && ProductoBusqueda.Trim().Length >= 2)
            {
                string texto = ProductoBusqueda.Trim();
                // Reuses the visible suggestions when there are any; otherwise it asks the service
                // with the trimmed text.
                var filas = ProductoSugerencias.Count > 0
                    ? ProductoSugerencias.ToList()
                    : OrdenTrabajoService.BuscarProductos(texto).ToList();
                // An exact code match is preferred over an exact trimmed-name match. A single
                // search result is taken even when it does not match exactly.
                var exacto = filas.FirstOrDefault(f =>
                                 string.Equals(f.Codigo, texto, StringComparison.OrdinalIgnoreCase))
                             ?? filas.FirstOrDefault(f =>
                                 string.Equals(f.Nombre.Trim(), texto, StringComparison.OrdinalIgnoreCase));
                if (exacto == null && filas.Count == 1) exacto = filas[0];
                if (exacto != null)
                {
                    // ElegirProducto resets the quantity to 1, so the typed quantity is saved here
                    // and put back afterwards.
                    string cantTecleada = ItemCantidadTxt;
                    ElegirProducto(exacto);   // rellena nombre+precio; el pipeline sigue igual
                    ItemCantidadTxt = cantTecleada;
                }
                else if (filas.Count > 1)
                {
                    // Several matches with no exact one add nothing and show the list for the user
                    // to choose. Zero matches fall through and become a manual line.
                    Aviso("Toca uno de los productos de la lista para agregarlo (hay varios que coinciden).", true);
                    if (ProductoSugerencias.Count == 0)
                        foreach (var f in filas) ProductoSugerencias.Add(f);
                    return;
                }
            }

            // An unreadable quantity becomes 1 and an unreadable price becomes 0. The clamps then
            // lift a quantity of 0 to 1 and a negative price to 0.
            if (!InvComun.LeerNumero(ItemCantidadTxt, out var cantidad)) cantidad = 1;
            if (!InvComun.LeerNumero(ItemPrecioTxt, out var precio)) precio = 0;
            cantidad = Math.Max(1, cantidad);
            precio = Math.Max(0, precio);
            string desc = ProductoBusqueda.Trim();
            // The description is checked only after the numbers are read, so an empty name stops
            // here with a warning and adds no line.
            if (desc.Length == 0) { Aviso("Escribe o selecciona un producto antes de agregar.", true); return; }

            // Only a chosen product supplies ProductoId, code and unit. Manual lines carry a null
            // id and empty code and unit.
            var row = new OtItemVm
            {
                ProductoId = _productoElegido?.Id,
                Codigo = _productoElegido?.Codigo ?? "",
                Descripcion = desc,
                Unidad = _productoElegido?.Unidad ?? "",
                CantidadTxt = cantidad.ToString("0.##", CultureInfo.InvariantCulture),
                PrecioTxt = precio.ToString("0.##", CultureInfo.InvariantCulture),
            };
            // The row calls back here when its own values change, so the footer totals stay
            // current.
            row.AlCambiar = RecalcularTotales;
            Items.Add(row);
            // The input fields are reset for the next line; the search text is cleared under
            // suppression so no search is triggered.
            _productoElegido = null;
            _suprimir = true; ProductoBusqueda = ""; _suprimir = false;
            ProductoSugerencias.Clear();
            Aviso("", false);
            RecalcularTotales();
        }

        public void QuitarItem(OtItemVm item) { Items.Remove(item); RecalcularTotales(); }

        /// <summary>
        /// Example: a total of 10000 and a cost of 7500 give a margin of 2500 and "25%". A ratio of
        /// 12.5% rounds away from zero to "13%". A zero total shows "—", and a negative margin
        /// turns the margin color red.
        /// </summary>
        private void RecalcularTotales()
        {
            double total = Items.Sum(i => i.Subtotal);
            TotalTxt = "$" + InvComun.N0(total);
            double costo = Items.Sum(i => i.Costo);
            double margen = total - costo;
            CostoTotalTxt = "$" + InvComun.N0(costo);
            MargenTotalTxt = "$" + InvComun.N0(margen);
            MargenPctTxt = total > 0 ? Math.Round(margen / total * 100, MidpointRounding.AwayFromZero).ToString() + "%" : "—";
            MargenTotalColor = margen < 0 ? Paleta.Rojo : Paleta.Verde;
            // Counts the rows whose Revisada is false, to warn about lines that have no cost yet.
            int sin = Items.Count(i => !i.Revisada);
            AvisoSinCostear = sin > 0 ? $"{sin} línea(s) sin costear" : "";
            // The pending balance is the full total only while the status is DEBE; otherwise it is
            // $0. The summary uses the codes, e.g. "DEBE · EFECTIVO".
            SaldoPendienteTxt = "$" + InvComun.N0(PagoEstado.Valor == "DEBE" ? total : 0);
            ResumenPago = PagoEstado.Valor + " · " + FormaPago.Valor;
        }

        // ---- ORDEN DE TRABAJO : pago / firmas / párrafos ----
        public List<OpcionOt> PagoEstados { get; } = new()
        {
            new("PAGADO", "Pagado"),
            new("DEBE", "Debe"),
        };
        public List<OpcionOt> FormasPago { get; } = new()
        {
            new("EFECTIVO", "Efectivo"),
            new("TRANSFERENCIA", "Transferencia"),
            new("TARJETA", "Tarjeta"),
            new("OTRO", "Otro"),
        };
        /// <summary>
        /// Set in the constructor through the backing fields, so no change handler runs before the
        /// lists exist.
        /// </summary>
        [ObservableProperty] private OpcionOt _pagoEstado;
        [ObservableProperty] private OpcionOt _formaPago;
        [ObservableProperty] private string _saldoPendienteTxt = "$0";
        public ObservableCollection<OtParrafoVm> Parrafos { get; } = new();
        [ObservableProperty] private string? _firma1;
        [ObservableProperty] private string? _firma2;

        /// <summary>
        /// Changing the status or the method recomputes the totals, so the balance and the payment
        /// summary follow the selection.
        /// </summary>
        partial void OnPagoEstadoChanged(OpcionOt value) => RecalcularTotales();
        partial void OnFormaPagoChanged(OpcionOt value) => RecalcularTotales();

        // ---- guardar / editar / nuevo ----
        [ObservableProperty] private long? _editId;
        /// <summary>
        /// Once set, later saves sync the sale's payment instead of generating another sale.
        /// </summary>
        [ObservableProperty] private long? _ventaId;
        [ObservableProperty] private long? _otGuardadaId;
        [ObservableProperty] private string _resumenPago = "DEBE · EFECTIVO";
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;
        /// <summary>
        /// Set by the first Consultar. Guardar and Refrescar re-query only after it, and entering
        /// the query tab runs the first query.
        /// </summary>
        private bool _consultaIniciada;

        public bool Editando => EditId.HasValue;
        public string EditandoTxt => $"Editando OT #{EditId}";
        public bool HayVenta => VentaId.HasValue;
        public string VentaTxt => $"Venta generada: #{VentaId}";
        public string TextoGuardar => EditId.HasValue ? "Actualizar Orden" : "Guardar Orden de Trabajo";
        public bool HayGuardada => OtGuardadaId.HasValue;
        public string GuardadaTxt => $"OT #{OtGuardadaId} guardada correctamente.";
        public string TituloModalOt => EditId.HasValue ? $"Editar O.T. #{EditId}" : "Nueva O.T.";

        /// <summary>
        /// The derived display properties have no setters of their own, so each id change raises
        /// them here.
        /// </summary>
        partial void OnEditIdChanged(long? value) { OnPropertyChanged(nameof(Editando)); OnPropertyChanged(nameof(EditandoTxt)); OnPropertyChanged(nameof(TextoGuardar)); OnPropertyChanged(nameof(TituloModalOt)); }
        partial void OnVentaIdChanged(long? value) { OnPropertyChanged(nameof(HayVenta)); OnPropertyChanged(nameof(VentaTxt)); }
        partial void OnOtGuardadaIdChanged(long? value) { OnPropertyChanged(nameof(HayGuardada)); OnPropertyChanged(nameof(GuardadaTxt)); }

        public OrdenesTrabajoViewModel()
        {
            _pagoEstado = PagoEstados[1];
            _formaPago = FormasPago[0];
            _filtroEstado = EstadosFiltro[0];
            _filtroPago = PagosFiltro[0];
            _estadoMasivo = EstadosMasivo[0];
            CargarParrafos();
            RecalcularTotales();
        }

        /// <summary>
        /// The error flag is set before the text, so whatever reacts to the text change sees the
        /// matching flag.
        /// </summary>
        private void Aviso(string t, bool error) { EstadoEsError = error; Estado = t; }

        /// <summary>
        /// Marks are kept by paragraph id across reloads, and paragraphs that are no longer
        /// returned lose theirs.
        /// </summary>
        private void CargarParrafos()
        {
            var previos = Parrafos.Where(p => p.Marcado).Select(p => p.Id).ToHashSet();
            Parrafos.Clear();
            foreach (var p in OrdenTrabajoService.Parrafos())
            {
                // Each text in angle brackets is replaced with a space. The summary is cut to 120
                // characters, and "..." is appended even to shorter texts.
                string plano = Regex.Replace(p.Texto, "<[^>]+>", " ");
                Parrafos.Add(new OtParrafoVm
                {
                    Id = p.Id,
                    Nombre = p.Nombre,
                    Resumen = (plano.Length > 120 ? plano[..120] : plano) + "...",
                    Marcado = previos.Contains(p.Id)
                });
            }
        }

        [RelayCommand] private void LimpiarFirma1() => Firma1 = null;
        [RelayCommand] private void LimpiarFirma2() => Firma2 = null;

        /// <summary>
        /// Checks name, RUT and items in that order and reports only the first failure. RutInvalido
        /// is not consulted here.
        /// </summary>
        [RelayCommand] private void Guardar()
        {
            if (ClienteNombre.Trim().Length == 0) { Aviso("Ingresa el nombre del cliente", true); return; }
            if (ClienteRut.Trim().Length == 0) { Aviso("Ingresa el RUT del cliente", true); return; }
            if (Items.Count == 0) { Aviso("Agrega al menos un ítem", true); return; }

            var (err, otId, clienteId, _) = OrdenTrabajoService.Guardar(new OtDatos
            {
                EditId = EditId,
                ClienteId = _clienteId,
                ClienteNombre = ClienteNombre,
                ClienteRut = ClienteRut,
                ClienteFono = ClienteFono,
                Observaciones = Observaciones,
                FormaPago = FormaPago.Valor,
                PagoEstado = PagoEstado.Valor,
                Firma1 = Firma1,
                Firma2 = Firma2,
                Items = Items.Select(i => i.ADatos()).ToList(),
                Parrafos = Parrafos.Where(p => p.Marcado).Select(p => p.Id).ToList()
            });
            // A service error leaves every field as it was.
            if (err != null) { Aviso(err, true); return; }
            // The form switches to edit mode for the saved order, so the next save updates the
            // same order and reuses the returned client id.
            EditId = otId;
            _clienteId = clienteId;
            OtGuardadaId = otId;

            // Guardar una OT y generar su venta en el mismo acto.
            // Sólo la PRIMERA vez (VentaId vacío) se crea la venta.
            var msgs = new List<string> { "Orden guardada correctamente." };
            bool hayError = false;
            // A positive sale id is reported as success. Otherwise a message in asig is shown as
            // information, and only err2 marks the result as an error.
            if (!VentaId.HasValue)
            {
                var (err2, asig, ventaId) = OrdenTrabajoService.GenerarVenta(otId);
                if (ventaId > 0) { VentaId = ventaId; msgs.Add($"Venta generada automáticamente (#{ventaId})."); }
                else if (asig != null) msgs.Add(asig);
                else if (err2 != null) { msgs.Add("No se pudo generar la venta automática: " + err2); hayError = true; }
            }
            else
            {
                // Editar una OT ya convertida: cobranza y venta no se distancian.
                string? e = OrdenTrabajoService.SincronizarPagoVenta(VentaId.Value, PagoEstado.Valor, FormaPago.Valor);
                // A failed payment sync is reported, but the order itself is already saved.
                if (e != null) { msgs.Add($"No se pudo actualizar el pago de la venta #{VentaId}: {e}"); hayError = true; }
            }
            // All messages go into one status line, shown as an error if any step failed.
            Aviso(string.Join(" ", msgs), hayError);
            // Refreshes the list only if the query tab has been used, so a new order can appear
            // there.
            if (_consultaIniciada) Consultar();
        }

        /// <summary>
        /// The search and RUT fields are cleared under suppression; name and phone are cleared
        /// without it, so ResumenCliente updates. The paragraph list is kept and only its marks are
        /// cleared. The final recalculation covers the case where the payment selections did not
        /// change and so raised no handler.
        /// </summary>
        [RelayCommand] private void NuevaOt()
        {
            EditId = null; VentaId = null; OtGuardadaId = null;
            _clienteId = 0; _productoElegido = null;
            _suprimir = true;
            ClienteBusqueda = ""; ClienteRut = ""; ProductoBusqueda = "";
            _suprimir = false;
            ClienteNombre = ""; ClienteFono = "";
            Observaciones = "";
            RutInvalido = false;
            ClienteSugerencias.Clear();
            ProductoSugerencias.Clear();
            PagoEstado = PagoEstados[1]; FormaPago = FormasPago[0];
            Firma1 = null; Firma2 = null;
            foreach (var p in Parrafos) p.Marcado = false;
            Items.Clear();
            ItemCantidadTxt = "1"; ItemPrecioTxt = "0";
            Aviso("", false);
            RecalcularTotales();
        }

        /// <summary>
        /// Does nothing until the order has been saved.
        /// </summary>
        [RelayCommand] private void VerPdf() { if (OtGuardadaId is { } id) Imprimir(id); }

        /// <summary>
        /// The result always goes to the query status, and also to the form status when the form is
        /// visible (tab 0 or modal open). Failures in generating or opening the PDF are caught and
        /// shown as messages.
        /// </summary>
        private void Imprimir(long id)
        {
            try
            {
                string ruta = OrdenTrabajoPdf.Generar(id);
                Plataforma.AbrirEnSistema(ruta);
                AvisoConsulta("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
                if (Pestania == 0 || ModalOtAbierto)
                    Aviso("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
            }
            catch (Exception ex)
            {
                AvisoConsulta("No se pudo generar la OT: " + ex.Message, true);
                if (Pestania == 0 || ModalOtAbierto)
                    Aviso("No se pudo generar la OT: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Clears the form through NuevaOt first, so nothing from a previous order remains. Form
        /// and status fall back to EFECTIVO and DEBE when the stored value has no match; only the
        /// method is compared in upper case.
        /// </summary>
        public void Editar(long id)
        {
            var ot = OrdenTrabajoService.Cargar(id);
            if (ot == null) { AvisoConsulta("No se pudo cargar la OT", true); return; }
            NuevaOt();
            EditId = ot.Id;
            _clienteId = ot.ClienteId;
            ClienteNombre = ot.Cliente;
            FijarRut(ot.Rut);
            ClienteFono = ot.Telefono;
            Observaciones = ot.Observaciones;
            FormaPago = FormasPago.FirstOrDefault(f => f.Valor == ot.FormaPago.ToUpperInvariant()) ?? FormasPago[0];
            PagoEstado = PagoEstados.FirstOrDefault(p => p.Valor == ot.PagoEstado) ?? PagoEstados[1];
            Firma1 = ot.Firma1; Firma2 = ot.Firma2;
            foreach (var l in ot.Items)
            {
                // Loaded rows also bring discount, piece cost, freight cost and CostoOk, which new
                // lines from AgregarItem do not set.
                var row = new OtItemVm
                {
                    ProductoId = l.ProductoId,
                    Codigo = l.Codigo,
                    Descripcion = l.Descripcion,
                    Unidad = l.Unidad,
                    Descuento = l.Descuento,
                    CantidadTxt = l.Cantidad.ToString("0.##", CultureInfo.InvariantCulture),
                    PrecioTxt = l.Precio.ToString("0.##", CultureInfo.InvariantCulture),
                    CostoPiezaTxt = l.CostoPieza.ToString("0.##", CultureInfo.InvariantCulture),
                    CostoFleteTxt = l.CostoFlete.ToString("0.##", CultureInfo.InvariantCulture),
                    CostoOk = l.CostoOk,
                };
                row.AlCambiar = RecalcularTotales;
                Items.Add(row);
            }
            // Marks only the paragraphs that the order references and that are still loaded.
            foreach (var p in Parrafos) p.Marcado = ot.Parrafos.Contains(p.Id);
            // Carrying the sale id makes the next save sync payment instead of creating a sale.
            // The modal opens last, after every field is filled.
            VentaId = ot.VentaId;
            RecalcularTotales();
            ModalOtAbierto = true;
        }

        /// <summary>
        /// Closing the modal also resets the form, so a half-edited order does not carry over into
        /// the next new one.
        /// </summary>
        [RelayCommand] private void CerrarModalOt() { ModalOtAbierto = false; NuevaOt(); }

        // ---- ORDEN DE TRABAJO : consulta / estados masivos ----
        public List<OpcionOt> EstadosFiltro { get; } = new()
        {
            new("", "Todos"),
            new("PENDIENTE", "Pendiente"),
            new("TERMINADA", "Terminada"),
            new("ANULADA", "Anulada"),
            new("GARANTIA", "Garantía"),
        };
        /// <summary>
        /// ABONADO can be filtered here but cannot be chosen in the form. This filter is applied
        /// locally in Pintar and is not sent to the service.
        /// </summary>
        public List<OpcionOt> PagosFiltro { get; } = new()
        {
            new("", "Todos"),
            new("PAGADO", "Pagado"),
            new("ABONADO", "Abonado"),
            new("DEBE", "Debe"),
        };
        /// <summary>
        /// The empty first entry means no status has been chosen; GuardarEstadoMasivo refuses it.
        /// </summary>
        public List<OpcionOt> EstadosMasivo { get; } = new()
        {
            new("", "Estado OT"),
            new("PENDIENTE", "Pendiente"),
            new("TERMINADA", "Terminada"),
            new("ANULADA", "Anulada"),
            new("GARANTIA", "Garantía"),
        };
        public ObservableCollection<OtFilaVm> Filas { get; } = new();
        /// <summary>
        /// Holds the last service result before the payment filter; Pintar builds Filas from it.
        /// </summary>
        private List<OtConsultaFila> _datos = new();

        [ObservableProperty] private string _filtroOrden = "";
        /// <summary>
        /// Both dates start at today, so the first query covers only today's orders.
        /// </summary>
        [ObservableProperty] private DateTime? _filtroDesde = DateTime.Today;
        [ObservableProperty] private DateTime? _filtroHasta = DateTime.Today;
        [ObservableProperty] private OpcionOt _filtroEstado;
        [ObservableProperty] private OpcionOt _filtroPago;
        [ObservableProperty] private string _filtroRut = "";
        [ObservableProperty] private string _filtroCliente = "";
        [ObservableProperty] private string _filtroObs = "";
        [ObservableProperty] private OpcionOt _estadoMasivo;
        [ObservableProperty] private bool _marcaGlobal;
        /// <summary>
        /// Set while the header checkbox is being synced from the rows, so OnMarcaGlobalChanged
        /// does not push the value back onto every row.
        /// </summary>
        private bool _marcandoTodas;
        [ObservableProperty] private string _consultaResumen = "Mostrando 0 resultados";
        [ObservableProperty] private string _consultaTotal = "$0";
        [ObservableProperty] private string _estadoConsulta = "";
        [ObservableProperty] private bool _estadoConsultaEsError;
        [ObservableProperty] private bool _confirmAbierto;
        /// <summary>
        /// Set by PedirAnular and read by ConfirmarAnular.
        /// </summary>
        private long _anularId;

        /// <summary>
        /// The first visit to the query tab runs the query once.
        /// </summary>
        partial void OnPestaniaChanged(int value) { if (value == 1 && !_consultaIniciada) Consultar(); }

        /// <summary>
        /// Repaints from the cached rows without calling the service. The other filters take effect
        /// only on Consultar.
        /// </summary>
        partial void OnFiltroPagoChanged(OpcionOt value) => Pintar();

        private void AvisoConsulta(string t, bool error) { EstadoConsultaEsError = error; EstadoConsulta = t; }

        public void MarcarTodas(bool marcar) { foreach (var f in Filas) f.Marcada = marcar; RevisarMarcaGlobal(); }

        /// <summary>
        /// The header checkbox is checked only when the list is non-empty and every row is marked.
        /// The finally clears the guard even if something throws.
        /// </summary>
        public void RevisarMarcaGlobal()
        {
            _marcandoTodas = true;
            try { int n = Filas.Count; MarcaGlobal = n > 0 && Filas.Count(f => f.Marcada) == n; }
            finally { _marcandoTodas = false; }
        }

        partial void OnMarcaGlobalChanged(bool value)
        {
            if (_marcandoTodas) return;
            MarcarTodas(value);
        }

        /// <summary>
        /// The payment filter is not part of the request; Pintar applies it. The second value
        /// returned by the service is discarded.
        /// </summary>
        [RelayCommand] private void Consultar()
        {
            var filtro = new OtFiltroConsulta
            {
                Orden = FiltroOrden,
                Desde = FiltroDesde,
                Hasta = FiltroHasta,
                Estado = FiltroEstado.Valor,
                Rut = FiltroRut,
                Cliente = FiltroCliente,
                Observaciones = FiltroObs
            };
            (_datos, _) = OrdenTrabajoService.Consultar(filtro);
            _consultaIniciada = true;
            Pintar();
        }

        /// <summary>
        /// An empty payment code shows every cached row. Each row reports its own checkbox changes
        /// so the header checkbox can update. The total sums only the visible rows.
        /// </summary>
        private void Pintar()
        {
            Filas.Clear();
            string pago = FiltroPago?.Valor ?? "";
            foreach (var d in _datos.Where(x => pago == "" || x.PagoEstado == pago))
                Filas.Add(new OtFilaVm { Fila = d, AlMarcar = RevisarMarcaGlobal });
            RevisarMarcaGlobal();
            ConsultaResumen = $"Mostrando {Filas.Count} resultados";
            ConsultaTotal = "$" + InvComun.N0(Filas.Sum(f => f.Total));
        }

        /// <summary>
        /// The dates become empty here rather than today. The cache is emptied and repainted
        /// without calling the service, so the list stays empty until the next Consultar.
        /// </summary>
        [RelayCommand] private void LimpiarConsulta()
        {
            FiltroOrden = ""; FiltroDesde = null; FiltroHasta = null;
            FiltroEstado = EstadosFiltro[0]; FiltroPago = PagosFiltro[0];
            FiltroRut = ""; FiltroCliente = ""; FiltroObs = "";
            _datos.Clear();
            Pintar();
        }

        /// <summary>
        /// Applies the status to the marked visible rows. The list is queried again on success or
        /// failure, which also clears the marks.
        /// </summary>
        [RelayCommand] private void GuardarEstadoMasivo()
        {
            var ids = Filas.Where(f => f.Marcada).Select(f => f.Id).ToList();
            if (ids.Count == 0) { AvisoConsulta("Selecciona al menos una OT.", true); return; }
            if (EstadoMasivo.Valor == "") { AvisoConsulta("Elige un estado para aplicar.", true); return; }
            var (err, _) = OrdenTrabajoService.CambiarEstado(ids, EstadoMasivo.Valor);
            if (err != null) AvisoConsulta(err, true);
            else AvisoConsulta("Estados actualizados.", false);
            Consultar();
        }

        public void ImprimirFila(OtFilaVm f) => Imprimir(f.Id);

        /// <summary>
        /// Only stores the id and opens the confirmation; nothing is cancelled until
        /// ConfirmarAnular.
        /// </summary>
        public void PedirAnular(OtFilaVm f) { _anularId = f.Id; ConfirmAbierto = true; }

        [RelayCommand] private void CancelarAnular() => ConfirmAbierto = false;

        /// <summary>
        /// The dialog closes before the service call, and the list is re-queried whatever the
        /// outcome.
        /// </summary>
        [RelayCommand] private void ConfirmarAnular()
        {
            ConfirmAbierto = false;
            string? err = OrdenTrabajoService.Anular(_anularId);
            if (err != null) AvisoConsulta(err, true);
            else AvisoConsulta($"OT {_anularId} anulada.", false);
            Consultar();
        }

        /// <summary>Refresco incremental de la pestaña — sin tirar popups abiertos.</summary>
        public void Refrescar()
        {
            // Paragraphs are always reloaded with their marks kept. Rows are rebuilt only when the
            // query has run and the tab is visible with no dialog or modal open, so an open popup
            // is not disrupted.
            CargarParrafos();
            if (_consultaIniciada && Pestania == 1 && !ConfirmAbierto && !ModalOtAbierto)
                Consultar();
        }
    }
}
