using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Tarjeta de una venta en pausa, para la barra de cierre.</summary>
public sealed class BorradorFila
{
    public BorradorFila(PrivoRix.Services.BorradoresVenta.Borrador b) { B = b; }
    public PrivoRix.Services.BorradoresVenta.Borrador B { get; }
    public string Fecha => B.Guardado.ToString("dd-MM-yyyy HH:mm");
    public string Cliente => B.Cliente.Length > 0 ? B.Cliente : "Sin cliente";
    /// <summary>
    /// Capitalises only the first letter. An empty type gives an empty string rather than failing
    /// on the index.
    /// </summary>
    public string Tipo => B.Tipo.Length > 0
        ? char.ToUpper(B.Tipo[0]) + B.Tipo[1..].ToLowerInvariant() : "";
    public string Lineas => B.Lineas == 1 ? "1 línea" : (B.Lineas + " líneas");
    public string Total => "$ " + InvComun.N0(B.Total);
    /// <summary>
    /// Any origin other than exactly "manual" counts as automatic, including an empty one.
    /// </summary>
    public bool Automatico => B.Origen != "manual";
    public bool Manual => !Automatico;
    public string OrigenTxt => Automatico ? "Guardado solo al facturar" : "Guardado por ti";
    public string Usuario => B.Usuario;
}

