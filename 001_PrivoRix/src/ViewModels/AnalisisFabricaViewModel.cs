using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>Análisis de fabricación: cuánto de lo planificado se cumplió,
/// dónde se va el tiempo, cuánto cuesta la mano de obra y dónde están los
/// cuellos de botella. Todo calculado a demanda sobre los datos existentes
/// (flujo de etapas, estándar de cada producto, checklist, perfiles)</summary>
public partial class AnalisisFabricaViewModel : ViewModelBase
{
    /// <summary>
    /// True while both dates are set together. The change handlers then skip recalculating, so
    /// there is one run instead of two, and neither run sees a half-updated range.
    /// </summary>
    private bool _cargando;

    // Filtro de fechas: por defecto los últimos 30 días.
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;

    // Gráficos del análisis.
    [ObservableProperty] private Grafico? _realEstandar;     // cumplí lo planificado
    [ObservableProperty] private Grafico? _costoEtapa;       // cuánto cuesta la mano de obra, en peso
    [ObservableProperty] private Grafico? _horasPerfil;      // de qué perfil es el tiempo
    [ObservableProperty] private Grafico? _leadPerfil;       // cuánto tarda un perfil en pasar por fábrica
    [ObservableProperty] private Grafico? _wip;              // cuánto trabajo está en curso

    [ObservableProperty] private Grafico? _eficiencia;       // el trabajo cerrado: cuánto rindió cada operario
    [ObservableProperty] private Grafico? _tareas;           // el checklist: qué pasos se están marcando
    [ObservableProperty] private Grafico? _esperaProceso;    // cuánto de lo que tarda una etapa es esperar el proceso
    [ObservableProperty] private Grafico? _rinde;            // pedido contra producido contra merma, por producto
    [ObservableProperty] private double[,]? _calor;          // mapa de calor operario × etapa

    [ObservableProperty] private string _kpiHoras = "";
    [ObservableProperty] private string _kpiEficiencia = "";
    [ObservableProperty] private string _kpiCosto = "";
    [ObservableProperty] private string _kpiLead = "";
    [ObservableProperty] private string _estado = "";

    /// <summary>Tope de barras para que el gráfico no se vuelva ilegible con
    /// muchas etapas o perfiles</summary>
    private const int Tope = 12;

    /// <summary>
    /// Default range is the last 30 days, ending today.
    /// </summary>
    public AnalisisFabricaViewModel()
    {
        // The dates are set with the flag raised, and the calculation runs once explicitly at the
        // end.
        _cargando = true;
        Desde = DateTime.Today.AddDays(-30);
        Hasta = DateTime.Today;
        _cargando = false;
        Calcular();
    }

    /// <summary>Cambiar una fecha vuelve a calcular, sin esperar el botón.</summary>
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Calcular(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Calcular(); }

    /// <summary>Atajo de período. El CommandParameter llega como texto.</summary>
    [RelayCommand]
    private void Rango(string dias)
    {
        // A parameter that is not an integer is ignored and the current range stays.
        if (int.TryParse(dias, out int n))
        {
            // Same guard as in the constructor: both dates change and then there is a single
            // calculation.
            _cargando = true;
            Desde = DateTime.Today.AddDays(-n);
            Hasta = DateTime.Today;
            _cargando = false;
            Calcular();
        }
    }

