using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>Fila del comparativo anual: un mes y sus montos en tres años.</summary>
public class ComparativoAnualRow
{
    public string Mes { get; init; } = "";
    public string Anio1 { get; init; } = "";
    public string Anio2 { get; init; } = "";
    public string Anio3 { get; init; } = "";
    public bool EsTotal { get; init; }
    /// <summary>
    /// Total rows are drawn in bold, and the view binds the weight directly.
    /// </summary>
    public FontWeight Peso => EsTotal ? FontWeight.Bold : FontWeight.Normal;
}

/// <summary>Fila de compras por años: año + total, y al final los totales por categoría del rango.</summary>
public class TotalAnualRow
{
    /// <summary>Nombre del año, o de la categoría en la franja de totales.</summary>
    public string Nombre { get; init; } = "";
    /// <summary>Compras del año, o el total de la categoría en el rango.</summary>
    public string Total { get; init; } = "";
    /// <summary>
    /// A true value marks the rows of the closing band. That band holds the category totals of the
    /// range rather than a year.
    /// </summary>
    public bool EsTotal { get; init; }
    public FontWeight Peso => EsTotal ? FontWeight.Bold : FontWeight.Normal;
}
