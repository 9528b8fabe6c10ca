/*
 * Holds two init-only strings, Nombre and Veces, each defaulting to empty.
 */
namespace PrivoRix.ViewModels;

public class PredItemPedir
{
    public string Nombre { get; init; } = "";
    public string Veces { get; init; } = "";
}
