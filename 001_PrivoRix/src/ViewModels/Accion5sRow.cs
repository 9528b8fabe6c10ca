using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una acción correctiva como fila de la grilla: lo que hay que hacer, a
/// quién y para cuándo; en rojo si está atrasada y en gris si ya está hecha.</summary>
public class Accion5sRow
{
    public MejoraContinuaService.Accion A { get; init; } = null!;
    public string Que => A.Que;
    public string Detalle
    {
        get
        {
            // An empty responsible person or missing commitment date is dropped, so the separator
            // never dangles.
            var p = new[]
            {
                A.Responsable,
                A.Compromiso is { } d ? "para el " + d.ToString("dd-MM-yyyy") : ""
            };
            return string.Join(" · ", p.Where(x => x.Length > 0));
        }
    }
    public bool Hecha => A.Hecha;
    /// <summary>
    /// Overdue takes precedence over done.
    /// </summary>
    public IBrush Fg => A.Atrasada ? Paleta.Rojo : A.Hecha ? Paleta.Gris : Paleta.Texto;
}
