/*
 * Display row for a late order, where every value except Numero is already preformatted as text.
 */
namespace PrivoRix.ViewModels;
public class OrdenAtrasadaRow
{
    public long Numero { get; init; }
    public string Cliente { get; init; } = "";
    public string Compromiso { get; init; } = "";
    public string Terminaria { get; init; } = "";
    public string Atraso { get; init; } = "";
}
