using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

// -----------------------------------------------------------------------------
// Control de terreno: marcación de asistencia del trabajador en la obra +
// estados de avance por partida.
//
// Notas de diseño
// - La marcación es por geofence (posición del teléfono vs. la ubicación de la
//   obra, radio configurable). Sin posición no hay marcación: la app lo avisa.
//   Para la excepción (falla de GPS) queda la marcación manual desde oficina,
//   dejada con su huella.
// - Las marcaciones se guardan con la hora local (momento local) y se filtran
//   por el mismo rango.
// - Una marcación = un evento puntual. La jornada se arma EMPAREJANDO:
//   ENTRADA -> SALIDA -> ENTRADA -> SALIDA = 2 jornadas; ENTRADA sin SALIDA =
//   jornada ABIERTA. Nunca asume 8 horas por borde.
// - Una marcación se QUITA del log, no se edita: solo hay DELETE sobre ella.
// -----------------------------------------------------------------------------
public static partial class TerrenoService
{
    // -- marcaciones ------------------------------------------------------------

    public static List<Marcacion> Marcaciones(SqliteConnection cn, DateTime? desde, DateTime? hasta, long obraId = 0, long trabajadorId = 0, int tope = 5000)
    {
        const string sql = @"SELECT m.id, m.trabajador_id, t.nombre AS trabajador, m.obra_id, o.codigo || ' · ' || o.nombre AS obra, m.tipo, m.momento,
                              m.latitud, m.longitud, m.distancia_m, m.dentro, m.origen, m.foto IS NOT NULL AS con_foto, m.nota
                         FROM terr_marcaciones m JOIN terr_trabajadores t ON t.id = m.trabajador_id JOIN obras o ON o.id = m.obra_id
                        WHERE ($d = '' OR m.momento >= $d) AND ($h = '' OR m.momento <= $h)
                          AND ($o = 0 OR m.obra_id = $o) AND ($t = 0 OR m.trabajador_id = $t)
                        ORDER BY m.momento DESC, m.id DESC LIMIT $n";
        // Day bounds are written as text with a time part, so the filter relies on momento being
        // stored in the same sortable text format that FH produces; an empty string turns the
        // filter off.
        var rows = Db.Query(cn, sql,
            ("$d", desde.HasValue ? F(desde.Value) + " 00:00:00" : ""),
            ("$h", hasta.HasValue ? F(hasta.Value) + " 23:59:59" : ""),
            ("$o", obraId), ("$t", trabajadorId), ("$n", tope));
        // A momento that cannot be parsed becomes DateTime.MinValue instead of dropping the row.
        return rows.Select(r => new Marcacion(L(r["id"]), L(r["trabajador_id"]), S(r["trabajador"]), L(r["obra_id"]), S(r["obra"]), S(r["tipo"]),
                                              Momento(r["momento"]) ?? DateTime.MinValue,
                                              Dn(r["latitud"]), Dn(r["longitud"]), Dn(r["distancia_m"]),
                                              L(r["dentro"]) == 1, S(r["origen"]), L(r["con_foto"]) == 1, S(r["nota"]))).ToList();
    }

    public static byte[] FotoMarcacion(long id)
    {
        using var cn = Db.Open();
        return Db.Scalar<byte[]>(cn, "SELECT foto FROM terr_marcaciones WHERE id = $i", ("$i", id));
    }

