/*
 * Turns one ObrasService.MovimientoMaterial into read-only display strings for a grid, formatting
 * its date, quantity and amount with InvComun helpers.
 */
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un movimiento del kardex de obra para mostrar en la grilla.</summary>
public class MovimientoMaterialRow
{
    public ObrasService.MovimientoMaterial M { get; init; }

    public string Cuando => M.Momento.ToString("dd-MM-yyyy HH:mm");
    public string Origen => M.Origen;
    /// <summary>
    /// An empty name shows as a dash.
    /// </summary>
    public string Quien => M.Quien.Length > 0 ? M.Quien : "—";
    /// <summary>
    /// Positive quantities get an explicit plus sign, so 3 shows "+3" while -2 keeps its own minus.
    /// </summary>
    public string CantidadTxt => (M.Cantidad > 0 ? "+" : "") + M.Cantidad.ToString("#,##0.##", InvComun.Cl);
    public string MontoTxt => "$" + InvComun.N0(M.Monto);
    public string Detalle => M.Detalle;
    public bool EsDevolucion => M.EsDevolucion;
}
