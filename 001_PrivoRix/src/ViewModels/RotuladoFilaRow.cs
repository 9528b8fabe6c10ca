using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del panel derecho "falta la información nutricional": receta vs. ingrediente, y
/// si a este le falta su información. VM fino: solo celdas texto.</summary>
public sealed class RotuladoFilaRow
{
    /// <summary>
    /// Set by whoever builds the row; the default! only silences the null check, so reading any
    /// property before it is set fails.
    /// </summary>
    public RotuladoService.Fila F { get; init; } = default!;
    public string Nombre => F.Nombre;
    /// <summary>
    /// A recipe takes priority: a product with a recipe counts as calculated whatever its own data
    /// flag says.
    /// </summary>
    public string Detalle => F.TieneReceta ? "Tiene receta: su tabla se calcula"
                            : F.TieneDatos ? "Ingrediente · con su información"
                                           : "Ingrediente · falta su información";
    /// <summary>Sin receta y sin datos: el único caso que el usuario debe completar a mano.</summary>
    public bool Falta => !F.TieneReceta && !F.TieneDatos;
}
