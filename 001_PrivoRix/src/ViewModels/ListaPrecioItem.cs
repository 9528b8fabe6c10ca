namespace PrivoRix.ViewModels;

// Ítem del combo de lista de precios en el backoffice.
public sealed record ListaPrecioItem(long Id, string Nombre)
{
    /// <summary>
    /// The combo shows the list name through ToString.
    /// </summary>
    public override string ToString() => Nombre;
}
