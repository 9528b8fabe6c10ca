/*
 * Three display rows for binding to views, each wrapping one BodegaService record set through an
 * init property and turning its numbers into formatted text and brushes. The stock summary row,
 * the location map row and the picking row only read their record, so they reflect its current
 * values on every access.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del resumen <c>Stock ↔ ubicaciones</c>.</summary>
public class ProductoBodegaRow
{
    /// <summary>
    /// Must be set in the object initializer; otherwise every derived property throws on access.
    /// </summary>
    public BodegaService.ProductoBodega P { get; init; } = null!;
    /// <summary>
    /// Groups thousands and keeps up to three decimals without trailing zeros, so 5.0 shows as "5".
    /// </summary>
    private static string Q(double v) => v.ToString("#,##0.###", InvComun.Cl);

    public string Codigo   => P.Codigo;
    public string Nombre   => P.Nombre;
    public string Unidad   => P.Unidad;
    public string Fisico   => Q(P.Fisico);
    public string Ubicado  => Q(P.Ubicado);
    public string SinUbicar => P.SinUbicar > 0 ? Q(P.SinUbicar) : "—";
    public Avalonia.Media.IBrush SinUbicarFg =>
        P.SinUbicar > 0 ? Paleta.Ambar : Paleta.Gris;
    public string DeMas    => P.DeMas > 0 ? Q(P.DeMas) : "";
    /// <summary>
    /// Lets the view hide the surplus column, since DeMas is blank when not positive.
    /// </summary>
    public bool HayDeMas   => P.DeMas > 0;

    /// <summary>Dónde está guardado, p. ej. <c>A-1: 5 · A-2: 3</c>.</summary>
    public string Donde => P.Ubicaciones.Count == 0
        ? "—"
        : string.Join(" · ", P.Ubicaciones.Select(u => u.Codigo + ": " + Q(u.Cantidad)));
}

/// <summary>Una fila del mapa de ubicaciones.</summary>
public class UbicacionRow
{
    public BodegaService.Ubicacion U { get; init; } = null!;

    public string Codigo    => U.Codigo;
    public string Zona      => U.Zona.Length > 0 ? U.Zona : "—";
    public string Contenido => U.Productos == 0
        ? "vacía"
        : $"{U.Productos} producto(s) · {U.Unidades.ToString("#,##0.##", InvComun.Cl)} unidades";
    public Avalonia.Media.IBrush ContenidoFg =>
        U.Productos == 0 ? Paleta.Gris : Paleta.Azul;
    public string Estado    => U.Activo ? "" : "inactiva";
}

/// <summary>Una línea de <c>Retiro</c>: anaquel y pasillo.</summary>
public class RetiroRow
{
    public BodegaService.LineaRetiro L { get; init; } = null!;
    private static string Q(double v) => v.ToString("#,##0.###", InvComun.Cl);

    public string Nombre      => L.Nombre;
    /// <summary>
    /// Trim drops the trailing space when Unidad is empty.
    /// </summary>
    public string Necesario   => (Q(L.Necesario) + " " + L.Unidad).Trim();
    /// <summary>Dónde está, p. ej. <c>A-1: 5 · B-1: 2</c>.</summary>
    public string Desde       => L.Desde.Count == 0
        ? "no está ubicado"
        : string.Join(" · ", L.Desde.Select(d => d.Donde.Codigo + ": " + Q(d.Retirar)));
    /// <summary>Lo que no alcanza: no está ubicado o no hay stock.</summary>
    public string Falta       => L.Falta > 0 ? "faltan " + Q(L.Falta) + " (sin ubicar o sin stock)" : "";
    /// <summary>
    /// True with any source location, even when Falta is still positive.
    /// </summary>
    public bool PuedeRetirar  => L.Desde.Count > 0;
}
