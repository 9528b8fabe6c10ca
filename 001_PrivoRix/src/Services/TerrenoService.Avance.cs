using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Seguimiento de obras en terreno: a cada ítem del avance de obra de un tipo
/// de obra (un hito: radier ok, albañilería, revoque, mediciones…) se le da
/// una cantidad de casilleros = nº de torres de la obra × pisos (o la cantidad
/// fija por torre). Cada casillero es un hito: con quién se hizo, cuándo, foto.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>Mueve un ítem del protocolo una posición hacia arriba/abajo.</summary>
    public static void MoverItem(long itemId, int direccion)
    {
        using var cn = Db.Open();
        var protoId = Db.Scalar<long>(cn, "SELECT protocolo_id FROM terr_protocolo_items WHERE id = $i",
            ("$i", itemId));
        var obraItem = Db.Scalar<long>(cn, "SELECT IFNULL(obra_id, 0) FROM terr_protocolo_items WHERE id = $i",
            ("$i", itemId));
        // Solo los ítems de la obra misma.
        var items = Items(cn, protoId, obraItem).Where(x => (x.ObraId ?? 0) == obraItem).ToList();
        int me = items.FindIndex(x => x.Id == itemId);
        int otro = me + direccion;
        // FindIndex gives -1 if the item is not among the obra's own items. Moving past either end
        // is also ignored, so the method returns without touching the database.
        if (me < 0 || otro < 0 || otro >= items.Count) return;

        (items[me], items[otro]) = (items[otro], items[me]);
        using var tr = cn.BeginTransaction();
        // Every item is renumbered 1..n in its new order, but only rows whose orden actually
        // changes are written. For example, with [A,B,C], moving C up (direccion -1) gives
        // [A,C,B]. A keeps orden 1 and is skipped, while C and B get 2 and 3. The transaction
        // makes the renumbering all or nothing.
        for (int i = 0; i < items.Count; i++)
            Db.Execute(cn, "UPDATE terr_protocolo_items SET orden = $o WHERE id = $i AND orden <> $o",
                ("$o", i + 1), ("$i", items[i].Id));
        tr.Commit();
    }

    /// <summary>
    /// Los casilleros de una obra, ya unidos con lo que se haya avanzado.
    /// Cuadrícula = torres de la obra × pisos del tipo de obra, por cada ítem
    /// que corresponda (ítems marcados "por piso" multiplican además por piso;
    /// los demás son uno por torre).
    /// </summary>
    public static List<Casillero> Casilleros(SqliteConnection cn, long obraId)
    {
        var o = Obra(cn, obraId);
        if (o == null) return new List<Casillero>();

        // Ítems del estado de avance de TODOS los protocolos de la obra.
        var items = ItemsDeObra(cn, obraId);
        if (items.Count == 0) return new List<Casillero>();

        // Avances ya hechos: clave (item, torre, piso).
        var hecho = Db.Query(cn,
            @"SELECT a.id, a.item_id, a.torre, a.piso, a.fecha, IFNULL(t.nombre,'') AS trabajador, a.observacion,
                                           a.foto IS NOT NULL AS con_foto, a.visado_por, a.visado_en, IFNULL(a.cuadrilla,'') AS cuadrilla
                                      FROM terr_avances a LEFT JOIN terr_trabajadores t ON t.id = a.trabajador_id
                                     WHERE a.obra_id = $o ORDER BY a.id",
            ("$o", obraId))
            .GroupBy(r => (L(r["item_id"]), S(r["torre"]), (int)L(r["piso"])))
            .ToDictionary(g => g.Key, g => g.First());

        var reps = RepeticionesDeObra(cn, obraId);              // protocolo → repeticiones fijadas
        var prots = Protocolos(cn).ToDictionary(p => p.Id, p => p.RepiteNombre);
        var lista = new List<Casillero>();
        foreach (var it in items)
        {
            // A repetition count fixed for this protocol (greater than 0) wins; 0 or no row falls
            // back to the obra's floors. For example, with 3 towers and 5 floors, a per-floor item
            // yields 15 cells and any other item yields 3 cells.
            int rep = reps.TryGetValue(it.ProtocoloId, out var r) && r > 0 ? r : o.Pisos;
            string repite = NombreRepite(prots.TryGetValue(it.ProtocoloId, out var pr) ? pr : "");
            // With no repetitions, even a per-floor item gets a single cell per tower, stored with
            // piso 0.
            bool porPiso = it.PorPiso && rep > 0;
            foreach (var torre in o.ListaTorres)
            foreach (int piso in porPiso ? Enumerable.Range(1, rep) : new[] { 0 })
            {
                // h stays null for a pending cell, and every field below then takes its empty
                // value.
                hecho.TryGetValue((it.Id, torre, piso), out var h);
                lista.Add(new Casillero(it.Id, it.Grupo, it.Nombre, torre, piso,
                            h == null ? null : L(h["id"]),
                            h == null ? null : Fecha(h["fecha"]),
                            h == null ? "" : S(h["trabajador"]),
                            h == null ? "" : S(h["observacion"]),
                            h != null && L(h["con_foto"]) == 1,
                            h != null && Ln(h["visado_por"]) != null,
                            h == null ? null : Momento(h["visado_en"]),
                            h == null ? "" : S(h["cuadrilla"]))
                            { Repite = repite, ProtocoloId = it.ProtocoloId });
            }
        }
        return lista;
    }

    public static List<Casillero> Casilleros(long obraId)
    {
        using var cn = Db.Open();
        return Casilleros(cn, obraId);
    }

    /// <summary>Los protocolos de estado de avance de una obra, en orden. Siempre hay al menos
    /// uno: los obra de antes de V48 solo conocían uno (obras.protocolo_id).</summary>
    public static List<long> ProtocolosDeObra(SqliteConnection cn, long obraId)
    {
        var ids = Db.Query(cn, "SELECT protocolo_id FROM terr_obra_protocolos WHERE obra_id = $o ORDER BY id",
                ("$o", obraId))
            .Select(r => L(r["protocolo_id"])).Distinct().ToList();
        // If there are no rows in terr_obra_protocolos, the single protocol in obras.protocolo_id
        // is used. A value of 0 or NULL there leaves the list empty.
        if (ids.Count == 0)
        {
            long legado = Db.Scalar<long>(cn, "SELECT IFNULL(protocolo_id, 0) FROM obras WHERE id = $o", ("$o", obraId));
            if (legado > 0) ids.Add(legado);
        }
        return ids;
    }

    /// <summary>Ítems del estado de avance de TODOS los protocolos de una obra.</summary>
    public static List<ItemProtocolo> ItemsDeObra(SqliteConnection cn, long obraId)
        => ProtocolosDeObra(cn, obraId).SelectMany(p => Items(cn, p, obraId)).ToList();

    /// <summary>Repeticiones por protocolo, las fijadas para ESA obra.</summary>
    public static Dictionary<long, int> RepeticionesDeObra(SqliteConnection cn, long obraId)
        => Db.Query(cn, "SELECT protocolo_id, IFNULL(repeticiones, 0) AS n FROM terr_obra_protocolos WHERE obra_id = $o ORDER BY id",
                ("$o", obraId))
            .GroupBy(r => L(r["protocolo_id"])).ToDictionary(g => g.Key, g => (int)L(g.First()["n"]));

    /// <summary>Fija cuántas veces se repite el estado de avance en una obra. 0 = tantas como
    /// pisos, que era lo que asumía la app antes de V48.</summary>
    public static string? FijarRepeticiones(long obraId, long protocoloId, int veces)
    {
        if (veces < 0 || veces > 200) return "La cantidad debe estar entre 0 y 200.";
        using var cn = Db.Open();
        if (!ProtocolosDeObra(cn, obraId).Contains(protocoloId)) return "Ese estado de avance no es de esta obra.";
        // The protocol can pass the check above only through the obras.protocolo_id fallback, with
        // no row of its own. The rows are created first so that the UPDATE below has something to
        // match.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_obra_protocolos WHERE obra_id = $o AND protocolo_id = $p",
                ("$o", obraId), ("$p", protocoloId)) == 0)
            FijarProtocolos(cn, obraId, ProtocolosDeObra(cn, obraId));   // obra antigua: se crean sus filas
        Db.Execute(cn, "UPDATE terr_obra_protocolos SET repeticiones = $n WHERE obra_id = $o AND protocolo_id = $p",
            ("$n", veces), ("$o", obraId), ("$p", protocoloId));
        return null;
    }

    public static void FijarProtocolos(SqliteConnection cn, long obraId, IEnumerable<long> protocolos)
    {
        var lista = protocolos.Where(p => p > 0).Distinct().ToList();
        // Repetitions are read before the DELETE so that protocols kept in the new list retain
        // their count. New protocols start at 0.
        var reps = RepeticionesDeObra(cn, obraId);              // se conservan los ya fijados
        Db.Execute(cn, "DELETE FROM terr_obra_protocolos WHERE obra_id = $o", ("$o", obraId));
        foreach (var p in lista)
            Db.Execute(cn, "INSERT INTO terr_obra_protocolos (obra_id, protocolo_id, repeticiones) VALUES ($o, $p, $n)",
                ("$o", obraId), ("$p", p), ("$n", reps.TryGetValue(p, out var r) ? r : 0));
        // La columna de siempre queda apuntando al primero.
        Db.Execute(cn, "UPDATE obras SET protocolo_id = $p WHERE id = $o AND IFNULL(protocolo_id, 0) <> IFNULL($p, 0)",
            ("$p", lista.Count > 0 ? lista[0] : DBNull.Value), ("$o", obraId));
    }

    /// <summary>
    /// Registra el avance de un hito. Si el trabajador elegido es de cuadrilla,
    /// se guarda la cuadrilla anclada en el momento (id + nombre copiado).
    /// </summary>
    public static (long id, string? error) RegistrarAvance(long obraId, long itemId, string torre, int piso,
        long? trabajadorId, string observacion, byte[]? foto, DateTime? fecha = null)
    {
        if (foto != null && foto.Length > FotoMaxBytes) return (0, "La foto pesa demasiado.");
        using var cn = Db.Open();
        var o = Obra(cn, obraId);
        if (o == null || o.Estado == "ANULADA") return (0, "La obra no existe o está anulada.");
        torre = (torre ?? "").Trim();
        // The cell is looked up in the computed grid, so the tower must exist after trimming and
        // the piso must be 0 or within the repetition range for that item.
        var c = Casilleros(cn, obraId).FirstOrDefault(x => x.ItemId == itemId && x.Torre == torre && x.Piso == piso);
        if (c == null) return (0, "Ese ítem no es del estado de avance de esta obra (revisa la torre y la zona).");
        // Each cell holds only one avance; it must be removed before it can be registered again.
        if (c.Hecho) return (0, "Ese ítem ya está marcado como terminado.");

        Db.Execute(cn,
            @"INSERT INTO terr_avances (obra_id, item_id, torre, piso, fecha, trabajador_id, observacion, foto, usuario_id)
                         VALUES ($o, $i, $t, $p, $f, $tr, $ob, $fo, $u)",
            ("$o", obraId), ("$i", itemId), ("$t", torre), ("$p", piso),
            ("$f", F(fecha ?? DateTime.Today)),
            ("$tr", trabajadorId != null && trabajadorId > 0 ? (object?)trabajadorId : null),
            ("$ob", (observacion ?? "").Trim()), ("$fo", foto), ("$u", Usuario));
        long id = Db.LastInsertId(cn);

        // Anclar la cuadrilla del trabajador al registrar (si lo es).
        if (trabajadorId != null && trabajadorId > 0)
        {
            var cuad = CuadrillaDe(cn, trabajadorId.Value);
            if (cuad != null)
                Db.Execute(cn, "UPDATE terr_avances SET cuadrilla_id = $c, cuadrilla = $n WHERE id = $i",
                    ("$c", cuad.Id), ("$n", cuad.Rotulo), ("$i", id));
        }
        return (id, null);
    }

    /// <summary>El inspector da (o quita) el visto bueno a un avance. Un avance visado no se
    /// puede borrar sin quitarle antes el visado: así un trabajador no deshace lo ya aceptado.</summary>
    public static string? Visar(long avanceId, bool visar)
    {
        using var cn = Db.Open();
        int n = visar
            ? Db.Execute(cn, "UPDATE terr_avances SET visado_por = $u, visado_en = datetime('now','localtime'), updated_at = datetime('now','localtime') WHERE id = $i AND visado_por IS NULL",
                ("$u", Session.UserId), ("$i", avanceId))
            : Db.Execute(cn, "UPDATE terr_avances SET visado_por = NULL, visado_en = NULL, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$i", avanceId));
        return n > 0 ? null
            : visar ? "Ese avance ya estaba visado o no existe."
                    : "El avance no existe.";
    }

    /// <summary>Quita un avance hecho por error (vuelve a salir "pendiente"). Un avance visado no se borra.</summary>
    public static string? QuitarAvance(long avanceId)
    {
        using var cn = Db.Open();
        // An approved avance must have its approval removed through Visar before it can be
        // deleted.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_avances WHERE id = $i AND visado_por IS NOT NULL", ("$i", avanceId)) > 0)
            return "Ese avance está visado: quítale el visado antes de deshacerlo.";
        int n = Db.Execute(cn, "DELETE FROM terr_avances WHERE id = $i", ("$i", avanceId));
        return n > 0 ? null : "El avance ya no existe.";
    }

    public static byte[]? FotoAvance(long id)
    {
        using var cn = Db.Open();
        return Db.Scalar<byte[]?>(cn, "SELECT foto FROM terr_avances WHERE id = $i", ("$i", id));
    }

    /// <summary>(total casilleros, hechos, visados, % avance) de una obra.</summary>
    public static (int total, int hechos, int visados, double pct) AvanceObra(SqliteConnection cn, long obraId)
    {
        var celdas = Casilleros(cn, obraId);
        int hechos = celdas.Count(x => x.Hecho);
        // The percentage is of cells done, rounded to one decimal. For example, 7 done of 12 cells
        // gives 58.3. With no cells it is 0 rather than a division by zero.
        return (celdas.Count, hechos, celdas.Count(x => x.Visado), celdas.Count > 0 ? Math.Round(hechos * 100.0 / celdas.Count, 1) : 0);
    }

    /// <summary>
    /// Listado de inconvenientes en terreno. Filtros opcionales (0/"" = todos):
    /// obra, estado (ABIERTO/RESUELTO) y rango de fecha de ocurrencia. Abiertos
    /// primero, que son los que se gestionan; luego los más recientes.
    /// </summary>
    public static List<Inconveniente> Inconvenientes(SqliteConnection cn, long obraId = 0, string estado = "",
        DateTime? desde = null, DateTime? hasta = null)
    {
        return Db.Query(cn,
                @"SELECT i.*, o.codigo || ' · ' || o.nombre AS obra, IFNULL(pi.nombre,'') AS item, IFNULL(t.nombre,'') AS trabajador, i.foto IS NOT NULL AS con_foto
                         FROM terr_inconvenientes i JOIN obras o ON o.id = i.obra_id
                         LEFT JOIN terr_protocolo_items pi ON pi.id = i.item_id LEFT JOIN terr_trabajadores t ON t.id = i.trabajador_id
                        WHERE ($o = 0 OR i.obra_id = $o) AND ($e = '' OR i.estado = $e)
                          AND ($d = '' OR i.fecha >= $d) AND ($h = '' OR i.fecha <= $h)
                        ORDER BY i.estado = 'RESUELTO', i.fecha DESC, i.id DESC LIMIT 2000",
                ("$o", obraId), ("$e", estado), ("$d", desde == null ? "" : F(desde.Value)), ("$h", hasta == null ? "" : F(hasta.Value)))
            .Select(r => new Inconveniente(
                L(r["id"]), L(r["obra_id"]), S(r["obra"]), Ln(r["item_id"]), S(r["item"]), S(r["torre"]), (int)L(r["piso"]),
                Fecha(r["fecha"]) ?? DateTime.MinValue, S(r["descripcion"]), L(r["con_foto"]) == 1, S(r["estado"]),
                S(r["solucion"]), Momento(r["resuelto_en"]), S(r["trabajador"]))).ToList();
    }

    /// <summary>Registra un inconveniente detectado en terreno (abierto). La obra es obligatoria; el ítem y la
    /// torre son opcionales (a veces la observación va por pabellón/obra completa).</summary>
    public static (long id, string? error) RegistrarInconveniente(long obraId, long? itemId, string torre, int piso,
        string descripcion, byte[]? foto, long? trabajadorId, DateTime? fecha = null)
    {
        descripcion = (descripcion ?? "").Trim();
        // The description is trimmed before checking; fewer than 5 characters is rejected.
        if (descripcion.Length < 5) return (0, "Describe el inconveniente.");
        if (foto != null && foto.Length > FotoMaxBytes) return (0, "La foto pesa demasiado.");
        using var cn = Db.Open();
        if (Obra(cn, obraId) == null) return (0, "Elige la obra.");
        Db.Execute(cn,
            @"INSERT INTO terr_inconvenientes (obra_id, item_id, torre, piso, fecha, descripcion, foto, trabajador_id, usuario_id)
                         VALUES ($o, $i, $t, $p, $f, $d, $fo, $tr, $u)",
            ("$o", obraId), ("$i", itemId != null && itemId > 0 ? (object?)itemId : null),
            ("$t", (torre ?? "").Trim()), ("$p", piso), ("$f", F(fecha ?? DateTime.Today)), ("$d", descripcion),
            ("$fo", foto), ("$tr", trabajadorId != null && trabajadorId > 0 ? (object?)trabajadorId : null), ("$u", Usuario));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Marca un inconveniente como resuelto, registrando cómo se solucionó.</summary>
    public static string? ResolverInconveniente(long id, string solucion)
    {
        solucion = (solucion ?? "").Trim();
        // The solution text is trimmed; fewer than 3 characters is rejected.
        if (solucion.Length < 3) return "Escribe cómo se resolvió.";
        using var cn = Db.Open();
        // Only an ABIERTO inconvenience changes, so resolving twice reports an error instead of
        // overwriting the first solution and time.
        int n = Db.Execute(cn, @"UPDATE terr_inconvenientes SET estado = 'RESUELTO', solucion = $s, resuelto_en = datetime('now','localtime'),
                                updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'ABIERTO'", ("$s", solucion), ("$i", id));
        return n > 0 ? null : "Ese inconveniente ya estaba resuelto o no existe.";
    }

    /// <summary>Reabre un inconveniente resuelto (queda abierto, se guarda lo que había).</summary>
    public static string? ReabrirInconveniente(long id)
    {
        using var cn = Db.Open();
        // The previous solucion text is kept; only the state and resolution time are cleared.
        int n = Db.Execute(cn, @"UPDATE terr_inconvenientes SET estado = 'ABIERTO', resuelto_en = NULL, updated_at = datetime('now','localtime')
                                WHERE id = $i AND estado = 'RESUELTO'", ("$i", id));
        return n > 0 ? null : "Ese inconveniente no está resuelto.";
    }

    /// <summary>Foto del inconveniente; null si no hay.</summary>
    public static byte[]? FotoInconveniente(long id)
    {
        using var cn = Db.Open();
        return Db.Scalar<byte[]?>(cn, "SELECT foto FROM terr_inconvenientes WHERE id = $i", ("$i", id));
    }
}