    [RelayCommand]
    private void Calcular()
    {
        // The cache stays open for the whole calculation and is disposed on exit, even when the
        // catch runs.
        using (CacheCalculo.Abrir())
        try
        {
        // An empty date falls back to the default range. .Date drops the time of day so the whole
        // day is included.
        DateTime desde = (Desde ?? DateTime.Today.AddDays(-30)).Date;
        DateTime hasta = (Hasta ?? DateTime.Today).Date;
        string periodo = $"{desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}";

        // ─── Tiempo planificado contra tiempo real, por etapa ───
        var etapas = IndustriaService.PorEtapa(desde, hasta).Where(e => e.MinReal > 0 || e.MinEstandar > 0).ToList();
        // The same flag is used for both the bars and the wait chart title.
        bool hayMasEtapas = etapas.Count > Tope;
        // Under the limit, the list keeps the order returned by the service. Only when trimming is
        // it re-sorted by real minutes.
        var realEst = hayMasEtapas ? etapas.OrderByDescending(e => e.MinReal).Take(Tope).ToList() : etapas;
        RealEstandar = realEst.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasAgrupadas,
            Titulo = "Tiempo real contra estándar por etapa" + (hayMasEtapas ? $" (las {Tope} con más horas)" : ""),
            Subtitulo = periodo, EsMoneda = false, Sufijo = " h", DecimalesCortos = 1,
            Etiquetas = realEst.Select(e => e.Etapa).ToList(), LeyendaAbajo = true,
            Series =
            {
                new SerieGrafico { Nombre = "Real", Color = "#D35400", Valores = realEst.Select(e => Math.Round(e.MinReal / 60, 1)).ToList() },
                new SerieGrafico { Nombre = "Estándar", Color = "#0078D4", Valores = realEst.Select(e => Math.Round(e.MinEstandar / 60, 1)).ToList() },
            },
        };

        // ─── Costo de mano de obra por etapa (tarifa × minutos reales) ───
        // Las ocho etapas más caras; si hay más, el resto se junta en
        // "Otras etapas".
        var costos = etapas.OrderByDescending(e => e.CostoManoObra).ToList();
        // Only split when there are ten or more stages, so the "Otras etapas" slice always merges
        // at least two. With exactly nine, all nine are shown individually. With 12, the top 8 are
        // kept and the last 4 are summed into one grey slice.
        var costos8 = costos.Count > 9
            ? costos.Take(8).Select(e => (etapa: e.Etapa, costo: e.CostoManoObra, color: e.Color))
                .Append((etapa: "Otras etapas", costo: costos.Skip(8).Sum(e => e.CostoManoObra), color: "#95A5A6")).ToList()
            : costos.Select(e => (etapa: e.Etapa, costo: e.CostoManoObra, color: e.Color)).ToList();
        CostoEtapa = etapas.Count == 0 ? null : Grafico.Composicion(TipoGrafico.Dona, "Costo de mano de obra por etapa",
            costos8.Select(x => x.etapa), costos8.Select(x => x.costo), true, periodo,
            costos8.Select(x => x.color).ToList());

        // ─── Trabajo en espera contra trabajo en proceso, por etapa ───
        // La espera es demora que no agrega valor: si domina una etapa, esa
        // etapa está parada y conviene ver qué la frena.
        var conEspera = etapas.Where(e => e.Ordenes > 0).ToList();
        // When trimming, rank by the full stacked bar height (work per order plus wait). For
        // example, 600 min over 3 orders plus 90 min of wait gives 290 min. This keeps the stages
        // with the longest bars.
        if (conEspera.Count > Tope)
            conEspera = conEspera.OrderByDescending(e => e.MinReal / e.Ordenes + e.MinEspera).Take(Tope).ToList();
        EsperaProceso = conEspera.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasApiladas,
            Titulo = "Trabajo contra espera por orden" + (hayMasEtapas ? $" (las {Tope} más largas)" : ""),
            Subtitulo = "Promedio por etapa: la espera es demora que no agrega valor",
            EsMoneda = false, Sufijo = " h", DecimalesCortos = 1,
            Etiquetas = conEspera.Select(e => e.Etapa).ToList(), LeyendaAbajo = true,
            Series =
            {
                new SerieGrafico { Nombre = "Trabajo", Color = "#107C10",
                    Valores = conEspera.Select(e => Math.Round(e.MinReal / e.Ordenes / 60, 1)).ToList() },
                new SerieGrafico { Nombre = "Espera", Color = "#B25E00",
                    Valores = conEspera.Select(e => Math.Round(e.MinEspera / 60, 1)).ToList() },
            },
        };

