using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.Services.AvisoProveedores;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un proveedor en la lista de avisos: su contacto editable, sus facturas y si ya
/// manda a la casilla o ya fue avisado.
/// </summary>
public sealed partial class FilaAvisoVM : ObservableObject
{
    /// <summary>Lo que tenía guardado, para darse cuenta de que lo editado cambió.</summary>
    private string _telefonoInicial, _correoInicial;

    [ObservableProperty] private string _telefono;
    [ObservableProperty] private string _correo;
    [ObservableProperty] private bool _abierta;

    public FilaAvisoVM(Fila f)
    {
        F = f;
        _telefono = f.Telefono;
        _correo = f.CorreoContacto;
        _telefonoInicial = f.Telefono;
        _correoInicial = f.CorreoContacto;
    }

    public Fila F { get; private set; }

    /// <summary>Lo que escribió hasta ahora, distinto de lo que había.</summary>
    public bool Cambio => Telefono.Trim() != _telefonoInicial.Trim()
                       || Correo.Trim()   != _correoInicial.Trim();

    /// <summary>
    /// Only the baseline moves, so Cambio turns false right after a save; the trims in Cambio make
    /// leading or trailing spaces alone never count as a change.
    /// </summary>
    public void Guardado() { _telefonoInicial = Telefono; _correoInicial = Correo; }

    /// <summary>Marca la fecha del aviso y repinta el estado, sin traerse facturas de nuevo.</summary>
    public void Avisado(string cuando)
    {
        // Fila is a record: the row is replaced with a copy, so Pintar must follow or the bound
        // state texts keep the old values.
        F = F with { AvisadoEn = cuando };
        Pintar();
    }

    /// <summary>El RUT de la fila, para encontrarla sin saber qué sección la tiene.</summary>
    public string Rut => F.Rut;

    public string Nombre => F.Nombre;

    public bool Cerrada => !Abierta;

    public string RutTexto => "R.U.T.: " + CotizacionPdf.FormatearRut(F.Rut);

    public ObservableCollection<FacturaAvisoVM> Facturas { get; } = new();

    /// <summary>«3 facturas, 1 sin detalle»: lo mínimo que el gerente necesita
    /// ver para decidir a quién le avisa y a quién no.</summary>
    public string FacturasTxt => F.Facturas == 1 ? "1 factura" : $"{F.Facturas} facturas";

    public bool TieneSinDetalle => F.SinDetalle > 0;

    public string SinDetalleTxt => F.SinDetalle == 1 ? "1 sin detalle" : $"{F.SinDetalle} sin detalle";

    public bool YaManda => F.RecibeDesde.Length > 0;

    /// <summary>
    /// A supplier that already sends to the mailbox never shows as notified, even when it has a
    /// notice date; only one of YaManda, Avisado_ and SinAvisar is true.
    /// </summary>
    public bool Avisado_ => !YaManda && F.AvisadoEn.Length > 0;

    public bool SinAvisar => !YaManda && F.AvisadoEn.Length == 0;

    public string EstadoTxt
        => YaManda    ? "Ya manda a la casilla"
         : Avisado_   ? "Avisado el " + Fecha(F.AvisadoEn)
         : "Sin avisar";

    /// <summary>
    /// Dates that don't parse come back unchanged, so an odd stored value is still shown rather
    /// than hidden.
    /// </summary>
    private static string Fecha(string t)
        => DateTime.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var f)
            ? f.ToString("dd-MM-yyyy") : t;

    private void Pintar()
    {
        // These four properties are computed from F and raise no change on their own; any new
        // state derived from F must be added here too.
        foreach (var p in new[] { nameof(YaManda), nameof(Avisado_), nameof(SinAvisar), nameof(EstadoTxt) })
            OnPropertyChanged(p);
    }

    partial void OnAbiertaChanged(bool value)
    {
        OnPropertyChanged(nameof(Cerrada));
        // Invoices load once, on the first opening; later openings reuse them, so a failed or
        // empty load is not retried while the row still has zero invoices.
        if (value && Facturas.Count == 0)
        {
            // An exception stops the loop, so invoices added before it stay listed and the rest
            // are skipped.
            try { foreach (var f in PrivoRix.Services.AvisoProveedores.FacturasDe(F.Rut)) Facturas.Add(new FacturaAvisoVM(f)); }
            catch { /* una factura sin leer no tapa el resto */ }
        }
    }
}

