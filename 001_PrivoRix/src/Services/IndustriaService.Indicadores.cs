using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Indicadores de la operación industrial, a partir de la historia de órdenes que queda registrada:
/// cuánto demora cada etapa respecto del estándar del perfil, en qué horas se trabaja más,
/// cuántas unidades de más se producen y qué trabajo hay ahora en cada puesto.
/// </summary>
public static partial class IndustriaService
{
    /// <summary>Espera de entrada de cada avance de las órdenes del período (en minutos), por etapa.</summary>
    private static Dictionary<long, List<double>> Esperas(SqliteConnection cn, DateTime desde, DateTime hasta)
    {
        var esperas = new Dictionary<long, List<double>>();
        var etapas = FabricaService.Etapas(cn, false);
        var ordenes = Db.Query(cn, @"SELECT DISTINCT a.orden_id, o.created_at FROM fabrica_avance a JOIN produccion_ordenes o ON o.id = a.orden_id
                                      WHERE a.inicio IS NOT NULL AND substr(a.inicio,1,10) >= $d AND substr(a.inicio,1,10) <= $h",
            ("$d", F(desde)), ("$h", F(hasta)));
        var activas = etapas.Where(e => e.Activo).ToList();
        var avances = Db.Query(cn, @"SELECT a.orden_id, a.etapa_id, a.estado, a.inicio, a.fin FROM fabrica_avance a
                                      WHERE a.orden_id IN (SELECT DISTINCT orden_id FROM fabrica_avance WHERE inicio IS NOT NULL AND substr(inicio,1,10) >= $d AND substr(inicio,1,10) <= $h)
                                      ORDER BY a.id",
            ("$d", F(desde)), ("$h", F(hasta)))
            .GroupBy(r => Convert.ToInt64(r["orden_id"])).ToDictionary(g => g.Key, g =>
                g.GroupBy(r => Convert.ToInt64(r["etapa_id"])).ToDictionary(x => x.Key, x => x.First()));
        var inicios = Db.Query(cn, @"SELECT orden_id, etapa_id, MIN(inicio) AS ini FROM fabrica_tiempos
                                      WHERE orden_id IN (SELECT DISTINCT orden_id FROM fabrica_avance WHERE inicio IS NOT NULL AND substr(inicio,1,10) >= $d AND substr(inicio,1,10) <= $h)
                                      GROUP BY orden_id, etapa_id",
            ("$d", F(desde)), ("$h", F(hasta)))
            .GroupBy(r => Convert.ToInt64(r["orden_id"])).ToDictionary(g => g.Key, g => g.ToDictionary(r => Convert.ToInt64(r["etapa_id"]), r => LeerTs(r["ini"])));
        // The orders are preloaded in one call before the loop that asks for each order's stage
        // path one by one.
        RendimientoService.Precargar(cn, ordenes.Select(o => Convert.ToInt64(o["orden_id"])));
        foreach (var o in ordenes)
        {
            var ordenId = Convert.ToInt64(o["orden_id"]);
            // The first stage's wait is measured from the order's creation time.
            DateTime? prev = LeerTs(o["created_at"]);
            var camino = PerfilesFabricaService.EtapasDeOrden(cn, ordenId, activas);
            avances.TryGetValue(ordenId, out var avOrden);
            inicios.TryGetValue(ordenId, out var iniOrden);
            avOrden ??= new Dictionary<long, Dictionary<string, object?>>();
            iniOrden ??= new Dictionary<long, DateTime?>();
            foreach (var e in camino)
            {
                // The path is walked in order and stops at the first stage with no advance, since
                // later stages have no earlier end time to measure from.
                if (!avOrden.TryGetValue(e.Id, out var av)) break;
                // A skipped stage adds no wait and leaves the previous end unchanged, so the next
                // stage's wait is measured from the stage before the skipped one.
                if (Convert.ToString(av["estado"]) == "SALTADA") continue;
                // el inicio real es el primer tiempo registrado; si no hay, el del avance
                var ini = iniOrden.GetValueOrDefault(e.Id) ?? LeerTs(av["inicio"]);
                // A start earlier than the previous end (overlapping stages) is dropped rather
                // than counted as a negative wait.
                if (ini != null && prev != null && ini.Value >= prev.Value)
                {
                    if (!esperas.TryGetValue(e.Id, out var lista)) { lista = new List<double>(); esperas[e.Id] = lista; }
                    lista.Add((ini.Value - prev.Value).TotalMinutes);
                }
                // Without an end on this stage, the next wait is still measured from the last
                // known end.
                prev = LeerTs(av["fin"]) ?? prev;
            }
        }
        return esperas;
    }

