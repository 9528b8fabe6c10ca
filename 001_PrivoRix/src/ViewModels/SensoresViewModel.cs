using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Lo que hoy miden los sensores, fila por fila para la pestaña Sensores: qué es cada sensor,
// qué se está haciendo en su centro y su bola de color (verde / rojo / gris, azul para la
// historia de una orden).
public sealed class SensorVivoRow
{
    /// <summary>
    /// Chilean formatting for shown numbers: comma as decimal mark, dot for thousands, e.g. 1234.5
    /// shows as "1.234,5".
    /// </summary>
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    public required SensorRow R { get; init; }
    // Lo que se está haciendo ahora, en una línea: orden en curso, producto y etapa, o
    // "Sin orden en curso". Sin centro, no hay proceso que atender. En la historia de una
    // orden, cuántas lecturas se tomaron.
    public string Ahora => DeLaOrden ? $"Lo que midió con esta orden ({Valores.Count} lecturas)"
        : C.HayOrden
        ? $"N° {C.Numero} · {C.Producto} · {C.Etapa}"
        : R.S.CentroId.HasValue ? "Sin orden en curso" : "";
    /// <summary>
    /// Empty text means there is nothing to show, including a sensor without a centre and no order.
    /// </summary>
    public bool HayAhora => Ahora.Length > 0;

    public SensoresService.Contexto C { get; init; }
    // La fila muestra lo que el sensor midió durante una orden, no la lectura en vivo.
    public bool DeLaOrden { get; init; }
    // Las lecturas tomadas durante la orden.
    public IReadOnlyList<double> Valores { get; init; } = Array.Empty<double>();
    public IReadOnlyList<(double? Min, double? Max, long? PorSegundos)> Tramos { get; init; }
        = Array.Empty<(double?, double?, long?)>();
    /// <summary>
    /// Opacity for the row; 1 means fully drawn.
    /// </summary>
    public double Atenuado { get; init; } = 1;

    // Rango de trabajo de este sensor para el producto actual: el del producto si el
    // parámetro trae uno, si no el del sensor.
    public string RangoTxt => C.Minimo.HasValue || C.Maximo.HasValue
        ? $"{(C.RangoDelProducto ? "Rango para este producto" : "Rango")}: " +
          $"{C.Minimo?.ToString("0.##", Cl) ?? "—"} a {C.Maximo?.ToString("0.##", Cl) ?? "—"} {R.S.Unidad}"
          .TrimEnd()
        : "";
    /// <summary>
    /// The range line is hidden for order history, since it describes the current product and may
    /// not match the order shown.
    /// </summary>
    public bool HayRango => RangoTxt.Length > 0 && !DeLaOrden;
    // El valor medido se sale del rango de trabajo de este sensor (el del producto si lo trae).
    public bool Fuera => R.S.Senal == "MEDIDA" && !R.SinSenal &&
        R.E?.Valor is { } v &&
        ((C.Minimo is { } lo && v < lo) || (C.Maximo is { } hi && v > hi));

    /// <summary>
    /// Only a live reading can be a problem: a row showing an order's history never turns red, even
    /// if its recorded values left the range.
    /// </summary>
    public bool ConProblema => !DeLaOrden && (Fuera || R.Detenida);

    /// <summary>
    /// Colour precedence: order history is always blue; otherwise no signal or no reading yet is
    /// grey before any red check, so a sensor that went silent shows grey rather than red, even if
    /// it is stopped.
    /// </summary>
    public IBrush Tono => DeLaOrden ? Paleta.Azul
        : R.SinSenal || R.E is null ? Paleta.Gris
        : ConProblema ? Paleta.Rojo : Paleta.Verde;

    // Fuera de rango se dice en palabras del operador, no con jerga de sistema.
    public string EstadoTxt => DeLaOrden ? "Historia de la orden"
        : !Fuera ? R.EstadoTxt
        : (C.RangoDelProducto ? "Fuera del rango del producto" : "Fuera de rango");
    // En la historia de una orden, el rango observado en vez de la última lectura.
    public string Valor => DeLaOrden && Valores.Count > 0
        ? $"{Valores.Min().ToString("#,##0.##", Cl)}–{Valores.Max().ToString("#,##0.##", Cl)}"
        : R.Valor;
}  // SensorVivoRow

// Una caja por estación: título, detalle, color y los sensores que agrupa.
public sealed class GrupoSensoresRow
{
    public string Titulo { get; init; } = "";
    public string Detalle { get; init; } = "";
    public IBrush Color { get; init; } = Paleta.Gris;
    public ObservableCollection<SensorVivoRow> Sensores { get; } = new();
    /// <summary>
    /// An empty title or detail hides that line instead of leaving a blank gap.
    /// </summary>
    public bool HayTitulo => Titulo.Length > 0;
    public bool HayDetalle => Detalle.Length > 0;
}
