/*
 * Row wrappers format overhead concepts and per-order results from IndirectosService for display,
 * computing each string from the wrapped records on every read.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class ConceptoIndirectoRow
{
    public IndirectosService.Concepto C { get; init; } = null!;
    public IndirectosService.Tasa? T { get; init; }
    public string Nombre => C.Nombre;
    public string Mensual => "$" + InvComun.N0(C.MontoMensual) + " al mes";
    public string Base => C.BaseTxt;
    /// <summary>
    /// Inactive concepts read inactivo, and active ones without a rate read sin base en el período.
    /// A COSTO_DIRECTO rate is a fraction shown as a percent, so 0.125 shows 12.5 %. Other bases
    /// show an amount per the unit name held third in the matching Bases entry.
    /// </summary>
    public string TasaTxt => C.Activo
        ? (T?.PorUnidad is not { } px ? "sin base en el período"
           : C.Base == "COSTO_DIRECTO"
               ? $"{px * 100:0.#} % del costo directo"
               : "$" + InvComun.N0(px) + " por "
                 + IndirectosService.Bases.First(b => b.Item1 == C.Base).Item3)
        : "inactivo";
    public Avalonia.Media.IBrush TasaFg => C.Activo && T?.PorUnidad is null ? Paleta.Ambar : Paleta.Gris;
}

public class OrdenIndirectoRow
{
    public IndirectosService.OrdenResultado O { get; init; } = null!;
    public string Orden => $"N° {O.C.Numero}";
    public string Cliente => O.C.Cliente;
    public string Venta => "$" + InvComun.N0(O.C.Valor);
    public string Directo => "$" + InvComun.N0(O.C.Total);
    /// <summary>
    /// Negative amounts put the minus sign before the dollar and format the absolute value.
    /// </summary>
    public string Contribucion => (O.Contribucion < 0 ? "−$" : "$") + InvComun.N0(System.Math.Abs(O.Contribucion))
        + (O.ContribucionPct is { } p ? $" ({p:0} %)" : "");
    public string Indirectos => "$" + InvComun.N0(O.Indirectos);
    public string Resultado => (O.Resultado < 0 ? "−$" : "$") + InvComun.N0(System.Math.Abs(O.Resultado));
    public Avalonia.Media.IBrush ResultadoFg => O.Resultado < 0 ? Paleta.Rojo : Paleta.Verde;
}
