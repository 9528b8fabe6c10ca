/*
 * Presents one assigned task. The state label and colours come from T.Estado, unless the task is
 * open and overdue, in which case all three switch to "ATRASADA" in red. Actions depend on
 * PuedeEditar plus the task state.
 */
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.ViewModels.TerrenoComun;   // Horas
using static PrivoRix.ViewModels.InvComun;       // Cl

namespace PrivoRix.ViewModels;

/// <summary>Fila de la planilla de tareas (grupo 5 — Asignación semanal).</summary>
public class TareaRow
{
    public TerrenoService.Tarea T { get; init; } = null!;
    public bool PuedeEditar { get; init; }

    public DateTime Fecha => T.Fecha;
    public string FechaTxt => T.Fecha.ToString("dd-MM-yyyy");
    public string Trabajador => T.Asignada;
    /// <summary>Vacío = despensa.</summary>
    public string Obra => T.Obra.Length > 0 ? T.Obra : "Despensa";
    public string Titulo => T.Titulo;

    public double Estimadas => T.HorasEstimadas;
    public string EstimadasTxt => Horas(T.HorasEstimadas);
    public double Reales => T.HorasReales;
    /// <summary>
    /// Real hours appear only once the task is finished. A task in progress reads "en curso", and
    /// every other state shows a dash.
    /// </summary>
    public string RealesTxt => T.Estado is "TERMINADA" ? Horas(T.HorasReales)
                             : T.Estado is "EN_CURSO" ? "en curso" : "—";
    public string RendimientoTxt => T.Rendimiento is double r ? (r * 100).ToString("0", Cl) + " %" : "—";
    /// <summary>
    /// A Rendimiento of 1 or more is green, 0.8 up to below 1 is amber, and anything lower is red,
    /// e.g. 0.85 shows "85 %" in amber.
    /// </summary>
    public IBrush RendimientoFg => T.Rendimiento is not double r ? Paleta.Gris
                                 : r >= 1 ? Paleta.Verde : r >= 0.8 ? Paleta.Ambar : Paleta.Rojo;
    public string Nota => T.NotaTermino;

    /// <summary>
    /// Computed against today's date each time it is read, not stored, so the same data can turn
    /// overdue on a later day.
    /// </summary>
    bool Atrasada => T.Atrasada(DateTime.Today);
    /// <summary>
    /// The overdue override needs T.Abierta. EstadoFg and EstadoBg use the same condition so label
    /// and colours agree.
    /// </summary>
    public string Estado => (T.Abierta && Atrasada) ? "ATRASADA" : TerrenoService.NombreEstadoTarea(T.Estado).ToUpperInvariant();
    public IBrush EstadoFg => (T.Abierta && Atrasada) ? Paleta.Rojo : T.Estado switch
    {
        "PENDIENTE" => Paleta.Ambar,
        "EN_CURSO" => Paleta.Azul,
        "TERMINADA" => Paleta.Verde,
        _ => Paleta.Gris
    };
    public IBrush EstadoBg => (T.Abierta && Atrasada) ? Paleta.FondoRojo : T.Estado switch
    {
        "PENDIENTE" => Paleta.FondoAmbar,
        "EN_CURSO" => Paleta.FondoAzul,
        "TERMINADA" => Paleta.FondoVerde,
        _ => Paleta.FondoGris
    };

    /// <summary>
    /// A task can be opened in any state except "ANULADA", while finishing requires it to be open.
    /// </summary>
    public bool PuedeAbrir => PuedeEditar && T.Estado != "ANULADA";
    public bool PuedeTerminar => PuedeEditar && T.Abierta;
}
