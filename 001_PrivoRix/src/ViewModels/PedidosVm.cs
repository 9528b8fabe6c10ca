using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de la lista de pedidos, con casilla para marcarla.</summary>
public partial class FilaPedido : ObservableObject
{
    [ObservableProperty] private bool _elegido;
    /// <summary>Se avisa a la ventana cada vez que alguien marca o desmarca una fila, para refrescar los botones.</summary>
    public Action? AlMarcar { get; set; }

    /// <summary>
    /// The toolkit raises this only when the value really changes, so setting the same state twice
    /// sends no alert. With no handler attached, toggling stays silent.
    /// </summary>
    partial void OnElegidoChanged(bool value) => AlMarcar?.Invoke();

    /// <summary>
    /// The default instance keeps the getters below from failing on null when a row is built
    /// without an order.
    /// </summary>
    public PedidoTienda Pedido { get; init; } = new();

    /// <summary>
    /// These properties read the order each time and raise no change notices, so later edits to the
    /// order are not shown on screen.
    /// </summary>
    public long Id => Pedido.Id;
    public string Codigo => Pedido.Codigo;
    public string EstadoTexto => Pedido.EstadoTexto;
    public string DocTipo => Pedido.DocTipo.ToUpperInvariant();
    public string FechaTexto => Pedido.FechaTexto;
    public string ClienteNombre => Pedido.ClienteNombre;
    public string ClienteRut => Pedido.ClienteRut;
    public string TotalTexto => Pedido.TotalTexto;
    public string PagoTexto => Pedido.PagoTexto;
    public string MedioPagoTexto => TiendaService.EtiquetaMedioPago(Pedido.PagoMetodo, Pedido.PagoMetodoDetalle);
    public string LogisticaTexto => Pedido.LogisticaTexto;
}

/// <summary>Estado logístico sugerido al mover un pedido en masa.</summary>
public class EstadoLogistico
{
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    /// <summary>
    /// Lists and combo boxes show Nombre, while Clave is the value to send.
    /// </summary>
    public override string ToString() => Nombre;
}
