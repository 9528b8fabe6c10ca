using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// ---------------------------------------------------------------------------------------------------
// Una tabla del reporte de ventas por producto. Sabe ordenarse sola: cada columna se ordena como
// texto (alfabético) o como número (por su valor).
// ---------------------------------------------------------------------------------------------------
/// <summary>Una tabla del reporte de ventas por producto, lista para mostrarse.</summary>
public partial class RvpTablaVm : ObservableObject
{
    /// <summary>Nombre de la tabla.</summary>
    public string Categoria { get; init; } = "";
    /// <summary>Título de la tabla del detallado ("Informe completo", "Sucursal: …").</summary>
    public string Titulo { get; init; } = "";
    /// <summary>Lo que muestra la tarjeta: el título del detallado o la categoría del general.</summary>
    public string TituloTabla => Titulo.Length > 0 ? Titulo : Categoria;
    /// <summary>Las filas del detallado, dadas al crear la tabla.</summary>
    public IEnumerable<RvpFilaDetalleVm> FilasD { init => CargarDetalle(value); }
    /// <summary>"Neto" o "Con IVA": con qué precio se calcularon las celdas.</summary>
    public string Base { get; init; } = "Neto";
    private List<RvpFilaDetalleVm> _det = new();
    private List<RvpFilaGeneralVm> _gen = new();

    // Dos presentaciones posibles: una fila por línea de venta, o una fila por producto.
    public ObservableCollection<RvpFilaDetalleVm> FilasDetalle { get; } = new();
    public ObservableCollection<RvpFilaGeneralVm> FilasGeneral { get; } = new();
    /// <summary>True: una fila por producto. False: una fila por línea de venta.</summary>
    public bool EsGeneral { get; init; }
    public bool EsDetallado => !EsGeneral;

    public string TCantidad { get; init; } = "";
    public string TSubtotal { get; init; } = "";
    public string TCosto { get; init; } = "";
    public string TMargen { get; init; } = "";
    public string TPct { get; init; } = "";
    public string TRecargo { get; init; } = "";
    /// <summary>True si el margen total de la tabla va en negativo.</summary>
    public bool TNegativo { get; init; }
    /// <summary>Aviso: algún producto se vendió sin costo cargado. Vacío si no hay.</summary>
    public string AvisoSinCosto { get; init; } = "";
    /// <summary>True si hay algún producto mostrado sin costo: dispara el aviso.</summary>
    public bool HayAviso => AvisoSinCosto.Length > 0;

    /// <summary>Carga las filas de la presentación detallada (una fila por venta/producto).</summary>
    public void CargarDetalle(IEnumerable<RvpFilaDetalleVm> filas)
    {
        _det = new List<RvpFilaDetalleVm>(filas);
        Pintar();
    }

    /// <summary>Carga las filas de la presentación general (una fila por producto).</summary>
    public void CargarGeneral(IEnumerable<RvpFilaGeneralVm> filas)
    {
        _gen = new List<RvpFilaGeneralVm>(filas);
        Pintar();
    }

    /// <summary>Apretar un título: si ya se ordena por esa columna, la invierte; si no, ordena por ella.</summary>
    [RelayCommand]
    private void Ordenar(string col)
    {
        // A new column always starts ascending; clicking the same column again only flips the
        // direction.
        _asc = _col == col ? !_asc : true;
        _col = col;
        Pintar();
    }

    /// <summary>
    /// The keys are boxed through IComparable, so one column must always yield the same type;
    /// mixing double and int in one key would throw at comparison time.
    /// </summary>
    private static IEnumerable<T> Por<T>(IEnumerable<T> l, Func<T, IComparable> k, bool asc) =>
        asc ? System.Linq.Enumerable.OrderBy(l, k) : System.Linq.Enumerable.OrderByDescending(l, k);

