namespace PrivoRix.ViewModels;

// Ítem de la búsqueda de clientes en el backoffice.
public class ClienteItem
{
    public long Id { get; init; }
    public string Rut { get; init; } = "";
    public string RazonSocial { get; init; } = "";
    public string Direccion { get; init; } = "";
    /// <summary>
    /// An empty Rut gives just the name, with no empty parentheses.
    /// </summary>
    public override string ToString() => RazonSocial + (Rut.Length > 0 ? " (" + Rut + ")" : "");
}
