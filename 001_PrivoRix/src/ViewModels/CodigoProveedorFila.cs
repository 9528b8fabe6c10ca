/*
 * Editable row pairing a supplier chosen from Proveedores with a code; ComoCodigo uses empty
 * strings when no supplier is chosen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using static PrivoRix.Services.PrototipoCompras;

namespace PrivoRix.ViewModels;

public partial class CodigoProveedorFila : ObservableObject
{
    [ObservableProperty] private Proveedor? _proveedor;
    [ObservableProperty] private string _codigo = "";
    public IReadOnlyList<Proveedor> Proveedores { get; init; } = Array.Empty<Proveedor>();
    public CodigoProveedor ComoCodigo => new(Proveedor?.Rut ?? "", Proveedor?.Nombre ?? "", Codigo);
}
