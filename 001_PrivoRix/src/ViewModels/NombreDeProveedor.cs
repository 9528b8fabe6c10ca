/*
 * Supplier name text that counts as learned when AprendidoId is positive.
 */
namespace PrivoRix.ViewModels;
public sealed record NombreDeProveedor(string Texto, long AprendidoId)
{
    public bool Aprendido => AprendidoId > 0;
}
