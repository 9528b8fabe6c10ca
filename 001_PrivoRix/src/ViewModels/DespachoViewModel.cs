using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

/// Una línea del tablero de despacho: una línea de venta, marcable solo
/// mientras siga pendiente de despacho.
public partial class LineaDespachoRow : ObservableObject
{
    public LineaDespachoRow(Services.DespachoService.Linea dato) => Dato = dato;
    public Services.DespachoService.Linea Dato { get; }

    public long DetId => Dato.DetId;
    public long VentaId => Dato.VentaId;
    public Services.DespachoBorrador.Entrada Clave => Dato.Clave;
    public bool Puede => Dato.Pendiente;

    public string Fecha        => Dato.Fecha.ToString("dd-MM-yyyy");
    /// <summary>
    /// Sort key as text: a fixed-width timestamp followed by the sale id padded to ten digits, so
    /// equal times fall back to id order, e.g. sale 42 at 2024-03-05 09:00:00 gives "2024-03-05
    /// 09:00:00" + "0000000042".
    /// </summary>
    public string FechaOrden   => Dato.Fecha.ToString("yyyy-MM-dd HH:mm:ss") + Dato.VentaId.ToString("D10");
    public string Documento    => Services.DespachoService.Documento(Dato.TipoDocumento, Dato.DocNumero, Dato.VentaId);
    /// <summary>
    /// The number is left-padded with zeros to ten characters so text ordering matches numeric
    /// ordering within a document type; a blank DocNumero falls back to the sale id, e.g. "...
    /// 0000000042".
    /// </summary>
    public string DocumentoOrden => Services.DespachoService.DocTexto(Dato.TipoDocumento) + " "
                                    + (string.IsNullOrWhiteSpace(Dato.DocNumero) ? Dato.VentaId.ToString()
                                                                                  : Dato.DocNumero.Trim()).PadLeft(10, '0');
    public bool TienePdf => Dato.TienePdf;
    public string RazonSocial  => Dato.RazonSocial;
    /// <summary>
    /// An empty RUT is kept empty rather than passed to the formatter, which also drives TieneRut.
    /// </summary>
    public string Rut          => Dato.Rut.Length == 0 ? "" : Services.CotizacionPdf.FormatearRut(Dato.Rut);
    public bool TieneRut       => Rut.Length > 0;
    public string Ciudad       => Dato.Ciudad;
    public bool SinCiudad      => Dato.Ciudad.Length == 0;
    public string CiudadOrden  => Dato.Ciudad;
    public string Codigo       => Dato.Codigo;
    public string Producto     => Dato.Producto;
    public string ProductoOrden => Dato.Producto;
    public double Cantidad     => Dato.Cantidad;
    public string CantidadTxt  => Dato.Cantidad.ToString("#,##0.##", InvComun.Cl);
    public double Subtotal     => Dato.Subtotal;
    public string SubtotalTxt  => "$" + InvComun.N0(Dato.Subtotal);

    /// La venta aún tiene saldo por pagar.
    public bool Debe => Dato.EstadoPago.Trim().ToUpperInvariant() == "DEBE";

    /// Estado legible de la línea: pendiente, o la entrega una vez en despacho.
    public string EstadoTxt => Dato.Pendiente
        ? "Pendiente"
        : Dato.EstadoEntrega == "ENTREGADO" ? "Entregado"
        :                                     $"En despacho N° {Dato.DespachoNumero}";
    /// <summary>
    /// A pending line is always amber and a delivered one always green, whatever the trip's state;
    /// only the lines in between take the trip's colour.
    /// </summary>
    public TonoEstado Tono  => Dato.Pendiente ? new TonoEstado("ambar")
                             : Dato.EstadoEntrega == "ENTREGADO" ? new TonoEstado("verde")
                             :                                     TonoEstado.De(Dato.DespachoEstado);

    /// Avisa a la pantalla cuando cambia la marca.
    public Action? AlMarcar { get; set; }

    /// La línea que ya no está pendiente no puede quedar marcada.
    [ObservableProperty] private bool _marcada;

    partial void OnMarcadaChanged(bool value)
    {
        // Setting Marcada back to false re-enters this handler with value false, which then fires
        // AlMarcar once; a refused tick therefore still notifies the screen, with the row left
        // unticked.
        if (value && !Puede) { Marcada = false; return; }
        AlMarcar?.Invoke();
    }
}