    /// <summary>Ineficiencia y tiempo medio, por código de proceso (cada uno con su color).</summary>
    public static List<PerfilAnalisis> PorPerfil(DateTime desde, DateTime hasta)
    {
        using var cache = CacheCalculo.Abrir();
        using var cn = Db.Open();
        var perfiles = PerfilesFabricaService.Perfiles(cn, false).ToDictionary(p => p.Id);
        var grupos = new Dictionary<string, (string Color, int Ordenes, double Min, List<double> Horas)>();
        foreach (var o in Db.Query(cn, @"SELECT id, created_at, terminada_en FROM produccion_ordenes
                                          WHERE IFNULL(borrado,0) = 0 AND estado = 'TERMINADO' AND substr(terminada_en,1,10) >= $d AND substr(terminada_en,1,10) <= $h",
            ("$d", F(desde)), ("$h", F(hasta))))
        {
            var id = Convert.ToInt64(o["id"]);
            var po = PerfilesFabricaService.DeOrden(cn, id);
            string nombre = po.PerfilId is long pid && perfiles.TryGetValue(pid, out var p) ? p.Nombre : "Sin perfil";
            string color = po.PerfilId is long pid2 && perfiles.TryGetValue(pid2, out var p2) ? p2.Color : "#8A8F98";
            double minutos = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(minutos),0) FROM fabrica_tiempos WHERE orden_id = $o", ("$o", id));
            var inicio = LeerTs(o["created_at"]);
            var fin = LeerTs(o["terminada_en"]);
            // la etapa "orden inicializada" puede meter tiempo antes de la orden
            if (LeerTs(Db.Scalar<string>(cn, "SELECT MIN(inicio) FROM fabrica_tiempos WHERE orden_id = $o", ("$o", id))) is DateTime primera
                && (inicio == null || primera < inicio.Value))
                inicio = primera;
            // Orders are grouped by profile name, so two profiles with the same name share a group
            // and keep the first one's colour.
            if (!grupos.TryGetValue(nombre, out var g)) g = (color, 0, 0, new List<double>());
            // Elapsed hours are only counted when both ends exist and the end is not before the
            // start; the order is still counted in Ordenes.
            if (inicio != null && fin != null && fin >= inicio)
                g.Horas.Add((fin.Value - inicio.Value).TotalHours);
            grupos[nombre] = (g.Color, g.Ordenes + 1, g.Min + minutos, g.Horas);
        }
        return grupos.Select(g => new PerfilAnalisis(g.Key, g.Value.Color, g.Value.Ordenes,
            Math.Round(g.Value.Min / MinutosSinEstandar, 1),
            Math.Round(g.Value.Horas.Count > 0 ? g.Value.Horas.Average() : 0, 1))).OrderByDescending(x => x.Ordenes).ToList();
    }

    /// <summary>Cuántas órdenes están en cada etapa, más las que están listas para terminar (puestos ociosos visibles).</summary>
    public static List<(string Etapa, string Color, int Ordenes)> TrabajoEnProceso(DateTime? ahora = null)
    {
        using var cache = CacheCalculo.Abrir();
        // The board is read over a very wide date range so that every open order appears, whatever
        // its date.
        var tab = FabricaService.Tablero(new DateTime(2000, 1, 1), new DateTime(2100, 1, 1), true, ahora);
        var lista = FabricaService.Etapas(true).Select(e => (e.Nombre, e.Color,
            Ordenes: tab.Count(t => t.EtapaId == e.Id))).Where(x => x.Ordenes > 0).ToList();
        int listas = tab.Count(t => t.Lista);
        if (listas > 0) lista.Add(("Listas para terminar", "#107C10", listas));
        return lista;
    }

    /// <summary>Horas de trabajo por día de la semana (lunes primero) y hora del día.</summary>
    public static double[,] MapaDeCalor(DateTime desde, DateTime hasta, DateTime? ahora = null)
    {
        using var cache = CacheCalculo.Abrir();
        var ahoraLocal = ahora ?? DateTime.Now;
        var grilla = new double[7, 24];
        using var cn = Db.Open();
        foreach (var r in Db.Query(cn, "SELECT inicio, fin FROM fabrica_tiempos WHERE substr(inicio,1,10) >= $d AND substr(inicio,1,10) <= $h", ("$d", F(desde)), ("$h", F(hasta))))
        {
            var ini = LeerTs(r["inicio"]);
            if (ini is null) continue;
            // An entry with no end is counted as still running up to the current time; entries
            // that end at or before their start add nothing.
            var fin = LeerTs(r["fin"]) ?? ahoraLocal;
            if (fin <= ini) continue;
            // A time entry longer than 24 hours is capped at 24 so that one open or mistyped
            // record cannot fill many weeks of the grid.
            if ((fin - ini.Value).TotalHours > 24) { fin = ini.Value.AddHours(24); }
            for (var t = ini.Value; t < fin;)
            {
                // Each pass adds the share of the entry that falls inside one clock hour, e.g.
                // 9:40 to 11:15 adds 0.33 h to hour 9, 1 h to hour 10 and 0.25 h to hour 11.
                var hora = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0);
                var corte = hora.AddHours(1);
                var h = ((corte < fin ? corte : fin) - t).TotalHours;
                // DayOfWeek puts Sunday at 0; adding 6 and taking mod 7 moves Monday to row 0 and
                // Sunday to row 6, e.g. Sunday (0) becomes 6 and Monday (1) becomes 0.
                grilla[((int)t.DayOfWeek + 6) % 7, t.Hour] += h;
                t = corte;
            }
        }
        return grilla;
    }

    /// <summary>Cuánto se sale cada producto de lo programado: lo pedido contra lo producido, y lo que fue a parar a mermas.</summary>
    public static List<Rinde> RindePorProducto(DateTime desde, DateTime hasta, int maximo = 10)
    {
        using var cache = CacheCalculo.Abrir();
        using var cn = Db.Open();
        // Only waste records marked VIGENTE count; a product with none gets 0 waste.
        var mermas = Db.Query(cn, "SELECT producto_id, SUM(cantidad) AS q FROM produccion_mermas WHERE estado = 'VIGENTE' AND IFNULL(borrado,0) = 0 AND substr(fecha,1,10) >= $d AND substr(fecha,1,10) <= $h GROUP BY producto_id",
            ("$d", F(desde)), ("$h", F(hasta))).ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => Convert.ToDouble(r["q"]));
        return Db.Query(cn, @"SELECT d.producto_id, p.nombre, SUM(d.cantidad_pedida) AS ped, SUM(d.cantidad_producida) AS prod
                                FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id JOIN productos p ON p.id = d.producto_id
                               WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'TERMINADO' AND substr(o.terminada_en,1,10) >= $d AND substr(o.terminada_en,1,10) <= $h
                               GROUP BY d.producto_id, p.nombre ORDER BY SUM(d.cantidad_pedida) DESC LIMIT $n",
            ("$d", F(desde)), ("$h", F(hasta)), ("$n", maximo))
            .Select(r => new Rinde(Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["ped"]), Convert.ToDouble(r["prod"]),
                mermas.GetValueOrDefault(Convert.ToInt64(r["producto_id"])))).ToList();
    }

    /// <summary>Tareas atendidas por operario en el período.</summary>
    public static List<(string Operario, int Tareas)> TareasPorOperario(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        // The name falls back from operator to the user's full name (empty treated as missing),
        // then to the user name, then to a dash; tasks from different people with the same name
        // are counted together.
        return Db.Query(cn, @"SELECT COALESCE(op.nombre, NULLIF(u.nombre_completo,''), u.usuario, '—') AS quien, COUNT(*) AS n
                                FROM fabrica_tareas_hechas h LEFT JOIN fabrica_operarios op ON op.id = h.operario_id LEFT JOIN usuarios u ON u.id = h.usuario_id
                               WHERE substr(h.hecha_en,1,10) >= $d AND substr(h.hecha_en,1,10) <= $h GROUP BY quien ORDER BY n DESC",
            ("$d", F(desde)), ("$h", F(hasta)))
            .Select(r => (Convert.ToString(r["quien"]) ?? "", Convert.ToInt32(r["n"]))).ToList();
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    #region Panel de planificación
    /// <summary>Tipos de centro de trabajo: clave + etiqueta.</summary>
    public static readonly (string Tipo, string Nombre)[] TiposCentro =
        {
        ("MAQUINA", "Máquina"), ("PUESTO", "Puesto de trabajo"), ("EXTERNO", "Servicio externo")
        };

    /// <summary>Motivos habituales de una parada de máquina.</summary>
    public static readonly string[] MotivosParada =
    {
        "Falla mecánica", "Falla eléctrica", "Falta de material", "Falta de personal",
        "Cambio de formato / ajuste", "Limpieza", "Mantención programada",
        "Corte de luz", "Esperando aprobación", "Otro"
    };

    /// <summary>Minutos hábiles de un bloque dentro de un centro, según su calendario.</summary>
    internal static double MinHabiles(Bloque b, Fila f)
    {
        double total = 0;
        DateTime dia = b.Inicio;
        // One day per pass, capped at 400 days so a very long block cannot loop without end; after
        // the first day the window starts at midnight.
        for (int d = 0; d < 400 && dia < b.Fin; d++, dia = dia.Date.AddDays(1))
        {
            // jornada del día: 8:00 + horas/día (24 h = todo el día)
            DateTime a = f.HorasDia >= 24 ? dia.Date : dia.Date.AddHours(8);
            DateTime c = f.HorasDia >= 24
                ? dia.Date.AddDays(1) : dia.Date.AddHours(8 + f.HorasDia);
            // The block is clipped to that day's working hours; with more than 16 hours per day
            // but fewer than 24, the window runs past midnight into the next date.
            DateTime s = dia < a ? a : dia, e = b.Fin < c ? b.Fin : c;
            // días de la semana que trabaja (lun = 0)
            if (e > s && ((int)dia.DayOfWeek + 6) % 7 < f.DiasSemana)
                total += (e - s).TotalMinutes;
        }
        return total;
    }
    #endregion

    /// <summary>Un centro de trabajo: una máquina, un puesto o un servicio externo.</summary>
    public sealed partial record Centro(long Id, string Nombre, string Tipo, double HorasDia, int DiasSemana,
        double CostoHora, string Color, bool Activo)
    {
        /// <summary>Etiqueta en castellano del tipo de centro.</summary>
        public string TipoTxt => TiposCentro.FirstOrDefault(t => t.Tipo == Tipo).Nombre ?? Tipo;

        /// <summary>Horas disponibles por semana.</summary>
        public double HorasSemana => HorasDia * DiasSemana;

        /// <summary>Indica si el centro es un servicio externo o subcontratado.</summary>
        public bool EsExterno => Tipo == "EXTERNO";

        /// <summary>Identificador del proveedor asociado, si corresponde.</summary>
        public long? ProveedorId { get; init; }

        /// <summary>Nombre del proveedor asociado.</summary>
        public string Proveedor { get; init; } = "";

        /// <summary>Costo del servicio externo.</summary>
        public double CostoExterno { get; init; }

        /// <summary>Cantidad de días de demora para servicios externos.</summary>
        public int DiasExterno { get; init; }
    }
}