/// <summary>Una factura del proveedor, con sus líneas cargadas al abrirla.</summary>
public sealed partial class FacturaAvisoVM : ObservableObject
{
    public FacturaAvisoVM(FacturaProveedor f) { F = f; }

    public FacturaProveedor F { get; }

    public string Titulo => TipoCorto + " N° " + F.Folio;

    public string Fecha => F.Fecha;

    public string Total => "$ " + InvComun.N0(F.Total);

    public string Pago => F.Pago switch
    {
        "PAGADO"  => "Pagada",
        "DEBE"    => "Por pagar",
        "ANULADO" => "Anulada",
        _         => F.Pago,
    };

    /// <summary>
    /// An invoice with zero lines counts as having no detail, so Ingresada and PorIngresar are both
    /// false for it.
    /// </summary>
    public bool SinDetalle => F.SinDetalle || F.Lineas == 0;

    /// <summary>Todas sus líneas están en el inventario: ya no le falta nada que hacer.</summary>
    public bool Ingresada => !SinDetalle && F.Conciliadas >= F.Lineas;

    /// <summary>Le falta una o más líneas: el gerente necesita ver cuáles, no solo que hay pendientes.</summary>
    public bool PorIngresar => !SinDetalle && F.Conciliadas < F.Lineas;

    public string EstadoTxt
        => SinDetalle  ? "Sin detalle"
         : PorIngresar ? (F.Lineas - F.Conciliadas == 1
                ? "1 línea por ingresar"
                : $"{F.Lineas - F.Conciliadas} líneas por ingresar")
         : "En el inventario";

    public bool VacioAbierto => Abierta && SinDetalle;

    /// <summary>
    /// Order matters: credit is checked before the other kinds, and anything unmatched is called a
    /// plain invoice.
    /// </summary>
    private string TipoCorto => F.Documento.ToLowerInvariant() switch
    {
        var d when d.Contains("crédito") || d.Contains("credito") => "Nota de crédito",
        var d when d.Contains("débito") || d.Contains("debito")   => "Nota de débito",
        var d when d.Contains("exenta")                           => "Factura exenta",
        var d when d.Contains("boleta")                           => "Boleta",
        var d when d.Contains("guía") || d.Contains("guia")        => "Guía",
        _ => "Factura",
    };

    [ObservableProperty] private bool _abierta;

    /// <summary>Las líneas llegan perezosas: se cargan recién al abrir la factura.</summary>
    public ObservableCollection<LineaAvisoVM> Lineas { get; } = new();

    public bool Cerrada => !Abierta;

    partial void OnAbiertaChanged(bool value)
    {
        // Lines are fetched only on the first opening and never for an invoice without detail; a
        // failure part-way keeps the lines already added.
        if (value && Lineas.Count == 0 && !SinDetalle)
        {
            try { foreach (var l in PrivoRix.Services.AvisoProveedores.LineasDe(F.Id)) Lineas.Add(new LineaAvisoVM(l)); }
            catch { /* una línea sin leer no tapa el resto */ }
        }
        // Cerrada and VacioAbierto depend on Abierta, so they are raised here after every change,
        // loaded or not.
        OnPropertyChanged(nameof(Cerrada));
        OnPropertyChanged(nameof(VacioAbierto));
    }
}

/// <summary>Una línea de la factura.</summary>
public sealed class LineaAvisoVM
{
    public LineaAvisoVM(LineaFactura l) { L = l; }

    public LineaFactura L { get; }

    public string Descripcion => L.Descripcion;

    public string Cantidad => L.Cantidad.ToString("#,##0.###",
        System.Globalization.CultureInfo.GetCultureInfo("es-CL")) + " × $ " + InvComun.N0(L.Neto);

    public bool TieneProducto => L.Producto.Length > 0;

    public string Producto => "→ " + L.Producto;
}
