/*
 * Builds the plant inventory screen from the services' results: availability against reservations,
 * ABC classification and rotation over a window of `Dias` days, reorder suggestions and the cyclic
 * count plan, each with summary texts, indicators and two charts. Each service result is kept in a
 * private list, and Filtrar rebuilds the five bound collections from those lists using the search
 * text and the "solo" toggles. Cargar runs every calculation in order; changing `Dias` recomputes
 * only the analysis, and the other toggles only refilter. The active tab decides what Exportar
 * writes, and any outcome message goes to `Estado` and `EstadoEsError`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Animators;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Platform;

namespace PrivoRix.ViewModels;

public partial class InventarioPlantaViewModel : ViewModelBase
{
    // ── Disponible ────────────────────────────────────────────────────────────
    private List<InventarioIndustriaService.Disponible> _disp = new();
    /// <summary>
    /// Bound rows for the availability tab, rebuilt from `_disp` by Filtrar and never edited in
    /// place.
    /// </summary>
    public ObservableCollection<DisponibleRow> Disponibles { get; } = new();

    [ObservableProperty] private int _dias = 365;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private bool _soloConReservas;

    /// <summary>
    /// Free-text reorder parameters; CalcularReposicion falls back to these same defaults when the
    /// text does not parse or is not positive.
    /// </summary>
    [ObservableProperty] private string _costoPedidoTxt = "15000";
    [ObservableProperty] private string _tasaMantencionTxt = "25";
    [ObservableProperty] private string _plazoDefectoTxt = "7";

    // ── ABC ───────────────────────────────────────────────────────────────────
    private List<InventarioIndustriaService.Item> _items = new();
    /// <summary>
    /// ABC gets only classified items (class other than '-'), while Rotacion gets every item with
    /// stock today, both drawn from `_items`.
    /// </summary>
    public ObservableCollection<ItemInventarioRow> Abc { get; } = new();
    public ObservableCollection<ItemInventarioRow> Rotacion { get; } = new();
    public ObservableCollection<SugerenciaReposicionRow> Reposicion { get; } = new();

    [ObservableProperty] private string _resumenReposicion = "";
    [ObservableProperty] private bool _soloPedirYa;
    private List<AbastecimientoService.Sugerencia> _sug = new();

    // ── Conteo cíclico ───────────────────────────────────────────────────────
    private List<AbastecimientoService.AContar> _cont = new();
    public ObservableCollection<ConteoRow> Conteo { get; } = new();
    [ObservableProperty] private string _resumenConteo = "";
    [ObservableProperty] private bool _soloQueToca = true;

    // ── Indicadores ──────────────────────────────────────────────────────────
    [ObservableProperty] private string _kpiComprometidos = "0";
    /// <summary>
    /// Indicator texts already formatted for display; the first three come from availability in
    /// Cargar, the last two from CargarAnalisis.
    /// </summary>
    [ObservableProperty] private string _kpiBajoMinimo = "0";
    [ObservableProperty] private string _kpiRetenido = "$0";
    [ObservableProperty] private string _kpiInmovilizado = "$0";
    [ObservableProperty] private string _kpiRotacion = "—";

    // ── Vistosos ─────────────────────────────────────────────────────────────
    [ObservableProperty] private string _resumenAbc = "";
    [ObservableProperty] private Grafico _graficoAbc = null!;
    [ObservableProperty] private Grafico _graficoRotacion = null!;

    [ObservableProperty] private int _pestania;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public InventarioPlantaViewModel() => Cargar();

    /// <summary>
    /// A non-numeric argument leaves `Dias` unchanged; a numeric one triggers OnDiasChanged and so
    /// a new analysis.
    /// </summary>
    [RelayCommand] private void Elegir(string d) { if (int.TryParse(d, out int n)) Dias = n; }
    [RelayCommand]
    private void CalcularReposicion()
    {
        // For example "20" gives 20, while "abc", "0" or "-3" give the default; the rate is
        // entered as a percentage, so 25 becomes 0.25.
        double Num(string t, double d) => InvComun.LeerNumero(t, out double x) && x > 0 ? x : d;
        // The history window passed here is a fixed 90 and does not follow `Dias`.
        _sug = AbastecimientoService.Sugerencias(Session.SucursalId, 90, Num(CostoPedidoTxt, 15000),
                Num(TasaMantencionTxt, 25) / 100.0, (int)Num(PlazoDefectoTxt, 7));
        var plazos = AbastecimientoService.Plazos();
        // The supplier part lists at most four entries and adds the on-time share only when the
        // service provides one.
        ResumenReposicion = $"{_sug.Count(s => s.PedirYa)} producto(s) bajo su punto de pedido · "
                          + $"{_sug.Count(s => s.PlazoAprendido)} con el plazo aprendido de su proveedor"
                          + (plazos.Count > 0 ? " · " + string.Join(" · ", plazos.Take(4)
                                .Select(p => $"{p.Proveedor}: {p.DiasMediana:0.#} días"
                                             + (p.PctATiempo is { } x ? $" ({x:0} % a tiempo)" : ""))) : "");
        // Filtrar runs here so the Reposicion grid reflects the new `_sug`.
        Filtrar();
    }

    // Reemplaza el mínimo del producto por su punto de pedido.
    public void UsarComoMinimo(SugerenciaReposicionRow r)
    {
        // A null result means the minimum was saved; any other value is the message shown as an
        // error.
        var err = AbastecimientoService.UsarComoMinimo(r.S.ProductoId, r.S.PuntoPedido);
        if (err is not null) { Estado = err; EstadoEsError = true; return; }
        Estado = $"{r.Nombre}: el mínimo quedó en {r.PuntoPedido} (su punto de pedido).";
        EstadoEsError = false;
        // Recalculating rebuilds the suggestions from the service so the row's minimum and order
        // flag are read again.
        CalcularReposicion();
    }

    // Clase A cada mes · B cada trimestre · C cada semestre.
    private void CargarConteo()
    {
        // Only the summary is computed here; the Conteo grid is filled by the next Filtrar call.
        _cont = AbastecimientoService.ConteoCiclico(Session.SucursalId);
        var hoy = DateTime.Today;
        // Due this week means a due date up to six days ahead, and overdue dates earlier than
        // today are included as well; Filtrar uses the same rule for `SoloQueToca`.
        var semana = _cont.Where(c => c.Toca.Date <= hoy.AddDays(6)).ToList();
        ResumenConteo = $"Esta semana toca contar {semana.Count} producto(s): "
                       + $"{semana.Count(c => c.Clase == 'A')} A, {semana.Count(c => c.Clase == 'B')} B y {semana.Count(c => c.Clase == 'C')} C. "
                       + "Los A (los que más plata mueven) se cuentan cada mes, los B cada trimestre y los C cada semestre. "
                       + "Se cuentan en Inventario → Conteo de Inventario.";
    }

    // ABC y rotación de los últimos `Dias` días (hoy incluido), con sus indicadores y gráficos.
    private void CargarAnalisis()
    {
        var hoy = DateTime.Today;
        // The window is inclusive: `Dias` 365 starts 364 days before today, and `Dias` 0 or
        // negative is clamped to a single day, today.
        _items = InventarioIndustriaService.Analizar(hoy.AddDays(-(Math.Max(1, Dias) - 1)), hoy);

        // Inmovilizado: el valor en bodega de lo que tiene stock y no se usó en el período.
        KpiInmovilizado = "$" + InvComun.N0(_items.Where(i => i.SinMovimiento).Sum(i => i.ValorStock));
        // Rotación de la empresa al año, pesada por valor: consumo valorizado sobre stock promedio valorizado.
        double consumo = _items.Sum(i => i.Valor), promedio = _items.Sum(i => i.Promedio * i.CostoUnit);
        // Annualised from the window length: consumption worth 1,200,000 on an average stock worth
        // 400,000 over 90 days gives 3 × 365 / 90, about 12.2 times a year; a zero average or
        // non-positive `Dias` shows "—".
        KpiRotacion = promedio > 0 && Dias > 0
            ? (consumo / promedio * 365.0 / Dias).ToString("0.#", InvComun.Cl) + " veces/año" : "—";

        var clases = new[] { 'A', 'B', 'C' };
        // Unclassified items ('-') are left out of the total, so the three class percentages are
        // shares of classified consumption only.
        double total = _items.Where(i => i.Clase != '-').Sum(i => i.Valor);
        ResumenAbc = total > 0
            ? string.Join(" · ", clases.Select(c =>
              {
                  var de = _items.Where(i => i.Clase == c).ToList();
                  return $"{de.Count} {c} ({de.Sum(i => i.Valor) / total * 100:0} % del valor)";
              })) + $" · consumo de los últimos {Dias} días"
            : $"Sin consumo valorizado en los últimos {Dias} días.";
        // The chart labels, the colours and the values all follow the same A, B, C order.
        GraficoAbc = new Grafico
        {
            Titulo = "Valor consumido por clase",
            Etiquetas = clases.Select(c => c.ToString()).ToList(),
            Series = { new SerieGrafico { Nombre = "Valor", Colores = { "#D92D20", "#F79009", "#12B76A" },
                Valores = clases.Select(c => _items.Where(i => i.Clase == c).Sum(i => i.Valor)).ToList() } },
        };

        // Cuántos productos con stock caen en cada tramo de cobertura.
        var conStock = _items.Where(i => i.StockHoy > 0).ToList();
        // A null coverage matches none of the numeric ranges, so such an item is counted only if
        // it is flagged without movement.
        var tramos = new (string Nombre, Func<InventarioIndustriaService.Item, bool> Es)[]
        {
            ("Sin movimiento", i => i.SinMovimiento),
            ("Menos de 30 días", i => i.Cobertura is < 30),
            ("30 a 90 días", i => i.Cobertura is >= 30 and < 90),
            ("90 a 180 días", i => i.Cobertura is >= 90 and < 180),
            ("Más de 180 días", i => i.Cobertura is >= 180),
        };
        GraficoRotacion = new Grafico
        {
            Titulo = "Productos por cobertura",
            EsMoneda = false,
            Etiquetas = tramos.Select(t => t.Nombre).ToList(),
            Series = { new SerieGrafico { Nombre = "Productos", Valores = tramos.Select(t => (double)conStock.Count(t.Es)).ToList() } },
        };
        // Filtrar is needed so the ABC and rotation grids show the new `_items`.
        Filtrar();
    }

    [RelayCommand]
    private void Cargar()
    {
        // The order matters: each Load step calls Filtrar, and CalcularReposicion runs last so its
        // Filtrar rebuilds all five grids from fresh data. If a step throws, indicators set before
        // it stay updated and the message goes to `Estado`.
        try
        {
            _disp = InventarioIndustriaService.Disponibles(Session.SucursalId);
            KpiComprometidos = _disp.Count(d => d.FaltaSinPedir).ToString();
            KpiBajoMinimo = _disp.Count(d => d.BajoMinimo).ToString();
            KpiRetenido = "$" + InvComun.N0(_disp.Sum(d => d.Retenido * d.CostoUnit));
            CargarAnalisis();
            CargarConteo();
            CalcularReposicion();
        }
        catch (Exception ex) { Estado = "No se pudo calcular el inventario: " + ex.Message; EstadoEsError = true; }
    }

    /// <summary>
    /// The field initializer sets `Dias` to 365 without raising this, so the first analysis comes
    /// from the constructor's call to Cargar.
    /// </summary>
    partial void OnDiasChanged(int value) => CargarAnalisis();
    partial void OnBuscarChanged(string value) => Filtrar();
    partial void OnSoloConReservasChanged(bool value) => Filtrar();
    partial void OnSoloPedirYaChanged(bool value) => Filtrar();
    partial void OnSoloQueTocaChanged(bool value) => Filtrar();

    /// <summary>
    /// An empty or blank search matches everything; otherwise the trimmed text is searched in the
    /// name or the code, ignoring case under the current culture.
    /// </summary>
    private bool Coincide(string codigo, string nombre)
    {
        var b = (Buscar ?? "").Trim();
        return b.Length == 0 || nombre.Contains(b, StringComparison.CurrentCultureIgnoreCase)
                             || codigo.Contains(b, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Filtrar()
    {
        Disponibles.Clear();
        // Each grid is capped at 1500 rows after filtering, so narrowing the search can bring in
        // items that were cut off before.
        foreach (var d in _disp.Where(d => (!SoloConReservas || d.ConReservas) && Coincide(d.Codigo, d.Nombre)).Take(1500))
            Disponibles.Add(new DisponibleRow { D = d });

        Abc.Clear();
        foreach (var i in _items.Where(i => i.Clase != '-' && Coincide(i.Codigo, i.Nombre)).Take(1500))
            Abc.Add(new ItemInventarioRow { I = i });

        Reposicion.Clear();
        foreach (var s in _sug.Where(s => (!SoloPedirYa || s.PedirYa) && Coincide(s.Codigo, s.Nombre)).Take(1500))
            Reposicion.Add(new SugerenciaReposicionRow { S = s });
        Conteo.Clear();
        foreach (var c in _cont.Where(c => (!SoloQueToca || c.Toca.Date <= DateTime.Today.AddDays(6)) && Coincide(c.Codigo, c.Nombre)).Take(1500))
            Conteo.Add(new ConteoRow { C = c });

        Rotacion.Clear();
        // Items without movement come first, then the longest coverage; a null coverage is sorted
        // as 0.
        foreach (var i in _items.Where(i => i.StockHoy > 0 && Coincide(i.Codigo, i.Nombre))
                                .OrderByDescending(i => i.SinMovimiento).ThenByDescending(i => i.Cobertura ?? 0).Take(1500))
            Rotacion.Add(new ItemInventarioRow { I = i });
    }

    [RelayCommand] private void Exportar()
    {
        // Exports the rows currently shown, so the search, the toggles and the 1500-row cap all
        // apply. Tabs 0, 1, 3 and 4 have their own layout, and any other index falls to rotation;
        // in each case the numeric array has one entry per header.
        var (ok, msg) = Pestania switch
        {
            0 => InvComun.Exportar("inventario_disponible", "Disponible",
                    new[] { "Código", "Producto", "Unidad", "Físico", "Reservado órdenes", "Por entregar", "Retenido", "Disponible", "En camino", "Mínimo", "Estado", "Detalle" },
                    Disponibles.Select(r => (IReadOnlyList<object?>)new object?[] { r.Codigo, r.Nombre, r.Unidad, r.D.Fisico, r.D.ReservadoOrdenes, r.D.PorEntregar, r.D.Retenido, r.D.Libre, r.D.EnCamino, r.D.Minimo, r.EstadoTxt, string.Join(" · ", r.D.Detalle) }),
                    new double[] { 12, 34, 8, 11, 12, 12, 11, 12, 11, 10, 18, 60 }),
            3 => InvComun.Exportar("reposicion", "Reposición",
                    new[] { "Código", "Producto", "Unidad", "Stock", "Consumo diario", "Plazo (días)", "Plazo aprendido", "Seguridad", "Punto de pedido", "Mínimo actual", "Cantidad económica", "Pedir ya" },
                    Reposicion.Select(r => (IReadOnlyList<object?>)new object?[] { r.Codigo, r.Nombre, r.Unidad, r.S.Stock, r.S.ConsumoDiario, r.S.PlazoDias, r.S.PlazoAprendido ? "Sí" : "No", r.S.Seguridad, r.S.PuntoPedido, r.S.MinimoActual, r.S.Economica, r.S.PedirYa ? "Sí" : "" }),
                    new double[] { 12, 34, 8, 10, 12, 10, 10, 10, 12, 10, 12, 8 }),
            4 => InvComun.Exportar("conteo_ciclico", "Conteo cíclico",
                    new[] { "Código", "Producto", "Clase", "Stock", "Último conteo", "Toca" },
                    Conteo.Select(r => (IReadOnlyList<object?>)new object?[] { r.Codigo, r.Nombre, r.Clase, r.C.Stock, r.Ultimo, r.Toca }),
                    new double[] { 12, 34, 7, 12, 14, 18 }),
            1 => InvComun.Exportar("clasificacion_abc", "ABC",
                    new[] { "Código", "Producto", "Unidad", "Consumo", "Costo unitario", "Valor", "% acumulado", "Clase" },
                    Abc.Select(r => (IReadOnlyList<object?>)new object?[] { r.Codigo, r.Nombre, r.Unidad, r.I.Consumo, r.I.CostoUnit, Math.Round(r.I.Valor, 0), Math.Round(r.I.PctAcumulado * 100, 1), r.Clase }),
                    new double[] { 12, 34, 8, 12, 12, 14, 11, 8 }),
            _ => InvComun.Exportar("rotacion_inventario", "Rotación",
                    new[] { "Código", "Producto", "Unidad", "Stock", "Valor en bodega", "Consumo del período", "Rotación al año", "Días de inventario", "Cobertura (días)" },
                    Rotacion.Select(r => (IReadOnlyList<object?>)new object?[] { r.Codigo, r.Nombre, r.Unidad, r.I.StockHoy, Math.Round(r.I.ValorStock, 0), r.I.Consumo, r.I.RotacionAnual is { } rt ? Math.Round(rt, 1) : null, r.I.DiasInventario is { } di ? Math.Round(di, 0) : null, r.I.Cobertura is { } c ? Math.Round(c, 0) : null }),
                    new double[] { 12, 34, 8, 11, 14, 14, 12, 12, 12 }),
        };
        // The service decides the message for success and failure alike; only the flag tells them
        // apart.
        Estado = msg;
        EstadoEsError = !ok;
    }
}
