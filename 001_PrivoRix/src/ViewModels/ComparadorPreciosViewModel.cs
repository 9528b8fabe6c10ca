using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del panel de sugerencias, con el estado de "activa" ajustable con controles de la propia fila.</summary>
public partial class SugerenciaComparadorRow : ObservableObject
{
    /// <summary>
    /// Observable so toggling it from the row's own controls refreshes the binding.
    /// </summary>
    [ObservableProperty] private bool _activa;

    /// <summary>
    /// Defaults to an empty SugerenciaComparador so the pass-through properties below never read
    /// from null.
    /// </summary>
    public SugerenciaComparador Dato { get; init; } = new();
    public bool EsProducto => Dato.EsProducto;
    /// <summary>
    /// Always the negation of EsProducto: a suggestion is either a product or a search in invoice
    /// text, never both.
    /// </summary>
    public bool EnFacturas => !Dato.EsProducto;
    public string Texto => Dato.Texto;
    public string Codigo => Dato.Codigo;
    /// <summary>
    /// True only for product suggestions with a non-empty code, so invoice text suggestions never
    /// show a code even when Codigo holds one.
    /// </summary>
    public bool TieneCodigo => Dato.EsProducto && Dato.Codigo.Length > 0;
}

/// <summary>Fila de la tabla del ranking de mejores proveedores. Los datos vienen ya formateados desde el servicio.</summary>
public class ProveedorComparadorRow
{
    public string Nombre { get; init; } = "";
    public string SubLinea { get; init; } = "";
    public string UltimoPrecio { get; init; } = "";
    public string UltimaCompra { get; init; } = "";
    public string HaceDias { get; init; } = "";
    public string MasBarato { get; init; } = "";
    public string MasCaro { get; init; } = "";
    public string Promedio { get; init; } = "";
    public string Compras { get; init; } = "";
    /// <summary>Diferencia del precio del proveedor respecto al promedio, con signo (en € y en %).</summary>
    public string Diferencia { get; init; } = "";
    public string DiferenciaPct { get; init; } = "";

    public bool EsMejor { get; init; }
    /// <summary>
    /// Negated copy of EsMejor so the view can bind the opposite state without a converter.
    /// </summary>
    public bool NoEsMejor => !EsMejor;
    /// <summary>Sus precios constan en compras por descripción, no por código de producto.</summary>
    public bool PorDescripcion { get; init; }
    public bool Antiguo { get; init; }

    /// <summary>Anchura de la barrita comparativa del precio medio frente a los demás.</summary>
    public double BarraAncho { get; init; }
}

/// <summary>Una línea del histórico expandible de abajo del comparador. Lleva también los valores en número (y la fecha
/// en orden ISO) para que el grid pueda ordenarlos de verdad sin tener que revolver el texto formateado.</summary>
public class HistorialComparadorRow
{
    /// <summary>Fecha mostrada por la interfaz.</summary>
    public string Fecha { get; init; } = "";
    /// <summary>Fecha en formato sortable para el orden del grid.</summary>
    public string FechaOrden { get; init; } = "";
    public string Proveedor { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Documento { get; init; } = "";
    public string Cantidad { get; init; } = "";
    public string PrecioUnit { get; init; } = "";
    public string TotalLinea { get; init; } = "";

    /// <summary>
    /// Numeric twins of the formatted columns; sort by these, since the text form would compare
    /// digit by digit.
    /// </summary>
    public double CantidadNum { get; init; }
    public double PrecioUnitNum { get; init; }
    public double TotalLineaNum { get; init; }

    public bool InsigniaProducto { get; init; }
    public bool InsigniaPorDescripcion { get; init; }
}
