using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>El cuaderno de terreno: lo que se apunta en una obra, y lo que de eso se le cobra a un cliente.</summary>
public static partial class TerrenoService
{

    // ================================================================ La bitácora semanal

    /// <summary>Arma la bitácora semanal de un trabajador (o de todos los activos, con 0) y la abre. Devuelve el error, o null si salió.</summary>
    public static string? AbrirBitacoraSemanal(long trabajadorId, DateTime semana)
    {
        try
        {
            using var cn = Db.Open();
            var lunes = LunesDe(semana);
            // With id 0 every active worker is included; with a specific id that worker is
            // included even if inactive.
            var quienes = Trabajadores(cn, false).Where(t => trabajadorId > 0 ? t.Id == trabajadorId : t.Activo).ToList();
            if (quienes.Count == 0) return "No hay trabajadores para esa bitácora.";
            // The worker's name goes into the file name only when the log covers exactly one
            // person.
            string ruta = Carpetas.RutaLibre("Bitácora semanal " + (quienes.Count == 1 ? quienes[0].Nombre + " " : "") + lunes.ToString("dd-MM-yyyy"), ".pdf");
            File.WriteAllBytes(ruta, BitacoraSemanalPdf(cn, quienes, lunes).Generar());
            Plataforma.AbrirEnSistema(ruta);
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Terreno.BitacoraSemanal", ex);
            return "No se pudo armar la bitácora: " + ex.Message;
        }
    }

    /// <summary>Arma la bitácora semanal de trabajadores: una página por trabajador, con sus datos, la semana y sus actividades. Sale un PDF.
    /// De lunes a viernes cada día sale aunque no tenga nada (con dos renglones en blanco); el sábado y el domingo, solo si hay algo.</summary>
    public static Pdf BitacoraSemanalPdf(SqliteConnection cn, IReadOnlyList<Trabajador> quienes, DateTime lunes)
    {
        // The date is normalised again here, because this method is public and may be called with
        // a day that is not a Monday.
        lunes = LunesDe(lunes);
        var empresa = Db.Query(cn, "SELECT nombre, nombre_fantasia, rut FROM config_empresa WHERE id = 1").First();
        var nombreEmpresa = S(empresa["nombre_fantasia"]).Length > 0 ? S(empresa["nombre_fantasia"]) : S(empresa["nombre"]);
        var pdf = new Pdf();
        var dias = new[] { "LUNES", "MARTES", "MIÉRCOLES", "JUEVES", "VIERNES", "SÁBADO", "DOMINGO" };
        bool primera = true;
        const string rayas = "#8A97A8"; // las rayas del formulario
        foreach (var t in quienes)
        {
            // Every worker after the first starts on a fresh page, and page numbering restarts at
            // 1 for each one.
            if (!primera) pdf.NuevaPagina();
            primera = false;
            var lineas = BitacoraSemanal(cn, t.Id, lunes);
            double y = 44;
            int pagina = 1;
            OamBloque(pdf, nombreEmpresa, empresa, ref y);

            // «I. DATOS»: dos columnas de igual ancho.
            OamSeccion("I. DATOS", pdf, ref y);
            // Two equal columns of 266 fill the 532-point table width that starts at x 40.
            const double mitad = 266;
            OamCabDatos("NOMBRE", t.Nombre, 40, mitad, pdf, y, 18);
            OamCabDatos("FECHA INICIO", lunes.ToString("dd / MM / yyyy"), 40 + mitad, mitad, pdf, y, 18);
            y += 18;
            OamCabDatos("RUT", t.Rut, 40, mitad, pdf, y, 18);
            OamCabDatos("FECHA DE TÉRMINO", lunes.AddDays(6).ToString("dd / MM / yyyy"), 40 + mitad, mitad, pdf, y, 18);
            y += 18;
            OamCabDatos("PUESTO DE TRABAJO", t.Cargo, 40, mitad, pdf, y, 30);
            OamCabDatos("FIRMA", "", 40 + mitad, mitad, pdf, y, 30);
            // Advances by 38, which is the 30-point signature row plus 8 points of space before
            // the next section.
            y += 38;

            // «II. ACTIVIDAD SEMANAL»: un bloque por día, y en él un renglón por actividad.
            OamSeccion("II. ACTIVIDAD SEMANAL", pdf, ref y);
            OamCabTabla(pdf, ref y);
            for (int j = 0; j < 7; j++)
            {
                var dia = lunes.AddDays(j);
                var delDia = lineas.Where(l => l.Dia == dia).ToList();
                // Saturday and Sunday are skipped when they have nothing; Monday to Friday always
                // print, so a weekday with no activity still gets a block.
                if (j >= 5 && delDia.Count == 0) continue;
                // Reserves 34 points (the 16-point day header plus an 18-point minimum row) so a
                // day header is never left alone at the bottom of a page.
                SaltoBitacora(pdf, empresa, nombreEmpresa, lunes, t, 34, ref y, ref pagina);
                pdf.Rect(40, y, 532, 16, "#FAFBFC", rayas, 0.6);
                pdf.Texto(46, y + 4, $"{dias[j]} {dia:dd-MM}", 9, true, "#1B2A3A");
                y += 16;
                int n = 0;
                // An empty weekday gets two blank rows so the printed form has space to be filled
                // in by hand; those rows carry no number because their Actividad is empty.
                var renglones = delDia.Count > 0
                    ? delDia
                    : new List<LineaBitacora> { new LineaBitacora(dia, "", "", ""), new LineaBitacora(dia, "", "", "") };
                foreach (var li in renglones)
                {
                    var actividad = pdf.Envolver(li.Actividad, 290, 9, false);
                    var estado = pdf.Envolver(li.Estado, 142, 8.5, false);
                    // Row height follows the taller of the two wrapped columns at 10.5 points per
                    // line plus 7 of padding, with 18 as the floor; three activity lines give 7 +
                    // 31.5 = 38.5.
                    double alto = Math.Max(18, 7 + 10.5 * Math.Max(actividad.Count, estado.Count));
                    // The page-break check runs with the real row height before anything is drawn,
                    // so a row is never split across pages.
                    SaltoBitacora(pdf, empresa, nombreEmpresa, lunes, t, alto, ref y, ref pagina);
                    pdf.Rect(40, y, 532, alto, null, rayas, 0.6);
                    // These x positions split the row into the number, activity, units and state
                    // columns; they must match the wrap widths of 290 and 142 and the text x
                    // positions below.
                    foreach (var x in new[] { 70.0, 372.0, 418.0 })
                        pdf.Linea(x, y, x, y + alto, rayas, 0.6);
                    // Only rows with text are numbered, so the count n restarts per day and skips
                    // the blank filler rows.
                    if (li.Actividad.Length > 0)
                        pdf.Texto(55, y + 5, (++n).ToString(), 9, false, "#111111", 1);
                    double ty = y + 5;
                    foreach (var s in actividad)
                    {
                        pdf.Texto(76, ty, s, 9, false, "#111111");
                        ty += 10.5;
                    }
                    pdf.Texto(395, y + 5, li.Unidades, 9, false, "#111111", 1);
                    ty = y + 5;
                    foreach (var s in estado)
                    {
                        pdf.Texto(424, ty, s, 8.5, false, "#222222");
                        ty += 10.5;
                    }
                    y += alto;
                }
            }
            OamEncabezado(pdf, t.Nombre, lunes, pagina);
        }
        return pdf;
    }

