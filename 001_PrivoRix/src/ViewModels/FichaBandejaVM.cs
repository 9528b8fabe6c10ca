/*
 * Turns one purchase-inbox invoice record into ready-to-show card values: supplier, document
 * label, date, amount, stage colour and help texts. FichaBandejaVM builds view models for at most
 * LineasVisibles detail lines when it is constructed, and each one keeps a reference back to its
 * card. Counts of extra lines and of non-stock expenses still come from the full detail list. The
 * stage flags pick the stripe colour and which actions are offered. The request and approve
 * actions also depend on exact matches against motive texts.
 */
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.Services.PrototipoCompras;
using LineaBandeja = PrivoRix.Services.PrototipoCompras.LineaBandeja;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una línea del detalle de una factura de la bandeja.
/// </summary>
public sealed class LineaBandejaVM
{
    public LineaBandejaVM(FichaBandejaVM ficha, LineaBandeja l) { Ficha = ficha; L = l; }

    public FichaBandejaVM Ficha { get; }
    public LineaBandeja L { get; }

    public string Producto => L.Producto;
    public string Cantidad => L.Cantidad + " × $ " + InvComun.N0(L.Costo);

    public bool Inventariable => L.Inventariable;
    public bool EsGasto => !L.Inventariable;
    public bool Nuevo => L.Nuevo;

    /// <summary>
    /// The invoice text is shown only when it differs from the product name, ignoring case and
    /// outer spaces; " Tornillo " against "TORNILLO" hides it.
    /// </summary>
    public bool MostrarDescripcion
        => !string.Equals(L.Descripcion.Trim(), L.Producto.Trim(), StringComparison.OrdinalIgnoreCase);

    public string Descripcion => "En la factura: " + L.Descripcion;

    public IBrush Color => L.Inventariable ? Paleta.Verde : Paleta.Ambar;
    public IBrush Fondo => L.Inventariable ? Paleta.FondoVerde : Paleta.FondoAmbar;
    public string Ayuda => L.Inventariable
        ? "Va al inventario. Clic si es un gasto o servicio (no entra al stock; Gescom lo recuerda para este proveedor)"
        : "Es un gasto o servicio: no entra al inventario. Clic si sí va al inventario";
}

/// <summary>
/// Una factura de la bandeja ya mirada por <see cref="PrototipoCompras"/>,
/// con la etapa y el motivo que ella le vio y los textos listos para pegar en una tarjeta.
/// </summary>
public sealed class FichaBandejaVM
{
    /// <summary>Hasta cuántas líneas del detalle caben en la ficha; el resto se ve al abrirla.</summary>
    public const int LineasVisibles = 6;

    public FichaBandejaVM(FichaBandeja f, string correoFacturacion = "")
    {
        F = f;
        CorreoFacturacion = correoFacturacion;
        // Only the first six lines get view models, so a 9-line detail yields 6 here and MasLineas
        // reads "+3 líneas más".
        Detalle = f.Detalle.Take(LineasVisibles).Select(l => new LineaBandejaVM(this, l)).ToList();
    }

    public FichaBandeja F { get; }

    public IReadOnlyList<LineaBandejaVM> Detalle { get; }
    public bool TieneDetalle => Detalle.Count > 0;
    /// <summary>
    /// Empty when every line already fits on the card.
    /// </summary>
    public string MasLineas => F.Detalle.Count <= LineasVisibles ? ""
        : $"+{F.Detalle.Count - LineasVisibles} líneas más: haz clic para verlas todas";
    public bool HayMasLineas => F.Detalle.Count > LineasVisibles;

    /// <summary>Lo que no entraría al stock, aunque la factura venga íntegra.</summary>
    public int Gastos => F.Detalle.Count(l => !l.Inventariable);
    public string GastosTxt => Gastos == 1 ? "1 gasto (no entra al stock)" : $"{Gastos} gastos (no entran al stock)";
    /// <summary>
    /// The expense badge appears only on cards in the Lista stage.
    /// </summary>
    public bool TieneGastos => EsLista && Gastos > 0;

    /// <summary>
    /// Falls back to the RUT when the name is blank after trimming.
    /// </summary>
    public string Proveedor => F.Doc.ProveedorNombre.Trim().Length > 0
        ? F.Doc.ProveedorNombre.Trim()
        : F.Doc.ProveedorRut;
    public string Documento => TipoCorto + " N° " + F.Doc.Folio;
    /// <summary>
    /// Parsed with the invariant culture and shown as day-month-year; text that does not parse is
    /// shown as it came.
    /// </summary>
    public string Fecha => DateTime.TryParse(F.Doc.Fecha,
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
        out var f)
            ? f.ToString("dd-MM-yyyy") : F.Doc.Fecha;
    public string Monto => "$ " + InvComun.N0(F.Doc.Monto);

    public string Motivo => F.Motivo;
    public bool TieneMotivo => F.Motivo.Length > 0;

    public string LineasTxt => F.Lineas == 1 ? "1 línea" : $"{F.Lineas} líneas";
    public bool TieneLineas => F.Lineas > 0;

    public string NuevosTxt => F.Nuevos == 1 ? "1 producto nuevo" : $"{F.Nuevos} productos nuevos";
    public bool TieneNuevos => F.Nuevos > 0;

    public bool EsLista => F.Etapa == EtapaBandeja.Lista;
    public bool EsRevisar => F.Etapa == EtapaBandeja.Revisar;
    public bool EsLlego => F.Etapa == EtapaBandeja.Llego;

    /// <summary>
    /// Any stage other than Lista or Revisar, Llego included, gets blue.
    /// </summary>
    public IBrush Franja => EsLista ? Paleta.Verde : EsRevisar ? Paleta.Ambar : Paleta.Azul;

    public string Ayuda => EsLlego
        ? "Abrir esta factura para verla o completarla"
        : "Abrir la revisión de esta factura";

    /// <summary>
    /// Compares the motive by exact text, so any change to that wording turns this action off.
    /// </summary>
    public bool SePuedePedir => EsLlego && F.Motivo == "Solo está en el registro del SII: falta su detalle";

    /// <summary>El correo del proveedor, para pedirle la factura.</summary>
    public string CorreoFacturacion { get; }
    public bool TieneCorreo => CorreoFacturacion.Length > 0;

    public IBrush ColorSobre => TieneCorreo ? Paleta.Azul : Paleta.Ambar;
    public string AyudaSobre => TieneCorreo
        ? "Pedir esta factura al proveedor: se le escribe a " + CorreoFacturacion
        : "Pedir esta factura al proveedor. No tiene correo de contacto ni WhatsApp: te lo pediré una vez y queda en su ficha";

    /// <summary>
    /// Needs the exact motive text and also a true result from EscanerFacturas.PuedeVisar(),
    /// checked each time the property is read.
    /// </summary>
    public bool SePuedeVisar => EsLlego && F.Motivo == "Leída de una foto o PDF: revísala y dale el visto bueno"
                                && EscanerFacturas.PuedeVisar();

    /// <summary>
    /// Cases are tried in order, so a type containing both "exenta" and "crédito" is labelled as a
    /// credit note.
    /// </summary>
    private string TipoCorto => F.Doc.Tipo.ToLowerInvariant() switch
    {
        var d when d.Contains("crédito") || d.Contains("credito") => "Nota de crédito",
        var d when d.Contains("exenta") => "Factura exenta",
        var d when d.Contains("guía") || d.Contains("guia") => "Guía",
        var d when d.Contains("boleta") => "Boleta",
        _ => "Factura",
    };
}
