/*
 * Row types for an accounting screen: LineaAsientoRow formats one journal line, showing entry
 * number, date and gloss only on an entry's first line, and CuentaContableRow holds an account
 * whose code and name can be edited.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Libro diario: una fila por línea, con su asiento como referencia.
public sealed class LineaAsientoRow
{
    public AsientosProduccionService.Linea L { get; init; } = null!;
    public bool PrimeraDelAsiento { get; init; }
    public string Asiento => PrimeraDelAsiento ? L.Asiento.ToString() : "";
    public string Fecha => PrimeraDelAsiento ? L.Fecha.ToString("dd-MM-yyyy") : "";
    public string Glosa => PrimeraDelAsiento ? L.Glosa : "";
    public string Cuenta => L.Cuenta;
    public string NombreCuenta => L.NombreCuenta;
    /// <summary>
    /// Amounts of zero or less show blank, so each line shows only its positive side.
    /// </summary>
    public string Debe => L.Debe > 0 ? "$" + InvComun.N0(L.Debe) : "";
    public string Haber => L.Haber > 0 ? "$" + InvComun.N0(L.Haber) : "";
    // Se manda el haber a la derecha para que se lea como contabilidad.
    public Avalonia.Thickness Margen => L.Haber > 0 ? new Avalonia.Thickness(24, 0, 0, 0) : new Avalonia.Thickness();
    /// <summary>
    /// An 8-unit top gap appears only on an entry's first line, which visually groups each entry's
    /// lines.
    /// </summary>
    public Avalonia.Thickness Separacion => PrimeraDelAsiento ? new Avalonia.Thickness(0, 8, 0, 0) : new Avalonia.Thickness();
}

public partial class CuentaContableRow : ObservableObject
{
    public string Clave { get; init; } = "";
    /// <summary>
    /// Code and name raise change notifications so edits reach the view, while Clave and Concepto
    /// are set once at creation.
    /// </summary>
    [ObservableProperty] private string _codigo = "";
    [ObservableProperty] private string _nombre = "";
    public string Concepto { get; init; } = "";
}
