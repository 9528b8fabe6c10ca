/*
 * Presents one entry of the efficiency ranking. A worker with no tasks gets dashes in the hours,
 * time, on-time and score columns. PocosDatos hides the place and greys the score and state. The
 * score thresholds of 70 and 50 pick the colours and the label.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del ranking de eficiencia (grupo 5).</summary>
public class EficienciaRow
{
    public TerrenoService.Eficiencia E { get; init; } = null!;

    public string LugarTxt => E.PocosDatos ? "—" : E.Lugar + "°";
    public string Trabajador => E.Trabajador;
    public string Cargo => E.Cargo;
    public int Tareas => E.Tareas;
    public int Obras => E.Obras;
    public string HorasTxt => E.Tareas == 0 ? "—"
        : TerrenoComun.Cant(E.HorasReales) + " de " + TerrenoComun.Cant(E.HorasEstimadas) + " h";

    public double Tiempo => E.IndiceTiempo;
    /// <summary>
    /// IndiceTiempo is shown as a percentage, e.g. 0.95 gives "95 %".
    /// </summary>
    public string TiempoTxt => E.Tareas == 0 ? "—" : (E.IndiceTiempo * 100).ToString("0", InvComun.Cl) + " %";
    public double EnPlazo => E.EnPlazoPct;
    public string EnPlazoTxt => E.Tareas == 0 ? "—" : E.EnPlazoPct.ToString("0", InvComun.Cl) + " %";
    public string MaterialTxt => E.IndiceMaterial is double m ? m.ToString("0.00", InvComun.Cl) + " ×" : "—";

    public double Puntaje => E.Puntaje;
    public string PuntajeTxt => E.Tareas == 0 ? "—" : E.Puntaje.ToString("0", InvComun.Cl);
    public IBrush PuntajeFg => E.PocosDatos ? Paleta.Gris
        : E.Puntaje >= 70 ? Paleta.Verde : E.Puntaje >= 50 ? Paleta.Ambar : Paleta.Rojo;

    /// <summary>
    /// These thresholds repeat those in PuntajeFg and EstadoBg and must stay aligned: 70 gives
    /// "DESTACADO", while 69.9 gives "EN LA MEDIA".
    /// </summary>
    public string Estado => E.PocosDatos ? "POCOS DATOS"
        : E.Puntaje >= 70 ? "DESTACADO" : E.Puntaje >= 50 ? "EN LA MEDIA" : "POR MEJORAR";
    public IBrush EstadoFg => E.PocosDatos ? Paleta.Gris : PuntajeFg;
    public IBrush EstadoBg => E.PocosDatos ? Paleta.FondoGris
        : E.Puntaje >= 70 ? Paleta.FondoVerde : E.Puntaje >= 50 ? Paleta.FondoAmbar : Paleta.FondoRojo;
}