        // ─── Horas trabajadas por perfil (de qué perfil es el tiempo) ───
        var perfiles = IndustriaService.PorPerfil(desde, hasta);
        // WithSufijo also forces one short decimal and turns off the currency format.
        HorasPerfil = perfiles.Count == 0 ? null : WithSufijo(Grafico.Simple(TipoGrafico.Barras,
            "Horas trabajadas por perfil", perfiles.Select(p => $"{p.Perfil} ({p.Ordenes})"),
            perfiles.Select(p => p.Horas), "#0078D4", false,
            "Órdenes terminadas en el período (entre paréntesis)",
            perfiles.Select(p => p.Color).ToList()), " h");

        // ─── Cuánto tarda un perfil en pasar por fábrica (lead time) ───
        // Aparte, porque no es comparable con las horas trabajadas: ahí suma
        // el tiempo trabajado, acá es el recorrido completo de cada orden,
        // desde que se crea hasta que se termina.
        LeadPerfil = perfiles.Count == 0 ? null : WithSufijo(Grafico.Simple(TipoGrafico.BarrasHorizontales,
            "Lead time promedio por perfil", perfiles.Select(p => p.Perfil),
            perfiles.Select(p => p.LeadTimeHoras), "#8B6FD6", false,
            "Desde que se crea la orden hasta que se termina",
            perfiles.Select(p => p.Color).ToList()), " h");

        // ─── En curso ahora: por etapa, cuántas órdenes hay pendientes ───
        // No depende del período: lo que está en curso está hoy en la fábrica.
        // Donde se acumula, hay un cuello de botella.
        var wip = IndustriaService.TrabajoEnProceso();
        bool masWip = wip.Count > Tope;
        if (masWip) wip = wip.OrderByDescending(w => w.Ordenes).Take(Tope).ToList();
        // A null chart means there is nothing to show.
        if (wip.Count == 0)
            Wip = null;
        else
        {
            var simple = Grafico.Simple(TipoGrafico.Barras,
                "Trabajo en proceso hoy" + (masWip ? $" (las {Tope} etapas con más órdenes)" : ""),
                wip.Select(w => w.Etapa), wip.Select(w => (double)w.Ordenes), "#0078D4", false,
                "Órdenes pendientes en cada etapa: donde se acumulan, hay un cuello de botella",
                wip.Select(w => w.Color).ToList());
            // Rebuilt so order counts show without decimals and without an hour suffix.
            Wip = new Grafico
            {
                Tipo = simple.Tipo, Titulo = simple.Titulo, Subtitulo = simple.Subtitulo,
                EsMoneda = false, DecimalesCortos = 0,
                Etiquetas = simple.Etiquetas, Series = simple.Series,
            };
        }