    /// <summary>Vuelve a llenar las dos listas, ordenadas como corresponde. La presentación que no toca queda vacía.</summary>
    private void Pintar()
    {
        // Both lists are cleared every time, so the presentation not in use always stays empty.
        FilasDetalle.Clear();
        FilasGeneral.Clear();

        if (EsGeneral)
        {
            IEnumerable<RvpFilaGeneralVm> s = _gen;
            // With no column chosen yet, rows keep the order in which they were loaded.
            if (_col.Length > 0)
            {
                // Text columns compare lowercased so case does not split the order. Rows flagged
                // Nada sort as 0 in cost and margin columns, matching the dash they show.
                Func<RvpFilaGeneralVm, IComparable> k = _col switch
                {
                    "prod" => x => x.Producto.ToLowerInvariant(),
                    "cant" => x => x.P.Cantidad,
                    "unidad" => x => x.Unidad.ToLowerInvariant(),
                    "vunit" => x => x.VentaUnitNum,
                    "sub" => x => x.P.Subtotal,
                    "cunit" => x => x.Nada ? 0.0 : x.P.CostoUnit,
                    "costo" => x => x.Nada ? 0.0 : x.P.Costo,
                    "margen" => x => x.Nada ? 0.0 : x.Margen,
                    "gunit" => x => x.Nada ? 0.0 : x.GananciaUnitNum,
                    "pct" => x => x.Nada ? 0.0 : x.PctNum,
                    _ => x => x.Nada ? 0.0 : x.RecargoNum
                };
                s = Por(s, k, _asc);
            }
            foreach (var f in s) FilasGeneral.Add(f);
        }
        else
        {
            IEnumerable<RvpFilaDetalleVm> s = _det;
            if (_col.Length > 0)
            {
                // Fecha is sorted as its stored string, which orders by date only when it is in
                // year-month-day form.
                Func<RvpFilaDetalleVm, IComparable> k = _col switch
                {
                    "fecha" => x => x.F.Fecha,
                    "venta" => x => x.F.VentaId,
                    "prod" => x => x.Producto.ToLowerInvariant(),
                    "estado" => x => x.EstadoPago.ToLowerInvariant(),
                    "cant" => x => x.F.TotalCantidad,
                    "unidad" => x => x.Unidad.ToLowerInvariant(),
                    "sub" => x => x.F.Venta(x.ConIva),
                    "costo" => x => x.SinCosto ? 0.0 : x.F.Costo(x.ConIva),
                    "margen" => x => x.SinCosto ? 0.0 : x.Margen,
                    "pct" => x => x.SinCosto ? 0.0 : x.PctNum,
                    _ => x => x.SinCosto ? 0.0 : x.RecargoNum
                };
                s = Por(s, k, _asc);
            }
            foreach (var f in s) FilasDetalle.Add(f);
        }

        // The headers are computed properties, so every one must be announced after each sort to
        // move the arrow. A name missing here would keep a stale arrow.
        foreach (var n in new[] {"HFecha","HVenta","HProducto","HEstado","HCantidad","HUnidad",
            "HVentaUnit","HSubtotal","HCostoUnit","HCosto","HCostoTotal","HMargen","HGananciaUnit","HPct","HRecargo"})
            OnPropertyChanged(n);
    }

    // Los encabezados llevan su flecha cuando están ordenados: ▲ sube, ▼ baja.
    private string H(string col, string texto) => _col == col ? texto + " " + (_asc ? "▲" : "▼") : texto;
    public string HFecha => H("fecha", "Fecha");
    public string HVenta => H("venta", "N° Venta");
    public string HProducto => H("prod", "Producto");
    public string HEstado => H("estado", "Estado de Pago");
    public string HCantidad => H("cant", "Cantidad");
    public string HUnidad => H("unidad", "Unidad");
    public string HVentaUnit => H("vunit", "Venta unit. (" + Base + ")");
    public string HSubtotal => H("sub", "Subtotal (" + Base + ")");
    public string HCostoUnit => H("cunit", "Costo unit. (" + Base + ")");
    public string HCosto => H("costo", "Costo (" + Base + ")");
    /// <summary>
    /// Shares the "costo" key with HCosto, so both headers show the arrow when that column is
    /// sorted.
    /// </summary>
    public string HCostoTotal => H("costo", "Costo total (" + Base + ")");
    public string HMargen => H("margen", "Margen $");
    public string HGananciaUnit => H("gunit", "Ganancia unit.");
    public string HPct => H("pct", "Margen %");
    public string HRecargo => H("rec", "Recargo %");

    private string _col = "";
    private bool _asc = true;
}

// ---------------------------------------------------------------------------------------------------
// Un bloque del reporte: un título opcional y sus tablas.
// ---------------------------------------------------------------------------------------------------
/// <summary>Un bloque del reporte: todas sus tablas seguidas.</summary>
public class RvpBloqueVm
{
    /// <summary>Título del bloque; puede quedar vacío.</summary>
    public string Titulo { get; init; } = "";
    /// <summary>False cuando el título está vacío.</summary>
    public bool TieneTitulo => Titulo.Length > 0;
    public ObservableCollection<RvpTablaVm> Tablas { get; } = new();
}

/// <summary>Cómo se ven los números: montos redondeados a pesos, separados en miles.</summary>
internal static class RvpFmt
{
    private static readonly System.Globalization.CultureInfo Cl = InvComun.Cl;
    /// <summary>
    /// Amounts round to whole units with halves away from zero: 1,234.5 shows as "1.235" or
    /// "1,235", depending on the separators of InvComun.Cl.
    /// </summary>
    public static string Money(double v) => Math.Round(v, MidpointRounding.AwayFromZero).ToString("#,##0", Cl);
    public static string Cant(double v) => v.ToString("#,##0.00", Cl);
    /// <summary>
    /// One decimal, halves away from zero: 12.25 shows as 12.3%.
    /// </summary>
    public static string Pct(double p) => Math.Round(p, 1, MidpointRounding.AwayFromZero).ToString("#,##0.0", Cl) + "%";
}

