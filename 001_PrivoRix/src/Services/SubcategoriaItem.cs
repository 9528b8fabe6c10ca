namespace PrivoRix.Services;

/// <summary>Subcategoría de producto; en listas se muestra por su nombre.</summary>
public record SubcategoriaItem(long Id, long CategoriaId, string Nombre)
{
    /// <summary>
    /// Lists and combo boxes show the name, not the record's default text.
    /// </summary>
    public override string ToString() => Nombre;
}
