using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila editable del Libro del día (Ventas del día del sistema legacy).
/// Las filas manuales pueden editarse (concepto y monto).
/// </summary>
public partial class MovDiaRow : ObservableObject
{
    public long Id { get; init; }
    public long VentaId { get; init; }
    public string FechaVenta { get; init; } = "";
    public string FechaPago { get; init; } = "";
    public bool EsManual { get; init; }
    public bool EsIngreso { get; init; }
    public bool VentaAnterior { get; init; }
    public string Medio { get; init; } = "";

    [ObservableProperty] private string _detalle = "";
    [ObservableProperty] private double _monto;

    /// <summary>Evita guardar en cascada al cargar datos.</summary>
    public bool Cargando { get; set; }
    /// <summary>
    /// Receives the edited row itself. A null callback makes edits local only.
    /// </summary>
    public Action<MovDiaRow>? AlEditar { get; set; }

    /// <summary>
    /// Only manual entries that are not income are negated, so a manual expense with Monto 1500
    /// yields -1500. Rows from sales keep Monto's own sign.
    /// </summary>
    public double MontoConSigno => EsManual && !EsIngreso ? -Monto : Monto;
    /// <summary>
    /// The sign is written apart and the absolute value is rounded to whole pesos with es-CL
    /// grouping, so -1234.6 shows as "-$1.235". Math.Round uses banker's rounding, so 2.5 becomes
    /// 2.
    /// </summary>
    public string MontoTexto => (MontoConSigno < 0 ? "-$" : "$") +
        Math.Round(Math.Abs(MontoConSigno)).ToString("N0", new CultureInfo("es-CL"));
    public bool EsNegativo => MontoConSigno < 0;

    partial void OnDetalleChanged(string value) { if (!Cargando) AlEditar?.Invoke(this); }
    /// <summary>
    /// MontoTexto, MontoConSigno and EsNegativo are computed from Monto and have no fields, so the
    /// view only refreshes them through these notifications. Detalle feeds none of them.
    /// </summary>
    partial void OnMontoChanged(double value)
    {
        OnPropertyChanged(nameof(MontoTexto));
        OnPropertyChanged(nameof(MontoConSigno));
        OnPropertyChanged(nameof(EsNegativo));
        // Set Cargando to true before filling Detalle and Monto during a load, or each assignment
        // fires AlEditar and saves the row again.
        if (!Cargando) AlEditar?.Invoke(this);
    }
}

/// <summary>
/// Fila de una planilla "Por rango": un ítem, opcionalmente en negrita, y su
/// cifra de texto ya formateada.
/// </summary>
public class LineaRow
{
    public bool Negrita { get; init; }
    public string Item { get; init; } = "";
    public string Cifra { get; init; } = "";
}

/// <summary>
/// Fila del detalle por día de "Ventas por rango": cifras de ventas y de
/// Libro del día lado a lado.
/// </summary>
public class RangoDiaRow
{
    public string Dia { get; init; } = "";
    public string Recaudado { get; init; } = "";
    public string Efectivo { get; init; } = "";
    public string Cobros { get; init; } = "";
}

/// <summary>
/// Fila del detalle por usuario de "Ventas por rango".
/// </summary>
public class RangoUsuarioRow
{
    public string Usuario { get; init; } = "";
    public string Recaudado { get; init; } = "";
    public string Cobros { get; init; } = "";
}

/// <summary>Fila del historial de cierres de caja (Arqueos anteriores).</summary>
public class CierreRow
{
    public long Id { get; init; }
    public DateTime FechaApertura { get; init; }
    public string Apertura { get; init; } = "";
    public string Cierre { get; init; } = "";
    public string Usuario { get; init; } = "";
    public long UsuarioId { get; init; }
    public string Ventas { get; init; } = "";
    public string Efectivo { get; init; } = "";
    public string Tarjetas { get; init; } = "";
    public string Transferencias { get; init; } = "";
    public string Cheques { get; init; } = "";
    public string MontoInicial { get; init; } = "";
    public string Ingresos { get; init; } = "";
    public string Egresos { get; init; } = "";
    public string Esperado { get; init; } = "";
    public string Contado { get; init; } = "";
    public string Diferencia { get; init; } = "";
    /// <summary>Estado del arqueo.</summary>
    public string EstadoArqueo { get; init; } = "";
    /// <summary>
    /// Gray is used unless a brush is supplied for the difference.
    /// </summary>
    public IBrush PincelDiferencia { get; init; } = Brushes.Gray;
}
