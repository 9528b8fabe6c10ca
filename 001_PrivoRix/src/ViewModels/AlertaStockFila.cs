/*
 * Wraps a stock alert as a display row, showing "-" for an empty name or code and building a
 * detail line from stock, unit, alert type and threshold.
 */
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de la Alerta de stock — nombre/código/detalle, y
/// si es clickable para abrir su ficha completa.</summary>
public class AlertaStockFila
{
    public AlertaStockFila(PrivoRix.Services.AlertaStock a, bool puedeFicha)
    {
        Dato = a;
        PuedeAbrirFicha = puedeFicha;
    }

    public PrivoRix.Services.AlertaStock Dato { get; }
    public long ProductoId => Dato.ProductoId;
    public string Nombre => Dato.Nombre.Length > 0 ? Dato.Nombre : "-";
    public string Codigo => Dato.Codigo.Length > 0 ? Dato.Codigo : "-";
    public bool PuedeAbrirFicha { get; }

    public string DetalleTexto
    {
        get
        {
            // Critico and BajoMinimo get their own labels, and any other type falls through to
            // "máximo".
            var etiqueta = Dato.Tipo switch
            {
                TipoAlertaStock.Critico => "crítico",
                TipoAlertaStock.BajoMinimo => "mínimo",
                _ => "máximo",
            };
            // The space goes in only with a unit, so an empty unit leaves no stray space before
            // the separator.
            var undTexto = Dato.Unidad.Length > 0 ? " " + Dato.Unidad : "";
            return $"Stock {EstimadorComprasViewModel.Cant(Dato.Stock)}{undTexto} · {etiqueta} {EstimadorComprasViewModel.Cant(Dato.Umbral)}";
        }
    }
}
