using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>
/// Avance de las obras en barras: cuántas partidas hay en cada una y cuánto llevan,
/// ordenado por avance para que se lea de un vistazo cuáles van atrás.
/// </summary>
public sealed class WAvanceObras : WidgetInicio
{
    public System.Collections.Generic.List<FilaBarra> Filas { get; private set; } = [];

    protected override void Cargar(SqliteConnection cn)
    {
        _todas = TerrenoService.Obras(cn, true)
            .Select(o =>
            {
                // Each job runs its own query, so the cost grows with the number of active jobs.
                var partidas = TerrenoService.EjecutadoObra(cn, o.Id);
                int total = partidas.Sum(p => p.Total);
                int hechos = partidas.Sum(p => p.Hechos);
                // A job with no work items shows 0 percent instead of dividing by zero. Example:
                // 37 of 120 done gives 30.8.
                double pct = total > 0 ? System.Math.Round(hechos * 100.0 / total, 1) : 0;
                return new FilaBarra
                {
                    Nombre = o.Nombre,
                    Pct = pct,
                    PctTxt = N0(pct) + " %",
                    Detalle = total > 0 ? N0(hechos) + " de " + N0(total) + " ejecutados" : "Sin partidas",
                };
            })
            .OrderBy(f => f.Pct)
            .ToList();
        // Six rows at width two or more, four otherwise.
        Filas = _todas.Take(Ancho >= 2 ? 6 : 4).ToList();
    }

    private System.Collections.Generic.List<FilaBarra> _todas = [];
    public bool Vacio => Filas.Count == 0;

    public override string Destino => "Ejecutado de la obra";
}
