/*
 * Drives a sensor's detail card, which has three tabs: live readings (0), history (1) and status
 * (any other value). Abrir reloads the sensor and resets the period. It then sets Pestania to -1
 * and then to the requested tab, so OnPestaniaChanged dispatches to CargarVivo, CargarHistoria or
 * CargarEstado. A two-second DispatcherTimer refreshes the live tab only while the card is open
 * and on tab 0, and Cerrar stops it. History reloads when the period, the dates or one of three
 * combo filters changes, while _armandoFiltros blocks reloads when the code sets those values
 * itself. Exportar writes the last loaded history to a workbook, and every loader catches
 * exceptions into Estado and the log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Ficha de un sensor: estado con salud, lo vivo, historia con eventos, y qué trae de fábrica.</summary>
public partial class FichaSensorViewModel : ViewModelBase
{
    /// <summary>
    /// Every number shown on the card is formatted with this culture, so thousands and decimal
    /// separators follow Chilean Spanish rather than the machine's settings.
    /// </summary>
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Created once for the view model's lifetime and started or stopped by Abrir and Cerrar; its
    /// ticks run on the UI dispatcher, so CargarVivo can set bound properties directly.
    /// </summary>
    readonly DispatcherTimer _reloj;
    /// <summary>
    /// The sensor currently shown; null until the first Abrir, and every loader returns early while
    /// it is null.
    /// </summary>
    SensoresService.Sensor? _s;

    public FichaSensorViewModel()
    {
        _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The tick is ignored unless the card is open and on the live tab, so history and status
        // views are not disturbed.
        _reloj.Tick += (_, _) => { if (Abierta && Pestania == 0) CargarVivo(); };
    }

    // ---------------- ventana ----------------

    [ObservableProperty] private bool _abierta;
    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _subtitulo = "";
    /// <summary>
    /// Tab index: 0 is live, 1 is history, and any other value (including the -1 used by Abrir)
    /// loads the status tab.
    /// </summary>
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Holds the last error or export message; it is written only by the catch blocks and by a
    /// successful export.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    /// <summary>Pantalla completa: la ventana cubre toda la pantalla. Otra vez vuelve a su tamaño.</summary>
    [ObservableProperty] private bool _grande;

    /// <summary>
    /// Derived from _s, so it raises no change by itself; Abrir raises it manually after replacing
    /// the sensor.
    /// </summary>
    public string Unidad => _s?.Unidad ?? "";

    /// <summary>Una señal de estado vale 0 o 1: para ella "rango" no aplica.</summary>
    public bool EsEscalon => _s?.Senal == "ESTADO";

    public void Abrir(SensoresService.Sensor s, int pestania = 0)
    {
        // recargada de la base: trae los umbrales que se hayan puesto después
        _s = SensoresService.PorId(s.Id) ?? s;
        Titulo = _s.Nombre;
        Subtitulo = $"{_s.Codigo} · {SensoresService.NombreSenal(_s.Senal)}"
                  + $" · {SensoresService.NombreProtocolo(_s.Protocolo)}"
                  + (_s.Centro.Length > 0 ? " · " + _s.Centro : "");
        OnPropertyChanged(nameof(Unidad));
        OnPropertyChanged(nameof(EsEscalon));
        // A fresh dictionary, so order names looked up for a previous sensor are not carried over;
        // CargarVivo only fetches ids missing from it.
        VivoOrdenes = new Dictionary<long, string>();
        // Setting the period before Abierta is true resets Desde and Hasta through
        // OnPeriodoChanged. Nothing in the history tab loads there unless the card was already
        // open on tab 1.
        Periodo = "hoy";          // siempre arranca en hoy
        Abierta = true;
        // Because the generated setter raises changes only when the value differs, this step
        // guarantees a reload; note that -1 itself falls into the else branch and loads the status
        // tab once.
        Pestania = -1;            // fuerza la carga aunque se vuelva a abrir la misma pestaña
        // Reopening on tab 1, for example, runs CargarEstado for the -1 and then CargarHistoria
        // for the 1.
        Pestania = pestania;
        _reloj.Start();
    }

    [RelayCommand]
    private void Cerrar()
    {
        Abierta = false;
        _reloj.Stop();
        // Full screen is switched off through the property so OnGrandeChanged also undoes it.
        if (Grande) Grande = false;   // que no quede desbordando detrás de la ventana
    }

    [RelayCommand]
    private void AlternarGrande() => Grande = !Grande;

    /// <summary>
    /// Only 0 and 1 are special-cased; every other index, negative ones included, goes to the
    /// status loader.
    /// </summary>
    partial void OnPestaniaChanged(int value)
    {
        if (value == 0) CargarVivo();
        else if (value == 1) CargarHistoria();
        else CargarEstado();
    }

    partial void OnGrandeChanged(bool value) => PantallaCompleta.Poner(value);

    /// <summary>
    /// Null becomes a dash. Values with magnitude at least 1000 drop decimals, so 1234.567 shows as
    /// a grouped whole number. Smaller values keep up to two decimals, so 3.14159 shows two.
    /// </summary>
    static string N(double? v)
        => v is double d ? d.ToString(Math.Abs(d) >= 1000 ? "#,##0" : "#,##0.##", Cl) : "—";

    // ---------------- vivo ----------------

    [ObservableProperty] private IReadOnlyList<double> _vivoValores = Array.Empty<double>();
    /// <summary>
    /// One entry per live reading, index-aligned with VivoValores and VivoTiempos: the range
    /// minimum and maximum that reading was judged by, and its order id.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<(double? Min, double? Max, long? OrdenId)> _vivoTramos = Array.Empty<(double?, double?, long?)>();
    [ObservableProperty] private double? _vivoMin;
    [ObservableProperty] private double? _vivoMax;
    [ObservableProperty] private string _vivoValor = "—";
    [ObservableProperty] private string _vivoEstado = "";
    [ObservableProperty] private IBrush _vivoColor = Paleta.Gris;
    [ObservableProperty] private string _vivoAhora = "";
    [ObservableProperty] private string _vivoRango = "";
    [ObservableProperty] private string _vivoEje = "";
    [ObservableProperty] private IReadOnlyList<DateTime> _vivoTiempos = Array.Empty<DateTime>();
    /// <summary>
    /// Order id to display name; replaced by a new instance whenever names are added, so bindings
    /// see the change.
    /// </summary>
    [ObservableProperty] private IReadOnlyDictionary<long, string> _vivoOrdenes = new Dictionary<long, string>();

    /// <summary>
    /// The live tab: the last 60 readings with the order and range each was judged by, the
    /// current value and state in words (the same ones the sensor cards use), what the machine is
    /// doing now and the range that applies to it.
    /// </summary>
    void CargarVivo()
    {
        // Works on a local copy of the sensor so the whole refresh uses one sensor even if _s is
        // replaced.
        var s = _s;
        if (s == null) return;
        try
        {
            var ahora = DateTime.Now;
            var ctx = SensoresService.ContextoDe(s);
            // Each reading tuple carries time (Item1), value (Item2), order id (Item3) and range
            // minimum and maximum (Item4, Item5), as the projections below show.
            var lec = SensoresService.LecturasConContexto(s.Id);
            // A SensorRow and SensorVivoRow are built only to reuse their value, state, colour and
            // range texts, so the card words readings like the sensor cards do.
            var fila = new SensorRow
            {
                S = s,
                E = SensoresService.EstadoDe(s.Id),
                Historia = lec.Select(l => l.Item2).ToList(),
                PiezasHoy = s.Senal == "CONTADOR" && s.CentroId is long cid
                    ? SensoresService.PiezasContadas(cid, ahora.Date, ahora.Date.AddDays(1)) : 0,
                Ahora = ahora,
            };
            var vivo = new SensorVivoRow { R = fila, C = ctx };

            VivoValores = lec.Select(l => l.Item2).ToList();
            VivoTramos = lec.Select(l => (l.Item4, l.Item5, l.Item3)).ToList();
            VivoTiempos = lec.Select(l => l.Item1).ToList();
            // Only orders not yet named are looked up, so the dictionary grows while the card is
            // open instead of being rebuilt every two seconds.
            var faltan = lec.Where(l => l.Item3 is long o && !VivoOrdenes.ContainsKey(o)).Select(l => l.Item3!.Value).Distinct().ToList();
            if (faltan.Count > 0)
            {
                // Copies into a new dictionary instead of mutating the bound one, because the
                // generated setter would see the same reference and raise no change.
                var nombres = new Dictionary<long, string>(VivoOrdenes);
                foreach (var kv in SensoresService.NombresDeOrdenes(faltan)) nombres[kv.Key] = kv.Value;
                VivoOrdenes = nombres;
            }
            VivoMin = ctx.Minimo;
            VivoMax = ctx.Maximo;
            // TrimEnd drops the trailing space when the sensor has no unit.
            VivoValor = (vivo.Valor + " " + fila.ValorUnidad).TrimEnd();
            // The "how long ago" text is appended only when the row produces one.
            VivoEstado = vivo.EstadoTxt + (fila.Hace.Length > 0 ? " · " + fila.Hace : "");
            VivoColor = vivo.Tono;
            VivoAhora = vivo.Ahora;
            VivoRango = vivo.RangoTxt;
            // The first and last readings are used as the start and end times, so the list is
            // expected in chronological order; one or zero readings get their own sentences.
            VivoEje = lec.Count >= 2
                ? $"Las últimas {lec.Count} lecturas, desde las {lec[0].Item1:HH:mm:ss} hasta las {lec[^1].Item1:HH:mm:ss}."
                : lec.Count == 1 ? "Una sola lectura por ahora." : "Todavía no llega ninguna lectura.";
        }
        catch (Exception ex)
        {
            Estado = "No se pudo leer el sensor: " + ex.Message;
            Bitacora.Escribir("Ficha del sensor: en vivo", ex);
        }
    }

    // ---------------- historia ----------------

    [ObservableProperty] private string _periodo = "hoy";
    /// <summary>
    /// Both dates start at today, matching the default "hoy" period.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;

    /// <summary>Qué orden se está mirando: todas, o una en particular.</summary>
    [ObservableProperty] private ComboItem? _ordenFiltro;
    public ObservableCollection<ComboItem> OrdenesFiltro { get; } = new();
    /// <summary>Productos que alcanza la historia del período; ninguno = todos.</summary>
    [ObservableProperty] private ComboItem? _productoFiltro;
    public ObservableCollection<ComboItem> ProductosFiltro { get; } = new();
    /// <summary>Máquinas que corren las órdenes del período; ninguna = todas.</summary>
    [ObservableProperty] private ComboItem? _lineaFiltro;
    public ObservableCollection<ComboItem> LineasFiltro { get; } = new();
    /// <summary>
    /// True while the code itself sets dates or filter selections, so their change handlers do not
    /// trigger extra or recursive history loads.
    /// </summary>
    bool _armandoFiltros;
    /// <summary>
    /// The history last shown; Exportar writes exactly this, so it exports nothing until the
    /// history tab has loaded once.
    /// </summary>
    SensoresService.Historia? _ultima;     // la de Excel es esa misma
    /// <summary>
    /// Orders the sensor saw in the current range; rebuilt only when the filters are rebuilt and
    /// reused when just a filter selection changes.
    /// </summary>
    List<SensoresService.OrdenDelSensor> _ordenes = new();

    /// <summary>
    /// Raised manually from OnPeriodoChanged, since it depends on Periodo.
    /// </summary>
    public bool EsRango => Periodo == "rango";

    /// <summary>Con un punto por hora, la amplitud de lo que pasó dentro de cada hora.</summary>
    [ObservableProperty] private IReadOnlyList<(double, double)>? _histBandas;
    /// <summary>Con un punto por hora, el detalle de cada uno: lecturas y cuántas fuera de rango.</summary>
    [ObservableProperty] private IReadOnlyList<string>? _histDetalles;
    [ObservableProperty] private IReadOnlyList<DateTime> _histTiempos = Array.Empty<DateTime>();
    [ObservableProperty] private IReadOnlyList<(double? Min, double? Max, long? OrdenId)> _histTramos = Array.Empty<(double?, double?, long?)>();
    [ObservableProperty] private IReadOnlyList<double> _histValores = Array.Empty<double>();
    /// <summary>Nombre de cada orden del período, por su id.</summary>
    [ObservableProperty] private IReadOnlyDictionary<long, string> _histOrdenes = new Dictionary<long, string>();
    [ObservableProperty] private string _histResumen = "";
    /// <summary>Desde cuándo hasta cuándo va el gráfico.</summary>
    [ObservableProperty] private string _histEje = "";
    [ObservableProperty] private string _histPie = "";
    [ObservableProperty] private string _histMin = "—", _histMax = "—", _histProm = "—", _histFuera = "—", _histLecturas = "0";
    public ObservableCollection<EventoSensorRow> Eventos { get; } = new();

    [RelayCommand]
    private void ElegirPeriodo(string? p) => Periodo = p ?? "hoy";

    /// <summary>
    /// For preset periods the two dates are set under the flag, so a single reload happens at the
    /// end instead of one per date. "semana" covers seven days including today and "mes" thirty;
    /// for "24h" the dates are only shown, because Rango ignores them.
    /// </summary>
    partial void OnPeriodoChanged(string value)
    {
        var hoy = DateTime.Today;
        if (value != "rango")
        {
            _armandoFiltros = true;
            var (desde, hasta) = value switch
            {
                "semana" => (hoy.AddDays(-6), hoy),
                "mes" => (hoy.AddDays(-29), hoy),
                "24h" => (hoy.AddDays(-1), hoy),
                _ => (hoy, hoy)
            };
            Desde = desde;
            Hasta = hasta;
            _armandoFiltros = false;
        }
        OnPropertyChanged(nameof(EsRango));
        // A period change on another tab only updates the dates; history reloads when the tab is
        // opened.
        if (Abierta && Pestania == 1) CargarHistoria();
    }

    partial void OnDesdeChanged(DateTime? value)
    {
        // Manual date edits reload only while the card is open on the history tab and the code is
        // not setting the dates itself.
        if (!_armandoFiltros && Abierta && Pestania == 1) CargarHistoria();
    }

    partial void OnHastaChanged(DateTime? value)
    {
        if (!_armandoFiltros && Abierta && Pestania == 1) CargarHistoria();
    }

    partial void OnOrdenFiltroChanged(ComboItem? value)
    {
        // Filter changes reload without rebuilding the combo lists, so the user's choices in the
        // other two combos stay selected.
        if (!_armandoFiltros) CargarHistoria(false);
    }

    partial void OnProductoFiltroChanged(ComboItem? value)
    {
        if (!_armandoFiltros) CargarHistoria(false);
    }

    partial void OnLineaFiltroChanged(ComboItem? value)
    {
        if (!_armandoFiltros) CargarHistoria(false);
    }

    /// <summary>Días enteros de desde a hasta; las últimas 24 horas van desde ahora hacia atrás.</summary>
    (DateTime, DateTime) Rango()
    {
        DateTime desde, hasta;
        if (Periodo == "24h") { hasta = DateTime.Now; desde = hasta.AddHours(-24); }
        else
        {
            hasta = (Hasta ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);   // el día "hasta" entero
            desde = (Desde ?? DateTime.Today).Date;
        }
        // Reversed dates are swapped to whole days: Desde on the 10th and Hasta on the 5th give
        // the 5th 00:00:00 to the 10th 23:59:59.
        return desde <= hasta ? (desde, hasta) : (hasta.Date, desde.Date.AddDays(1).AddSeconds(-1));
    }

    /// <summary>La misma señal puede ser leída por varias máquinas; la historia junta las lecturas
    /// de todas, o las de las órdenes que calcen con el filtro pedido.</summary>
    void CargarHistoria(bool rearmarFiltros = true)
    {
        var s = _s;
        if (s == null) return;

        try
        {
            var (desde, hasta) = Rango();
            if (rearmarFiltros)
            {
                // The flag keeps the Clear calls and the selection restores below from re-entering
                // this method through the filter change handlers.
                _armandoFiltros = true;
                _ordenes = SensoresService.OrdenesDelSensor(s.Id, desde, hasta);
                // The selected ids are saved before the lists are cleared, so a choice survives if
                // it still exists in the new range; otherwise the first "all" entry is selected.
                var ordenMarcada = OrdenFiltro?.Id ?? 0;
                var productoMarcado = ProductoFiltro?.Id ?? 0;
                var lineaMarcada = LineaFiltro?.Id ?? 0;
                OrdenesFiltro.Clear();
                OrdenesFiltro.Add(new ComboItem(0, "Todas las órdenes"));
                foreach (var o in _ordenes) OrdenesFiltro.Add(new ComboItem(o.OrdenId, $"N° {o.Numero} · {o.Producto}"));
                ProductosFiltro.Clear();
                ProductosFiltro.Add(new ComboItem(0, "Todos los productos"));
                // Products are deduplicated by id, taking the name from the first order; orders
                // without a product add no entry.
                foreach (var g in _ordenes.Where(x => x.ProductoId != null).GroupBy(x => x.ProductoId!.Value))
                    ProductosFiltro.Add(new ComboItem(g.Key, g.First().Producto));
                LineasFiltro.Clear();
                LineasFiltro.Add(new ComboItem(0, "Todas las líneas"));
                foreach (var g in _ordenes.Where(x => x.PerfilId != null).GroupBy(x => x.PerfilId!.Value))
                    LineasFiltro.Add(new ComboItem(g.Key, g.First().Perfil));
                OrdenFiltro = OrdenesFiltro.FirstOrDefault(x => x.Id == ordenMarcada) ?? OrdenesFiltro[0];
                ProductoFiltro = ProductosFiltro.FirstOrDefault(x => x.Id == productoMarcado) ?? ProductosFiltro[0];
                LineaFiltro = LineasFiltro.FirstOrDefault(x => x.Id == lineaMarcada) ?? LineasFiltro[0];
                _armandoFiltros = false;
            }

            // Id 0 is the "all" entry, treated here as no filter.
            var orden = OrdenFiltro?.Id > 0 ? OrdenFiltro : null;
            var producto = ProductoFiltro?.Id > 0 ? ProductoFiltro : null;
            var linea = LineaFiltro?.Id > 0 ? LineaFiltro : null;
            // An order is kept only if it matches every active filter at once.
            var numerosSel = _ordenes.Where(o => (orden == null || o.OrdenId == orden.Id)
                                              && (producto == null || o.ProductoId == producto.Id)
                                              && (linea == null || o.PerfilId == linea.Id))
                                     .Select(o => o.OrdenId).ToList();
            var pedido = orden != null || producto != null || linea != null;
            // A null filter list means no filtering at all, so the requested-but-empty case must
            // not be passed as null.
            if (pedido && numerosSel.Count == 0) numerosSel.Add(-1);   // ninguna calza: se vacía, sin reescribir el filtro pedido
            var h = _ultima = SensoresService.HistoriaDe(s, desde, hasta, pedido ? numerosSel : null, 400);

            HistValores = h.Puntos.Select(p => p.Valor).ToList();
            HistTramos = h.Puntos.Select(p => (p.Minimo, p.Maximo, p.OrdenId)).ToList();
            HistTiempos = h.Puntos.Select(p => p.Ts).ToList();
            // Hourly histories also get each hour's low-high band and a tooltip text; per-reading
            // histories set both to null.
            HistBandas = h.PorHora ? h.Puntos.Select(p => (p.ValorMin, p.ValorMax)).ToList() : null;
            HistDetalles = h.PorHora
                ? h.Puntos.Select(p => $"promedio de esa hora · {p.Lecturas.ToString("#,##0", Cl)} lecturas"
                                     + (p.Fuera > 0 ? $" · {p.Fuera.ToString("#,##0", Cl)} fuera de rango" : "")).ToList()
                : null;
            // Names cover every order of the period, not just the selected ones.
            HistOrdenes = _ordenes.ToDictionary(o => o.OrdenId,
                o => $"orden N° {o.Numero}" + (o.Producto.Length > 0 ? " · " + o.Producto : ""));

            HistMin = N(h.Minimo); HistMax = N(h.Maximo); HistProm = N(h.Promedio);
            // The out-of-range percentage is shown only for MEDIDA signals; others get a dash.
            HistFuera = s.Senal == "MEDIDA" ? h.PctFuera.ToString("0.#", Cl) + " %" : "—";
            HistLecturas = h.Lecturas.ToString("#,##0", Cl);
            // Counts only real order ids, leaving out the -1 added above.
            int ordenesSel = numerosSel.Count(x => x > 0);
            // With no readings, a filter that matched no order is told apart from matched orders
            // that left no readings; with readings, one order or a count of orders is mentioned.
            HistResumen = h.Lecturas == 0 ? (pedido
                             ? (ordenesSel == 0 ? "Ninguna orden calza con ese filtro en este período."
                                                : "Esa orden no pasó por esta máquina en este período.")
                             : "No hay lecturas en ese período.")
                : $"{(h.PorHora ? "Promedio de cada hora" : "Cada lectura")} · {h.Lecturas.ToString("#,##0", Cl)} lecturas"
                  + (pedido ? ordenesSel == 1 ? " · solo mientras esa orden estuvo en la máquina" : $" · {ordenesSel} órdenes" : "");
            HistEje = h.Puntos.Count >= 2
                ? $"Desde el {h.Puntos[0].Ts:dd-MM-yyyy HH:mm} hasta el {h.Puntos[^1].Ts:dd-MM-yyyy HH:mm}"
                : "";
            // Joins the non-empty parts with " · ", strips the summary's own final period and adds
            // a single one, so the footer never ends in "..".
            HistPie = string.Join(" · ", new[] { HistResumen.TrimEnd('.'), HistEje,
                                                 h.Puntos.Count > 0 ? "Pasa el cursor por el gráfico para ver cada dato" : "" }.Where(x => x.Length > 0)) + ".";

            Eventos.Clear();
            foreach (var e in h.Eventos) Eventos.Add(new EventoSensorRow { E = e });

            // Both are computed properties, so their changes must be raised by hand after each
            // load.
            OnPropertyChanged(nameof(HayEventos));
            OnPropertyChanged(nameof(SinHistoria));
        }
        catch (Exception ex)
        {
            Estado = "No se pudo leer la historia: " + ex.Message;
            Bitacora.Escribir("Ficha del sensor: historia", ex);
        }
    }

    public bool HayEventos => Eventos.Count > 0;
    public bool SinHistoria => HistValores.Count == 0;

    [RelayCommand]
    private void Exportar()
    {
        var s = _s;
        if (s == null || _ultima == null) return;
        try
        {
            // The range is recomputed now, so for "24h" the file name uses the current time rather
            // than the time of the load.
            var (desde, hasta) = Rango();
            var archivo = Carpetas.RutaLibre($"Sensor {s.Codigo} {desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}", ".xlsx");
            // Order labels for the sheet; points whose order is not among _ordenes get an empty
            // cell.
            var numeros = _ordenes.ToDictionary(o => o.OrdenId, o => $"N° {o.Numero} · {o.Producto}");

            // Writes two sheets: the points, headed as hourly averages or single readings as the
            // history was loaded, and the events.
            Xlsx.GuardarLibro(archivo,
                new HojaXlsx(_ultima.PorHora ? "Por hora" : "Lecturas",
                    new[] { _ultima.PorHora ? "Hora" : "Fecha y hora",
                            _ultima.PorHora ? "Promedio" : "Valor", "Mínimo del rango", "Máximo del rango",
                            "Orden", "Lecturas", "Fuera de rango" },
                    _ultima.Puntos.Select(p => (IReadOnlyList<object>)new object[]
                        { p.Ts.ToString("dd-MM-yyyy HH:mm:ss"), p.Valor, p.Minimo, p.Maximo,
                          p.OrdenId is long o && numeros.TryGetValue(o, out var n) ? n : "",
                          p.Lecturas, p.Fuera }).ToList()),
                new HojaXlsx("Eventos",
                    new[] { "Fecha y hora", "Qué pasó", "Detalle", "Orden" },
                    _ultima.Eventos.Select(e => (IReadOnlyList<object>)new object[]
                        { e.Ts.ToString("dd-MM-yyyy HH:mm:ss"), e.Tipo, e.Detalle, e.Numero is long n ? $"N° {n}" : "" }).ToList()));

            Estado = "Listo en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(archivo);
            OrdenesProduccionViewModel.AbrirArchivo(archivo);
        }
        catch (Exception ex)
        {
            Estado = "No se pudo exportar: " + ex.Message;
            Bitacora.Escribir("Ficha del sensor: Excel", ex);
        }
    }

    // ---------------- estado ----------------

    [ObservableProperty] private string _saludTxt = "";
    [ObservableProperty] private IBrush _saludColor = Paleta.Gris;
    public ObservableCollection<SaludPuntoRow> SaludPuntos { get; } = new();
    public ObservableCollection<DatoTecnicoRow> Datos { get; } = new();

    /// <summary>
    /// Rebuilds the health summary and the technical data list from scratch on every call.
    /// </summary>
    void CargarEstado()
    {
        var s = _s;
        if (s == null) return;

        try
        {
            var salud = SensoresService.SaludDe(s);
            SaludTxt = salud.Resumen;
            // FALLA maps to red and REVISAR to amber; any other level shows green.
            SaludColor = salud.Nivel == "FALLA" ? Paleta.Rojo 
                       : salud.Nivel == "REVISAR" ? Paleta.Ambar : Paleta.Verde;
            SaludPuntos.Clear();
            foreach (var (niv, txt) in salud.Puntos) SaludPuntos.Add(new SaludPuntoRow { Nivel = niv, Texto = txt });

            var edo = SensoresService.EstadoDe(s.Id);
            // Looks up the protocol's field descriptions; when none matches, the tuple's strings
            // are null, which the ?? "" below handles.
            var conn = SensoresService.Protocolos.FirstOrDefault(p => p.code == s.Protocolo);
            Datos.Clear();
            // Rows with an empty value are skipped, so optional settings simply do not appear.
            void Fila(string d, string v) { if (v.Length > 0) Datos.Add(new() { Nombre = d, Valor = v }); }
            Fila("Código", s.Codigo);
            Fila("Qué mide", SensoresService.NombreSenal(s.Senal) + (s.Unidad.Length > 0 ? " (" + s.Unidad + ")" : ""));
            Fila("Cómo se conecta", SensoresService.NombreProtocolo(s.Protocolo));
            Fila((conn.dir ?? "").Length > 0 ? "Dirección" : "", s.Direccion);
            Fila((conn.det ?? "").Length > 0 ? "Detalle de la conexión" : "", s.Detalle);
            Fila("Se lee cada", $"{s.CadaSeg} s");
            // Example: Factor 0.1 with offset 0 reads "valor = dato × 0,1 + 0"; only factor 1 with
            // offset 0 gets the plain wording.
            Fila("Escala", s.Factor == 1 && s.Desplazamiento == 0
                ? "el dato tal como llega"
                : "valor = dato × " + s.Factor.ToString("0.####", Cl) + " + " + s.Desplazamiento.ToString("0.####", Cl));
            Fila("Rango general", s.Minimo != null || s.Maximo != null
                ? $"{N(s.Minimo)} a {N(s.Maximo)} {s.Unidad}".TrimEnd() : "");
            Fila("Máquina", s.Centro);
            Fila("Control de calidad", s.Punto);
            Fila("Medidor", s.Medidor);
            // Only counters and state signals get this row; a counter with ParadaSiQuieto off
            // shows "no", while state signals always show the minutes.
            if (s.Senal == "CONTADOR" || s.Senal == "ESTADO")
                Fila("Abre una parada", s.Senal == "CONTADOR" && !s.ParadaSiQuieto
                    ? "no" : $"si se queda quieto más de {s.ParadaMin.ToString("0.#", Cl)} min");
            if (s.PuntoId != null)
                Fila("Anota el control", $"cada {s.InspeccionCadaMin} min y al salirse de rango");
            // Replace removes the double space left when the sensor has no unit.
            Fila("Último dato", edo?.En is DateTime en
                ? $"{N(edo.Valor)} {s.Unidad} el {en:dd-MM-yyyy} a las {en:HH:mm:ss}".Replace("  ", " ")
                : "todavía ninguno");
            var recibio = edo?.En is DateTime r ? r : (DateTime?)null;
            // A last reading older than SinSenalTras counts as no signal even if the stored
            // connection says OK.
            bool colgado = recibio.HasValue && DateTime.Now - recibio.Value > s.SinSenalTras;
            // Checked in order: no state, then ERROR with its message, then no signal or stale,
            // then OK; any other code is shown as it is stored.
            Fila("Conexión", edo == null ? "sin datos"
                : edo.Conexion == "ERROR" ? "con error: " + edo.Error
                : edo.Conexion == "SIN_SENAL" || colgado ? "sin señal"
                : edo.Conexion == "OK" ? "bien" : edo.Conexion);
            Fila("Lecturas en la última hora", $"{salud.PctRecibidas:0} % de las esperadas");
            Fila("Cortes en 24 horas", salud.Huecos == 0 ? "ninguno"
                : $"{salud.Huecos} (el más largo, {(int)salud.HuecoMayor.TotalMinutes} min)");
            Fila("Historia guardada", salud.Desde is DateTime d0
                ? $"desde el {d0:dd-MM-yyyy} ({salud.TotalHoras.ToString("#,##0", Cl)} horas con datos); lecturas sueltas de los últimos {7} días"
                : "todavía sin historia");
            Fila("Estado", s.Activo ? "activo" : "desactivado");
        }
        catch (Exception ex)
        {
            Estado = "No se pudo revisar el sensor: " + ex.Message;
            Bitacora.Escribir("Ficha del sensor: estado", ex);
        }
    }
}
