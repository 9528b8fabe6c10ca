using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Miembro que sus llamadores (el calendario de los tableros) usan y no estaba en ninguna pieza.
public sealed partial class FiltroCalendario
{
    /// <summary>Si una actividad cae en este filtro: por su clase (los eventos van con las tareas),
    /// por su categoría o por el color de su lista.</summary>
    public bool Monta(string tipo, string categoria, ColorWidget? colorLista)
        => Clave == (TerrenoService.EsTipoDelPlan(tipo) ? tipo : "TAREA")
           || (categoria.Length > 0 && Clave == categoria)
           || (colorLista is { SinColor: false } && Clave == colorLista.Clave);
}
