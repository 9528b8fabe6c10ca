/*
 * Row classes that wrap the service's tool, event, usage and link records and turn them into
 * display strings and colour brushes for grids. Numbers are formatted with the shared InvComun.Cl
 * culture, and colours come from Paleta.
 */
using System;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.HerramentalesService;

namespace PrivoRix.ViewModels;

/// Fila de la tabla maestra de herramentales.
public class HerramentalRow
{
    public Herramental H { get; init; } = null!;
    /// <summary>
    /// Rounds to a whole number with thousands grouping, so every count column in the row looks the
    /// same.
    /// </summary>
    private static string N(double v) => v.ToString("#,##0", InvComun.Cl);

    public string Codigo => H.Codigo;
    public string Nombre => H.Nombre;
    /// <summary>
    /// The cavity count is appended only when there is more than one cavity.
    /// </summary>
    public string Tipo => NombreTipo(H.Tipo) + (H.Cavidades > 1 ? $" · {N(H.Cavidades)} cav." : "");
    public string Donde => H.Donde;
    /// <summary>
    /// Shows at most two products and then counts the rest, so four products A, B, C, D become "A,
    /// B y 2 más".
    /// </summary>
    public string Productos => H.Productos.Count == 0 ? "—"
        : string.Join(", ", H.Productos.Take(2)) + (H.Productos.Count > 2 ? $" y {H.Productos.Count - 2} más" : "");

    public string Ciclos => H.VidaUtil > 0 ? $"{N(H.Ciclos)} de {N(H.VidaUtil)}" : N(H.Ciclos);
    /// <summary>
    /// A null percentage counts as 0, and the value is capped at 100 so an overused tool still fits
    /// the progress bar.
    /// </summary>
    public double Vida => Math.Min(100, H.PctVida ?? 0);
    public bool ConVida => H.VidaUtil > 0;
    /// <summary>
    /// Life reached is checked before nearing the end, so red takes priority over amber.
    /// </summary>
    public IBrush VidaFg => H.VidaCumplida ? Paleta.Rojo : H.CercaDelFin ? Paleta.Ambar : Paleta.Verde;

    public string Mantencion => H.MantCada > 0 ? $"{N(H.CiclosDesdeMant)} de {N(H.MantCada)}" : "—";
    public IBrush MantencionFg => H.TocaMantencion ? Paleta.Rojo : H.MantencionPronto ? Paleta.Ambar : Paleta.Texto;

    /// <summary>Cuánto falta para cumplir la vida útil, en semanas.</summary>
    public string Fin => H.SemanasParaFin is not double s ? "—"
        : s < 1 ? "esta semana"
        : s <= 104 ? $"~{Math.Ceiling(s)} semanas"
        : "más de 2 años";

    public string Estado => H.EstadoTxt;
    /// <summary>
    /// Checked in priority order: inactive is grey, then maintenance or a due condition is red,
    /// then a warning is amber, then in an order is blue, otherwise green.
    /// </summary>
    public IBrush EstadoFg => !H.Activo ? Paleta.Gris
        : H.Estado == "MANTENCION" || H.VidaCumplida || H.TocaMantencion ? Paleta.Rojo
        : H.CercaDelFin || H.MantencionPronto ? Paleta.Ambar
        : H.EnOrden != null ? Paleta.Azul : Paleta.Verde;
}

/// Evento de la hoja de vida.
public class HerrEventoRow
{
    public Evento E { get; init; } = null!;
    public string Fecha => E.Fecha.ToString("dd-MM-yyyy");
    public string Tipo => NombreEvento(E.Tipo);
    public string Ciclos => E.Ciclos.ToString("#,##0", InvComun.Cl);
    public string Costo => E.Costo > 0 ? E.Costo.ToString("$#,##0", InvComun.Cl) : "—";
    /// <summary>
    /// The person's name in parentheses is added only when it is non-empty.
    /// </summary>
    public string Detalle => E.Detalle + (E.Quien.Length > 0 ? $" ({E.Quien})" : "");
}

/// Cada vez que el herramental entró a una orden.
public class HerrUsoRow
{
    public Uso U { get; init; } = null!;
    public string Orden => $"N° {U.Numero}";
    public string Etapa => U.Etapa;
    /// <summary>
    /// A finished use with no end date shows a dash.
    /// </summary>
    public string Fecha => U.EnCurso ? "En curso" : (U.Fin?.ToString("dd-MM-yyyy") ?? "—");
    public string Unidades => U.Unidades.ToString("#,##0.##", InvComun.Cl);
    /// <summary>
    /// Cycles stay hidden while the use is still in progress.
    /// </summary>
    public string Ciclos => U.EnCurso ? "—" : U.Ciclos.ToString("#,##0", InvComun.Cl);
}

/// Una hechura que lo usa.
public class HerrVinculoRow
{
    public Vinculo V { get; init; } = null!;
    public string Producto => V.Producto;
    public string Etapa => V.Etapa;
}
