/*
 * A display row for one issued guia, filled once through init setters and read-only afterwards.
 */
namespace PrivoRix.ViewModels;

public class GuiaEmitidaRow
{
    public long Id { get; init; }
    public long Numero { get; init; }
    public string Fecha { get; init; } = "";
    public string Tipo { get; init; } = "";
    public string Destino { get; init; } = "";
    public string Chofer { get; init; } = "";
    public string Patente { get; init; } = "";
    public int Lineas { get; init; }
    public string Estado { get; init; } = "";
    public bool Anulada { get; init; }
    /// <summary>
    /// Derived from Anulada on every read, so the two can never disagree.
    /// </summary>
    public bool PuedeAnular => !Anulada;
}
