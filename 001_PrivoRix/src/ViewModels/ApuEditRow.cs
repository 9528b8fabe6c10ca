/*
 * Models one input line of an APU under edit. Quantity and unit cost are kept as the raw text the
 * user types, and numeric values and a formatted total are derived from that text on every read.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un insumo del APU en edición: tipo, descripción, unidad, cantidad y costo unitario.</summary>
public partial class ApuEditRow : ObservableObject
{
    public long? ProductoId { get; init; }
    public List<string> TiposNombres { get; init; } = new();

    [ObservableProperty] private string _tipo = "Materiales";
    [ObservableProperty] private string _descripcion = "";
    [ObservableProperty] private string _unidad = "";
    [ObservableProperty] private string _cantidadTxt = "1";
    [ObservableProperty] private string _costoTxt = "0";

    /// <summary>
    /// The total depends on both text fields, so a change to either must raise TotalTxt's
    /// notification, or the displayed total would stay stale.
    /// </summary>
    partial void OnCantidadTxtChanged(string value) => OnPropertyChanged(nameof(TotalTxt));
    partial void OnCostoTxtChanged(string value) => OnPropertyChanged(nameof(TotalTxt));

    /// <summary>
    /// Text that InvComun.LeerNumero cannot parse counts as 0. For example, quantity "abc" with
    /// cost "1500" gives a total of zero.
    /// </summary>
    public double Cantidad => InvComun.LeerNumero(CantidadTxt, out var c) ? c : 0;
    public double Costo => InvComun.LeerNumero(CostoTxt, out var c) ? c : 0;
    public string TotalTxt => "$" + InvComun.N0(Cantidad * Costo);
}