    // ================================================================ Ejecutado: lo que se le cobra al cliente

    /// <summary>Lo hecho en una obra: por cada partida, cuántos casilleros tiene, cuántos están hechos, cuántos visados y cuántos se hicieron
    /// en el período, con el último avance (cuándo y quién). También cómo se registra: una vez (o una por torre) o en cada zona.</summary>
    public static List<PartidaEjecutada> EjecutadoObra(SqliteConnection cn, long obraId, DateTime? desde = null, DateTime? hasta = null)
    {
        var obra = Obra(cn, obraId);
        if (obra == null) return new List<PartidaEjecutada>();
        var casPorItem = Casilleros(cn, obraId)
            .GroupBy(c => c.ItemId).ToDictionary(g => g.Key, g => g.ToList());
        var protos = Protocolos(cn).ToDictionary(p => p.Id);
        bool variasTorres = obra.ListaTorres.Count > 1;
        var salida = new List<PartidaEjecutada>();
        foreach (var it in ItemsDeObra(cn, obraId))
        {
            var casilleros = casPorItem.TryGetValue(it.Id, out var cs) ? cs : new List<Casillero>();
            var listos = casilleros.Where(c => c.Hecho).ToList();
            // The latest advance is the newest date, and the higher AvanceId breaks ties on the
            // same date.
            var ult = listos.OrderByDescending(c => c.Fecha).ThenByDescending(c => c.AvanceId).FirstOrDefault();
            // When the protocol is missing, the repeated unit is called "Zona" and the protocol
            // name comes out empty.
            string zona = protos.TryGetValue(it.ProtocoloId, out var pr) ? pr.RepiteNombre : "Zona";
            // An item marked PorPiso still counts as done once if none of its cells has a floor
            // above 0.
            string modo = !it.PorPiso || !casilleros.Any(c => c.Piso > 0)
                ? (variasTorres ? "Una vez por torre" : "Una vez")
                : $"En cada {zona.ToLowerInvariant()}" + (variasTorres ? " de cada torre" : "");
            salida.Add(new PartidaEjecutada(it.Id, it.ProtocoloId, pr?.Nombre ?? "", it.Grupo, it.Nombre, it.Propia, it.PorPiso, zona,
                casilleros.Count, listos.Count, listos.Count(c => c.Visado),
                listos.Count(c => c.Fecha is { } f && (desde == null || f.Date >= desde.Value.Date) && (hasta == null || f.Date <= hasta.Value.Date)),
                ult?.Fecha, ult?.Quien ?? "")
            { ComoSeRegistra = modo });
        }
        return salida;
    }

