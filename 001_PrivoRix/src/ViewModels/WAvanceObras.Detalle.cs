/*
 * Computes each obra's progress as executed over sold quantity, summed across its partidas, for a
 * home widget and its detail view. Cargar fills _todas with every obra, sorted from least to most
 * advanced, and keeps the first 4 or 6 as the visible bars depending on Ancho. Detalle opens its
 * own connection and recomputes the same ratio over a last-seven-day window. It adds open
 * incidents and live workshop orders per obra, and from these builds chips, summary cards and a
 * table. The average card and the table rows read _todas, so they reflect the last Cargar call.
 */
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Widget de referencia: AVANCE DE LAS OBRAS.</summary>
public sealed class WAvanceObras : WidgetInicio
{
    public List<FilaBarra> Filas { get; private set; } = new();
    public bool Vacio => Filas.Count == 0;
    public override string Destino => "Ejecutado de la obra";
    /// <summary>
    /// Full sorted list from the last Cargar; Filas is only its leading slice, while Detalle reads
    /// all of it for the average card and the table rows.
    /// </summary>
    private List<FilaBarra> _todas = new();

    /// <summary>El widget comparte la consulta con la ventana de detalle.</summary>
    protected override void Cargar(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        _todas = TerrenoService.Obras(cn)
            .Select(o =>
            {
                var par = TerrenoService.EjecutadoObra(cn, o.Id);
                double vendido = par.Sum(x => x.Total);
                double hecho = par.Sum(x => x.Hechos);
                // Percentage rounded to one decimal: 45 done of 120 sold gives 37.5. An obra with
                // nothing sold scores 0 and its detail text reads "Sin partidas".
                double p = vendido > 0 ? System.Math.Round(hecho * 100.0 / vendido, 1) : 0;
                return new FilaBarra
                {
                    Nombre = o.Nombre, Pct = p, PctTxt = N0(p) + " %",
                    Detalle = vendido > 0 ? N0(hecho) + " de " + N0(vendido) + " ejecutados" : "Sin partidas",
                };
            })
            .OrderBy(f => f.Pct).ToList();
        // Ascending order puts the most delayed obras first, so a wide widget (Ancho 2 or more)
        // shows the six lowest and a narrow one the four lowest.
        Filas = _todas.Take(Ancho >= 2 ? 6 : 4).ToList();
    }

