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
    private long? _id;

    public ObservableCollection<ConceptoIndirectoRow> Conceptos { get; } = new();
    public ObservableCollection<OrdenIndirectoRow> Ordenes { get; } = new();

    [ObservableProperty] private int _dias = 30;

    public IndirectosViewModel()
    {
        Cargar();
    }

    /// <summary>
    /// Any change to the day range reloads both lists. Setting the same value again raises no
    /// change, so nothing reloads.
    /// </summary>
    partial void OnDiasChanged(int value) => Cargar();

    [RelayCommand]
    private void Elegir(string? d)
    {
        // Text that is not an integer leaves the range as it was.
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
    public List<ComboItemTexto> BasesOpciones { get; } = IndirectosService.Bases
        .Select(b => new ComboItemTexto(b.Nombre, b.Valor)).ToList();
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private string _fichaError = "";

    // Acciones de la ficha
    public bool Existe => _id != null;

    [RelayCommand]
    private void Nuevo()
    {
        // A null id marks the sheet as a new concept, so saving creates one instead of updating.
        _id = null;
        Nombre = "";
        MontoTxt = "";
        Base = BasesOpciones[0];
        Activo = true;
        FichaError = "";
        // Existe is computed from _id and raises no change on its own, so the view has to be told
        // here.
        OnPropertyChanged(nameof(Existe));
        FichaAbierta = true;
    }

    public void Editar(ConceptoIndirectoRow r)
    {
        _id = r.C.Id;
        Nombre = r.C.Nombre;
        // Whole units with no decimals, so an amount of 1500.6 is shown as "1501".
        MontoTxt = r.C.MontoMensual.ToString("0", InvComun.Cl);
        // A stored base that is not among the options falls back to the first one rather than
        // leaving the combo empty.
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
        // On an unreadable amount the sheet stays open and nothing is saved.
        if (!InvComun.LeerNumero(MontoTxt, out double monto))
        {
            FichaError = "El monto mensual debe ser un número.";
            return;
        }
        // With no base chosen the concept is saved under "HORAS_HOMBRE". Any error text from the
        // service keeps the sheet open and is shown.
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
        // A concept that was never saved has no id, so there is nothing to delete.
        if (_id is not { } id) return;
        IndirectosService.Eliminar(id);
        FichaAbierta = false;
        Cargar();
    }
}