    /// <summary>Qué toca registrar ahora para el trabajador: ENTRADA o SALIDA,
    /// y el evento en curso. El flujo normal es
    /// ENTRADA -> COLACION_INICIO -> COLACION_FIN -> SALIDA; COLACION_* es un
    /// bloque OPCIONAL. Una ENTRADA sin SALIDA de más de 16 h ya no se considera
    /// en curso (se olvidó marcar la salida), así que la siguiente es ENTRADA.</summary>
    public static (string Tipo, Marcacion? EnCurso) QueLeToca(SqliteConnection cn, long trabajadorId, DateTime? ahora = null)
    {
        var ultima = UltimaMarcacion(cn, trabajadorId);
        // Any last event other than SALIDA older than 16 h is treated as a forgotten exit: the
        // open event is still returned, but the next mark is ENTRADA.
        if (ultima != null && ultima.Tipo != "SALIDA"
            && ultima.Momento < (ahora ?? DateTime.Now).AddHours(-16)) return ("ENTRADA", ultima);   // sin salida hace >16h: jornada cerrada
        // With a lunch event last, the suggestion is still SALIDA, because this method only offers
        // ENTRADA or SALIDA.
        bool enCurso = ultima is { Tipo: "ENTRADA" or "COLACION_INICIO" or "COLACION_FIN" };
        return (enCurso ? "SALIDA" : "ENTRADA", ultima);
    }

