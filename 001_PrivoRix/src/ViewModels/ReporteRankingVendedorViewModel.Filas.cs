using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

/// <summary>Detalle de una venta del ranking: qué se vendió y a nombre de quién.
/// Se abre en el "ⓘ" de la fila, sin salir del reporte.</summary>
public class DetalleVentaRanking : ObservableObject
{
    public NodoDocumentoVendedor Doc { get; init; } = null!;
    public string Vendedor   { get; init; } = "";
    public string Sucursal   { get; init; } = "";
    public string MedioPago  { get; init; } = "";
    /// <summary>Hora de la venta (hh:mm), o vacío si el Excel no la trae.</summary>
    public string Hora       { get; init; } = "";
    /// <summary>Detalle del texto del movimiento: quién lo hizo y dónde.</summary>
    public string Detalle    { get; init; } = "";
    /// <summary>Desglose tributario informado por el sistema: ese es el dato fiel,
    /// no una proyección de las líneas.</summary>
    public double Iva { get; init; }
    /// <summary>RUT del comprador, si se informó (vacío en boletas).</summary>
    public string Rut { get; init; } = "";

    public string Titulo   => Doc.Titulo;
    public string Cliente  => Doc.Cliente;
    public bool   ConRut   => Rut.Length > 0;
    /// <summary>Fecha y hora de la venta en una sola línea.</summary>
    public string FechaHora => Doc.FechaTexto + (Hora.Length > 0 ? " · " + Hora : "");
    public string NetoTexto  => ReporteRankingVendedorViewModel.Clp(Doc.Neto);
    public string IvaTexto   => ReporteRankingVendedorViewModel.Clp(Iva);
    public string TotalTexto => ReporteRankingVendedorViewModel.Clp(Doc.Total);
    public bool   HayNotas   => Doc.HayNotas;
    public string NotasTexto => "−" + ReporteRankingVendedorViewModel.Clp(Doc.NotasCredito);

    /// <summary>Monto que el cliente todavía debe de esta venta (del informe de
    /// Cuentas por Cobrar). 0 significa que no consta adeudo (pagada o boleta).</summary>
    public double Adeudado { get; init; }
    public bool   Debe         => Doc.Debe;
    public string AdeudadoTexto => ReporteRankingVendedorViewModel.Clp(Adeudado);
    public string EstadoTexto   => Doc.Debe ? "DEBE" : "PAGADO";

    /// <summary>
    /// Whitespace-only detail counts as no detail.
    /// </summary>
    public bool HayDetalle => Detalle.Trim().Length > 0;

    /// <summary>Hay un PDF ligado: el reporte de origen que el excel apunta por ruta.</summary>
    public bool   TieneArchivo => Doc.TieneArchivo;
    public IReadOnlyList<LineaDocumentoVendedor> Lineas => Doc.Lineas;
    /// <summary>No hay productos del documento contra los que cruzar cada línea.</summary>
    public bool   SinLineas     => Doc.SinLineas;
    /// <summary>
    /// Singular only for exactly one product: "1 producto", "0 productos", "3 productos".
    /// </summary>
    public string NLineasTexto  => Doc.Lineas.Count + (Doc.Lineas.Count == 1 ? " producto" : " productos");
}

/// <summary>Comisión de un documento del vendedor: la base (venta pura, sin IVA) y
/// esa base por su porcentaje de comisión.</summary>
public class ComisionDocumentoRow
{
    public NodoDocumentoVendedor Doc { get; init; } = null!;
    public double Base { get; init; }
    public double Comision { get; init; }

    public string FechaTexto => Doc.FechaTexto;
    public string Titulo     => Doc.Titulo;
    public string Cliente    => Doc.Cliente;
    public string BaseTexto     => ReporteRankingVendedorViewModel.Clp(Base);
    public string ComisionTexto => ReporteRankingVendedorViewModel.Clp(Comision);

    public bool   Debe       => Doc.Debe;
    public bool   HayNotas   => Doc.HayNotas;
    public string NotasTexto => Doc.NotasTexto;
}

/// <summary>Fila de la liquidación de comisiones: un vendedor, su porcentaje editable
/// y el monto que se le debe pagar. El detalle documento a documento se expande.</summary>
public partial class ComisionVendedorRow : ObservableObject
{
    private readonly System.Func<ComisionVendedorRow, double, string> _guardar;
    private readonly System.Action _alCambiar;

