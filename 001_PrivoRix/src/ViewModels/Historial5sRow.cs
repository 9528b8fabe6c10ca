/*
 * Wraps one audit for the history grid, formatting its date, per-item notes, score out of 25 and
 * auditor.
 */
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una auditoría del área abierta como fila del historial.</summary>
public class Historial5sRow
{
    public MejoraContinuaService.Auditoria A { get; init; } = null!;
    public string Fecha => A.Fecha.ToString("dd-MM-yyyy");
    /// <summary>
    /// Pairs each Eses label's first three characters with the note at the same index, so Notas
    /// needs one entry per Eses item.
    /// </summary>
    public string Notas => string.Join("  ", MejoraContinuaService.Eses.Select((e, i) => $"{e.Item2[..3]} {A.Notas[i]}"));
    public string Puntaje => $"{A.Total}/25 ({A.Pct * 100:0} %)";
    public string Auditor => A.Auditor;
}
