/*
 * View model for a screen that values the cost of quality over a date range. It asks
 * CostoCalidadService for the period's figures and turns them into text KPIs, a one-sentence
 * reading, a per-category summary, a list of items and two charts. Calcular reruns when the range,
 * the only-annotated filter, a saved or removed manual entry, or the saved settings change. A side
 * panel edits manually annotated costs: Anotar opens it empty, Editar fills it from a row and
 * keeps its id in _aId, and GuardarAnotado or QuitarAnotado write through the service before
 * recomputing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

public partial class CostoCalidadViewModel : ViewModelBase
{
    /// <summary>
    /// Mutes the Desde/Hasta change handlers while the constructor sets both dates, so Calcular
    /// runs once at the end instead of on each assignment.
    /// </summary>
    private bool _cargando;

    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _kpiTotal = "";
    [ObservableProperty] private string _kpiPctVentas = "";
    [ObservableProperty] private string _kpiFallas = "";
    [ObservableProperty] private string _kpiControl = "";
    [ObservableProperty] private string _lectura = "";
    [ObservableProperty] private Grafico? _graficoMeses;
    [ObservableProperty] private Grafico? _graficoPareto;
    [ObservableProperty] private bool _soloAnotado;
    public ObservableCollection<PartidaCalidadRow> Partidas { get; } = new();
    public ObservableCollection<ResumenCategoriaRow> Resumen { get; } = new();
    [ObservableProperty] private string _sinCostoHora = "";

    public CostoCalidadViewModel()
    {
        _cargando = true;
        Hasta = DateTime.Today;
        // Example: on 15 March of year Y, Desde becomes 1 April of Y-1, so the range spans twelve
        // calendar months including the current one.
        Desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11);
        var a = CostoCalidadService.LeerAjustes();
        // Settings are shown as text formatted with InvComun.Cl: minutes keep at most one decimal,
        // the percentage none.
        MinInspTxt = a.MinInspeccion.ToString("0.#", InvComun.Cl);
        MinRecTxt = a.MinRecepcion.ToString("0.#", InvComun.Cl);
        PctRepTxt = a.PctReproceso.ToString("0", InvComun.Cl);
        _cargando = false;
        Calcular();
    }

    partial void OnDesdeChanged(DateTime? value)
    {
        if (!_cargando) Calcular();
    }

    partial void OnHastaChanged(DateTime? value)
    {
        if (!_cargando) Calcular();
    }

    /// <summary>
    /// Not guarded by _cargando. The constructor never assigns SoloAnotado, so this handler only
    /// fires on later changes.
    /// </summary>
    partial void OnSoloAnotadoChanged(bool value) => Calcular();

    /// Valoriza el período: los números de arriba, la lectura, los gráficos (por mes y el Pareto de
    /// las fallas), el resumen por categoría y las partidas.
    [RelayCommand]
    private void Calcular()
    {
        try
        {
            // Null dates fall back to the same defaults as the constructor. Time of day is
            // dropped, so the service always gets whole days.
            var d = (Desde ?? DateTime.Today.AddMonths(-11)).Date;
            var h = (Hasta ?? DateTime.Today).Date;
            var r = CostoCalidadService.Calcular(d, h);
            KpiTotal = Plata(r.Total);
            // A null PctVentas shows a dash instead of a percentage.
            KpiPctVentas = r.PctVentas is double pv ? pv.ToString("0.#", InvComun.Cl) + " %" : "—";
            KpiFallas = Plata(r.Fallas);
            KpiControl = Plata(r.Control);
            // There are three cases. A total of zero or less says there is nothing to show. A
            // FallasPorPeso value gives the failure cost per peso spent on prevention and control,
            // e.g. 2.5 reads "$2.5". Otherwise every cost is a failure.
            Lectura = r.Total <= 0 ? "No hay costos de calidad en el período."
                : r.FallasPorPeso is double fp
                    ? $"Por cada $1 que se pone en prevenir y controlar, las fallas cuestan ${fp.ToString("0.##", InvComun.Cl)}."
                    : "Todo el costo son fallas: no hay nada anotado en prevención ni en control.";

            // These collections are get-only, so they are cleared and refilled in place rather
            // than replaced.
            Resumen.Clear();
            foreach (var c in CostoCalidadService.Categorias)
            {
                var m = r.De(c.Codigo);
                // Share is m / Total * 100 with no decimals, e.g. 250 of 1000 gives "25 %". A zero
                // total shows a dash instead of dividing. c.Color is parsed as an Avalonia color
                // string.
                Resumen.Add(new ResumenCategoriaRow(c.Nombre, Plata(m),
                    r.Total > 0 ? (m / r.Total * 100).ToString("0", InvComun.Cl) + " %" : "—",
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(c.Color))));
            }

            Partidas.Clear();
            // With SoloAnotado set, only items carrying a ManualId are listed. Either way the list
            // is newest first.
            foreach (var p in r.Partidas.Where(p => !SoloAnotado || p.ManualId.HasValue).OrderByDescending(p => p.Fecha))
                Partidas.Add(new PartidaCalidadRow { P = p });

            // A separate call over the same range. Each series takes, month by month, the value
            // stored under its category code, so series follow the order of Categorias.
            var meses = CostoCalidadService.PorMes(d, h);
            GraficoMeses = meses.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.ColumnasApiladas,
                Titulo = "Costo de la calidad por mes",
                Subtitulo = "Prevención, evaluación y fallas",
                LeyendaAbajo = true,
                Etiquetas = meses.Select(m => m.Mes.ToString("MMM yy", InvComun.Cl)).ToList(),
                Series = CostoCalidadService.Categorias.Select(c => new SerieGrafico
                {
                    Nombre = c.Nombre, Color = c.Color, Valores = meses.Select(m => m.Por[c.Codigo]).ToList(),
                }).ToList(),
            };
            // Only the ten costliest failure causes are charted, in the order ParetoFallas returns
            // them. With no failures the chart is null.
            var pareto = CostoCalidadService.ParetoFallas(r).Take(10).ToList();
            GraficoPareto = pareto.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = "En qué se va lo que falla",
                Subtitulo = "Las causas de las fallas, de la que más cuesta a la que menos",
                Etiquetas = pareto.Select(b => b.Motivo).ToList(),
                Series = { new SerieGrafico { Nombre = "Costo", Color = "#D13438", Valores = pareto.Select(b => b.Valor).ToList() } },
            };

            // Opens a connection only to read the hourly labour cost. At zero or less, a warning
            // explains that inspection and rework time are valued at $0.
            using (var cn = PrivoRix.Data.Db.Open())
                SinCostoHora = CostoCalidadService.CostoHora(cn) > 0 ? ""
                    : "Sin costo por hora de la mano de obra, el tiempo de inspección y de reproceso se valoriza en $0: configúralo en los centros de trabajo.";
        }
        catch (Exception ex)
        {
            // Any exception lands here. Properties assigned before the throw keep their new
            // values; the rest keep the previous ones.
            Aviso("No se pudo valorizar el costo de la calidad: " + ex.Message, true);
        }
    }

    private void Aviso(string t, bool e)
    {
        Estado = t;
        EstadoEsError = e;
    }

    // ── Anotar un costo que no viene automático ──────────────────────────────

    public List<ComboItemTexto> CategoriasL { get; } = CostoCalidadService.Categorias
        .Select(c => new ComboItemTexto(c.Codigo, c.Nombre)).ToList();

    [ObservableProperty] private bool _anotarAbierto;
    [ObservableProperty] private DateTime? _aFecha = DateTime.Today;
    [ObservableProperty] private ComboItemTexto? _aCategoria;
    [ObservableProperty] private string _aConcepto = "";
    [ObservableProperty] private string _aMontoTxt = "";
    [ObservableProperty] private string _aDetalle = "";
    [ObservableProperty] private string _aError = "";
    [ObservableProperty] private string _aEjemplos = "";
    /// <summary>
    /// Null for a new entry, the stored id when editing. AExiste reads it and raises no
    /// notification of its own, hence the explicit OnPropertyChanged calls.
    /// </summary>
    private long? _aId;

    /// <summary>
    /// First finds the description by the selected code; the combo items come from the same
    /// Categorias list.
    /// </summary>
    partial void OnACategoriaChanged(ComboItemTexto? value)
        => AEjemplos = value == null ? ""
            : "Ejemplos: " + CostoCalidadService.Categorias.First(c => c.Codigo == value.Valor).Descripcion + ".";

    public bool AExiste => _aId.HasValue;

    [RelayCommand]
    private void Anotar()
    {
        _aId = null;
        AFecha = DateTime.Today;
        // Setting ACategoria also fills AEjemplos through its change handler.
        ACategoria = CategoriasL[0];
        AConcepto = "";
        AMontoTxt = "";
        ADetalle = "";
        AError = "";
        OnPropertyChanged(nameof(AExiste));
        AnotarAbierto = true;
    }

    // Abre el panel para corregir o quitar una partida anotada.
    public void Editar(PartidaCalidadRow r)
    {
        // Only rows with a ManualId can be edited; for any other row the panel is not opened.
        if (r.P.ManualId is not long id) return;
        _aId = id;
        AFecha = r.P.Fecha;
        // FirstOrDefault leaves the category empty when the stored code is not in the list.
        ACategoria = CategoriasL.FirstOrDefault(c => c.Valor == r.P.Categoria);
        AConcepto = r.P.Concepto;
        // The amount is shown with no decimals, so a fractional amount saved unchanged comes back
        // rounded.
        AMontoTxt = r.P.Monto.ToString("0", InvComun.Cl);
        ADetalle = r.P.Detalle;
        AError = "";
        OnPropertyChanged(nameof(AExiste));
        AnotarAbierto = true;
    }

    [RelayCommand]
    private void GuardarAnotado()
    {
        // The amount must parse before anything is sent. The error shows in the panel, which stays
        // open.
        if (!InvComun.LeerNumero(AMontoTxt, out var monto))
        { AError = "El monto debe ser un número."; return; }
        var r = CostoCalidadService.Anotar(_aId, AFecha ?? DateTime.Today,
            ACategoria?.Valor ?? "", AConcepto, monto, ADetalle);
        // The service returns null on success or a message to show. Only on success does the panel
        // close and the figures refresh.
        if (r != null) { AError = r; return; }
        AnotarAbierto = false;
        Calcular();
        Aviso("Costo anotado.", false);
    }

    [RelayCommand]
    private void QuitarAnotado()
    {
        // A new entry has no id, so removing does nothing.
        if (_aId is not long id) return;
        CostoCalidadService.QuitarAnotado(id);
        AnotarAbierto = false;
        Calcular();
    }

    [RelayCommand]
    private void CerrarAnotar() => AnotarAbierto = false;

    // ── Los tres ajustes de la valorización ──────────────────────────────────

    [ObservableProperty] private string _minInspTxt = "";
    [ObservableProperty] private string _minRecTxt = "";
    [ObservableProperty] private string _pctRepTxt = "";

    [RelayCommand]
    private void GuardarAjustes()
    {
        // All three must parse; evaluation stops at the first one that fails.
        if (!InvComun.LeerNumero(MinInspTxt, out var insp)
            || !InvComun.LeerNumero(MinRecTxt, out var rec)
            || !InvComun.LeerNumero(PctRepTxt, out var rep))
        { Aviso("Los ajustes deben ser números.", true); return; }
        // Returns an error text or null. On success the figures are recomputed with the new
        // settings.
        var err = CostoCalidadService.GuardarAjustes(insp, rec, rep);
        if (err != null) { Aviso(err, true); return; }
        Calcular();
        Aviso("Ajustes guardados.", false);
    }

    /// <summary>
    /// Money text comes from EtiquetasService.Plata; being static, it needs no instance.
    /// </summary>
    internal static string Plata(double v) => EtiquetasService.Plata(v);
}
