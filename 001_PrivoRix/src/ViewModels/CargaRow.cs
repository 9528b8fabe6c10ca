/*
 * Display row for one row's load against its capacity, formatting the hours and the use
 * percentage.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class CargaRow
{
    public IndustriaService.Carga C { get; init; } = null!;
    public string Fila => C.Fila;
    public string CargaTxt => C.HorasCarga.ToString("#,##0.#", InvComun.Cl) + " h";
    public string CapacidadTxt => C.HorasCapacidad.ToString("#,##0.#", InvComun.Cl) + " h";
    public string UsoTxt => C.HorasCapacidad > 0 ? C.Uso.ToString("0", InvComun.Cl) + " %" : "—";
    /// <summary>
    /// The colour and reading use the same thresholds: above 100 is red, above 85 is amber,
    /// otherwise green, so a Uso of 90 shows amber and "Casi lleno".
    /// </summary>
    public IBrush UsoFg => C.Uso > 100 ? Paleta.Rojo : C.Uso > 85 ? Paleta.Ambar : Paleta.Verde;
    public string Lectura => C.HorasCapacidad <= 0 ? "" : C.Uso > 100 ? "Cuello de botella: no alcanza" : C.Uso > 85 ? "Casi lleno" : "Con holgura";
}
