using System.Linq;
using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// Fila del árbol de tareas: título en negrita con vineta,
/// sub-tareas indentadas con peso normal, y la fila entera atenuada
/// cuando está inactiva.
public class TareaArbolRow
{
    public PerfilesFabricaService.Tarea T { get; init; } = null!;
    /// <summary>
    /// Any task with a parent is drawn as a subtask, with a hollow bullet, a 34-pixel indent and
    /// normal weight.
    /// </summary>
    public bool EsSub => T.PadreId != null;
    public bool EsTarea => !EsSub;
    public Thickness Sangria => EsSub ? new Thickness(34, 0, 0, 0) : new Thickness(0);
    public string Nombre => T.Nombre;
    public FontWeight Peso => EsSub ? FontWeight.Normal : FontWeight.SemiBold;
    /// <summary>
    /// Empty parts are dropped before joining, so no stray separators appear. For example, 12.5
    /// minutes on an inactive task with a photo gives "12.5 min estimados · con foto · inactiva". A
    /// zero estimate shows no minutes part.
    /// </summary>
    public string Detalle =>
        string.Join(" · ", new[] {
            T.MinEstimado > 0 ? T.MinEstimado.ToString("0.#", InvComun.Cl) + " min estimados" : "",
            ConTexto ? "con instrucción" : "",
            ConFoto ? "con foto" : "",
            T.Activo ? "" : "inactiva" }.Where(x => x.Length > 0));
    /// <summary>
    /// This rebuilds the whole detail string on every read.
    /// </summary>
    public bool HayDetalle => Detalle.Length > 0;
    public bool ConTexto { get; init; }
    public bool ConFoto { get; init; }
    public double Opacidad => T.Activo ? 1.0 : 0.5;
    public string Vineta => EsSub ? "◦" : "●";
}
