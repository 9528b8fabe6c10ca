using System;
using System.Globalization;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de la pestaña "Plan de ventas" (un mes concreto): demanda y producción
/// → stock final, objetivo y MAPE. En los meses pasados se muestra lo que de verdad ocurrió
/// (real); el plan solo se muestra si se fijó, y "—" si era automático.</summary>
public class MesSopRow
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-CL");
    public required SopService.MesSop M { get; init; }
    /// <summary>
    /// Values under 100 in magnitude keep one optional decimal (2.5 → "2,5") while larger ones are
    /// rounded to whole units, using Chilean grouping and decimal separators.
    /// </summary>
    private static string Q(double v) => v.ToString(Math.Abs(v) < 100 ? "#,##0.#" : "#,##0", Es);
    public string Mes => Es.TextInfo.ToTitleCase(M.Mes.ToString("MMMM yyyy", Es))
        + (M.Mes == SopService.Mes(DateTime.Today) ? " (en curso)" : "");
    public FontWeight Peso => M.Mes == SopService.Mes(DateTime.Today) ? FontWeight.Bold : FontWeight.Normal;

    /// <summary>Real observado del mes pasado (sigue siendo real si se fijó). Vacío si no
    /// hay real para el mes.</summary>
    public string DemandaReal => M.DemandaReal is { } d ? Q(d) : "";
    public string Demanda =>
        !M.EsPasado ? Q(M.Demanda) + (M.DemandaFijada ? " ✎" : "")
        // Mes pasado: no hay nada que teclear, pero sí un número que mirar para
        // distinguir lo que se planificó de lo automático ("—").
        : !M.DemandaFijada ? "—" : Q(M.Demanda);
    public string ProduccionReal => M.ProduccionReal is { } p ? Q(p) : "";
    public string Produccion =>
        !M.EsPasado ? Q(M.Produccion) + (M.ProduccionFijada ? " ✎" : "")
        : !M.ProduccionFijada ? "—" : Q(M.Produccion);
    public string StockFin => M.EsPasado ? "" : Q(M.StockFin);
    /// <summary>
    /// Negative stock turns red, with a small tolerance so rounding residue near zero is not
    /// flagged. Stock below half the target turns amber. Past months are always grey since no stock
    /// is shown.
    /// </summary>
    public IBrush StockFg => M.EsPasado ? Paleta.Gris
        : (M.StockFin < -1e-3 ? Paleta.Rojo : M.StockFin < M.Objetivo * 0.5 ? Paleta.Ambar : Paleta.Texto);
    public string Objetivo => M.EsPasado ? "" : Q(M.Objetivo);
    /// <summary>Venta real del mes: co-información, no parámetro del modelo.</summary>
    public string Venta => !(M.Venta > 0) ? "—" : "$" + InvComun.N0(M.Venta);
    public string Unidad { get; init; } = "";
    public string Error => M.Error is { } e ? $"{e * 100:0} %" : "";
    /// <summary>
    /// Error is a fraction: up to 0.15 is green, up to 0.30 amber, above that red; 0.22 shows as
    /// "22 %" in amber.
    /// </summary>
    public IBrush ErrorFg => M.Error is not { } e ? Paleta.Gris : e <= 0.15 ? Paleta.Verde : e <= 0.30 ? Paleta.Ambar : Paleta.Rojo;
    public bool Editable => !M.EsPasado;   // el pasado es un real observado, no se planifica
}
