/*
 * Plain data holders for a report view: report definitions that display as their title, KPI items
 * pairing a text value with a brush, and report rows of up to six text cells whose extra-column
 * flags derive from a column count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.ViewModels;

/// <summary>
/// ToString returns Titulo, so a list bound to these items displays the title.
/// </summary>
public class InformeDef { public string Key { get; init; } = ""; public string Titulo { get; init; } = ""; public string Flag { get; init; } = ""; public override string ToString() => Titulo; }
public class KpiItem { public string Titulo { get; init; } = ""; public string Valor { get; init; } = ""; public Avalonia.Media.IBrush Pincel { get; init; } = Avalonia.Media.Brushes.Gray; }
/// <summary>
/// Columnas defaults to 3, and the flags turn on at 4, 5 and 6; for example, Columnas = 5 makes
/// ConCuarta and ConQuinta true and ConSexta false.
/// </summary>
public class FilaInforme { public string C1 { get; init; } = ""; public string C2 { get; init; } = ""; public string C3 { get; init; } = ""; public string C4 { get; init; } = ""; public string C5 { get; init; } = ""; public string C6 { get; init; } = ""; public int Columnas { get; init; } = 3; public bool ConCuarta => Columnas >= 4; public bool ConQuinta => Columnas >= 5; public bool ConSexta => Columnas >= 6; }
