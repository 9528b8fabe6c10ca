using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Una línea de la orden en el editor «Ajustar entrega» de la prefactura: lo producido y
/// lo que de verdad recibió el cliente (editable).</summary>
public partial class AjusteEntregaRow : ObservableObject
{
    public long DetalleId { get; init; }
    public long ProductoId { get; init; }
    public string Producto { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Producida { get; init; }
    public string ProducidaTxt => Producida.ToString("#,##0.###", InvComun.Cl);

    /// <summary>Lo entregado como texto; lo lee GuardarAjuste con InvComun.LeerNumero.</summary>
    [ObservableProperty] private string _entregadaTxt = "";
}
