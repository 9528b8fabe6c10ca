/*
 * Builds a product feasibility report: it loads per-product sales aggregates for a chosen period
 * from ReporteFactibilidadService, wraps each one in an FxFila with the VAT divisor, gives each a
 * verdict from user-editable thresholds, and paints a filtered, sorted table with KPI and total
 * strings. Cargar reloads the data on a period change, a retry or Refrescar. Filter, sort, KPI and
 * threshold changes only repaint the rows already in _datos through Pintar. Per-product detail is
 * fetched lazily and cached by product id, and both the detail modal and the scenario simulator
 * use it. Threshold and dispatch inputs are saved to Prefs on every change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // =====================================================================
    // Factibilidad de Productos.
    //
    // No costea por producto (eso es "Margen por Producto"): cuenta lo que ya pasó —
    // cuánto se vende de verdad por mes, hacia quién, cuándo fue la última vez, en qué
    // tendencia anda — y de ahí saca el veredicto. Incluye un simulador de escenarios
    // con despacho propio (km, rendimiento, litro, peajes).
    // =====================================================================
    public partial class ReporteFactibilidadViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>
        /// Navigation callback that receives a screen name; it may be null, so every call goes
        /// through ?.Invoke.
        /// </summary>
        private readonly Action<string> _irA;
        // IVA del negocio (LeerTasaIva); nada literal escrito.
        private readonly double _ivaPct;                 // p. ej. 19
        /// <summary>
        /// Divisor that turns gross amounts into net ones: with 19 % it is 1.19, so a 1190 gross
        /// price gives 1000 net.
        /// </summary>
        private readonly double _ivaDiv;                 // 1 + p/100

        /// <summary>
        /// While this is true, the criteria, dispatch, category, search, inactive and period
        /// handlers return early, so nothing is saved or recomputed while the screen is being set
        /// up.
        /// </summary>
        private bool _cargandoPrefs;

        public ReporteFactibilidadViewModel(Action<string>? irA = null)
        {
            _irA = irA;
            _ivaPct = Math.Round(ReporteAnalisisCostosViewModel.LeerTasaIva() * 100.0, 2);
            _ivaDiv = 1.0 + (_ivaPct / 100.0);

            _cargandoPrefs = true;
            try
            {
                // Categoría: "(Todas)" + las del catálogo de productos, con una sola lectura.
                Categorias.Add("(Todas)");
                // "(Todas)" is added before the catalog read, so Categorias[0] exists even when
                // this read throws.
                foreach (var c in ReporteFactibilidadService.Categorias()) Categorias.Add(c);
            }
            catch (Exception ex) { Bitacora.Escribir("FACTIBILIDAD", ex); }
            _categoria = Categorias[0];

            // Periodos is filled by its field initializer before this body runs, so index 1 is the
            // 12-month option.
            _periodo = Periodos[1]; // últimos 12 meses

            // Criterios de decisión y escenario del simulador: Prefs.
            try
            {
                // If a Prefs read throws, this field and the ones after it keep their
                // field-initializer values, which match these defaults.
                _cMargen   = Prefs.GetTexto("fx_cMargen", "15");
                _cRotacion = Prefs.GetTexto("fx_cRotacion", "2");
                _cDias     = Prefs.GetTexto("fx_cDias", "90");
                _sKm       = Prefs.GetTexto("fx_sKm", "0");
                _sRend     = Prefs.GetTexto("fx_sRend", "10");
                _sLitro    = Prefs.GetTexto("fx_sLitro", "0");
                _sPeajes   = Prefs.GetTexto("fx_sPeajes", "0");
                _sUdsViaje = Prefs.GetTexto("fx_sUdsViaje", "1");
                // The flag is stored as the text "1" or "0", the same form OnSDespOnChanged
                // writes.
                _sDespOn   = Prefs.GetTexto("fx_sDespOn", "0") == "1";
            }
            catch { }
            _cargandoPrefs = false;

            // SimCalc runs before Cargar, while _datos is still empty.
            SimCalc();
            // The first load does not keep expanded rows because none exist yet.
            Cargar(false);
        }

        /// <summary>Combos del periodo: 6 / 12 / 24 / 36 meses.</summary>
        public List<OpcionPeriodo> Periodos { get; } = new()
        {
            new(6, "Últimos 6 meses"), new(12, "Últimos 12 meses"),
            new(24, "Últimos 24 meses"), new(36, "Últimos 36 meses"),
        };
        /// <summary>
        /// The combo shows an option through ToString, so Nombre is the visible label and Meses is
        /// sent to the service.
        /// </summary>
        public record OpcionPeriodo(int Meses, string Nombre)
        {
            public override string ToString() => Nombre;
        }
        [ObservableProperty] private OpcionPeriodo? _periodo;

        /// <summary>
        /// Automatic refresh is allowed only while no detail modal is open, so the row shown in the
        /// modal is not swapped underneath the user.
        /// </summary>
        public bool PuedeRefrescarSolo => !ModalDetalleAbierto;

        // TablasQueMira: esta pantalla no tiene tablas propias —todo es derivado— pero sí
        // lee ventas, detalle, facturas y productos.
        public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        {
            "ventas", "ventas_detalles", "productos", "categorias", "inventarios",
            "compras_factura", "compras_factura_detalle",
        };
        /// <summary>
        /// Tab index; 1 is the simulator tab that SimDesde switches to.
        /// </summary>
        [ObservableProperty] private int _pestania;
        [ObservableProperty] private string? _categoria;
        public ObservableCollection<string> Categorias { get; } = new();
        [ObservableProperty] private string _buscar = "";
        [ObservableProperty] private bool _incluirInactivos;
        // Criterios del embudo (modales): margen mínimo %, rotación, antigüedad.
        [ObservableProperty] private string _cMargen = "15";
        [ObservableProperty] private string _cRotacion = "2";
        [ObservableProperty] private string _cDias = "90";

        /// <summary>
        /// EvalError and HayTabla are always set to opposite values by Cargar: the error panel or
        /// the table, never both.
        /// </summary>
        [ObservableProperty] private bool _evalError;
        [ObservableProperty] private string _evalErrorMsg = "";
        [ObservableProperty] private bool _hayTabla;
        /// <summary>
        /// The full period dataset; filters never remove rows from it, they only build views over
        /// it.
        /// </summary>
        private List<FxFila> _datos = new();
        /// <summary>
        /// Month count the service actually used; labels and the export file name read this value
        /// instead of Periodo.
        /// </summary>
        private int _meses = 12;

        // ---------------------------------------------------------------- carga ---
        /// <summary>
        /// Re-lee el dataset conservando el orden de la tabla y los productos expandidos.
        /// </summary>
        public void Refrescar()
        {
            // The cache is cleared first, so open details re-read fresh data instead of showing
            // pre-refresh results.
            _detalleCache.Clear();
            // Passing true keeps _abiertos, and _ordenK and _ordenAsc are not touched, so expanded
            // rows and sort order survive the reload.
            Cargar(true);
        }

        /// <summary>
        /// Without an argument the retry also drops the expanded rows.
        /// </summary>
        [RelayCommand] private void Reintentar() => Cargar();

        private void Cargar(bool conservarAbiertos = false)
        {
            try
            {
                // A null Periodo falls back to 12 months.
                var ds = ReporteFactibilidadService.Datos(Periodo?.Meses ?? 12);
                _meses = ds.Meses;
                // Each reload creates new FxFila objects, so references kept from before (the
                // simulator base, the modal row) must be re-pointed by product id.
                _datos = ds.Filas.Select(r => new FxFila(r, ds.Meses, ds.Hoy, _ivaDiv)).ToList();
                if (!conservarAbiertos) _abiertos.Clear();
                // The simulator base is matched by Pid; if the product had no sales in the new
                // period it becomes null.
                if (_simProd is not null)
                    _simProd = _datos.FirstOrDefault(x => x.D.Pid == _simProd.D.Pid);
                EvalError = false;
                HayTabla = true;
                // Pintar runs only on success; the catch path leaves Filas as it was and hides it
                // through HayTabla.
                Pintar();
            }
            catch (Exception ex)
            {
                _datos = new();
                HayTabla = false;
                EvalError = true;
                EvalErrorMsg = "No se pudo calcular: " + ex.Message;
            }
        }

        private void Veredicto(FxFila d)
        {
            // CDias 0 arrives here as 9999, so the age test passes for any row with fewer days.
            var (minM, minUds, maxD) = Criterios();
            // Rows without a measured margin get "sincosto" before the thresholds are checked; no
            // other verdict can apply to them.
            if (d.MPct is null)
            { d.VerdK = "sincosto"; d.VerdTxt = "Sin costear"; d.VerdTip = "No hay costo registrado: el margen no se puede medir. Regístralo en Margen por Producto o concilia sus compras."; return; }
            // High rotation needs both enough units per month and a recent sale. With limits 15 %,
            // 2 and 90: margin 20, 3 units a month and 40 days gives "mantener"; margin 10 with
            // the same sales gives "precio"; margin 20 with 3 units but 120 days gives "rotacion".
            bool buenM = d.MPct >= minM, rotAlta = d.UdsMes >= minUds && d.Dias <= maxD;
            if (buenM && rotAlta) { d.VerdK = "mantener"; d.VerdTxt = "Mantener"; d.VerdTip = "Margen y rotación sobre tus mínimos."; }
            else if (!buenM && rotAlta) { d.VerdK = "precio"; d.VerdTxt = "Revisar precio"; d.VerdTip = "Se vende, pero deja menos margen que tu mínimo (" + NumJs(minM) + "%): subir precio o renegociar costo."; }
            else if (buenM && !rotAlta) { d.VerdK = "rotacion"; d.VerdTxt = "Baja rotación"; d.VerdTip = "Buen margen pero se vende poco o hace mucho que no se vende: stock mínimo o venta por encargo."; }
            else { d.VerdK = "salir"; d.VerdTxt = "Evaluar descontinuar"; d.VerdTip = "Margen bajo Y poca rotación: candidato a liquidar stock y no reponer."; }
        }
        /// <summary>
        /// Invariant culture with optional decimals, so 15 prints as "15" and 12.5 as "12.5"
        /// whatever the user's locale.
        /// </summary>
        private static string NumJs(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

        /// <summary>Filas tras los filtros de inactivos, búsqueda, categoría y KPI.</summary>
        private List<FxFila> Filtrar(bool conKpi)
        {
            // The search text is trimmed and lower-cased, then matched as a substring of "name
            // code", so it can hit either field.
            var q = (Buscar ?? "").Trim().ToLowerInvariant();
            // "(Todas)" and a null category both mean no category filter.
            var cat = Categoria == "(Todas)" ? "" : (Categoria ?? "");
            return _datos.Where(d =>
            {
                if (!IncluirInactivos && !d.D.Activo) return false;
                if (cat.Length > 0 && d.D.Categoria != cat) return false;
                if (q.Length > 0 && !((d.D.Nombre + " " + d.D.Codigo).ToLowerInvariant().Contains(q))) return false;
                // The KPI filter compares against VerdK, so Veredicto must already have run on the
                // rows; Pintar makes sure of that.
                if (conKpi && FiltroKpi.Length > 0 && d.VerdK != FiltroKpi) return false;
                return true;
            }).ToList();
        }

        private void Pintar()
        {
            // Verdicts are recomputed for every row on each paint, because threshold changes reach
            // the table only through Pintar.
            foreach (var d in _datos) Veredicto(d);
            // The visible list is filtered (KPI included) and then sorted with a comparer built
            // from the current column and direction.
            var view = Filtrar(true).OrderBy(x => x, Comparer<FxFila>.Create((a, b) =>
            {
                // Name and last-sale columns are compared as text under Spanish culture; the other
                // columns use the numeric key from uox.
                int cmp = _ordenK == "nombre" || _ordenK == "ult"
                    ? string.Compare(_ordenK == "nombre" ? a.D.Nombre : (a.D.Ult ?? ""), _ordenK == "nombre" ? b.D.Nombre : (b.D.Ult ?? ""), CultureInfo.GetCultureInfo("es"), CompareOptions.None)
                    : uox(a).CompareTo(uox(b));
                // Flipping the sign reverses the order without a second comparer.
                return _ordenAsc ? cmp : -cmp;
            })).ToList();
            // KPI figures use the view without the KPI filter, so clicking a KPI card does not
            // change the numbers on the cards.
            var todas = Filtrar(false);
            // Sum of the net income of all rows that pass the filters.
            var ingTotal = todas.Sum(d => d.IngNeto);
            // % costeado: cuánto del ingreso del periodo tiene costo medido.
            var ingCost = todas.Sum(d => d.D.IngC) / _ivaDiv;
            // Sum of the row contributions, over the same rows as ingTotal.
            double cTot = todas.Sum(d => d.Contrib);
            KIng = FxFmt.Plata(ingTotal);
            KIngM = $"{todas.Count} productos con venta en {_meses} meses";
            KContrib = FxFmt.Plata(cTot);
            // Percentage costed: IngC converted with the divisor over total income. A total of
            // 1,000,000 with an IngC sum of 952,000 and divisor 1.19 gives 800,000, so 80 %; a
            // zero total gives 0.
            int pctCostInt = ingTotal > 0 ? (int)FxFmt.Redondear((ingCost / ingTotal) * 100.0) : 0;
            KContribM = $"medida sobre el {pctCostInt}% de los ingresos" + (pctCostInt < 100 ? " — el resto no tiene costo registrado" : "");
            KSin = todas.Count(d => d.VerdK == "sincosto").ToString(CultureInfo.InvariantCulture);
            KSalir = todas.Count(d => d.VerdK == "salir").ToString(CultureInfo.InvariantCulture);
            // The new row objects get their expanded state back from the set of open Pids.
            foreach (var d in _datos) d.Abierto = _abiertos.Contains(d.D.Pid);
            Filas = new ObservableCollection<FxFila>(view);
            SinFilas = view.Count == 0;
            // With no rows every totals string is blanked, so no stale footer remains.
            if (SinFilas) { TTotal = TUds = TIng = TContrib = Pie = ""; }
            else
            {
                TTotal = $"TOTAL ({view.Count})";
                // The table totals use the sorted view, so they follow the KPI filter as well.
                TUds = FxFmt.Num(view.Sum(d => d.D.Uds), 1);
                TIng = FxFmt.Plata(view.Sum(d => d.IngNeto));
                TContrib = FxFmt.Plata(view.Sum(d => d.Contrib));
                Pie = "Contribución = ingreso − costo, en neto, solo sobre líneas con costo registrado al vender. El «% costeado» dice cuánto del ingreso de cada producto está medido.";
            }
            // Los detalles abiertos se refrescan junto con las filas (en vivo); sin parpadeo: el caché es por producto.
            foreach (var d in view.Where(x => x.Abierto)) CargarDetalle(d);
            if (FilaDetalle is not null)
            {
                var fresca = _datos.FirstOrDefault(x => x.D.Pid == FilaDetalle.D.Pid);
                if (fresca is null) CerrarDetalle();
                else if (!ReferenceEquals(fresca, FilaDetalle))
                {
                    fresca.Abierto = true; _abiertos.Add(fresca.D.Pid);
                    // The fresh row is loaded only if it has neither data nor an error yet, which
                    // avoids a second service call when the loop above already handled it.
                    if (!fresca.DetalleListo && !fresca.HayDetalleError) CargarDetalle(fresca);
                    // The modal is re-pointed to the fresh object for the same product; if the
                    // product left the period, the modal was closed instead.
                    FilaDetalle = fresca;
                }
            }
            // Header strings are computed properties, so they must be notified by name after each
            // paint to show the current arrow.
            NotificarEncabezados();
        }

        /// <summary>
        /// With the default key, false means contribution sorts from high to low on first display.
        /// </summary>
        private bool _ordenAsc;
        private string _ordenK = "contrib";

        /// <summary>Flecha de orden sobre los encabezados de columna.</summary>
        [RelayCommand] private void Ordenar(string k)
        {
            // Clicking the current column toggles its direction. A new column starts ascending for
            // name and last sale, and descending for the numeric columns.
            _ordenAsc = _ordenK == k ? !_ordenAsc : (k == "nombre" || k == "ult");
            _ordenK = k;
            Pintar();
        }

        /// <summary>
        /// Numeric sort key. Rows with no margin map to negative infinity, so they come last when
        /// sorting from high to low; unknown keys map to 0.
        /// </summary>
        private double uox(FxFila x) => _ordenK switch
        {
            "uds" => x.D.Uds, "udsMes" => x.UdsMes, "ingNeto" => x.IngNeto,
            "mPct" => x.MPct ?? double.NegativeInfinity, "contrib" => x.Contrib, "pctCost" => x.PctCost,
            "stock" => x.D.Stock, _ => 0,
        };

        /// <summary>
        /// An unsorted column shows ⇅; the active one shows ▲ or ▼.
        /// </summary>
        private string H(string k, string texto) => _ordenK != k ? texto + " ⇅" : texto + " " + (_ordenAsc ? "▲" : "▼");
        public string HNombre => H("nombre", "Producto"); public string HUds => H("uds", "Uds"); public string HUdsMes => H("udsMes", "Uds/mes");
        public string HIng => H("ingNeto", "Ingreso neto"); public string HMargen => H("mPct", "Margen %");
        public string HContrib => H("contrib", "Contribución"); public string HPctCost => H("pctCost", "% costeado");
        public string HStock => H("stock", "Stock"); public string HUlt => H("ult", "Últ. venta");
        /// <summary>
        /// These names must match the header properties above, or the header stops refreshing.
        /// </summary>
        private void NotificarEncabezados() { foreach (var n in new[] { "HNombre", "HUds", "HUdsMes", "HIng", "HMargen", "HContrib", "HPctCost", "HStock", "HUlt" }) OnPropertyChanged(n); }

        /// <summary>
        /// Holds the VerdK value of the active KPI card, or an empty string for none.
        /// </summary>
        [ObservableProperty] private string _filtroKpi = "";

        /// <summary>KPI clicable: filtra o vuelve a mostrar todo.</summary>
        [RelayCommand] private void FiltrarKpi(string filtro) { FiltroKpi = FiltroKpi == filtro ? "" : filtro; Pintar(); }
        /// <summary>
        /// These booleans are not generated, so OnFiltroKpiChanged raises their change
        /// notifications.
        /// </summary>
        public bool KpiSinCostoActivo => FiltroKpi == "sincosto";
        public bool KpiSalirActivo => FiltroKpi == "salir";
        [ObservableProperty] private string _kIng = "—";
        [ObservableProperty] private string _kIngM = "";
        [ObservableProperty] private string _kContrib = "—";
        [ObservableProperty] private string _kContribM = "";
        [ObservableProperty] private string _kSin = "—";
        [ObservableProperty] private string _kSalir = "—";
        [ObservableProperty] private string _tTotal = "";
        [ObservableProperty] private string _tUds = "";
        [ObservableProperty] private string _tIng = "";
        [ObservableProperty] private string _tContrib = "";
        [ObservableProperty] private string _pie = "";
        [ObservableProperty] private string _mensaje = "";
        [ObservableProperty] private bool _mensajeEsError;
        [ObservableProperty] private ObservableCollection<FxFila> _filas = new();
        [ObservableProperty] private bool _sinFilas;
        /// <summary>
        /// Detail per product id; it lives across repaints and is emptied only by Refrescar, or per
        /// product by ReintentarDetalle.
        /// </summary>
        private readonly Dictionary<long, ReporteFactibilidadService.Detalle> _detalleCache = new();
        /// <summary>
        /// Pids of rows shown as open; Pintar uses it to mark the row objects that a reload
        /// recreates.
        /// </summary>
        private readonly HashSet<long> _abiertos = new();
        /// <summary>Detalle en ventana emergente (como el modal de criterios/cálculo); uno solo a la vez.</summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(ModalDetalleAbierto))] private FxFila? _filaDetalle;
        /// <summary>
        /// Derived from FilaDetalle and notified through the attribute on that field;
        /// PuedeRefrescarSolo reads it.
        /// </summary>
        public bool ModalDetalleAbierto => FilaDetalle is not null;

        [RelayCommand]
        private void AlternarDetalle(FxFila? d)
        {
            if (d is null) { return; }
            // Clicking the product whose modal is open closes it.
            if (FilaDetalle is not null && FilaDetalle.D.Pid == d.D.Pid) { CerrarDetalle(); return; }
            foreach (var otro in _datos.Where(x => x.Abierto)) otro.Abierto = false;
            // Only one product stays open: every other flag and Pid is cleared before this one is
            // added.
            _abiertos.Clear(); _abiertos.Add(d.D.Pid);
            // The detail is loaded before FilaDetalle is set, so the modal opens with content or
            // an error.
            d.Abierto = true; CargarDetalle(d); FilaDetalle = d;
        }
        [RelayCommand] private void CerrarDetalle()
        {
            // Clears both the row flags and the Pid set; otherwise the next Pintar would reopen
            // the rows.
            foreach (var x in _datos.Where(x => x.Abierto)) x.Abierto = false;
            _abiertos.Clear(); FilaDetalle = null;
        }

        /// <summary>«Usar en simulador» desde el modal: cierra y salta a Simular.</summary>
        [RelayCommand] private void SimularDetalle()
        {
            // The row is captured first because CerrarDetalle sets FilaDetalle to null.
            var d = FilaDetalle;
            if (d is null) { return; }
            CerrarDetalle();
            SimDesde(d);
        }
        /// <summary>Vuelve a pedir el detalle de un producto, sin el caché.</summary>
        [RelayCommand] private void ReintentarDetalle(FxFila? d)
        {
            if (d is null) { return; }
            // Dropping the cache entry forces Detalle to call the service again.
            _detalleCache.Remove(d.D.Pid);
            CargarDetalle(d);
        }
        private ReporteFactibilidadService.Detalle? Detalle(long pid, out string error)
        {
            error = "";
            // Cached results return without a service call.
            if (_detalleCache.TryGetValue(pid, out var ya)) { return ya; }
            try
            {
                var det = ReporteFactibilidadService.DetalleDe(pid);
                // Only successful reads are cached, so a failed product is requested again on the
                // next call.
                _detalleCache[pid] = det;
                return det;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }
        private void CargarDetalle(FxFila d)
        {
            var det = Detalle(d.D.Pid, out var error);
            // On failure the previous bars, purchases and clients are kept; only the error text
            // and the ready flag change.
            if (det is null) { d.DetalleListo = false; d.DetalleError = "No se pudo cargar el detalle."; return; }
            d.DetalleError = "";
            // The same series filler also serves the simulator bars.
            LlenarBarras(d.Barras, det.Serie);
            d.HaySerie = det.Serie.Count > 0;
            d.Compras.Clear();
            foreach (var c in det.Compras)
            {
                // Supplier names are cut to 26 characters so a list line stays short.
                var prov = c.Proveedor.Length > 26 ? c.Proveedor.Substring(0, 26) : c.Proveedor;
                d.Compras.Add(new FxMini { Texto = FxFmt.Fecha(c.Fecha) + " · " + prov, Valor = FxFmt.Num(c.Cantidad, 1) + " × " + FxFmt.Plata(c.CostoNeto) });
            }
            d.HayCompras = d.Compras.Count > 0;
            // Shown when the product has no reconciled purchases; the cost source is appended only
            // when it is not empty.
            d.NotaSinCompras = "Sin compras conciliadas. El costo viene del promedio (WAC)" + (d.D.Fuente.Length > 0 ? " · fuente: " + d.D.Fuente : "") + ".";
            d.Clientes.Clear();
            foreach (var cl in det.Clientes)
                d.Clientes.Add(new FxMini { Texto = cl.Cliente.Length > 24 ? cl.Cliente.Substring(0, 24) : cl.Cliente, Valor = FxFmt.Num(cl.Uds, 1) + " uds" });
            d.HayClientes = d.Clientes.Count > 0;
            d.DetalleListo = true;
        }

        /// <summary>Ir al Comparador de Precios.</summary>
        [RelayCommand] private void IrComparador()
        {
            CerrarDetalle();
            // The string is the destination screen name passed to the host; no navigation happens
            // when _irA is null.
            _irA?.Invoke("Comparador de Precios");
        }
        /// <summary>Ir a Margen por Producto: ahí se registra o corrige el costo. Factibilidad no guarda costos.</summary>
        [RelayCommand] private void IrMargen()
        {
            CerrarDetalle();
            // Costs are registered on that screen, which is why the modal closes before leaving.
            _irA?.Invoke("Margen por Producto");
        }

        [RelayCommand] private void Exportar()
        {
            // The export uses the same filtered set as the table, KPI filter included, but not its
            // sort order.
            var view = Filtrar(true);
            if (view.Count == 0) { MensajeEsError = true; Mensaje = "No hay resultados para exportar."; return; }
            var cols = new[] { "Producto", "Código", "Categoría", "Activo", "Uds", "Uds/mes", "Ingreso neto", "Precio prom neto", "Costo prom (c/IVA)", "Margen %", "Origen margen", "Contribución neta", "% costeado", "Stock", "Valor stock neto", "Última venta", "Días sin venta", "Clientes", "Documentos", "Tendencia", "Veredicto" };
            // Each array must stay in the same order and length as cols. Numbers go out as
            // numbers, not as formatted text.
            var filas = view.Select(d => (IReadOnlyList<object?>)new object?[] { d.D.Nombre, d.D.Codigo, d.D.Categoria, d.D.Activo ? "sí" : "no",
                d.D.Uds, Math.Round(d.UdsMes, 2), FxFmt.Redondear(d.IngNeto), FxFmt.Redondear(d.PrecioPromNeto), FxFmt.Redondear(d.D.Costo),
                d.MPct is null ? null : Math.Round(d.MPct.Value, 1), d.MOrigen ?? "", FxFmt.Redondear(d.Contrib),
                FxFmt.Redondear(d.PctCost), d.D.Stock, FxFmt.Redondear(d.ValorStockNeto), FxFmt.Fecha(d.D.Ult),
                d.Dias >= 9999 ? null : (object?)(double)d.Dias, (double)d.D.Ncli, (double)d.D.Ndoc, d.Tend, d.VerdTxt });
            // The file name carries the month count actually loaded.
            var r = InvComun.Exportar($"Factibilidad Productos {_meses}m", "Factibilidad", cols, filas);
            // The result message is shown in the message area, marked as an error when Ok is
            // false.
            MensajeEsError = !r.Ok; Mensaje = r.Msg;
        }

        // ---------------------------------------------------- simulador de escenarios ---
        [ObservableProperty] private string _simBuscar = "";
        public ObservableCollection<FxSugerencia> Sugerencias { get; } = new();
        [ObservableProperty] private bool _sugAbierta;
        [ObservableProperty] private bool _sinCoincidencias;
        // 0 = vacía · 1 = producto del reporte · 2 = elegido del catálogo
        [ObservableProperty] private int _simInfoModo;
        /// <summary>
        /// These four booleans come from SimInfoModo; OnSimInfoModoChanged raises their
        /// notifications.
        /// </summary>
        public bool SimInfoVacia => SimInfoModo == 0;
        public bool SimInfoEvaluador => SimInfoModo == 1;
        public bool SimInfoCatalogo => SimInfoModo == 2;
        public bool SimInfoConProducto => SimInfoModo != 0;
        [ObservableProperty] private string _simNombre = "";
        [ObservableProperty] private string _simCodigo = "";
        [ObservableProperty] private string _simReal = "";
        [ObservableProperty] private string _simCosto = "";
        [ObservableProperty] private bool _simCostoFalta;
        /// <summary>Producto base del simulador; null cuando se simula uno distinto del periodo.</summary>
        private FxFila? _simProd;
        /// <summary>
        /// Set only while the code writes SimBuscar itself, so OnSimBuscarChanged does not reopen
        /// the suggestion list.
        /// </summary>
        private bool _silenciarBuscador;

        /// <summary>
        /// The cost, extra and price inputs are text fields; each change recomputes right away but
        /// is not saved to Prefs.
        /// </summary>
        [ObservableProperty] private string _sCosto = "0";
        [ObservableProperty] private string _sOtros = "0";
        [ObservableProperty] private string _sPrecio = "0";
        /// <summary>
        /// The dispatch inputs are saved to Prefs on every change, under the same keys the
        /// constructor reads.
        /// </summary>
        [ObservableProperty] private bool _sDespOn;
        [ObservableProperty] private string _sKm = "0";
        [ObservableProperty] private string _sRend = "10";
        [ObservableProperty] private string _sLitro = "0";
        [ObservableProperty] private string _sPeajes = "0";
        [ObservableProperty] private string _sUdsViaje = "1";
        [ObservableProperty] private string _sDespInfo = "Completa km y precio del litro.";
        [ObservableProperty] private string _sDespInfoFuerte = "";

        /// <summary>
        /// The R* strings hold the simulator results, with the placeholders shown before a scenario
        /// is complete.
        /// </summary>
        [ObservableProperty] private string _rMargenU = "—";
        [ObservableProperty] private string _rMargenUSigno = "";
        [ObservableProperty] private string _rMargenPct = "";
        [ObservableProperty] private string _rDespU = "—";
        [ObservableProperty] private string _rDespM = "movilización propia";
        [ObservableProperty] private string _rViaje = "—";
        [ObservableProperty] private string _rViajeSigno = "";
        [ObservableProperty] private string _rViajeM = "lo que deja el viaje completo";
        [ObservableProperty] private string _rMinimo = "—";
        [ObservableProperty] private string _rMinimoSigno = "";
        [ObservableProperty] private string _rMinimoM = "unidades para que el viaje no pierda";
        [ObservableProperty] private string _rVerdK = "sincosto";
        [ObservableProperty] private string _rVerdTxt = "Completa el escenario";
        [ObservableProperty] private string _rVerdDet = "Usa tu margen mínimo del Evaluador; el reparto tiene que pagarse solo.";

        /// <summary>
        /// Comparison rows; HayVs is computed, so every change here needs an explicit HayVs
        /// notification.
        /// </summary>
        public ObservableCollection<FxVsFila> Vs { get; } = new();
        [ObservableProperty] private string _vsMensaje = "Elige un producto para comparar.";
        public ObservableCollection<FxBarra> SimBarras { get; } = new();
        [ObservableProperty] private string _simBarrasMensaje = "Sin producto seleccionado.";

        private void CriterioCambio(string clave, string valor)
        {
            if (_cargandoPrefs) { return; }
            // Criteria are saved first, then the table repaints so verdicts follow the new limits,
            // then the simulator recomputes.
            GuardarPref(clave, valor);
            Pintar();
            SimCalc();
        }
        private void DespCambio(string clave, string valor)
        {
            // Dispatch values affect only the simulator, so the table is not repainted.
            if (_cargandoPrefs) { return; }
            GuardarPref(clave, valor);
            SimCalc();
        }
        private static void GuardarPref(string clave, string valor)
        {
            // Prefs failures are ignored, and null is stored as an empty string.
            try { Prefs.SetTexto(clave, valor ?? ""); } catch { }
        }
        private (double minM, double minRot, double maxDias) Criterios()
        {
            var dias = FxFmt.Leer(CDias);
            // Inputs are read with FxFmt.Leer. A day limit of 0 means no limit and becomes 9999.
            return (FxFmt.Leer(CMargen), FxFmt.Leer(CRotacion), dias == 0 ? 9999 : dias);
        }
        /// <summary>
        /// With a 19 % rate this reads "IVA 19% · …"; the format drops a decimal of zero.
        /// </summary>
        public string IvaNota => "IVA " + _ivaPct.ToString("0.#", InvComun.Cl) + "% · márgenes calculados en neto.";

        public bool HayVs => Vs.Count > 0;
        public bool HaySimBarras => SimBarras.Count > 0;

        /// <summary>Simular un producto del reporte trae todo lo sabido: precio y costo reales del periodo.</summary>
        [RelayCommand] private void Simular(FxFila? d)
        {
            if (d is null) return;
            // The modal closes first so the simulator tab is not covered by it.
            if (ModalDetalleAbierto) { CerrarDetalle(); }
            SimDesde(d);
        }
        private void SimDesde(FxFila d)
        {
            _simProd = d;
            // The flag suppresses the suggestion search while the box takes the product name.
            _silenciarBuscador = true; SimBuscar = d.D.Nombre; _silenciarBuscador = false;
            SugAbierta = false;
            // Inputs are written as whole invariant numbers; each assignment already triggers
            // SimCalc through its change handler.
            SCosto = FxFmt.Redondear(d.D.Costo).ToString("0", CultureInfo.InvariantCulture);
            // The registered sale price is used when it is positive. Otherwise the net average
            // price is converted back to gross: 1000 net × 1.19 = 1190.
            double pv = d.D.Pv > 0 ? d.D.Pv : d.PrecioPromNeto * _ivaDiv;
            SPrecio = FxFmt.Redondear(pv).ToString("0", CultureInfo.InvariantCulture);
            // The extras reset to 0 so values from a previous product do not carry over.
            SOtros = "0";
            SimNombre = d.D.Nombre; SimCodigo = d.D.Codigo;
            SimReal = $"Real {_meses} m: {FxFmt.Num(d.UdsMes, 1)} uds/mes · precio prom {FxFmt.Plata(d.PrecioPromNeto * _ivaDiv)} c/IVA · costo WAC ";
            // A cost of zero or less counts as missing, and the cost label then says "sin
            // registrar".
            SimCostoFalta = !(d.D.Costo > 0);
            SimCosto = d.D.Costo > 0 ? FxFmt.Plata(d.D.Costo) + " c/IVA" : "sin registrar";
            SimInfoModo = 1;
            // Setting the tab also closes the suggestion list through OnPestaniaChanged.
            Pestania = 1;
            SimCalc();
            // The series is loaded after the inputs, through the same detail cache as the modal.
            SimSerie(d.D.Pid);
        }
        private void SimSerie(long pid)
        {
            // The error text is discarded; a failure only clears the bars and sets a message.
            var det = Detalle(pid, out _);
            if (det is null) { SimBarras.Clear(); SimBarrasMensaje = "No se pudo cargar la serie."; }
            else
            {
                LlenarBarras(SimBarras, det.Serie);
                SimBarrasMensaje = det.Serie.Count == 0 ? "Sin ventas en 24 meses." : "";
            }
            // HaySimBarras is computed, so it is notified by hand after the bars change.
            OnPropertyChanged(nameof(HaySimBarras));
        }
        [RelayCommand] private void ElegirSugerencia(FxSugerencia? it)
        {
            if (it is null) return;
            SugAbierta = false;
            // A local hit is found again in _datos by id; if it is no longer there, nothing
            // changes.
            if (it.Local) { var d = _datos.FirstOrDefault(x => x.D.Pid == it.Id); if (d is not null) SimDesde(d); return; }
            // Catalog hits are built with Cat set, so it is present whenever Local is false.
            var c = it.Cat!;
            // A null base means there is no period data for this product, which is why the
            // comparison is cleared below.
            _simProd = null;
            _silenciarBuscador = true; SimBuscar = c.Nombre; _silenciarBuscador = false;
            // Catalog cost and sale price seed the inputs, rounded to whole numbers.
            SCosto = FxFmt.Redondear(c.CostoPromedio).ToString("0", CultureInfo.InvariantCulture);
            SPrecio = FxFmt.Redondear(c.PrecioVenta).ToString("0", CultureInfo.InvariantCulture);
            SimNombre = c.Nombre; SimCodigo = c.Codigo;
            SimInfoModo = 2;
            Vs.Clear(); OnPropertyChanged(nameof(HayVs));
            VsMensaje = "Sin datos reales del periodo para comparar.";
            // The product id is used to fetch the series, which lands in the same cache as report
            // products.
            SimSerie(c.Id);
            SimCalc();
        }
        public void CerrarSugerencias() { SugAbierta = false; }

        /// <summary>
        /// Despacho propio: (activo, costo por unidad, faltan datos, litros, costo del viaje, unidades por viaje).
        /// Sin km, rendimiento o litro solo cuentan los peajes.
        /// </summary>
        private (bool on, double porUd, bool falta, double litros, double costoViaje, double udsViaje) Despacho()
        {
            // When dispatch is off it adds nothing and counts one unit per trip.
            if (!SDespOn) return (false, 0, false, 0, 0, 1);
            double km = FxFmt.Leer(SKm);
            double rend = FxFmt.Leer(SRend);
            double litro = FxFmt.Leer(SLitro);
            double peajes = FxFmt.Leer(SPeajes);
            double udsLeidas = FxFmt.Leer(SUdsViaje);
            // Zero or negative unit counts become 1, so the divisions below never divide by zero.
            double uds = Math.Max(1, udsLeidas == 0 ? 1 : udsLeidas);
            // Without km, consumption or fuel price, only tolls are split per unit, and "missing
            // data" is true unless some toll was entered.
            if (km <= 0 || rend <= 0 || litro <= 0)
                return (true, peajes > 0 ? peajes / uds : 0, !(peajes > 0), 0, peajes, uds);
            // Trip cost is fuel plus tolls: 100 km at 10 km/l is 10 litres; at 1200 a litre that
            // is 12,000, plus 5,000 in tolls makes 17,000, or 850 per unit over 20 units.
            double litros = km / rend;
            double costoViaje = litros * litro + peajes;
            return (true, costoViaje / uds, false, litros, costoViaje, uds);
        }

        /// <summary>
        /// Leaving or changing the tab closes the simulator suggestion list.
        /// </summary>
        partial void OnPestaniaChanged(int value) => SugAbierta = false;
        // Recargar SOLO al cambiar el periodo: cada variación re-ejecuta la agregación.
        partial void OnPeriodoChanged(OpcionPeriodo? value) { if (!_cargandoPrefs) Cargar(); }

        /// <summary>
        /// Category, search and inactive filters only repaint; they do not reload from the service.
        /// </summary>
        partial void OnCategoriaChanged(string? value) { if (!_cargandoPrefs) Pintar(); }
        partial void OnBuscarChanged(string value) { if (!_cargandoPrefs) Pintar(); }
        partial void OnIncluirInactivosChanged(bool value) { if (!_cargandoPrefs) Pintar(); }
        /// <summary>
        /// Each criterion change is saved under the key the constructor reads.
        /// </summary>
        partial void OnCMargenChanged(string value) => CriterioCambio("fx_cMargen", value);
        partial void OnCRotacionChanged(string value) => CriterioCambio("fx_cRotacion", value);
        partial void OnCDiasChanged(string value) => CriterioCambio("fx_cDias", value);
        /// <summary>
        /// The two KPI card booleans depend on FiltroKpi and are refreshed here.
        /// </summary>
        partial void OnFiltroKpiChanged(string value) { OnPropertyChanged(nameof(KpiSinCostoActivo)); OnPropertyChanged(nameof(KpiSalirActivo)); }
        partial void OnSimBuscarChanged(string value)
        {
            // Changes made by the code itself return here before any search runs.
            if (_silenciarBuscador) return;
            var q = (value ?? "").Trim().ToLowerInvariant();
            // Fewer than two characters closes the list and leaves the old suggestions in place.
            if (q.Length < 2) { SugAbierta = false; return; }
            Sugerencias.Clear();
            // Up to 10 products of the current period are listed first, matched on "name code".
            foreach (var d in _datos.Where(d => (d.D.Nombre + " " + d.D.Codigo).ToLowerInvariant().Contains(q)).Take(10))
                Sugerencias.Add(new FxSugerencia { Id = d.D.Pid, Nombre = d.D.Nombre, Resto = "· " + d.D.Codigo, Local = true });
            // The catalog is searched only when fewer than 5 local matches were found; ids already
            // listed are skipped, and a search error keeps the local results.
            if (Sugerencias.Count < 5)
            {
                try
                {
                    foreach (var it in ReporteFactibilidadService.Buscar(q))
                        if (Sugerencias.All(x => x.Id != it.Id))
                            Sugerencias.Add(new FxSugerencia { Id = it.Id, Nombre = it.Nombre, Resto = "· " + it.Codigo + " · sin ventas en el periodo", Local = false, Cat = it });
                }
                catch { }
            }
            // With no match the list still opens, showing the no-results state.
            SinCoincidencias = Sugerencias.Count == 0;
            SugAbierta = true;
        }
        partial void OnSimInfoModoChanged(int value)
        {
            OnPropertyChanged(nameof(SimInfoVacia));
            OnPropertyChanged(nameof(SimInfoEvaluador));
            OnPropertyChanged(nameof(SimInfoCatalogo));
            OnPropertyChanged(nameof(SimInfoConProducto));
        }
        /// <summary>
        /// Cost, extras and price recompute the scenario without saving anything.
        /// </summary>
        partial void OnSCostoChanged(string value) => SimCalc();
        partial void OnSOtrosChanged(string value) => SimCalc();
        partial void OnSPrecioChanged(string value) => SimCalc();
        /// <summary>
        /// The flag is stored as "1" or "0", the form the constructor compares against.
        /// </summary>
        partial void OnSDespOnChanged(bool value) => DespCambio("fx_sDespOn", value ? "1" : "0");
        partial void OnSKmChanged(string value) => DespCambio("fx_sKm", value);
        partial void OnSRendChanged(string value) => DespCambio("fx_sRend", value);
        partial void OnSLitroChanged(string value) => DespCambio("fx_sLitro", value);
        partial void OnSPeajesChanged(string value) => DespCambio("fx_sPeajes", value);
        partial void OnSUdsViajeChanged(string value) => DespCambio("fx_sUdsViaje", value);
    }
}
