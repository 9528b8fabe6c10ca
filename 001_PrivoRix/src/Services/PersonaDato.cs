namespace PrivoRix.Services;

/// <summary>
/// Un cliente o un proveedor de búsqueda. Con un registro el dato viaja por su nombre
/// y no por su puesto.
/// </summary>
public record PersonaDato(long Id, string Rut, string Nombre, string Contacto, int Ventas, double Deuda)
{
    /// <summary>Se ve en el buscador: nombre y RUT.</summary>
    public string Etiqueta => Rut.Length > 0 ? $"{Nombre} · {Rut}" : Nombre;

    /// <summary>Lo que queda en la nota junto a la persona ya elegida.</summary>
    public string Resumen =>
        $"{Ventas} documento(s)" + (Deuda > 0 ? $" · debe {Deuda:N0}" : "");
}
