using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de la lista de facturas de compra: la fila de Facturas + estado del detalle y la
/// conciliación.</summary>
public partial class FacturaCompraItem : ObservableObject
{
    /// <summary>
    /// Bound to the download checkbox; every change is reported to the owner through AlMarcar so it
    /// can react to the new selection.
    /// </summary>
    [ObservableProperty] private bool _sel;                       // casilla de descargar
    public System.Action? AlMarcar { get; set; }
    public FacturaCompraFila F { get; }
    public FacturaCompraItem(FacturaCompraFila f) => F = f;
    /// <summary>
    /// Fires on both checking and unchecking, and does nothing while AlMarcar has not been
    /// assigned.
    /// </summary>
    partial void OnSelChanged(bool value) => AlMarcar?.Invoke();

    public long Id => F.Id;
    public string Fecha => F.Fecha;
    public string FechaIso => F.FechaIso;
    public string Rut => F.Rut;
    public string RazonSocial => F.RazonSocial;
    public string TipoDoc => F.TipoDoc;
    public string Folio => F.Folio;
    public double FolioNum => F.FolioNum;
    public double Neto => F.Neto;
    public double Iva => F.Iva;
    public double Extras => F.Extras;
    public double Total => F.Total;
    public string Pago => F.Pago;
    public double Adeudado => F.Adeudado;
    public string NetoTxt => InvComun.N0(F.Neto);
    public string IvaTxt => InvComun.N0(F.Iva);
    public string ExtrasTxt => InvComun.N0(F.Extras);
    public string TotalTxt => InvComun.N0(F.Total);
    public string AdeudadoTxt => InvComun.N0(F.Adeudado);
    /// <summary>
    /// An invoice still marked to be completed has no line detail, so it can neither be reconciled
    /// nor counted as reconciled.
    /// </summary>
    public bool FaltaDetalle => F.PorCompletar;

    /// <summary>Líneas sin relacionar / totales.</summary>
    public int LineasPendientes { get; set; }
    /// <summary>
    /// Both counts are set from outside and raise no change notification, so bound views only pick
    /// them up when the item is rebuilt.
    /// </summary>
    public int LineasTotal { get; set; }

    /// <summary>Hay algo que conciliar: líneas pendientes de relacionar.</summary>
    public bool PuedeConciliar => LineasPendientes > 0 && !FaltaDetalle && !PorVisar;

    /// <summary>Todas las líneas están asignadas.</summary>
    public bool Conciliada => LineasTotal > 0 && LineasPendientes == 0 && !FaltaDetalle;

    /// <summary>
    /// Checked in order: a missing detail wins, then an invoice with no lines shows empty, then
    /// zero pending reads as reconciled; for example 3 pending lines show "3 por conciliar".
    /// </summary>
    public string ConciliacionTxt => FaltaDetalle ? "Sin detalle"
        : LineasTotal == 0 ? "" : LineasPendientes == 0 ? "Conciliada" : $"{LineasPendientes} por conciliar";
    public bool PorVisar => F.PorVisar;
    /// <summary>
    /// Requires both the pending-review flag on the row and permission from the scanner service.
    /// </summary>
    public bool PuedeVisar => PorVisar && EscanerFacturas.PuedeVisar();

    /// <summary>Tiene PDF/imagen adjuntos.</summary>
    public bool TieneDocumento { get; set; }
}

/// <summary>Una línea del detalle ya leída del documento.</summary>
public class DetalleFacturaItem
{
    public string Descripcion { get; init; } = "";
    /// <summary>
    /// Rounded for display only; calculations must use CantidadExacta and NetoExacto.
    /// </summary>
    public string Cantidad { get; init; } = "";   // redondeada para mostrar
    public string Neto { get; init; } = "";
    public string Subtotal { get; init; } = "";
    // Los valores exactos, para calcular.
    public string CantidadExacta { get; init; } = "";
    public string NetoExacto { get; init; } = "";
}

