using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una fila (producto) del reporte Precios y Margen. Los campos de inicio que vienen de la consulta
/// van como propiedades simples (record-init). Los datos que cambian cuando el operador edita el
/// costo o el precio se exponen además como propiedades observables.
/// </summary>
public partial class MargenFila : ObservableObject
{
    /// <summary>Lo que el operador escribe en la columna Costo.</summary>
    [ObservableProperty] private string _costoEdit = "";

    /// <summary>Lo que el operador escribe en la columna Precio.</summary>
    [ObservableProperty] private string _precioEdit = "";

    /// <summary>Último costo mostrado en la fila.</summary>
    internal string CostoMostrado = "";

    /// <summary>Lo mismo, para el precio.</summary>
    internal string PrecioMostrado = "";

    /// <summary>El costo de la fila quedó guardado.</summary>
    [ObservableProperty] private bool _costoGuardado;

    /// <summary>El guardado del costo falló.</summary>
    [ObservableProperty] private bool _costoError;

    /// <summary>Lo mismo, para la columna Precio.</summary>
    [ObservableProperty] private bool _precioGuardado;

    /// <summary>Lo mismo, para la columna Precio.</summary>
    [ObservableProperty] private bool _precioError;

    /// <summary>Identificador del producto de la fila.</summary>
    public long Id { get; init; }

    /// <summary>Unidades del producto en el período. Dato de la consulta, no se edita aquí.</summary>
    public double Unidades { get; init; }

    /// <summary>
    /// Precio promedio ponderado real: ventas / unidades. NO es el precio de listado del producto.
    /// </summary>
    public double PrecioProm { get; init; }

    /// <summary>Monto de venta total de la fila: precio * unidades.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VentaTexto))]
    private double _ventaNeta;

    /// <summary>
    /// Margen total en pesos: (precio - costo) * unidades. Puede ser negativo (venta bajo costo).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MargenTexto), nameof(EsPerdida), nameof(EsBajo), nameof(MontoRojo), nameof(MontoVerde))]
    private double _margenTotal;

    /// <summary>Margen en %: margen total / venta * 100. 0 si no hay venta.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PctTexto), nameof(EsBajo), nameof(PctRojo), nameof(PctNaranjo), nameof(PctAzul), nameof(PctVerde))]
    private double _margenPct;

    /// <summary>Estado del expansor de ventas por documento.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Chevron), nameof(MuestraVentas), nameof(SinVentas))]
    private bool _expandido;

    /// <summary>
    /// Las ventas de esta línea, una fila por documento. Null = todavía sin cargar.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MuestraVentas), nameof(SinVentas))]
    private IReadOnlyList<MargenVentaFila>? _ventas;

    /// <summary>Texto de la flecha del expansor: ▸ cerrado, ▾ abierto.</summary>
    public string Chevron => Expandido ? "▾" : "▸";

    /// <summary>
    /// El despliegue solo se pinta si la línea está expandida y ya trae filas, y no son cero.
    /// </summary>
    public bool MuestraVentas => Expandido && Ventas is { Count: > 0 };

    /// <summary>La línea está expandida y trae cero documentos.</summary>
    public bool SinVentas => Expandido && Ventas is { Count: 0 };

    /// <summary>Venta neta total de esta línea, formateada.</summary>
    public string VentaTexto => ReporteIngresosMedioPagoViewModel.Clp(VentaNeta);

    /// <summary>Margen total en pesos, formateado para que no salga como número crudo.</summary>
    public string MargenTexto => ReporteIngresosMedioPagoViewModel.Clp(MargenTotal);

    /// <summary>Margen % formateado, con un decimal, para la celda de Margen %.</summary>
    public string PctTexto => MargenPct.ToString("0.0", RankingBloque.Cl) + "%";

    /// <summary>True si la línea se vende por debajo del costo: el margen queda en negativo.</summary>
    public bool EsPerdida => MargenTotal < 0;

    /// <summary>
    /// True si el margen % es bajo 10% sin que el margen total sea negativo.
    /// </summary>
    public bool EsBajo => !EsPerdida && MargenPct < 10;

    /// <summary>Monto de margen en negativo: rojo.</summary>
    public bool MontoRojo => MargenTotal < 0;

    /// <summary>Monto de margen en positivo (o cero): verde.</summary>
    public bool MontoVerde => MargenTotal >= 0;

    /// <summary>Margen % negativo: rojo.</summary>
    public bool PctRojo => MargenPct < 0;
    /// <summary>Margen % entre 0 y 10: naranjo.</summary>
    public bool PctNaranjo => MargenPct >= 0 && MargenPct < 10;