    /// <summary>Quita una partida <i>de esta obra</i>. Si es del estado (sirve para todas las obras) no se toca desde acá: se rechaza con
    /// eso dicho, en vez de borrar el trabajo que esa partida tiene en las otras obras.</summary>
    public static string? QuitarPartidaObra(long itemId)
    {
        using (var cn = Db.Open())
        {
            // A null obra_id becomes 0, and 0 or less means the item belongs to the shared
            // progress state and is refused. A missing id also reads as 0, so it is refused with
            // the same message.
            if (Db.Scalar<long>(cn, "SELECT IFNULL(obra_id, 0) FROM terr_protocolo_items WHERE id = $i",
                    ("$i", itemId)) <= 0)
                return "Esa partida es del estado de avance (vale para todas las obras): se cambia en «Estados de avance y procedimientos».";
        }
        var r = EliminarItem(itemId);
        // EliminarItem's wording is reused with the noun changed to match this screen.
        return r == null ? null : r.Replace("Ese ítem", "Esa partida");
    }

    // ================================================================ Centros de costo

    /// <summary>Los centros de costo del período: la oficina (lo vendido sin obra, las compras con boleta, las rendiciones aprobadas sin obra,
    /// las mantenciones de vehículos y la movilización sin obra) y cada obra (su venta neta, con el costo de lo despachado sumado a sus materiales).</summary>
    public static List<CentroCosto> CentrosDeCosto(SqliteConnection cn, DateTime desde, DateTime hasta, bool todas = false)
    {
        // The upper bound gets an end-of-day time so sales stamped with a time on the last day
        // still count. The rendiciones and mantenciones queries below use the plain date.
        string d = F(desde), h = F(hasta) + " 23:59:59";
        // Las ventas por obra (neto + el costo de lo que se despachó); sin obra, van a la oficina.
        // Solo lo emitido: las anuladas no entran.
        const string vigente = "v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'";
        var ventas = Db.Query(cn,
            $@"SELECT IFNULL(COALESCE(v.obra_id, (SELECT ep.obra_id FROM obra_estados_pago ep WHERE ep.venta_id = v.id LIMIT 1)), 0) AS obra,
                                              SUM(v.neto) AS neto,
                                              SUM((SELECT IFNULL(SUM(dd.cantidad * dd.costo_unitario), 0) FROM ventas_detalles dd WHERE dd.venta_id = v.id)) AS costo
                                         FROM ventas v WHERE {vigente} AND v.fecha >= $d AND v.fecha <= $h GROUP BY obra",
            ("$d", d), ("$h", h)).ToDictionary(r => L(r["obra"]), r => (D(r["neto"]), D(r["costo"])));
        // La movilización que no es de ninguna obra (la de obra 0) va a la oficina.
        var movil = MovilizacionPorObra(cn, desde, hasta);
        double Comb(long obra) => movil.TryGetValue(obra, out var x) ? x : 0;
        var cs = new List<CentroCosto>();
        // Group 0 holds the sales with no obra, and those are charged to the office row.
        var (contNeto, contCosto) = ventas.TryGetValue(0, out var contrato) ? contrato : (0.0, 0.0);
        double empresa = Db.Scalar<double?>(cn,
            "SELECT SUM(total) FROM compras_boleta WHERE COALESCE(borrado,0) = 0 AND fecha >= $d AND fecha <= $h",
            ("$d", F(desde)), ("$h", h)) ?? 0;
        // Los reembolsos aprobados que no van a una obra también son gasto de la empresa.
        double rendiciones = Db.Scalar<double?>(cn,
            "SELECT SUM(CASE WHEN documento = 'Factura' AND neto > 0 THEN neto ELSE total END) FROM terr_rendiciones\n                                            WHERE estado = 'APROBADA' AND obra_id IS NULL AND fecha >= $d AND fecha <= $h",
            ("$d", F(desde)), ("$h", F(hasta))) ?? 0;
        double manten = Db.Scalar<double?>(cn,
            "SELECT SUM(costo) FROM terr_veh_mantenciones WHERE fecha >= $d AND fecha <= $h",
            ("$d", F(desde)), ("$h", F(hasta))) ?? 0;
        // The office row uses id 0 and the Despensa name, and takes its cost-of-goods from the
        // obra-0 sales.
        cs.Add(new CentroCosto(0, "", Despensa, "PRINCIPAL", Math.Round(contNeto), Math.Round(contCosto),
            0, Math.Round(empresa + rendiciones), 0, 0, 0, Math.Round(manten + Comb(0))));
        // Las obras: las anuladas nunca, las terminadas solo si se piden todas. Una obra sin venta sale con lo cobrado en cero.
        foreach (var o in CostoPorObra(cn, desde, hasta, 0))
        {
            if (o.Obra.Estado == "ANULADA") continue;
            if (!todas && o.Obra.Estado == "TERMINADA") continue;
            // An obra with no sales in the period still appears, with zero sold and zero
            // dispatched cost.
            var (neto, costo) = ventas.TryGetValue(o.Obra.Id, out var v) ? v : (0, 0);
            // The cost of dispatched goods is added to the obra's materials.
            cs.Add(new CentroCosto(o.Obra.Id, o.Obra.Codigo, o.Obra.Nombre, o.Obra.Estado, Math.Round(neto), o.Materiales + Math.Round(costo),
                o.ManoObra, o.OtrosGastos, o.Contrato, o.AvancePct, o.Maestranza, o.Movilizacion));
        }
        return cs;
    }

