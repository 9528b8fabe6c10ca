using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de ranking: un nombre, su valor y si está marcada para aparecer en el gráfico.
/// El marcado parte en verdadero; el valor, ya calculado, queda guardado en la fila.</summary>
public partial class RankingFila : ObservableObject
{
    public string Nombre { get; init; } = "";
    public double Total { get; init; }

    /// <summary>Aviso para que el bloque sepa que cambió, y rehaga el gráfico.</summary>
    internal Action? AlCambiar;

    /// <summary>El valor tal como debe verse en la tabla (con separador de miles y comas).</summary>
    public string TotalTexto => RankingBloque.Fmt(Total);

    [ObservableProperty] private bool _marcado = true;

    partial void OnMarcadoChanged(bool value) => AlCambiar?.Invoke();
}

/// <summary>Un cuadro de ranking: encabezado, totales, barras y gráfico.
/// El gráfico solo se calcula cuando hace falta: al cargar y al marcar o desmarcar una categoría.
/// Mostrar la tabla es solo ordenar filas y enlazar, así que es inmediato.</summary>
public partial class RankingBloque : ObservableObject
{
    public string Nombre { get; }
    public string EncabezadoNombre { get; }
    public string EncabezadoCantidad { get; }
    public bool MuestraTotal { get; }

    /// <summary>Alto máximo del gráfico de barras.</summary>
    public double AltoMaximo { get; init; } = 300;

    private readonly List<RankingFila> _original;
    private readonly Func<IReadOnlyList<RankingFila>, Grafico> _armarGrafico;
    private bool _sincronizando;
    [ObservableProperty] private IReadOnlyList<RankingFila> _filas = Array.Empty<RankingFila>();
    [ObservableProperty] private bool _todosMarcados = true;
    [ObservableProperty] private Grafico _grafico;
    public string TotalTexto { get; }

    /// <summary>Verdadero cuando todas las filas del cuadro están marcadas.</summary>
    public bool SinSeleccionPropia => _original.All(f => f.Marcado);

    /// <summary>Orden actual de la tabla, por columna. El gráfico se queda como vino (orden de registros).</summary>
    private string? _columna;
    private bool _desc;

    public RankingBloque(string nombre, string encabezadoNombre, string encabezadoCantidad, bool muestraTotal,
        List<RankingFila> filas, Func<IReadOnlyList<RankingFila>, Grafico> armarGrafico)
    {
        Nombre = nombre; EncabezadoNombre = encabezadoNombre; EncabezadoCantidad = encabezadoCantidad;
        MuestraTotal = muestraTotal; _original = filas; _armarGrafico = armarGrafico;
        Filas = filas;
        // The total covers every row, marked or not. It is fixed at construction and does not
        // follow the checkboxes.
        TotalTexto = Fmt(filas.Sum(f => f.Total));
        // Each row reports back to this box through AlCambiar. A row reassigned to another box
        // would notify only the last one.
        foreach (var f in filas) f.AlCambiar = FilaCambio;
        Grafico = armarGrafico(filas);
    }

    /// <summary>Formato de los números de la tabla: separador de miles y coma para los decimales, sin usar todos cuando sobran.</summary>
    public static string Fmt(double v) => v.ToString("#,##0.###", Cl);
    public static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Se tildó o destildó una fila: se rehace el gráfico, y "Marcar todo" queda al día (sin disparar su aviso).</summary>
    private void FilaCambio()
    {
        if (_sincronizando) return;
        _sincronizando = true;
        try { TodosMarcados = _original.All(f => f.Marcado); }
        finally { _sincronizando = false; }
        RehacerGrafico();
    }

    /// <summary>
    /// The chart gets only marked rows, in their original order, whatever order the table shows.
    /// </summary>
    private void RehacerGrafico() => Grafico = _armarGrafico(_original.Where(f => f.Marcado).ToList());