/// Tono de color de un estado, compartido por las filas de la pantalla para
/// que el mismo estado se vea igual en todas partes.
public sealed record TonoEstado(string Nombre)
{
    /// <summary>
    /// Any state not listed, including an empty one, falls to grey.
    /// </summary>
    public static TonoEstado De(string estado) => new(estado switch
    {
        "EN RUTA"   => "azul",
        "ENTREGADO" => "verde",
        "ANULADO"   => "rojo",
        _           => "gris",
    });

    /// Estado de entrega de una línea ya entregada o por entregar.
    public static TonoEstado DeEntrega(string entrega) => new(entrega switch
    {
        "ENTREGADO"     => "verde",
        "NO ENTREGADO"  => "rojo",
        "ANULADO"       => "gris",
        _               => "ambar",
    });

    public bool Ambar => Nombre == "ambar";
    public bool Azul  => Nombre == "azul";
    public bool Verde => Nombre == "verde";
    public bool Rojo  => Nombre == "rojo";
    public bool Gris  => Nombre == "gris";
}

/// Elemento de la lista de despachos abiertos ofrecidos en el tablero.
public class DespachoAbiertoItem
{
    public DespachoAbiertoItem(Services.DespachoService.Abierto dato,
                               Action<Services.DespachoService.Abierto> agregar)
    {
        Dato = dato;
        // The command captures this item's own dato, so each entry adds its specific open trip.
        Agregar = new RelayCommand(() => agregar(dato));
    }
    public Services.DespachoService.Abierto Dato { get; }
    public string Texto => Dato.Texto;
    public IRelayCommand Agregar { get; }
}

/// Fila de la lista de despachos: resumen de un despacho con su estado y sus entregas.
public class DespachoRow
{
  public DespachoRow(Services.DespachoService.Resumen dato) => Dato = dato;
  public Services.DespachoService.Resumen Dato { get; }

  public long Id      => Dato.Cab.Id;
  public long Numero  => Dato.Cab.Numero;
  /// Fecha de salida del despacho.
  public string Fecha => Dato.Cab.FechaDespacho.ToString("dd-MM-yyyy");
  /// <summary>
  /// Day-only date followed by the trip number padded to ten digits, so trips of the same day sort
  /// by number.
  /// </summary>
  public string FechaOrden => Dato.Cab.FechaDespacho.ToString("yyyy-MM-dd")
                              + Dato.Cab.Numero.ToString("D10");

  public string Estado => Dato.Cab.Estado;
  public string EstadoTxt
    => Dato.EntregaParcial ? "Entrega parcial" : Services.DespachoService.EstadoTexto(Dato.Cab.Estado);
  /// <summary>
  /// A partial delivery overrides the trip's own state colour, matching EstadoTxt above.
  /// </summary>
  public TonoEstado Tono => Dato.EntregaParcial ? new TonoEstado("ambar")
                                                : TonoEstado.De(Dato.Cab.Estado);
  public bool DocAnulado => Dato.Anuladas > 0;

  /// <summary>
  /// An empty name shows a dash so the column never looks blank.
  /// </summary>
  public string Responsable => Dato.Cab.Responsable.Length == 0 ? "—" : Dato.Cab.Responsable;
  public string Vehiculo    => Dato.Cab.Vehiculo.Length    == 0 ? "—" : Dato.Cab.Vehiculo;

  /// Ciudades del viaje; sin ninguna se lee "Sin ciudad" en vez de un hueco mudo.
  public string Ciudades => Dato.Ciudades.Length == 0 ? "Sin ciudad" : Dato.Ciudades;

  public int Clientes    => Dato.Clientes;
  public int Documentos  => Dato.Documentos;
  public double Total    => Dato.Total;
  public string TotalTxt => "$" + InvComun.N0(Dato.Total);
  public bool Editable   => Dato.Editable;

