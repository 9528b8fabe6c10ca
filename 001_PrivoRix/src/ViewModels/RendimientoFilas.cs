/*
 * Display helpers for per-operator performance rows: ColorEficiencia turns an optional efficiency
 * percentage into a brush and text. OperarioRendRow wraps a RendimientoService.Operario as
 * formatted cells, with "—" where a value is zero or missing.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Color y texto de la eficiencia: verde desde 90 %, ámbar desde 70 %, rojo bajo eso.
/// </summary>
public static class ColorEficiencia
{
    /// <summary>
    /// Null is grey, 90 or more green, 70 up to below 90 amber, anything lower red; 85 gives amber.
    /// </summary>
    public static IBrush De(double? e) => e switch
    {
        null => Paleta.Gris,
        >= 90d => Paleta.Verde,
        >= 70d => Paleta.Ambar,
        _ => Paleta.Rojo,
    };

    /// <summary>
    /// Rounds to a whole percent, so 84.6 shows "85 %".
    /// </summary>
    public static string Txt(double? e)
        => e is double v ? v.ToString("0", InvComun.Cl) + " %" : "—";
}

public class OperarioRendRow
{
    public RendimientoService.Operario O { get; init; }

    public string Nombre => O.Nombre;
    public string HorasTxt => FabricaService.Duracion(O.Minutos);
    public string CostoTxt => "$" + InvComun.N0(O.Costo);
    public int Ordenes => O.Ordenes;
    public string EstandarTxt => O.Estandar > 0d ? FabricaService.Duracion(O.Estandar) : "—";
    public string MedidoTxt => O.MinMedidos > 0d ? FabricaService.Duracion(O.MinMedidos) : "—";
    public string EficienciaTxt => ColorEficiencia.Txt(O.Eficiencia);
    public IBrush EficienciaFg => ColorEficiencia.De(O.Eficiencia);
    public string SinMedirTxt => O.MinSinEstandar > 0d ? FabricaService.Duracion(O.MinSinEstandar) : "—";
    /// <summary>
    /// Shows the count of flagged shifts and turns red only when there is at least one.
    /// </summary>
    public string AlertasTxt => O.Alertas > 0 ? $"{O.Alertas} turno(s) de más de 6 h" : "—";
    public IBrush AlertasFg => O.Alertas > 0 ? Paleta.Rojo : Paleta.Gris;
}
