namespace PrivoRix.ViewModels;

/// <summary>Un material en el árbol de la receta.</summary>
public class MaterialArbolRow
{
}
