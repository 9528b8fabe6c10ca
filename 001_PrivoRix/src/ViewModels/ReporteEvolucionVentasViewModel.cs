using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>Un periodo (columna) sobre el que se compara cuánto se vendió.</summary>
public partial class PeriodoEvolucion : ObservableObject
{
    /// <summary>Clave del periodo.</summary>
    public string Clave { get; init; } = "";
    /// <summary>Texto de la cabecera.</summary>
    public string Etiqueta { get; init; } = "";
    /// <summary>
    /// This is observable so that showing or hiding a period notifies the view.
    /// </summary>
    [ObservableProperty] private bool _activo = true;
}

/// <summary>Un producto con sus cantidades vendidas en cada periodo.</summary>
public class ProductoEvolucion
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>1 si lleva control de stock.</summary>
    public int Inventariable { get; init; }
    /// <summary>Cantidad vendida por periodo (clave = <see cref="PeriodoEvolucion.Clave"/>).</summary>
    public Dictionary<string, double> Cantidades { get; } = new();

    /// <summary>
    /// A period with no entry counts as 0 sold.
    /// </summary>
    public double En(string periodo) => Cantidades.TryGetValue(periodo, out var q) ? q : 0;
}

/// <summary>
/// Una celda de la grilla de evolución: la cantidad vendida en un periodo.
/// </summary>
/// <param name="Periodo">Encabezado de la columna.</param>
/// <param name="Valor">Unidades vendidas, ya formateadas. Vacío si no hay valor para el periodo.</param>
/// <param name="Activo">Si el periodo está visible.</param>
public record EvolucionCelda(string Periodo, string Valor, bool Activo);

/// <summary>Una fila de la vista Evolución: un producto con sus cantidades por periodo.</summary>
public class EvolucionRow
{
    public ProductoEvolucion Producto { get; init; } = new();
    /// <summary>Cantidad vendida en cada periodo, en el orden mostrado.</summary>
    public List<double> Valores { get; init; } = new();
    /// <summary>Cada periodo junto a su cantidad y si está visible, porque la grilla
    /// las pinta celda a celda.</summary>
    public List<EvolucionCelda> Celdas => Periodos
        .Select((p, i) => new EvolucionCelda(p.Etiqueta, i < Valores.Count ? ReporteEvolucionVentasViewModel.Qty(Valores[i]) : "", p.Activo))
        .ToList();

    /// <summary>Cantidades ya formateadas, en el mismo orden que los periodos.</summary>
    public List<string> ValoresTexto => Valores.Select(ReporteEvolucionVentasViewModel.Qty).ToList();
    /// <summary>Periodos de la grilla, en el orden mostrado.</summary>
    public IReadOnlyList<PeriodoEvolucion> Periodos { get; init; } = Array.Empty<PeriodoEvolucion>();
    public string Nombre => Producto.Nombre;
    /// <summary>Variación del último periodo visible respecto del primero, en %.
    /// Null cuando no es calculable.</summary>
    public double? Variacion { get; init; }
    /// <summary>1, 0 ó -1 según el último periodo sea mayor, igual o menor que el primero.</summary>
    public int SignoVariacion { get; init; }
    /// <summary>Orden de la columna: sin comparación, siempre alto (primero al ordenar desc).</summary>
    public double VariacionOrden => Variacion ?? 1e12;

    /// <summary>
    /// With no Variacion the text shows "↑ ∞", and the sign is ignored.
    /// </summary>
    public string VariacionTexto => Variacion.HasValue
        ? (SignoVariacion > 0 ? "↑ " : SignoVariacion < 0 ? "↓ " : "")
          + Variacion.Value.ToString("0.00", InvComun.Cl) + "%"
        : "↑ ∞";
    /// <summary>1, 0 ó -1: dirección de la tendencia en los periodos visibles.</summary>
    public int Tendencia { get; init; }
    public string TendenciaTexto => Tendencia > 0 ? "↗ Positiva" : Tendencia < 0 ? "↘ Negativa" : "— Neutra";
    public string TendenciaNombre => Tendencia > 0 ? "Positiva" : Tendencia < 0 ? "Negativa" : "Neutra";
}

/// <summary>
/// Una recomendación de compra: un producto en un periodo, con su promedio vendido.
/// </summary>
public class RecomendacionRow
{
    public string Producto { get; init; } = "";
    public string Periodo { get; init; } = "";
    public double Promedio { get; init; }
    public string PromedioTexto => ReporteEvolucionVentasViewModel.Qty(Promedio);
}