    // ================================================================ Tareas: lo que hay que hacer

    /// <summary>El texto de un estado de tarea.</summary>
    public static string NombreEstadoTarea(string e) => e switch { "PENDIENTE" => "Pendiente", "EN_CURSO" => "En curso", "TERMINADA" => "Terminada", "ANULADA" => "Anulada", _ => e };

    public static List<Tarea> Tareas(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null,
                                            long obraId = 0, long trabajadorId = 0, string estado = "", bool conAnuladas = false)
    {
        const string sql = @"SELECT t.*, IFNULL(o.codigo || ' · ' || o.nombre, '') AS obra, IFNULL(w.nombre, '') AS trabajador
                         FROM terr_tareas t LEFT JOIN terr_trabajadores w ON w.id = t.trabajador_id LEFT JOIN obras o ON o.id = t.obra_id
                        WHERE ($d = '' OR t.fecha >= $d) AND ($h = '' OR t.fecha <= $h) AND ($o = 0 OR t.obra_id = $o) AND ($w = 0 OR t.trabajador_id = $w)
                          AND ($e = '' OR t.estado = $e) AND ($a = 1 OR t.estado <> 'ANULADA')
                        ORDER BY t.fecha DESC, t.id DESC";
        return Db.Query(cn, sql, ("$d", desde is { } a ? F(a) : ""), ("$h", hasta is { } b ? F(b) : ""),
                ("$o", obraId), ("$w", trabajadorId), ("$e", estado), ("$a", conAnuladas ? 1 : 0))
            .Select(LeerTarea).ToList();
    }

    private static Tarea LeerTarea(Dictionary<string, object> r) =>
        new Tarea(L(r["id"]), Ln(r["obra_id"]), S(r["obra"]), L(r["trabajador_id"]), S(r["trabajador"]),
            S(r["titulo"]), S(r["detalle"]), Fecha(r["fecha"]) ?? DateTime.Today, D(r["horas_estimadas"]), S(r["estado"]),
            Momento(r["inicio"]), Momento(r["termino"]), D(r["horas_reales"]), S(r["nota_termino"]), S(r["cargo"]));

