/*
 * Display wrappers over TratosService records: each row holds one record and recomputes its
 * formatted strings on every read.
 */
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Las filas de las tablas que pinta "Tratos de operarios".</summary>
public sealed class TarifaTratoRow
{
    public TratosService.Tarifa T { get; init; }
    public string Etapa => T.Etapa;
    public string Para => T.Para;
    public string Monto => $"${InvComun.N0(T.Monto)} por unidad";
    /// <summary>
    /// Inactive tariffs are drawn at half opacity.
    /// </summary>
    public double Opacidad => T.Activo ? 1 : 0.5;
}

public sealed class OperarioTratoRow
{
    public TratosService.OperarioTrato O { get; init; }
    public string Nombre => O.Nombre;
    public string Unidades => $"{O.Unidades.ToString("#,##0.##", InvComun.Cl)} unidades";
    /// <summary>
    /// Minutes become hours with at most one decimal, e.g. 90 minutes gives 1.5 h.
    /// </summary>
    public string Horas => $"{(O.Minutos / 60d).ToString("#,##0.#", InvComun.Cl)} h a trato";
    public string Monto => $"${InvComun.N0(O.Monto)}";
    /// <summary>
    /// Empty when the record has no hourly value.
    /// </summary>
    public string PorHora => O.PorHora is double v ? $"${InvComun.N0(v)} por hora" : "";

    /// <summary>
    /// Lines are grouped by Etapa and summed per stage, e.g. lines of 3 and 2 units in one stage
    /// give "stage: 5 u".
    /// </summary>
    public string Detalle => string.Join(" · ",
        O.Lineas.GroupBy(l => l.Etapa).Select(g =>
            $"{g.Key}: {g.Sum(x => x.Unidades).ToString("#,##0.##", InvComun.Cl)} u"));
}

public sealed class SinTarifaRow
{
    public TratosService.SinTarifa S { get; init; }
    /// <summary>
    /// Productos and Unidades are set by whoever builds the row, not derived from S.
    /// </summary>
    public int Productos { get; init; }
    public double Unidades { get; init; }

    public string Texto => $"«{S.Etapa}»: {Unidades.ToString("#,##0.##", InvComun.Cl)} unidad(es)" +
                           $" de {Productos} producto(s) sin tarifa";
}