    /// <summary>La marcación del trabajador en terreno. Valida, en este orden:
    /// que el trabajador exista y esté activo y tenga permiso para marcar; que
    /// la obra se pueda marcar (la salida se registra en la obra de la entrada);
    /// que la marcación sea posterior a la anterior; que la obra tenga su
    /// ubicación y haya posición; que la foto exista y no pese demasiado; y por
    /// último la geocerca: fuera de ella no se marca. Se toleran hasta 50 m de
    /// precisión del GPS.</summary>
    public static (long Id, string? Error) Marcar(long trabajadorId, long obraId,
                      double? latitud, double? longitud, double? precisionM, byte[]? foto, DateTime? ahora = null)
    {
        var momento = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        var trab = Trabajadores(cn, soloActivos: true).FirstOrDefault(x => x.Id == trabajadorId);
        if (trab == null || !trab.Activo) return (0, "El trabajador no existe o está inactivo.");
        if (PermisoParaMarcar(trab) is { } msgPermiso) return (0, msgPermiso);

        // Which event is recorded is decided here, not by the caller; the app can only register
        // the suggested ENTRADA or SALIDA, never a lunch event.
        var (tipoSug, en) = QueLeToca(cn, trabajadorId, momento);
        // The site chosen on the phone is ignored for a SALIDA, so the geofence check below runs
        // against the site of the open entry.
        if (tipoSug == "SALIDA" && en != null) obraId = en.ObraId;   // la salida se registra en la obra donde estaba

        var obra = Obra(cn, obraId);
        if (obra == null || obra.Estado == "ANULADA") return (0, "Elige la obra.");
        // Rejects a time equal to or earlier than the last event, which keeps the pairing in
        // Jornadas in chronological order.
        if (en != null && momento <= en.Momento)
            return (0, "Ya hay una marcación posterior a esta hora.");
        if (!obra.TieneGeocerca) return (0, $"La obra {obra.Codigo} todavía no tiene su ubicación definida. Pide a la oficina que la configure.");
        if (!latitud.HasValue || !longitud.HasValue) return (0, "No se pudo obtener tu ubicación. Activa la ubicación del teléfono e inténtalo de nuevo.");

        if (foto == null || foto.Length == 0) return (0, "Falta la foto.");
        if (foto.Length > FotoMaxBytes) return (0, "La foto pesa demasiado.");

        // la PRECISION declarada topa a 50 m: bastaría declarar un radio inmenso
        // para marcar desde cualquier parte.
        double distancia = DistanciaM(latitud.Value, longitud.Value, obra.Latitud!.Value, obra.Longitud!.Value);
        // Negative precision becomes 0 and anything over 50 becomes 50: with a 100 m radius, a
        // reported precision of 500 m still only allows 150 m.
        var precision = Math.Min(Math.Max(precisionM ?? 0, 0), 50);

        // The distance compared is the raw distance; precision only widens the allowed radius, so
        // a worker 130 m away with 40 m precision passes a 100 m fence.
        if (distancia > obra.RadioM + precision)
            return (0, $"Estás a {InvComun.N0(distancia)} m de {obra.Nombre}: para marcar tienes que estar en la obra (a menos de {InvComun.N0(obra.RadioM)} m).");

        Db.Execute(cn, @"INSERT INTO terr_marcaciones (trabajador_id, obra_id, tipo, momento, latitud, longitud, precision_m, distancia_m, dentro, origen, foto, usuario_id)
                         VALUES ($t, $o, $ti, $m, $la, $lo, $pr, $di, 1, 'APP', $f, $u)",
            ("$t", trabajadorId), ("$o", obraId), ("$ti", tipoSug), ("$m", FH(momento)),
            ("$la", latitud), ("$lo", longitud), ("$pr", precisionM), ("$di", Math.Round(distancia, 1)),
            ("$f", foto), ("$u", Usuario));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Marcación registrada a mano desde oficina (excepciones).
    /// Queda dejada con su huella: quién, cuándo y el motivo.</summary>
    public static (long Id, string? Error) MarcarDesdeOficina(long trabajadorId, long obraId, string tipo, DateTime momento, string motivo)
    {
        // Office entries may record lunch events, unlike the app, and skip the geofence, photo and
        // ordering checks; they are stored with dentro = 0 and origen OFICINA.
        if (tipo is not ("ENTRADA" or "SALIDA" or "COLACION_INICIO" or "COLACION_FIN")) return (0, "Elige el tipo de marcación.");
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 5) return (0, "Escribe el motivo de anotarla a mano.");
        // Five minutes of tolerance allow for clock drift between the office computer and the time
        // being typed.
        if (momento > DateTime.Now.AddMinutes(5)) return (0, "No se puede anotar una marcación en el futuro.");
        using var cn = Db.Open();
        // Inactive workers are accepted here, unlike in Marcar, since the office may record past
        // events.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_trabajadores WHERE id = $t", ("$t", trabajadorId)) == 0) return (0, "Elige el trabajador.");
        if (Obra(cn, obraId) == null) return (0, "Elige la obra.");
        Db.Execute(cn, @"INSERT INTO terr_marcaciones (trabajador_id, obra_id, tipo, momento, dentro, origen, nota, usuario_id)
                         VALUES ($t, $o, $ti, $m, 0, 'OFICINA', $n, $u)",
            ("$t", trabajadorId), ("$o", obraId), ("$ti", tipo), ("$m", FH(momento)), ("$n", motivo), ("$u", Usuario));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Quita una marcación del log. No hay UPDATE: la marcación es un
    /// evento y se arregla borrándolo y, si corresponde, marcando de nuevo.</summary>
    public static string? QuitarMarcacion(long id)
    {
        using var cn = Db.Open();
        return Db.Execute(cn, "DELETE FROM terr_marcaciones WHERE id = $i", ("$i", id)) > 0 ? null : "La marcación ya no existe.";
    }


    /// <summary>Jornadas: marcaciones emparejadas en una línea de tiempo por
    /// trabajador. ENTRADA->SALIDA de la misma obra cierra una jornada; una
    /// ENTRADA sin SALIDA queda abierta. Un par COLACION_INICIO/COLACION_FIN
    /// dentro de la jornada se descuenta como colación (hasta 4 h por par).
    /// </summary>
    public static List<Jornada> Jornadas(SqliteConnection cn, DateTime desde, DateTime hasta, long obraId = 0, long trabajadorId = 0)
    {
        // The upper bound is widened by one day so that a SALIDA after midnight still closes a
        // night shift that started on the last day of the range; the result is filtered back to
        // the requested days by entry date at the end.
        var pre = Marcaciones(cn, desde, hasta.AddDays(1), obraId, trabajadorId, tope: 100000)
            .OrderBy(m => m.Momento).ThenBy(m => m.Id).ToList();
        var trab = Trabajadores(cn, false).ToDictionary(t => t.Id);

        var jornadas = new List<Jornada>();
        foreach (var grupo in pre.GroupBy(m => m.TrabajadorId))
        {
            Marcacion? entrada = null;            // última ENTRADA sin salida
            DateTime? inicioColacion = null;      // última COLACION_INICIO con entrada abierta
            double colacionPausada = 0;           // horas de colación ya cerradas en la jornada abierta
            foreach (var m in grupo)
            {
                if (m.Tipo == "ENTRADA")
                {
                    // A second ENTRADA while one is still open leaves the earlier one as an open
                    // shift, with no closing time invented for it.
                    if (entrada != null) jornadas.Add(NuevaJornada(trab, entrada, null, colacionPausada, inicioColacion != null));   // abierta, nunca cerrada
                    entrada = m; inicioColacion = null; colacionPausada = 0;
                }
                else if (m.Tipo == "COLACION_INICIO")
                {
                    if (entrada != null) inicioColacion = m.Momento;          // un INICIO previo sin FIN se reemplaza
                }
                else if (m.Tipo == "COLACION_FIN")
                {
                    // A COLACION_FIN without a prior INICIO, or outside an open shift, adds
                    // nothing; each pair is clamped between 0 and 4 hours, so an INICIO at 13:00
                    // and a FIN at 18:30 count as 4 h.
                    if (entrada != null && inicioColacion is { } ci)
                        colacionPausada += Math.Clamp((m.Momento - ci).TotalHours, 0, 4);   // tope: no puede superar la colación máxima
                    inicioColacion = null;
                }
                else if (entrada != null && entrada.ObraId == m.ObraId)      // SALIDA de la misma obra
                {
                    if (inicioColacion is { } ci)                             // un COLACION_INICIO sin FIN: la colación corre hasta la salida
                        colacionPausada += Math.Clamp((m.Momento - ci).TotalHours, 0, 4);
                    jornadas.Add(NuevaJornada(trab, entrada, m, colacionPausada, false));
                    entrada = null; inicioColacion = null; colacionPausada = 0;
                }
                // una SALIDA de otra obra o sin entrada abierta es ruido: se ignora
            }
            if (entrada != null) jornadas.Add(NuevaJornada(trab, entrada, null, colacionPausada, inicioColacion != null));   // sigue en la obra
        }

        // horas por trabajador y día
        var p = RecordatoriosService.ParametrosDeHh();
        // Hours are assigned per worker and per calendar day of the entry, so two shifts of the
        // same day are weighed together; a night shift counts on the day it started.
        jornadas = jornadas.GroupBy(j => (j.TrabajadorId, j.Entrada.Date))
                           .SelectMany(g => AsignarHH(g.ToList(), p))
                           .ToList();
        // The filter uses the entry date only, so a shift whose SALIDA falls on the extra day is
        // kept, while one whose ENTRADA falls on that day is dropped.
        return jornadas.Where(j => j.Entrada.Date >= desde.Date && j.Entrada.Date <= hasta.Date)
                       .OrderByDescending(j => j.Entrada).ToList();
    }

    /// <summary>Jornadas abiertas AHORA (trabajador dentro de la obra): las
    /// ENTRADA sin SALIDA de los últimos días. Alimenta el panel "en obra".</summary>
    public static List<Jornada> EnObraAhora(SqliteConnection cn)
    {
        // ayer y hoy, pero solo las entradas de las últimas 16 h: una jornada
        // nocturna empieza el día anterior y sigue abierta.
        return Jornadas(cn, DateTime.Today.AddDays(-1), DateTime.Today).Where(j => j.Abierta && j.Entrada > DateTime.Now.AddHours(-16)).ToList();
    }


    // -- protocolos de avance y sus ítems --------------------------------------
    // Cada ESTADO DE AVANCE (protocolo) agrupa las partidas que se avanzan:
    // fachada, terminaciones, etc.

    // Cada estado de avance lleva los datos de encabezado que se imprimen en
    // la planilla (N° de procedimiento, título del documento, quiénes lo
    // elaboran/revisan/controlan con su cargo).
    private static Protocolo LeerProtocolo(Dictionary<string, object?> r) => new(
        L(r["id"]), S(r["nombre"]), L(r["activo"]) == 1, (int)L(r["items"]))
    {
        Codigo = S(r["codigo"]), Revision = S(r["revision"]), TituloDoc = S(r["titulo_doc"]),
        ElaboradoPor = S(r["elaborado_por"]), ElaboradoCargo = S(r["elaborado_cargo"]),
        RevisadoPor = S(r["revisado_por"]), RevisadoCargo = S(r["revisado_cargo"]),
        ControladoPor = S(r["controlado_por"]), ControladoCargo = S(r["controlado_cargo"]),
        RepiteNombre = NombreRepite(S(r["repite_nombre"])), ProcedimientoId = Ln(r["procedimiento_id"]),
        Adjuntos = (int)L(r["adjuntos"])
    };

    /// <summary>
    /// The item count only includes global items (obra_id NULL), not the ones added for a single
    /// site.
    /// </summary>
    public static List<Protocolo> Protocolos(SqliteConnection cn)
        => Db.Query(cn, @"SELECT p.*, (SELECT COUNT(*) FROM terr_protocolo_items i WHERE i.protocolo_id = p.id AND i.obra_id IS NULL) AS items,
                              (SELECT COUNT(*) FROM adjuntos a WHERE a.protocolo_id = p.id AND IFNULL(a.borrado,0) = 0) AS adjuntos
                         FROM terr_protocolos p WHERE IFNULL(p.borrado,0) = 0 ORDER BY p.activo DESC, p.nombre")
            .Select(LeerProtocolo).ToList();

    public static Protocolo? ProtocoloPorId(SqliteConnection cn, long id) => Protocolos(cn).FirstOrDefault(p => p.Id == id);

    /// <summary>Partidas de un estado de avance. Si se pasa obraId, solo devuelve las
    /// partidas globales del procedimiento más las específicas de esa obra (las
    /// que se agregan con el botón ➕ durante el avance).</summary>
    public static List<ItemProtocolo> Items(SqliteConnection cn, long protocoloId, long obraId = 0)
        => Db.Query(cn, @"SELECT * FROM terr_protocolo_items WHERE protocolo_id = $p AND (obra_id IS NULL OR obra_id = $o)
                        ORDER BY obra_id IS NOT NULL, orden, id", ("$p", protocoloId), ("$o", obraId))
            .Select(r => new ItemProtocolo(L(r["id"]), L(r["protocolo_id"]), S(r["grupo"]), S(r["nombre"]), L(r["por_piso"]) == 1, (int)L(r["orden"])){ ObraId = Ln(r["obra_id"]) }).ToList();

    /// <summary>Agrega una partida extra a un estado de avance, solo para esa
    /// obra, y con nombre libre — el botón "➕" de la pantalla
    /// de avance: el procedimiento cambia siempre un poco entre obras, así
    /// que la corrección se hace en la obra.</summary>
    public static (long Id, string? Error) AgregarPartidaObra(long obraId, long protocoloId, string grupo, string nombre, bool seRepite)
    {
        nombre = (nombre ?? "").Trim(); grupo = (grupo ?? "").Trim();
        if (nombre.Length < 3) return (0, "Escribe el nombre de la partida.");
        using var cn = Db.Open();
        var obra = Obra(cn, obraId);
        if (obra == null || obra.Estado == "ANULADA") return (0, "La obra no existe o está anulada.");
        if (!ProtocolosDeObra(cn, obraId).Contains(protocoloId))
            return (0, "Elige uno de los estados de avance de esta obra.");
        // Duplicate names are compared trimmed and case-insensitive, against both global items and
        // the items of this site.
        if (Items(cn, protocoloId, obraId).Any(i => string.Equals(i.Nombre.Trim(), nombre, StringComparison.OrdinalIgnoreCase)))
            return (0, "Ese estado de avance ya tiene una partida con ese nombre en esta obra.");
        // The order number is shared between global and site items of the protocol, so new items
        // always go after all existing ones.
        long orden = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden),0) + 1 FROM terr_protocolo_items WHERE protocolo_id = $p", ("$p", protocoloId));
        Db.Execute(cn, "INSERT INTO terr_protocolo_items (protocolo_id, grupo, nombre, por_piso, orden, obra_id) VALUES ($p, $g, $n, $pp, $o, $ob)",
            ("$p", protocoloId), ("$g", grupo), ("$n", nombre), ("$pp", seRepite ? 1 : 0), ("$o", orden), ("$ob", obraId));
        return (Db.LastInsertId(cn), null);
    }

    public static (long Id, string? Error) GuardarProtocolo(long? id, string nombre, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 3) return (0, "Escribe el nombre del estado de avance.");
        using var cn = Db.Open();
        // The name check excludes the record's own id; with no id it compares against 0, so all
        // existing protocols are checked.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_protocolos WHERE nombre = $n AND id <> $i", ("$n", nombre), ("$i", id ?? 0)) > 0)
            return (0, "Ya hay un estado de avance con ese nombre.");
        if (id is > 0) { Db.Execute(cn, "UPDATE terr_protocolos SET nombre = $n, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i", ("$n", nombre), ("$a", activo ? 1 : 0), ("$i", id.Value)); return (id.Value, null); }
        Db.Execute(cn, "INSERT INTO terr_protocolos (nombre, activo) VALUES ($n, $a)", ("$n", nombre), ("$a", activo ? 1 : 0));
        return (Db.LastInsertId(cn), null);
    }

