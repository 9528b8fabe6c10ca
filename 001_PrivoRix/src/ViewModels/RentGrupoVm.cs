using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Vista de un grupo dentro de la tabla de la rentabilidad del Mesón.</summary>
public class RentGrupoVm
{
    public OtRentGrupo G { get; init; } = new();

    public string Servicio => G.Servicio;
    /// <summary>"X de Y sin revisar" – solo si hay alguno.</summary>
    public bool TieneSinRevisar => G.SinCosto > 0;
    public string SinRevisarTxt => $"{G.SinCosto} de {G.Lineas} sin revisar";
    public string CantidadTxt => G.Cantidad.ToString("#,##0.##", InvComun.Cl);
    public string VentaTxt => "$" + InvComun.N0(G.Venta);
    public string CostoTxt => "$" + InvComun.N0(G.Costo);
    public string MargenTxt => "$" + InvComun.N0(G.Margen);
    public string PctTxt => OrdenTrabajoService.Pct(G.Margen, G.Venta);

    /// <summary>
    /// Zero sales gives 0 instead of dividing by zero.
    /// </summary>
    public double PctNum => G.Venta > 0 ? G.Margen / G.Venta * 100.0 : 0;
    /// <summary>
    /// Width tops out at 90: a 150% margin gives 90, and a negative margin gives 0.
    /// </summary>
    public double AnchoBarra => Math.Clamp(PctNum, 0, 100) * 0.9;

    /// <summary>
    /// Red only for a strictly negative margin; a zero margin shows green.
    /// </summary>
    public IBrush Color => G.Margen < 0 ? Paleta.Rojo : Paleta.Verde;
}