public partial class ItemCarro : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long ProductoId { get; init; }
    public double Stock { get; init; }
    public bool CantidadFija { get; init; }
    public bool SinInventario { get; init; }
    /// <summary>
    /// NTA 4: null = el producto no tiene máximo configurado y el Carro se
    /// comporta como antes (la cantidad no se topa). Un valor = tope duro
    /// por producto, no el stock global.
    /// </summary>
    public double? StockMaximo { get; init; }
    /// <summary>NTA 4: se dispara cuando la cantidad se topa con StockMaximo.</summary>
    public Action? StockInsuficiente { get; set; }

    /// <summary>
    /// Items without inventory show "-" instead of a quantity. The format uses the current culture,
    /// not es-CL.
    /// </summary>
    public string StockTexto => SinInventario ? "-" : Stock.ToString("0.##");

    public double PrecioDetallista { get; init; }

    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double IvaRate { get; init; } = 0.19;
    /// <summary>Tramos de precio por cantidad; vacío = sin descuento automático.</summary>
    public IReadOnlyList<PrivoRix.Services.PreciosCantidadService.Tramo> Tramos { get; set; } =
        Array.Empty<PrivoRix.Services.PreciosCantidadService.Tramo>();

    /// <summary>Precio calculado por tramo; el que se cargó inicialmente.</summary>
    public double PrecioAuto { get; set; }
    public double PrecioBase { get; set; }

    private static readonly System.Globalization.CultureInfo Cl =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    private void PrecioPorCantidad()
    {
        if (Tramos.Count == 0 || PrecioBase <= 0) return;
        // No pisa un precio editado a mano: solo recalcula mientras siga
        // siendo el que le correspondía al tramo.
        if (Math.Abs(PrecioUnitario - PrecioAuto) > 0.0001) return;
        var nuevo = PrivoRix.Services.PreciosCantidadService.PrecioPara(
            Tramos, Cantidad, PrecioBase);
        // Skipping an unchanged price avoids raising PrecioUnitario's change notifications when
        // the quantity moves within the same tier.
        if (Math.Abs(nuevo - PrecioUnitario) < 0.0001) return;
        // PrecioAuto is updated before PrecioUnitario so that the next quantity change still sees
        // the price as automatic.
        PrecioAuto = nuevo;
        PrecioUnitario = nuevo;
    }

    /// <summary>Neto sin IVA.</summary>
    private double NetoUnitario =>
        IvaRate > 0 ? PrecioUnitario / (1 + IvaRate) : PrecioUnitario;

    // El neto editable usa el mismo patrón de borrador que el precio de
    // venta: lo que se está escribiendo se guarda tal cual y, al salir,
    // se parsea, recalcula el precio con IVA y se reformatea en el acto.
    private string? _netoEscrito;

    public string NetoEditable
    {
        // Net is shown rounded to 2 decimals and uses the IVA rate of this line. With a rate of 0
        // or less, it equals the gross price.
        get => _netoEscrito ?? "$ " + Math.Round(NetoUnitario, 2).ToString("#,##0.##", Cl);
        set
        {
            _netoEscrito = value;
            // Until the text parses, the price stays put. The gross price keeps 4 decimals, so a
            // net of 10.000 at 19% gives 11.900.
            if (LeerPrecio(value) is { } n)
                PrecioUnitario = Math.Round(n * (1 + IvaRate), 4);
        }
    }

    /// <summary>
    /// Al salir del campo de neto. No basta con borrar el borrador:
    /// PrecioUnitario no cambió, así que la etiqueta no se actualizaría.
    /// </summary>
    public void FormatearNeto()
    {
        _netoEscrito = null;
        // The notification has to be raised by hand here, because clearing the draft alone does
        // not change PrecioUnitario.
        OnPropertyChanged(nameof(NetoEditable));
    }


    /// <summary>
    /// Descuento por porcentaje (NTA Carro): el subtotal baja, igual que en
    /// Gescom web. 0 = sin descuento.
    /// </summary>
    [ObservableProperty]
    private double _descuentoPct;

    partial void OnDescuentoPctChanged(double value)
    {
        // Out-of-range values are clamped by setting the property again. That re-runs this handler
        // with the clamped value, so the notifications below fire once per pass.
        if (value < 0) DescuentoPct = 0;
        else if (value > 100) DescuentoPct = 100;
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalTexto));
        OnPropertyChanged(nameof(SubtotalRapido));
        OnPropertyChanged(nameof(NetoTexto));
        OnPropertyChanged(nameof(SubtotalNetoTexto));
        OnPropertyChanged(nameof(DescuentoTexto));
        OnPropertyChanged(nameof(TieneDescuento));
    }

    /// <summary>
    /// Net is derived from the already discounted, rounded subtotal, so it can differ by a peso
    /// from the sum of the unit nets.
    /// </summary>
    public string SubtotalNetoTexto => Math.Round(
        IvaRate > 0 ? Subtotal / (1 + IvaRate) : Subtotal).ToString("N0", Cl);

    /// <summary>
    /// The discount applies to the whole line and the result is rounded to cents. For example, 3 ×
    /// 1.000 with 10% off gives 2.700.
    /// </summary>
    public double Subtotal => Math.Round(Cantidad * PrecioUnitario * (1 - DescuentoPct / 100), 2);
    public string SubtotalTexto => Math.Round(Subtotal).ToString("N0", Cl);
    public string CantidadTexto => Cantidad.ToString("#,##0.###", Cl);
    public string PrecioTexto => "$" + PrecioUnitario.ToString("#,##0.####", Cl);

    public string DescuentoTexto => DescuentoPct.ToString("0.##", Cl) + " %";
    public bool TieneDescuento => DescuentoPct > 0;

    /// <summary>Miniatura del producto; nula si no tiene foto en inventario.</summary>
    [ObservableProperty]
    private Avalonia.Media.Imaging.Bitmap? _imagen;

    partial void OnImagenChanged(Avalonia.Media.Imaging.Bitmap? value)
    {
        OnPropertyChanged(nameof(TieneImagen));
    }

    /// <summary>
    /// Detalle de presentación — NTA 4: se saca de la grilla de CarroGrid y se
    /// vuelve un panel desplegable dentro de la línea (como en Gescom web).
    /// </summary>
    [ObservableProperty] private string _detalle = "";

    /// <summary>NTA 4: panel de detalle abierto/cerrado.</summary>
    [ObservableProperty] private bool _mostrarDetalle;

    public bool TieneImagen => Imagen != null;

    public string SubtotalRapido => "$ " + Math.Round(Subtotal).ToString("N0", Cl);

    // El campo de precio es de texto libre: lo que se está escribiendo se
    // guarda en un borrador y se edita tal cual. Parsear y reformatear en
    // cada tecla reemplazaba la propiedad completa, el binding redibujaba
    // el campo con el valor "bonito" y el cursor saltaba al final.
    private string? _precioEscrito;

    public string PrecioEditable
    {
        get => _precioEscrito ?? "$ " + PrecioUnitario.ToString("#,##0.####", Cl);
        set
        {
            _precioEscrito = value;
            if (LeerPrecio(value) is { } n) PrecioUnitario = n;
        }
    }

    /// <summary>
    /// Al salir del campo: se descarta el borrador y el binding vuelve a
    /// mostrar el valor formateado. No se reasigna PrecioUnitario porque
    /// este solo cambia cuando el texto ya parseó a un número.
    /// </summary>
    public void FormatearPrecio()
    {
        _precioEscrito = null;
        OnPropertyChanged(nameof(PrecioEditable));
    }

    /// <summary>"12.345" → 12345, "1.234,5" → 1234.5; null si no es número.</summary>
    public static double? LeerPrecio(string? texto)
    {
        // Strips "$" and spaces so the displayed format "$ 12.345" can be pasted back and still
        // parse.
        var limpio = (texto ?? "").Replace("$", "").Replace(" ", "").Trim();
        if (limpio.Length == 0) return null;
        // With a comma present, the comma is the decimal mark and every dot is a thousands
        // separator: "1.234,5" → "1234.5" → 1234.5.
        if (limpio.Contains(','))
            limpio = limpio.Replace(".", "").Replace(',', '.');
        else if (limpio.Count(c => c == '.') > 1 ||
                 (limpio.Contains('.') && limpio.Length - limpio.IndexOf('.') == 4))
            limpio = limpio.Replace(".", ""); // Separadores de miles
        // Parsed with the invariant culture because the text has already been normalised to a dot
        // decimal point. Negative values and anything that does not parse give null, so the caller
        // leaves the price as it was.
        return double.TryParse(limpio, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0
            ? v : null;
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal point is always a dot, unlike the es-CL display
    /// texts.
    /// </summary>
    public string CantidadCorta => Cantidad.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public string NetoTexto
    {
        get
        {
            // Unlike Subtotal, this is a per-unit figure after the discount, shown with 2
            // decimals.
            var neto = PrecioUnitario * (1 - DescuentoPct / 100);
            return (IvaRate > 0 ? neto / (1 + IvaRate) : neto).ToString("N2", Cl);
        }
    }

    [ObservableProperty]
    private double _cantidad = 1;

    [ObservableProperty]
    private double _precioUnitario;

    partial void OnCantidadChanged(double value)
    {
        // Zero or negative quantities snap back to 1. The recursive set runs this handler again
        // with 1, and that pass does the notifications and repricing.
        if (value <= 0) { Cantidad = 1; return; }
        // A cap of 0 or less is treated as no cap. The clamp re-enters this handler with the
        // capped value, so the return skips a duplicate update.
        if (StockMaximo is { } tope && tope > 0 && value > tope)
        {
            // NTA 4: señal explícita cuando se escribe más de lo que hay.
            Cantidad = tope;
            // Runs after the clamp, so the callback sees the quantity already set to the cap.
            StockInsuficiente?.Invoke();
            return;
        }
        PrecioPorCantidad();
        OnPropertyChanged(nameof(SubtotalNetoTexto));
        OnPropertyChanged(nameof(Subtotal)); OnPropertyChanged(nameof(SubtotalTexto));
        OnPropertyChanged(nameof(SubtotalRapido));
        OnPropertyChanged(nameof(CantidadCorta));
        OnPropertyChanged(nameof(CantidadTexto));
    }

    partial void OnPrecioUnitarioChanged(double value)
    {
        // While the user is typing a price, the field is not refreshed, so the cursor does not
        // jump mid-typing. NetoEditable below follows the same rule.
        if (_precioEscrito == null) OnPropertyChanged(nameof(PrecioEditable));
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalTexto));
        OnPropertyChanged(nameof(SubtotalRapido));
        OnPropertyChanged(nameof(NetoTexto));
        OnPropertyChanged(nameof(PrecioTexto));
        if (_netoEscrito == null) OnPropertyChanged(nameof(NetoEditable));
        OnPropertyChanged(nameof(SubtotalNetoTexto));
    }
}

