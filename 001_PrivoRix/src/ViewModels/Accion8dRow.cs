using System.Linq;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del plan de acción.</summary>
public class Accion8dRow
{
    public ReclamosService.Accion A { get; init; } = null!;
    /// <summary>
    /// First throws if A.Tipo matches no entry in TiposAccion, so every stored type must exist
    /// there.
    /// </summary>
    public string Tipo => ReclamosService.TiposAccion.First(t => t.Codigo == A.Tipo).Nombre;
    public string Que => A.Que;
    /// <summary>
    /// Empty parts are dropped so a missing owner or date leaves no stray separator, e.g. "Ana ·
    /// para el 05-03-2024" or just "Ana".
    /// </summary>
    public string Detalle => string.Join(" · ", new[]
    {
        A.Responsable,
        A.Compromiso is { } d ? "para el " + d.ToString("dd-MM-yyyy") : "",
    }.Where(x => x.Length > 0));
    public bool Hecha => A.Hecha;
    /// <summary>
    /// Late wins over done, so an action flagged late stays red even when marked done.
    /// </summary>
    public IBrush Fg => A.Atrasada ? Paleta.Rojo : A.Hecha ? Paleta.Gris : Paleta.Texto;
}

/// <summary>
/// Fila de una disciplina 8D, con su insignia de hecha o actual y el color de fondo
/// que le corresponde.
/// </summary>
public class Disciplina8dRow
{
    public string Nombre { get; init; } = "";
    public bool Hecha { get; init; }
    public bool Actual { get; init; }
    public IBrush Fondo => Hecha ? Paleta.FondoVerde : Actual ? Paleta.FondoAmbar : Paleta.FondoGris;
    public IBrush Fg => Hecha ? Paleta.Verde : Actual ? Paleta.Ambar : Paleta.Gris;
}
