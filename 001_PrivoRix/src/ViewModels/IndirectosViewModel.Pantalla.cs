/*
 * Builds the indirect-cost screen. Cargar asks IndirectosService to analyse the last Dias days,
 * then rebuilds from that one result the concept rows, the order rows, the KPI texts, the reading
 * text and the column chart. Changing Dias, directly or through Elegir, reruns Cargar, and so do
 * saving and deleting in the edit form. Nuevo or Editar fill the form state (_id, Nombre,
 * MontoTxt, Base, Activo). Guardar or Eliminar then act on that state, close the form and reload.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.IndirectosService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Gastos indirectos: los fijos del mes que NO siguieron a un producto ni a un cliente. Dos pantallas:
/// los conceptos de costo fijo y la parte que le toca a cada orden en el rango de días elegido.
/// </summary>
public partial class IndirectosViewModel : ViewModelBase
{
    [ObservableProperty] private Grafico _grafico;
    [ObservableProperty] private bool _sinConceptos;
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private ComboItemTexto? _base;
    /// <summary>
    /// Id of the concept open in the form; null means a new concept, which Existe and Eliminar rely
    /// on.
    /// </summary>
    private long? _id;

    public ObservableCollection<ConceptoIndirectoRow> Conceptos { get; } = new();
    public ObservableCollection<OrdenIndirectoRow> Ordenes { get; } = new();

    [ObservableProperty] private int _dias = 30;

    public IndirectosViewModel()
    {
        // Field initializers, including _dias = 30 and the KPI defaults declared further down,
        // have already run by this point, so the first load covers 30 days.
        Cargar();
    }

    /// <summary>
    /// The generated setter calls this only when the value differs, so choosing the current range
    /// again does not reload.
    /// </summary>
    partial void OnDiasChanged(int value) => Cargar();

    /// Los conceptos de costo fijo (con su tasa en el período) y la parte que le toca a cada orden
    /// de los últimos Dias días, los números de arriba, la lectura y el gráfico.
    private void Cargar()
    {
        try
        {
            var hasta = DateTime.Today;
            // The range includes today: with Dias = 30 it starts 29 days back, which gives 30
            // calendar days.
            var a = IndirectosService.Analizar(hasta.AddDays(-(Dias - 1)), hasta);
            var todos = IndirectosService.Conceptos();
            Conceptos.Clear();
            foreach (var c in todos)
                Conceptos.Add(new ConceptoIndirectoRow { C = c, T = a.Tasas.FirstOrDefault(t => t.Concepto.Id == c.Id) });
            SinConceptos = todos.Count == 0;
            Ordenes.Clear();
            // Sorting ascending by Resultado puts the orders with the lowest result first.
            foreach (var o in a.Ordenes.OrderBy(o => o.Resultado)) Ordenes.Add(new OrdenIndirectoRow { O = o });

            KpiIndirectos = "$" + InvComun.N0(a.Indirectos);
            // The sign goes before the dollar sign, so -1500 is shown as "−$" plus N0(1500); the
            // percentage is added only when ContribucionPct has a value.
            KpiContribucion = (a.Contribucion < 0 ? "−$" : "$") + InvComun.N0(Math.Abs(a.Contribucion))
                + (a.ContribucionPct is double p ? $" ({p.ToString("0.#", InvComun.Cl)} %)" : "");
            KpiResultado = (a.Resultado < 0 ? "−$" : "$") + InvComun.N0(Math.Abs(a.Resultado));
            // Gray when there are no orders, red for a loss, green for zero or a profit.
            KpiResultadoFg = a.Ordenes.Count == 0 ? Paleta.Gris : a.Resultado < 0 ? Paleta.Rojo : Paleta.Verde;
            KpiEquilibrio = a.PuntoEquilibrio is double pe ? "$" + InvComun.N0(pe) : "—";
            // The + binds only to the second branch of the outer conditional, so the
            // unallocated-amount sentence can follow either result text but never the no-orders
            // text.
            Lectura = a.Ordenes.Count == 0 ? $"No hay órdenes terminadas en los últimos {Dias} días."
                : (a.Resultado < 0
                    ? $"Las órdenes de estos {Dias} días no alcanzan a pagar los gastos fijos: faltan ${InvComun.N0(-a.Resultado)}."
                    : $"Después de pagar los gastos fijos, las órdenes de estos {Dias} días dejan ${InvComun.N0(a.Resultado)}.")
                  + (a.SinRepartir > 0 ? $" ${InvComun.N0(a.SinRepartir)} de indirectos no se pudieron repartir (faltan minutos o unidades en las órdenes)." : "");
            Grafico = new Grafico
            {
                Tipo = TipoGrafico.Columnas,
                Titulo = "La plata del período",
                Subtitulo = $"Últimos {Dias} días",
                Etiquetas = { "Venta", "Costo directo", "Indirectos", "Resultado" },
                Series = { new SerieGrafico { Nombre = "Monto", Valores = { a.Venta, a.CostoDirecto, a.Indirectos, a.Resultado },
                    Colores = { "#2E86C1", "#E67E22", "#8E44AD", a.Resultado < 0 ? "#D13438" : "#27AE60" } } },
            };
            Estado = ""; EstadoEsError = false;
        }
        catch (Exception ex)
        {
            // Any exception from the service appears as status text instead of reaching the UI.
            Estado = "No se pudieron repartir los indirectos: " + ex.Message;
            EstadoEsError = true;
        }
    }

    [RelayCommand]
    private void Elegir(string? d)
    {
        // Text that is not an integer is ignored and leaves the range unchanged.
        if (int.TryParse(d, out int n)) Dias = n;
    }

    // KPIs de las órdenes
    [ObservableProperty] private string _kpiIndirectos = "$0";
    [ObservableProperty] private string _kpiContribucion = "$0";
    [ObservableProperty] private string _kpiResultado = "$0";
    [ObservableProperty] private IBrush _kpiResultadoFg = Paleta.Gris;
    [ObservableProperty] private string _kpiEquilibrio = "—";
    [ObservableProperty] private string _lectura = "";
    [ObservableProperty] private string _estado = "";

    // La ficha
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private string _montoTxt = "";
    /// <summary>
    /// Built once from IndirectosService.Bases; its first entry is the default base in Nuevo and
    /// the fallback in Editar.
    /// </summary>
    public List<ComboItemTexto> BasesOpciones { get; } = IndirectosService.Bases
        .Select(b => new ComboItemTexto(b.Cod, b.Nombre)).ToList();
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private string _fichaError = "";

    // Acciones de la ficha
    public bool Existe => _id != null;

    [RelayCommand]
    private void Nuevo()
    {
        _id = null;
        Nombre = "";
        MontoTxt = "";
        Base = BasesOpciones[0];
        Activo = true;
        FichaError = "";
        // Existe reads the plain _id field, so its change must be raised by hand for bindings to
        // update.
        OnPropertyChanged(nameof(Existe));
        FichaAbierta = true;
    }

    public void Editar(ConceptoIndirectoRow r)
    {
        _id = r.C.Id;
        Nombre = r.C.Nombre;
        MontoTxt = r.C.MontoMensual.ToString("0", InvComun.Cl);
        // A concept whose base code is not among the options falls back to the first option.
        Base = BasesOpciones.FirstOrDefault(b => b.Valor == r.C.Base) ?? BasesOpciones[0];
        Activo = r.C.Activo;
        FichaError = "";
        OnPropertyChanged(nameof(Existe));
        FichaAbierta = true;
    }

    [RelayCommand]
    private void CerrarFicha() => FichaAbierta = false;

    [RelayCommand]
    private void Guardar()
    {
        // A non-numeric amount keeps the form open with a message and skips the service call.
        if (!InvComun.LeerNumero(MontoTxt, out double monto))
        {
            FichaError = "El monto mensual debe ser un número.";
            return;
        }
        // The service returns an error text or null; a null Base is sent as "HORAS_HOMBRE".
        var err = IndirectosService.Guardar(_id, Nombre, monto, Base?.Valor ?? "HORAS_HOMBRE", Activo);
        if (err != null)
        {
            FichaError = err;
            return;
        }
        FichaAbierta = false;
        Cargar();
    }

    [RelayCommand]
    private void Eliminar()
    {
        // Nothing happens for a concept that was never saved.
        if (_id is not { } id) return;
        IndirectosService.Eliminar(id);
        FichaAbierta = false;
        Cargar();
    }
}