        // ─── El trabajo cerrado: eficiencia, pasos y rinde ───
        var rendimiento = RendimientoService.Calcular(desde, hasta)
            .Where(o => o.MinMedidos > 0).OrderByDescending(o => o.Estandar / o.MinMedidos).ToList();
        // Operators with no measured minutes were filtered out above, so the ratio never divides
        // by zero. For example, a standard of 90 against 100 measured gives 90 %. Colors: 95 % and
        // up is green, 80 % and up is amber, anything lower is red.
        Eficiencia = rendimiento.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales,
            Titulo = "Eficiencia por operario",
            Subtitulo = "Tiempo estándar ÷ tiempo real (100 % = a tiempo)",
            EsMoneda = false, Sufijo = " %",
            Etiquetas = rendimiento.Select(o => o.Nombre).ToList(),
            Series = { new SerieGrafico { Valores = rendimiento.Select(o => Math.Round(o.Estandar / o.MinMedidos * 100, 0)).ToList(),
                      Colores = rendimiento.Select(o => o.Estandar / o.MinMedidos >= 0.95 ? "#107C10" : o.Estandar / o.MinMedidos >= 0.80 ? "#B25E00" : "#D13438").ToList() } },
        };

        // Counts of checked steps, labelled by the operator of each row.
        var tareas = IndustriaService.TareasPorOperario(desde, hasta);
        Tareas = tareas.Count == 0 ? null : Grafico.Simple(TipoGrafico.BarrasHorizontales,
            "Pasos del checklist marcados", tareas.Select(t => t.Operario), tareas.Select(t => (double)t.Tareas),
            "#16A085", false, periodo, null);

        // The service is asked for the 10 products with the most ordered, which matches the
        // subtitle.
        var rinde = IndustriaService.RindePorProducto(desde, hasta, 10);
        Rinde = rinde.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasAgrupadas,
            Titulo = "Rinde: pedido contra producido",
            Subtitulo = "Órdenes terminadas en el período, y lo perdido en mermas (los 10 productos con más pedido)",
            EsMoneda = false, DecimalesCortos = 1,
            Etiquetas = rinde.Select(r => r.Producto).ToList(), LeyendaAbajo = true,
            Series =
            {
                new SerieGrafico { Nombre = "Pedido", Color = "#0078D4", Valores = rinde.Select(r => (double)r.Pedido).ToList() },
                new SerieGrafico { Nombre = "Producido", Color = "#107C10", Valores = rinde.Select(r => (double)r.Producido).ToList() },
                new SerieGrafico { Nombre = "Merma", Color = "#D13438", Valores = rinde.Select(r => (double)r.Merma).ToList() },
            },
        };

        // ─── Mapa de calor: operario × etapa ───
        Calor = IndustriaService.MapaDeCalor(desde, hasta);

        // ─── Totales del período ───
        double horas = etapas.Sum(e => e.MinReal) / 60;
        // Kept in minutes, because only the ratio with real minutes is used.
        double emplanados = etapas.Sum(e => e.MinEstandar);
        // Hours come from real minutes divided by 60, for example 90 min becomes 1.5 h.
        KpiHoras = $"{horas.ToString("#,##0.#", InvComun.Cl)} h";
        // Planned over real, and both must be positive, otherwise a dash is shown. For example,
        // 300 planned minutes against 400 real gives 75 %.
        KpiEficiencia = etapas.Sum(e => e.MinReal) > 0 && emplanados > 0
            ? (emplanados / etapas.Sum(e => e.MinReal) * 100).ToString("0", InvComun.Cl) + " %" : "—";
        KpiCosto = "$" + InvComun.N0(etapas.Sum(e => e.CostoManoObra));

        // El lead time del período: lo que tarda, de punta a punta de fábrica,
        // el trabajo que terminó en las fechas elegidas
        KpiLead = perfiles.Count > 0 && perfiles.Sum(p => p.Ordenes) > 0
            ? (perfiles.Sum(p => p.LeadTimeHoras * p.Ordenes) / perfiles.Sum(p => p.Ordenes)).ToString("0.#", InvComun.Cl) + " h" : "—";
        // Clears any previous error once every chart has been assigned. The lead KPI above is an
        // average weighted by finished orders, so profiles with more orders count more.
        Estado = "";
        }
        catch (Exception ex)
        {
            // Charts assigned before the failure keep their new values, and those after it keep
            // the previous ones.
            Estado = "No se pudo calcular: " + ex.Message;
        }
    }

    /// <summary>Copia el gráfico con el sufijo que corresponde.</summary>
    private static Grafico WithSufijo(Grafico g, string sufijo) => new()
    {
        Tipo = g.Tipo, Titulo = g.Titulo, Subtitulo = g.Subtitulo,
        EsMoneda = false, Sufijo = sufijo, DecimalesCortos = 1,
        Etiquetas = g.Etiquetas, Series = g.Series,
    };
}
