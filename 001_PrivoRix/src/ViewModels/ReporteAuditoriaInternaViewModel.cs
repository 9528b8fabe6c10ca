/*
 * Runs an audit screen with six tabs, all fed by AuditoriaService: a paged and filtered event log,
 * voids and paid-to-owed changes, per-seller cards, suspicious events, charts, and WhatsApp alert
 * settings. The date range and combo filters are shared, and each tab loader reads them when it
 * runs. The tab counters come from a Counts call that receives only the two dates, and several
 * loaders then overwrite their own counter with what they fetched. Changing tab, applying or
 * clearing filters, and a live refresh all go through CargarTabActivo, which picks the loader for
 * the current Pestania. Each loader catches failures of its service call and either shows the
 * message in the tab or logs it through Bitacora.Escribir. Paging state (_offset, _total) is used
 * only by the log tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pantalla «Auditoría». Sin lógica SQL propia: montada sobre AuditoriaService.
/// 6 pestañas; cada una se carga al activarse.
/// </summary>
public partial class ReporteAuditoriaInternaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public ReporteAuditoriaInternaViewModel()
    {
        // Going from the default 0 to 50 fires OnPorPaginaSelChanged once, and that first call
        // only sets _iniciado without loading, so the log is not queried before the catalogs and
        // selections exist. CargarBitacora then does the first real load with the page size
        // already set.
        PorPaginaSel = 50;          // 1º: arranca la carga de página
        CargarCatalogos();          // 2º: dropdowns
        RefrescarCounts();          // 3º — siempre, sea cual sea la pestaña abierta
        CargarBitacora();           // 4º + último
        // Sets the baseline that Refrescar measures its 2 second window from.
        _cargadaEn = DateTime.Now;
    }

    /// <summary>
    /// Time of the last constructor load or accepted Refrescar. Aplicar, Limpiar and tab changes do
    /// not update it.
    /// </summary>
    private DateTime _cargadaEn = DateTime.MinValue;

    public DialogoInv Dialogo { get; } = new();
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "auditoria_eventos" };

    /// <summary>Vivo en todas las pestañas salvo Config y con el diálogo cerrado.</summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto && Pestania != 5;

    /// <summary>
    /// Skips the call when the previous accepted refresh was under 2 seconds ago. For example,
    /// calls at 0 s and 1.5 s give one reload, and a call at 2.1 s gives a second one. The counts
    /// always reload, while the config tab (5) is left alone so fields being edited are not
    /// overwritten.
    /// </summary>
    public void Refrescar()
    {
        // Coalescer ante ráfagas: 2 s.
        if ((DateTime.Now - _cargadaEn).TotalSeconds < 2) return;
        _cargadaEn = DateTime.Now;
        RefrescarCounts();
        if (Pestania != 5) CargarTabActivo();
    }

    // ── Filtros comunes — afectan a todas las pestañas ──
    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    /// <summary>
    /// Desde and Hasta have no change handlers, so editing them does not reload anything until
    /// Aplicar, Limpiar, a tab change or a refresh runs.
    /// </summary>
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private IReadOnlyList<ComboItem> _usuarios = new[] { InvComun.Vacio("Todos") };
    [ObservableProperty] private IReadOnlyList<ComboItem> _modulos = new[] { InvComun.Vacio("Todos") };
    [ObservableProperty] private IReadOnlyList<ComboItem> _acciones = new[] { InvComun.Vacio("Todas") };
    [ObservableProperty] private IReadOnlyList<ComboItem> _entidades = new[] { InvComun.Vacio("Todas") };
    /// <summary>
    /// These selections start null and are set by CargarCatalogos. A null user falls back to id 0
    /// in CargarBitacora, and Valor turns a null or Id 0 item into an empty filter.
    /// </summary>
    [ObservableProperty] private ComboItem _usuarioSel;
    [ObservableProperty] private ComboItem _moduloSel;
    [ObservableProperty] private ComboItem _accionSel;
    [ObservableProperty] private ComboItem _entidadSel;
    [ObservableProperty] private string _q = "";

    public List<int> PorPagina { get; } = new() { 25, 50, 100, 200 };
    [ObservableProperty] private int _porPaginaSel;
    private bool _iniciado;
    /// <summary>
    /// Called only when the value actually changes. After the first call from the constructor, it
    /// goes back to the first page because the old offset may not line up with the new page size.
    /// </summary>
    partial void OnPorPaginaSelChanged(int value)
    {
        if (!_iniciado) { _iniciado = true; return; }
        _offset = 0;
        CargarBitacora();
    }

    // ── Pestañas ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FiltrosBitacora))]
    private int _pestania;
    /// <summary>
    /// True only on tab 0. The attribute on _pestania makes it notify whenever the tab changes.
    /// </summary>
    public bool FiltrosBitacora => Pestania == 0;
    /// <summary>
    /// Each tab switch reloads that tab from the service, including switching back to a tab that
    /// was already loaded.
    /// </summary>
    partial void OnPestaniaChanged(int value) => CargarTabActivo();

    // ── Contadores de pestaña — SIEMPRE con el rango actual ──
    [ObservableProperty] private int _cntBitacora;
    [ObservableProperty] private int _cntAnulaciones;
    [ObservableProperty] private int _cntVendedores;
    [ObservableProperty] private int _cntSospechosas;

    // ── T0 Bitácora ──
    [ObservableProperty] private IReadOnlyList<BitacoraRow> _filasBitacora = Array.Empty<BitacoraRow>();
    [ObservableProperty] private string _lblTotal = "0";
    [ObservableProperty] private string _bannerTexto = "";
    [ObservableProperty] private string _lblPag = "—";
    [ObservableProperty] private bool _puedeAnterior;
    [ObservableProperty] private bool _puedeSiguiente;
    [ObservableProperty] private string _mensajeBitacora = "Cargando…";
    /// <summary>
    /// _offset is the zero-based index of the first row on the current page. _total is the filtered
    /// event count from the last successful log query, and Siguiente checks against it.
    /// </summary>
    private int _offset, _total;

    // ── T1 Anulaciones & Pago ──
    [ObservableProperty] private IReadOnlyList<AnulacionRow> _filasAnulaciones = Array.Empty<AnulacionRow>();
    [ObservableProperty] private string _lblAnul = "0";
    [ObservableProperty] private string _mensajeAnulaciones = "Selecciona el tab para cargar…";

    // ── T2 Vendedores ──
    [ObservableProperty] private IReadOnlyList<VendedorCard> _vendedores = Array.Empty<VendedorCard>();
    [ObservableProperty] private string _mensajeVendedores = "Selecciona el tab para cargar…";

    // ── T3 Sospechosas ──
    [ObservableProperty] private IReadOnlyList<SospechosaRow> _filasSospechosas = Array.Empty<SospechosaRow>();
    [ObservableProperty] private string _lblSosp = "0";
    [ObservableProperty] private string _mensajeSospechosas = "Selecciona el tab para cargar…";

    // ── T4 Gráficos ──
    [ObservableProperty] private IReadOnlyList<TopAnuladorCard> _topAnuladores = Array.Empty<TopAnuladorCard>();
    [ObservableProperty] private string _topVacio = "Carga los gráficos…";
    [ObservableProperty] private Grafico _graficoRatioAnul;
    [ObservableProperty] private Grafico _graficoRatioLimp;
    [ObservableProperty] private Grafico _graficoStacked;
    [ObservableProperty] private Grafico _graficoPorHora;
    [ObservableProperty] private Grafico _graficoPorDia;
    [ObservableProperty] private Grafico _graficoTicketProm;
    [ObservableProperty] private Grafico _graficoItemsProm;
    [ObservableProperty] private Grafico _graficoScore;
    [ObservableProperty] private string _baselineTicket = "—";
    [ObservableProperty] private string _baselineItems = "—";
    [ObservableProperty] private string _baselineVentas = "—";
    /// <summary>
    /// Colors for chart series and for the green, amber and red bands picked by ColorPorRatio.
    /// </summary>
    private const string Verde = "#22C55E", Ambar = "#F59E0B", Rojo = "#DC2626", Violeta = "#A855F7";

    // ── T5 Config WhatsApp ──
    [ObservableProperty] private bool _cfgAlertasOn;
    [ObservableProperty] private string _cfgWaPhone = "";
    [ObservableProperty] private string _cfgWaApikey = "";
    [ObservableProperty] private string _cfgApikeyPlaceholder = "1234567";
    [ObservableProperty] private string _cfgApikeyPreview = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MsgOk), nameof(MsgError), nameof(MsgAviso), nameof(MsgInfo))]
    private string _cfgMsgTipo = "";
    /// <summary>
    /// These four flags map CfgMsgTipo to at most one true value, so the view can show one styled
    /// box. With an empty type, all four are false.
    /// </summary>
    public bool MsgOk => CfgMsgTipo == "success";
    public bool MsgError => CfgMsgTipo == "danger";
    public bool MsgAviso => CfgMsgTipo == "warning";
    public bool MsgInfo => CfgMsgTipo == "info";
    [ObservableProperty] private string _cfgMsg = "";
    [ObservableProperty] private string _cfgDiagDetalle = "";
    [ObservableProperty] private string _cfgDiagBody = "";
    [ObservableProperty] private bool _enviando;
    private void Mensaje(string tipo, string texto, string detalle = "", string body = "")
    {
        // CfgMsgTipo is assigned last, so when the Msg* flags notify, the text, detail and body
        // already hold the new values.
        CfgMsg = texto; CfgDiagDetalle = detalle; CfgDiagBody = body; CfgMsgTipo = tipo;
    }

    // ════════════════════════ Carga ════════════════════════
    private static string Valor(ComboItem c) => c is { Id: not 0 } ? c.Nombre : "";

    /// <summary>
    /// If Catalogos throws, the lists keep their earlier values, which are at least the single
    /// placeholder entry set at declaration. This means indexing [0] after the catch still has an
    /// item to select.
    /// </summary>
    private void CargarCatalogos()
    {
        try
        {
            var (usuarios, modulos, acciones, entidades) = AuditoriaService.Catalogos();
            // User entries take their Id from the service tuple's first item, and CargarBitacora
            // sends that Id as the user filter.
            Usuarios = new[] { InvComun.Vacio("Todos") }
                .Concat(usuarios.Select(u => new ComboItem(u.Item1, u.Item2))).ToList();
            // Modules, actions and entities get positional Ids starting at 1, so no real entry has
            // Id 0. Valor therefore sends its name as the filter, while the placeholder is sent as
            // an empty string.
            Modulos = new[] { InvComun.Vacio("Todos") }
                .Concat(modulos.Select((m, i) => new ComboItem(i + 1, m))).ToList();
            Acciones = new[] { InvComun.Vacio("Todas") }
                .Concat(acciones.Select((a, i) => new ComboItem(i + 1, a))).ToList();
            Entidades = new[] { InvComun.Vacio("Todas") }
                .Concat(entidades.Select((e, i) => new ComboItem(i + 1, e))).ToList();
        }
        catch (Exception ex) { Bitacora.Escribir("AUDITORÍA catálogos", ex); }
        // Always resets every combo to its first entry, whether or not the catalog load succeeded.
        UsuarioSel = Usuarios[0]; ModuloSel = Modulos[0]; AccionSel = Acciones[0]; EntidadSel = Entidades[0];
    }

    /// <summary>Aplicar filtros: resetea a pág1 y repinta counts + pestaña activa.</summary>
    [RelayCommand]
    private void Aplicar()
    {
        // Goes back to the first page, because the new filters can give fewer results than the
        // current offset skips.
        _offset = 0;
        RefrescarCounts();
        CargarTabActivo();
    }

    [RelayCommand]
    private void Limpiar()
    {
        // Resets filters to "all" and today's date without triggering any loads, then reloads once
        // explicitly below.
        UsuarioSel = Usuarios[0]; ModuloSel = Modulos[0]; AccionSel = Acciones[0]; EntidadSel = Entidades[0];
        Q = ""; _offset = 0; Desde = DateTime.Today; Hasta = DateTime.Today;
        RefrescarCounts();
        CargarTabActivo();
    }

    private void CargarTabActivo()
    {
        // The values 0 to 5 match the tab order. Any other value loads nothing.
        switch (Pestania)
        {
            case 0: CargarBitacora(); break;
            case 1: CargarAnulaciones(); break;
            case 2: CargarVendedores(); break;
            case 3: CargarSospechosas(); break;
            case 4: CargarGraficos(); break;
            case 5: CargarConfig(); break;
        }
    }

    private void RefrescarCounts()
    {
        try
        {
            // Receives only the date range, so these counters ignore the user, module, action,
            // entity and text filters.
            var (bitacora, anulaciones, vendedores, sospechosas) = AuditoriaService.Counts(Desde, Hasta);
            CntBitacora = bitacora;
            CntAnulaciones = anulaciones;
            CntVendedores = vendedores;
            CntSospechosas = sospechosas;
        }
        catch (Exception ex) { Bitacora.Escribir("AUDITORÍA counts", ex); }
    }


    /// <summary>
    /// Uses the display name if there is one. Otherwise it shows the numeric user id, or "?" when
    /// the id is null.
    /// </summary>
    private static string NombreUsuario(EventoAuditoria r) => r.UsuarioNombre.Length > 0 ? r.UsuarioNombre : $"user#{r.UsuarioId?.ToString() ?? "?"}";

    private void CargarBitacora()
    {
        // Falls back to 50 rows when no page size is selected, and Anterior and Siguiente use the
        // same fallback.
        int porPagina = PorPaginaSel > 0 ? PorPaginaSel : 50;
        try
        {
            // Sends the user Id (0 when nothing is selected) and the Valor of each combo as
            // filters, together with the free text, page size and offset. The service returns the
            // filtered total and the rows for this page.
            var (total, eventos) = AuditoriaService.Listar(
                Desde, Hasta, UsuarioSel?.Id ?? 0, Valor(ModuloSel), Valor(AccionSel), Valor(EntidadSel), Q,
                porPagina, _offset);
            _total = total;
            LblTotal = total + " eventos";
            // Replaces the date-only count from RefrescarCounts with the count that includes the
            // filters.
            CntBitacora = total;
            // Counts only events with effective severity "danger" on this page, not across all the
            // results.
            int danger = eventos.Count(e => e.SeveridadEfectiva == "danger");
            BannerTexto = danger > 0 ? $"{danger} evento(s) sospechoso(s) en esta página. Revisa las filas en rojo." : "";
            FilasBitacora = eventos.Select(r => new BitacoraRow
            {
                Fecha = InvComun.FechaHora(r.CreatedAt),
                Usuario = NombreUsuario(r),
                Sucursal = r.SucursalNombre.Length > 0 ? r.SucursalNombre : $"—",
                Modulo = r.Modulo,
                Accion = r.Accion,
                Referencia = r.Referencia,
                Ip = r.Ip,
                Severidad = r.SeveridadEfectiva,
            }).ToList();
            MensajeBitacora = eventos.Count == 0 ? "Sin resultados." : "";
            // Example with total 120, page 50 and offset 100: this gives "Mostrando 101 – 120 de
            // 120", Anterior enabled and Siguiente disabled because 150 is not below 120. With
            // total 0 it gives "0 – 0 de 0".
            int desde = total == 0 ? 0 : _offset + 1, hasta = Math.Min(_offset + porPagina, total);
            LblPag = $"Mostrando {desde} – {hasta} de {total}";
            PuedeAnterior = _offset > 0;
            PuedeSiguiente = _offset + porPagina < total;
        }
        catch (Exception ex)
        {
            // On failure, the paging labels and _total keep their earlier values, and only the
            // rows and the message change.
            FilasBitacora = Array.Empty<BitacoraRow>();
            MensajeBitacora = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Anterior()
    {
        int porPagina = PorPaginaSel > 0 ? PorPaginaSel : 50;
        // Example with page 50: offset 100 goes to 50 and then to 0. At offset 0 the call returns
        // without reloading.
        if (_offset < porPagina) return;
        _offset -= porPagina;
        CargarBitacora();
    }

    [RelayCommand]
    private void Siguiente()
    {
        int porPagina = PorPaginaSel > 0 ? PorPaginaSel : 50;
        // Example with page 50 and total 100: offset 0 goes to 50, and at 50 the check 100 >= 100
        // stops further paging.
        if (_offset + porPagina >= _total) return;
        _offset += porPagina;
        CargarBitacora();
    }

    /// <summary>
    /// Tab anulaciones & pago→debe. 500 filas tope por acción; orden descendente
    /// por fecha con comparación ordinal.
    /// </summary>
    private void CargarAnulaciones()
    {
        try
        {
            // Runs two fixed queries, ventas/anular and ventas/pagado_a_debe, of up to 500 rows
            // each. Both ignore the combo and text filters and use only the date range.
            var anul = AuditoriaService.Listar(Desde, Hasta, 0, "ventas", "anular", "", "", 500, 0).Item2;
            var pdd = AuditoriaService.Listar(Desde, Hasta, 0, "ventas", "pagado_a_debe", "", "", 500, 0).Item2;
            // Merges up to 1000 rows and sorts them by the CreatedAt string using ordinal
            // comparison.
            var filas = anul.Concat(pdd).OrderByDescending(r => r.CreatedAt, StringComparer.Ordinal).ToList();
            LblAnul = filas.Count + " eventos";
            // Replaces the counter with the merged row count, which is limited by the two 500-row
            // caps.
            CntAnulaciones = filas.Count;
            FilasAnulaciones = filas.Select(r => new AnulacionRow
            {
                Fecha = InvComun.FechaHora(r.CreatedAt),
                Vendedor = NombreUsuario(r),
                Sucursal = r.SucursalNombre.Length > 0 ? r.SucursalNombre : $"—",
                Accion = r.Accion,
                Referencia = r.Referencia,
                Motivo = r.Motivo.Length > 0 ? r.Motivo : "—",
                ImpactoIcon = r.ReabreCaja ? "⚠️" : r.ReversaStock ? "📦" : r.ExigeRevisionPago ? "💳" : "",
                Login = r.Login.Length > 0 ? r.Login : $"—",
            }).ToList();
            MensajeAnulaciones = filas.Count == 0 ? "Sin anulaciones ni cambios PAGADO→DEBE en este período. 🎉" : "";
        }
        catch (Exception ex)
        {
            FilasAnulaciones = Array.Empty<AnulacionRow>();
            MensajeAnulaciones = "Error: " + ex.Message;
        }
    }

    private void CargarVendedores()
    {
        try
        {
            // Receives only the date range, with one entry per seller.
            var stats = AuditoriaService.StatsVendedores(Desde, Hasta);
            CntVendedores = stats.Count;
            Vendedores = stats.Select(s =>
            {
                // Suspicious event count gives the risk level: 0 is "bajo", 1 to 2 is "medio", and
                // 3 or more is "alto". SospClase below uses the same thresholds.
                string riesgo = s.EventosSospechosos >= 3 ? "alto" : s.EventosSospechosos >= 1 ? "medio" : "bajo";
                double pct = s.PctAnulacion;
                return new VendedorCard
                {
                    Nombre = s.UsuarioNombre, Riesgo = riesgo,
                    UltimaTexto = $"Última actividad: {InvComun.FechaHora(s.UltimaActividad)} · {s.TotalEventos} eventos",
                    Ventas = s.VentasCreadas.ToString(), Vendido = Monto(s.MontoVendido),
                    AnuladasLabel = "Anuladas (" + pct.ToString("0.#", InvComun.Cl) + "%)",
                    Anuladas = s.VentasAnuladas.ToString(), Sospechosos = s.EventosSospechosos.ToString(),
                    CarritoTexto = $"{s.CarritosVaciados} carrito(s) · {s.LineasEliminadas} línea(s)",
                    PctClase = pct >= 10 ? "danger" : pct >= 3 ? "warning" : "ok",
                    SospClase = s.EventosSospechosos >= 3 ? "danger" : s.EventosSospechosos >= 1 ? "warning" : "ok",
                };
            }).ToList();
            MensajeVendedores = stats.Count == 0 ? "Sin actividad en el período." : "";
        }
        catch (Exception ex)
        {
            Vendedores = Array.Empty<VendedorCard>();
            MensajeVendedores = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Money text shared with the charts tab: "$ " followed by InvComun.N0 of the amount.
    /// </summary>
    internal static string Monto(double n) => "$ " + InvComun.N0(n);

    private void CargarSospechosas()
    {
        try
        {
            // 500 eventos del período → filtra sospechosos en C#
            var todas = AuditoriaService.Listar(Desde, Hasta, 0, "", "", "", "", 500, 0).Item2;
            // The filter runs after the fetch, so the list and CntSospechosas only cover the first
            // 500 events the service returns for the range.
            var filas = todas.Where(r => r.SeveridadEfectiva == "danger").ToList();
            LblSosp = filas.Count + " sospechosos";
            CntSospechosas = filas.Count;
            FilasSospechosas = filas.Select(r => new SospechosaRow
            {
                Fecha = InvComun.FechaHora(r.CreatedAt),
                Usuario = NombreUsuario(r),
                Sucursal = r.SucursalNombre.Length > 0 ? r.SucursalNombre : $"—",
                Modulo = r.Modulo,
                Accion = r.Accion,
                Referencia = r.Referencia,
                SospechaTexto = r.SospechaTexto.Length > 0 ? r.SospechaTexto : r.Motivo.Length > 0 ? r.Motivo : "—",
                Ip = r.Ip,
            }).ToList();
            MensajeSospechosas = filas.Count == 0 ? "No hay actividad sospechosa en este período. 🎉" : "";
        }
        catch (Exception ex)
        {
            FilasSospechosas = Array.Empty<SospechosaRow>();
            MensajeSospechosas = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Scales v against max, with the divisor at least 1, and caps the result at 1. With max 20: v
    /// 5 gives 0.25 (green), v 10 gives 0.5 (amber), and v 15 gives 0.75 (red).
    /// </summary>
    internal static string ColorPorRatio(double v, double max)
    {
        double t = Math.Min(1, v / Math.Max(max, 1));
        return t < 0.33 ? Verde : t < 0.66 ? Ambar : Rojo;
    }

    /// <summary>
    /// Tab gráficos: estadísticas de comportamiento del rango actual
    /// (no muta el filtro de Bitácora).
    /// </summary>
    private void CargarGraficos()
    {
        // If the service call fails, the error is logged and all charts and cards keep their
        // earlier values.
        ComportamientoAuditoria j;
        try { j = AuditoriaService.StatsComportamiento(Desde, Hasta); }
        catch (Exception ex) { Bitacora.Escribir("AUDITORÍA gráficos", ex); return; }

        var users = j.Usuarios;
        // Every per-seller chart uses these labels, and D projects users in the same order, so
        // each bar lines up with its seller name.
        var labels = users.Select(u => u.UsuarioNombre).ToList();

        string[] medallas = { "🥇", "🥈", "🥉" };
        // The first three sellers in the order returned get gold, silver and bronze medals, and
        // the rest get 🏅.
        TopAnuladores = j.TopAnuladores.Select((u, i) => new TopAnuladorCard(
            i < medallas.Length ? medallas[i] : "🏅",
            u.UsuarioNombre,
            $"{u.Anular} anulación(es) · {u.RatioAnulacion.ToString("0.#", InvComun.Cl)}% de sus ventas",
            "Score sospecha: " + u.ScoreSospecha)).ToList();
        TopVacio = TopAnuladores.Count == 0 ? "Sin anulaciones en el período. 🎉" : "";

        BaselineTicket = Monto(j.TicketLocalAvg);
        BaselineItems = j.ItemsLocalAvg.ToString("0.##", InvComun.Cl);
        BaselineVentas = j.VentasTotal.ToString();

        List<double> D(Func<StatComportamiento, double> f) => users.Select(f).ToList();

        GraficoRatioAnul = new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales, Titulo = "Ratio de anulación por vendedor",
            EsMoneda = false, Sufijo = "%", DecimalesCortos = 1, Etiquetas = labels,
            Series = { new SerieGrafico
            {
                Nombre = "% Anulaciones", Color = Verde,
                Valores = D(u => u.RatioAnulacion),
                Colores = D(u => u.RatioAnulacion).Select(v => ColorPorRatio(v, 20)).ToList(),
            }},
        };
        GraficoRatioLimp = new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales, Titulo = "Ratio de limpieza por vendedor",
            EsMoneda = false, Sufijo = "%", DecimalesCortos = 1, Etiquetas = labels,
            Series = { new SerieGrafico
            {
                Nombre = "% Limpiezas", Color = Verde,
                Valores = D(u => u.RatioLimpieza),
                Colores = D(u => u.RatioLimpieza).Select(v => ColorPorRatio(v, 30)).ToList(),
            }},
        };
        GraficoStacked = new Grafico
        {
            Tipo = TipoGrafico.BarrasApiladas, Titulo = "Composición de actividad por vendedor",
            EsMoneda = false, Etiquetas = labels,
            Series =
            {
                new SerieGrafico { Nombre = "Ventas",        Color = Verde,   Valores = D(u => u.Ventas) },
                new SerieGrafico { Nombre = "Anulaciones",   Color = Ambar,   Valores = D(u => u.Anular) },
                new SerieGrafico { Nombre = "Vaciar carrito",Color = Rojo,    Valores = D(u => u.Vaciar) },
                new SerieGrafico { Nombre = "Quitar línea",  Color = Violeta, Valores = D(u => u.EliminarLinea) },
            },
        };

        // Builds 24 fixed labels, 00h to 23h, and Hora maps the service's per-hour counts by key
        // onto them in the order given.
        var horas = Enumerable.Range(0, 24).Select(i => i.ToString("00") + "h").ToList();
        List<double> Hora(string k) => j.PorHora[k].Select(x => (double)x).ToList();
        GraficoPorHora = new Grafico
        {
            Tipo = TipoGrafico.Linea, Titulo = "Actividad por hora del día", EsMoneda = false, Etiquetas = horas,
            Series =
            {
                new SerieGrafico { Nombre = "Ventas",        Color = Verde,   Valores = Hora("ventas") },
                new SerieGrafico { Nombre = "Anulaciones",   Color = Ambar,   Valores = Hora("anular") },
                new SerieGrafico { Nombre = "Vaciados",      Color = Rojo,    Valores = Hora("vaciar") },
                new SerieGrafico { Nombre = "Quitar línea",  Color = Violeta, Valores = Hora("eliminar") },
            },
        };

        // The daily chart labels come from the service's day list, formatted with InvComun.Fecha,
        // and the values under each key are used in that order.
        var labelsDia = j.DiaLabels.Select(d => InvComun.Fecha(d)).ToList();
        List<double> Dia(string k) => j.PorDia[k].Select(x => (double)x).ToList();
        GraficoPorDia = new Grafico
        {
            Tipo = TipoGrafico.Linea, Titulo = "Evolución diaria", EsMoneda = false, Etiquetas = labelsDia,
            Series =
            {
                new SerieGrafico { Nombre = "Ventas",        Color = Verde,   Valores = Dia("ventas") },
                new SerieGrafico { Nombre = "Anulaciones",   Color = Ambar,   Valores = Dia("anular") },
                new SerieGrafico { Nombre = "Vaciados",      Color = Rojo,    Valores = Dia("vaciar") },
                new SerieGrafico { Nombre = "Quitar línea",  Color = Violeta, Valores = Dia("eliminar") },
            },
        };

        GraficoTicketProm = new Grafico
        {
            Tipo = TipoGrafico.Barras, Titulo = "Ticket promedio por vendedor", EsMoneda = true, Etiquetas = labels,
            LineaReferencia = j.TicketLocalAvg, RotuloReferencia = "Local: " + Monto(j.TicketLocalAvg),
            Series = { new SerieGrafico
            {
                Nombre = "Ticket promedio", Color = Verde,
                Valores = D(u => u.TicketPromedio),
                Colores = users.Select(u => u.FlagTicketBajo ? Rojo : Verde).ToList(),
            }},
        };
        GraficoItemsProm = new Grafico
        {
            Tipo = TipoGrafico.Barras, Titulo = "Items por venta promedio (por vendedor)", EsMoneda = false,
            DecimalesCortos = 2, Etiquetas = labels,
            LineaReferencia = j.ItemsLocalAvg, RotuloReferencia = "Local: " + j.ItemsLocalAvg.ToString("0.##", InvComun.Cl),
            Series = { new SerieGrafico
            {
                Nombre = "Items promedio", Color = Verde,
                Valores = D(u => u.ItemsPromedio),
                Colores = users.Select(u => u.FlagItemsBajo ? Rojo : Verde).ToList(),
            }},
        };

        var scores = D(u => u.ScoreSospecha);
        // The maximum score is at least 1, including when there are no users. Colors are relative
        // to 60% of the top score: with a top of 10 the scale is 6, so 10 is red, 3 is amber and 1
        // is green.
        double maxScore = Math.Max(scores.DefaultIfEmpty(0).Max(), 1);
        GraficoScore = new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales, Titulo = "Ranking de sospecha", EsMoneda = false, Etiquetas = labels,
            Series = { new SerieGrafico
            {
                Nombre = "Score sospecha", Color = Verde, Valores = scores,
                Colores = scores.Select(v => ColorPorRatio(v, maxScore * 0.6)).ToList(),
            }},
        };
    }

    // ════════════════════════ Config WhatsApp ════════════════════════
    private void CargarConfig()
    {
        try
        {
            var cfg = AuditoriaService.ConfigLeer();
            CfgWaPhone = cfg.GetValueOrDefault("wa_phone") ?? "";
            // Alerts count as on only when the stored value is exactly "1". A missing key leaves
            // them off.
            CfgAlertasOn = cfg.GetValueOrDefault("alertas_activas") == "1";
            string apikey = cfg.GetValueOrDefault("wa_apikey") ?? "";
            // The stored key is never put back into the input field. Only the service's preview of
            // it is shown, in the placeholder and status text.
            string prev = apikey.Length > 0 ? AuditoriaService.ApikeyPreview(apikey) : "";
            CfgApikeyPlaceholder = prev.Length > 0 ? "Configurado: " + prev + " (deja vacío para mantener)" : "1234567";
            CfgApikeyPreview = prev.Length > 0 ? "API Key actual: " + prev : "Sin API Key configurada";
        }
        catch (Exception ex) { Bitacora.Escribir("AUDITORÍA config_get", ex); }
    }

    /// <summary>Guarda la configuración de alertas y recarga el visor.</summary>
    [RelayCommand]
    private void CfgGuardar()
    {
        try
        {
            // Sends the trimmed phone and key and the alerts flag. The result appears in the
            // message box as success or error.
            AuditoriaService.ConfigGuardar(CfgWaPhone.Trim(), CfgWaApikey.Trim(), CfgAlertasOn);
            Mensaje("success", "✅ Configuración guardada");
        }
        catch (Exception ex) { Mensaje("danger", "❌ " + ex.Message); }
        // Clears the typed key whether or not the save worked, then reloads the config so the
        // placeholder and preview show what is stored.
        CfgWaApikey = "";
        CargarConfig();
    }

    /// <summary>Envía un mensaje de prueba por WhatsApp.</summary>
    [RelayCommand]
    private async Task CfgTest()
    {
        // Enviando is shared with CfgDiag. While either one is waiting on the network, further
        // clicks on both commands return immediately.
        if (Enviando) return;
        Enviando = true;
        Mensaje("info", "⌛ Enviando…");
        // The text returned by the service is shown as a success message. An exception shows its
        // message as an error.
        try { Mensaje("success", "📨 " + await AuditoriaService.EnviarPrueba()); }
        catch (Exception ex) { Mensaje("danger", "❌ " + ex.Message); }
        finally { Enviando = false; }
    }

    /// <summary>Diagnóstico detallado del envío (HTTP, tiempo y body visible).</summary>
    [RelayCommand]
    private async Task CfgDiag()
    {
        if (Enviando) return;
        Enviando = true;
        Mensaje("info", "🔍 Diagnosticando CallMeBot…");
        try
        {
            var d = await AuditoriaService.Diagnosticar();
            // Returning early still runs the finally block, so Enviando is cleared.
            if (!d.Ok) { Mensaje("danger", "❌ " + d.Mensaje); return; }
            // Picks the style from the start of the response text: "✅" gives success, "❌", "ERROR"
            // or "Servidor" give danger, and anything else is a warning.
            string tipo = d.Texto.StartsWith("✅") ? "success"
                : d.Texto.StartsWith("❌") || d.Texto.StartsWith("ERROR") || d.Texto.StartsWith("Servidor") ? "danger"
                : "warning";
            // Builds the detail lines from the phone, key preview, HTTP code and elapsed time. An
            // error line is added only when d.Error is not null.
            string detalle = $"Teléfono: {d.Phone}\nAPI Key: {d.ApikeyPrev}\nHTTP: {d.HttpCode} · Tiempo: {d.TiempoMs}ms"
                + (d.Error != null ? "\ncURL error: " + d.Error : "");
            // Shows "(sin body)" when the response body is empty so the body area is never blank.
            Mensaje(tipo, d.Texto, detalle, d.Body.Length > 0 ? d.Body : "(sin body)");
        }
        catch (Exception ex) { Mensaje("danger", "❌ " + ex.Message); }
        finally { Enviando = false; }
    }
}
