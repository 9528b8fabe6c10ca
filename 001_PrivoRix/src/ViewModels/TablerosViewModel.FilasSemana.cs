using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>Un tablero en la lista de elección, con la marca de si está elegido.</summary>
public sealed partial class OpcionTablero : ObservableObject
{
    public DefTablero Def { get; init; } = null!;

    [ObservableProperty] private bool _elegido;
}

public sealed record OpcionObraColor(long Id, string Nombre, ColorWidget Color);

/// <summary>Un día de una fila de la planificación semanal, con las tarjetas que caen en él.</summary>
public sealed class CeldaSemana
{
    public FilaSemana Fila { get; init; } = null!;
    public DateTime Fecha { get; init; }
    /// <summary>
    /// Compared against today at read time; a grid left open past midnight keeps the old highlight
    /// until rebound.
    /// </summary>
    public bool EsHoy => Fecha.Date == DateTime.Today;
    public List<TarjetaTablero> Items { get; init; } = new();
}

/// <summary>Una fila de la planificación semanal: una celda por día.</summary>
public sealed class FilaSemana
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public string Detalle { get; init; } = "";
    public IBrush Color { get; init; } = Brushes.Gray;
    public List<CeldaSemana> Celdas { get; } = new();

    public bool TieneDetalle => Detalle.Length > 0;

    /// <summary>
    /// Total of cards across every day in the row, e.g. 2+0+1 gives "3 actividades"; exactly 1 uses
    /// the singular.
    /// </summary>
    public string CuentaTxt
    {
        get
        {
            var n = Celdas.Sum(c => c.Items.Count);
            return n switch
            {
                1 => "1 actividad",
                0 => "Sin actividades",
                _ => $"{n} actividades",
            };
        }
    }
}
