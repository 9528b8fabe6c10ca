using System;
using System.Linq;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Renglones de las ventanas de inventario de solo lectura: las cantidades con el formato de
/// es-CL y "—" cuando no hay nada. Los calcula <see cref="InventarioIndustriaService"/>; las
/// vistas los muestran sin más.
/// </summary>
public class DisponibleRow
{
    public InventarioIndustriaService.Disponible D { get; init; } = null!;

    /// <summary>
    /// Zero shows as "—" so empty columns do not fill with zeros; Fisico and Libre always show a
    /// number, even 0.
    /// </summary>
    private string Q(double v) => v != 0 ? v.ToString("#,##0.###", InvComun.Cl) : "—";

    public string Codigo => D.Codigo;
    public string Nombre => D.Nombre;
    public string Unidad => D.Unidad;
    public string Fisico => D.Fisico.ToString("#,##0.###", InvComun.Cl);
    /// <summary>Lo reservado en órdenes.</summary>
    public string Reservado => Q(D.ReservadoOrdenes);
    public string PorEntregar => Q(D.PorEntregar);
    public string Retenido => Q(D.Retenido);
    public string Libre => D.Libre.ToString("#,##0.###", InvComun.Cl);
    /// <summary>
    /// Red for a shortfall with no order placed; green only when the stock is neither committed nor
    /// below the minimum; amber otherwise.
    /// </summary>
    public IBrush LibreFg => D.FaltaSinPedir ? Paleta.Rojo : (!D.Comprometido && !D.BajoMinimo) ? Paleta.Verde : Paleta.Ambar;
    public string EnCamino => Q(D.EnCamino);
    public string Minimo => Q(D.Minimo);

    // Semáforo de cobertura, de lo más apremiante a lo más tranquilo.
    public string EstadoTxt => D.FaltaSinPedir ? "Falta y no está pedido" : D.CubiertoEnCamino ? "Falta, ya viene en camino"
                               : D.BajoMinimo ? "Bajo el mínimo" : D.ConReservas ? "Con reservas" : "Libre";
    /// <summary>
    /// The color follows the same order as EstadoTxt, so text and color always match.
    /// </summary>
    public IBrush EstadoFg => D.FaltaSinPedir ? Paleta.Rojo : (D.CubiertoEnCamino || D.BajoMinimo) ? Paleta.Ambar : D.ConReservas ? Paleta.Azul : Paleta.Gris;

    /// <summary>Lo que está pegado al número, apretado en una sola línea.</summary>
    public string Detalle => string.Join(" · ", D.Detalle.Take(4))
        + (D.Detalle.Count > 4 ? $" · y {D.Detalle.Count - 4} más" : "");
}

/// <summary>
/// Una fila del cuadro Sugerencia de reposición, solo para mirar.
/// </summary>
public class SugerenciaReposicionRow
{
    public AbastecimientoService.Sugerencia S { get; init; } = null!;
    private static string Q(double v) => v.ToString("#,##0.##", InvComun.Cl);

    public string Codigo => S.Codigo;
    public string Nombre => S.Nombre;
    public string Unidad => S.Unidad;
    public string Stock => Q(S.Stock);
    /// <summary>El consumo por día.</summary>
    public string Consumo => Q(S.ConsumoDiario) + " /día";
    /// <summary>
    /// A known lead time shows "(por defecto)" when it comes from the default value rather than
    /// from actual orders.
    /// </summary>
    public string Plazo => S.SeFabrica ? "se fabrica" : $"{S.PlazoDias:0.#} días" + (S.PlazoAprendido ? "" : " (por defecto)");
    /// <summary>Lo que está detrás del plazo: lo que demoró de verdad, o que no hay nada contra qué medirlo y sigue la cifra por defecto.</summary>
    public string PlazoAyuda => S.Proveedor.Length <= 0 ? "Sin proveedor conocido"
        : S.PlazoAprendido ? "Lo que de verdad demora " + S.Proveedor + " (sus órdenes de compra)"
        : S.Proveedor + " aún no tiene órdenes recibidas: se usa el plazo por defecto";
    public string Seguridad => Q(S.Seguridad);
    public string PuntoPedido => Q(S.PuntoPedido);
    public string Minimo => S.MinimoActual > 0 ? Q(S.MinimoActual) : "—";
    public IBrush MinimoFg => S.MinimoActual <= 0 ? Paleta.Gris
        : Math.Abs(S.MinimoActual - S.PuntoPedido) / Math.Max(1, S.PuntoPedido) > 0.3 ? Paleta.Ambar : Paleta.Verde;
    public string Economica => S.Economica is { } q ? Q(q) : "—";

    /// <summary>
    /// When there is no need to order now, the coverage days are shown if known, or nothing.
    /// </summary>
    public string EstadoTxt => !S.PedirYa ? (S.DiasCobertura is { } d ? $"alcanza {d:0} días" : "")
        : S.SeFabrica ? "Fabricar ya" : "Pedir ya";
    public IBrush EstadoFg => S.PedirYa ? Paleta.Rojo : Paleta.Gris;
}

/// <summary>Un ítem de la curva ABC con su clase y sus colores.</summary>
public class ItemInventarioRow
{
    public InventarioIndustriaService.Item I { get; init; } = null!;

    private static string N(double? v, string f = "0.#") => v is { } x ? x.ToString(f, InvComun.Cl) : "—";

    public string Codigo => I.Codigo;
    public string Nombre => I.Nombre;
    public string Unidad => I.Unidad;
    public string Consumo => I.Consumo.ToString("#,##0.###", InvComun.Cl);
    public string Valor => "$" + InvComun.N0(I.Valor);
    /// <summary>
    /// A '-' class means the item has no ABC class, so neither the class nor the cumulative share
    /// is shown.
    /// </summary>
    public string Acumulado => I.Clase != '-' ? $"{I.PctAcumulado * 100:0.#} %" : "—";
    public string Clase => I.Clase != '-' ? I.Clase.ToString() : "—";
    public IBrush ClaseFondo => I.Clase switch
    {
        'A' => Paleta.RellenoRojo,
        'B' => Paleta.RellenoAmbar,
        'C' => Paleta.RellenoVerde,
        _ => Paleta.Gris,
    };

    // La foto de hoy, aparte del consumo del rango.
    public string Stock => I.StockHoy.ToString("#,##0.###", InvComun.Cl);
    public string ValorStock => "$" + InvComun.N0(I.ValorStock);
    /// <summary>"12 veces/año", o "sin movimiento".</summary>
    public string Rotacion => I.SinMovimiento ? "sin movimiento"
        : I.RotacionAnual is { } r ? r.ToString(r < 10 ? "0.#" : "0", InvComun.Cl) + " veces/año" : "—";
    public string DiasInventario => N(I.DiasInventario, "0") is var d && d != "—" ? d + " días" : "—";
    public string Cobertura => I.Cobertura is { } c
        ? (c > 999 ? "más de 999 días" : $"{c:0} días")
        : (I.SinMovimiento ? "no se usa" : "—");
    public IBrush CoberturaFg => I.SinMovimiento ? Paleta.Rojo
        : I.Cobertura is not { } c ? Paleta.Gris
        : c < 7 ? Paleta.Rojo : c > 180 ? Paleta.Ambar : Paleta.Verde;
}