  /// Entregas confirmadas sobre las líneas vigentes: "6/7 entregadas".
  /// Vacío si el despacho está anulado o no le quedan líneas vigentes.
  public string EntregaTxt => Dato.Cab.Estado == "ANULADO" || Dato.Lineas - Dato.Anuladas <= 0
                              ? "" : $"{Dato.Entregadas}/{Dato.Lineas - Dato.Anuladas} entregadas";
  public bool HayEntregaTxt   => EntregaTxt.Length > 0;
  /// Órdenes no entregadas.
  public string NoEntregadasTxt => Dato.NoEntregadas > 0 ? $"{Dato.NoEntregadas} no entregada(s)" : "";
  public bool HayNoEntregadas   => Dato.NoEntregadas > 0;

  public string TipAbrir => Editable ? "Editar" : $"Ver ({Dato.Bloqueo})";
}

/// Una línea dentro de un despacho, como fila del cuerpo del despacho.
public partial class ContenidoDespachoRow : ObservableObject
{
    public ContenidoDespachoRow(Services.DespachoService.LineaDespacho dato,
                                bool editable, bool entregaEditable = false)
    {
        Dato           = dato;
        Editable       = editable;
        EntregaEditable = entregaEditable;
    }
    public Services.DespachoService.LineaDespacho Dato { get; }

    /// Si el despacho admite cambios.
    public bool Editable { get; }
    /// Si la entrega de la línea puede fijarse a mano.
    public bool EntregaEditable { get; }

    // Estado de entrega de la línea.
    public string Entrega      => Dato.Entrega;
    public string EntregaTxt   => Services.DespachoService.EntregaTexto(Dato.Entrega);
    public TonoEstado EntregaTono => TonoEstado.DeEntrega(Dato.Entrega);
    /// <summary>
    /// The delivery time is shown only for a settled outcome; for pending or annulled lines it
    /// stays empty even if Dato.EntregaEn holds a value.
    /// </summary>
    public string EntregaEn    => Dato.Entrega is "ENTREGADO" or "NO ENTREGADO" ? Dato.EntregaEn : "";
    public bool HayEntregaEn   => EntregaEn.Length > 0;

    /// Avisa a la pantalla cuando cambia la marca.
    public Action? AlMarcar { get; set; }

    public long LineaId => Dato.LineaId;

    public string Ciudad        => Dato.Ciudad.Length == 0 ? "Sin ciudad" : Dato.Ciudad;
    public string RazonSocial   => Dato.RazonSocial;
    public string Documento     => Services.DespachoService.Documento(Dato.TipoDocumento, Dato.DocNumero, Dato.VentaId);
    public bool   Anulada       => Dato.Anulada;

    public string Producto => Dato.Producto;
    public string CantidadTxt => Dato.Cantidad.ToString("#,##0.##", InvComun.Cl);
    public string SubtotalTxt => "$" + InvComun.N0(Dato.Subtotal);

    /// Solo se marca con la entrega editable, si la línea no está anulada ni
    /// quitada del despacho.
    public bool Marcable => EntregaEditable && Dato.Entrega != "ANULADO" && !Quitada;

    [ObservableProperty] private bool _marcada;

    partial void OnMarcadaChanged(bool value)
    {
        // Marcable is read at tick time, so a line that is annulled, taken off the trip or shown
        // without editable delivery bounces back to unticked; the reset re-enters this handler and
        // AlMarcar fires from that nested call.
        if (value && !Marcable) { Marcada = false; return; }
        AlMarcar?.Invoke();
    }

    /// Toda la fila baja su opacidad mientras está quitada, para que se note
    /// de un vistazo cuáles saldrán del despacho.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Opacidad), nameof(Tachado),
        nameof(TipQuitar), nameof(TextoQuitar), nameof(Marcable))]
    private bool _quitada;

    partial void OnQuitadaChanged(bool value)
    {
        // Taking a line off the trip must not leave it ticked, since Marcable turns false once
        // Quitada is true; clearing the tick here also fires AlMarcar through OnMarcadaChanged.
        if (value && Marcada) Marcada = false;
    }

    public double Opacidad => Quitada ? 0.5 : 1.0;

    /// El número se tacha cuando va a salir del despacho.
    public TextDecorationCollection? Tachado => Quitada ? TextDecorations.Strikethrough : null;

    /// La cruz saca la línea del despacho; estando quitada se transforma en la
    /// flecha que la devuelve, para no tener dos controles con la misma función.
    public string TipQuitar   => Quitada ? "Volver a incluir" : "Quitar del despacho";
    public string TextoQuitar => Quitada ? "↺" : "✕";
}
