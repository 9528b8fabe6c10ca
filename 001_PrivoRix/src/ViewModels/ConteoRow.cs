/*
 * Turns one item awaiting a count into display text and brushes for a row, reading every value
 * from C on each get. Toca and TocaFg compare against today's date, so the same row reads
 * differently on a later day.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un código por contar.</summary>
public class ConteoRow
{
    public AbastecimientoService.AContar C { get; init; } = default!;

    public string Codigo => C.Codigo;
    public string Nombre => C.Nombre;
    public string Clase => C.Clase.ToString();
    /// <summary>
    /// Class A gets red, B amber, and any other character green.
    /// </summary>
    public IBrush ClaseFondo => C.Clase switch
    {
        'A' => Paleta.RellenoRojo, 'B' => Paleta.RellenoAmbar, _ => Paleta.RellenoVerde,
    };
    public string Stock => C.Stock.ToString("#,##0.###", InvComun.Cl) + " " + C.Unidad;
    public string Ultimo => C.UltimoConteo?.ToString("dd-MM-yyyy") ?? "nunca";
    public string Toca
    {
        get
        {
            // A future due date shows as the date. Otherwise a lag of zero or less shows "hoy".
            if (C.Toca.Date > DateTime.Today) return C.Toca.ToString("dd-MM-yyyy");
            int atraso = C.DiasAtraso(DateTime.Today);
            return atraso <= 0 ? "hoy" : $"atrasado {atraso} días";
        }
    }
    /// <summary>
    /// Same date test as Toca, so overdue and due-today rows are red.
    /// </summary>
    public IBrush TocaFg => C.Toca.Date > DateTime.Today ? Paleta.Gris : Paleta.Rojo;
    public string Cada => $"cada {AbastecimientoService.Frecuencia(C.Clase)} días";
}