/// <summary>Una línea de la tabla detallada: un producto de una venta.</summary>
public class RvpFilaDetalleVm
{
    public FilaVentaProducto F { get; init; } = new();
    public bool ConIva { get; init; }

    /// <summary>Tip de la celda de costo cuando la línea no tiene costo cargado.</summary>
    public string? TipCosto => F.SinCosto ? "Este producto no tiene costo cargado" : null;

    /// <summary>
    /// A 10-character date in yyyy-MM-dd form becomes dd-MM-yyyy, for example 2024-03-07 to
    /// 07-03-2024. Any other length is shown as stored.
    /// </summary>
    public string Fecha
        => F.Fecha.Length == 10 ? $"{F.Fecha.Substring(8, 2)}-{F.Fecha.Substring(5, 2)}-{F.Fecha.Substring(0, 4)}" : F.Fecha;
    public string VentaId => F.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string Producto => F.Producto;
    public string EstadoPago => F.EstadoPago;
    public string Cantidad => RvpFmt.Cant(F.TotalCantidad);
    public string Unidad => F.Unidad;
    public string Subtotal => RvpFmt.Money(F.Venta(ConIva));

    // Una raya cuando la línea no tiene costo: un margen calculado sobre un costo de $0 no dice nada.
    public bool SinCosto => F.SinCosto;
    public string Costo => SinCosto ? "—" : RvpFmt.Money(F.Costo(ConIva));
    public string MargenTxt => SinCosto ? "—" : RvpFmt.Money(Margen);
    public double Margen => F.Margen(ConIva);

    public string Pct => SinCosto ? "—" : RvpFmt.Pct(PctNum);
    public string Recargo => SinCosto ? "—" : RvpFmt.Pct(RecargoNum);
    // Los números, para ordenar la columna por su valor y no por el texto.
    public double PctNum => ReporteVentasProductosService.Pct(F.Margen(ConIva), F.Venta(ConIva));
    public double RecargoNum => ReporteVentasProductosService.Recargo(F.Margen(ConIva), F.Costo(ConIva));
    /// <summary>True si el margen va en negativo.</summary>
    public bool Negativo => !F.SinCosto && Margen < 0;
}

/// <summary>Una línea del resumen general: un producto, con todo sumado, sin fecha ni nro de venta.</summary>
public class RvpFilaGeneralVm
{
    public ReporteVentasProductosService.ProductoGeneral P { get; init; } = new();

    public string Producto => P.Producto;
    public string Cantidad => RvpFmt.Cant(P.Cantidad);
    public string Unidad => P.Unidad;
    public bool SinCosto => P.SinCosto;
    /// <summary>
    /// Zero quantity gives 0 instead of dividing by zero; the same applies to GananciaUnitNum.
    /// </summary>
    public double VentaUnitNum => P.Cantidad > 0 ? P.Subtotal / P.Cantidad : 0;
    public string VentaUnit => RvpFmt.Money(VentaUnitNum);
    public string Subtotal => RvpFmt.Money(P.Subtotal);
    /// <summary>
    /// The margin is always taken from the net sale, while the subtotal column uses the product's
    /// Subtotal.
    /// </summary>
    public double Margen => P.VentaNeta - P.Costo;
    public double GananciaUnitNum => P.Cantidad > 0 ? Margen / P.Cantidad : 0;
    /// <summary>True si el producto no tiene venta ni costo: sus columnas de costo y margen muestran una raya.</summary>
    public bool Nada => P.VentaNeta <= 0 && P.Costo <= 0;
    public string CostoUnit => Nada ? "—" : RvpFmt.Money(P.CostoUnit);
    public string CostoTotal => Nada ? "—" : RvpFmt.Money(P.Costo);
    public string MargenTxt => Nada ? "—" : RvpFmt.Money(Margen);
    public string GananciaUnit => Nada ? "—" : RvpFmt.Money(GananciaUnitNum);
    public string Pct => Nada ? "—" : RvpFmt.Pct(PctNum);
    public string Recargo => Nada ? "—" : RvpFmt.Pct(RecargoNum);
    // Los números, para ordenar la columna por su valor y no por el texto.
    public double PctNum => ReporteVentasProductosService.Pct(Margen, P.VentaNeta);
    public double RecargoNum => ReporteVentasProductosService.Recargo(Margen, P.Costo);
    /// <summary>True si el margen va en negativo.</summary>
    public bool Negativo => !Nada && Margen < 0;
}
