/*
 * Keeps an internal audit programme in a SQLite database and turns failed checklist answers into
 * linked no-conformity records. Planificar creates an audit in the PLANIFICADA state and copies
 * the question template for its type. Responder records answers and moves the audit to EN_CURSO.
 * Terminar needs every question answered and a conclusion; it then creates one no-conformity per
 * unlinked "No cumple" answer through CalidadService. Cerrar closes the audit once none of its
 * linked no-conformities is still ABIERTA. Lista rebuilds whole audits with their items for every
 * read, Sugerencia puts a live count from other modules next to a question, and Informe writes the
 * audit out as a PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Programa anual de auditorías internas (ISO 9001, BPM, etc.). Cada auditoría es una plantilla de
/// preguntas por norma o por área: al responder, lo que no cumple genera la no conformidad con su
/// PDCA. Verificar si un incumplimiento se corrigió y fue eficaz es el camino a la certificación.
/// </summary>
public static class AuditoriasService
{
    /// <summary>
    /// Invariant culture for every date written to or parsed from the database, so stored text such
    /// as "2024-03-05" does not depend on the machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Chilean Spanish culture, used only to format the best-practices compliance percentage in
    /// Sugerencia.
    /// </summary>
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Audit lifecycle values stored in the estado column: PLANIFICADA → EN_CURSO (first answer) →
    /// REALIZADA (finished with open findings) or CERRADA. Editing, adding, removing and answering
    /// questions are refused once an audit is REALIZADA or CERRADA.
    /// </summary>
    public const string Planificada = "PLANIFICADA", EnCurso = "EN_CURSO", Realizada = "REALIZADA", Cerrada = "CERRADA";
    /// <summary>
    /// Answer values stored in the resultado column of an item; an empty string means the question
    /// has not been answered yet.
    /// </summary>
    public const string Cumple = "CUMPLE", NoCumple = "NO_CUMPLE", Observacion = "OBSERVACION", NoAplica = "NO_APLICA";
    /// <summary>
    /// Severity of a "No cumple" answer, stored in gravedad and left empty for every other result.
    /// </summary>
    public const string Mayor = "MAYOR", Menor = "MENOR";

    /// <summary>Tipos de auditoría (lo que se elige al planificar).</summary>
    public static readonly (string Clave, string Nombre)[] Tipos =
    [
        ("ISO9001" ,"ISO 9001 (sistema de calidad)"),
        ("BPM"     ,"Buenas prácticas de manufactura"),
        ("HACCP"   ,"HACCP (inocuidad)"),
        ("5S"      ,"5S (orden y limpieza)"),
        ("SEGURIDAD", "Seguridad y salud laboral"),
        ("OTRA"    ,"Otra (preguntas propias)"),
    ];

    /// <summary>Preguntas por defecto de cada tipo (se copian al planificar; después se editan). Cada una
    /// lleva la clave de la sugerencia automática que le corresponde (o vacía si no hay dato que cruzar).</summary>
    public static readonly Dictionary<string, (string Requisito, string Pregunta, string Clave)[]> Plantillas = new()
    {
        ["ISO9001"] =
        [
            ("4.1"   , "¿Están identificados los temas internos y externos que afectan a la empresa (contexto)?", ""),
            ("4.4"   , "¿Están definidos los procesos, su secuencia, responsables y cómo se miden?", "procesos"),
            ("5.2"   , "¿Existe una política de calidad comunicada y entendida por el personal?", ""),
            ("6.1"   , "¿Se identificaron los riesgos y oportunidades, con acciones para abordarlos (por ejemplo, AMFE)?", "amfe"),
            ("6.2"   , "¿Hay objetivos de calidad medibles y se hace seguimiento?", "indicadores"),
            ("7.1.5" , "¿Los instrumentos de medición están calibrados y al día?", "instrumentos"),
            ("7.2"   , "¿El personal tiene la competencia necesaria (habilidades por etapa, capacitación registrada)?", "habilidades"),
            ("7.5"   , "¿La información documentada está controlada (versiones vigentes, aprobadas, sin borradores en uso)?", "documentos"),
            ("8.1"   , "¿La producción se planifica con sus recursos y criterios de aceptación?", ""),
            ("8.4"   , "¿Se evalúa a los proveedores y se actúa sobre los de bajo desempeño?", "proveedores"),
            ("8.5.1" , "¿La producción se hace bajo condiciones controladas (instrucciones, controles en cada etapa)?", "controles"),
            ("8.5.2" , "¿Hay trazabilidad del producto (lotes de insumo y de producto)?", "lotes"),
            ("8.7"   , "¿Las salidas no conformes se identifican y se controlan (retenidas, reprocesadas, desechadas)?", "retenidos"),
            ("9.1"   , "¿Se analizan los datos de desempeño (indicadores, satisfacción del cliente)?", "reclamos"),
            ("9.2"   , "¿Se cumple el programa de auditorías internas?", "programa"),
            ("9.3"   , "¿La dirección revisa el sistema periódicamente con sus resultados?", ""),
            ("10.2"  , "¿Las no conformidades tienen causa raíz, acción correctiva y verificación de eficacia a tiempo?", "nc"),
            ("10.3"  , "¿Hay evidencia de mejora continua?", ""),
        ],
        ["BPM"] =
        [
            ("Personal"          , "¿El personal usa uniforme limpio, cofia y mascarilla, y se lava las manos?", "bpm"),
            ("Personal"          , "¿Hay registro de capacitación en manipulación de alimentos?", ""),
            ("Instalaciones"     , "¿Pisos, paredes, techos y desagües están en buen estado y limpios?", ""),
            ("Limpieza"          , "¿Existe un programa de limpieza y sanitización con su registro?", "bpm"),
            ("Plagas"            , "¿Hay control de plagas con trampas revisadas y registro?", ""),
            ("Agua"              , "¿Se controla el agua potable (cloro libre) y se registra?", ""),
            ("Materias primas"   , "¿Las materias primas se reciben con control y se almacenan rotuladas y separadas del suelo?", "recepciones"),
            ("Almacenamiento"    , "¿Se respeta el primero en vencer, primero en salir y no hay productos vencidos?", "vencidos"),
            ("Temperaturas"      , "¿Cámaras de frío y congelado se controlan y registran?", ""),
            ("Trazabilidad"      , "¿Cada lote se puede rastrear hasta sus materias primas y sus clientes?", "lotes"),
            ("Residuos"          , "¿Los residuos se manejan en basureros con tapa y se retiran a tiempo?", ""),
            ("Registros"         , "¿Los registros están completos, firmados y al día?", "revision"),
        ],
        ["HACCP"] =
        [
            ("Principio 1"       , "¿Hay un análisis de peligros vigente para cada etapa del proceso?", "peligros"),
            ("Principio 2"       , "¿Los puntos críticos de control (PCC) se determinaron con el árbol de decisión?", "pcc"),
            ("Principio 3"       , "¿Cada PCC tiene su límite crítico validado?", "pcc"),
            ("Principio 4"       , "¿Se monitorea cada PCC con la frecuencia definida?", "monitoreo"),
            ("Principio 5"       , "¿Las desviaciones tienen su acción correctiva y destino del producto?", "desviaciones"),
            ("Principio 6"       , "¿Se verifica el sistema (revisión diaria de registros, calibraciones, simulacros)?", "revision"),
            ("Principio 7"       , "¿Los registros del plan HACCP están completos y archivados?", ""),
            ("Prerrequisitos"    , "¿Las buenas prácticas (BPM) se cumplen como base del plan?", "bpm"),
            ("Retiro"            , "¿Se hizo un simulacro de retiro en el último año y cumplió la meta?", "simulacro"),
            ("Equipo"            , "¿El equipo HACCP está definido y capacitado?", ""),
        ],
        ["5S"] =
        [
            ("Seiri (clasificar)", "¿Solo hay en el puesto lo necesario para el trabajo?", "5s"),
            ("Seiton (ordenar)"  , "¿Cada cosa tiene su lugar marcado y está en él?", "5s"),
            ("Seiso (limpiar)"   , "¿El puesto y las máquinas están limpios y se inspeccionan al limpiar?", "5s"),
            ("Seiketsu (estandarizar)", "¿Hay estándares visuales y rutinas definidas?", ""),
            ("Shitsuke (disciplina)", "¿Las auditorías 5S se hacen con la frecuencia acordada y se mejora?", "5s"),
        ],
        ["SEGURIDAD"] =
        [
            ("Riesgos"           , "¿Existe la matriz de identificación de peligros y evaluación de riesgos por puesto?", ""),
            ("EPP"               , "¿El personal usa los elementos de protección personal que corresponden?", ""),
            ("Máquinas"          , "¿Las máquinas tienen sus protecciones y paradas de emergencia operativas?", ""),
            ("Emergencias"       , "¿Extintores vigentes, vías de evacuación despejadas y señalizadas?", ""),
            ("Capacitación"      , "¿El personal recibió la inducción y el derecho a saber (ODI)?", ""),
            ("Incidentes"        , "¿Los accidentes y casi accidentes se reportan e investigan con su acción?", "incidentes"),
            ("Orden"             , "¿Los pasillos y zonas de trabajo están ordenados y sin riesgos de caída?", ""),
            ("Comité"            , "¿El comité paritario (si corresponde) sesiona y registra sus acuerdos?", ""),
        ],
        ["OTRA"] = [],
    };

    /// <summary>
    /// Formats a date as "yyyy-MM-dd", the text form that fecha_plan and fecha_real use and that
    /// the substring and range comparisons in the SQL rely on.
    /// </summary>
    static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Reads an optional date column: null or DBNull gives null, and so does any text that will not
    /// parse with the invariant culture, so a damaged value shows as "no date" and does not throw.
    /// </summary>
    static DateTime? LeerF(object? v) => v is null || v is DBNull ? null : DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Display name for a state; an unknown state is shown as its raw stored text.
    /// </summary>
    public static string NombreEstado(string e) => e switch { Planificada => "Planificada", EnCurso => "En curso", Realizada => "Realizada (hallazgos abiertos)", Cerrada => "Cerrada", _ => e };
    /// <summary>
    /// Display name for an answer; anything outside the four known values, including the empty
    /// string, shows as "Sin responder".
    /// </summary>
    public static string NombreResultado(string r) => r switch { Cumple => "Cumple", NoCumple => "No cumple", Observacion => "Observación", NoAplica => "No aplica", _ => "Sin responder" };
    /// <summary>
    /// On a miss, FirstOrDefault returns a default tuple whose Nombre is null, so the ?? hands back
    /// the key itself: NombreTipo("XYZ") gives "XYZ".
    /// </summary>
    public static string NombreTipo(string t) => Tipos.FirstOrDefault(x => x.Clave == t).Nombre ?? t;

    /// <summary>
    /// One question of an audit as read by Lista. NcId, NcEstado and NcPaso describe the
    /// no-conformity that Terminar linked to a "No cumple" answer; they are null or empty while no
    /// link exists.
    /// </summary>
    public sealed record Item(long Id, int Orden, string Requisito, string Pregunta, string Clave, string Resultado, string Gravedad,
        string Evidencia, long? NcId, string NcEstado, string NcPaso)
    {
        /// <summary>
        /// A question counts as answered as soon as Resultado is non-empty, and "No aplica" counts
        /// too. Terminar needs this to be true for every item.
        /// </summary>
        public bool Respondido => Resultado.Length > 0;
    }

    /// <summary>
    /// An audit with all of its questions. Every counter below is computed from Items on each
    /// access and is not stored.
    /// </summary>
    public sealed record Auditoria(long Id, long Numero, string Tipo, string Titulo, string Area, DateTime FechaPlan, DateTime? FechaReal,
        string Auditor, string Auditados, string Estado, string Conclusion, DateTime? CerradaEn, IReadOnlyList<Item> Items)
    {
        /// <summary>
        /// Only CUMPLE, NO_CUMPLE and OBSERVACION count as applicable; "No aplica" and unanswered
        /// questions are left out of the percentage base.
        /// </summary>
        public int Aplicables => Items.Count(i => i.Resultado is Cumple or NoCumple or Observacion);
        public int Cumplen => Items.Count(i => i.Resultado == Cumple);
        public int NoCumplen => Items.Count(i => i.Resultado == NoCumple);
        public int Observaciones => Items.Count(i => i.Resultado == Observacion);
        /// <summary>
        /// Unanswered questions; Terminar refuses to finish while this is above zero.
        /// </summary>
        public int Pendientes => Items.Count(i => !i.Respondido);
        /// <summary>% de cumplimiento: las observaciones cuentan medio.</summary>
        public double? Pct => Aplicables > 0 ? (Cumplen + Observaciones * 0.5) / Aplicables * 100 : null;
        /// <summary>
        /// Compares against the literal "ABIERTA" state of the linked no-conformity; items with no
        /// link never count.
        /// </summary>
        public int HallazgosAbiertos => Items.Count(i => i.NcId.HasValue && i.NcEstado == "ABIERTA");
        /// <summary>Planificada y la fecha ya pasó: atrasada.</summary>
        public bool Atrasada(DateTime hoy) => Estado is Planificada or EnCurso && FechaPlan.Date < hoy.Date;
    }

    /// <summary>
    /// Loads every audit that is not soft-deleted, optionally only those planned in one year, with
    /// their items, in two queries. Each read in this class goes through here, PorId included.
    /// </summary>
    public static List<Auditoria> Lista(int? anio = null)
    {
        // The year filter compares the first four characters of the stored plan date with the year
        // as text, which works because F always writes four-digit years first.
        using var cn = Db.Open();
        var rs = Db.Query(cn, "SELECT id, numero, tipo, titulo, area, fecha_plan, fecha_real, auditor, auditados, estado, conclusion, cerrada_en " +
                              "FROM fabrica_auditorias WHERE IFNULL(borrado,0) = 0 " + (anio is { } ? "AND substr(fecha_plan,1,4) = $a" : "") +
                              " ORDER BY fecha_plan, numero", ("$a", anio is { } y ? y.ToString(Inv) : null));
        // Returning early keeps the second query from being built with an empty "IN ()" list.
        if (rs.Count == 0) return [];
        // The id list is made from values already converted to long, so only digits and commas go
        // into the SQL text.
        var ids = string.Join(",", rs.Select(r => Convert.ToInt64(r["id"])));
        // Each item row carries the linked no-conformity's state and root cause, plus two
        // correlated counts of its actions: all actions, and those with hecha_en set. These feed
        // the PDCA step. The LEFT JOIN keeps items that have no link, and ORDER BY orden, id keeps
        // the checklist order within each audit.
        var items = Db.Query(cn, "SELECT i.id, i.auditoria_id, i.orden, i.requisito, i.pregunta, i.clave, i.resultado, i.gravedad, i.evidencia, i.nc_id, " +
                                 "IFNULL(n.estado,'') AS nc_estado, IFNULL(n.causa_raiz,'') AS causa, " +
                                 "(SELECT COUNT(*) FROM fabrica_nc_acciones a WHERE a.nc_id = n.id) AS acc, (SELECT COUNT(*) FROM fabrica_nc_acciones a WHERE a.nc_id = n.id AND a.hecha_en IS NOT NULL) AS hechas, n.eficaz " +
                                 "FROM fabrica_auditoria_items i LEFT JOIN fabrica_no_conformidades n ON n.id = i.nc_id " +
                                 "WHERE i.auditoria_id IN (" + ids + ") ORDER BY i.orden, i.id"
                                 ).GroupBy(r => Convert.ToInt64(r["auditoria_id"])).ToDictionary(g => g.Key, g => g.Select(r =>
        {
            // The PDCA step is worked out only when the row's nc_id value is not null. It is
            // passed whether the state is ABIERTA, the root cause, the action and done-action
            // counts, and eficaz as true, false or null when unset.
            var paso = r["nc_id"] is { } ? CalidadService.PasoPdca(Convert.ToString(r["nc_estado"]) == "ABIERTA", Convert.ToString(r["causa"]) ?? "",
                Convert.ToInt32(r["acc"]), Convert.ToInt32(r["hechas"]), r["eficaz"] is { } e ? Convert.ToInt64(e) == 1 : null) : "";
            return new Item(Convert.ToInt64(r["id"]), Convert.ToInt32(r["orden"]), Convert.ToString(r["requisito"]) ?? "",
                Convert.ToString(r["pregunta"]) ?? "", Convert.ToString(r["clave"]) ?? "", Convert.ToString(r["resultado"]) ?? "",
                Convert.ToString(r["gravedad"]) ?? "", Convert.ToString(r["evidencia"]) ?? "",
                r["nc_id"] is { } n ? Convert.ToInt64(n) : null, Convert.ToString(r["nc_estado"]) ?? "", paso);
        }).ToList());
        // Builds each audit in the first query's order (plan date, then number). An unreadable
        // plan date falls back to today, a null state to PLANIFICADA, and an audit with no item
        // rows gets an empty list.
        return rs.Select(r => new Auditoria(
            Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]), Convert.ToString(r["tipo"]) ?? "", Convert.ToString(r["titulo"]) ?? "",
            Convert.ToString(r["area"]) ?? "", LeerF(r["fecha_plan"]) ?? DateTime.Today, LeerF(r["fecha_real"]),
            Convert.ToString(r["auditor"]) ?? "", Convert.ToString(r["auditados"]) ?? "", Convert.ToString(r["estado"]) ?? Planificada,
            Convert.ToString(r["conclusion"]) ?? "", LeerF(r["cerrada_en"]), items.GetValueOrDefault(Convert.ToInt64(r["id"])) ?? [])).ToList();
    }

    /// <summary>
    /// Reads the full list for every year and filters it in memory, so each call costs a full
    /// Lista. Null means the id is missing or soft-deleted.
    /// </summary>
    public static Auditoria? PorId(long id) => Lista().FirstOrDefault(a => a.Id == id);

    // ------------------------------------------------------------------ planificación y agenda
    /// <summary>Planifica una auditoría nueva (con las preguntas de su plantilla) o edita una aún no realizada.</summary>
    public static (long Id, string? Error) Planificar(long? id, string tipo, string titulo, string area, DateTime fechaPlan, string auditor, string auditados)
    {
        // The type must be one of the keys in Tipos, so a later template lookup always finds a
        // list ("OTRA" gives an empty one).
        if (Tipos.All(t => t.Clave != tipo)) return (0, "Elige el tipo de auditoría.");
        titulo = (titulo ?? "").Trim();
        // A title under three characters is replaced with the type name plus the area. For
        // example, tipo "BPM" and area "Envasado" give "Buenas prácticas de manufactura ·
        // Envasado".
        if (titulo.Length < 3) titulo = NombreTipo(tipo) + (area?.Trim() is { Length: > 0 } a ? " · " + a : "");
        // The auditor name must be at least two characters after trimming. The same trim is
        // applied when it is saved.
        if ((auditor ?? "").Trim().Length < 2) return (0, "Indica quién audita (idealmente alguien que no trabaje en el área auditada).");
        using var cn = Db.Open();
        // Edit path. It updates only the header fields; changing the type does not replace the
        // questions already copied from the old template.
        if (id is { } eid && eid > 0)
        {
            // An id with no row gives a null state. That passes the check below, the UPDATE
            // matches nothing, and the id is still returned.
            var est = Db.Scalar<string>(cn, "SELECT estado FROM fabrica_auditorias WHERE id = $i", ("$i", id));
            if (est == Realizada || est == Cerrada) return (0, "Esa auditoría ya se realizó: no se cambia su planificación.");
            Db.Execute(cn, "UPDATE fabrica_auditorias SET tipo = $t, titulo = $ti, area = $a, fecha_plan = $f, auditor = $au, auditados = $ad, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$t", tipo), ("$ti", titulo), ("$a", (area ?? "").Trim()), ("$f", F(fechaPlan)), ("$au", auditor.Trim()), ("$ad", (auditados ?? "").Trim()), ("$i", id));
            return (eid, null);
        }
        // The next audit number is the current maximum plus one (1 for an empty table), counting
        // soft-deleted rows as well.
        var num = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM fabrica_auditorias");
        // The header and its template questions are inserted in one transaction, so an audit never
        // exists with only part of its checklist.
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "INSERT INTO fabrica_auditorias (numero, tipo, titulo, area, fecha_plan, auditor, auditados, estado, usuario_id) VALUES ($n, $t, $ti, $a, $f, $au, $ad, $e, $u)",
            ("$n", num), ("$t", tipo), ("$ti", titulo), ("$a", (area ?? "").Trim()), ("$f", F(fechaPlan)), ("$au", auditor.Trim()), ("$ad", (auditados ?? "").Trim()), ("$e", Planificada), ("$u", Session.UserId > 0 ? Session.UserId : null));
        var aid = Db.LastInsertId(cn);
        // Questions get order values 10, 20, 30… The gaps leave room, and AgregarPregunta appends
        // at the maximum plus 10.
        var orden = 10;
        foreach (var (req, preg, clave) in Plantillas.GetValueOrDefault(tipo) ?? [])
        {
            Db.Execute(cn, "INSERT INTO fabrica_auditoria_items (auditoria_id, orden, requisito, pregunta, clave) VALUES ($a, $o, $r, $p, $c)",
                ("$a", aid), ("$o", orden), ("$r", req), ("$p", preg), ("$c", clave));
            orden += 10;
        }
        tx.Commit();
        return (aid, null);
    }

    /// <summary>Agrega una pregunta puntual a la auditoría (algo que se quiere revisar y no está en la plantilla).</summary>
    public static string? AgregarPregunta(long auditoriaId, string requisito, string pregunta)
    {
        // A new question needs at least five characters after trimming; the requirement text is
        // optional.
        pregunta = (pregunta ?? "").Trim();
        if (pregunta.Length < 5) return "Escribe la pregunta (qué se revisa).";
        using var cn = Db.Open();
        // A null state means no audit has that id; only audits that are not REALIZADA or CERRADA
        // take new questions.
        var est = Db.Scalar<string>(cn, "SELECT estado FROM fabrica_auditorias WHERE id = $i", ("$i", auditoriaId));
        if (est is null) return "Esa auditoría ya no existe.";
        if (est is Realizada or Cerrada) return "La auditoría ya terminó: no se le agregan preguntas.";
        // The order is computed inside the INSERT as the audit's highest order plus 10 (10 if it
        // has none), so the added question always comes last. No template clave is set, so it has
        // no automatic suggestion.
        Db.Execute(cn, "INSERT INTO fabrica_auditoria_items (auditoria_id, orden, requisito, pregunta) VALUES ($a, (SELECT IFNULL(MAX(orden),0) + 10 FROM fabrica_auditoria_items WHERE auditoria_id = $a), $r, $p)",
            ("$a", auditoriaId), ("$r", (requisito ?? "").Trim()), ("$p", pregunta));
        // Touches the audit's updated_at as well, because adding a question changes the audit even
        // though only the items table gets a row.
        Db.Execute(cn, "UPDATE fabrica_auditorias SET updated_at = datetime('now','localtime') WHERE id = $a", ("$a", auditoriaId));
        return null;
    }

    /// <summary>
    /// Deletes one question unless its audit has finished. An item id that does not exist gives a
    /// null state, passes the check, deletes nothing and returns no error.
    /// </summary>
    public static string? QuitarPregunta(long itemId)
    {
        using var cn = Db.Open();
        var est = Db.Scalar<string>(cn, "SELECT a.estado FROM fabrica_auditoria_items i JOIN fabrica_auditorias a ON a.id = i.auditoria_id WHERE i.id = $i", ("$i", itemId));
        if (est is Realizada or Cerrada) return "La auditoría ya terminó.";
        Db.Execute(cn, "DELETE FROM fabrica_auditoria_items WHERE id = $i", ("$i", itemId));
        return null;
    }

    // ------------------------------------------------------------------ responder
    /// <summary>Guarda la respuesta de una pregunta. Lo que no cumple exige evidencia; el "No cumple"
    /// además pide la gravedad (mayor/menor, para certificación).</summary>
    public static string? Responder(long itemId, string resultado, string evidencia, string gravedad = "")
    {
        // The empty string is accepted on purpose: it clears an answer, and the question counts as
        // unanswered again.
        if (resultado is not (Cumple or NoCumple or Observacion or NoAplica or "")) return "Elige el resultado.";
        evidencia = (evidencia ?? "").Trim();
        // Precedence groups this as (NO_CUMPLE or OBSERVACION) and short evidence, so only those
        // two results need at least five characters of evidence.
        if (resultado is NoCumple or Observacion && evidencia.Length < 5) return "Anota la evidencia: qué se vio, dónde y con qué registro (sin evidencia no hay hallazgo).";
        // "No cumple" must state MAYOR or MENOR; Terminar uses this to word the no-conformity and
        // Informe uses it for the severity shown.
        if (resultado == NoCumple && gravedad is not (Mayor or Menor)) return "Indica si el incumplimiento es mayor (falla el sistema) o menor (un caso puntual).";
        using var cn = Db.Open();
        // One query gives both the parent audit id (needed for the second UPDATE) and its state.
        var m = Db.Query(cn, "SELECT a.id, a.estado FROM fabrica_auditoria_items i JOIN fabrica_auditorias a ON a.id = i.auditoria_id WHERE i.id = $i", ("$i", itemId)).FirstOrDefault();
        if (m is null) return "Esa pregunta ya no existe.";
        var est = Convert.ToString(m["estado"]);
        if (est is Realizada or Cerrada) return "La auditoría ya terminó: sus respuestas no se cambian.";
        // The severity is stored only for "No cumple", so switching an answer to any other result
        // clears a severity left from before.
        Db.Execute(cn, "UPDATE fabrica_auditoria_items SET resultado = $r, evidencia = $e, gravedad = $g, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$r", resultado), ("$e", evidencia), ("$g", resultado == NoCumple ? gravedad : ""), ("$i", itemId));
        // Any answer, even clearing one, moves a PLANIFICADA audit to EN_CURSO. COALESCE keeps the
        // first date work started, so answering on 5 and 9 March leaves fecha_real at 5 March.
        Db.Execute(cn, "UPDATE fabrica_auditorias SET estado = CASE WHEN estado = $p THEN $c ELSE estado END, fecha_real = COALESCE(fecha_real, $f), updated_at = datetime('now','localtime') WHERE id = $a",
            ("$p", Planificada), ("$c", EnCurso), ("$f", F(DateTime.Today)), ("$a", m["id"]));
        return null;
    }

    /// <summary>Termina la auditoría: genera una no conformidad por cada "No cumple" (con su PDCA) y deja
    /// el listado listo; no se termina si quedan preguntas sin responder o falta la conclusión.</summary>
    public static (int Hallazgos, string? Error) Terminar(long auditoriaId, string conclusion, DateTime? ahora = null)
    {
        // The checks run in order: the audit exists, it is not already finished, it has questions,
        // none is unanswered, and the conclusion has at least ten characters. Nothing is written
        // until all of them pass.
        var a = PorId(auditoriaId); if (a is null) return (0, "Esa auditoría ya no existe.");
        if (a.Estado is Realizada or Cerrada) return (0, "Esa auditoría ya terminó.");
        if (a.Items.Count == 0) return (0, "La auditoría no tiene preguntas: agrega lo que se revisó.");
        if (a.Pendientes > 0) return (0, $"Faltan {a.Pendientes} pregunta(s) por responder (si no corresponde, márcala «No aplica»).");
        conclusion = (conclusion ?? "").Trim();
        if (conclusion.Length < 10) return (0, "Escribe la conclusión de la auditoría (fortalezas, debilidades y si el sistema es eficaz).");
        // The ahora parameter lets callers fix the time used for the no-conformities and the audit
        // dates.
        var hoy = ahora ?? DateTime.Now;
        var creados = 0;
        // Items already linked to a no-conformity are skipped. If an earlier call stopped partway,
        // running it again creates records only for the failed answers that were left.
        foreach (var i in a.Items.Where(i => i.Resultado == NoCumple && !i.NcId.HasValue))
        {
            // The title joins the audit number and requirement. Trimming spaces and "·" drops the
            // separator when the requirement is empty: "Auditoría N° 3 · " becomes "Auditoría N°
            // 3". The description starts with the severity and ends with the evidence.
            var err = CalidadService.GuardarNoConformidad(null, null, null, null,
                $"Auditoría N° {a.Numero} · {i.Requisito}".Trim(' ', '·'),
                $"{(i.Gravedad == Mayor ? "Incumplimiento MAYOR" : "Incumplimiento menor")}: {i.Pregunta} Evidencia: {i.Evidencia}",
                0, "ACEPTADO", hoy);
            // On an error it returns the count created so far. The audit stays unfinished, while
            // the items linked before the error keep their links.
            if (err is not null) return (creados, err);
            using var x = Db.Open();
            // Links the item to the highest no-conformity id. This relies on the row just saved
            // being the newest one in that table.
            var nc = Db.Scalar<long>(x, "SELECT MAX(id) FROM fabrica_no_conformidades");
            Db.Execute(x, "UPDATE fabrica_auditoria_items SET nc_id = $n, updated_at = datetime('now','localtime') WHERE id = $i", ("$n", nc), ("$i", i.Id));
            creados++;
        }
        using var cn = Db.Open();
        // The items were read before the loop, so new links are not in that snapshot. creados > 0
        // covers them, and the Any covers older links that are still ABIERTA.
        var quedaron = creados > 0 || a.Items.Any(i => i.NcId.HasValue && i.NcEstado == "ABIERTA");
        // With open findings the audit becomes REALIZADA and cerrada_en stays null. Without any,
        // it becomes CERRADA right away, stamped with the same moment.
        Db.Execute(cn, "UPDATE fabrica_auditorias SET estado = $e, conclusion = $c, fecha_real = COALESCE(fecha_real, $f), cerrada_en = $ce, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", quedaron ? Realizada : Cerrada), ("$c", conclusion), ("$f", F(hoy)), ("$ce", quedaron ? null : hoy.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$i", auditoriaId));
        return (creados, null);
    }

    /// <summary>Cierra la auditoría cuando ya no queda ninguna no conformidad abierta.</summary>
    public static string? Cerrar(long auditoriaId, DateTime? ahora = null)
    {
        // Only a REALIZADA audit can be closed; the message tells a CERRADA audit apart from one
        // that was never finished.
        var a = PorId(auditoriaId); if (a is null) return "Esa auditoría ya no existe.";
        if (a.Estado != Realizada) return a.Estado == Cerrada ? "Ya está cerrada." : "Primero termina la auditoría.";
        // Open findings are read live through Lista, so a no-conformity closed elsewhere no longer
        // blocks the close.
        var abiertos = a.Items.Where(i => i.NcId.HasValue && i.NcEstado == "ABIERTA").ToList();
        // The message gives the full count but names at most four requirements. For example, six
        // open findings list only the first four requirements.
        if (abiertos.Count > 0) return $"Faltan {abiertos.Count} hallazgo(s) por cerrar en Calidad → No conformidades ({string.Join(", ", abiertos.Select(i => i.Requisito).Take(4))}).";
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_auditorias SET estado = $e, cerrada_en = $t, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", Cerrada), ("$t", (ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$i", auditoriaId));
        return null;
    }

    /// <summary>Solo se elimina una auditoría planificada y sin respuestas (lo demás queda como historial).</summary>
    public static string? Eliminar(long auditoriaId)
    {
        // A missing audit gives no error, so the caller treats it as already gone.
        var a = PorId(auditoriaId); if (a is null) return null;
        // Deleting is allowed only for PLANIFICADA audits with no answered question; any other
        // audit is kept.
        if (a.Estado != Planificada || a.Items.Any(i => i.Respondido)) return "Solo se elimina una auditoría planificada sin respuestas.";
        using var cn = Db.Open();
        // The items are removed before the header, so no question is left pointing at a deleted
        // audit.
        Db.Execute(cn, "DELETE FROM fabrica_auditoria_items WHERE auditoria_id = $i", ("$i", auditoriaId));
        Db.Execute(cn, "DELETE FROM fabrica_auditorias WHERE id = $i", ("$i", auditoriaId));
        return null;
    }

    // ------------------------------------------------------------------ sugerencias por pregunta
    /// <summary>Lee en vivo el dato del sistema que corresponde a la pregunta (instrumentos vencidos,
    /// documentos sin revisión vigente, PCC sin monitoreo, simulacro al día...), para que el auditor
    /// no revise a ciegas. Devuelve una línea lista para mostrar; vacío si no hay nada que cruzar.</summary>
    public static string Sugerencia(string clave, DateTime? hoy = null)
    {
        // Every window below (30, 90 days, 12 months, 2 years) is measured from this date with the
        // time part dropped; callers can pass a fixed day.
        var t = (hoy ?? DateTime.Today).Date;
        try
        {
            using var cn = Db.Open();
            // Local helper that runs a scalar COUNT on the one connection opened for this call.
            long N(string sql, params (string, object?)[] a) => Db.Scalar<long>(cn, sql, a);
            // Each key matches the Clave of a template question. An unknown key or an empty one
            // matches no case and falls through to the empty string at the end.
            switch (clave)
            {
                case "instrumentos":
                {
                    var ins = InstrumentosService.Lista(true);
                    var venc = ins.Count(i => i.Vencido);
                    return ins.Count == 0 ? "Gescom no tiene instrumentos registrados (Calidad → Instrumentos)."
                        : $"{ins.Count} instrumento(s) registrados; {venc} con la calibración vencida o fuera.";
                }
                case "documentos":
                {
                    // Three counts: active documents, active documents with no revision in state
                    // VIGENTE, and revisions still in BORRADOR across all documents.
                    var vigentes = N("SELECT COUNT(*) FROM fabrica_documentos WHERE IFNULL(borrado,0) = 0 AND activo = 1");
                    var sin = N("SELECT COUNT(*) FROM fabrica_documentos d WHERE IFNULL(d.borrado,0) = 0 AND d.activo = 1 AND NOT EXISTS (SELECT 1 FROM fabrica_documento_revisiones r WHERE r.documento_id = d.id AND r.estado = 'VIGENTE')");
                    var borr = N("SELECT COUNT(*) FROM fabrica_documento_revisiones WHERE estado = 'BORRADOR'");
                    return vigentes == 0 ? "No hay documentos controlados en Gescom (Cambios de ingeniería y documentos)."
                        : $"{vigentes} documento(s) activos; {sin} sin una revisión vigente; {borr} revisión(es) en borrador.";
                }
                case "proveedores":
                {
                    // Evaluates suppliers over the last 12 months and counts them by class A, B
                    // and C.
                    var ev = ProveedoresCalidadService.Evaluar(12, t);
                    return ev.Count == 0 ? "Sin compras evaluables en 12 meses."
                        : $"{ev.Count} proveedor(es) evaluados: {ev.Count(e => e.Clase == "A")} A, {ev.Count(e => e.Clase == "B")} B, {ev.Count(e => e.Clase == "C")} C.";
                }
                case "nc":
                {
                    // Reads no-conformities dated in the two years up to the given day, with the
                    // true flag passed as given. It then counts those older than 30 days and those
                    // whose PDCA step is still "Planificar".
                    var abiertas = CalidadService.NoConformidades(t.AddYears(-2), t, true);
                    var viejas = abiertas.Count(x => (t - x.Fecha.Date).TotalDays > 30);
                    var sinPlan = abiertas.Count(x => x.Pdca == "Planificar");
                    return $"{abiertas.Count} no conformidad(es) abiertas; {viejas} con más de 30 días; {sinPlan} todavía sin causa raíz ni plan.";
                }
                case "lotes":
                {
                    // The lot count is limited to the last 90 days, but the count of product lots
                    // with recorded input consumption covers all time.
                    var lotes = N("SELECT COUNT(*) FROM fabrica_lotes WHERE fecha >= $d", ("$d", F(t.AddDays(-90))));
                    var con = N("SELECT COUNT(DISTINCT lote_producto_id) FROM fabrica_lote_consumos");
                    return lotes == 0 ? "No hay lotes registrados en los últimos 90 días: la trazabilidad no queda en Gescom."
                        : $"{lotes} lote(s) en 90 días; {con} lote(s) de producto con sus insumos registrados.";
                }
                case "retenidos":
                    return $"{LotesService.Retenidos(t).Count} lote(s) retenidos o vencidos en este momento.";
                case "vencidos":
                    return $"{LotesService.Vencimientos(0).Count(l => l.Vencido)} lote(s) vencidos con saldo.";
                case "reclamos":
                {
                    // Complaints are counted within 12 months, while the open count covers every
                    // complaint that is not soft-deleted, whatever its date.
                    var rec = N("SELECT COUNT(*) FROM fabrica_reclamos WHERE IFNULL(borrado,0) = 0 AND fecha >= $d", ("$d", F(t.AddMonths(-12))));
                    var abiertos = N("SELECT COUNT(*) FROM fabrica_reclamos WHERE IFNULL(borrado,0) = 0 AND estado = 'ABIERTO'");
                    return $"{rec} reclamo(s) de clientes en 12 meses; {abiertos} abiertos.";
                }
                case "programa":
                {
                    // Calls this class's own Lista for the given year and counts the finished
                    // audits (REALIZADA or CERRADA) and the late ones by Atrasada.
                    var todas = Lista(t.Year);
                    return $"Programa {t.Year}: {todas.Count} auditoría(s); {todas.Count(a => a.Estado is Realizada or Cerrada)} realizadas; {todas.Count(a => a.Atrasada(t))} atrasadas.";
                }
                case "amfe":
                    return $"{N("SELECT COUNT(*) FROM fabrica_amfe WHERE IFNULL(borrado,0) = 0")} modo(s) de falla analizados en el AMFE.";
                case "habilidades":
                    return $"{N("SELECT COUNT(*) FROM fabrica_habilidades WHERE IFNULL(borrado,0) = 0 AND nivel > 0")} habilitación(es) registradas en la matriz de habilidades.";
                case "controles":
                    return $"{N("SELECT COUNT(*) FROM fabrica_calidad_puntos WHERE activo = 1")} punto(s) de control activos; {N("SELECT COUNT(*) FROM fabrica_inspecciones WHERE substr(fecha,1,10) >= $d", ("$d", F(t.AddDays(-30))))} inspecciones en 30 días.";
                case "procesos":
                    return $"{N("SELECT COUNT(*) FROM fabrica_etapas WHERE activo = 1")} etapa(s) y {N("SELECT COUNT(*) FROM fabrica_perfiles WHERE IFNULL(borrado,0) = 0")} perfil(es) de fabricación definidos.";
                case "indicadores":
                    return "Revisa Industria → Productividad y cumplimiento, OEE y Costo de la calidad.";
                case "recepciones":
                    return $"{N("SELECT COUNT(*) FROM fabrica_recepciones WHERE IFNULL(borrado,0) = 0 AND fecha >= $d", ("$d", F(t.AddDays(-90))))} control(es) de recepción en 90 días.";
                case "bpm":
                {
                    // Percentage of compliant checks over all records in 30 days, rounded to a
                    // whole number. For example, 45 compliant out of 60 records gives "75". A zero
                    // total returns a text instead, which avoids dividing by zero.
                    var bpm = HaccpService.Cumplimiento(t.AddDays(-30), t);
                    var reg = bpm.Sum(c => c.Registros);
                    return reg == 0 ? "No hay lista de buenas prácticas registrada en 30 días (Inocuidad → BPM)."
                        : $"Buenas prácticas en 30 días: {(bpm.Sum(c => c.Cumple) * 100d / reg).ToString("0", Cl)} % de cumplimiento ({reg} registros).";
                }
                case "revision":
                    return $"{HaccpService.DiasSinRevisar(30, t).Count} día(s) con registros de PCC sin la revisión firmada (30 días).";
                case "peligros":
                    return $"{HaccpService.Peligros(true).Count} peligro(s) analizados.";
                case "pcc":
                    return $"{CalidadService.Puntos(null, true).Count(p => p.EsPcc)} punto(s) crítico(s) de control definidos.";
                case "monitoreo":
                {
                    // Counts PCC records within 30 days and the PCCs that have none in that
                    // window; an empty list gives its own message.
                    var pccs = HaccpService.Pccs(t.AddDays(-30), t);
                    return pccs.Count == 0 ? "Sin PCC definidos."
                        : $"{pccs.Sum(p => p.Registros)} registro(s) de PCC en 30 días; {pccs.Count(p => p.Registros == 0)} PCC sin registros.";
                }
                case "desviaciones":
                    return $"{HaccpService.Desviaciones(true, null, null).Count} desviación(es) abiertas.";
                case "simulacro":
                {
                    // A null result means no simulation was ever recorded.
                    var d = HaccpService.DiasDesdeUltimoSimulacro(t);
                    return d is { } dias ? $"Último simulacro de retiro hace {dias} días." : "Nunca se ha hecho un simulacro de retiro.";
                }
                case "5s":
                    return $"{N("SELECT COUNT(*) FROM fabrica_5s_auditorias WHERE IFNULL(borrado,0) = 0 AND fecha >= $d", ("$d", F(t.AddDays(-90))))} auditoría(s) 5S en 90 días.";
                case "incidentes":
                {
                    // Incidents from the last 12 months (comparing the incident date) and, from a
                    // second call, the ones not yet closed.
                    var mes = EnergiaSeguridadService.Incidentes(false).Count(i => i.Fecha >= t.AddMonths(-12));
                    return $"{mes} incidente(s) en 12 meses; {EnergiaSeguridadService.Incidentes(true).Count} sin cerrar.";
                }
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Auditorías: sugerencia " + clave, ex); }
        return "";
    }

    // ------------------------------------------------------------------ Informe
    /// <summary>Informe de auditoría en PDF: las preguntas con su resultado y evidencia, lo que no
    /// cumple (con su no conformidad y PDCA) y la conclusión con las firmas de quien auditó y de los auditados.</summary>
    public static string Informe(long id, string carpeta, DateTime? ahora = null)
    {
        // Throws when the audit is missing or soft-deleted; the company name falls back to empty
        // text when it is not configured.
        var a = PorId(id) ?? throw new InvalidOperationException("Auditoría no encontrada.");
        string razonSocial;
        using (var cn = Db.Open())
            razonSocial = Db.Scalar<string>(cn, "SELECT IFNULL(nombre, '') FROM config_empresa WHERE id = 1") ?? "";
        ahora ??= DateTime.Now;
        var p = new Pdf(58);
        // Vertical position in points, starting 40 from the top; every write below moves it down.
        var y = 40.0;
        // Writes wrapped text at x = 40, at most 532 points wide. Each line moves y by 1.35 times
        // the font size (13.5 points at size 10), and a new page starts at y = 40 once y passes
        // 742.
        void Renglon(string t, double tam = 10, bool neg = false, string color = "#000000")
        {
            foreach (var l in p.Envolver(t, 532, tam, neg))
            {
                if (y > 742) { p.NuevaPagina(); y = 40; }
                p.Texto(40, y, l, tam, neg, color); y += tam * 1.35;
            }
        }
        // El logo de la empresa, 56 puntos de ancho.
        if (ImpresionDialogo.LogoEmpresa() is { } logo)
        {
            var lb = Convert.FromBase64String(logo.Base64);
            var (lw, lh) = Pdf.MedirImagen(lb);
            // Scales the logo to 56 points wide and keeps its aspect: a 200×100 image is drawn
            // 56×28. A zero width, as when the image cannot be measured, skips it and avoids
            // dividing by zero.
            if (lw > 0) p.Imagen(lb, 40, 36, 56, 56 * lh / lw);
        }
        // The header is written at x = 104, to the right of the 56-point logo, and bypasses
        // Renglon, so it never wraps.
        p.Texto(104, y - 2, razonSocial, 14, true, Pdf.Verde); y += 22;
        p.Texto(104, y - 2, $"Auditoría interna N° {a.Numero} · {NombreTipo(a.Tipo)}", 12, true); y += 16;
        p.Linea(40, y, 555, y, .4, "#6b7280"); y += 10;
        Renglon(a.Titulo, 12, true);
        if (a.Area.Length > 0) Renglon($"Área auditada: {a.Area}");
        Renglon($"Fecha planificada: {a.FechaPlan:dd/MM/yyyy}" + (a.FechaReal is { } fr ? $" · realizada: {fr:dd/MM/yyyy}" : ""));
        Renglon($"Audita: {a.Auditor}" + (a.Auditados.Length > 0 ? $" · Auditados: {a.Auditados}" : ""));
        // The score line is printed only when Pct has a value, that is, when at least one
        // applicable answer exists.
        if (a.Pct is { } pct) Renglon($"Resultado: {a.Cumplen} cumple · {a.NoCumplen} no cumple · {a.Observaciones} observación · de {a.Aplicables} preguntas aplicables ({pct:0} % de cumplimiento)", 10.5, true);
        y += 4;
        Renglon("Auditoría de " + NombreTipo(a.Tipo) + ".", 9.5);
        y += 4;
        // GroupBy keeps first-appearance order, so the requirements follow the checklist order.
        // Questions with the same requirement are gathered under the first place it appears.
        foreach (var grupo in a.Items.GroupBy(i => i.Requisito))
        {
            // Questions added without a requirement are grouped under the heading "Preguntas".
            Renglon((grupo.Key.Length > 0 ? grupo.Key : "Preguntas"), 11, true, Pdf.Verde);
            foreach (var i in grupo)
            {
                Renglon($"◦ {i.Pregunta}", 10);
                // Each answer is printed under its question, indented and one size smaller; "No
                // cumple" lines are red. Any severity other than MENOR prints as "mayor".
                Renglon(i.Resultado switch
                {
                    NoCumple => $"   No cumple ({(i.Gravedad == Menor ? "menor" : "mayor")}) — evidencia: {i.Evidencia}",
                    Observacion => $"   Observación — evidencia: {i.Evidencia}",
                    Cumple => $"   Cumple{(i.Evidencia.Length > 0 ? " — evidencia: " + i.Evidencia : "")}",
                    NoAplica => "   No aplica",
                    _ => "   (sin responder)",
                }, 9.5, false, i.Resultado is NoCumple ? "#dc2626" : "#000000");
                y += 3;
            }
            y += 4;
        }
        // Findings are the items with a linked no-conformity. Each is shown with its number,
        // severity, PDCA step and state name.
        var hall = a.Items.Where(i => i.NcId is not null).ToList();
        if (hall.Count > 0)
        {
            Renglon("Hallazgos (no conformidades generadas)", 11, true, Pdf.Verde);
            foreach (var i in hall)
                Renglon($"◦ N° {i.NcId} · {i.Requisito}: {i.Gravedad switch { Mayor => "mayor", Menor => "menor", _ => "" }} · PDCA: {i.NcPaso} · {CalidadService.NombreEstado(i.NcEstado)}", 9.5);
            y += 6;
        }
        if (a.Conclusion.Length > 0) { Renglon("Conclusión", 11, true, Pdf.Verde); Renglon(a.Conclusion); }
        // The signature lines sit at least at y = 710 so they land near the bottom of the page. If
        // the text already ran past 710, they go 30 points below it, and past 740 they move to a
        // new page at y = 100.
        y = Math.Max(y, 680) + 30;
        if (y > 740) { p.NuevaPagina(); y = 100; }
        p.Linea(40, y, 200, y, 1); p.Linea(315, y, 555, y, 1); y += 14;
        p.Texto(40, y, $"Firma del auditor: {a.Auditor}", 9.5);
        p.Texto(315, y, $"Firma de los auditados: {(a.Auditados.Length > 0 ? a.Auditados : "")}", 9.5);
        y += 28;
        // The footer stamp is pushed to a new page if the signatures left it below 760.
        if (y > 760) { p.NuevaPagina(); y = 100; }
        Renglon($"Generado en Gescom el {ahora:dd-MM-yyyy HH:mm}.", 8, false, "#6b7280");
        // The file is named after the audit number, for example "Auditoria N° 7.pdf" inside
        // carpeta, and the full path is returned to the caller.
        var ruta = Path.Combine(carpeta, "Auditoria N° " + a.Numero + ".pdf");
        p.Guardar(ruta);
        return ruta;
    }
}
