/*
 * Works out material needs for a chosen horizon in days and shows them four ways: a table, up to
 * six shortage cards, summary figures and a cost chart. Calcular stores every line in _todas, and
 * Pintar rebuilds all the visible collections and figures from that list alone. Changing Dias or
 * ConHabituales recalculates. SoloComprar only repaints, because it just filters lines already
 * fetched. GenerarOc and Exportar report their outcome through Estado and EstadoEsError.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Necesidades de materiales: lo que se necesita, lo que hay en bodega,
/// lo que falta y lo que conviene comprar.</summary>
public partial class MaterialesMrpViewModel : ViewModelBase
{
    public ObservableCollection<LineaMrpRow> Filas { get; } = new();

    /// <summary>Los faltantes: lo que hay que comprar con urgencia para no parar.</summary>
    public ObservableCollection<LineaMrpRow> Faltantes { get; } = new();

    /// <summary>
    /// Tells how many shortages did not fit in the six cards. It is empty when all of them fit.
    /// </summary>
    [ObservableProperty] private string _faltantesMas = "";

    [ObservableProperty] private int _dias = 7;
    [ObservableProperty] private bool _conHabituales = true;
    [ObservableProperty] private bool _soloComprar;

    [ObservableProperty] private string _kpiComprar = "";
    [ObservableProperty] private string _kpiFaltan = "";
    [ObservableProperty] private string _kpiCosto = "";
    [ObservableProperty] private string _kpiProveedores = "";

    [ObservableProperty] private Grafico? _grafico;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _mensaje = "";

    /// <summary>
    /// Holds every line from the last calculation, unfiltered. It becomes an empty list when the
    /// calculation throws.
    /// </summary>
    private List<IndustriaService.LineaMrp> _todas = new();

    /// <summary>
    /// The constructor calculates at once, so the view has data as soon as it opens.
    /// </summary>
    public MaterialesMrpViewModel() => Calcular();

    public bool HayFaltantes => Faltantes.Count > 0;

    [RelayCommand]
    private void Elegir(string? d)
    {
        // Text that does not parse as an integer is ignored and leaves the horizon unchanged.
        if (int.TryParse(d, out int n)) Dias = n;
    }

    [RelayCommand]
    private void Calcular()
    {
        try
        {
            _todas = IndustriaService.Materiales(Dias, ConHabituales, Session.SucursalId);
        }
        catch (System.Exception ex)
        {
            _todas = new List<IndustriaService.LineaMrp>();
            Estado = "No se pudo calcular: " + ex.Message;
            EstadoEsError = true;
        }
        // Pintar runs even after a failure, so the view empties rather than keeping the previous
        // rows.
        Pintar();
    }

    [RelayCommand]
    private void GenerarOc()
    {
        if (!ReposicionService.PuedeComprar)
        {
            Estado = "Generar órdenes de compra pide el permiso de Compras.";
            EstadoEsError = true;
            return;
        }
        var (oc, insumos, errores) = OrdenesCompraService.GenerarDesdeMrp(_todas);
        Calcular();

        // Zero orders is reported as nothing to buy, not as an error. Error texts from generation
        // are appended to the success message.
        Estado = oc == 0
            ? "No hay nada que comprar (o ya está en órdenes de compra abiertas)."
            : $"Se crearon {oc} orden(es) de compra en borrador ({insumos} insumos)" +
              ": revísalas y envíalas en Industria → Órdenes de compra." +
              (errores.Count > 0 ? " " + string.Join(" ", errores) : "");
        EstadoEsError = errores.Count > 0;
    }

    [RelayCommand]
    private void Exportar()
    {
        // Only the rows in Filas are exported, so with SoloComprar on the file holds just lines
        // with a suggested purchase. The last array gives one column width per header.
        var (ok, msg) = InvComun.Exportar(
            "compras_sugeridas_mrp", "Materiales",
            new[] { "Código", "Insumo", "Unidad", "Necesario", "Stock", "Mínimo", "Falta", "Comprar",
                    "Para cuándo", "Último proveedor", "Costo estimado", "Para" },
            Filas.Select(f => (IReadOnlyList<object?>)new object?[]
            {
                f.Codigo, f.Insumo, f.Unidad, System.Math.Round(f.L.Necesario, 3), System.Math.Round(f.L.Stock, 3),
                f.L.Minimo, f.L.Faltante, f.L.Sugerido,
                f.L.Cuando?.ToString("dd-MM-yyyy"), f.L.Proveedor, f.L.CostoEstimado,
                string.Join(", ", f.L.Ordenes)
            }),
            new double[] { 14, 34, 8, 11, 11, 10, 10, 11, 12, 28, 14, 40 });
        Estado = msg;
        EstadoEsError = !ok;
    }

    /// Llena la tabla (con el filtro de solo lo que hay que comprar), los faltantes, los números y el gráfico.
    private void Pintar()
    {
        Filas.Clear();
        foreach (var l in _todas.Where(Enfoque)) Filas.Add(new LineaMrpRow { L = l });

        // Los faltantes, los que hacen falta antes primero; las tarjetas muestran los 6 primeros.
        var falt = _todas.Where(l => l.Faltante > 0).OrderBy(l => l.Cuando ?? System.DateTime.MaxValue).ToList();
        Faltantes.Clear();
        foreach (var l in falt.Take(6)) Faltantes.Add(new LineaMrpRow { L = l });
        // For example, 9 shortages fill 6 cards, and this text reads "y 3 más en la tabla".
        FaltantesMas = falt.Count > 6 ? $"y {falt.Count - 6} más en la tabla" : "";
        // HayFaltantes is computed from Faltantes, so its change has to be raised by hand after
        // the refill.
        OnPropertyChanged(nameof(HayFaltantes));

        var comprar = _todas.Where(l => l.Sugerido > 0).ToList();
        KpiComprar = comprar.Count.ToString();
        KpiFaltan = falt.Count.ToString();
        KpiCosto = "$" + InvComun.N0(comprar.Sum(l => l.CostoEstimado));
        // Suppliers with an empty name are skipped, and names are compared ignoring case, so "ABC"
        // and "abc" count once.
        KpiProveedores = comprar.Where(l => l.Proveedor.Length > 0).Select(l => l.Proveedor)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).Count().ToString();

        // The chart takes the ten costliest lines with a positive estimate. With none, Grafico is
        // null.
        var top = comprar.Where(l => l.CostoEstimado > 0).OrderByDescending(l => l.CostoEstimado).Take(10).ToList();
        Grafico = top.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales,
            Titulo = "Lo que más cuesta comprar",
            Subtitulo = $"Costo estimado de los {top.Count} insumos más caros de reponer en {Dias} días",
            Etiquetas = top.Select(l => l.Nombre).ToList(),
            Series = { new SerieGrafico { Nombre = "Costo estimado", Color = "#D35400", Valores = top.Select(l => l.CostoEstimado).ToList() } },
        };

        // An empty _todas means nothing was requested at all. An empty Filas with lines present
        // can only come from SoloComprar filtering out every line.
        Mensaje = _todas.Count == 0 ? "Ninguna orden abierta ni pedido habitual pide materiales en este horizonte."
            : Filas.Count == 0 ? "No hay nada que comprar en este horizonte." : "";
    }

    partial void OnDiasChanged(int value) => Calcular();
    partial void OnConHabitualesChanged(bool value) => Calcular();
    partial void OnSoloComprarChanged(bool value) => Pintar();

    /// <summary>
    /// Every line passes while SoloComprar is off. Once it is on, only lines with a positive
    /// suggested purchase pass.
    /// </summary>
    private bool Enfoque(IndustriaService.LineaMrp l) => !SoloComprar || l.Sugerido > 0;
}
