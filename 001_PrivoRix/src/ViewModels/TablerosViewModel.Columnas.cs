/*
 * Builds the columns and cards for four boards from one SQLite connection: line-item progress plus
 * workshop orders, orders by workshop stage, orders by worker hours in the period, and orders by
 * their quality reviews. Each builder reads the current obra id, loads its records, sends each
 * record to exactly one column or skips it, and adds a card. ObservadasTaller and Calidad both
 * count only the most recent review of each order. D and H bound the period used for hours and
 * approvals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Services;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

public partial class TablerosViewModel : ViewModelBase
{
    /// <summary>
    /// Starts from four fixed columns, so a missing obra (id zero or below) still yields an empty
    /// four-column board.
    /// </summary>
    private List<ColumnaTablero> Partidas(SqliteConnection cn)
    {
        var cols = new List<ColumnaTablero>
        {
            Col("PH", "Por hacer", "gris"),
            Col("EC", "En curso", "azul"),
            Col("ER", "En revisión", "ambar", "Terminada, falta el visto bueno"),
            Col("T", "Terminado", "verde"),
        };
        var obra = ObraId(cn);
        if (obra <= 0) return cols;

        foreach (var p in EjecutadoObra(cn, obra))
        {
            // Checks run in order: nothing done goes to PH, partial to EC, complete but not fully
            // approved to ER, otherwise T. Example: Total 10, Hechos 10, Visados 7 lands in ER
            // with the detail "Faltan 3 por visar".
            var col = p.Hechos == 0 ? cols[0]
                : p.Hechos < p.Total ? cols[1]
                : p.Visados < p.Total ? cols[2]
                : cols[3];
            col.Tarjetas.Add(new TarjetaTablero
            {
                Titulo = p.Nombre,
                Detalle = Equals(col, cols[2])
                    ? $"Faltan {p.Total - p.Visados} por visar"
                    : $"{p.Hechos} de {p.Total} · {p.ComoSeRegistra.ToLowerInvariant()}",
                Pct = p.Total > 0 ? p.Pct : -1,
                Derecha = N0(p.Pct) + " %",
                Icono = p.Propia ? "IconAgregarCirculo" : "IconListaVinetas",
                Columna = col.Clave,
                Fecha = p.Ultima,
                Chip = p.Propia ? "Partida nueva" : "",
                ChipColor = "violeta",
                HacerDetalle = () => Ficha(
                    p.Nombre,
                    p.Protocolo + (p.Grupo.Length > 0 ? " · " + p.Grupo : ""),
                    "IconListaVinetas", "azul",
                    new()
                    {
                        FichaWidget.Hacer($"{p.Hechos}/{p.Total}", "Ejecutados", "IconOk", "verde"),
                        FichaWidget.Hacer(p.Falta.ToString(), "Faltan", "IconReloj", "ambar"),
                        FichaWidget.Hacer(p.Visados.ToString(), "Con visto bueno", "IconEscudoOk", "azul"),
                        FichaWidget.Hacer(p.EnPeriodo.ToString(), "En el período", "IconCalendario", "violeta"),
                    },
                    new List<ItemDetalle>(),
                    "Ejecutado de la obra", "Abrir lo ejecutado",
                    p.Ultima is { } u
                        ? $"Lo último: el {u:dd-MM-yyyy}, por {p.UltimoQuien}."
                        : "Todavía no se ejecuta nada de esta partida."),
            });
        }

        var obser = ObservadasTaller(cn, obra);
        foreach (var m in OrdenesMaestranza(cn, null, null, obra, 0).Where(m => m.Estado != "ANULADA"))
        {
            // Arms are tried top down. The review-stage test comes before the early-stage test,
            // and any other state or stage falls through to EC.
            var col = m.Estado switch
            {
                "ARMADA" => cols[3],
                "ABIERTA" when EtapaDe(m.Etapa)?.EsRevision == true => cols[2],
                "ABIERTA" when m.Etapa is "REQUERIMIENTO" or "ANALISIS" or "" => cols[0],
                _ => cols[1],
            };
            col.Tarjetas.Add(TarjetaOrden(cn, m, obser.Contains(m.Id), col.Clave));
        }
        return cols;
    }

    private List<ColumnaTablero> Fabricacion(SqliteConnection cn)
    {
        // Colours follow stage position. Stages past the end of the array reuse its last colour
        // through Math.Min.
        string[] colores = { "gris", "gris", "azul", "ambar", "azul", "ambar", "ambar", "turquesa", "turquesa", "turquesa", "turquesa", "ambar" };
        var cols = EtapasTaller
            .Select((e, i) => Col(e.Clave, e.Nombre, colores[Math.Min(i, colores.Length - 1)], e.Grupo))
            .ToList();
        // FUERA is added after the stage columns, so cols[^1] below always refers to it.
        cols.Add(Col("FUERA", "Fuera del taller", "verde", "Lista, en camino o en la obra por armar"));

        var obra = ObraId(cn);
        var obser = ObservadasTaller(cn, obra);
        foreach (var m in OrdenesMaestranza(cn, null, null, obra, 0).Where(m => m.Viva))
        {
            // Any state other than ABIERTA goes to FUERA. An ABIERTA order whose stage matches no
            // column falls back to the first stage column.
            var col = m.Estado != "ABIERTA" ? cols[^1]
                : cols.FirstOrDefault(k => k.Clave == m.Etapa) ?? cols[0];
            col.Tarjetas.Add(TarjetaOrden(cn, m, obser.Contains(m.Id), col.Clave));
        }
        return cols;
    }

    /// <summary>
    /// Reviews are grouped by order and only the last one by Momento is kept. A later approval
    /// therefore clears an earlier observation.
    /// </summary>
    private static HashSet<long> ObservadasTaller(SqliteConnection cn, long obra)
        => Revisiones(cn, null, null, obra)
            .GroupBy(r => r.OrdenId)
            .Select(g => g.OrderBy(r => r.Momento).Last())
            .Where(r => r.Resultado == "OBSERVADA")
            .Select(r => r.OrdenId)
            .ToHashSet();

    private List<ColumnaTablero> Carga(SqliteConnection cn)
    {
        var obra = ObraId(cn);
        var vivas = OrdenesMaestranza(cn, null, null, obra)
            .Where(m => m.Viva).ToList();
        var obser = ObservadasTaller(cn, obra);

        string[] colores = { "azul", "violeta", "turquesa", "verde", "rosa", "ambar" };
        // Pairs each live order with its hour entries starting within D..H, then groups them by
        // worker. Workers are ordered by total hours, descending, so the busiest worker becomes
        // the first column.
        var tiene = vivas
            .SelectMany(m => m.Horas
                .Where(h => h.Inicio.Date >= D && h.Inicio.Date <= H)
                .Select(h => (m, h)))
            .GroupBy(x => (x.h.TrabajadorId, x.h.Trabajador))
            .OrderByDescending(g => g.Sum(x => x.h.Horas))
            .ToList();

        var cols = new List<ColumnaTablero>();
        int i = 0;
        foreach (var g in tiene)
        {
            // Colours cycle, so the seventh worker gets azul again.
            var col = Col("T" + g.Key.TrabajadorId, g.Key.Trabajador, colores[i++ % colores.Length]);
            col.Total = N0(g.Sum(x => x.h.Horas)) + " h en el período";
            // One card per order within each worker. An order worked by two people appears in both
            // columns, each card showing only that worker's hours.
            foreach (var d in g.GroupBy(x => x.m.Id))
                col.Tarjetas.Add(TarjetaOrden(cn, d.First().m, obser.Contains(d.Key),
                    col.Clave, N0(d.Sum(x => x.h.Horas)) + " h"));
            cols.Add(col);
        }

        var sinHoras = Col("SIN", "Sin horas en el período", "gris",
            "Órdenes vivas que nadie ha trabajado en estas fechas");
        // Collects orders with any hours in the period. Live orders outside this set go to SIN,
        // which is appended last.
        var conHoras = tiene.SelectMany(g => g.Select(x => x.m.Id)).ToHashSet();
        foreach (var m in vivas.Where(m => !conHoras.Contains(m.Id)))
            sinHoras.Tarjetas.Add(TarjetaOrden(cn, m, obser.Contains(m.Id), "SIN"));
        cols.Add(sinHoras);
        return cols;
    }

    private List<ColumnaTablero> Calidad(SqliteConnection cn)
    {
        var cols = new List<ColumnaTablero>
        {
            Col("ESPERA", "Esperando revisión", "ambar"),
            Col("OBS", "Con observaciones", "rojo"),
            Col("OK", "Aprobada", "verde"),
        };
        var obra = ObraId(cn);
        var ultima = Revisiones(cn, null, null, obra)
            .GroupBy(r => r.OrdenId)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Momento).Last());

        foreach (var m in OrdenesMaestranza(cn, null, null, obra).Where(m => m.Estado != "ANULADA"))
        {
            // rev stays null for an order that has never been reviewed.
            ultima.TryGetValue(m.Id, out var rev);
            ColumnaTablero col = null;
            // Priority is: observed and still live, then sitting in a review stage, then approved
            // within D..H. An order matching none of these gets no card. Only the OBS column flags
            // the card as observed, and the ESPERA column omits the review date.
            if (rev?.Resultado == "OBSERVADA" && m.Viva) col = cols[1];
            else if (m.Estado == "ABIERTA" && EtapaDe(m.Etapa)?.EsRevision == true) col = cols[0];
            else if (rev?.Aprobada == true && rev.Momento.Date >= D && rev.Momento.Date <= H) col = cols[2];
            if (col != null)
                col.Tarjetas.Add(TarjetaOrden(cn, m, Equals(col, cols[1]),
                    col.Clave, rev != null && !Equals(col, cols[0]) ? rev.Momento.ToString("dd-MM") : ""));
        }
        return cols;
    }
}
