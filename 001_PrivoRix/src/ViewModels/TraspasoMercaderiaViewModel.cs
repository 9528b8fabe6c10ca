using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila del listado de productos que se pueden traspasar (con stock en la
/// sucursal origen). `Habilitado` permite dejarla fuera de la operación.
/// </summary>
public partial class TraspasoOrigenRow : ObservableObject
{
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    /// <summary>
    /// StockTexto is derived from Stock, so it is re-notified here or the grid would keep the old
    /// text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StockTexto))] private double _stock;
    [ObservableProperty] private bool _habilitado = true;
    [ObservableProperty] private bool _marcado;
    /// <summary>
    /// The quantity is kept as typed text, starting at "1"; it only becomes a number where the
    /// ViewModel reads it.
    /// </summary>
    [ObservableProperty] private string _cantidadTexto = "1";

    /// <summary>Lo arma el ViewModel: aviso a la selección del padre por cada tilde.</summary>
    public Action? AlMarcar { get; set; }

    /// <summary>
    /// Up to three decimals, rounded beyond that, with the separators of InvComun.Cl: 1234.5678
    /// shows as "1.234,568" and 3 as "3".
    /// </summary>
    public string StockTexto => Stock.ToString("#,##0.###", InvComun.Cl);

    /// <summary>Marcar/desmarcar deja la selección del ViewModel al día en el acto.</summary>
    partial void OnMarcadoChanged(bool value) => AlMarcar?.Invoke();
    /// <summary>
    /// Enabling or disabling a ticked row also changes what gets transferred, so it fires the same
    /// notice as a tick.
    /// </summary>
    partial void OnHabilitadoChanged(bool value) => AlMarcar?.Invoke();
}

/// <summary>Una fila del grupo DESTINO: la misma cantidad del mismo producto que el ORIGEN, espejo.</summary>
public class TraspasoDestinoRow
{
    public TraspasoOrigenRow? Origen { get; init; }
    /// <summary>
    /// These read through Origen, so every destination row must be built with Origen set.
    /// </summary>
    public long ProductoId => Origen!.ProductoId;
    public string Codigo => Origen!.Codigo;
    public string Nombre => Origen!.Nombre;
    /// <summary>
    /// Fixed when the row is built; later edits to the origin's quantity text do not reach it.
    /// </summary>
    public double Cantidad { get; init; }
    /// <summary>Mismo formato que Stock en la grilla: "1" cuando es un entero,
    /// y coma decimal + miles "." recién cuando es decimal.</summary>
    public string CantidadTexto => Cantidad.ToString("#,##0.###", InvComun.Cl);
}
    /// <summary>
    /// Sucursal destino del traspaso: por nombre, como en compra/ingreso de
    /// mercadería, además del Id real.
    /// </summary>
    public record TraspasoSucursalItem(long Id, string Nombre, bool Activo)
    {
        /// <summary>
        /// The picker shows the name; the Id travels with the item for the operation.
        /// </summary>
        public override string ToString() => Nombre;
    }

    /// <summary>Una fila del listado de comprobantes de traspaso de un período.</summary>
    public class TraspasoComprobanteRow
    {
        public string Fecha { get; init; } = "";
        public string Origen { get; init; } = "";
        public string Destino { get; init; } = "";
        public double Total { get; init; }
        /// <summary>Total como unidad de medida: "1" para integral, con
        /// decimales recién cuando los hay (coma + miles ".").</summary>
        public string TotalTexto => Total.ToString("#,##0.###", InvComun.Cl);
        public long Comprobante { get; init; }
    }

    /// <summary>Fila — producto replicado — dentro de un <see cref="TraspasoComprobanteRow"/>.</summary>
    public class TraspasoDetalleRow
    {
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public double Cantidad { get; init; }
        /// <summary>"1" para integral, con decimales recién cuando los hay
        /// (coma decimal + miles "."), igual que el resto de las grillas.</summary>
        public string CantidadTexto => Cantidad.ToString("#,##0.###", InvComun.Cl);
    }
