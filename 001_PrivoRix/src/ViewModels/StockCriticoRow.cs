/*
 * Formats one critical-stock product from S for a table. The shortfall is coloured red when stock
 * is zero or negative, and amber otherwise.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un producto con stock crítico y su color.</summary>
public class StockCriticoRow
{
    public TerrenoService.StockCritico S { get; init; } = null!;
    public string Codigo => S.Codigo;
    public string Producto => S.Producto;
    public double Stock => S.Stock;
    public string StockTxt => TerrenoComun.Cant(S.Stock) + (S.Unidad.Length > 0 ? " " + S.Unidad : "");
    public double Minimo => S.Minimo;
    public string MinimoTxt => TerrenoComun.Cant(S.Minimo);
    public double Falta => S.Falta;
    /// <summary>
    /// A shortfall of zero or less shows as "en el límite" instead of a number.
    /// </summary>
    public string FaltaTxt => S.Falta > 0 ? TerrenoComun.Cant(S.Falta) : "en el límite";

    public IBrush FaltaFg => S.Stock <= 0 ? Paleta.Rojo : Paleta.Ambar;
}