/// <summary>Una factura del detalle con la columna editable «Abono»: el monto que se paga ahora de
/// esa factura, de lo que se adeuda.</summary>
public partial class AbonoFacturaItem : ObservableObject
{
    public long Id { get; init; }
    public string DocNum { get; init; } = "";
    public double Adeudado { get; init; }
    public string AdeudadoTxt => InvComun.N0(Adeudado);
    /// <summary>
    /// Held as text because it is edited in a grid cell; it can hold partial or invalid numbers
    /// until it is parsed.
    /// </summary>
    [ObservableProperty] private string _abono = "";
}

/// <summary>Una orden de venta de MercadoLibre, con su estado de carga a Gescom:
/// si falta, si su factura ya está en Compras, etc.</summary>
public partial class OrdenMlItem : ObservableObject
{
    public MercadoLibreCompras.OrdenMl O { get; }
    public System.Action? AlMarcar { get; set; }
    [ObservableProperty] private bool _sel;   // marcada para importar
    /// <summary>
    /// The dependent texts, tooltip, colour and Puede are notified together, so a bound view
    /// refreshes them all whenever the state changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstadoTxt), nameof(EstadoTip), nameof(Tono), nameof(Puede))]
    private string _estado = "revisando";     // revisando|nueva|falta_detalle|ya_esta|importada|completada|sin_factura|ajena|error|no_soportado
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstadoTip))] private string _mensaje = "";
    [ObservableProperty] private string _factura = "";

    public OrdenMlItem(MercadoLibreCompras.OrdenMl o) => O = o;

    public bool Recien { get; set; }

    /// <summary>Hay algo que hacer con esta orden: importarla nueva, o completar una factura sin
    /// líneas traída del RCV.</summary>
    public bool Puede => Estado is "nueva" or "falta_detalle";
    public string EstadoTxt => Estado switch
    {
        "revisando" => "Revisando…",
        "nueva" => "Falta en Gescom",
        "falta_detalle" => "Completa «Falta detalle»",
        "ya_esta" => "Ya está",
        "importada" => "Importada",
        "completada" => "Detalle completado",
        "sin_factura" => "Sin factura legible",
        "ajena" => "No es de la empresa",
        "no_soportado" => "No se importa",
        _ => "Error"
    };

    /// <summary>
    /// A non-empty message always overrides the per-state tooltip; states without a fixed tooltip
    /// show an empty one.
    /// </summary>
    public string EstadoTip => Mensaje.Length > 0 ? Mensaje : Estado switch
    {
        "nueva" => "Tiene factura de MercadoLibre y no está en Compras",
        "falta_detalle" => "Ya está en Compras sin detalle (traída del RCV): se le agrega el detalle",
        "sin_factura" => "El vendedor no subió el XML de la factura (solo PDF o nada) "
            + "y no hay en Compras una factura «Falta detalle» del mismo monto y fecha",
        "ajena" => "La factura está a nombre de otro RUT",
        "no_soportado" => "Tipo de documento no soportado",
        _ => ""
    };

    /// <summary>
    /// A new tone object is built on every read from the current state.
    /// </summary>
    public TonoEstado Tono => new(Estado switch
    {
        "nueva" => "ambar",
        "falta_detalle" => "azul",
        "ya_esta" or "importada" or "completada" => "verde",
        "ajena" or "error" => "rojo",
        _ => "gris"
    });

    public string Id => O.Id;
    public string PackId => O.PackId;
    public string Fecha => InvComun.Fecha(O.Fecha);
    /// <summary>
    /// Substitutes a placeholder so an empty title never shows as a blank cell.
    /// </summary>
    public string Titulo => O.Titulo.Length > 0 ? O.Titulo : "(sin título)";
    public int CantItems => O.CantItems;
    public string TotalTxt => InvComun.N0(O.Total);

    partial void OnSelChanged(bool value)
    {
        // Only orders that can be imported or completed may stay marked: checking any other order
        // is undone immediately. That second change re-enters this handler with false and notifies
        // then, so the rejected click notifies only once.
        if (value && !Puede) { Sel = false; return; }
        AlMarcar?.Invoke();
    }
}
