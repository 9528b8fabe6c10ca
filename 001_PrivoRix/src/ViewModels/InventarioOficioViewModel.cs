/*
 * Holds the row types that the inventory screen's grids bind to. PiezaEditRow and DespieceEditRow
 * keep what the user typed as text and expose numbers parsed through InvComun.LeerNumero, with 0
 * when parsing fails. DespieceEditRow also binds a material chosen from its own Materiales list.
 * MaterialRow and RetazoRow wrap CorteService records read-only and format their measurements with
 * CorteService.Mm.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class PiezaEditRow : ObservableObject
{
    [ObservableProperty] private string _etiqueta = "";
    [ObservableProperty] private string _largoTxt = "", _anchoTxt = "", _cantidadTxt = "1";
    public double Largo => InvComun.LeerNumero(LargoTxt, out var v) ? v : 0;
    public double Ancho => InvComun.LeerNumero(AnchoTxt, out var v) ? v : 0;
    /// <summary>
    /// A quantity must be positive and is rounded to a whole number: a parsed 2.6 gives 3, and 2.5
    /// gives 2 under Math.Round's default to-even rounding.
    /// </summary>
    public int Cantidad => InvComun.LeerNumero(CantidadTxt, out var v) && v > 0 ? (int)Math.Round(v) : 0;
}

public partial class DespieceEditRow : ObservableObject
{
    public List<ComboItem> Materiales { get; init; } = new();
    [ObservableProperty] private ComboItem? _material;
    [ObservableProperty] private string _etiqueta = "";
    [ObservableProperty] private string _largoTxt = "", _anchoTxt = "", _cantidadTxt = "1";
    public double Largo => InvComun.LeerNumero(LargoTxt, out var v) ? v : 0;
    public double Ancho => InvComun.LeerNumero(AnchoTxt, out var v) ? v : 0;
    public int Cantidad => InvComun.LeerNumero(CantidadTxt, out var v) && v > 0 ? (int)Math.Round(v) : 0;
}

/// <summary>Fila de la tabla de materiales (solo lectura).</summary>
public class MaterialRow
{
    public CorteService.Material M { get; init; } = null!;
    public string Nombre => M.Nombre;
    public string Tipo => M.EsBarra ? "Barra" : "Plancha";
    public string Medidas => M.EsBarra ? CorteService.Mm(M.Largo) : $"{CorteService.Mm(M.Largo)} × {CorteService.Mm(M.Ancho)}";
    public string Corte => CorteService.Mm(M.Kerf);
    public string RetazoMin => CorteService.Mm(M.RetazoMin);
    public string Giro => M.EsBarra ? "—" : (M.Rotar ? "Sí" : "No (veta)");
}

/// <summary>Fila de la tabla de retazos en stock (solo lectura).</summary>
public class RetazoRow
{
    public CorteService.Retazo R { get; init; } = null!;
    public string Material => R.Material;
    /// <summary>
    /// A positive width marks a sheet offcut shown as length × width, otherwise only the length is
    /// shown.
    /// </summary>
    public string Medida => R.Ancho > 0 ? $"{CorteService.Mm(R.Largo)} × {CorteService.Mm(R.Ancho)}" : CorteService.Mm(R.Largo);
    public string Origen => R.Origen;
    /// <summary>
    /// A date that doesn't parse is shown exactly as stored.
    /// </summary>
    public string Fecha => DateTime.TryParse(R.Fecha, out var f) ? f.ToString("dd-MM-yyyy") : R.Fecha;
}