    public string Vendedor { get; init; } = "";
    public string ColorHex { get; init; } = "#2563eb";
    /// <summary>USUARIO del ranking. 0 = hay ventas de un nombre que nadie encontró en la
    /// gestión de usuarios ("Desconocido"); ahí no hay a quién guardarle un porcentaje.</summary>
    public long   UsuarioId { get; init; }
    /// <summary>Ficha del sistema del mismo vendedor, por el RUT de su usuario. Mientras no
    /// sea vendedor ni esté activa no aparece acá, y su porcentaje no se puede guardar:
    /// quedaría engrosando la lista en silencio sin pagarlo nunca.</summary>
    public long?  PersonalId { get; set; }
    /// <summary>El nombre existe como usuario del sistema. Si no, es una sucursal, un
    /// vendedor antiguo o un error de tipeo, y se avisa para que no pase desapercibido.</summary>
    public bool   ExisteUsuario { get; init; }
    public double Ventas { get; init; }
    /// <summary>Ventas sin IVA menos notas de crédito: el peso de la venta pura, que es
    /// sobre lo que se calcula el pago.</summary>
    public double Base { get; init; }
    public double NotasCredito { get; init; }
    /// <summary>El código del usuario existe en la gestión de usuarios: se puede guardar
    /// su porcentaje. El nombre siempre cruza con las carpetas, se pueda o no.</summary>
    public bool   PuedeEditar { get; init; }

    [ObservableProperty] private double _pct;
    public System.Collections.Generic.List<ComisionDocumentoRow> Documentos { get; set; } = new();

    /// <summary>El porcentaje tal como se escribe: "9,5". Tiene que ser observable, o el
    /// TextBox lo escribe enlazado de una sola vía y el "%" desaparece al guardar.</summary>
    [ObservableProperty] private string _pctTexto;
    /// <summary>Por qué el texto no se guardó ("Entre 0 y 100"): algo tiene que decirlo, o
    /// parece que un número negativo bajó la comisión en silencio.</summary>
    [ObservableProperty] private string _errorPct = "";
    [ObservableProperty] private bool _abierto;
    /// <summary>Se acaba de guardar su porcentaje: es la única señal, tiene que verse.</summary>
    [ObservableProperty] private bool _guardado;

    public ComisionVendedorRow(System.Func<ComisionVendedorRow, double, string> guardar,
                               System.Action alCambiar, double pct)
    {
        _guardar = guardar;
        _alCambiar = alCambiar;
        // Same as above: the field is set directly so OnPctChanged does not fire and _alCambiar is
        // not called while the row is being built.
        _pct = pct;
        // Assigned to the backing field, so building the row neither runs OnPctTextoChanged nor
        // calls the save callback for the starting percentage.
        _pctTexto = FormatoPct(pct);
    }

