/*
 * Row types that wrap production cost records and turn them into display text for the production
 * report grids. Each holds one record from FabricaService and exposes formatted properties. Money
 * is formatted with a leading "$", dates with day-month-year, and empty or zero amounts show a
 * dash. Margin colour comes from InformeProduccionViewModel.ColorMargen.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del informe: el costeo de una orden.</summary>
public class CostoOrdenRow
{
    public FabricaService.CostoOrden C { get; init; } = null!;

    private static string P(double v) => "$" + InvComun.N0(v);

    private static string Pct(double? v) => v is double p ? p.ToString("0.0", InvComun.Cl) + " %" : "—";

    public long Numero => C.Numero;

    /// <summary>
    /// A date that does not parse is shown as stored rather than failing.
    /// </summary>
    public string Fecha => DateTime.TryParse(C.Fecha, out var d) ? d.ToString("dd-MM-yyyy") : C.Fecha;

    public string Cliente => C.Cliente;

    /// <summary>
    /// The stored status PENDIENTE is shown as EN PRODUCCIÓN; any other status passes through
    /// unchanged.
    /// </summary>
    public string Estado => C.Estado == "PENDIENTE" ? "EN PRODUCCIÓN" : C.Estado;

    public string MaterialesTxt => P(C.Materiales);

    public string ManoObraTxt => C.ManoObra > 0 ? P(C.ManoObra) : "—";

    public string OtrosTxt => C.Otros > 0 ? P(C.Otros) : "—";

    public string TotalTxt => P(C.Total);

    public string ValorTxt => P(C.Valor);

    /// <summary>
    /// Profit is only shown when the order has a positive sale value.
    /// </summary>
    public string GananciaTxt => C.Valor > 0 ? P(C.Ganancia) : "—";

    public string MargenTxt => Pct(C.Margen);

    public string RecargoTxt => Pct(C.Recargo);

    public string MargenRecetaTxt => Pct(C.MargenReceta);

    public string TiempoTxt => C.Minutos > 0 ? FabricaService.Duracion(C.Minutos) : "—";

    public IBrush MargenFg => InformeProduccionViewModel.ColorMargen(C.Margen);
}

/// <summary>Una fila de la línea de tiempo de un pedido.</summary>
public class TiempoRow
{
    public FabricaService.LineaTiempo T { get; init; } = null!;

    public string Etapa => T.Etapa;

    public string Operario => T.Operario;

    /// <summary>
    /// An entry with no end time shows "trabajando" in place of the end hour, e.g. "05-03 08:15 –
    /// trabajando".
    /// </summary>
    public string Cuando => $"{T.Inicio:dd-MM HH:mm}" + (T.Fin is { } f ? " – " + f.ToString("HH:mm") : " – trabajando");

    public string Duracion => FabricaService.Duracion(T.Minutos);

    public string CostoTxt => "$" + InvComun.N0(T.Costo);

    public bool Abierto => T.Abierto;
}

/// <summary>Una fila de otros costos de una orden.</summary>
public class OtroCostoRow
{
    public FabricaService.OtroCosto O { get; init; } = null!;

    public string Concepto => O.Concepto;

    public string MontoTxt => "$" + InvComun.N0(O.Monto);

    public string Fecha => DateTime.TryParse(O.Fecha, out var d) ? d.ToString("dd-MM-yyyy") : O.Fecha;

    /// <summary>
    /// Only records with a positive Id can be removed.
    /// </summary>
    public bool SePuedeQuitar => O.Id > 0;
}

/// <summary>Una fila del detalle por etapa (total del período).</summary>
public class EtapaCostoRow
{
    public FabricaService.PorEtapa E { get; init; } = null!;

    public string Etapa => E.Etapa;

    /// <summary>
    /// The colour text is parsed and a new brush is created each time the property is read.
    /// </summary>
    public IBrush Muestra => new ImmutableSolidColorBrush(Color.Parse(E.Color));

    public string Tiempo => FabricaService.Duracion(E.Minutos);

    public string CostoTxt => "$" + InvComun.N0(E.Costo);
}
