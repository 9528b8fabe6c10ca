/*
 * Price cell for one price list within a quantity tier. The typed price text is parsed into
 * Precio, and the margin, total and profit are computed through delegates that the owner supplies
 * for the tier quantity, the cost and the IVA rate. Editing the price refreshes every derived text
 * and then calls AlCambiar.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace PrivoRix.ViewModels;
public partial class CeldaTramo : ObservableObject
{
    public long? ListaId { get; init; }
    public string Lista { get; init; } = "";
    [ObservableProperty] private string _precioTxt = "";
    public Func<double, double?>? Margen { get; init; }
    public Func<double>? Desde { get; init; }
    public Func<double>? Costo { get; init; }
    public Func<double>? Iva { get; init; }
    public double TotalTramo => Precio * (Desde?.Invoke() ?? 0);
    public string GananciaTexto
    {
        get
        {
            var desde = Desde?.Invoke() ?? 0;
            var costo = Costo?.Invoke() ?? 0;
            if (Precio <= 0 || desde <= 0 || costo <= 0) return "";
            // The IVA is taken out to compare the net price with cost: with Precio 1190, Iva 0.19,
            // cost 800 and desde 10, the net is 1000 and the profit is 2000.
            var neto = Precio / (1 + (Iva?.Invoke() ?? 0));
            var ganancia = (neto - costo) * desde;
            return (ganancia < 0 ? "−$" : "$") + Math.Abs(ganancia).ToString("#,##0", InvComun.Cl);
        }
    }
    public string TotalTexto
    {
        get
        {
            var desde = Desde?.Invoke() ?? 0;
            if (Precio <= 0 || desde <= 0) return "";
            var total = Precio * desde;
            return "$" + total.ToString("#,##0", InvComun.Cl);
        }
    }
    public Action? AlCambiar { get; set; }
    partial void OnPrecioTxtChanged(string value)
    {
        Recalcular();
        AlCambiar?.Invoke();
    }
    public void Recalcular()
    {
        // The derived values are plain getters, so their change notifications must be raised by
        // hand here; TramoFila also calls this when the tier quantity changes.
        foreach (var p in new[] { nameof(MargenTexto), nameof(Pierde), nameof(TotalTexto), nameof(GananciaTexto), nameof(MargenPct) })
            OnPropertyChanged(p);
    }
    /// <summary>
    /// Text that cannot be parsed, or a price of zero or below, gives 0, and that blanks the
    /// margin, profit and total texts.
    /// </summary>
    public double Precio => InvComun.LeerNumero(PrecioTxt, out double d) && d > 0 ? d : 0;
    public double? MargenPct => Precio > 0 ? Margen?.Invoke(Precio) : null;
    public bool Pierde => MargenPct is < 0;
    public string MargenTexto => MargenPct is { } m ? $"{m:0.#} %" : "";
}
