using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels {
    /// Las órdenes de compra que se le encargan a un proveedor. El MRP las propone cuando falta
    /// material, se genera el PDF para mandarla y, cuando el proveedor despacha, se recibe aquí
    /// (el material entra al stock).
    public partial class OrdenesCompraViewModel : ViewModelBase, IEnVivo, IRefrescable {
        public bool ConTerreno { get; } = Session.TerrenoActivo();
        public bool ConMrp { get; } = Session.IndustriaActiva();

        // ---------------- A quién se le manda ----------------

        /// Los proveedores a los que se les emite la orden (los de Subcontratos).
        public List<string> Proveedores { get; private set; } = new();

        // ---------------- Nueva orden ----------------

        /// A qué lado se van estos productos: Despensa (queda en la bodega) o, con Terreno, una obra.
        public List<ComboItem> Destinos { get; private set; } = new();
        [ObservableProperty] private ComboItem? _destino;
        private bool _cargandoDestino;
        partial void OnDestinoChanged(ComboItem? value) {
            // Only a user change on an order open in the modal is persisted; the new-order modal
            // uses NDestino instead, so it never reaches here.
            if (_cargandoDestino || value == null || !ModalAbierto || Actual == null) return;
            long id = Actual.Id;
            string? error = OrdenesCompraService.AsignarDestino(id, value.Id > 0 ? value.Id : (long?)null);
            if (error != null) {
                Error = error;
                // On failure the combo is rebuilt on the order's stored obra, so the screen goes
                // back to what is actually saved.
                CargarDestinos(Actual.ObraId ?? 0);
                return;
            }
            // The order is reread so Numero and Destino in the notice reflect the assignment; if
            // it vanished, the previous copy is kept.
            Actual = OrdenesCompraService.De(Actual.Id) ?? Actual;
            Error = "";
            Cargar();
            Aviso($"Orden N° {Actual.Numero} asignada a {Actual.Destino}.", false);
        }

        /// <summary>
        /// elegido is the obra id to preselect, or 0 for Despensa; a value with no match falls back
        /// to the first item.
        /// </summary>
        private void CargarDestinos(long elegido) {
            var lista = new List<ComboItem> { new ComboItem(0, "Despensa (queda en la bodega)") };
            if (ConTerreno) {
                using var c = Db.Open();
                // Finished and cancelled obras are hidden, except the one already chosen, so an
                // order that points to a closed obra still shows its destination.
                lista.AddRange(TerrenoService.Obras(c, false)
                    .Where(o => o.Estado != "TERMINADA" && o.Estado != "ANULADA" || o.Id == elegido)
                    .Select(o => new ComboItem(o.Id, o.Codigo + " · " + o.Nombre)));
            }
            // The guard flag stops OnDestinoChanged from treating this programmatic selection as a
            // user choice and writing it back to the order.
            _cargandoDestino = true;
            Destinos = lista;
            OnPropertyChanged(nameof(Destinos));
            // lista[0] always exists because Despensa is added before any obra.
            Destino = lista.FirstOrDefault(d => d.Id == elegido) ?? lista[0];
            _cargandoDestino = false;
        }
        [ObservableProperty] private bool _nuevaAbierta;
        [ObservableProperty] private string _nProveedor = "";
        [ObservableProperty] private DateTime? _nParaFecha;
        [ObservableProperty] private ComboItem? _nDestino;
        [ObservableProperty] private string _nObservacion = "";
        [ObservableProperty] private string _nError = "";

        public ObservableCollection<LineaNuevaOc> NLineas { get; } = new();
        /// El maestro de productos, por nombre: la línea nueva se elige de acá (buscador), nunca se tipea.
        /// Cada producto trae su costo neto.
        public List<string> ProductosOc { get; private set; } = new();
        /// <summary>
        /// Keys are "codigo · nombre" and compare case-insensitively, so a name typed with
        /// different case still resolves to the same product.
        /// </summary>
        private Dictionary<string, (long Id, double Costo)> _productosOc = new();

        // ---------------- Las órdenes ----------------

        public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "fabrica_oc", "fabrica_oc_detalle" };
        public ObservableCollection<OrdenCompraRow> Ordenes { get; } = new();
        [ObservableProperty] private bool _conCerradas;
        partial void OnConCerradasChanged(bool value) => Cargar();
        [ObservableProperty] private string _kpiAbiertas = "";
        [ObservableProperty] private string _kpiMonto = "";
        [ObservableProperty] private string _kpiAtrasadas = "";
        [ObservableProperty] private string _mensaje = "";
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private bool _modalAbierto;
        [ObservableProperty] private OrdenesCompraService.Orden? _actual;
        public ObservableCollection<LineaOcRow> Lineas { get; } = new();
        public IReadOnlyList<string> TiposDoc { get; } = CompraService.TiposDoc;
        public IReadOnlyList<string> Pagos { get; } = CompraService.Pagos;
        public IReadOnlyList<string> Medios { get; } = CompraService.MediosPago;

        // La recepción: el documento con que llegó el material (es el que va a Compras → Facturas).
        [ObservableProperty] private string _tipoDoc = "Factura";
        [ObservableProperty] private string _folio = "";
        [ObservableProperty] private DateTime? _fechaDoc = DateTime.Today;
        [ObservableProperty] private string _pago = "DEBE";
        [ObservableProperty] private string _medio = "TRANSFERENCIA";

        [ObservableProperty] private string _proveedor = "";
        [ObservableProperty] private DateTime? _paraFecha;
        [ObservableProperty] private string _observacion = "";
        [ObservableProperty] private string _error = "";
        [ObservableProperty] private bool _recibiendo;

        private readonly List<long> _quitadas = new();

        public OrdenesCompraViewModel() => Cargar();

        [RelayCommand]
        private void Nueva() {
            if (!ReposicionService.PuedeComprar) {
                Aviso("Crear órdenes de compra pide el permiso de Compras.", true);
                return;
            }
            Proveedores = SubcontratosService.NombresProveedores();
            OnPropertyChanged(nameof(Proveedores));
            CargarProductosOc();
            CargarDestinos(0);
            NDestino = Destinos[0];
            NProveedor = "";
            NParaFecha = DateTime.Today.AddDays(3);      // plazo por defecto: a tres días
            NObservacion = ""; NError = "";
            NLineas.Clear(); AgregarLinea();
            NuevaAbierta = true;
        }

        /// El maestro de productos, por nombre, con su costo neto como punto de partida.
        /// Corre al abrir la modal y también al abrir una orden en borrador (para poder sumar líneas).
        private void CargarProductosOc() {
            using (var c = Db.Open()) {
                // El costo se calcula una vez por producto al cargar, no al tipear.
                _productosOc = new Dictionary<string, (long Id, double Costo)>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in Db.Query(c,
                        "SELECT id, codigo, nombre FROM productos WHERE IFNULL(activo,1) = 1 ORDER BY nombre"))
                    _productosOc[$"{r["codigo"]} · {r["nombre"]}"] =
                        (Convert.ToInt64(r["id"]), ProduccionService.CostoNeto(c, Convert.ToInt64(r["id"])));
            }
            ProductosOc = _productosOc.Keys.ToList();
            OnPropertyChanged(nameof(ProductosOc));
        }

        [RelayCommand]
        private void AgregarLinea() {
            var l = new LineaNuevaOc();
            // El neto vacío se rellena con el costo del producto elegido.
            l.PropertyChanged += (_, e) => {
                if (e.PropertyName != nameof(LineaNuevaOc.Producto)) return;
                // The cost is only filled in when the net is empty, so a price the user typed is
                // never overwritten; a cost of 0 leaves it blank.
                if (l.PrecioTxt.Trim().Length == 0 &&
                    _productosOc.TryGetValue(l.Producto.Trim(), out var p) && p.Costo > 0)
                    l.PrecioTxt = p.Costo.ToString("0.##", InvComun.Cl);
            };
            NLineas.Add(l);
        }
        [RelayCommand]
        private void CerrarNueva() => NuevaAbierta = false;

        [RelayCommand]
        private void CrearNueva() {
            var items = new List<(long productoId, double cantidad, double precio)>();
            // Rows with neither product nor quantity are skipped, so the blank trailing row does
            // not block creation.
            foreach (var l in NLineas.Where(x => x.Producto.Trim().Length > 0 || x.CantidadTxt.Trim().Length > 0)) {
                if (!_productosOc.TryGetValue(l.Producto.Trim(), out var p)) {
                    NError = "«" + l.Producto + "» no es un producto del maestro: elígelo de la lista.";
                    return;
                }
                if (!InvComun.LeerNumero(l.CantidadTxt, out var cant) || cant <= 0) {
                    NError = "Indica la cantidad de " + l.Producto + ".";
                    return;
                }
                double neto = 0;
                // An empty net is accepted and goes as 0; only text that is not a number, or a
                // negative one, is rejected.
                if (l.PrecioTxt.Trim().Length > 0 && (!InvComun.LeerNumero(l.PrecioTxt, out neto) || neto < 0)) {
                    NError = "El neto de " + l.Producto + " es un número.";
                    return;
                }
                items.Add((p.Id, cant, neto));
            }
            var (id, numero, error) = OrdenesCompraService.Crear(NProveedor, NParaFecha, items, NObservacion);
            if (error != null) { NError = error; return; }
            // El destino (Terreno) se asigna aquí mismo: la orden nace ya dirigida a la obra.
            var d = NDestino;
            // The destination is assigned after the order exists and its error is ignored, so a
            // failed assignment leaves the order in Despensa while the notice still names the
            // obra.
            if (d != null && d.Id > 0) OrdenesCompraService.AsignarDestino(id, d.Id);
            NuevaAbierta = false;
            Cargar();
            Aviso($"Orden de compra N° {numero} creada en borrador para {(d != null && d.Id > 0 ? d.Nombre : "Despensa")}. Ábrela para enviarla.", false);
        }

        // ---------------- Refresco suspendido con la modal ----------------

        public bool PuedeRefrescarSolo => !ModalAbierto && !NuevaAbierta;
        public void Refrescar() => Cargar();

        private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        [RelayCommand]
        private void Cargar() {
            // The list is cleared before the try, so a load failure leaves the grid empty with the
            // error in the status bar.
            Ordenes.Clear();
            try {
                var lista = OrdenesCompraService.Lista(ConCerradas);
                foreach (var o in lista) Ordenes.Add(new OrdenCompraRow { O = o });
                var abiertas = lista.Where(o => o.Abierta).ToList();
                KpiAbiertas = abiertas.Count.ToString();
                KpiMonto = "$" + InvComun.N0(abiertas.Sum(o => o.Neto));
                // Overdue orders are counted from the rows, which may include closed ones when
                // ConCerradas is on.
                KpiAtrasadas = Ordenes.Count(o => o.Atrasada).ToString();
                Mensaje = lista.Count > 0 ? "" : (ConMrp
                    ? "No hay órdenes de compra abiertas. Se generan desde Industria → Planificación de materiales («Generar órdenes de compra»)."
                    : "No hay órdenes de compra abiertas. Crea la primera con «Nueva orden».");
            } catch (Exception e) {
                Aviso("No se pudo cargar: " + e.Message, true);
            }
        }

        /// Propone, con los materiales del MRP, una orden en borrador por proveedor. Nada entra al stock:
        /// la propuesta se revisa, se manda y se recibe después.
        [RelayCommand]
        private void Generar() {
            if (!ReposicionService.PuedeComprar) {
                Aviso("Generar órdenes de compra pide el permiso de Compras.", true);
                return;
            }
            // 14 is the planning horizon in days, matching the "próximos 14 días" in the notice.
            var compras = IndustriaService.Materiales(14, true, Session.SucursalId);
            var (ordenes, lineas, omitidos) = OrdenesCompraService.GenerarDesdeMrp(compras);
            Cargar();
            Aviso(ordenes == 0
                ? "No hay nada que comprar para los próximos 14 días (o ya está en órdenes abiertas)."
                : $"Se crearon {ordenes} orden(es) de compra en borrador con {lineas} insumo(s). Revísalas y envíalas." +
                  (omitidos.Count > 0 ? " " + string.Join(" ", omitidos) : ""),
                omitidos.Count > 0);
        }

        // ---------------- Modal: revisar, mandar, recibir ----------------

        public string Titulo => Actual == null ? "" : $"Orden de compra N° {Actual.Numero} · {new OrdenCompraRow { O = Actual }.Estado}";
        public bool Editable => Actual?.Editable ?? false;      // los montos y cantidades se afinan en borrador
        public bool PuedeEnviar => Actual?.Estado == "BORRADOR";
        public bool PuedeRecibir => Actual?.Abierta ?? false;
        public bool PuedeAnular => Actual?.Abierta ?? false;
        /// <summary>
        /// These properties all derive from Actual, so they are raised together each time it
        /// changes.
        /// </summary>
        partial void OnActualChanged(OrdenesCompraService.Orden? value) {
            foreach (var p in new[] { nameof(Titulo), nameof(Editable), nameof(PuedeEnviar), nameof(PuedeRecibir), nameof(PuedeAnular) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// Negative quantities or prices count as 0 here so the total never goes below zero while
        /// the user is typing.
        /// </summary>
        public string TotalModal => "Neto $" + InvComun.N0(Lineas.Sum(l => Math.Max(0, l.Cantidad) * Math.Max(0, l.Precio)));

        public void Abrir(OrdenCompraRow r) {
            var o = OrdenesCompraService.De(r.O.Id);
            if (o == null) { Aviso("La orden ya no existe.", true); Cargar(); return; }
            Actual = o;
            Proveedores = SubcontratosService.NombresProveedores();
            OnPropertyChanged(nameof(Proveedores));      // el compositor filtra contra esta lista
            Proveedor = o.Proveedor;
            ParaFecha = o.ParaFecha;
            Observacion = o.Observacion;
            // Lines removed from a previous order must not leak into this one.
            _quitadas.Clear();
            if (o.Editable) CargarProductosOc();         // líneas nuevas siempre se eligen del maestro
            Lineas.Clear();
            foreach (var l in o.Lineas) {
                var row = new LineaOcRow { L = l, CantidadTxt = l.Cantidad.ToString("0.###", InvComun.Cl), PrecioTxt = l.NetoUnitario.ToString("0.##", InvComun.Cl) };
                // El total cambia al editar cantidad o neto: la fila avisa y la modal recalcula.
                row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TotalModal));
                Lineas.Add(row);
            }
            OnPropertyChanged(nameof(TotalModal));
            Recibiendo = false; Error = "";
            Folio = "";                 // el documento con que llegó, lo pone quien recibe
            FechaDoc = DateTime.Today;
            TipoDoc = "Factura"; Pago = "DEBE";
            CargarDestinos(o.ObraId ?? 0);
            ModalAbierto = true;
        }
        [RelayCommand]
        private void Cerrar() => ModalAbierto = false;

        /// Líneas que se le agregan a una orden en borrador: se eligen del maestro, igual que la nueva.
        [RelayCommand]
        private void AgregarLineaOc() {
            if (!Editable) return;
            // Id 0 marks the row as new, so QuitarLineaOc does not record it in _quitadas and
            // LeerLineas reads it through the master.
            var fila = new LineaOcRow { L = new OrdenesCompraService.Linea(0, 0, "", "", "", 0, 0) };
            fila.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(LineaOcRow.Producto) && fila.PrecioTxt.Trim().Length == 0 &&
                    _productosOc.TryGetValue(fila.Producto.Trim(), out var p) && p.Costo > 0)
                    fila.PrecioTxt = p.Costo.ToString("0.##", InvComun.Cl);
                OnPropertyChanged(nameof(TotalModal));
            };
            Lineas.Add(fila);
        }
        public void QuitarLineaOc(LineaOcRow l) {
            if (!Editable) return;
            // Only saved lines are remembered; they are sent as quantity 0 and price 0 so the
            // service can delete them.
            if (l.L.Id > 0) _quitadas.Add(l.L.Id);
            Lineas.Remove(l);
            OnPropertyChanged(nameof(TotalModal));
        }

        /// Lee la grilla: cantidad y neto por línea (el MRP propone por pack; aquí se afina al empaque
        /// real). Si algo no es un número, la orden NO se toca (todo o nada).
        private List<(long id, double cantidad, double precio)>? LeerLineas()
            => LeerLineas(out _);

        /// Lee la grilla y ADEMÁS devuelve las líneas nuevas (las que se eligen del maestro): la orden
        /// en borrador aprende a pedir un producto que el MRP no consideró.
        private List<(long productoId, double cantidad, double precio)>? LeerLineas(
                out List<(long productoId, double cantidad, double precio)> nuevas) {
            nuevas = new();
            // New rows are checked against the master before any saved line is read; the first
            // error stops the read and nothing is returned.
            foreach (var l in Lineas.Where(x => x.EsNueva)) {
                if (l.Producto.Trim().Length == 0 && l.CantidadTxt.Trim().Length == 0) continue;
                if (!_productosOc.TryGetValue(l.Producto.Trim(), out var p)) {
                    Error = "Elige el producto de la línea nueva con el buscador."; return null;
                }
                if (l.Cantidad <= 0) { Error = "Indica la cantidad de " + l.Producto + "."; return null; }
                if (l.PrecioTxt.Trim().Length > 0 && l.Precio < 0) {
                    Error = "El neto de " + l.Producto + " es un número."; return null;
                }
                // An empty price is taken as 0.
                nuevas.Add((p.Id, l.Cantidad, Math.Max(0, l.Precio)));
            }
            // Saved lines may go to 0 but not below; a 0 quantity travels like a removal.
            var torpes = Lineas.Where(x => x.EsGuardada).FirstOrDefault(l => l.Cantidad < 0 || l.Precio < 0);
            if (torpes != null) { Error = "Revisa " + torpes.Descripcion + ": cantidad y precio deben ser números (0 o más)."; return null; }
            // Example: saved lines 5 and 8 plus removed line 9 give (5,q,p), (8,q,p), (9,0,0).
            return Lineas.Where(x => x.EsGuardada).Select(l => (l.L.Id, l.Cantidad, l.Precio))
                .Concat(_quitadas.Select(id => (id, 0.0, 0.0)))
                .ToList();
        }

        [RelayCommand]
        private void Guardar() {
            if (Actual == null) return;
            var items = LeerLineas(out var nuevas);
            if (items == null) return;
            var error = OrdenesCompraService.Guardar(Actual.Id, Proveedor, ParaFecha, Observacion, items, nuevas);
            if (error != null) { Error = error; return; }
            ModalAbierto = false;
            Cargar();
            Aviso($"Orden N° {Actual.Numero} guardada.", false);
        }

        [RelayCommand]
        private void Enviar() {
            if (Actual == null) return;
            var items = LeerLineas(out var nuevas);
            if (items == null) return;
            // It is saved first and only marked as sent if saving worked, so the PDF always
            // reflects the edited grid.
            var error = OrdenesCompraService.Guardar(Actual.Id, Proveedor, ParaFecha, Observacion, items, nuevas) ?? OrdenesCompraService.MarcarEnviada(Actual.Id);
            if (error != null) { Error = error; return; }
            // «Mandarla» es sacar el PDF: queda en la carpeta de descargas y se abre.
            var o = OrdenesCompraService.De(Actual.Id)!;
            var pdf = DescargarPdf(o);
            ModalAbierto = false;
            Cargar();
            Aviso($"Orden N° {o.Numero} marcada como enviada a {o.Proveedor}." +
                  (pdf == null ? " El PDF quedó en " + Carpetas.DescargasNombre + " para mandarlo." : " " + pdf), pdf != null);
        }

        /// El PDF de la orden, cargado de nuevo: la lista puede venir del refresco y por eso trae datos viejos.
        [RelayCommand]
        private void VerPdf() {
            if (Actual == null) return;
            var pdf = DescargarPdf(OrdenesCompraService.De(Actual.Id) ?? Actual);
            // DescargarPdf returns null on success, which clears the error line.
            Error = pdf ?? "";
        }
        private static string? DescargarPdf(OrdenesCompraService.Orden o) {
            try {
                string ruta = Carpetas.RutaLibre($"Orden de compra {o.Numero} - {o.Proveedor}", ".pdf");
                System.IO.File.WriteAllBytes(ruta, OrdenesCompraService.Documento(o).Generar());
                Plataforma.AbrirEnSistema(ruta);
                return null;
            } catch (Exception e) { return "No se pudo armar el PDF: " + e.Message; }
        }

        [RelayCommand]
        private void Anular() {
            if (Actual == null) return;
            var error = OrdenesCompraService.Anular(Actual.Id);
            if (error != null) { Error = error; return; }
            ModalAbierto = false;
            Cargar();
            Aviso($"Orden N° {Actual.Numero} anulada.", false);
        }

        // ---------------- La recepción: llegó el proveedor ----------------

        /// Pide el documento con que llegó el material. Lo que se confirme aquí es lo que entra al stock.
        [RelayCommand]
        private void EmpezarRecepcion() { Recibiendo = true; Error = ""; }

        [RelayCommand]
        private void ConfirmarRecepcion() {
            if (Actual == null) return;
            // Reception only sends saved lines; new rows are saved to the order first and the
            // grid is reread so they are received with their saved ids.
            var items = LeerLineas(out var nuevas);
            if (items == null) return;
            DateTime fd;
            if (FechaDoc is DateTime f) fd = f;
            else { Error = "Indica la fecha del documento."; return; }
            if (nuevas.Count > 0) {
                var errorG = OrdenesCompraService.Guardar(Actual.Id, Proveedor, ParaFecha, Observacion, items, nuevas);
                if (errorG != null) { Error = errorG; return; }
                var o = OrdenesCompraService.De(Actual.Id);
                if (o == null) { Error = "La orden ya no existe."; return; }
                Actual = o;
                _quitadas.Clear();
                Lineas.Clear();
                foreach (var l in o.Lineas) {
                    var row = new LineaOcRow { L = l, CantidadTxt = l.Cantidad.ToString("0.###", InvComun.Cl), PrecioTxt = l.NetoUnitario.ToString("0.##", InvComun.Cl) };
                    row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TotalModal));
                    Lineas.Add(row);
                }
                OnPropertyChanged(nameof(TotalModal));
                items = LeerLineas();
                if (items == null) return;
            }
            var (_, error) = OrdenesCompraService.Recibir(
                Actual.Id, TipoDoc, Folio.Trim(), fd, Pago, Medio, items);
            if (error != null) { Error = error; return; }
            ModalAbierto = false;
            Cargar();
            Aviso($"Orden N° {Actual.Numero} recibida: la compra quedó registrada en Compras → Facturas (entró al stock).", false);
        }
    }
}