    public static (long Id, string? Error) GuardarItem(long? id, long protocoloId, string grupo, string nombre, bool porPiso)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return (0, "Escribe el nombre del ítem.");
        using var cn = Db.Open();
        if (id is > 0) { Db.Execute(cn, "UPDATE terr_protocolo_items SET grupo = $g, nombre = $n, por_piso = $p, updated_at = datetime('now','localtime') WHERE id = $i", ("$g", (grupo ?? "").Trim()), ("$n", nombre), ("$p", porPiso ? 1 : 0), ("$i", id.Value)); return (id.Value, null); }
        long orden = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(orden),0) + 1 FROM terr_protocolo_items WHERE protocolo_id = $p", ("$p", protocoloId));
        Db.Execute(cn, "INSERT INTO terr_protocolo_items (protocolo_id, grupo, nombre, por_piso, orden) VALUES ($p, $g, $n, $pp, $o)",
            ("$p", protocoloId), ("$g", (grupo ?? "").Trim()), ("$n", nombre), ("$pp", porPiso ? 1 : 0), ("$o", orden));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Un ítem con avance registrado no se borra (queda el rastro).</summary>
    public static string? EliminarItem(long itemId)
    {
        using var cn = Db.Open();
        // Items with progress recorded are kept; other references are set to NULL first so the
        // delete leaves no dangling item_id.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_avances WHERE item_id = $i", ("$i", itemId)) > 0)
            return "Ese ítem ya tiene avance registrado: no se puede eliminar.";
        // desvincular lo que lo referenciaba antes de borrarlo.
        var param = new[] { ("$i", (object)itemId) };
        Db.Execute(cn, "UPDATE terr_inconvenientes SET item_id = NULL WHERE item_id = $i", param);
        Db.Execute(cn, "UPDATE terr_retiros SET item_id = NULL WHERE item_id = $i", param);
        Db.Execute(cn, "DELETE FROM terr_protocolo_items WHERE id = $i", param);
        return null;
    }
}
