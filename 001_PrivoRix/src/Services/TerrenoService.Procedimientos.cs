/*
 * Handles field operations: recording a vehicle's departure odometer reading, saving the header of
 * a progress-status document, creating and editing procedures and their ordered steps, printing a
 * progress sheet as a PDF, and building a worker's weekly log. Each public overload without a
 * connection opens one with Db.Open and passes it to the overload that takes a connection, so a
 * caller that already holds a connection can reuse it. Failures come back as a message string or
 * an (Id, Error) tuple, with null meaning success. Deletion sets borrado = 1, and the listing
 * queries skip those rows through IFNULL(borrado,0) = 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// El terreno: kilometraje de los vehículos, el documento de cada estado de avance,
/// los procedimientos con sus pasos y la bitácora semanal de cada trabajador.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>Anota el kilometraje de salida de un vehículo que todavía no tiene kilometraje registrado.</summary>
    public static string FijarKmDeSalida(long vehiculoId, double km)
    {
        // A zero or negative reading is rejected before any connection is opened.
        if (km <= 0) return "Escribe el kilometraje de salida.";
        using var cn = Db.Open();
        // Once the vehicle has any row in terr_veh_km, its departure reading is fixed, so only
        // vehicles with no readings yet get km_inicial changed.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_veh_km WHERE vehiculo_id = $v", ("$v", vehiculoId)) > 0)
            return "Ese vehículo ya tiene kilometraje anotado: la salida es la última llegada.";
        // Math.Round uses banker's rounding by default, so 1234.5 is stored as 1234 and 1235.5 as
        // 1236.
        Db.Execute(cn, "UPDATE terr_vehiculos SET km_inicial = $k, updated_at = datetime('now','localtime') WHERE id = $v",
            ("$k", Math.Round(km)), ("$v", vehiculoId));
        return null;
    }

    public static string GuardarDocumentoProtocolo(long id, string codigo, string revision, string tituloDoc,
        string elaboradoPor, string elaboradoCargo, string revisadoPor, string revisadoCargo,
        string controladoPor, string controladoCargo, string repiteNombre, long? procedimientoId)
    {
        using var cn = Db.Open();
        return GuardarDocumentoProtocolo(cn, id, codigo, revision, tituloDoc, elaboradoPor, elaboradoCargo,
            revisadoPor, revisadoCargo, controladoPor, controladoCargo, repiteNombre, procedimientoId);
    }

    /// <summary>
    /// Each text goes through Recortar with its column's limit: 40 for the code, 20 for the
    /// revision and repeat name, 160 for the title, and 80 for each name and position.
    /// </summary>
    private static string GuardarDocumentoProtocolo(SqliteConnection cn, long id, string codigo, string revision,
        string tituloDoc, string elaboradoPor, string elaboradoCargo, string revisadoPor, string revisadoCargo,
        string controladoPor, string controladoCargo, string repiteNombre, long? procedimientoId)
    {
        // An empty repeat name falls back to "Zona".
        var repite = Recortar(repiteNombre, 20); if (repite.Length == 0) repite = "Zona";
        // An affected-row count of zero means no row has that id, which is reported as the
        // document no longer existing. A null or non-positive procedimientoId is stored as NULL,
        // which unlinks the procedure.
        if (Db.Execute(cn, @"UPDATE terr_protocolos SET codigo = $c, revision = $r, titulo_doc = $t, elaborado_por = $ep, elaborado_cargo = $ec,
                                        revisado_por = $rp, revisado_cargo = $rc, controlado_por = $cp, controlado_cargo = $cc, repite_nombre = $rn,
                                        procedimiento_id = $pr, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$c", Recortar(codigo, 40)), ("$r", Recortar(revision, 20)), ("$t", Recortar(tituloDoc, 160)),
            ("$ep", Recortar(elaboradoPor, 80)), ("$ec", Recortar(elaboradoCargo, 80)),
            ("$rp", Recortar(revisadoPor, 80)), ("$rc", Recortar(revisadoCargo, 80)),
            ("$cp", Recortar(controladoPor, 80)), ("$cc", Recortar(controladoCargo, 80)), ("$rn", repite),
            ("$pr", procedimientoId is > 0 ? procedimientoId : (object)null), ("$i", id)) <= 0)
            return "El estado de avance ya no existe.";
        return null;
    }

    /// <summary>
    /// Correlated subqueries count only the non-deleted steps and attachments of each procedure.
    /// soloActivos adds the activo = 1 filter, and the ordering puts active procedures first, then
    /// sorts by code and title.
    /// </summary>
    public static List<Procedimiento> Procedimientos(SqliteConnection cn, bool soloActivos = false) =>
        Db.Query(cn, @"SELECT p.*, (SELECT COUNT(*) FROM terr_procedimiento_pasos s WHERE s.procedimiento_id = p.id AND IFNULL(s.borrado,0) = 0) AS pasos,
                              (SELECT COUNT(*) FROM adjuntos a WHERE a.procedimiento_id = p.id AND IFNULL(a.borrado,0) = 0) AS adjuntos
                         FROM terr_procedimientos p WHERE IFNULL(p.borrado,0) = 0 " + (soloActivos ? "AND p.activo = 1 " : "") + "ORDER BY p.activo DESC, p.codigo, p.titulo")
            .Select(r => new Procedimiento(L(r["id"]), S(r["codigo"]), S(r["revision"]), S(r["titulo"]), S(r["resumen"]),
                S(r["elaborado_por"]), S(r["elaborado_cargo"]), S(r["revisado_por"]), S(r["revisado_cargo"]),
                L(r["activo"]) == 1, (int)L(r["pasos"]), (int)L(r["adjuntos"])))
            .ToList();

    public static List<Procedimiento> Procedimientos()
    {
        using var cn = Db.Open();
        return Procedimientos(cn, false);
    }

    /// <summary>
    /// The step number given to PasoProcedimiento is the position in this filtered list, not the
    /// stored orden. Stored orden values 1, 2 and 4 therefore appear as steps 1, 2 and 3.
    /// </summary>
    public static List<PasoProcedimiento> PasosDe(SqliteConnection cn, long procedimientoId) =>
        Db.Query(cn, "SELECT * FROM terr_procedimiento_pasos WHERE procedimiento_id = $p AND IFNULL(borrado,0) = 0 ORDER BY orden, id",
                ("$p", procedimientoId))
            .Select((r, i) => new PasoProcedimiento(L(r["id"]), L(r["procedimiento_id"]), i + 1, S(r["titulo"]), S(r["texto"])))
            .ToList();

    public static List<PasoProcedimiento> PasosDe(long procedimientoId)
    {
        using var cn = Db.Open();
        return PasosDe(cn, procedimientoId);
    }

    public static (long Id, string Error) GuardarProcedimiento(long? id, string codigo, string revision, string titulo, string resumen,
        string elaboradoPor, string elaboradoCargo, string revisadoPor, string revisadoCargo, bool activo)
    {
        using var cn = Db.Open();
        return GuardarProcedimiento(cn, id, codigo, revision, titulo, resumen, elaboradoPor, elaboradoCargo, revisadoPor, revisadoCargo, activo);
    }

    private static (long Id, string Error) GuardarProcedimiento(SqliteConnection cn, long? id, string codigo, string revision, string titulo,
        string resumen, string elaboradoPor, string elaboradoCargo, string revisadoPor, string revisadoCargo, bool activo)
    {
        // The title must have at least 3 characters after trimming. The code is optional.
        titulo = (titulo ?? "").Trim();
        codigo = (codigo ?? "").Trim();
        if (titulo.Length < 3) return (0, "Escribe el título del procedimiento.");
        // A non-empty code must not belong to another non-deleted procedure. For a new procedure
        // the id defaults to 0, so the code is checked against every procedure whose id is not 0.
        if (codigo.Length > 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_procedimientos WHERE codigo = $c AND id <> $i AND IFNULL(borrado,0) = 0",
                ("$c", codigo), ("$i", id.GetValueOrDefault())) > 0)
            return (0, "Ya hay un procedimiento con el código " + codigo + ".");
        // One parameter array serves both statements. The INSERT drops $i because it has no such
        // placeholder.
        var parametros = new (string, object)[]
        {
            ("$c", codigo), ("$r", (revision ?? "").Trim()), ("$t", titulo), ("$s", (resumen ?? "").Trim()),
            ("$ep", (elaboradoPor ?? "").Trim()), ("$ec", (elaboradoCargo ?? "").Trim()),
            ("$rp", (revisadoPor ?? "").Trim()), ("$rc", (revisadoCargo ?? "").Trim()),
            ("$a", activo ? 1 : 0), ("$i", id.GetValueOrDefault())
        };
        // An id greater than 0 means an edit, and that id is returned as given. A null or
        // non-positive id inserts a new row.
        if (id is > 0)
        {
            Db.Execute(cn, @"UPDATE terr_procedimientos SET codigo = $c, revision = $r, titulo = $t, resumen = $s, elaborado_por = $ep, elaborado_cargo = $ec,
                                    revisado_por = $rp, revisado_cargo = $rc, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i", parametros);
            return (id.Value, null);
        }
        Db.Execute(cn, @"INSERT INTO terr_procedimientos (codigo, revision, titulo, resumen, elaborado_por, elaborado_cargo, revisado_por, revisado_cargo, activo)
                         VALUES ($c, $r, $t, $s, $ep, $ec, $rp, $rc, $a)", parametros.Where(x => x.Item1 != "$i").ToArray());
        // LastInsertId is read on the same connection that ran the INSERT, so it returns this
        // row's id.
        return (Db.LastInsertId(cn), null);
    }

    public static (long Id, string Error) GuardarPaso(long? id, long procedimientoId, string titulo, string texto)
    {
        titulo = (titulo ?? "").Trim();
        texto = (texto ?? "").Trim();
        // A step needs a title or a text. Either one may be empty on its own.
        if (titulo.Length == 0 && texto.Length == 0) return (0, "Escribe el paso.");
        using var cn = Db.Open();
        if (id is > 0)
        {
            // Editing a step leaves its orden unchanged.
            Db.Execute(cn, "UPDATE terr_procedimiento_pasos SET titulo = $t, texto = $x WHERE id = $i",
                ("$t", titulo), ("$x", texto), ("$i", id));
            return (id.Value, null);
        }
        // New steps go last. MAX also counts deleted steps, so with orden 1, 2 and 3 and step 3
        // deleted, the new step gets 4. A procedure with no steps starts at 1.
        long orden = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden), 0) + 1 FROM terr_procedimiento_pasos WHERE procedimiento_id = $p",
            ("$p", procedimientoId));
        Db.Execute(cn, "INSERT INTO terr_procedimiento_pasos (procedimiento_id, titulo, texto, orden) VALUES ($p, $t, $x, $o)",
            ("$p", procedimientoId), ("$t", titulo), ("$x", texto), ("$o", orden));
        return (Db.LastInsertId(cn), null);
    }

    public static void EliminarPaso(long pasoId)
    {
        using var cn = Db.Open();
        // The remaining steps keep their orden values. PasosDe numbering hides the gap, and
        // MoverPaso compacts it.
        Db.Execute(cn, "UPDATE terr_procedimiento_pasos SET borrado = 1 WHERE id = $i", ("$i", pasoId));
    }

    /// <summary>
    /// direccion is added to the step's list index, so -1 moves it up one place and +1 moves it
    /// down one place.
    /// </summary>
    public static void MoverPaso(long pasoId, int direccion)
    {
        using var cn = Db.Open();
        long procedimientoId = Db.Scalar<long>(cn, "SELECT procedimiento_id FROM terr_procedimiento_pasos WHERE id = $i", ("$i", pasoId));
        var pasos = PasosDe(cn, procedimientoId);
        int desde = pasos.FindIndex(x => x.Id == pasoId);
        int hasta = desde + direccion;
        // A step that is not in the non-deleted list (FindIndex gives -1), or a move past either
        // end, returns without changes.
        if (desde < 0 || hasta < 0 || hasta >= pasos.Count) return;
        (pasos[desde], pasos[hasta]) = (pasos[hasta], pasos[desde]);
        // The renumbering runs inside one transaction, so it is committed as a whole.
        using var tx = cn.BeginTransaction();
        for (int n = 0; n < pasos.Count; n++)
            Db.Execute(cn, "UPDATE terr_procedimiento_pasos SET orden = $o WHERE id = $i AND orden <> $o", ("$o", n + 1), ("$i", pasos[n].Id));
        tx.Commit();
    }

    public static string EliminarProcedimiento(long id)
    {
        using var cn = Db.Open();
        // A procedure that non-deleted progress documents still point to is not deleted. The
        // caller gets a message instead.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_protocolos WHERE procedimiento_id = $i AND IFNULL(borrado,0) = 0", ("$i", id)) > 0)
            return "Hay estados de avance que salen de este procedimiento: quítaselo primero, o déjalo inactivo.";
        // The steps are marked deleted first, then the procedure itself.
        Db.Execute(cn, "UPDATE terr_procedimiento_pasos SET borrado = 1 WHERE procedimiento_id = $i", ("$i", id));
        Db.Execute(cn, "UPDATE terr_procedimientos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        return null;
    }

    public static string AbrirHojaProtocolo(long obraId, long protocoloId)
    {
        try
        {
            using var cn = Db.Open();
            var obra = Obra(cn, obraId);
            var protocolo = ProtocoloPorId(cn, protocoloId);
            if (obra == null || protocolo == null) return "La obra o el estado de avance ya no existen.";
            // The file name joins the document name and the work name, with "/" replaced by "-"
            // and ":" by a space. Carpetas.RutaLibre receives that name with the .pdf extension.
            var ruta = Carpetas.RutaLibre(("Estado de avance " + protocolo.Nombre + " - " + obra.Nombre).Replace("/", "-").Replace(":", " "), ".pdf");
            File.WriteAllBytes(ruta, HojaProtocoloPdf(cn, obraId, protocoloId).Generar());
            Plataforma.AbrirEnSistema(ruta);
            return null;
        }
        catch (Exception ex)
        {
            // Any exception while loading, generating, writing or opening the file is logged under
            // "Terreno.HojaProtocolo" and returned as a message.
            Bitacora.Escribir("Terreno.HojaProtocolo", ex);
            return "No se pudo armar la hoja: " + ex.Message;
        }
    }

    /// <summary>
    /// An open issue for the same item, tower and floor yields "No" even when the cell is signed
    /// off. Otherwise the result is "Sí" when signed off, "Por revisar" when only done, and empty
    /// when not done. The filter checks Abierto itself, so the list may also contain closed issues.
    /// </summary>
    public static string Conforme(Casillero c, IEnumerable<Inconveniente> abiertos)
    {
        if (abiertos.Any(i => i.Abierto && i.ItemId == c.ItemId && i.Torre == c.Torre && i.Piso == c.Piso)) return "No";
        if (c.Visado) return "Sí";
        return c.Hecho ? "Por revisar" : "";
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0. Sunday gives (0+6)%7 = 6 and goes back to the previous Monday,
    /// and Wednesday gives (3+6)%7 = 2 and goes back two days. The time of day is dropped.
    /// </summary>
    public static DateTime LunesDe(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    public static List<LineaBitacora> BitacoraSemanal(SqliteConnection cn, long trabajadorId, DateTime lunes)
    {
        // Any date is normalised to its Monday, and the week runs Monday to Sunday inclusive.
        lunes = LunesDe(lunes);
        var domingo = lunes.AddDays(6);
        var lineas = new List<LineaBitacora>();
        var cuadrilla = CuadrillaDe(cn, trabajadorId);
        // The key is (item, tower, floor, day). It keeps a scheduled activity and a recorded
        // progress entry for the same spot and day from both appearing.
        var vistos = new HashSet<(long, string, int, DateTime)>();
        if (cuadrilla != null)
        {
            // The scheduled activities come from the worker's crew, so a worker without a crew
            // gets no scheduled lines.
            foreach (var act in Programa(cn, lunes, domingo, cuadrilla.Id, 0))
            {
                // Only activities linked to an item are registered, because only those can match a
                // progress row.
                if (act.ItemId is long itemId) vistos.Add((itemId, act.Torre, act.Piso, act.Fecha.Date));
                var lugar = act.Lugar.Length > 0 ? " · " + act.Lugar : "";
                // A done activity reads "Terminada" plus any observation. A pending one reads
                // "Pendiente" if it is overdue as of today and "Programada" otherwise.
                lineas.Add(new LineaBitacora(act.Fecha.Date, act.Actividad + lugar + " — " + act.Obra, "1",
                    act.Hecha ? "Terminada" + (act.Observacion.Length > 0 ? ": " + act.Observacion : "")
                    : act.Atrasada(DateTime.Today) ? "Pendiente" : "Programada"));
            }
        }
        // Progress rows match the worker directly, or the worker's crew when one exists. The $c >
        // 0 guard keeps a worker without a crew from matching rows whose cuadrilla_id is 0. The
        // repeat name defaults to 'Piso' when there is no linked document.
        foreach (var r in Db.Query(cn, @"SELECT a.fecha, a.item_id, a.torre, a.piso, a.observacion, a.visado_por, i.nombre AS item, o.nombre AS obra,
                                                IFNULL(p.repite_nombre, 'Piso') AS repite
                                           FROM terr_avances a JOIN terr_protocolo_items i ON i.id = a.item_id JOIN obras o ON o.id = a.obra_id
                                           LEFT JOIN terr_protocolos p ON p.id = i.protocolo_id
                                          WHERE a.fecha >= $d AND a.fecha <= $h AND (a.trabajador_id = $t OR ($c > 0 AND a.cuadrilla_id = $c))
                                          ORDER BY a.fecha, a.id",
                     ("$d", F(lunes)), ("$h", F(domingo)), ("$t", trabajadorId), ("$c", cuadrilla?.Id ?? 0L)))
        {
            // A row without a readable date is placed on the Monday.
            var dia = Fecha(r["fecha"]).GetValueOrDefault(lunes).Date;
            // HashSet.Add returns false for a key already seen, so a duplicate progress row for
            // the same spot and day is also skipped.
            if (!vistos.Add((L(r["item_id"]), S(r["torre"]), (int)L(r["piso"]), dia))) continue;
            var torre = S(r["torre"]);
            int piso = (int)L(r["piso"]);
            // With tower "B", floor 3 and repeat name "Piso", the place text is " · Torre B · Piso
            // 3". A floor of 0 is omitted.
            var lugar = (torre.Length > 0 ? " · Torre " + torre : "") + (piso > 0 ? $" · {S(r["repite"])} {piso}" : "");
            lineas.Add(new LineaBitacora(dia, S(r["item"]) + lugar + " — " + S(r["obra"]), "1",
                (Ln(r["visado_por"]).HasValue ? "Terminada y visada" : "Terminada")
                + (S(r["observacion"]).Length > 0 ? ": " + S(r["observacion"]) : "")));
        }
        // Workshop production is added without de-duplication. The quantity shows up to two
        // decimals with grouped thousands, using the InvComun.Cl format.
        foreach (var t in Produccion(cn, lunes, domingo, 0, trabajadorId, 0))
            lineas.Add(new LineaBitacora(t.Fecha.Date, $"Fabricación: {t.Pieza} (OM N° {t.Numero}) — {t.Obra}",
                t.Cantidad.ToString("#,##0.##", InvComun.Cl), "Producido en taller"));
        // OrderBy is stable, so lines on the same day keep their source order: schedule first,
        // then progress, then production.
        return lineas.OrderBy(x => x.Dia).ToList();
    }
}
