using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un paso del SMED como fila de la grilla — la columna <c>Tipo</c> en
/// verde si el paso es externo (con la máquina andando) y en rojo si es interno
/// (con la máquina detenida).</summary>
public class SmedPasoRow
{
    public MejoraContinuaService.Paso P { get; init; } = null!;
    public string Orden => P.Orden.ToString();
    public string Descripcion => P.Descripcion;
    public string Minutos => FabricaService.Duracion(P.Minutos);
    /// <summary>
    /// Interna and Externa here match the red and green colours of TipoFg below.
    /// </summary>
    public string Tipo => P.EsInterna ? "Interna (máquina detenida)" : "Externa (con la máquina andando)";
    public IBrush TipoFg => P.EsInterna ? Paleta.Rojo : Paleta.Verde;
    /// <summary>
    /// A step with no target time shows a dash.
    /// </summary>
    public string Meta => P.MinutosMeta is double m ? FabricaService.Duracion(m) : "—";
    public string Mejora => P.Mejora;
}
