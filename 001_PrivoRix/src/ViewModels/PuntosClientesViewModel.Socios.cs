/*
 * Bindable state for PuntosClientesViewModel: filters, summary texts, a list of SocioFila rows, a
 * status message, results, and a card for one opened row with its MovimientoFila and CompraFila
 * collections and adjustment fields. Most values are toolkit-generated observable properties,
 * while Resultados and FichaAbierta can only be changed from inside the class. The three row
 * classes hold only strings.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

public partial class PuntosClientesViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a public Pestania property from this field that raises change
    /// notifications, and the same holds for every [ObservableProperty] field below.
    /// </summary>
    [ObservableProperty] private int pestania;
    [ObservableProperty] private DateTime? desde;
    [ObservableProperty] private DateTime? hasta;
    /// <summary>
    /// These commands are get-only, so they can be assigned only in a constructor or initializer of
    /// this class.
    /// </summary>
    public IRelayCommand EsteMesCommand { get; }
    public IRelayCommand EsteAnioCommand { get; }
    [ObservableProperty] private string? busca;

    public string WSocios => "";
    public string WVigentes => "";
    public string WValor => "";
    public string WGanados => "";
    public string WCanjeados => "";
    public string WPorVencer => "";

    public bool HayInactivos => false;

    [ObservableProperty] private string? avisoInactivos;

    public IRelayCommand RetirarInactivosCommand { get; }
    public ObservableCollection<SocioFila> Filas { get; } = new();
    public IRelayCommand<SocioFila> AbrirCommand { get; }

    /// <summary>
    /// This is computed on each read from Filas.Count, so an empty collection gives false and one
    /// or more rows give true.
    /// </summary>
    public bool HayFilas => Filas.Count > 0;

    [ObservableProperty] private string estado = "";
    [ObservableProperty] private bool estadoEsError;

    private ReporteResultadosPuntosViewModel? resultados;
    public ReporteResultadosPuntosViewModel? Resultados
    {
        get => resultados;
        // The private setter means only this class can replace the results, and SetProperty raises
        // PropertyChanged only when the new value differs from the stored one.
        private set => SetProperty(ref resultados, value);
    }

    // ---- Ficha del socio ----
    private bool fichaAbierta;
    public bool FichaAbierta
    {
        get => fichaAbierta;
        private set => SetProperty(ref fichaAbierta, value);
    }

    [ObservableProperty] private SocioFila? filaAbierta;
    public IRelayCommand CerrarFichaCommand { get; }

    [ObservableProperty] private string? fDisponibles;
    [ObservableProperty] private string? fGanados;
    [ObservableProperty] private string? fCanjeados;
    [ObservableProperty] private string? fVencidos;
    [ObservableProperty] private string? fVence;

    // movimientos
    public ObservableCollection<MovimientoFila> Movimientos { get; } = new();

    // ajuste manual
    [ObservableProperty] private string? ajustePuntos;
    [ObservableProperty] private string? ajusteMotivo;
    public IRelayCommand AjustarCommand { get; }

    // compras
    public ObservableCollection<CompraFila> Compras { get; } = new();
    [ObservableProperty] private bool fAnalisis;
    public string? Autorizaciones => null;
}

/// <summary>
/// The row is immutable: every value is a string set once in the constructor.
/// </summary>
public class SocioFila
{
    public SocioFila(string nombre, string rut, string inscritoTexto, string saldoTexto,
        string ganadosTexto, string canjeadosTexto, string venceTexto, string ultimaTexto)
    {
        Nombre = nombre;
        Rut = rut;
        InscritoTexto = inscritoTexto;
        SaldoTexto = saldoTexto;
        GanadosTexto = ganadosTexto;
        CanjeadosTexto = canjeadosTexto;
        VenceTexto = venceTexto;
        UltimaTexto = ultimaTexto;
    }

    public string Nombre { get; }
    public string Rut { get; }
    public string InscritoTexto { get; }
    public string SaldoTexto { get; }
    public string GanadosTexto { get; }
    public string CanjeadosTexto { get; }
    public string VenceTexto { get; }
    public string UltimaTexto { get; }
}

/// <summary>
/// Unlike SocioFila, this row and CompraFila are mutable and start with empty strings, so no
/// property is null until code sets it to null.
/// </summary>
public class MovimientoFila
{
    public string Fecha { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Detalle { get; set; } = "";
    public string Puntos { get; set; } = "";
    public string Saldo { get; set; } = "";
}

public class CompraFila
{
    public string Fecha { get; set; } = "";
    public string Documento { get; set; } = "";
    public string Folio { get; set; } = "";
    public string Total { get; set; } = "";
    public string Estado { get; set; } = "";
}
