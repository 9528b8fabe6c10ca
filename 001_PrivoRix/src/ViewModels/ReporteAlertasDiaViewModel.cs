using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ReporteAlertasDiaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Diálogo de información y avisos de este reporte.</summary>
    public DialogoInv Dialogo { get; } = new();

    /// <summary>Tablas cuya escritura refresca este reporte en vivo.</summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "productos", "inventarios", "clientes", "ot_ingreso" };

    [ObservableProperty] private string _ventasHoy = "$0";
    [ObservableProperty] private string _ventasCountHoy = "0";
    [ObservableProperty] private string _ventasAntes = "$0";
    [ObservableProperty] private string _ventasVar = "—";
    [ObservableProperty] private bool _variacionPositiva = true;
    [ObservableProperty] private bool _hayVariacion;
    [ObservableProperty] private string _cxcCount = "0";
    [ObservableProperty] private string _cxcTotal = "$0";
    [ObservableProperty] private IReadOnlyList<AlertaTopRow> _cxcTop = Array.Empty<AlertaTopRow>();
    [ObservableProperty] private string _cxcVacio = "Cargando...";
    [ObservableProperty] private string _sinStockCount = "0";
    [ObservableProperty] private string _sinStockTotal = "$0";
    [ObservableProperty] private IReadOnlyList<AlertaTopRow> _sinStockTop = Array.Empty<AlertaTopRow>();
    [ObservableProperty] private string _sinStockVacio = "Cargando...";
    [ObservableProperty] private string _stockBajoCount = "0";
    [ObservableProperty] private string _perdidaCount = "0";
    [ObservableProperty] private string _inactivosCount = "0";
    [ObservableProperty] private string _otCount = "0";

    // Callback opcional para navegar: clic en una sección abre su pantalla real.
    // Ventas no tiene navegación (informativa).
    private readonly Action<string>? _irA;

    // Refresco cada 5 min. Al volver a la pantalla refresca on-enter (IEnVivo).
    readonly DispatcherTimer _cada5Min;

    public ReporteAlertasDiaViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        Cargar();                                        // carga inicial (síncrona)
        // The timer is created after the first synchronous load, so the first tick lands five
        // minutes after construction.
        _cada5Min = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _cada5Min.Tick += (_, _) => Cargar();
        _cada5Min.Start();
    }

    /// <summary>
    /// The timer-driven live refresh stays off while the dialog is open, so a notice is not
    /// replaced under the user.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    // Throttle del on-enter: revisitar en menos de 2s no recarga; el cambio real
    // refresca por evento (TablasQueMira).
    DateTime _cargadaEn = DateTime.MinValue;

    public void Refrescar()
    {
        // Throttle for on-enter only: a revisit within 2 seconds of the last load is skipped; the
        // timer and the Refresh command always reload.
        if ((DateTime.Now - _cargadaEn).TotalSeconds < 2) return;
        Cargar();
    }

    /// <summary>Variación vs semana antes: negativa o positiva (verde), solo si hay variación.</summary>
    public bool VariacionNegativa => HayVariacion && !VariacionPositiva;
    public bool VariacionVerde => HayVariacion && VariacionPositiva;

    /// <summary>
    /// VariacionNegativa and VariacionVerde are computed, so they must be raised whenever either
    /// source flag changes.
    /// </summary>
    partial void OnVariacionPositivaChanged(bool value)
    {
        OnPropertyChanged(nameof(VariacionNegativa));
        OnPropertyChanged(nameof(VariacionVerde));
    }

    partial void OnHayVariacionChanged(bool value)
    {
        OnPropertyChanged(nameof(VariacionNegativa));
        OnPropertyChanged(nameof(VariacionVerde));
    }

    /// <summary>
    /// Currency text used throughout: "$" plus the number with no decimals.
    /// </summary>
    internal static string Clp(double n) => "$" + InvComun.N0(n);

    [RelayCommand]
    void Refresh() => Cargar();

    void Cargar()
    {
        // Stamped before the service call, so a failed load still counts for the 2-second throttle
        // and the previous figures stay on screen.
        _cargadaEn = DateTime.Now;
        AlertasDia a;
        // On failure the notice is shown and every property keeps its last value; nothing is
        // half-updated.
        try { a = AlertasDiaService.Cargar(); }
        catch (Exception ex) { Dialogo.Avisar($"Error: {ex.Message}"); return; }

        // 1) Ventas hoy + variación vs misma hora semana pasada
        VentasHoy = Clp(a.VentasHoyTotal);
        VentasCountHoy = a.VentasHoyCount.ToString();
        VentasAntes = Clp(a.VentasSemanaAntes);
        var dif = a.VentasHoyTotal - a.VentasSemanaAntes;
        // With no sales a week ago the percentage is 0 and is left out of the text, avoiding a
        // division by zero. Example: today 150000 vs 100000 gives dif 50000, pct 50, text
        // "+$50.000 (50%)" if N0 groups with dots.
        var pct = a.VentasSemanaAntes > 0 ? dif / a.VentasSemanaAntes * 100 : 0;
        // Only a non-negative difference gets a "+"; a negative one carries its own minus sign
        // from the formatting.
        VentasVar = (dif >= 0 ? "+" : "") + Clp(dif)
            + (a.VentasSemanaAntes > 0 ? $" ({Math.Round(pct, MidpointRounding.AwayFromZero):0}%)" : "");
        // Zero difference counts as positive, so an unchanged day shows green.
        VariacionPositiva = dif >= 0;
        // Set after VariacionPositiva; both change hooks raise the derived flags, so either order
        // ends consistent.
        HayVariacion = true;

        // 2) Deuda vencida
        CxcCount = a.CxcCount.ToString();
        CxcTotal = Clp(a.CxcTotal);
        // Empty customer names show as "-"; an empty list swaps in the celebration message instead
        // of rows.
        CxcTop = a.CxcTop
            .Select(f => new AlertaTopRow(f.Cliente.Length > 0 ? f.Cliente : "-", Clp(f.Adeudado)))
            .ToList();
        CxcVacio = CxcTop.Count == 0 ? "Sin vencidas 🎉" : "";

        // 3) Sin Stock (bajo mínimo)
        SinStockCount = a.SinStockCount.ToString();
        SinStockTotal = Clp(a.SinStockTotal);
        SinStockTop = a.SinStockTop
            .Select(p => new AlertaTopRow(p.Nombre.Length > 0 ? p.Nombre : "-",
                "mín " + p.StockMinimo.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();
        SinStockVacio = SinStockTop.Count == 0 ? "Todo abastecido 🎉" : "";

        // Contadores
        StockBajoCount = a.StockBajoCount.ToString();
        PerdidaCount = a.VendidosPerdidaCount.ToString();
        InactivosCount = a.ClientesInactivosCount.ToString();
        OtCount = a.OtPendientesCount.ToString();
    }

    // Clic en una sección abre su pantalla real.
    [RelayCommand]
    void Abrir(string? destino)
    {
        // Keys must match the screen names the navigation callback knows; unknown or null values,
        // including sales, do nothing.
        var key = destino switch
        {
            "cxc" => "Cuentas por Cobrar (Antigüedad)",
            "stock" => "Stock Bajo Mínimo",
            "margen" => "Margen por Producto",
            "inactivos" => "Clientes Inactivos",
            "ot" => "Órdenes de Trabajo",
            _ => null,
        };
        if (key != null) _irA?.Invoke(key);
    }
}

/// <summary>Total de un proveedor en el mes y su variación vs el mes anterior.</summary>
public class CostoProveedorMes
{
    public string Proveedor { get; init; } = "";
    public double TotalMes { get; set; }
    public double VarAbs { get; set; }
    /// <summary>% vs mes anterior al proveedor; null si no es comparable.</summary>
    public double? VarPct { get; set; }
}

/// <summary>Bloque del mes: todos los proveedores con sus totales y variación + KPIs.</summary>
public class CostosMesDatos
{
    public List<CostoProveedorMes> Proveedores { get; init; } = new();
    public double TotalMes { get; init; }
    /// <summary>% vs el mes anterior; null si no comparable.</summary>
    public double? VarGlobal { get; init; }
}

/// <summary>Fila del evolutivo proveedor×producto con sus 12 meses.</summary>
public class CostoEvolFila
{
    public string Proveedor { get; init; } = "";
    public string Producto { get; init; } = "";
    /// <summary>
    /// Composite key of supplier and product joined by "__"; names containing that separator can
    /// collide.
    /// </summary>
    public string Clave => Proveedor + "__" + Producto;
    /// <summary>null = no compró ese mes.</summary>
    public double?[] Mensual { get; } = new double?[12];
    public double[] MensualTotal { get; } = new double[12];
}

/// <summary>Una fila del top proveedores del mes.</summary>
public class CostoTopItem
{
    public string Proveedor { get; init; } = "";
    public string PctTexto { get; init; } = "";
    public string TotalTexto { get; init; } = "";
}

/// <summary>Fila de la matriz evolutiva ya aplanada: grupo (proveedor)
/// o producto con sus 12 meses pre-formateados.</summary>
public class CostoMatrizFila
{
    /// <summary>
    /// Semi-transparent grey so group rows shade over any theme background.
    /// </summary>
    static readonly Avalonia.Media.IBrush FondoGrupo = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#16808080"));

    static readonly string[] MesesCortos = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    public bool EsGrupo { get; init; }

    /// <summary>Sombreado del grupo vía valor real del Background: UnsetValue deja la
    /// fila de producto sin tocar el Background.</summary>
    public object FondoFila => EsGrupo ? FondoGrupo : Avalonia.AvaloniaProperty.UnsetValue;

    public bool EsProducto => !EsGrupo;
    public bool Abierto { get; init; }
    public bool Cerrado => !Abierto;
    public CostoEvolFila Fila { get; init; } = null!;
    public string Slug { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string NombreCorto { get; init; } = "";
    public string M1 { get; init; } = "";   // ya formateados ("" si no compró ese mes)
    public string M2 { get; init; } = "";
    public string M3 { get; init; } = "";
    public string M4 { get; init; } = "";
    public string M5 { get; init; } = "";
    public string M6 { get; init; } = "";
    public string M7 { get; init; } = "";
    public string M8 { get; init; } = "";
    public string M9 { get; init; } = "";
    public string M10 { get; init; } = "";
    public string M11 { get; init; } = "";
    public string M12 { get; init; } = "";

    /// <summary>Los 12 meses como celdas (nombre + valor, "—" si vacío).</summary>
    public List<CostoMesCelda> Meses => new[] { M1, M2, M3, M4, M5, M6, M7, M8, M9, M10, M11, M12 }
        .Select((valor, i) => new CostoMesCelda(MesesCortos[i], valor.Length == 0 ? "—" : valor, valor.Length > 0))
        .ToList();
}
