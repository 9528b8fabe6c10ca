/*
 * Wraps one worker's consumption record from C for display. Each property reads C directly, and
 * the text properties format those values. The cost stays blank unless VerCostos is set. C.Revisar
 * picks between "REVISAR" on red and "NORMAL" on green.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Lo que viene gastando cada trabajador y su ritmo.</summary>
public class ConsumoRow
{
    public TerrenoService.ConsumoTrabajador C { get; init; } = null!;

    /// <summary>Sin esto no se muestra el costo.</summary>
    public bool VerCostos { get; init; }
    public string Trabajador => C.Trabajador;
    public string Producto => C.Producto;
    public double Cantidad => C.Cantidad;
    /// <summary>
    /// The unit is appended after a space only when it is non-empty, so a record without a unit
    /// shows just the formatted number.
    /// </summary>
    public string CantidadTxt => TerrenoComun.Cant(C.Cantidad) + (C.Unidad.Length > 0 ? " " + C.Unidad : "");
    public int Retiros => C.Retiros;
    public double Promedio => C.Promedio;
    public string PromedioTxt => TerrenoComun.Cant(System.Math.Round(C.Promedio, 1));
    public double Veces => C.Veces;
    public string VecesTxt => C.Veces.ToString("0.0", InvComun.Cl) + " ×";
    public double Costo => C.Costo;
    public string CostoTxt => VerCostos ? TerrenoComun.Pesos(C.Costo) : "";
    public string Estado => C.Revisar ? "REVISAR" : "NORMAL";
    public IBrush EstadoFg => C.Revisar ? Paleta.Rojo : Paleta.Verde;
    public IBrush EstadoBg => C.Revisar ? Paleta.FondoRojo : Paleta.FondoVerde;
}