    /// <summary>Ordena la tabla por una columna (alternando el sentido). Solo cambia el orden de las filas, nada más.</summary>
    [RelayCommand]
    private void Ordenar(string columna)
    {
        // A new column always starts descending. Clicking the same column again flips the
        // direction.
        _desc = columna == _columna ? !_desc : true;
        _columna = columna;
        IEnumerable<RankingFila> o = columna switch
        {
            "nombre" => _desc ? Filas.OrderByDescending(f => f.Nombre, StringComparer.Create(Cl, true))
                              : Filas.OrderBy(f => f.Nombre, StringComparer.Create(Cl, true)),
            _ => _desc ? Filas.OrderByDescending(f => f.Total) : Filas.OrderBy(f => f.Total)
        };
        // Ordering makes a new list, so _original keeps the load order. The chart and the "all
        // marked" check always read _original, never this sorted view.
        Filas = o.ToList();
    }

    /// <summary>'Marcar todo' / 'Desmarcar todo' desde el encabezado: prende o apaga todas las categorías del cuadro y rehace su gráfico.</summary>
    partial void OnTodosMarcadosChanged(bool value)
    {
        // Each row assignment below calls FilaCambio. With the flag set, those calls return early,
        // so the chart is rebuilt once at the end instead of once per row.
        if (_sincronizando) return;
        _sincronizando = true;
        try { foreach (var f in _original) f.Marcado = value; }
        finally { _sincronizando = false; }
        RehacerGrafico();
    }
    public static Grafico Torta(IReadOnlyList<RankingFila> filas, bool pesosSalida = false) => new()
    {
        Tipo = TipoGrafico.Torta, EsMoneda = pesosSalida,
        Etiquetas = filas.Select(f => f.Nombre).ToList(),
        Series = { new SerieGrafico { Valores = filas.Select(f => f.Total).ToList(), Colores = Grafico.CiclicosChartJs(filas.Count) } },
        Leyenda = true, LadoLeyenda = LadoLeyenda.Derecha, LeyendaCorte = 30,
        PctMinimoRotulo = 4, PctDecimales = 1, ColorRotuloPct = "#000000",
    };
}

/// <summary>Una pestaña del ranking.
/// Guarda la cantidad de registros y el rango de fechas de la pestaña: cada pestaña
/// mantiene los suyos.</summary>
public partial class RankingPestania : ObservableObject
{
    public string Titulo { get; }
    public string TituloTarjeta { get; }
    public string Metrica { get; }
    public string Tipo { get; }
    /// <summary>Cuántos registros mostrar en el ranking de esta pestaña.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Top5), nameof(Top10), nameof(Top30), nameof(Top50))] private int _top = 5;
    public bool Top5 => Top == 5; public bool Top10 => Top == 10; public bool Top30 => Top == 30; public bool Top50 => Top == 50;
    /// <summary>
    /// The default range runs from the first day of the current month to today.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;

    [ObservableProperty] private IReadOnlyList<RankingBloque> _bloques = Array.Empty<RankingBloque>();

    /// <summary>Lo pone en true el contenedor apenas deja lista la pestaña: mientras no lo está, el auto-aplicar no dispara el ranking.</summary>
    internal bool Listo;
    private readonly Action<RankingPestania> _cargar;

    public RankingPestania(string titulo, string tituloTarjeta, string metrica, string tipo, Action<RankingPestania> cargar)
    {
        Titulo = titulo; TituloTarjeta = tituloTarjeta; Metrica = metrica; Tipo = tipo; _cargar = cargar;
    }

    [RelayCommand]
    private void ElegirTop(string? n)
    {
        // Acepta solo 5, 10, 30 y 50 (cualquier otro cae al 5).
        Top = int.TryParse(n, out var v) && v is 5 or 10 or 30 or 50 ? v : 5;
        _cargar(this);
    }

    /// <summary>
    /// Before the container sets Listo, date changes only update the value and do not trigger a
    /// load.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (Listo) _cargar(this); }
    partial void OnHastaChanged(DateTime? value) { if (Listo) _cargar(this); }
}
