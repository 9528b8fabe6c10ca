/*
 * Builds a sales and purchases dashboard from SQLite queries. Cargar runs each step over one
 * connection: it works out the year range and fixes the selections, fills the total cards and
 * pies, the daily chart, the monthly history, the two-month comparison, and the projection
 * pickers. The monthly history is kept in _historico and reused by the projection helpers. Those
 * helpers, SerieContinuaDesde, ProyectarHolt and EtiquetasMeses, are static and pure. The
 * _cargando flag is shared by Cargar and the change handlers, so property writes made while
 * loading don't start nested loads or redraws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>
/// Resumen general: tarjetas de totales (ventas, compras, deudores y proveedores por pagar),
/// gráficos de venta diaria del mes seleccionado y venta mensual del año seleccionado,
/// tortas Ventas vs Egresos (día, mes y año), comparativa acumulada entre dos meses
/// y proyección de ventas futuras (Holt). Año y mes de trabajo seleccionables.
///
/// Venta efectiva: no borrada, es_venta = 1 y estado_documento distinto de 'ANULADO'.
///
/// Compras efectivas: facturas + boletas no borradas (compras_factura con
/// tipo_doc <> 'Nota de Crédito Electrónica' UNION ALL compras_boleta), pago vigente
/// (UPPER(TRIM(pago)) <> 'ANULADO'), campo total.
/// </summary>
public partial class ReporteResumenGeneralViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public bool PuedeRefrescarSolo => true;

    /// <summary>
    /// Plata and FmtClp format with this culture's N0 pattern, so thousands are grouped the Chilean
    /// way, for example 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Zero-based: every caller indexes with mes - 1, so mes must already be in 1..12.
    /// </summary>
    public static readonly string[] MesesNombres =
        { "Enero","Febrero","Marzo","Abril","Mayo","Junio","Julio","Agosto","Septiembre","Octubre","Noviembre","Diciembre" };
    /// <summary>
    /// Read by EtiquetasMeses with a zero-based month index, 0 = "Ene".
    /// </summary>
    private static readonly string[] MesesAbr =
        { "Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic" };

    /// <summary>
    /// Spliced into WHERE clauses. TRIM and UPPER also catch values like ' anulado'. Under SQL NULL
    /// rules a row whose estado_documento is NULL fails the &lt;&gt; test and is left out.
    /// </summary>
    private const string FiltroVentas =
        "IFNULL(borrado,0) = 0 AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'";
    /// <summary>
    /// Used as a derived table after FROM. Both UNION ALL branches must expose the same four
    /// columns in the same order. Credit notes are removed only from compras_factura, and deleted
    /// rows from both tables.
    /// </summary>
    private const string Compras =
        "(SELECT fecha, total, pago, adeudado FROM compras_factura\n" +
        "         WHERE tipo_doc <> 'Nota de Crédito Electrónica' AND IFNULL(borrado,0) = 0\n" +
        "        UNION ALL\n" +
        "        SELECT fecha, total, pago, adeudado FROM compras_boleta WHERE IFNULL(borrado,0) = 0)";
    /// <summary>
    /// A NULL pago fails this comparison under SQL NULL rules, so such purchases are not counted in
    /// the purchase totals.
    /// </summary>
    private const string FiltroCompras = "UPPER(TRIM(pago)) <> 'ANULADO'";

    /// <summary>Tablas que afectan los datos del panel.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "compras_factura", "compras_boleta" };

    /// <summary>
    /// Rebuilt by Sincronizar from _aniosDisponibles on each load.
    /// </summary>
    public ObservableCollection<int> Anios { get; } = new();
    public IReadOnlyList<string> Meses => MesesNombres;
    /// <summary>
    /// Always 1..31 whatever the month; VentasMesHastaDia cuts the chosen day down to the real
    /// month length.
    /// </summary>
    public IReadOnlyList<int> Dias { get; } = Enumerable.Range(1, 31).ToList();

    /// <summary>
    /// Zero-based month index; MesSel turns it into a 1-based month.
    /// </summary>
    [ObservableProperty] private int _mesIndice = DateTime.Today.Month - 1;

    [ObservableProperty] private int _anio = DateTime.Today.Year;

    [ObservableProperty] private string _ventasDia = "$0";
    [ObservableProperty] private string _comprasDia = "$0";
    [ObservableProperty] private string _ventasMes = "$0";
    [ObservableProperty] private string _comprasMes = "$0";
    [ObservableProperty] private string _ventasAnio = "$0";
    [ObservableProperty] private string _comprasAnio = "$0";
    [ObservableProperty] private string _deudoresMes = "$0";
    [ObservableProperty] private string _deudoresAnio = "$0";
    [ObservableProperty] private string _deudoresTotal = "$0";
    [ObservableProperty] private string _provMes = "$0";
    [ObservableProperty] private string _provAnio = "$0";
    [ObservableProperty] private string _provTotal = "$0";
    [ObservableProperty] private string _tituloVentasAnio = "";
    [ObservableProperty] private string _tituloComprasAnio = "";
    [ObservableProperty] private string _tituloDeudoresAnio = "";
    [ObservableProperty] private string _tituloProvAnio = "";

    [ObservableProperty] private Grafico? _graficoVentasMes;
    [ObservableProperty] private Grafico? _graficoVentasAnio;
    [ObservableProperty] private string _tituloGraficoMes = "";
    [ObservableProperty] private string _tituloGraficoAnio = "";

    [ObservableProperty] private Grafico? _tortaHoy;
    [ObservableProperty] private Grafico? _tortaMes;
    [ObservableProperty] private Grafico? _tortaAnio;
    [ObservableProperty] private string _tituloTortaHoy = "";
    [ObservableProperty] private string _tituloTortaMes = "";
    [ObservableProperty] private string _tituloTortaAnio = "";

    /// <summary>
    /// The two comparison years hold real year values, while the month and day fields below are
    /// zero-based indices into Meses and Dias.
    /// </summary>
    [ObservableProperty] private int _compAnioRef;
    [ObservableProperty] private int _compMesRefIndice;
    [ObservableProperty] private int _compAnioCmp;
    [ObservableProperty] private int _compMesCmpIndice;
    [ObservableProperty] private int _compDiaIndice;
    [ObservableProperty] private Grafico? _graficoComparativa;
    [ObservableProperty] private string _compTitulo = "";
    [ObservableProperty] private string _compLineaBase = "";
    [ObservableProperty] private string _compLineaCmp = "";
    [ObservableProperty] private string _compDiferencia = "";
    /// <summary>
    /// Set true after a successful comparison and false when ActualizarComparativa catches an
    /// error.
    /// </summary>
    [ObservableProperty] private bool _compConResumen;

    // PROYECCIÓN FUTURA (Holt): proyecta ventas futuras con un modelo matemático.
    public ObservableCollection<int> AniosProy { get; } = new();
    public ObservableCollection<MesResumenItem> MesesProy { get; } = new();

    /// <summary>anioInicio se queda sincronizado con el año del panel salvo que se elija uno distinto.</summary>
    [ObservableProperty] private int _anioProy;
    /// <summary>
    /// Chosen from MesesProy; any change outside a load triggers DibujarProyeccion.
    /// </summary>
    [ObservableProperty] private MesResumenItem? _mesProySel;
    /// <summary>Incluir el año anterior en la serie de ventas de la proyección.</summary>
    [ObservableProperty] private bool _incluirAnioAnterior;
    [ObservableProperty] private bool _modoExperto;

    [ObservableProperty] private bool _desdeMesHabilitado = true;
    [ObservableProperty] private bool _muestraExperto;

    [ObservableProperty] private Grafico? _graficoProyeccion;
    [ObservableProperty] private Grafico? _graficoProyExperto;
    [ObservableProperty] private string _expNivel = "";
    [ObservableProperty] private string _expTrend = "";
    [ObservableProperty] private string _expAccel = "";
    [ObservableProperty] private string _proyTexto = "";

    /// <summary>
    /// Monthly sales sums as (year, month, total), ascending by year then month, replaced on each
    /// CargarHistorico. PoblarMeses relies on that order to find the latest month with data.
    /// </summary>
    private List<(int Anio, int Mes, double Total)> _historico = new();
    /// <summary>
    /// A gap-free year range that is never empty after Cargar; NormalizarAniosComparativa calls Max
    /// and Min on it without checking.
    /// </summary>
    private List<int> _aniosDisponibles = new();

    /// <summary>
    /// Clamps a stray index, so MesIndice -1 gives 1 and 11 gives 12.
    /// </summary>
    private int MesSel => Math.Clamp(MesIndice + 1, 1, 12);

    public ReporteResumenGeneralViewModel()
    {
        // Loads at construction; true sets the comparison and projection defaults from the
        // selected year and month.
        Cargar(reiniciarSecundarios: true);
    }

    /// <summary>
    /// Passing false keeps the comparison months, day and projection settings; years that left the
    /// range are still corrected.
    /// </summary>
    public void Refrescar()
    {
        // Persistir automático: al volver a la pantalla se repite el último filtro elegido (año/mes/día).
        Cargar(reiniciarSecundarios: false);
    }

    /// <summary>
    /// Reentrancy guard. While it is true, the handlers below ignore property changes, so Cargar
    /// can write Anio, MesIndice, AnioProy or MesProySel without recursing.
    /// </summary>
    private bool _cargando;

    // Los combos mes/año recargan solos al cambiar; el resto de los
    // filtros recargan con el botón Actualizar. OnXxxChanged lo invoca el toolkit al cambiar.
    partial void OnMesIndiceChanged(int value)
    {
        // Assignments to MesIndice inside Cargar arrive here with _cargando set and are ignored.
        if (!_cargando) Cargar(reiniciarSecundarios: true);
    }

    partial void OnAnioChanged(int value)
    {
        if (!_cargando) Cargar(reiniciarSecundarios: true);
    }

    // Proyección: al cambiar el año base se vuelven a poblar los meses.
    partial void OnAnioProyChanged(int value)
    {
        // The early return also keeps the finally below from clearing a flag that Cargar still
        // owns.
        if (_cargando) return;
        _cargando = true;
        // PoblarMeses sets MesProySel; the flag stops OnMesProySelChanged from drawing, so the
        // drawing happens once after it.
        try { PoblarMeses(value); }
        finally { _cargando = false; }
        DibujarProyeccion();
    }

    partial void OnMesProySelChanged(MesResumenItem? value)
    {
        if (!_cargando) DibujarProyeccion();
    }

    partial void OnIncluirAnioAnteriorChanged(bool value)
    {
        if (!_cargando) DibujarProyeccion();
    }

    partial void OnModoExpertoChanged(bool value)
    {
        if (!_cargando) DibujarProyeccion();
    }

    /// <summary>
    /// Order matters. Anio is fixed before any query uses it, CargarHistorico must run before
    /// PrepararProyeccion reads _historico, and the year list must exist before normalizing. An
    /// exception escapes after the finally and skips the notifications and drawing.
    /// </summary>
    private void Cargar(bool reiniciarSecundarios)
    {
        _cargando = true;
        try
        {
            // All load steps share this connection, which is disposed when the try block ends.
            using var cn = Db.Open();
            var hoy = DateTime.Today;

            // Example: data in 2019 and 2022 with today in 2024 gives 2019..2024, six years,
            // including those without rows. Future-only data in 2030 gives just [2030]. When no
            // valid year remains, the list is only the current year.
            _aniosDisponibles = Db.Query(cn, @"
                SELECT DISTINCT CAST(strftime('%Y', fecha) AS INTEGER) AS anio FROM (
                    SELECT fecha FROM ventas WHERE IFNULL(borrado,0) = 0
                    UNION ALL SELECT fecha FROM compras_factura WHERE IFNULL(borrado,0) = 0
                    UNION ALL SELECT fecha FROM compras_boleta WHERE IFNULL(borrado,0) = 0
                ) AS sub WHERE fecha IS NOT NULL")
                .Select(r => r["anio"])
                .Where(a => a != null)
                .Select(Convert.ToInt32)
                .Where(a => a > 1900)
                .ToList() is { Count: > 0 } anios
                    ? Enumerable.Range(anios.Min(), Math.Max(hoy.Year, anios.Max()) - anios.Min() + 1).ToList()
                    : new List<int> { hoy.Year };

            Sincronizar(Anios, _aniosDisponibles);
            // In the future-only case the current year is absent, so the largest available year is
            // chosen.
            if (!_aniosDisponibles.Contains(Anio))
                Anio = _aniosDisponibles.Contains(hoy.Year) ? hoy.Year : _aniosDisponibles.Max();

            // Resets an index left outside 0..11, such as -1 from a cleared combo, to the current
            // month.
            if (MesIndice is < 0 or > 11) MesIndice = hoy.Month - 1;

            var anio = Anio;
            var mes = MesSel;
            // Default comparison: the selected month in the selected year against the same month a
            // year earlier, up to today's day. For example, March 2024 on the 15th gives day index
            // 14.
            if (reiniciarSecundarios)
            {
                CompMesRefIndice = mes - 1;
                CompMesCmpIndice = mes - 1;
                CompDiaIndice = hoy.Day - 1;
                CompAnioRef = anio;
                CompAnioCmp = anio - 1;
            }
            // Runs even without a reset, because a stored year may have dropped out of a new
            // range.
            NormalizarAniosComparativa();

            CargarTarjetas(cn, anio, mes, hoy);
            CargarEvolucion(cn, anio, mes);
            CargarHistorico(cn);
            CalcularComparativa(cn);
            PrepararProyeccion(anio, reiniciarSecundarios);
        }
        finally { _cargando = false; }
        // Notificar siempre (con o sin reinicio): refrescan listas/propiedades derivadas.
        OnPropertyChanged(nameof(Anio));
        OnPropertyChanged(nameof(CompAnioRef));
        OnPropertyChanged(nameof(CompAnioCmp));
        OnPropertyChanged(nameof(AnioProy));
        // Runs after the flag is cleared, so projection settings changed during the load are drawn
        // once.
        DibujarProyeccion();
    }

    private void NormalizarAniosComparativa()
    {
        // Example: range 2019..2024 with CompAnioCmp 2018 gives Max(Min(2023, 2024), 2019) = 2023.
        // A single-year range [2024] makes both comparison years 2024.
        var lista = _aniosDisponibles;
        if (!lista.Contains(CompAnioRef))
            CompAnioRef = lista.Contains(Anio) ? Anio : lista.Max();
        if (!lista.Contains(CompAnioCmp))
            CompAnioCmp = Math.Max(Math.Min(CompAnioRef - 1, lista.Max()), lista.Min());
    }

    private void CargarTarjetas(Microsoft.Data.Sqlite.SqliteConnection cn, int anio, int mes, DateTime hoy)
    {
        // Local helper that passes the SQL and its named parameters to Db.Scalar<double>. IFNULL
        // in each query turns an empty sum into 0.
        double q(string sql, params (string, object?)[] args) => Db.Scalar<double>(cn, sql, args);

        // The day card uses today's day number inside the selected month. Example: day 31 with
        // February 2023 selected becomes 28, giving '2023-02-28'.
        var diaClamp = Math.Min(hoy.Day, DateTime.DaysInMonth(anio, mes));
        var hoyIso = $"{anio:0000}-{mes:00}-{diaClamp:00}";
        var mesPrefijo = $"{anio:0000}-{mes:00}";
        var anioStr = $"{anio:0000}";

        // date(fecha) reduces a stored date-time to YYYY-MM-DD so it can equal the parameter.
        var ventasDiaN = q($"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND date(fecha) = $d", ("$d", hoyIso));
        var comprasDiaN = q($"SELECT IFNULL(SUM(total),0) FROM {Compras} WHERE {FiltroCompras} AND date(fecha) = $d", ("$d", hoyIso));
        var ventasMesN = q($"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m", ("$m", mesPrefijo));
        var comprasMesN = q($"SELECT IFNULL(SUM(total),0) FROM {Compras} WHERE {FiltroCompras} AND strftime('%Y-%m', fecha) = $m", ("$m", mesPrefijo));
        var ventasAnioN = q($"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND strftime('%Y', fecha) = $a", ("$a", anioStr));
        var comprasAnioN = q($"SELECT IFNULL(SUM(total),0) FROM {Compras} WHERE {FiltroCompras} AND strftime('%Y', fecha) = $a", ("$a", anioStr));
        // Receivables sum adeudado of effective sales marked DEBE; the total card has no date
        // filter.
        var deudoresMesN = q($"SELECT IFNULL(SUM(adeudado),0) FROM ventas WHERE {FiltroVentas} AND UPPER(TRIM(estado_pago)) = 'DEBE' AND strftime('%Y-%m', fecha) = $m", ("$m", mesPrefijo));
        var deudoresAnioN = q($"SELECT IFNULL(SUM(adeudado),0) FROM ventas WHERE {FiltroVentas} AND UPPER(TRIM(estado_pago)) = 'DEBE' AND strftime('%Y', fecha) = $a", ("$a", anioStr));
        var deudoresTotalN = q($"SELECT IFNULL(SUM(adeudado),0) FROM ventas WHERE {FiltroVentas} AND UPPER(TRIM(estado_pago)) = 'DEBE'");
        // Supplier payables filter on pago = 'DEBE' instead of FiltroCompras. The Compras derived
        // table still removes deleted rows and credit notes.
        var provMesN = q($"SELECT IFNULL(SUM(adeudado),0) FROM {Compras} WHERE UPPER(TRIM(pago)) = 'DEBE' AND strftime('%Y-%m', fecha) = $m", ("$m", mesPrefijo));
        var provAnioN = q($"SELECT IFNULL(SUM(adeudado),0) FROM {Compras} WHERE UPPER(TRIM(pago)) = 'DEBE' AND strftime('%Y', fecha) = $a", ("$a", anioStr));
        var provTotalN = q($"SELECT IFNULL(SUM(adeudado),0) FROM {Compras} WHERE UPPER(TRIM(pago)) = 'DEBE'");

        VentasDia = Plata(ventasDiaN);
        ComprasDia = Plata(comprasDiaN);
        VentasMes = Plata(ventasMesN);
        ComprasMes = Plata(comprasMesN);
        VentasAnio = Plata(ventasAnioN);
        ComprasAnio = Plata(comprasAnioN);
        DeudoresMes = Plata(deudoresMesN);
        DeudoresAnio = Plata(deudoresAnioN);
        DeudoresTotal = Plata(deudoresTotalN);
        ProvMes = Plata(provMesN);
        ProvAnio = Plata(provAnioN);
        ProvTotal = Plata(provTotalN);

        TituloVentasAnio = $"Ventas del año ({anio})";
        TituloComprasAnio = $"Compras del año ({anio})";
        TituloDeudoresAnio = $"Deudores del año ({anio})";
        TituloProvAnio = $"Prov x pagar (año {anio})";

        // Rebuilds the same clamped date from day 1, so the pie title names the day that was
        // actually queried.
        var hoyRef = new DateTime(anio, mes, 1).AddDays(diaClamp - 1);
        var tituloDia = $"{hoyRef.Day:00} de {MesesNombres[mes - 1]} de {hoyRef.Year}";
        var nombreMes = $"{MesesNombres[mes - 1]} {anio}";
        TituloGraficoMes = $"Evolución de Ventas ({nombreMes})";
        TituloGraficoAnio = $"Evolución de Ventas (Año {anio})";
        TituloTortaHoy = $"Ventas vs Egresos ({tituloDia})";
        TituloTortaMes = $"Ventas vs Egresos (Mes {nombreMes})";
        TituloTortaAnio = $"Ventas vs Egresos Anuales (Año {anio})";

        // Each pie pairs the period's sales with its purchases, and each period gets its own pair
        // of colors.
        TortaHoy = Torta(ventasDiaN, comprasDiaN, "#4CAF50", "#F44336");
        TortaMes = Torta(ventasMesN, comprasMesN, "#3F51B5", "#FFC107");
        TortaAnio = Torta(ventasAnioN, comprasAnioN, "#9C27B0", "#FF5722");
    }

    /// <summary>Torta Ventas vs Egresos con el color indicado para cada segmento.</summary>
    private static Grafico Torta(double ventas, double compras, string cVentas, string cCompras) =>
        Grafico.Composicion(
            TipoGrafico.Torta, "",
            new[] { "Ventas", "Egresos" },
            new[] { ventas, compras },
            true,
            "",
            new List<string> { cVentas, cCompras });

    private void CargarEvolucion(Microsoft.Data.Sqlite.SqliteConnection cn, int anio, int mes)
    {
        // One slot per calendar day, so days without sales stay 0 and the line has no gaps.
        var diasMes = DateTime.DaysInMonth(anio, mes);
        var serieMes = new double[diasMes];
        foreach (var r in Db.Query(cn, $@"
            SELECT CAST(strftime('%d', fecha) AS INTEGER) AS dia, SUM(total) AS t
              FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m
             GROUP BY dia", ("$m", $"{anio:0000}-{mes:00}")))
        {
            // A NULL day becomes 0 and is then skipped by the range check, along with any day
            // outside the month.
            var dia = Convert.ToInt32(r["dia"] ?? 0);
            if (dia >= 1 && dia <= diasMes) serieMes[dia - 1] = Convert.ToDouble(r["t"] ?? 0);
        }
        GraficoVentasMes = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Etiquetas = Enumerable.Range(1, diasMes).Select(d => d.ToString()).ToList(),
            Leyenda = true,
            Series = { new SerieGrafico { Nombre = "Ventas Mes", Color = "#4BC0C0", Valores = serieMes.ToList(), RadioPunto = 3 } },
        };
    }

    // Una sola consulta del histórico mensual de ventas, usada por el gráfico anual
    // y por la proyección.
    private void CargarHistorico(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        // Repeats the FiltroVentas conditions inline and adds fecha IS NOT NULL. Rows missing a
        // year or month, or with a month outside 1..12, are dropped so later m - 1 indexing is
        // safe.
        _historico = Db.Query(cn, $@"
            SELECT CAST(strftime('%Y', fecha) AS INTEGER) AS anio,
                   CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS t
              FROM ventas WHERE fecha IS NOT NULL AND IFNULL(borrado,0) = 0 AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
             GROUP BY anio, mes ORDER BY anio, mes")
            .Where(r => r["anio"] != null && r["mes"] != null)
            .Select(r => (
                Anio: Convert.ToInt32(r["anio"]),
                Mes: Convert.ToInt32(r["mes"]),
                Total: Convert.ToDouble(r["t"] ?? 0)))
            .Where(x => x.Mes is >= 1 and <= 12)
            .ToList();

        // Anio has already been fixed by Cargar at this point.
        var anio = Anio;
        var serieAct = new double[12];
        var serieAnt = new double[12];
        // Set only when a previous-year row exists. The check below also requires a non-zero month
        // before that series is added.
        bool tieneAnt = false;
        foreach (var (a, mesD, t) in _historico)
        {
            if (a == anio) serieAct[mesD - 1] = t;
            if (a == anio - 1)
            {
                serieAnt[mesD - 1] = t;
                tieneAnt = true;
            }
        }

        var graficoAnio = new Grafico
        {
            Tipo = TipoGrafico.Barras,
            Etiquetas = MesesNombres.ToList(),
            Leyenda = true,
            Series =
            {
                new SerieGrafico { Nombre = $"Ventas {anio}", Color = "#9900B6FF", Valores = serieAct.ToList() },
            },
        };
        // The previous year is drawn as a line over the current year's bars.
        if (tieneAnt && serieAnt.Any(v => v != 0))
        {
            graficoAnio.Series.Add(new SerieGrafico
            {
                Nombre = $"Año anterior ({anio - 1})",
                Color = "#D9FF6384",
                Valores = serieAnt.ToList(),
                ComoLinea = true,
                RadioPunto = 3,
            });
        }
        GraficoVentasAnio = graficoAnio;
    }

    /// <summary>
    /// The toolkit generates ActualizarComparativaCommand from this method.
    /// </summary>
    [RelayCommand]
    private void ActualizarComparativa()
    {
        // Any exception, including from opening the connection, clears the chart and shows an
        // error title instead of propagating.
        try
        {
            using var cn = Db.Open();
            CalcularComparativa(cn);
        }
        catch
        {
            GraficoComparativa = null;
            CompConResumen = false;
            CompTitulo = "Error obteniendo datos de comparativa.";
        }
    }

    private void CalcularComparativa(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        // Indices become 1-based values. Day 31 is allowed here and cut to the month length in
        // VentasMesHastaDia.
        var mesRef = Math.Clamp(CompMesRefIndice + 1, 1, 12);
        var mesCmp = Math.Clamp(CompMesCmpIndice + 1, 1, 12);
        var dia = Math.Clamp(CompDiaIndice + 1, 1, 31);
        var anioRef = CompAnioRef;
        var anioCmp = CompAnioCmp;

        var (ventasRef, diasRef, totalRef) = VentasMesHastaDia(cn, anioRef, mesRef, dia);
        var (ventasCmp, _, totalCmp) = VentasMesHastaDia(cn, anioCmp, mesCmp, dia);

        // The two months can have different lengths. Example: day 31 comparing March (31 days)
        // with February 2023 (28 days) gives 31 points. Acumulado pads the shorter array with 0,
        // so its line stays flat at its total after day 28.
        var maxLen = Math.Max(ventasRef.Length, ventasCmp.Length);
        List<double> Acumulado(double[] arr)
        {
            var outp = new List<double>();
            double run = 0;
            for (var i = 0; i < maxLen; i++)
            {
                run += i < arr.Length ? arr[i] : 0;
                outp.Add(run);
            }
            return outp;
        }

        var lineaRef = $"{anioRef} ({MesesNombres[mesRef - 1]})";
        var lineaCmp = $"{anioCmp} ({MesesNombres[mesCmp - 1]})";
        var dif = totalRef - totalCmp;
        // Null when the compared total is 0 or negative, which is shown as "N/D". Example:
        // 1,200,000 against 1,000,000 gives a difference of 200,000 and 20, shown as "+200.000
        // (20.0%)".
        double? pct = totalCmp > 0 ? (dif / totalCmp) * 100 : null;

        GraficoComparativa = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Etiquetas = Enumerable.Range(1, maxLen).Select(i => i.ToString()).ToList(),
            Series =
            {
                new SerieGrafico { Nombre = lineaRef, Color = "#E62196F3", Valores = Acumulado(ventasRef), RadioPunto = 2 },
                new SerieGrafico { Nombre = lineaCmp, Color = "#E6FF6384", Valores = Acumulado(ventasCmp), RadioPunto = 2, Guiones = new[] { 5.0, 4.0 } },
            },
        };

        var nMesRef = MesesNombres[mesRef - 1];
        var nMesCmp = MesesNombres[mesCmp - 1];
        CompTitulo = $"Acumulado al {dia} {nMesRef} ({anioRef}) vs {nMesCmp} ({anioCmp})";
        // The literal "$" comes before the interpolation, so the text reads like "$1.200.000".
        CompLineaBase = $"{nMesRef} {anioRef}: ${FmtClp(totalRef)}";
        CompLineaCmp = $"{nMesCmp} {anioCmp}: ${FmtClp(totalCmp)}";
        // Only non-negative differences get a "+"; negative ones keep the minus sign from
        // formatting.
        var difTxt = (dif >= 0 ? "+" : "") + FmtClp(dif);
        var pctTxt = pct is null ? "N/D" : ToFixed(pct.Value, 1) + "%";
        CompDiferencia = $"Diferencia: {difTxt} ({pctTxt})";
        CompConResumen = true;
    }

    private static (double[] Dias, int DiaClamp, double Total) VentasMesHastaDia(
        Microsoft.Data.Sqlite.SqliteConnection cn, int anio, int mes, int diaLimite)
    {
        mes = Math.Clamp(mes, 1, 12);
        diaLimite = Math.Clamp(diaLimite, 1, 31);
        // DateTime.DaysInMonth accepts only years 1..9999, so other years fall back to 31.
        var ultimoDia = anio >= 1 && anio <= 9999 ? DateTime.DaysInMonth(anio, mes) : 31;
        if (diaLimite > ultimoDia) diaLimite = ultimoDia;

        // The array length is the clamped day, and BETWEEN includes both end dates. For example,
        // day 31 in April becomes 30, covering '…-04-01' to '…-04-30'.
        var dias = new double[diaLimite];
        foreach (var r in Db.Query(cn, $@"
            SELECT CAST(strftime('%d', fecha) AS INTEGER) AS dia, SUM(total) AS t
              FROM ventas
             WHERE date(fecha) BETWEEN $ini AND $fin AND {FiltroVentas}
             GROUP BY dia",
            ("$ini", $"{anio:0000}-{mes:00}-01"),
            ("$fin", $"{anio:0000}-{mes:00}-{diaLimite:00}")))
        {
            var d = Convert.ToInt32(r["dia"] ?? 0);
            if (d >= 1 && d <= diaLimite) dias[d - 1] = Convert.ToDouble(r["t"] ?? 0);
        }
        return (dias, diaLimite, dias.Sum());
    }

    // ----------- PROYECCIÓN FUTURA (Holt) -----------
    private void PrepararProyeccion(int anioSeleccionado, bool reiniciar)
    {
        // Años disponibles = todos los del panel + todos los del histórico, más el seleccionado.
        var aniosSet = new SortedSet<int>(_historico.Select(h => h.Anio)) { anioSeleccionado };
        // Adds the panel's full range, so years without sales can still be chosen as the
        // projection start.
        foreach (var a in _aniosDisponibles) aniosSet.Add(a);
        var aniosDisponibles = aniosSet.ToList();

        // Captured before the collections are rebuilt so the user's previous choice can be
        // restored.
        var previoAnio = AnioProy;
        var previoMes = MesProySel?.Numero;

        Sincronizar(AniosProy, aniosDisponibles);
        var anioObjetivo = aniosDisponibles.Contains(anioSeleccionado) ? anioSeleccionado : aniosDisponibles[^1];

        // On reset, or when the stored year has vanished, the defaults apply. Because _cargando is
        // set, assigning AnioProy doesn't reach OnAnioProyChanged's PoblarMeses, so it is called
        // here explicitly.
        if (reiniciar || !aniosDisponibles.Contains(previoAnio))
        {
            // Defaults: año = seleccionado (o último disponible), mes final = último con dato.
            AnioProy = anioObjetivo;
            // These writes reach their change handlers while _cargando is still set, so they don't
            // draw; Cargar draws once at the end.
            IncluirAnioAnterior = false;
            ModoExperto = false;
            PoblarMeses(AnioProy);
            return;
        }

        // Conservar la configuración que el usuario eligió.
        AnioProy = previoAnio;
        // Same explicit call as above; the month is restored only if it is still in the rebuilt
        // list.
        PoblarMeses(AnioProy);
        // Restaurar el mes final elegido.
        if (previoMes is { } m && MesesProy.FirstOrDefault(x => x.Numero == m) is { } sel)
            MesProySel = sel;
    }

    /// <summary>Llena los meses del año elegido que YA tienen dato; si un año no tiene, se ofrecen los 12.</summary>
    private void PoblarMeses(int anio)
    {
        // Only months with a non-zero total count. Example: 2024 with January to April non-zero
        // and May at zero offers January to April and preselects April. A year with no data offers
        // all twelve months and preselects December.
        var conDatos = _historico.Where(h => h.Anio == anio && h.Total != 0).Select(h => h.Mes).ToList();
        var lista = (conDatos.Count > 0 ? conDatos : Enumerable.Range(1, 12).ToList())
            .Distinct().Where(m => m is >= 1 and <= 12).OrderBy(m => m).ToList();

        MesesProy.Clear();
        foreach (var m in lista)
            MesesProy.Add(new MesResumenItem { Numero = m, Nombre = MesesNombres[m - 1] });

        // conDatos keeps _historico's ascending order, so its last entry is the latest month with
        // data.
        var porDefecto = conDatos.Count > 0 ? conDatos[^1] : lista[^1];
        // Outside a load this assignment triggers DibujarProyeccion through OnMesProySelChanged.
        MesProySel = MesesProy.FirstOrDefault(x => x.Numero == porDefecto);
    }

    private Dictionary<int, double[]> PorAnio()
    {
        var d = new Dictionary<int, double[]>();
        foreach (var (a, m, t) in _historico)
        {
            // Creates a zeroed twelve-slot array the first time a year appears; months without
            // rows stay 0.
            if (!d.TryGetValue(a, out var arr)) d[a] = arr = new double[12];
            arr[m - 1] = t;
        }
        // Ensures the panel year has an entry, all zeros if it has no sales.
        if (!d.ContainsKey(Anio)) d[Anio] = new double[12];
        return d;
    }

    /// <summary>Serie continua desde (anioInicio, mesInicio) hasta el último dato disponible (máx. limite).
    /// Retorna la serie, los números de mes y las coordenadas reales del primer punto, para etiquetar correctamente.</summary>
    public record SerieProyeccion(List<double> Datos, List<int> Meses, int AnioInicio, int MesInicio, bool ExcluidoMesEnCurso);

    public static SerieProyeccion SerieContinuaDesde(
        IReadOnlyList<(int Anio, int Mes, double Total)> historico,
        int anioSeleccionado, int anioInicio, int mesInicio, int hoyAnio, int hoyMes, int limite = 36)
    {
        // Último mes con dato distinto de cero.
        var dict = new Dictionary<(int, int), double>();
        // The end point starts at January of the selected year and moves only to later non-zero
        // months. If no later data exists, the walk ends at that January.
        int anioUlt = anioSeleccionado, mesUlt = 1;
        foreach (var (a, mes, t) in historico)
        {
            dict[(a, mes)] = t;
            if (t != 0 && (a > anioUlt || (a == anioUlt && mes > mesUlt))) { anioUlt = a; mesUlt = mes; }
        }

        var nodos = new List<(int Anio, int Mes, double Total)>();
        int y = anioInicio, m = mesInicio;
        // Walks month by month from the start, filling missing months with 0, and stops after the
        // last month with data or after limite points. A start later than the last data never hits
        // the break and runs all limite months. Example: start (2023, 11) with last data (2024, 2)
        // gives four points, Nov to Feb.
        for (int i = 0; i < limite; i++)
        {
            nodos.Add((y, m, dict.TryGetValue((y, m), out var t) ? t : 0));
            if (y == anioUlt && m == mesUlt) break;
            m++; if (m > 12) { m = 1; y++; }
        }

        bool excluido = false;
        // When the last point is the month given by hoyAnio and hoyMes and more than two points
        // exist, it is dropped and reported through ExcluidoMesEnCurso. Continuing the example
        // with today in February 2024 leaves Nov to Jan.
        if (nodos.Count > 2 && nodos[^1].Anio == hoyAnio && nodos[^1].Mes == hoyMes)
        {
            nodos.RemoveAt(nodos.Count - 1);
            excluido = true;
        }

        // The start coordinates come from the first point; they equal the inputs unless limite is
        // 0.
        return new SerieProyeccion(
            nodos.Select(n => n.Total).ToList(),
            nodos.Select(n => n.Mes).ToList(),
            nodos.Count > 0 ? nodos[0].Anio : anioInicio,
            nodos.Count > 0 ? nodos[0].Mes : mesInicio,
            excluido);
    }

    public record ResultadoHolt(List<string> Etiquetas, List<double> Ajustado, List<double> Pronostico, string Texto, List<double> Niveles, List<double> Tendencias);

    /// <summary>Suavizado exponencial doble de Holt (nivel + tendencia) con amortiguamiento, determinístico.</summary>
    public static ResultadoHolt ProyectarHolt(IReadOnlyList<double> y, int anioInicio, int mesInicio, int mesesProyeccion, double alpha = 0.5, double beta = 0.2)
    {
        List<double> ajustado, nivelesHistoricos, tendenciasHistoricas;
        double nivel, tendencia;

        // With fewer than two points there is no trend. The fitted values equal the input, and the
        // trend list holds a single 0 even when y is empty.
        if (y.Count < 2)
        {
            ajustado = y.ToList();
            nivel = y.Count > 0 ? y[^1] : 0;
            tendencia = 0;
            nivelesHistoricos = y.ToList();
            tendenciasHistoricas = new List<double> { 0 };
        }
        else
        {
            // The initial trend is the first difference. Example: y = [100, 120, 130] starts at
            // level 100 with trend 20.
            nivel = y[0];
            tendencia = y[1] - y[0];
            ajustado = new() { nivel };
            nivelesHistoricos = new() { nivel };
            tendenciasHistoricas = new() { tendencia };

            for (int i = 1; i < y.Count; i++)
            {
                var nivelPrev = nivel;
                // The level blends the new value with the previous level plus trend. In the
                // example, i=1 gives 0.5·120 + 0.5·120 = 120, and i=2 gives 0.5·130 + 0.5·140 =
                // 135.
                nivel = alpha * y[i] + (1 - alpha) * (nivel + tendencia);
                // The trend blends the level change with the old trend. In the example, i=1 gives
                // 0.2·20 + 0.8·20 = 20, and i=2 gives 0.2·15 + 0.8·20 = 19.
                tendencia = beta * (nivel - nivelPrev) + (1 - beta) * tendencia;
                ajustado.Add(nivel);
                nivelesHistoricos.Add(nivel);
                tendenciasHistoricas.Add(tendencia);
            }
        }
        var pronostico = new List<double>();
        for (int m = 1; m <= mesesProyeccion; m++)
        {
            // The trend is added m times, scaled by 0.9^0 through 0.9^(m-1), so it never adds more
            // than 10 times the trend. In the example, m=1 adds 19 and m=2 adds 36.1, giving 154
            // and 171.1.
            double factorAmortiguamiento = tendencia * (1 - Math.Pow(0.9, m)) / (1 - 0.9);
            // Forecasts below zero are clamped to 0.
            pronostico.Add(Math.Max(0, nivel + factorAmortiguamiento));
        }

        var n = y.Count;
        // Labels cover the history and the forecast, and the text items read from index n onward,
        // the forecast part.
        var etiquetas = EtiquetasMeses(n + mesesProyeccion, anioInicio, mesInicio);
        var items = Enumerable.Range(0, mesesProyeccion)
            .Select(i => $"• {etiquetas[n + i]}: {FmtClp(pronostico[i])}");

        var ult = n > 0 ? y[n - 1] : 0;
        var fin = pronostico.Count > 0 ? pronostico[^1] : 0;
        // 0% when the last actual value is not positive. In the example, (171.1 − 130) / 130 ≈
        // 31.6, shown as "~32%".
        var cambioPct = ult > 0 ? (fin - ult) / ult * 100 : 0;
        var texto = "Proyección numérica aproximada\n" + string.Join("\n", items) +
            $"\n\n📌 La proyección sugiere un cambio de ~{ToFixed(cambioPct, 0)}% en {mesesProyeccion} meses (de {FmtClp(ult)} a {FmtClp(fin)}).";

        return new ResultadoHolt(etiquetas, ajustado, pronostico, texto, nivelesHistoricos, tendenciasHistoricas);
    }

    public static List<string> EtiquetasMeses(int total, int anioInicio, int mesInicio)
    {
        var etiquetas = new List<string>();
        // The month is clamped and made zero-based. Example: start (2023, 11) with total 4 gives
        // "Nov", "Dic", "Ene-24", "Feb-24".
        int y = anioInicio, m = Math.Clamp(mesInicio, 1, 12) - 1;
        for (int i = 0; i < total; i++)
        {
            var anioStr = y.ToString(CultureInfo.InvariantCulture);
            // Only years after the start year get a two-digit suffix; a year string of two
            // characters or fewer is used whole.
            var sufijo = y > anioInicio ? "-" + (anioStr.Length > 2 ? anioStr[2..] : anioStr) : "";
            etiquetas.Add(MesesAbr[m] + sufijo);
            m++;
            if (m > 11) { m = 0; y++; }
        }
        return etiquetas;
    }

    /// <summary>
    /// Rounds half away from zero, so 1234.5 gives "$1.235" and -2.5 gives "$-3".
    /// </summary>
    public static string Plata(double v) => "$" + Math.Round(v, MidpointRounding.AwayFromZero).ToString("N0", Clp);
    /// <summary>
    /// Rounds halves upward and adds no "$", so -2.5 gives "-2", unlike Plata.
    /// </summary>
    public static string FmtClp(double v) => Math.Floor(v + 0.5).ToString("N0", Clp);
    /// <summary>
    /// Uses the invariant culture, so the decimal mark is always ".", for example ToFixed(19.96, 1)
    /// gives "20.0".
    /// </summary>
    public static string ToFixed(double v, int decimales) => Math.Round(v, decimales, MidpointRounding.AwayFromZero).ToString("F" + decimales, System.Globalization.CultureInfo.InvariantCulture);

    private static void Sincronizar(ObservableCollection<int> destino, IList<int> origen)
    {
        // An unchanged list is left alone so bound combos don't see a Clear; otherwise it is
        // rebuilt in the source order.
        if (destino.SequenceEqual(origen)) return;
        destino.Clear();
        foreach (var x in origen) destino.Add(x);
    }
}
