using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.NotasSii;

namespace PrivoRix.ViewModels;

/// <summary>Una venta para la grilla (curso) de la consulta.</summary>
public partial class VentaRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _marcada;

    public long Id { get; init; }

    /// <summary>
    /// La venta quedó por emitir; se refleja en <see cref="TipoTexto"/>.
    /// </summary>
    public bool PorEmitir { get; init; }

    public string Fecha { get; init; } = "";
    public string Tipo { get; init; } = "";
    /// <summary>
    /// Appends the pending-issue suffix to the raw type, e.g. "Factura" becomes "Factura · por
    /// emitir"; Tipo itself stays unchanged.
    /// </summary>
    public string TipoTexto => PorEmitir ? Tipo + " · por emitir" : Tipo;
    public string Folio { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Vendedor { get; init; } = "";
    public double Total { get; init; }
    public double Adeudado { get; init; }
    public string Estado { get; init; } = "";
    public string Medio { get; init; } = "";
    /// <summary>
    /// Rounds before formatting, so 1234.6 shows as "$1.235" under es-CL grouping; the "$" is
    /// prepended by hand, not taken from the culture.
    /// </summary>
    public string TotalTexto => "$" + Math.Round(Total).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
    public string AdeudadoTexto => "$" + Math.Round(Adeudado).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
    public long ClienteId { get; init; }
    public string FechaOrden { get; init; } = "";
    public string Sucursal { get; init; } = "";
    public double Neto { get; init; }
    public double Iva { get; init; }
    public string Forma { get; init; } = "";
    public string NVenta => Id.ToString();
    public string NetoTxt => InvComun.N0(Neto);
    public string IvaTxt => InvComun.N0(Iva);
    public string TotalTxt => InvComun.N0(Total);
    public string AdeudadoTxt => InvComun.N0(Adeudado);

    /// <summary>Notas SII que respaldan esta venta.</summary>
    public string NotasSii { get; init; } = "";

    public bool VerLapiz { get; init; }

    public bool VerBasurero { get; init; }

    /// <summary>
    /// A ClienteId of zero or less counts as no client.
    /// </summary>
    public bool TieneCliente => ClienteId > 0;

    public bool TieneFactura { get; init; }

    /// <summary>Lo avisa la propia venta cuando se marca o se desmarca a sí
    /// misma (p. ej. «Marcar todos» o el propio tilde de cada fila).</summary>
    public Action? AlMarcar { get; set; }

    /// <summary>
    /// Al menos una Nota SII referencia esta venta. </summary>
    public bool HayNotasSii => NotasSii.Length > 0;

    /// <summary>
    /// Deja de poder marcarse para ningún tipo de masivo.
    /// </summary>
    public bool Bloqueada { get; init; }

    public bool BloqueadaPorNota { get; init; }
    /// <summary>
    /// Only Bloqueada decides whether a row can be marked; BloqueadaPorNota does not affect it
    /// here.
    /// </summary>
    public bool Marcable => !Bloqueada;

    /// <summary>
    /// Blocked rows are drawn at 0.55 opacity to dim them without hiding them.
    /// </summary>
    public double Opacidad => Bloqueada ? 0.55 : 1.0;

    /// <summary>
    /// Setting Marcada back to false inside its own change handler re-enters this method with
    /// false, which then fires AlMarcar, so listeners still see the reverted state.
    /// </summary>
    partial void OnMarcadaChanged(bool value)
    {
        // Una fila bloqueada nunca queda marcada, se entre por donde se entre.
        if (value && Bloqueada) { Marcada = false; return; }
        AlMarcar?.Invoke();
    }
}

/// <summary>Un abono de la venta, para el modal de deuda.</summary>
public class AbonoRow
{
    public string Fecha { get; init; } = "";
    public string Medio { get; init; } = "";
    public string Monto { get; init; } = "";
}