    /// <summary>
    /// Example: a base of 1.000.000 at 9,5% gives a commission of 95.000.
    /// </summary>
    public double Comision => Base * Pct / 100;
    /// <summary>
    /// A new brush is built on every read, and an invalid ColorHex throws when the value is parsed.
    /// </summary>
    public IBrush Pincel => new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(ColorHex));

    public string VentasTexto    => ReporteRankingVendedorViewModel.Clp(Ventas);
    public string BaseTexto      => ReporteRankingVendedorViewModel.Clp(Base);
    /// <summary>
    /// With no credit notes a dash is shown instead of "−$0".
    /// </summary>
    public string NotasTexto     => NotasCredito == 0 ? "—" : "−" + ReporteRankingVendedorViewModel.Clp(NotasCredito);
    public string ComisionTexto  => ReporteRankingVendedorViewModel.Clp(Comision);
    public string NDocsTexto     => ReporteRankingVendedorViewModel.Num(Documentos.Count);
    /// <summary>Comisión 0: fila atenuada y con aviso, porque su monto no cuadra.</summary>
    public bool   SinPct         => Pct == 0;
    public bool   HayErrorPct    => ErrorPct.Length > 0;

    /// <summary>
    /// Uses the es-CL format, so 9.5 is written as "9,5" and 10 as "10". OnPctTextoChanged reads it
    /// back by treating "," as the decimal point.
    /// </summary>
    private static string FormatoPct(double v) => v.ToString("0.##",
        System.Globalization.CultureInfo.GetCultureInfo("es-CL"));

    partial void OnPctChanged(double value)
    {
        OnPropertyChanged(nameof(Comision));
        OnPropertyChanged(nameof(ComisionTexto));
        OnPropertyChanged(nameof(SinPct));
        // Los documentos llevan su base y su comisión calculadas: se rehacen al cambiar
        // el porcentaje, para que el detalle no muestre cifras de antes.
        Documentos = Documentos.Select(d => new ComisionDocumentoRow
            { Doc = d.Doc, Base = d.Base, Comision = d.Base * value / 100 }).ToList();
        OnPropertyChanged(nameof(Documentos));
        // Cambia el total del panel.
        _alCambiar();
    }

    /// <summary>Lee lo que se escribe en la celda, con o sin "%" y con , o . como decimal.
    /// Rechaza lo que no se puede cobrar: 0 o más, y no más de 100.</summary>
    partial void OnPctTextoChanged(string value)
    {
        // Both "," and "." end up as the decimal point and the text is then parsed with the
        // invariant culture, so "9,5", "9.5" and "9,5%" all read as 9.5. A thousands separator is
        // not supported: "1.000" reads as 1.
        var t = (value ?? "").Trim().Replace("%", "").Replace(',', '.');
        // An emptied cell counts as 0%, which passes the range check and is saved like any other
        // value.
        if (t.Length == 0) t = "0";
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var p)
            || p < 0 || p > 100)
        {
            // El error se nombra: corregirlo en silencio y guardar esa cifra es peor que
            // no guardar.
            ErrorPct = "Entre 0 y 100";
            return;
        }
        // Rounded to two decimals so the stored value matches what FormatoPct shows ("0.##"):
        // 9.456 is saved as 9.46.
        p = System.Math.Round(p, 2);
        ErrorPct = "";
        // A difference below 0.0001 counts as no change, so retyping the same value (e.g. "9,5"
        // over 9.5) never calls the save callback and never marks the row as saved.
        if (System.Math.Abs(p - Pct) < 0.0001) return;
        // The save callback returns null on success and an error message otherwise; the percentage
        // only takes the new value after a null, so a rejected save leaves Pct, Comision and the
        // documents as they were.
        var error = _guardar(this, p);
        // Que el sistema no lo pueda guardar no es fallo del tipeo, es de la ficha: se dice.
        if (error != null) { ErrorPct = error; return; }
        Pct = p;
        Guardado = true;
    }

    partial void OnErrorPctChanged(string value) => OnPropertyChanged(nameof(HayErrorPct));

    [RelayCommand] private void Alternar() => Abierto = !Abierto;
}

/// <summary>Fila plana de la tabla del ranking, con los textos ya formateados.</summary>
public class RankingVendedorRow
{
    public int    Posicion { get; init; }
    public long   Id       { get; init; }
    public string Vendedor { get; init; } = "";
    public long   NVentas  { get; init; }
    public double Total    { get; init; }
    public double Neto     { get; init; }
    public double Ticket   { get; init; }
    public double ComisionPct   { get; init; }
    public double ComisionMonto { get; init; }
    public string UltimaVenta { get; init; } = "";
    /// <summary>Porcentaje del universo (0 a 100).</summary>
    public double Pct      { get; init; }
    public string ColorHex { get; init; } = "#2563eb";

    private static readonly IBrush Oro   = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#D4AF37"));
    private static readonly IBrush Plata = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#9CA3AF"));
    private static readonly IBrush Bronce= new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#CD7F32"));

