/*
 * Compares purchase prices for one product across suppliers. Text typed into Q loads suggestions
 * from ComparadorPreciosService.Sugerir after a 250 ms pause. Picking a suggestion, pressing
 * Enter, running Buscar or changing a date calls Ejecutar, which queries
 * ComparadorPreciosService.Buscar. Ejecutar then fills the KPI strings, the Proveedores and
 * Historial rows, and keeps the raw lines in _lineas, which Exportar writes out. The flag
 * _silencio lets code assign Q, Desde and Hasta without triggering their change handlers. _pid
 * carries the chosen product id between calls, and _hayBusqueda decides whether Refrescar and
 * AlAbrir repeat the last search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Comparador de precios de compra: escribir el producto y ver, proveedor por
    /// proveedor, a qué precio lo compró y qué diferencia hay entre ellos — la
    /// ÚLTIMA compra de cada uno y el PROMEDIO del período, que el último precio
    /// solo no muestra.
    ///
    /// SOLO LECTURA. Refresca solo, pero NO mientras las sugerencias están
    /// abiertas: reemplazaría la lista de opciones bajo la mano del usuario.
    /// </summary>
    public partial class ComparadorPreciosViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>Ancho máximo de la barra de diferencia.</summary>
        private const double AnchoBarra = 70;

        /// <summary>
        /// Culture used for every number format in this class, taken from InvComun.Cl.
        /// </summary>
        private static readonly CultureInfo Cl = InvComun.Cl;
        /// <summary>
        /// Restarted on each keystroke, so suggestions load only once typing has paused for the
        /// whole interval.
        /// </summary>
        private readonly DispatcherTimer _debounce;
        /// <summary>
        /// Stays false until the constructor has built the timer, so the Q and Desde handlers
        /// ignore any change that comes before that.
        /// </summary>
        private readonly bool _listo;
        /// <summary>
        /// Set around assignments made by code, so OnQChanged, OnDesdeChanged and OnHastaChanged
        /// skip their own reaction and the caller searches once itself.
        /// </summary>
        private bool _silencio;
        /// <summary>
        /// Product id to search by: 0 means search by text only. Every typed change to Q zeroes it,
        /// so new text is never tied to a product chosen earlier.
        /// </summary>
        private long _pid;
        /// <summary>
        /// True after an Ejecutar that had text or a product id. Refrescar and AlAbrir do nothing
        /// while it is false.
        /// </summary>
        private bool _hayBusqueda;

        /// <summary>Las tablas que este módulo LEE. Solo lectura, y por contrato.</summary>
        public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        {
            "compras_factura", "compras_factura_detalle", "productos"
        };

        /// <summary>
        /// Lo que se está buscando: nombre del producto, o código de barras.
        /// Es el campo que decide TODO lo que muestra la página.
        /// </summary>
        [ObservableProperty] private string _q = "";

        /// <summary>Desde. Por defecto, los últimos 12 meses.</summary>
        [ObservableProperty]
        private DateTime? _desde = DateTime.Today.AddMonths(-12);

        /// <summary>
        /// A null value falls back to today inside Ejecutar.
        /// </summary>
        [ObservableProperty]
        private DateTime? _hasta = DateTime.Today;

        /// <summary>
        /// These four flags only mark which preset button matches Desde. ActualizarRangos sets
        /// them, and they never drive the query.
        /// </summary>
        [ObservableProperty] private bool _rango3;
        [ObservableProperty] private bool _rango6;
        [ObservableProperty] private bool _rango12;
        [ObservableProperty] private bool _rango24;

        /// <summary>Sugerencias de producto mientras se escribe.</summary>
        public ObservableCollection<SugerenciaComparadorRow> Sugerencias { get; } = [];
        /// <summary>
        /// Hides or shows the suggestion popup, and also blocks automatic refresh through
        /// PuedeRefrescarSolo while the popup is open.
        /// </summary>
        [ObservableProperty] private bool _sugerenciasVisibles;
        /// <summary>
        /// Index of the highlighted suggestion, or -1 for none. It is reset each time the list is
        /// reloaded or closed.
        /// </summary>
        private int _activa = -1;

        /// <summary>No hay nada que mostrar todavía: es el estado INICIAL.</summary>
        [ObservableProperty] private bool _vistaInicial = true;

        /// <summary>Se buscó y no apareció esa compra en el período: es otra cosa que el inicial.</summary>
        [ObservableProperty] private bool _vistaSinLineas;
        /// <summary>
        /// Text for the empty state. It names the product or query and the period searched.
        /// </summary>
        [ObservableProperty] private string _mensajeSinLineas = "";

        /// <summary>Aparecieron compras. Es el único estado que muestra la comparación.</summary>
        [ObservableProperty] private bool _vistaResultados;

        /// <summary>
        /// Error text returned by the service, or empty when there is none.
        /// </summary>
        [ObservableProperty] private string _error = "";

        // ----- el producto ------------------------------------------------
        [ObservableProperty] private string _productoNombre = "";
        [ObservableProperty] private string _productoCodigo = "";

        // ----- KPIs -------------------------------------------------------
        [ObservableProperty] private bool _hayProducto;
        /// <summary>
        /// These strings compare the first and last entries of the service's supplier list, using
        /// each supplier's last price.
        /// </summary>
        [ObservableProperty] private string _kpiMejorPrecio = "";
        [ObservableProperty] private string _kpiMejorNombre = "";
        [ObservableProperty] private string _kpiPeorPrecio = "";
        [ObservableProperty] private string _kpiPeorNombre = "";
        [ObservableProperty] private string _kpiAhorro = "";
        [ObservableProperty] private bool _kpiAhorroPositivo;
        [ObservableProperty] private string _kpiAhorroPct = "";
        [ObservableProperty] private string _kpiProveedores = "";
        [ObservableProperty] private string _kpiCompras = "";

        /// <summary>El aviso de que NO todo el historial es del mismo producto.</summary>
        [ObservableProperty] private string _notaPorDescripcion = "";

        /// <summary>Proveedores ordenados del más barato al más caro.</summary>
        public ObservableCollection<ProveedorComparadorRow> Proveedores { get; } = [];

        // ----- el historial -----------------------------------------------
        public ObservableCollection<HistorialComparadorRow> Historial { get; } = [];
        [ObservableProperty] private string _resumenHistorial = "";
        [ObservableProperty] private bool _alcanzoLimite;

        /// <summary>
        /// Raw lines of the last search, which are what Exportar writes. Ejecutar empties this list
        /// before each query.
        /// </summary>
        private List<LineaComparador> _lineas = [];
        /// <summary>
        /// Result message of the last export. Ejecutar clears it at the start of each search.
        /// </summary>
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        public ComparadorPreciosViewModel()
        {
            // Debounce delay: a suggestion query runs 250 ms after the last keystroke.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Stopping the timer inside Tick makes it fire once per pause instead of repeating.
            _debounce.Tick += (_, _) => { _debounce.Stop(); CargarSugerencias(); };
            // _listo is set before ActualizarRangos, so Rango12 starts marked for the default
            // Desde of twelve months back.
            _listo = true;
            ActualizarRangos();
        }

        /// <summary>
        /// Permission check done through Session, using the module's permission key.
        /// </summary>
        public bool TienePermiso => Session.HasPerm("com_comparador");
        public bool SinPermiso => !TienePermiso;

        /// <summary>Repite la búsqueda mientras no hay sugerencias abiertas.</summary>
        public bool PuedeRefrescarSolo => !SugerenciasVisibles;

        /// <summary>
        /// Does nothing until a search has run. After that it repeats Ejecutar with the current Q,
        /// _pid and dates.
        /// </summary>
        public void Refrescar()
        {
            if (_hayBusqueda) Ejecutar();
        }

        /// <summary>
        /// Under two trimmed characters, for example "a", the popup closes. From "ab" on, the timer
        /// restarts and suggestions load after the pause.
        /// </summary>
        partial void OnQChanged(string value)
        {
            if (_silencio || !_listo) return;
            _pid = 0;
            _debounce.Stop();
            if (value.Trim().Length < 2)
            {
                CerrarSugerencias();
                return;
            }
            _debounce.Start();
        }

        /// <summary>
        /// Updates the preset marks before searching, because they depend only on Desde.
        /// </summary>
        partial void OnDesdeChanged(DateTime? value)
        {
            ActualizarRangos();
            if (_listo && !_silencio) Buscar();
        }

        /// <summary>
        /// Only the search is needed here, because the preset marks compare Desde alone.
        /// </summary>
        partial void OnHastaChanged(DateTime? value)
        {
            if (_listo && !_silencio) Buscar();
        }

        /// <summary>
        /// If Desde is exactly six months before today, only Rango6 becomes true. Any other date
        /// leaves all four flags false.
        /// </summary>
        private void ActualizarRangos()
        {
            // Solo para pintar qué botón está marcado. El VALOR lo manda la fecha.
            DateTime? d = Desde?.Date;
            Rango3  = d == DateTime.Today.AddMonths(-3);
            Rango6  = d == DateTime.Today.AddMonths(-6);
            Rango12 = d == DateTime.Today.AddMonths(-12);
            Rango24 = d == DateTime.Today.AddMonths(-24);
        }

        /// <summary>
        /// Gets the month count as text from the button. Text that is not an integer is ignored, so
        /// neither the dates nor the search change.
        /// </summary>
        [RelayCommand]
        private void Rango(string meses)
        {
            // Con _silencio, cambiar Desde y Hasta no lanza dos búsquedas: se busca una vez al final.
            if (!int.TryParse(meses, out int m)) return;
            // Without this guard, setting Desde and then Hasta would each start a search, and the
            // first would run with the old Hasta.
            _silencio = true;
            Desde = DateTime.Today.AddMonths(-m);
            Hasta = DateTime.Today;
            _silencio = false;
            ActualizarRangos();
            Buscar();
        }

        // ------------------------------------------------------------------
        // Sugerencias y búsqueda
        // ------------------------------------------------------------------

        private void CargarSugerencias()
        {
            // Clears the highlight as well, since the old index would point into a list that no
            // longer exists.
            Sugerencias.Clear();
            _activa = -1;
            foreach (var d in ComparadorPreciosService.Sugerir(Q))
                Sugerencias.Add(new SugerenciaComparadorRow { Dato = d });
            // The popup opens only if the service returned at least one suggestion.
            SugerenciasVisibles = Sugerencias.Count > 0;
        }

        /// <summary>La pantalla vuelve a verse: la comparación en curso se repite con los datos de hoy.</summary>
        public void AlAbrir()
        {
            // Skips the repeat while suggestions are open, so the list under the user's cursor is
            // not replaced.
            if (_hayBusqueda && !SugerenciasVisibles) Ejecutar();
        }

        /// <summary>
        /// Hides the popup but keeps the items in the list. It also stops the timer, so a pending
        /// Tick cannot reopen the popup.
        /// </summary>
        public void CerrarSugerencias()
        {
            _debounce.Stop();
            SugerenciasVisibles = false;
            _activa = -1;
            foreach (var s in Sugerencias) s.Activa = false;
        }

        /// <summary>
        /// With three suggestions and _activa at -1, moving down gives 0. Moving down from 2 stays
        /// at 2. Moving up from -1 or from 0 gives 0.
        /// </summary>
        public void MoverSugerencia(int delta)
        {
            if (!SugerenciasVisibles || Sugerencias.Count == 0) return;
            _activa = delta > 0 ? Math.Min(_activa + 1, Sugerencias.Count - 1)
                                : Math.Max(_activa - 1, 0);
            for (int i = 0; i < Sugerencias.Count; i++)
                Sugerencias[i].Activa = i == _activa;
        }

        /// <summary>
        /// Picks the highlighted suggestion if one is valid. Otherwise it searches by whatever text
        /// is in Q.
        /// </summary>
        public void Enter()
        {
            if (SugerenciasVisibles && _activa >= 0 && _activa < Sugerencias.Count)
                Elegir(Sugerencias[_activa]);
            else
                Buscar();
        }

        /// <summary>
        /// The silence stops OnQChanged from zeroing _pid and restarting the timer. _pid keeps the
        /// suggestion's id only when the suggestion is a product, otherwise it is 0 for a text
        /// search.
        /// </summary>
        public void Elegir(SugerenciaComparadorRow s)
        {
            _silencio = true;
            Q = s.Texto;
            _silencio = false;
            _pid = s.EsProducto ? s.Dato.Id : 0;
            CerrarSugerencias();
            Ejecutar();
        }

        /// <summary>
        /// Closes the popup first, so an open suggestion list cannot stay over the results.
        /// </summary>
        [RelayCommand]
        private void Buscar()
        {
            CerrarSugerencias();
            Ejecutar();
        }

        /// <summary>
        /// Rounds half away from zero to whole units before formatting, so 1234.5 is shown as 1235
        /// with the culture's group separator.
        /// </summary>
        private static string Clp(double n) => "$" + Math.Round(n, MidpointRounding.AwayFromZero).ToString("N0", Cl);
        /// <summary>
        /// Shows up to two decimals and drops trailing zeros, so 12.5 is shown without a second
        /// decimal digit.
        /// </summary>
        private static string Num(double n) => n.ToString("#,##0.##", Cl);

        // ------------------------------------------------------------------
        // La consulta
        // ------------------------------------------------------------------

        private void Ejecutar()
        {
            Estado = "";

            string q = Q.Trim();
            // Null dates fall back to the last twelve months ending today, matching the field
            // defaults.
            DateTime desde = Desde ?? DateTime.Today.AddMonths(-12);
            DateTime hasta = Hasta ?? DateTime.Today;
            _hayBusqueda = q.Length > 0 || _pid > 0;

            // The clearing happens before the early returns, so rows from an earlier search never
            // stay next to a different state.
            Proveedores.Clear();
            Historial.Clear();
            _lineas = [];
            Error = "";
            HayProducto = false;

            // El estado inicial NO es un error: no se ha preguntado nada todavía.
            if (!_hayBusqueda)
            {
                VistaInicial = true;
                VistaSinLineas = false;
                VistaResultados = false;
                return;
            }

            // _pid takes the id returned by the service, so a later refresh reuses it.
            var res = ComparadorPreciosService.Buscar(q, _pid, desde, hasta);
            _pid = res.Pid;
            Error = res.Error ?? "";
            _lineas = res.Lineas;
            VistaInicial = false;

            // Only one of VistaInicial, VistaSinLineas and VistaResultados is left true on each
            // path through this method.
            if (res.Lineas.Count == 0)
            {
                VistaResultados = false;
                VistaSinLineas = true;
                // Uses the product name when the service identified one, and falls back to the
                // typed query otherwise.
                string nombre = (res.Producto.HasValue ? res.Producto.Value.Item3 : null)
                                ?? q;
                MensajeSinLineas =
                    $"No hay compras de «{nombre}» entre el {desde:dd-MM-yyyy} y el {hasta:dd-MM-yyyy}. " +
                    "Prueba con un período más amplio o con otra palabra del nombre que usa el proveedor en su factura.";
                return;
            }

            VistaSinLineas = false;
            VistaResultados = true;

            if (res.Producto.HasValue)
            {
                var (_, codigo, nombre) = res.Producto.Value;
                HayProducto = true;
                ProductoNombre = nombre;
                ProductoCodigo = codigo;
            }

            // ----- KPIs -------------------------------------------------
            var provs = res.Proveedores;
            // Taking provs[0] and provs[^1] assumes the supplier list is not empty whenever there
            // are lines, and that it is ordered from cheapest to most expensive.
            var mejor = provs[0];
            var peor = provs[^1];
            // With a best price of 1000 and a worst of 1250, the difference is 250 and the
            // percentage is 250*100/1250, shown as "20% más barato". With a single supplier both
            // are 0, and KpiAhorroPositivo is false.
            double diferencia = peor.UltPrecio > 0 ? peor.UltPrecio - mejor.UltPrecio : 0;

            KpiMejorPrecio = Clp(mejor.UltPrecio);
            KpiMejorNombre = Corta(mejor.Nombre, 28);
            KpiPeorPrecio = Clp(peor.UltPrecio);
            KpiPeorNombre = Corta(peor.Nombre, 28);
            KpiAhorro = Clp(diferencia);
            KpiAhorroPositivo = diferencia > 0;
            KpiAhorroPct = (peor.UltPrecio > 0
                    ? Math.Round(diferencia * 100 / peor.UltPrecio, MidpointRounding.AwayFromZero)
                    : 0).ToString("0", Cl) + "% más barato";
            KpiProveedores = provs.Count.ToString(Cl);
            KpiCompras = $"{res.Lineas.Count} compra(s) en el período";

            // ----- cuadro de proveedores --------------------------------
            for (int i = 0; i < provs.Count; i++)
            {
                var p = provs[i];
                // Here the percentage is relative to the best price, not the worst: a price of
                // 1250 against 1000 gives +250 and +25%.
                double dif = p.UltPrecio - mejor.UltPrecio;
                double pct = mejor.UltPrecio > 0 ? dif / mejor.UltPrecio * 100 : 0;
                // UltFecha is parsed with the invariant culture. If it cannot be parsed, the age
                // is shown as 0 days and the row is not marked old.
                int dias = DateTime.TryParse(p.UltFecha, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var uf)
                    ? (int)(DateTime.Now - uf).TotalDays : 0;

                // BarraAncho limits pct to the range 3 to 100 and scales it to AnchoBarra. For
                // example, 25% gives 17.5, and the best row at 0% still gets 2.1 so a bar is
                // visible. Antiguo marks a last purchase more than 180 days old.
                Proveedores.Add(new ProveedorComparadorRow
                {
                    EsMejor = i == 0,
                    Nombre = p.Nombre,
                    SubLinea = p.Rut.Length > 0 ? p.Rut : "—",
                    PorDescripcion = p.Exactos == 0 && res.Pid > 0,
                    UltimoPrecio = Clp(p.UltPrecio),
                    UltimaCompra = InvComun.Fecha(p.UltFecha),
                    Antiguo = dias > 180,
                    HaceDias = "hace " + dias + " días",
                    MasBarato = Clp(p.Min),
                    MasCaro = Clp(p.Max),
                    Promedio = Clp(p.Promedio),
                    Compras = p.N + " · " + Num(p.Cantidad) + " u.",
                    Diferencia = "+" + Clp(dif),
                    DiferenciaPct = "+" + Math.Round(pct, MidpointRounding.AwayFromZero).ToString("0", Cl) + "%",
                    BarraAncho = Math.Min(100, Math.Max(3, pct)) / 100 * AnchoBarra,
                });
            }

            // ----- la nota de calidad -----------------------------------
            int deDescripcion = res.Lineas.Count(l => !l.Exacto);
            // The note appears only in a search by product, and only when some lines matched by
            // invoice text instead of by product.
            NotaPorDescripcion = (res.Pid > 0 && deDescripcion > 0)
                ? $"{deDescripcion} de {res.Lineas.Count} línea(s) coinciden solo por el texto de la factura, no por producto conciliado. " +
                  "Puede haber formatos distintos (caja vs unidad): revísalas en el historial de abajo antes de decidir."
                : "";

            // ----- historial --------------------------------------------
            foreach (var l in res.Lineas)
                Historial.Add(new HistorialComparadorRow
                {
                    Fecha = InvComun.Fecha(l.Fecha),
                    FechaOrden = l.Fecha,
                    Proveedor = l.Proveedor,
                    Descripcion = l.Descripcion,
                    InsigniaPorDescripcion = !l.Exacto && res.Pid > 0,
                    InsigniaProducto = l.Exacto,
                    Documento = (l.TipoDoc + " " + l.Folio).Trim(),
                    Cantidad = Num(l.Cantidad),
                    CantidadNum = l.Cantidad,
                    PrecioUnit = Clp(l.Neto),
                    PrecioUnitNum = l.Neto,
                    TotalLinea = Clp(l.Subtotal),
                    TotalLineaNum = l.Subtotal,
                });

            // States the period actually searched, including the fallback dates when Desde or
            // Hasta is null.
            ResumenHistorial =
                $"{res.Lineas.Count} compra(s) entre el {desde:dd-MM-yyyy} y el {hasta:dd-MM-yyyy}. " +
                "Los precios son netos, sin IVA.";
            AlcanzoLimite = res.Lineas.Count >= 800;
        }

        /// <summary>
        /// Truncates without an ellipsis: a 30-character name keeps its first 28 characters.
        /// </summary>
        private static string Corta(string s, int n) => s.Length <= n ? s : s[..n];

        // ------------------------------------------------------------------
        // Exportar
        // ------------------------------------------------------------------

        [RelayCommand]
        private void Exportar()
        {
            // Exports _lineas from the last Ejecutar, not the formatted rows. Prices and subtotals
            // are rounded to whole units, and the last column records whether the line matched by
            // product or by description. The widths array has one entry for each of the ten
            // headers.
            var (ok, msg) = InvComun.Exportar(
                "comparador", "Comparador",
                new[] { "Fecha", "Proveedor", "RUT", "Documento", "Folio", "Descripcion",
                        "Cantidad", "Precio unitario neto", "Subtotal", "Coincidencia" },
                _lineas.Select(l => (IReadOnlyList<object>)[
                    InvComun.Fecha(l.Fecha), l.Proveedor, l.RutProveedor, l.TipoDoc, l.Folio,
                    l.Descripcion, l.Cantidad, Math.Round(l.Neto, MidpointRounding.AwayFromZero),
                    Math.Round(l.Subtotal, MidpointRounding.AwayFromZero), l.Exacto ? "PRODUCTO" : "DESCRIPCION"]),
                new double[] { 12, 30, 14, 16, 12, 45, 10, 18, 14, 14 });
            // The export result goes to Estado and EstadoEsError, which Ejecutar clears at the
            // start of the next search.
            EstadoEsError = !ok;
            Estado = msg;
        }
    }
}