/// <summary>Un ítem de la venta (detalle de la derecha).</summary>
public class DetalleRow
{
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Precio { get; init; } = "";
    public double Cantidad { get; init; }
    public string Subtotal { get; init; } = "";

    /// <summary>Descripción ampliada de la línea.</summary>
    public string Extra { get; init; } = "";
    public bool TieneExtra => Extra.Length > 0;

    public string Producto { get; init; } = "";

    /// <summary>Stock de esta línea — «-» si no se conoce.</summary>
    public string Stock { get; init; } = "-";

    /// <summary>Unidad de medida de esta línea — «-» si no se conoce.</summary>
    public string Unidad { get; init; } = "-";

    public string CantidadTxt { get; init; } = "";
    public string NetoTxt { get; init; } = "";
    public string PrecioTxt { get; init; } = "";
    public string DsctoTxt { get; init; } = "";
    public string SubtotalTxt { get; init; } = "";
}

public sealed partial class PeriodoRapido : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Nombre { get; init; } = "";

    /// <summary>
    /// Assigned after construction by the owner; null-forgiving, so it must be set before the view
    /// binds to it.
    /// </summary>
    public System.Windows.Input.ICommand Elegir { get; set; } = null!;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _activo;
}

public sealed class ContadoRow
{
    public AuditoriaItem Item { get; init; } = new();

    public string Nombre => Item.ProductoNombre;
    public string Linea => $"{Item.ProductoCodigo} · Sist {AuditoriaInventarioService.Cant(Item.StockSistema)} · Cont {AuditoriaInventarioService.Cant(Item.StockContado)}";

    /// <summary>
    /// Unknown or empty incidence codes fall through to an em dash rather than showing the raw
    /// code.
    /// </summary>
    public string Badge => Item.Incidencia switch
    {
        "CUADRA" => "Cuadra",
        "FALTANTE" => "Faltante",
        "SOBRANTE" => "Sobrante",
        "MERMA" => "Merma",
        "FALTANTE_CON_MERMA" => "Faltante+merma",
        "SOBRANTE_CON_MERMA" => "Sobrante+merma",
        _ => "—",
    };

    /// <summary>
    /// Prefix matching makes FALTANTE_CON_MERMA red and SOBRANTE_CON_MERMA green, while only an
    /// exact MERMA is amber.
    /// </summary>
    public bool BadgeRojo => Item.Incidencia.StartsWith("FALTANTE", StringComparison.Ordinal);
    public bool BadgeVerde => Item.Incidencia.StartsWith("SOBRANTE", StringComparison.Ordinal);
    public bool BadgeAmbar => Item.Incidencia == "MERMA";
    /// <summary>
    /// Gris catches everything else, including CUADRA and unknown codes, so exactly one colour flag
    /// is true per row.
    /// </summary>
    public bool BadgeGris => !BadgeRojo && !BadgeVerde && !BadgeAmbar;

    /// <summary>
    /// Differences within 0.00001 of zero count as zero, absorbing floating-point noise; only
    /// positive values get an explicit "+" sign.
    /// </summary>
    public string DifTexto => (Item.Diferencia > 0.00001 ? "+" : "") + AuditoriaInventarioService.Cant(Item.Diferencia);
    public bool DifNegativa => Item.Diferencia < -0.00001;
    public bool DifPositiva => Item.Diferencia > 0.00001;
    /// <summary>
    /// DifNegativa, DifPositiva and DifCero are mutually exclusive and always cover every value.
    /// </summary>
    public bool DifCero => !DifNegativa && !DifPositiva;
}

/// <summary>Un producto del conteo listo para mostrar en el modal de
/// resultado.</summary>
public sealed class ResultadoConteoRow
{
    public ProductoConteo Producto { get; init; } = new();

    public string Nombre => Producto.Nombre;
    public string Codigo => Producto.Codigo;
    public string Sistema => AuditoriaInventarioService.Cant(Producto.StockSistema);
}