public class ResultadoBusqueda
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public double Precio { get; init; }

    /// <summary>Existencia actual.</summary>
    public double Stock { get; init; }
    public string Unidad { get; init; } = "";
    public long? Plu { get; init; }
    public bool SinInventario { get; init; }

    /// <summary>Texto para la lista: "Nombre (Código)".</summary>
    public string TextoLista => $"{Nombre} ({Codigo})";
    /// <summary>NTA Ventas: stock con su unidad, "-" si no aplica.</summary>
    public string StockUnidad => ((SinInventario ? "-" : Stock.ToString("0.##")) + " " + Unidad).Trim();

    /// <summary>Texto del precio con separador de miles.</summary>
    public string PrecioTexto => "$" + Precio.ToString("#,##0.##", System.Globalization.CultureInfo.GetCultureInfo("es-CL"));
}

public partial class MedioItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public override string ToString() => Nombre;

    /// <summary>Nombre amigable y estandarizado para mostrar en la UI.
    /// "CHEQUES" del catálogo legado (en mayúsculas por convención) se ve
    /// como "Cheque" al usuario.</summary>
    public string Etiqueta => Nombre.ToUpperInvariant() switch
    {
        "EFECTIVO" => "Efectivo",
        "TARJETAS" or "TARJETA" => "Tarjetas",
        "CHEQUES" or "CHEQUE" => "Cheque",
        "TRANSFER" or "TRANSFERENCIA" => "Transf.",
        "ABONOS" => "Abono",
        "DEBE" => "Debe",
        _ => Nombre.Length > 1
            ? Nombre[..1].ToUpperInvariant() + Nombre[1..].ToLowerInvariant()
            : Nombre
    };

    /// <summary>NTA 07-jun-2026: orden de la pastilla igual al orden de
    /// botones del Gescom web (EFECTIVO TARJETA CHEQUE TRANSFERENCIA y
    /// el resto detrás) — antes el orden era el del catálogo legado.</summary>
    public int OrdenWeb => Nombre.ToUpperInvariant() switch
    {
        "EFECTIVO" => 0,
        "TARJETAS" or "TARJETA" => 1,
        "CHEQUES" or "CHEQUE" => 2,
        "TRANSFER" or "TRANSFERENCIA" => 3,
        // Van detrás de los comunes, DEBE al final, como en el Gescom web
        // (NTA 02-jul-2026).
        "ABONOS" => 8,
        "DEBE" => 9,
        _ => 4
    };

    /// <summary>Ícono de pastilla por medio de pago (no de confirmación).</summary>
    public Avalonia.Media.StreamGeometry? Icono
    {
        get
        {
            // Names that are not listed fall back to the cash icon.
            var key = Nombre.ToUpperInvariant() switch
            {
                "EFECTIVO" => "IconCaja",
                "TRANSFER" or "TRANSFERENCIA" => "IconBanco",
                "TARJETAS" or "TARJETA" => "IconTarjeta",
                "CHEQUES" or "CHEQUE" => "IconCheque",
                "DEBE" => "IconReloj",
                "ABONOS" => "IconAgregar",
                _ => "IconCaja"
            };
            // Returns null when the resource is missing or is not a StreamGeometry. This assumes
            // an Avalonia application is running.
            return Avalonia.Application.Current!.TryGetResource(key, null, out var res)
                ? res as Avalonia.Media.StreamGeometry : null;
        }
    }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Ícono del medio al cobrar, elegido por partes del nombre (admite
    /// variantes como débito, crédito o anulación).
    /// </summary>
    public Avalonia.Media.StreamGeometry? IconoCobro
    {
        get
        {
            var n = Nombre.ToLowerInvariant();
            // Uses substring matching on the lowercased name, so the order of the checks decides
            // ties. A name containing both "transf" and "tarjeta" gets the bank icon.
            var key = n.Contains("efectiv") ? "IconCaja"
                : n.Contains("transf") ? "IconBanco"
                : n.Contains("tarjeta") || n.Contains("débito") || n.Contains("debito")
                    || n.Contains("crédit") || n.Contains("credit") ? "IconTarjeta"
                : n.Contains("cheque") ? "IconCheque"
                : n.Contains("anul") ? "IconAnular"
                : n.Contains("abono") ? "IconAgregar"
                : "IconCaja";
            return Avalonia.Application.Current!.TryGetResource(key, null, out var res)
                ? res as Avalonia.Media.StreamGeometry : null;
        }
    }
}

public partial class CatPill : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public int Cantidad { get; init; }
    /// <summary>
    /// A pill with Id 0 shows only its name, with no count.
    /// </summary>
    public string Texto => Id == 0 ? Nombre : $"{Nombre} ({Cantidad.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-CL"))})";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;
}
