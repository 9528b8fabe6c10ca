/*
 * Wraps one order row together with its attached plans for display. Most values pass straight
 * through from Orden and its M object. The rest are derived here: the analysis text and its
 * opacity, the complexity label, its sort rank and its brushes.
 */
using System.Collections.Generic;
using Avalonia.Media;
using static PrivoRix.Services.Adjuntos;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una orden de trabajo con sus planos ya resueltos para mostrar.
/// </summary>
public class AnalisisPlanoRow
{
    /// <summary>
    /// Orden must be set in the initializer. Until then it holds null, so reading any pass-through
    /// property would throw.
    /// </summary>
    public OrdenMaestranzaRow Orden { get; init; } = null!;
    private OrdenMaestranza M => Orden.M;

    public long Numero => M.Numero;
    public string NumeroTxt => Orden.NumeroTxt;
    public System.DateTime Fecha => M.Fecha;
    public string FechaTxt => Orden.FechaTxt;
    public string Obra => M.Obra;
    public string Descripcion => M.Descripcion;
    public string Piezas => Orden.Piezas;
    public string Estado => Orden.Estado;
    public Avalonia.Media.IBrush EstadoFg => Orden.EstadoFg;
    public Avalonia.Media.IBrush EstadoBg => Orden.EstadoBg;

    /// <summary>Análisis escrito para esta orden. Vacío = "Sin
    /// análisis todavía.".</summary>
    public bool ConAnalisis => M.Analisis.Trim().Length > 0;
    /// <summary>
    /// The same trimmed test drives the text, the opacity and ConAnalisis, so whitespace-only
    /// analysis counts as none.
    /// </summary>
    public string Analisis => ConAnalisis ? M.Analisis.Trim() : "Sin análisis todavía.";
    /// <summary>
    /// The placeholder text is drawn at half opacity.
    /// </summary>
    public double OpacidadAnalisis => ConAnalisis ? 1d : 0.5;

    /// <summary>El descriptor asignado (Alta–Baja).</summary>
    public string Complejidad => M.Complejidad.Length > 0 ? M.Complejidad : "Sin definir";
    /// <summary>
    /// This is the sort rank, with Alta as 0, Media as 1 and Baja as 2. Matching is case-sensitive,
    /// so "alta" or an empty value falls to 3 and sorts last.
    /// </summary>
    public int ComplejidadOrden => M.Complejidad switch
    {
        "Alta" => 0,
        "Media" => 1,
        "Baja" => 2,
        _ => 3,   // sin definir, al final
    };
    /// <summary>
    /// This uses the same keys as ComplejidadOrden. Any value those keys don't match shows in grey.
    /// </summary>
    public IBrush ComplejidadFg => M.Complejidad switch
    {
        "Alta" => Paleta.Rojo,
        "Media" => Paleta.Ambar,
        "Baja" => Paleta.Verde,
        _ => Paleta.Gris,
    };
    public IBrush ComplejidadBg => M.Complejidad switch
    {
        "Alta" => Paleta.FondoRojo,
        "Media" => Paleta.FondoAmbar,
        "Baja" => Paleta.FondoVerde,
        _ => Paleta.FondoGris,
    };

    /// <summary>
    /// It defaults to an empty list, so CantPlanos is 0 and SinPlanos is true when no plans are
    /// given.
    /// </summary>
    public IReadOnlyList<Adjunto> Planos { get; init; } =
        [];
    public int CantPlanos => Planos.Count;
    public bool SinPlanos => Planos.Count == 0;
}
