using System.Collections.Generic;

namespace PrivoRix.ViewModels;

/// <summary>Una partida del Gantt: nombre, plazo y avance.</summary>
public sealed record GanttFila(string Nombre, System.DateTime Inicio, System.DateTime Fin,
                               double Avance, long Id = 0, bool Critica = false,
                               int? Holgura = null,
                               IReadOnlyList<long> Predecesoras = null, bool Conflicto = false);

/// <summary>Todo lo que el gráfico necesita pintar.</summary>
public sealed record GanttDatos(System.DateTime? Inicio, System.DateTime? Termino,
                                IReadOnlyList<GanttFila> Filas, bool ConRuta = false);
