/*
 * Wraps one estimator result for the purchase grid and exposes its raw values alongside display
 * strings, flags and brushes, all computed on read so the window code can bind to them without
 * converters. Every property reads the wrapped Dato at access time. The only other state is the
 * days-to-cover value, which sets the amber coverage band and feeds the explanation text. Priority
 * drives the label, help text, badge colours and row tint through parallel switches, and any value
 * those switches do not list falls into their default branches.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;


namespace PrivoRix.ViewModels;

/// <summary>Fila de la grilla: el dato + textos y colores ya resueltos
/// (la vista es código de ventana, sin converters).</summary>
public class EstimadorRow
{
    /// <summary>
    /// Days the purchase should cover. It is the upper edge of the amber coverage band and the
    /// figure quoted in ExplicacionTexto.
    /// </summary>
    private readonly int _diasCubrir;
    public EstimadorRow(Services.FilaEstimador f, int diasCubrir)
    {
        Dato = f;
        _diasCubrir = diasCubrir;
    }

    public Services.FilaEstimador Dato { get; }

    /// <summary>Id del producto.</summary>
    public long Id => Dato.ProductoId;
    public string Codigo => Dato.Codigo;
    public string Nombre => Dato.Nombre;
    public string Familia => Dato.Familia;
    public string Proveedor => Dato.ProveedorNombre;
    public double Stock => Dato.Stock;
    public double ConsumoDiario => Dato.ConsumoDiario;
    public double Sugerido => Dato.Sugerido;
    public double TotalNeto => Dato.TotalNeto;
    public Services.PrioridadCompra Prioridad => Dato.Prioridad;
    /// <summary>Cobertura numérica para ordenar; “sin consumo” cuenta al final.</summary>
    public double CoberturaOrden => Dato.DiasCobertura ?? double.MaxValue;

    /// <summary>
    /// Empty strings become placeholders for display, while the raw Codigo/Nombre/Familia/Proveedor
    /// properties keep the empty value.
    /// </summary>
    public string CodigoTexto => Codigo.Length > 0 ? Codigo : "-";
    public string NombreTexto => Nombre.Length > 0 ? Nombre : "-";
    public string FamiliaTexto => Familia.Length > 0 ? Familia : "—";
    public string ProveedorTexto => Proveedor.Length > 0 ? Proveedor : "Sin compras";
    public bool SinProveedor => Proveedor.Length == 0;
    /// <summary>
    /// A row with no supplier is drawn at 55% opacity so it reads as secondary.
    /// </summary>
    public double ProveedorOpacidad => SinProveedor ? 0.55 : 1.0;
    public string UltimaCompraTexto =>
        ReporteClientesInactivosViewModel.FechaDmy(Dato.UltimaCompra, "—");
    public string CodigoFamiliaTexto => CodigoTexto + " · " + FamiliaTexto;
    public string ProveedorFechaTexto =>
        SinProveedor ? "Sin compras registradas" : Proveedor + " · " + UltimaCompraTexto;
    public string ConsumoTotalEtiqueta =>
        $"Consumo total en {Dato.DiasPeriodo} días";
    /// <summary>Costo neto y con IVA de la última compra.</summary>
    public string CostosTexto => $"Último costo: {CostoNetoTexto} neto · {CostoConIvaTexto} con IVA";
    public string StockTexto => EstimadorComprasViewModel.Cant(Stock);
    public bool StockNegativo => Stock < 0;
    public string MinimoTexto => Nivel(Dato.Minimo);
    public string CriticoTexto => Nivel(Dato.Critico);
    public string MaximoTexto => Nivel(Dato.Maximo);
    public string NivelesTexto => $"{Nivel(Dato.Critico)} · {Nivel(Dato.Minimo)} · {Nivel(Dato.Maximo)}";
    public string ConsumoTexto => EstimadorComprasViewModel.Cant(Dato.Consumo);
    public string ConsumoDiarioTexto => EstimadorComprasViewModel.Cant(ConsumoDiario);
    public string ConsumoVentasTexto => EstimadorComprasViewModel.Cant(Dato.ConsumoVentas);
    public string ConsumoProduccionTexto => EstimadorComprasViewModel.Cant(Dato.ConsumoProduccion);
    public string CoberturaTexto =>
        Dato.DiasCobertura is { } d ? EstimadorComprasViewModel.Cant(d) + " días" : "sin consumo";
    /// <summary>&lt; 7 días = rojo.</summary>
    public bool CoberturaRoja => Dato.DiasCobertura is { } d && d < 7;
    /// <summary>
    /// Amber covers [7, _diasCubrir). With _diasCubrir = 30, coverage 12 is amber, 5 is red and 40
    /// is normal. If _diasCubrir is 7 or less, amber never applies. Null coverage ("sin consumo")
    /// is neither red nor amber, so it counts as normal.
    /// </summary>
    public bool CoberturaAmbar =>
        Dato.DiasCobertura is { } d && d >= 7 && d < _diasCubrir;
    public bool CoberturaNormal => !CoberturaRoja && !CoberturaAmbar;
    /// <summary>
    /// Trim removes the trailing space left when Unidad is empty, so "12 " becomes "12".
    /// </summary>
    public string SugeridoTexto =>
        Sugerido > 0 ? (EstimadorComprasViewModel.Cant(Sugerido) + " " + Dato.Unidad).Trim() : "—";
    public bool TieneSugerido => Sugerido > 0;
    public string CostoNetoTexto => "$" + InvComun.N2(Dato.CostoNeto);
    public string CostoConIvaTexto => "$" + InvComun.N2(Dato.CostoConIva);
    /// <summary>
    /// Both totals show a dash whenever nothing is suggested, whatever value Dato carries.
    /// </summary>
    public string TotalNetoTexto => Sugerido > 0 ? "$" + InvComun.N0(Dato.TotalNeto) : "—";
    public string TotalConIvaTexto => Sugerido > 0 ? "$" + InvComun.N0(Dato.TotalConIva) : "—";

    public string PrioridadTexto => Prioridad switch
    {
        Services.PrioridadCompra.Urgente => "URGENTE",
        Services.PrioridadCompra.Pronto => "PRONTO",
        Services.PrioridadCompra.Reponer => "REPONER",
        _ => "OK",
    };

    public string PrioridadAyuda => Prioridad switch
    {
        Services.PrioridadCompra.Urgente => "Stock en o bajo el crítico",
        Services.PrioridadCompra.Pronto => "Stock en o bajo el mínimo",
        Services.PrioridadCompra.Reponer => "No alcanza para los días a cubrir",
        _ => "Stock suficiente",
    };

    // Colores rojo/ámbar/azul/gris; texto oscuro sobre ámbar por contraste.
    private static readonly IBrush FondoUrgente = new ImmutableSolidColorBrush(Color.Parse("#DC3545"));
    private static readonly IBrush FondoPronto = new ImmutableSolidColorBrush(Color.Parse("#FFC107"));
    private static readonly IBrush FondoReponer = new ImmutableSolidColorBrush(Color.Parse("#4A90E2"));
    private static readonly IBrush FondoOk = new ImmutableSolidColorBrush(Color.Parse("#8A8A96"));
    private static readonly IBrush TextoClaro = new ImmutableSolidColorBrush(Colors.White);
    private static readonly IBrush TextoOscuro = new ImmutableSolidColorBrush(Color.Parse("#212529"));
    /// <summary>
    /// Row tints reuse the badge red and amber in the eight-digit form, whose leading byte is
    /// alpha, so the row is shaded lightly instead of filled.
    /// </summary>
    private static readonly IBrush FilaUrgente = new ImmutableSolidColorBrush(Color.Parse("#24DC3545"));
    private static readonly IBrush FilaPronto = new ImmutableSolidColorBrush(Color.Parse("#1FFFC107"));

    public IBrush BadgeFondo => Prioridad switch
    {
        Services.PrioridadCompra.Urgente => FondoUrgente,
        Services.PrioridadCompra.Pronto => FondoPronto,
        Services.PrioridadCompra.Reponer => FondoReponer,
        _ => FondoOk,
    };

    /// <summary>
    /// Dark text is used only on the amber Pronto badge. Every other badge gets white text.
    /// </summary>
    public IBrush BadgeTexto => Prioridad == Services.PrioridadCompra.Pronto ? TextoOscuro : TextoClaro;

    /// <summary>
    /// The type is object because AvaloniaProperty.UnsetValue is not a brush. Returning it for
    /// Reponer and OK leaves the row background to whatever the style would otherwise apply.
    /// </summary>
    public object FondoFila => Prioridad switch
    {
        Services.PrioridadCompra.Urgente => FilaUrgente,
        Services.PrioridadCompra.Pronto => FilaPronto,
        _ => AvaloniaProperty.UnsetValue,
    };

    /// <summary>Lectura en una línea del cálculo, con los números del caso.</summary>
    public string ExplicacionTexto
    {
        get
        {
            var d = Dato;
            // When nothing is suggested, the wording depends on whether the period had any
            // consumption, since coverage only exists with consumption.
            if (d.Sugerido <= 0)
            {
                return d.Consumo > 0
                    ? $"El stock alcanza para {CoberturaTexto}: no hace falta comprar para cubrir {_diasCubrir} días."
                    : "Sin consumo en el período y sobre sus niveles: no hace falta comprar.";
            }

            // Negative stock is shown as 0 in the subtraction. For example, with stock −3, maximum
            // 20 and Sugerido 20, the text reads "20 − 0 = 20" and the warning is appended.
            var actual = EstimadorComprasViewModel.Cant(Math.Max(0, d.Stock));
            var aviso = d.Stock < 0
                ? " El stock negativo se cuenta como 0: hay ventas sin su compra ingresada; conviene revisarlo."
                : "";
            // This branch only describes Sugerido as maximum minus stock. The number is taken from
            // Dato and is not recalculated here.
            if (d.Maximo > 0)
            {
                return $"Se sugiere llevar el stock a su máximo ({Nivel(d.Maximo)}): {Nivel(d.Maximo)} − {actual} = {EstimadorComprasViewModel.Cant(d.Sugerido)}." + aviso;
            }

            // Without a maximum, the sentence spells out days × daily consumption + minimum −
            // stock in words, but shows Sugerido itself only in SugeridoTexto.
            return $"Sin máximo: se cubren {_diasCubrir} días de consumo ({EstimadorComprasViewModel.Cant(d.ConsumoDiario)} al día) "
                + $"+ el mínimo como resguardo ({Nivel(d.Minimo)}), menos el stock actual ({actual})." + aviso;
        }
    }

    /// <summary>
    /// Levels of zero or below are shown as a dash. This applies to the minimum, critical and
    /// maximum texts and to the explanation.
    /// </summary>
    private static string Nivel(double v) => v > 0 ? EstimadorComprasViewModel.Cant(v) : "—";
}
