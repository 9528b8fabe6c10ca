/*
 * Holds display and edit models for cylinder billing. A per-client record adds up rental, late and
 * fill charges and formats them as pesos. A record wraps a service charge and turns its type,
 * dates and sale link into text. An editable price row compares its four trimmed text fields with
 * stored originals to detect edits.
 */
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.CilindrosService;

namespace PrivoRix.ViewModels;

public record CilFactCliente(long ClienteId, string Cliente, string Modo,
    int Cilindros, double Arriendo, double Atraso, double Llenada = 0)
{
    public double Total => Arriendo + Atraso + Llenada;
    public string ArriendoTxt => EnvioDocumento.Pesos(Arriendo);
    /// <summary>
    /// Zero or negative amounts show as blank. Rent is always formatted, even when it is zero.
    /// </summary>
    public string AtrasoTxt    => Atraso   > 0 ? EnvioDocumento.Pesos(Atraso)   : "";
    public string LlenadaTxt   => Llenada  > 0 ? EnvioDocumento.Pesos(Llenada)  : "";
    public string TotalTxt     => EnvioDocumento.Pesos(Total);
}

/// <summary>Una línea del detalle de una nota, en pesos, lista para mostrar.</summary>
public record CilCargoFila(CilindrosService.Cargo G)
{
    public string Codigo   => G.Codigo;
    public string Gas      => G.Gas;
    public string Cliente  => G.Cliente;
    /// <summary>
    /// Example: an "atraso" charge with Cantidad 3 reads "Atraso (3 días)". Any type other than
    /// atraso or llenada shows as monthly rent.
    /// </summary>
    public string Tipo     => G.Tipo == "atraso" ? $"Atraso ({G.Cantidad:0} días)"
                            : G.Tipo == "llenada" ? "Llenada" : "Arriendo mensual";
    public string Periodo  => $"{G.Desde:dd-MM-yyyy} al {G.Hasta:dd-MM-yyyy}";
    public string Monto    => EnvioDocumento.Pesos(G.Monto);
    /// <summary>
    /// A linked sale wins over the state. Without one, only "anulado" differs from pending.
    /// </summary>
    public string Nota     => G.VentaId is { } v ? $"Nota de venta {v}" : G.Estado == "anulado" ? "Anulado" : "Pendiente";
}

public partial class CilPrecioFila : ObservableObject
{
    public long ProductoId { get; init; }
    public string Gas { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Prefijo { get; init; } = "";
    [ObservableProperty] private string _valorTxt = "";
    [ObservableProperty] private string _atrasoTxt = "";
    [ObservableProperty] private string _llenadaTxt = "";
    [ObservableProperty] private string _garantiaTxt = "";
    public string Original { get; set; } = "";
    public string AtrasoOriginal { get; set; } = "";
    public string LlenadaOriginal { get; set; } = "";
    public string GarantiaOriginal { get; set; } = "";
    public string Ayuda { get; init; } = "";
    /// <summary>
    /// Trimming means whitespace-only edits don't count as changes.
    /// </summary>
    public bool Cambio => ValorTxt.Trim() != Original || AtrasoTxt.Trim() != AtrasoOriginal
        || LlenadaTxt.Trim() != LlenadaOriginal || GarantiaTxt.Trim() != GarantiaOriginal;

    [RelayCommand]
    private void Limpiar() { ValorTxt = ""; AtrasoTxt = ""; LlenadaTxt = ""; GarantiaTxt = ""; }
}