    /// <summary>Margen % entre 10 y 30: azul.</summary>
    public bool PctAzul => MargenPct >= 10 && MargenPct < 30;

    /// <summary>Margen % desde 30 hacia arriba: verde.</summary>
    public bool PctVerde => MargenPct >= 30;

    /// <summary>
    /// Recalcula venta, margen total y margen % a partir del precio y el costo ya definidos. Llamar
    /// cada vez que se confirma un costo o un precio modificado.
    /// </summary>
    public void Recalcular() {
        // VentaNeta is assigned first because the next two lines read it. Each assignment raises
        // change notices for the texts and colour flags tied to it. Costo and PrecioVenta do not
        // raise notices, so setting them changes nothing shown until this method runs. Example:
        // precio 1000, costo 800, unidades 3 gives venta 3000, margen 600, 20% (PctAzul).
        VentaNeta = PrecioVenta * Unidades;
        // Cost is scaled by the same Unidades as the sale, so a cost above the price gives a
        // negative total. That negative total turns on EsPerdida and MontoRojo.
        MargenTotal = VentaNeta - (Costo * Unidades);
        // When venta is zero or negative the percentage is forced to 0, which avoids dividing by
        // zero. A row with no sale and a positive cost can therefore show a negative margin in
        // pesos (red) next to 0.0% (orange).
        MargenPct = VentaNeta > 0 ? (MargenTotal / VentaNeta) * 100 : 0;
    }

    /// <summary>El costo unitario que ve el operador y con el que se calcula el margen.</summary>
    public double Costo { get; set; }

    /// <summary>Precio unitario de venta con el que se calcula el margen en pesos y porcentaje.</summary>
    public double PrecioVenta { get; set; }

    /// <summary>Exentividad IVA del producto.</summary>
    public bool IvaExento { get; init; }

    /// <summary>Texto de la columna Cód.: "-" si el código viene vacío.</summary>
    public string CodigoTexto => Codigo.Length > 0 ? Codigo : "-";

    /// <summary>Texto de la columna Producto: "-" si el nombre viene vacío.</summary>
    public string NombreTexto => Nombre.Length > 0 ? Nombre : "-";

    /// <summary>Texto de la columna Unidades: números enteros.</summary>
    public string UnidadesTexto => Math.Round(Unidades).ToString("N0", RankingBloque.Cl);

    /// <summary>Texto de la columna Precio Prom.</summary>
    public string PrecioPromTexto => ReporteIngresosMedioPagoViewModel.Clp(PrecioProm);

    /// <summary>
    /// The empty default keeps CodigoTexto and NombreTexto from reading Length on null when the
    /// query does not set these fields. An explicit null init would still throw there.
    /// </summary>
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Categoria { get; init; } = "";
}

/// <summary>Textos de encabezado del reporte, con la marca de orden sobre el base. Cada propiedad de texto lo añade cuando su columna es la que se ordenó.</summary>
public record MargenEncabezados(string Columna, bool Asc) {
    /// <summary>
    /// Columna is compared with the column keys by exact, case-sensitive equality. An unknown or
    /// null key adds no arrow to any header. Example: Columna "costo" with Asc false gives "Costo
    /// ↓" and leaves the other headers plain.
    /// </summary>
    private string T(string col, string texto) => col == Columna ? texto + (Asc ? " ↑" : " ↓") : texto;
    public string Codigo => T("codigo", "Código");
    public string Nombre => T("nombre", "Producto");
    public string Unidades => T("unidades", "Unidades");
    public string PrecioProm => T("precio_prom", "Precio Prom.");
    public string Costo => T("costo", "Costo");
    public string PrecioVenta => T("precio_venta", "P. Venta");
    public string Venta => T("venta_neta", "Venta");
    public string Margen => T("margen_total", "Margen $");
    public string Pct => T("margen_pct", "Margen %");
    /// <summary>
    /// These flags use the same keys as the header texts above. If a key is renamed in one list it
    /// must be renamed in the other, or the arrow and the active flag stop agreeing.
    /// </summary>
    public bool ActCodigo => Columna == "codigo";
    public bool ActNombre => Columna == "nombre";
    public bool ActUnidades => Columna == "unidades";
    public bool ActPrecioProm => Columna == "precio_prom";
    public bool ActCosto => Columna == "costo";
    public bool ActPrecioVenta => Columna == "precio_venta";
    public bool ActVenta => Columna == "venta_neta";
    public bool ActMargen => Columna == "margen_total";
    public bool ActPct => Columna == "margen_pct";
}
