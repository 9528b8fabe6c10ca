/*
 * Display rows for recipes and subproducts. RecetaRow holds fixed recipe data and derives its
 * price, cost, margin, status and yield texts and colours from it. SubproductoRow keeps an
 * editable quantity text and re-announces the parsed Cantidad on every edit.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

public class RecetaRow
{
    public long Id { get; init; }
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Producto { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Rinde { get; init; } = 1;
    public int NumInsumos { get; init; }
    public double CostoUnidad { get; init; }
    public double PrecioNeto { get; init; }
    public string Notas { get; init; } = "";
    public string CostoTxt => "$" + InvComun.N0(CostoUnidad);
    public string PrecioTxt => PrecioNeto > 0 ? "$" + InvComun.N0(PrecioNeto) : "—";
    /// <summary>
    /// With PrecioNeto 1000 and CostoUnidad 750, the margin is 250, or 25%. It is 0 when there is
    /// no price, which avoids dividing by zero.
    /// </summary>
    public double MargenPct => PrecioNeto > 0 ? (PrecioNeto - CostoUnidad) / PrecioNeto * 100 : 0;
    public string MargenTxt => PrecioNeto > 0
        ? $"${InvComun.N0(PrecioNeto - CostoUnidad)} ({MargenPct:0.#}%)"
        : "sin precio";
    /// <summary>
    /// Grey when there is no price, red when cost exceeds price, and green otherwise, including a
    /// margin of exactly zero.
    /// </summary>
    public IBrush MargenFg => PrecioNeto <= 0 ? Paleta.Gris
        : (PrecioNeto - CostoUnidad < 0 ? Paleta.Rojo : Paleta.Verde);

    public bool Activa { get; init; }
    public string Estado => Activa ? "ACTIVA" : "INACTIVA";
    public IBrush EstadoFg => Activa ? Paleta.Verde : Paleta.Gris;
    public IBrush EstadoBg => Activa ? Paleta.FondoVerde : Paleta.FondoGris;
    public string TextoAlternar => Activa ? "Desactivar" : "Activar";
    public bool ConArbol { get; init; }

    /// <summary>
    /// A Rinde within 0.00001 of 1 counts as one unit. Rinde 3 with an empty Unidad gives "rinde
    /// 3", because TrimEnd drops the trailing space.
    /// </summary>
    public string UnidadTexto => Math.Abs(Rinde - 1) < 0.00001
        ? (Unidad.Length == 0 ? "por 1 unidad" : "por 1 " + Unidad)
        : ("rinde " + Rinde.ToString("0.###", InvComun.Cl) + " " + Unidad).TrimEnd();
}

public partial class SubproductoRow : ObservableObject
{
    public long ProductoId { get; init; }
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double ValorUnit { get; init; }
    [ObservableProperty] private string _cantidadTxt = "";
    /// <summary>
    /// Text that cannot be parsed, or that is zero or negative, yields 0.
    /// </summary>
    public double Cantidad => InvComun.LeerNumero(CantidadTxt, out var v) && v > 0 ? v : 0;
    public string ValorTxt => "$" + InvComun.N0(ValorUnit) + " c/u";
    partial void OnCantidadTxtChanged(string value) => OnPropertyChanged(nameof(Cantidad));
}