    public IBrush Pincel => new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(ColorHex));

    /// <summary>Avatar de los tres primeros: oro/plata/bronce. Del cuarto en
    /// adelante queda el color de cada vendedor, para que se siga distinguiendo.</summary>
    public bool EsMedalla => Posicion <= 3;
    /// <summary>
    /// The complement of EsMedalla, exposed on its own so the view can bind to it without a
    /// converter.
    /// </summary>
    public bool SinMedalla => Posicion > 3;
    /// <summary>
    /// Reached only for the first three positions, where EsMedalla is true; any other position gets
    /// the bronze brush here, but that brush is not meant to be shown.
    /// </summary>
    public IBrush MedallaPincel => Posicion switch { 1 => Oro, 2 => Plata, _ => Bronce };

    public string PosicionTexto => Posicion.ToString();
    public string NVentasTexto  => ReporteRankingVendedorViewModel.Num(NVentas);
    public string TotalTexto    => ReporteRankingVendedorViewModel.Clp(Total);
    public string NetoTexto     => ReporteRankingVendedorViewModel.Clp(Neto);
    public string TicketTexto   => ReporteRankingVendedorViewModel.Clp(Ticket);
    /// <summary>
    /// Always uses "." as the decimal point, regardless of the es-CL format used by the other
    /// amounts: 12.34 shows as "12.3%".
    /// </summary>
    public string PctTexto      => Pct.ToString("0.0",
        System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>Pago del vendedor: su porcentaje de comisión y el monto en pesos.</summary>
    public string ComisionTexto =>
        ComisionPct == 0 ? "—"
        : ReporteRankingVendedorViewModel.Num(ComisionPct) + "% · " +
          ReporteRankingVendedorViewModel.Clp(ComisionMonto);
    /// <summary>
    /// UltimaVenta is parsed with the invariant culture and shown as dd-MM-yyyy. Text that does not
    /// parse, including an empty string, shows "—".
    /// </summary>
    public string UltimaTexto   =>
        System.DateTime.TryParse(UltimaVenta, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy") : "—";
}

/// <summary>Fila de la matriz vendedor × mes: un mes por columna según el periodo.</summary>
public class MatrizVendedorRow
{
    public string Vendedor { get; init; } = "";
    public string ColorHex { get; init; } = "";
    /// <summary>Un valor por mes del período, en el mismo orden que las columnas.</summary>
    public List<double> Datos { get; init; } = new();
    public bool EsTotal { get; init; }

    public bool ConColor => ColorHex.Length > 0;
    /// <summary>
    /// When a row has no color (ColorHex empty), it gets a transparent brush instead of parsing an
    /// empty string.
    /// </summary>
    public Avalonia.Media.IBrush Pincel => ConColor
        ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(ColorHex))
        : Avalonia.Media.Brushes.Transparent;

    /// <summary>Monto del mes i. Una raya cuando no hay nada: menos ruido y más lectura.
    /// En el total sí se escribe, aunque sea cero, porque ahí cero no es "no hay".</summary>
    public string Celda(int i)
    {
        // An index past the end of Datos gives an empty cell, so a row with fewer months than
        // columns still renders.
        if (i >= Datos.Count) return "";
        // Compares for exact zero, so a small non-zero amount still shows a figure rather than the
        // dash.
        if (Datos[i] == 0 && !EsTotal) return "—";
        return ReporteRankingVendedorViewModel.Clp(Datos[i]);
    }

    /// <summary>
    /// The row total is summed from Datos every time it is read, so it always matches the month
    /// cells.
    /// </summary>
    public string TotalTexto => ReporteRankingVendedorViewModel.Clp(Datos.Sum());
}

/// <summary>Fila plana de la tabla de documentos, con los totales ya formateados.</summary>
public class DocumentoVendedorRow
{
    public string Doc   { get; init; } = "";
    public long   N     { get; init; }
    public double Total { get; init; }
    public string NTexto     => ReporteRankingVendedorViewModel.Num(N);
    public string TotalTexto => ReporteRankingVendedorViewModel.Clp(Total);
}

/// <summary>Punto mensual de puntos: emitidos y canjeados, lado a lado para ver si convierten.</summary>
public sealed record BarraMesPuntos(string Mes, string Emitidos, string Canjeados,
                             double AltoEmitidos, double AltoCanjeados, string Ayuda);

/// <summary>Fila del recuadro "Por medio": cuánto se acumula y cuánto se canjea por cada una.</summary>
public sealed record BarraMedio(string Medio, string Puntos, string Detalle, double Ancho);

/// <summary>Un socio del archivo del diario, con lo que hay que vigilar en él.</summary>
public sealed class SocioResultadoFila
{
    public PrivoRix.Services.SocioResultado S { get; init; } = null!;

    private static string N(double v) => v.ToString("N0", PrivoRix.Services.EmisionFacturas.Cl);

    public string Nombre       => S.Nombre;
    public string Rut          => S.Rut;
    public string InscritoTexto => S.Inscrito.ToString("dd-MM-yyyy");
    /// <summary>
    /// The yyyyMMdd form sorts as plain text in date order. UltimaOrden uses the same form, with an
    /// empty string when there is no purchase.
    /// </summary>
    public string InscritoOrden => S.Inscrito.ToString("yyyyMMdd");
    public int    Compras      => S.Compras;
    public double Monto        => S.Monto;
    public string MontoTexto   => "$" + N(S.Monto);
    public long   Ganados      => S.Ganados;
    public long   Saldo        => S.Saldo;
    public string UltimaTexto  => S.Ultima?.ToString("dd-MM-yyyy") ?? "-";
    public string UltimaOrden  => S.Ultima?.ToString("yyyyMMdd") ?? "";
    public string Segmento     => S.Segmento;
}
