using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una tarea del plan: lo que ve la grilla.</summary>
public class PlanMantRow
{
    public IndustriaService.PlanMant P { get; init; } = null!;
    public string Centro => P.Centro;
    public string Tarea => P.Tarea;
    public string Cada => P.CadaTxt;
    /// <summary>
    /// A task never done shows "nunca" instead of a date.
    /// </summary>
    public string Ultima => P.Ultima?.ToString("dd-MM-yyyy") ?? "nunca";
    /// <summary>Fecha; del otro lado, las horas. Por-horas significa que la tarea se hace
    /// por tiempo de uso, no por calendario: la máquina corrió X horas de las Y del plazo.</summary>
    public string Proxima => string.Join(" · ", new[]
    {
        P.Proxima?.ToString("dd-MM-yyyy") ?? "",
        P.CadaHoras > 0 ? $"{P.HorasDesdeUltima.ToString("0.#", InvComun.Cl)} de {P.CadaHoras.ToString("0.#", InvComun.Cl)} h" : ""
    }.Where(x => x.Length > 0));
    public string Estado => P.Estado;
    /// <summary>
    /// Any Estado other than the three known texts falls back to grey; the comparison is exact, so
    /// a change in case or accent also lands here.
    /// </summary>
    public IBrush EstadoFg => P.Estado switch { "Vencido" => Paleta.Rojo, "Pronto" => Paleta.Ambar, "Al día" => Paleta.Verde, _ => Paleta.Gris };
    public IBrush EstadoFondo => P.Estado switch { "Vencido" => Paleta.FondoRojo, "Pronto" => Paleta.FondoAmbar, "Al día" => Paleta.FondoVerde, _ => Paleta.FondoGris };
    public bool Activo => P.Activo;
}

/// <summary>Un hito del registro: lo que ve la grilla.</summary>
public class RegistroMantRow
{
    public IndustriaService.RegistroMant R { get; init; } = null!;
    public string Fecha => R.Fecha.ToString("dd-MM-yyyy");
    public string Centro => R.Centro;
    public string Tipo => R.Tipo == "PREVENTIVO" ? "Preventivo" : "Correctivo";
    public IBrush TipoFg => R.Tipo == "PREVENTIVO" ? Paleta.Verde : Paleta.Rojo;
    public string Descripcion => R.Descripcion;
    /// <summary>
    /// Zero or negative minutes, and likewise zero or negative cost below, show a dash instead of a
    /// value.
    /// </summary>
    public string Tiempo => R.Minutos > 0 ? FabricaService.Duracion(R.Minutos) : "—";
    public string Costo => R.Costo > 0 ? "$" + InvComun.N0(R.Costo) : "—";
    public string Usuario => R.Usuario;
}

/// <summary>Una máquina en las cifras de confiabilidad: lo que ve la tabla.</summary>
public class ConfiabilidadRow
{
    public IndustriaService.Confiabilidad C { get; init; } = null!;
    public string Centro => C.Centro;
    public IBrush Pincel => IconoEtapaGeo.Pincel(C.Color, 1);
    public string Trabajado => FabricaService.Duracion(C.MinTrabajados);
    public string Fallas => C.Fallas.ToString();
    /// <summary>
    /// Decimal only under 10 hours: 7.25 shows "cada 7.3 h", 42.6 shows "cada 43 h". With no MTBF
    /// figure, zero failures reads "sin fallas"; otherwise a dash.
    /// </summary>
    public string Mtbf => C.MtbfHoras is { } h ? "cada " + h.ToString(h < 10 ? "0.#" : "0", InvComun.Cl) + " h de trabajo" : C.Fallas == 0 ? "sin fallas" : "—";
    public string Mttr => C.MttrMin is { } m ? FabricaService.Duracion(m) : "—";
    /// <summary>
    /// The fraction is shown as a percentage: 0.9234 shows "92.3 %".
    /// </summary>
    public string Disponibilidad => C.Disponibilidad is { } d ? $"{d * 100:0.#} %" : "—";
    /// <summary>
    /// Thresholds on the fraction: 0.95 and above is green, 0.85 up to below 0.95 amber, anything
    /// lower red; no figure gives grey.
    /// </summary>
    public IBrush DisponibilidadFg => C.Disponibilidad is { } d ? (d >= 0.95 ? Paleta.Verde : d >= 0.85 ? Paleta.Ambar : Paleta.Rojo) : Paleta.Gris;
    public string Otras => C.MinOtrasParadas > 0 ? FabricaService.Duracion(C.MinOtrasParadas) : "—";
}