    /// <summary>Las tareas abiertas de este trabajador: las suyas, o las de su cargo que no tienen persona. Primero las que ya
    /// empezaron, y lo más viejo arriba.</summary>
    public static List<Tarea> TareasAbiertasDe(SqliteConnection cn, long trabajadorId)
    {
        string cargo = Db.Scalar<string>(cn, "SELECT cargo FROM terr_trabajadores WHERE id = $i", ("$i", trabajadorId)) ?? "";
        // A task with no person goes to anyone whose cargo matches, ignoring case. A worker with
        // an empty cargo only gets tasks assigned to them by name.
        return Tareas(cn).Where(t => t.Abierta && (t.TrabajadorId == trabajadorId
                || (t.TrabajadorId == 0 && cargo.Length > 0 && string.Equals(t.Cargo, cargo, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(t => t.Estado == "EN_CURSO").ThenBy(t => t.Fecha).ThenBy(t => t.Id).ToList();
    }

    /// <summary>Guarda una tarea, asignada a una persona o a un cargo; sin obra también vale.
    /// A una tarea ya terminada no se la cambia por acá: se reabre primero.</summary>
    public static (long Id, string? Error) GuardarTarea(long? id, long? obraId, long trabajadorId, string titulo, string? detalle,
        DateTime fecha, double horasEstimadas, string cargo = "")
    {
        // A task assigned to a person keeps no cargo, so it is assigned either to a person or to a
        // cargo, never both.
        titulo = (titulo ?? "").Trim(); cargo = trabajadorId > 0 ? "" : (cargo ?? "").Trim();
        if (titulo.Length < 3) return (0, "Escribe qué hay que hacer.");
        if (trabajadorId <= 0 && cargo.Length == 0)
            return (0, "Elige a quién se le asigna: una persona o un cargo.");
        if (horasEstimadas < 0 || horasEstimadas > 400) return (0, "Las horas estimadas van entre 0 y 400.");
        using var cn = Db.Open();
        // A null id or one of 0 or less inserts a new row, and a positive id updates the existing
        // one.
        if (id is > 0)
        {
            string? estado = Db.Scalar<string>(cn, "SELECT estado FROM terr_tareas WHERE id = $i", ("$i", id));
            if (estado == null) return (0, "La tarea ya no existe.");
            if (estado == "TERMINADA") return (0, "La tarea ya está terminada: reábrela para cambiarla.");
            Db.Execute(cn, @"UPDATE terr_tareas SET obra_id = $o, trabajador_id = $w, cargo = $c, titulo = $t, detalle = $d, fecha = $f, horas_estimadas = $h,
                             updated_at = datetime('now','localtime') WHERE id = $i",
                ("$o", obraId is > 0 ? obraId : null), ("$w", trabajadorId > 0 ? trabajadorId : null), ("$c", cargo), ("$t", titulo),
                ("$d", (detalle ?? "").Trim()), ("$f", F(fecha)), ("$h", Math.Round(horasEstimadas, 2)), ("$i", id));
            return (id.Value, null);
        }
        Db.Execute(cn, @"INSERT INTO terr_tareas (obra_id, trabajador_id, cargo, titulo, detalle, fecha, horas_estimadas, usuario_id) VALUES ($o, $w, $c, $t, $d, $f, $h, $u)",
            ("$o", obraId is > 0 ? obraId : null), ("$w", trabajadorId > 0 ? trabajadorId : null), ("$c", cargo), ("$t", titulo),
            ("$d", (detalle ?? "").Trim()), ("$f", F(fecha)), ("$h", Math.Round(horasEstimadas, 2)), ("$u", Usuario));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Empieza la tarea: pasa a estar en curso y queda la hora de inicio. Si estaba asignada solo a un cargo y la toma
    /// un trabajador, queda a su nombre.</summary>
    public static string? EmpezarTarea(long id, DateTime? ahora = null, long trabajadorId = 0)
    {
        using var cn = Db.Open();
        string? estado = Db.Scalar<string>(cn, "SELECT estado FROM terr_tareas WHERE id = $i", ("$i", id));
        if (estado == null) return "La tarea ya no existe.";
        if (estado != "PENDIENTE")
            return estado == "EN_CURSO" ? "La tarea ya está en curso." : $"La tarea ya está {NombreEstadoTarea(estado).ToLowerInvariant()}.";
        // A worker who starts a task takes it only if it had no person; a task that already has
        // one keeps it.
        Db.Execute(cn, @"UPDATE terr_tareas SET estado = 'EN_CURSO', inicio = $a, trabajador_id = CASE WHEN trabajador_id IS NULL AND $w > 0 THEN $w ELSE trabajador_id END,
                         updated_at = datetime('now','localtime') WHERE id = $i",
            ("$a", (ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$w", trabajadorId), ("$i", id));
        return null;
    }

    /// <summary>Las horas corridas desde el inicio hasta ahora, entre 0,1 y 12. Sin inicio, cero.</summary>
    public static double HorasCorridas(Tarea t, DateTime? ahora = null) => t.Inicio is not { } i
        ? 0 : Math.Round(Math.Clamp(((ahora ?? DateTime.Now) - i).TotalHours, 0.1, 12), 1);
}