    public override DetalleWidget Detalle()
    {
        using var cn = PrivoRix.Data.Db.Open();
        var hoy = System.DateTime.Today;
        // Inconvenientes abiertos por obra
        var incs = TerrenoService.Inconvenientes(cn, estado: "ABIERTO")
            .GroupBy(i => i.ObraId).ToDictionary(g => g.Key, g => g.Count());
        // Órdenes de maestranza vivas por obra
        var mz = TerrenoService.OrdenesMaestranza(cn)
            .Where(m => m.Viva).GroupBy(m => m.ObraId).ToDictionary(g => g.Key, g => g.Count());

        // Ejecutado de cada obra (exacto, por partida) y cuánto de él es de ESTA semana.
        var semana = hoy.AddDays(-6); // los últimos 7 días
        // The window runs from today minus six days through today, seven calendar days; each
        // partida's EnPeriodo counts what was executed inside it.
        var ejec = TerrenoService.Obras(cn).Select(o => (o,
            par: TerrenoService.EjecutadoObra(cn, o.Id, semana, hoy))).ToList();
        var items = ejec.Select(x =>
        {
            double vendido = x.par.Sum(p => p.Total);
            double hecho = x.par.Sum(p => p.Hechos);
            int enSemana = x.par.Sum(p => p.EnPeriodo);
            double pct = vendido > 0 ? System.Math.Round(hecho * 100.0 / vendido, 1) : 0;
            // The partida with the latest dated advance supplies the date and person in the
            // subtitle; when no partida has a date, the subtitle says "sin avances todavía".
            var ultima = x.par.Where(p => p.Ultima != null).OrderByDescending(p => p.Ultima).FirstOrDefault();
            // Obras missing from the grouped dictionaries have no open incidents or live orders,
            // so they count as 0 and get no red or violet chip.
            int inc = incs.TryGetValue(x.o.Id, out var ii) ? ii : 0;
            int mzv = mz.TryGetValue(x.o.Id, out var mi) ? mi : 0;
            // Se deja escrito qué está pasando con cada obra.
            var chips = new List<ChipDetalle>
            {
                new($"{x.par.Count(p => p.Total > 0 && p.Hechos >= p.Total)} partidas terminadas", "verde"),
                new($"{x.par.Count(p => p.Hechos > 0 && p.Hechos < p.Total)} en curso", "azul"),
                new($"{x.par.Count(p => p.Hechos == 0)} sin partir", "gris"),
                new(enSemana > 0 ? $"{enSemana} ejecutados esta semana" : "Nada esta semana",
                    enSemana > 0 ? "turquesa" : "ambar"),
            };
            if (inc > 0) chips.Add(new($"{inc} inconveniente{(inc == 1 ? "" : "s")} abierto{(inc == 1 ? "" : "s")}", "rojo"));
            if (mzv > 0) chips.Add(new(mzv == 1 ? "1 orden en el taller" : $"{mzv} órdenes en el taller", "violeta"));
            // The pct travels beside the item so the list can be sorted ascending. Labels split at
            // 80 and 34: 37.5 is "En curso", 33.9 is "Atrasada" and 80 is "Por terminar".
            return (pct, f: new ItemDetalle
            {
                Titulo = x.o.Nombre, Pct = pct, Derecha = N0(pct) + " %",
                DerechaSub = N0(hecho) + " de " + N0(vendido), Icono = "IconEdificio",
                Subtitulo = (x.o.Cliente.Length > 0 ? x.o.Cliente + " · " : "")
                    + (ultima?.Ultima is System.DateTime u
                        ? $"último avance el {u:dd-MM} por {ultima.UltimoQuien}" : "sin avances todavía"),
                Etiqueta = pct >= 80 ? "Por terminar" : pct < 34 ? "Atrasada" : "En curso",
                Color = pct >= 80 ? "verde" : pct < 34 ? "rojo" : "azul",
                Chips = chips,
            });
        }).OrderBy(x => x.pct).ToList();

        int ejecutadosSeman = ejec.Sum(x => x.par.Sum(p => p.EnPeriodo));
        // An obra counts as stopped when none of its partidas had executions in the window,
        // including an obra with no partidas at all.
        int paradas = ejec.Count(x => x.par.Sum(p => p.EnPeriodo) == 0);
        // Resumen names the first item, the one with the lowest percentage; AntesDeIr sets
        // TableroPedido to "obras" before navigating to Tableros.
        return new DetalleWidget
        {
            Titulo = "Avance de las obras",
            Subtitulo = "Cómo va cada obra: lo terminado, lo que está en curso y lo que la está frenando",
            Color = "verde", Icono = "IconTendencia",
            Fichas = new()
            {
                FichaWidget.Hacer(_todas.Count == 0 ? "—" : N0(System.Math.Round(_todas.Average(f => f.Pct), 1)) + " %",
                    "Avance promedio", "IconTendencia", "verde"),
                FichaWidget.Hacer(ejecutadosSeman.ToString(), "Ejecutados esta semana", "IconCalendario", "azul"),
                FichaWidget.Hacer(paradas.ToString(), "Sin avance esta semana", "IconReloj", "ambar"),
                FichaWidget.Hacer(incs.Values.Sum().ToString(), "Inconvenientes abiertos", "IconAlerta", "rojo"),
            },
            Resumen = $"La más atrasada es {items.FirstOrDefault().f?.Titulo} ({items.FirstOrDefault().f?.Derecha}).",
            Items = items.Select(x => x.f).ToList(),
            Columnas = new[] { "Obra", "Avance", "Ejecutado" }, Numericas = new[] { 1 },
            Filas = _todas.Select(f => new[] { f.Nombre, f.PctTxt, f.Detalle }).ToList(),
            Destino = "Tableros", DestinoTexto = "Abrir el tablero de obras",
            Vacio = "No hay obras vigentes.",
            AntesDeIr = () => TablerosViewModel.TableroPedido = "obras",
        };
    }
}
