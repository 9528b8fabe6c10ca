using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class AuditoriaService
{
    // ──────────── Comportamiento (pestaña Gráficos) ────────────

    /// Estadísticas de comportamiento del rango, por usuario y en total:
    ///   - ventas creadas, monto, líneas (de ventas_detalles), anulaciones,
    ///     carritos vaciados, líneas quitadas;
    ///   - ratio de anulación (anulaciones / ventas) y de limpieza
    ///     ((vaciados + líneas quitadas) / ventas), en %;
    ///   - ticket e ítems promedio contra el promedio del local, con una
    ///     bandera si quedan 30 % o más por debajo;
    ///   - sospechosos como en <see cref="StatsVendedores"/>; el score de sospecha
    ///     es ese conteo (los eventos que la bitácora pinta "danger");
    ///   - la actividad por hora del día y por día del rango.
    public static ComportamientoAuditoria StatsComportamiento(DateTime? desde, DateTime? hasta)
    {
        using var cn = Db.Open();
        var av = TodosDelRango(cn, desde, hasta);
        var anuladasIds = new HashSet<long>(av.Where(ev => ev.Modulo == "ventas" && ev.Accion == "anular" && ev.EntidadId is > 0)
                                              .Select(ev => ev.EntidadId!.Value));

        // Líneas de cada venta creada en el rango (una consulta por el rango, no por venta).
        var creadasIds = av.Where(ev => ev.Modulo == "ventas" && ev.Accion == "crear" && ev.EntidadId is > 0)
                           .Select(ev => ev.EntidadId!.Value).Distinct().ToList();
        var lineasPorVenta = new Dictionary<long, int>();
        if (creadasIds.Count > 0)
        {
            var (where, p) = FiltroFechas(desde, hasta, "ae.");
            foreach (var r in Db.Query(cn, $@"
                SELECT d.venta_id, COUNT(*) AS n
                  FROM ventas_detalles d
                 WHERE d.venta_id IN (SELECT ae.entidad_id FROM auditoria_eventos ae {where}
                                         AND ae.modulo = 'ventas' AND ae.accion = 'crear')
                 GROUP BY d.venta_id", p.ToArray()))
                lineasPorVenta[Convert.ToInt64(r["venta_id"])] = Convert.ToInt32(r["n"]);
        }

        var porHora = new Dictionary<string, int[]>
        {
            ["ventas"] = new int[24], ["anular"] = new int[24], ["vaciar"] = new int[24], ["eliminar"] = new int[24],
        };
        // Los días van de desde a hasta; sin uno de los dos, del primer al último evento.
        DateTime? d0 = desde?.Date ?? av.Select(e => e.Momento).Where(m => m > DateTime.MinValue).DefaultIfEmpty().Min();
        DateTime? d1 = hasta?.Date ?? av.Select(e => e.Momento).Where(m => m > DateTime.MinValue).DefaultIfEmpty().Max();
        var dias = new List<string>();
        if (d0 is DateTime a && d1 is DateTime b && a > DateTime.MinValue && b >= a.Date)
            for (var d = a.Date; d <= b.Date; d = d.AddDays(1)) dias.Add(d.ToString("yyyy-MM-dd"));
        var indiceDia = dias.Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);
        var porDia = new Dictionary<string, List<int>>
        {
            ["ventas"] = dias.Select(_ => 0).ToList(), ["anular"] = dias.Select(_ => 0).ToList(),
            ["vaciar"] = dias.Select(_ => 0).ToList(), ["eliminar"] = dias.Select(_ => 0).ToList(),
        };

        var orden = new List<long>();
        var porUsuario = new Dictionary<long, List<EvCorto>>();
        foreach (var ev in av)
        {
            string? clave = ev.Modulo == "ventas" && ev.Accion == "crear" ? "ventas"
                          : ev.Modulo == "ventas" && ev.Accion == "anular" ? "anular"
                          : ev.Modulo == "carrito" && ev.Accion == "vaciar" ? "vaciar"
                          : ev.Modulo == "carrito" && ev.Accion == "eliminar_linea" ? "eliminar" : null;
            if (clave != null && ev.Momento > DateTime.MinValue)
            {
                porHora[clave][ev.Momento.Hour]++;
                if (indiceDia.TryGetValue(ev.Momento.ToString("yyyy-MM-dd"), out int di)) porDia[clave][di]++;
            }
            if (ev.Uid == 0) continue;
            if (!porUsuario.TryGetValue(ev.Uid, out var l)) { porUsuario[ev.Uid] = l = new(); orden.Add(ev.Uid); }
            l.Add(ev);
        }

        var usuarios = new List<StatComportamiento>();
        foreach (long uid in orden)
        {
            var eventos = porUsuario[uid];
            string nombre = eventos[0].UsuarioNombre;
            if (nombre.Length == 0 || nombre == "0") nombre = "user#" + uid;
            var s = new StatComportamiento { UsuarioId = uid, UsuarioNombre = nombre };
            var creaciones = eventos.Where(v => v.Modulo == "ventas" && v.Accion == "crear").ToList();
            foreach (var ev in eventos)
            {
                if (ev.Modulo == "ventas" && ev.Accion == "crear")
                {
                    s.Ventas++;
                    if (LeerDatos(ev.DatosJson).Total is double tot) s.MontoVendido += tot;
                    if (ev.EntidadId is long vid && lineasPorVenta.TryGetValue(vid, out int n)) s.LineasTotal += n;
                    if (ev.EntidadId is long veId && veId != 0 && anuladasIds.Contains(veId)) s.Sospechosos++;
                }
                else if (ev.Modulo == "ventas" && ev.Accion == "anular") s.Anular++;
                else if (ev.Modulo == "carrito" && (ev.Accion == "vaciar" || ev.Accion == "eliminar_linea"))
                {
                    if (ev.Accion == "vaciar") s.Vaciar++; else s.EliminarLinea++;
                    // Igual que en StatsVendedores: sin venta propia en ±30 min es sospechoso.
                    if (!creaciones.Any(v => Math.Abs((ev.Momento - v.Momento).TotalSeconds) <= 1800)) s.Sospechosos++;
                }
            }
            s.RatioAnulacion = s.Ventas > 0 ? Redondear(s.Anular * 100.0 / s.Ventas, 1) : 0;
            s.RatioLimpieza = s.Ventas > 0 ? Redondear((s.Vaciar + s.EliminarLinea) * 100.0 / s.Ventas, 1) : 0;
            s.TicketPromedio = s.Ventas > 0 ? Redondear(s.MontoVendido / s.Ventas, 0) : 0;
            s.ItemsPromedio = s.Ventas > 0 ? Redondear((double)s.LineasTotal / s.Ventas, 2) : 0;
            usuarios.Add(s);
        }

        // El promedio del local: todo lo vendido sobre todas las ventas del rango.
        int ventasTotal = usuarios.Sum(u => u.Ventas);
        double ticketLocal = ventasTotal > 0 ? Redondear(usuarios.Sum(u => u.MontoVendido) / ventasTotal, 0) : 0;
        double itemsLocal = ventasTotal > 0 ? Redondear((double)usuarios.Sum(u => u.LineasTotal) / ventasTotal, 2) : 0;
        foreach (var u in usuarios)
        {
            u.FlagTicketBajo = u.Ventas > 0 && ticketLocal > 0 && u.TicketPromedio <= ticketLocal * 0.7;
            u.FlagItemsBajo = u.Ventas > 0 && itemsLocal > 0 && u.ItemsPromedio <= itemsLocal * 0.7;
            u.ScoreSospecha = u.Sospechosos;
        }

        return new ComportamientoAuditoria
        {
            Usuarios = usuarios.OrderByDescending(u => u.ScoreSospecha).ThenByDescending(u => u.Ventas).ToList(),
            TopAnuladores = usuarios.Where(u => u.Anular > 0)
                                    .OrderByDescending(u => u.Anular).ThenByDescending(u => u.RatioAnulacion).ToList(),
            TicketLocalAvg = ticketLocal,
            ItemsLocalAvg = itemsLocal,
            VentasTotal = ventasTotal,
            PorHora = porHora,
            DiaLabels = dias,
            PorDia = porDia,
        };
    }
}
