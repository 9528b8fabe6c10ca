/*
 * A client record whose Detalle joins the non-empty Rut, Direccion and Comuna with " · ".
 */
namespace PrivoRix.ViewModels;

public record GuiaClienteItem(long Id, string RazonSocial, string Rut,
                              string Direccion, string Comuna)
{
    public string Detalle => string.Join(" · ",
        new[] { Rut, Direccion, Comuna }.Where(x => x.Length > 0));
}
