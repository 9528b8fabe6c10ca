/*
 * Pairs a display name with a number; ToString returns the name, so text-based displays show it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

public class MesResumenItem
{
    public string Nombre { get; init; } = "";
    public int Numero { get; init; }
    public override string ToString() => Nombre;
}
