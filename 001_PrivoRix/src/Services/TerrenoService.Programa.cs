using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Terreno: cuadrillas, actividades y avance fuera de la oficina, y las requisiciones de insumos.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>
    /// EstadosRequisicion holds value tuples, so an unknown code yields a default tuple whose
    /// Nombre is null, and the raw code is returned instead.
    /// </summary>
    public static string NombreEstadoRequisicion(string e) => EstadosRequisicion.FirstOrDefault(x => x.Codigo == e).Nombre ?? e;

    /// <summary>A dónde mandan los pedidos los botones de esta pantalla. Vacío: no se programó.</summary>
    public static string CorreoGerencia()
    {
        using var cn = Db.Open();
        return Db.Scalar<string>(cn, "SELECT valor FROM terr_config WHERE clave = $c", ("$c", ClaveCorreoGerencia)) ?? "";
    }

    /// <summary>Queda ACTIVO: el requisitor no tiene que levantar nada.</summary>
    public static string? GuardarCorreoGerencia(string correo)
    {
        correo = (correo ?? "").Trim();
        if (correo.Length > 0 && !(correo.Contains('@') && !correo.Contains(' ') && correo.IndexOf('.', correo.IndexOf('@')) >= 0))
            return "El correo no parece válido.";
        using var cn = Db.Open();
        // This is an upsert. The UPDATE runs first, and the INSERT only runs when no row with this
        // key matched.
        if (Db.Execute(cn, "UPDATE terr_config SET valor = $v, updated_at = datetime('now','localtime') WHERE clave = $c",
                       ("$v", correo), ("$c", ClaveCorreoGerencia)) == 0)
            Db.Execute(cn, "INSERT INTO terr_config (clave, valor) VALUES ($c, $v)", ("$c", ClaveCorreoGerencia), ("$v", correo));
        return null;
    }

    // ===== Programa de actividades =====
    /// <summary>
    /// Programación MASIVA: un mismo trabajo, la misma cuadrilla y obra, en varios días.
    /// </summary>
    public static (int Programadas, string? Error) Programar(IReadOnlyList<DateTime> dias, long cuadrillaId, long obraId, long? itemId, string actividad,
                                                             string torre = "", int piso = 0)
    {
        if (dias.Count == 0) return (0, "Elige al menos un día.");
        using var cn = Db.Open();
        // Inactive crews are accepted here too, so a crew that was deactivated later can still be
        // scheduled.
        if (Cuadrillas(cn, soloActivas: false).All(c => c.Id != cuadrillaId)) return (0, "Elige la cuadrilla.");
        var obra = Obra(cn, obraId);
        if (obra is null || obra.Estado == "ANULADA") return (0, "Elige la obra.");
        actividad = (actividad ?? "").Trim();
        if (itemId is > 0)
        {
            var pi = ItemsDeObra(cn, obraId).FirstOrDefault(x => x.Id == itemId);
            if (pi is null) return (0, "Esa actividad no es de los estados de avance de la obra.");
            // When a progress item is chosen, its current name replaces whatever text was typed,
            // so the activity keeps that name even if the item is renamed later.
            actividad = pi.Nombre;
        }
        else if (actividad.Length < 3) return (0, "Elige la actividad del estado de avance o escribe qué hay que hacer.");

        // Days are reduced to their date and deduplicated, so the same day picked twice inserts
        // one row. The count returned is the number of distinct days.
        var fechas = dias.Select(x => x.Date).Distinct().ToList();
        // One transaction covers every day: either all rows are inserted or none are.
        using var tx = cn.BeginTransaction();
        foreach (var dia in fechas)
        {
            Db.Execute(cn, @"INSERT INTO terr_programa (fecha, cuadrilla_id, obra_id, item_id, actividad, torre, piso, usuario_id) VALUES ($f, $c, $o, $i, $a, $t, $p, $u)",
                       ("$f", F(dia)), ("$c", cuadrillaId), ("$o", obraId), ("$i", itemId is > 0 ? itemId : null), ("$a", actividad),
                       ("$t", (torre ?? "").Trim()), ("$p", piso), ("$u", Usuario));
        }
        tx.Commit();
        return (fechas.Count, null);
    }

    /// <summary>
    /// Corrige UNA actividad ya programada. A una HECHA no se le puede cambiar la cuadrilla ni la obra, pero si el
    /// personal y la observación: corregir no es lo mismo que rehacer.
    /// </summary>
    public static string? EditarPrograma(long id, DateTime fecha, long cuadrillaId, long? itemId, string actividad,
                                         string torre, int piso, string observacion, IReadOnlyList<long> personal)
    {
        using var cn = Db.Open();
        var actual = Db.Query(cn, "SELECT obra_id, estado FROM terr_programa WHERE id = $i", ("$i", id)).FirstOrDefault();
        if (actual is null) return "La actividad ya no existe.";
        long obraId = L(actual["obra_id"]);
        bool hecha = S(actual["estado"]) == "HECHA";
        // Personnel is stored as a comma-separated list with duplicates and non-positive ids
        // dropped: [3, 3, 0, 5] becomes "3,5".
        string cap = string.Join(",", personal.Distinct().Where(x => x > 0));

        if (hecha)
        {
            // De una ya hecha solo se corrige lo que no la mueve de su dia, ni de su cuadrilla, ni de su obra.
            Db.Execute(cn, "UPDATE terr_programa SET observacion = $ob, personal = $pe, updated_at = datetime('now','localtime') WHERE id = $i",
                       ("$ob", (observacion ?? "").Trim()), ("$pe", cap), ("$i", id));
            return null;
        }

        // Only non-completed activities reach this point. The work (obra) is never changed by an
        // edit, only re-read to validate the item.
        if (Cuadrillas(cn, soloActivas: false).All(c => c.Id != cuadrillaId)) return "Elige la cuadrilla.";
        actividad = (actividad ?? "").Trim();
        if (itemId is > 0)
        {
            var pi = ItemsDeObra(cn, obraId).FirstOrDefault(x => x.Id == itemId);
            if (pi is null) return "Esa actividad no es de los estados de avance de la obra.";
            actividad = pi.Nombre;   // congelada con su nombre del momento, como al programar
        }
        else if (actividad.Length < 3) return "Elige la actividad del estado de avance o escribe qué hay que hacer.";

        Db.Execute(cn, @"UPDATE terr_programa SET fecha = $f, cuadrilla_id = $c, item_id = $it, actividad = $a, torre = $t, piso = $p, observacion = $ob, personal = $pe,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", F(fecha)), ("$c", cuadrillaId), ("$it", itemId is > 0 ? itemId : null), ("$a", actividad),
            ("$t", (torre ?? "").Trim()), ("$p", piso), ("$ob", (observacion ?? "").Trim()), ("$pe", cap), ("$i", id));
        return null;
    }

    public static string? QuitarPrograma(long id)
    {
        using var cn = Db.Open();
        // Una actividad ya marcada no se borra: trae su historia y su foto. Para quitarla, primero se desmarca.
        return Db.Execute(cn, "DELETE FROM terr_programa WHERE id = $i AND estado <> 'HECHA'", ("$i", id)) > 0
            ? null
            : "Una actividad ya hecha no se quita: desmárcala primero.";
    }

    /// <summary>
    /// Marca una actividad programada COMO HECHA. Y si vino de un estado de avance, ese estado queda registrado
    /// en el historial de su vivienda y de su piso, con la misma foto: asi el calendario y «Actualizar avance»
    /// no se contradicen. Devuelve si tambien se registro el avance.
    /// </summary>
    public static (bool RegistroEnAvance, string? Error) MarcarPrograma(long id, long trabajadorId, string observacion = "", byte[]? foto = null, DateTime? ahora = null)
    {
        ActividadPrograma act;
        // This connection is disposed before RegistrarAvance runs, which opens its own. A failure
        // there does not undo the marking.
        using (var cn = Db.Open())
        {
            var f = Db.Query(cn, "SELECT fecha, cuadrilla_id FROM terr_programa WHERE id = $i", ("$i", id)).FirstOrDefault();
            if (f is null) return (false, "Esa actividad ya no está en el programa.");
            // The activity is reloaded through Programa, filtered to its own date and crew, to get
            // the full record (item, tower, floor, who marked it).
            act = Programa(cn, Fecha(f["fecha"]).Value, Fecha(f["fecha"]).Value, L(f["cuadrilla_id"]))
                  .FirstOrDefault(x => x.Id == id);
            if (act is null) return (false, "Esa actividad ya no está en el programa.");
            if (act.Hecha) return (false, "Ya la marcó " + act.HechoPor + ".");
            if (Trabajadores(cn, soloActivos: false).All(t => t.Id != trabajadorId)) return (false, "Elige quién la marca.");
            Db.Execute(cn, @"UPDATE terr_programa SET estado = 'HECHA', hecho_por = $t, hecho_en = $m, observacion = $o, updated_at = datetime('now','localtime') WHERE id = $i",
                       ("$t", trabajadorId), ("$m", FH(ahora ?? DateTime.Now)), ("$o", (observacion ?? "").Trim()), ("$i", id));
        }

        // El cruce: marcada desde el programa -> cae en el casillero hecho del mismo estado, si lo hay y no lo hay ya.
        bool cruzado = false;
        if (act.ItemId is > 0)
        {
            using var cn = Db.Open();
            var cas = Casilleros(cn, act.ObraId).Where(c => c.ItemId == act.ItemId && !c.Hecho).ToList();
            // The preferred match is the pending box with the same tower and floor. An activity
            // with no tower and floor zero only falls back to a box when exactly one pending box
            // exists for that item.
            var cual = cas.FirstOrDefault(c => c.Torre == act.Torre && c.Piso == act.Piso)
                       ?? (act.Torre.Length == 0 && act.Piso == 0 && cas.Count == 1 ? cas[0] : null);
            // cruzado is true only if RegistrarAvance reports no error. Progress is dated on the
            // day of marking, not on the scheduled day.
            if (cual is not null) cruzado = RegistrarAvance(act.ObraId, cual.ItemId, cual.Torre, cual.Piso, trabajadorId, observacion ?? "", foto, (ahora ?? DateTime.Now).Date).error is null;
        }
        return (cruzado, null);
    }

    /// <summary>Desmarca la actividad. El registro del avance se queda.</summary>
    public static string? DesmarcarPrograma(long id)
    {
        using var cn = Db.Open();
        // The estado = 'HECHA' condition makes a second unmark report an error instead of silently
        // succeeding. Progress already recorded stays.
        return Db.Execute(cn, "UPDATE terr_programa SET estado = 'PENDIENTE', hecho_por = NULL, hecho_en = NULL, updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'HECHA'", ("$i", id)) > 0
            ? null : "Esa actividad no estaba marcada.";
    }

    /// <summary>Copia la semana de <paramref name="lunes"/> a la siguiente, sin las que ya estan (misma cuadrilla+obra+actividad). Devuelve cuantas puso.</summary>
    public static int CopiarSemanaPrograma(DateTime lunes)
    {
        using var cn = Db.Open();
        // The source week is lunes through lunes+6 and the target is lunes+7 through lunes+13. An
        // activity on source day 2 lands on target day 9.
        var ori = Programa(cn, lunes, lunes.AddDays(6));
        var des = Programa(cn, lunes.AddDays(7), lunes.AddDays(13));
        int puestas = 0;
        foreach (var a in ori)
        {
            var dia = a.Fecha.AddDays(7);
            // Two entries count as duplicates only if date, crew, work, activity text, tower and
            // floor all match. Completion state is not compared, so completed activities are also
            // copied, as new rows.
            if (des.Any(d => d.Fecha == dia && d.CuadrillaId == a.CuadrillaId && d.ObraId == a.ObraId && d.Actividad == a.Actividad && d.Torre == a.Torre && d.Piso == a.Piso)) continue;
            Db.Execute(cn, @"INSERT INTO terr_programa (fecha, cuadrilla_id, obra_id, item_id, actividad, torre, piso, usuario_id) VALUES ($f, $c, $o, $i, $a, $t, $p, $u)",
                       ("$f", F(dia)), ("$c", a.CuadrillaId), ("$o", a.ObraId), ("$i", a.ItemId), ("$a", a.Actividad),
                       ("$t", a.Torre), ("$p", a.Piso), ("$u", Usuario));
            puestas++;
        }
        return puestas;
    }

    // ===== Requisiciones de insumos =====

    private static string QuienSoy(SqliteConnection cn)
    {
        // With no signed-in user, the step records an empty name.
        if (Session.UserId <= 0) return "";
        // NULLIF turns an empty full name into NULL, so COALESCE falls back to the login name.
        return Db.Scalar<string>(cn, "SELECT COALESCE(NULLIF(nombre_completo,''), usuario) FROM usuarios WHERE id = $u", ("$u", Session.UserId)) ?? "";
    }

    private static void PasoReq(SqliteConnection cn, long id, string estado, string nota, string? quien = null, DateTime? ahora = null)
    {
        Db.Execute(cn, "INSERT INTO terr_requisicion_pasos (requisicion_id, momento, estado, quien, nota, usuario_id) VALUES ($q, $m, $e, $qu, $n, $u)",
                   ("$q", id), ("$m", (ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$e", estado),
                   ("$qu", quien ?? QuienSoy(cn)), ("$n", (nota ?? "").Trim()), ("$u", Usuario));
    }

    private static string? MoverReq(long id, string desde, string hasta, string nota, string extraSql = "", DateTime? ahora = null)
    {
        using var cn = Db.Open();
        // The estado = $d condition makes the move conditional on the current state. Zero rows
        // means someone else moved it first. extraSql is spliced after "estado = $h", so it must
        // begin with a comma, and it may reference $n.
        if (Db.Execute(cn, $"UPDATE terr_requisiciones SET estado = $h{extraSql}, updated_at = datetime('now','localtime') WHERE id = $i AND estado = $d",
                       ("$h", hasta), ("$d", desde), ("$i", id), ("$n", (nota ?? "").Trim())) == 0)
            return "La requisición ya cambió de estado: actualiza la lista.";
        // A step is logged only after the state change succeeded, and it is written with the
        // target state.
        PasoReq(cn, id, hasta, nota ?? "", ahora: ahora);
        return null;
    }

    public static List<Requisicion> Requisiciones(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null,
                                                  long obraId = 0, long id = 0, long? sucursalId = null)
    {
        // Stock is read for the given branch (sucursal), or the session's branch when none is
        // passed.
        long suc = sucursalId ?? Session.SucursalId;
        // An empty date string, or 0 for the work or id, disables that filter. Dates compare as
        // text, which relies on F producing a sortable format.
        return Db.Query(cn, @"SELECT q.*, IFNULL(o.codigo || ' · ' || o.nombre, '') AS obra, IFNULL(t.nombre, '') AS solicitante
                                FROM terr_requisiciones q LEFT JOIN obras o ON o.id = q.obra_id LEFT JOIN terr_trabajadores t ON t.id = q.solicitante_id
                               WHERE ($d = '' OR q.fecha >= $d) AND ($h = '' OR q.fecha <= $h) AND ($o = 0 OR q.obra_id = $o) AND ($i = 0 OR q.id = $i)
                               ORDER BY q.numero DESC",
            ("$d", desde is null ? "" : F(desde.Value)), ("$h", hasta is null ? "" : F(hasta.Value)), ("$o", obraId), ("$i", id)).Select(r =>
        {
            long req = L(r["id"]);
            var lin = Db.Query(cn, @"SELECT d.*, IFNULL(p.codigo, '') AS codigo, IFNULL(p.manejainventario, 0) AS inv, IFNULL(ob.nombre, '') AS obra_item
                                       FROM terr_requisicion_detalle d LEFT JOIN productos p ON p.id = d.producto_id LEFT JOIN obras ob ON ob.id = d.obra_id
                                      WHERE d.requisicion_id = $q ORDER BY d.id", ("$q", req)).Select(l =>
            {
                // Producto y «manejaba inventario» son DOS preguntas distintas.
                long? pid = Ln(l["producto_id"]);
                // Only lines linked to a product that manages inventory get a stock figure.
                // Free-text lines and non-inventory products show 0.
                bool cuenta = pid is > 0 && L(l["inv"]) == 1;  // «manejaba inventario»
                // Lines with an empty estado are shown as PENDIENTE.
                return new LineaRequisicion(pid, S(l["codigo"]), S(l["descripcion"]), S(l["unidad"]), D(l["cantidad"]),
                                            cuenta ? ViewModels.InvComun.StockEn(cn, pid!.Value, suc) : 0, cuenta,
                                            S(l["proveedor"]), L(l["id"]),
                                            EstadoItem: S(l["estado"]).Length > 0 ? S(l["estado"]) : "PENDIENTE",
                                            Obs: S(l["obs"]),
                                            ObraId: Ln(l["obra_id"]), ObraItem: S(l["obra_item"]));
            }).ToList();
            // Los pasos se leen junto con la requisición: quién pidió, a quién pasó y quién la movió.
            var pasos = Db.Query(cn, @"SELECT momento, estado, quien, nota FROM terr_requisicion_pasos WHERE requisicion_id = $q ORDER BY id", ("$q", req))
                          .Select(x => new PasoRequisicion(Momento(x["momento"]) ?? DateTime.MinValue, S(x["estado"]), S(x["quien"]), S(x["nota"]))).ToList();
            // A requisition with no readable fecha is shown with today's date.
            return new Requisicion(req, L(r["numero"]), Fecha(r["fecha"]) ?? DateTime.Today, Fecha(r["fecha_requerida"]),
                                   Ln(r["obra_id"]), S(r["obra"]), Ln(r["solicitante_id"]), S(r["solicitante"]),
                S(r["observacion"]), S(r["estado"]), Fecha(r["entregada_en"]), lin, S(r["motivo"]), S(r["ordenes"]), pasos);
        }).ToList();
    }
}
