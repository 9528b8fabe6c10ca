using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// CrmTareas.cs – CRM de tareas (porte del de GescomMac): tareas por cliente o por lead,
/// catálogo de tipos (carpetas), comentarios y adjuntos, sobre las tablas clientes_tareas,
/// tareas_tipos, tareas_comentarios y tareas_adjuntos de la base local. Cuidado: cliente_id
/// puede ser NULL si solo hay snapshot de lead – las consultas que cruzan con clientes lo
/// hacen con LEFT JOIN.
/// </summary>
public static class CrmTareas
{
    // ─── constantes (paridad Mac) ───────────────────────────────────────────
    public static readonly string[] Prioridades = { "baja", "media", "alta", "urgente" };
    public static readonly string[] Estados = { "pendiente", "completada", "cancelada" };
    public static readonly string[] Periodos = { "hoy", "semana", "vencidas", "todas", "completadas", "eliminadas" };
    public const string TipoGeneral = "General";

    /// <summary>Opciones de color del catálogo (tareas_tipos.color): (clave, nombre en español, hex #RRGGBB).</summary>
    public static readonly (string Clave, string Nombre, string Hex)[] Colores =
    {
        ("red", "Rojo", "#FF3B30"), ("orange", "Naranjo", "#FF9500"), ("yellow", "Amarillo", "#FFCC00"),
        ("green", "Verde", "#34C759"), ("mint", "Menta", "#00C7BE"), ("teal", "Verde azulado", "#30B0C7"),
        ("cyan", "Celeste", "#32ADE6"), ("blue", "Azul", "#007AFF"), ("indigo", "Índigo", "#5856D6"),
        ("purple", "Morado", "#AF52DE"), ("pink", "Rosado", "#FF2D55"), ("brown", "Café", "#A2845E"), ("gray", "Gris", "#8E8E93"),
    };

    /// <summary>Iconos escogibles del catálogo (tareas_tipos.icono guarda el nombre SF Symbols
    /// del Mac; RecursoIcono lo traduce al recurso de icono del Desktop):
    /// (nombre SF Symbol, etiqueta en español, clave de recurso).</summary>
    public static readonly (string Sf, string Etiqueta, string Recurso)[] Iconos =
    {
        ("checklist", "Lista", "IconTareas"), ("folder.fill", "Carpeta", "CrmCarpeta"),
        ("phone.fill", "Teléfono", "CrmTelefono"), ("mappin.circle.fill", "Ubicación", "IconUbicacion"),
        ("doc.text.fill", "Documento", "IconDocumentoTexto"), ("banknote.fill", "Dinero", "IconDinero"),
        ("envelope.fill", "Correo", "IconSobre"), ("cart.fill", "Carrito", "IconCarrito"),
        ("shippingbox.fill", "Caja", "CrmCaja"), ("wrench.fill", "Herramienta", "CrmHerramienta"),
        ("person.fill", "Persona", "CrmPersona"), ("person.2.fill", "Personas", "IconPersonasLista"),
        ("building.2.fill", "Edificio", "IconEdificio"), ("car.fill", "Vehículo", "IconCamion"),
        ("calendar", "Calendario", "IconCalendario"), ("star.fill", "Estrella", "CrmEstrella"),
        ("flag.fill", "Bandera", "CrmBandera"), ("bell.fill", "Campana", "CrmCampana"),
        ("megaphone.fill", "Megáfono", "CrmMegafono"), ("bubble.left.fill", "Mensaje", "CrmBurbuja"),
        ("exclamationmark.triangle.fill", "Alerta", "IconAlerta"), ("tag.fill", "Etiqueta", "IconEtiquetas"),
    };
    /// <summary>
    /// Every value here must be an Sf name present in Iconos, otherwise RecursoIcono falls back to
    /// the tag icon.
    /// </summary>
    private static readonly Dictionary<string, string> SinonimosSf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["folder"] = "folder.fill", ["phone"] = "phone.fill", ["phone.circle.fill"] = "phone.fill",
        ["mappin"] = "mappin.circle.fill", ["mappin.and.ellipse"] = "mappin.circle.fill",
        ["doc.text"] = "doc.text.fill", ["doc.fill"] = "doc.text.fill", ["doc"] = "doc.text.fill",
        ["banknote"] = "banknote.fill", ["dollarsign.circle.fill"] = "banknote.fill", ["dollarsign.circle"] = "banknote.fill",
        ["envelope"] = "envelope.fill", ["paperplane.fill"] = "envelope.fill", ["paperplane"] = "envelope.fill",
        ["cart"] = "cart.fill", ["bag.fill"] = "cart.fill", ["bag"] = "cart.fill",
        ["wrench"] = "wrench.fill", ["wrench.and.screwdriver.fill"] = "wrench.fill", ["wrench.and.screwdriver"] = "wrench.fill",
        ["hammer.fill"] = "wrench.fill", ["hammer"] = "wrench.fill",
        ["shippingbox"] = "shippingbox.fill", ["gift.fill"] = "shippingbox.fill", ["gift"] = "shippingbox.fill",
        ["star"] = "star.fill", ["heart.fill"] = "star.fill", ["heart"] = "star.fill",
        ["flag"] = "flag.fill", ["bell"] = "bell.fill", ["megaphone"] = "megaphone.fill",
        ["person"] = "person.fill", ["person.circle.fill"] = "person.fill", ["person.3.fill"] = "person.2.fill",
        ["building.fill"] = "building.2.fill", ["building"] = "building.2.fill",
        ["car"] = "car.fill", ["airplane"] = "car.fill",
        ["checkmark.circle.fill"] = "checklist", ["checkmark.circle"] = "checklist",
        ["exclamationmark.triangle"] = "exclamationmark.triangle.fill",
        ["exclamationmark.bubble.fill"] = "bubble.left.fill", ["exclamationmark.bubble"] = "bubble.left.fill",
        ["bubble.right.fill"] = "bubble.left.fill", ["bubble.left.and.bubble.right.fill"] = "bubble.left.fill",
        ["tag"] = "tag.fill",
    };

    public static readonly string[] ExtensionesPermitidas =
        { "pdf", "jpg", "jpeg", "png", "gif", "heic", "webp", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "csv", "zip", "rar" };
    /// <summary>Extensiones permitidas unidas por comas.</summary>
    public static string Extensiones => string.Join(",", ExtensionesPermitidas);
    /// <summary>
    /// The history fallback is "Sistema". Crear instead stores NULL as the creator when there is no
    /// session user.
    /// </summary>
    public static string UsuarioActual => Session.Usuario.Length > 0 ? Session.Usuario : "Sistema";
    /// <summary>
    /// 20 * 1024 * 1024 = 20971520 bytes. The quota message in GuardarAdjunto writes "20MB"
    /// literally, so it must change along with this value.
    /// </summary>
    public const long TopeTareaBytes = 20L * 1024 * 1024;   // 20MB por tarea
    public const long TopeArchivoBytes = 8L * 1024 * 1024;  // 8MB por archivo

    /// <summary>
    /// Numbers are converted with the invariant culture, so the result does not depend on the PC's
    /// regional settings.
    /// </summary>
    private static string S(object? v) => v is null or DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    private static long? LN(object? v) => v is null or DBNull ? null : Convert.ToInt64(v, CultureInfo.InvariantCulture);

    /// <summary>Lee una fecha guardada en TEXT ('yyyy-MM-dd HH:mm:ss…'); tolera el formato T
    /// (timestamp del Mac). Devuelve null si está vacía o es ilegible.</summary>
    public static DateTime? LeerFecha(object? v)
    {
        var s = S(v).Trim();
        if (s.Length == 0) return null;
        // Only these exact patterns parse. A value with fractional seconds or a time-zone suffix
        // returns null.
        return DateTime.TryParseExact(s,
            new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Formato que escribe la app ('yyyy-MM-dd HH:mm:ss', hora local del PC).</summary>
    public static string Sql(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // ─── Asignados ────────────────────────────────────────────────────────────
    /// <summary>Asignación múltiple CSV: parte por comas, recorta y descarta vacíos.</summary>
    public static List<string> SepararAsignados(string? csv)
        => (csv ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    /// <summary>Une nombres en CSV sin repetir (ignorando mayúsculas), conservando el orden de 1ª aparición y recortando.</summary>
    public static string UnirAsignados(IEnumerable<string> nombres)
    {
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Add returns false for a name already seen, which drops case-insensitive repeats while
        // keeping the first spelling. For example, "Ana", " ana", "Luis" becomes "Ana, Luis".
        return string.Join(", ", nombres.Select(n => (n ?? "").Trim()).Where(n => n.Length > 0 && vistos.Add(n)));
    }

    // ─── lectura ────────────────────────────────────────────────────────────
    /// <summary>Nombre del lead guardado en el snapshot JSON de una tarea; "" si no es un
    /// snapshot de lead o viene vacío.</summary>
    public static string NombreLead(string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot)) return "";
        try
        {
            using var doc = JsonDocument.Parse(snapshot);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("nombre", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() ?? ""
                    : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>Una fila de la consulta, con el cliente_nombre del join.</summary>
    private static TareaCrm Leer(Dictionary<string, object?> r) => new(
        Id: LN(r["id"]) ?? 0, ClienteId: LN(r["cliente_id"]),
        LeadSnapshot: r["lead_snapshot"] as string, Tipo: S(r["tipo"]),
        Titulo: S(r["titulo"]), Descripcion: S(r["descripcion"]),
        Vencimiento: LeerFecha(r["fecha_vencimiento"]),
        Asignado: S(r["usuario_asignado"]), Creador: S(r["usuario_creador"]),
        Estado: (S(r["estado"]) is { Length: > 0 } e) ? e : "pendiente", Prioridad: S(r["prioridad"]),
        CreatedAt: LeerFecha(r["created_at"]), CompletadaAt: LeerFecha(r["completada_at"]),
        EliminadaAt: LeerFecha(r["deleted_at"])) { ClienteNombre = S(r["cliente_nombre"]) };

    /// <summary>Todas las tareas (incluidas las eliminadas), opcionalmente de un cliente; orden como
    /// la lista del Mac: vencimiento ascendente (null primero) y creación descendente.</summary>
    public static List<TareaCrm> Todas(SqliteConnection cn, long? clienteId = null)
    {
        // Passing NULL for $cid matches every client. SQLite sorts NULL first in ASC order, which
        // puts tasks without a due date at the top. Rows with borrado = 1 never appear;
        // recycle-bin tasks (deleted_at set) do.
        return Db.Query(cn, @"
            SELECT t.*, c.razon_social AS cliente_nombre
              FROM clientes_tareas t
         LEFT JOIN clientes c ON c.id = t.cliente_id
             WHERE t.borrado = 0 AND ($cid IS NULL OR t.cliente_id = $cid)
             ORDER BY t.fecha_vencimiento ASC, t.created_at DESC, t.id DESC",
            ("$cid", clienteId))
            .Select(Leer).ToList();
    }

    public static TareaCrm? Buscar(SqliteConnection cn, long id)
    {
        var rows = Db.Query(cn, @"SELECT t.*, c.razon_social AS cliente_nombre FROM clientes_tareas t
                                LEFT JOIN clientes c ON c.id = t.cliente_id WHERE t.id = $id AND t.borrado = 0",
            ("$id", id));
        // Only tasks that are not borrado are found. Tasks in the recycle bin are still returned.
        return rows.Count == 0 ? null : Leer(rows[0]);
    }

    // ─── filtros (funciones puras; paridad 1:1 con TareaCrm.swift) ────────────
    /// <summary>Filtra una tarea por pestaña de periodo (paridad <c>TareaCrm.enPeriodo</c>).
    /// "eliminadas" es exclusivo: mira lo borrado; el resto solo ve tareas vigentes.</summary>
    public static bool EnPeriodo(TareaCrm t, string periodo, DateTime ahora)
    {
        if (periodo == "eliminadas") return t.Eliminada;
        if (t.Eliminada) return false;
        var hoy = ahora.Date;
        // Monday-based week start. DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the number of
        // days back to Monday. A Sunday goes back 6 days, a Monday 0, and a Wednesday (3) goes
        // back 2.
        var inicioSemana = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)); // lunes
        var finSemana = inicioSemana.AddDays(6);
        return periodo switch
        {
            "hoy" => t.Vencimiento is { } v1 && v1.Date == hoy,
            "semana" => t.Estado == "pendiente" && t.Vencimiento is { } v2 && ((v2.Date >= inicioSemana && v2.Date <= finSemana) || v2 < ahora),
            "vencidas" => t.Estado == "pendiente" && t.Vencimiento is { } v3 && v3 < ahora,
            "completadas" => t.Completada,
            _ => true, // "todas"
        };
    }

    /// <summary>¿El usuario dado está entre los asignados (sin distinguir mayúsculas)?
    /// Paridad 1:1 con TareaCrm.asignadaA en TareasModels.swift.</summary>
    public static bool AsignadaA(TareaCrm t, string usuario)
        => t.Asignados.Any(a => string.Equals(a, usuario.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Conteo por pestaña. Una tarea puede contarse en varias pestañas
    /// (ej. "todas" + "hoy"), igual que en el Mac.</summary>
    public static Dictionary<string, int> Contar(IEnumerable<TareaCrm> tareas, DateTime ahora)
    {
        // The input is materialised once, because it is enumerated again for each of the six
        // periods.
        var lista = tareas as IList<TareaCrm> ?? tareas.ToList();
        // Every entry of Periodos gets a key, with 0 when nothing matches.
        return Periodos.ToDictionary(p => p, p => lista.Count(t => EnPeriodo(t, p, ahora)));
    }

    // ─── escritura ──────────────────────────────────────────────────────────
    /// <returns>(id creado &gt; 0 o 0 si error, mensaje de error o null) – paridad TareasService.crearTarea</returns>
    public static (long Id, string? Error) Crear(long? clienteId, string tipo, string titulo, string descripcion, DateTime? vencimiento, string asignado, string prioridad, string? leadSnapshot = null, long? actividadOrigenId = null)
    {
        var cleanTitulo = (titulo ?? "").Trim();
        // A snapshot only counts as a lead when it is a JSON object with a non-empty string
        // "nombre". Anything else is dropped and stored as NULL.
        var lead = string.IsNullOrWhiteSpace(leadSnapshot) || NombreLead(leadSnapshot!).Length == 0 ? null : leadSnapshot!.Trim();
        // A clienteId of 0 or less is treated as no client, and it is also stored as NULL below.
        if ((clienteId is null or <= 0 && lead is null) || cleanTitulo.Length == 0 || vencimiento is null)
            return (0, "Faltan campos obligatorios (cliente o lead, título, fecha)");
        // The priority check is case-sensitive, so "Alta" or an unknown value falls back to
        // "media".
        var cleanPrioridad = Prioridades.Contains(prioridad ?? "") ? prioridad! : "media";
        // An empty tipo becomes lowercase "otro", which differs from the "Otro" placeholder
        // returned by NombresTipos.
        var cleanTipo = string.IsNullOrWhiteSpace(tipo) ? "otro" : tipo.Trim();
        var cleanDesc = (descripcion ?? "").Trim();
        var cleanAsignado = (asignado ?? "").Trim();
        using var cn = Db.Open();
        Db.Execute(cn, @"INSERT INTO clientes_tareas (cliente_id, lead_snapshot, tipo, titulo, descripcion, fecha_vencimiento,
                                                      usuario_asignado, usuario_creador, actividad_origen_id, prioridad)
                         VALUES ($cid, $lead, $tipo, $tit, $desc, $fv, $asig, $cre, $origen, $pri)",
            ("$cid", clienteId is > 0 ? clienteId : null),
            ("$lead", lead),
            ("$tipo", cleanTipo),
            ("$tit", cleanTitulo),
            ("$desc", cleanDesc.Length > 0 ? cleanDesc : null),
            ("$fv", Sql(vencimiento.Value)),
            ("$asig", cleanAsignado.Length > 0 ? cleanAsignado : null),
            ("$cre", Session.Usuario.Length > 0 ? Session.Usuario : null),
            ("$origen", actividadOrigenId),
            ("$pri", cleanPrioridad));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Paridad con TareasService.actualizarTarea: cliente_id no se modifica al actualizar.</summary>
    public static string? Actualizar(long id, string titulo, string descripcion, string tipo, DateTime? vencimiento, string asignado, string prioridad)
    {
        if (id <= 0) return "ID inválido";
        var cleanTitulo = (titulo ?? "").Trim();
        if (cleanTitulo.Length == 0) return "El título es obligatorio";
        if (vencimiento is null) return "El vencimiento es obligatorio";
        var cleanPrioridad = Prioridades.Contains(prioridad ?? "") ? prioridad! : "media";
        using var cn = Db.Open();
        // Unlike Crear, an empty descripcion or asignado is stored here as "" rather than NULL.
        // cliente_id and lead_snapshot are never touched.
        return Db.Execute(cn, @"UPDATE clientes_tareas SET titulo = $tit, descripcion = $desc, tipo = $tipo,
                                        fecha_vencimiento = $fv, usuario_asignado = $asig, prioridad = $pri
                                  WHERE id = $id AND borrado = 0",
            ("$tit", cleanTitulo), ("$desc", (descripcion ?? "").Trim()),
            ("$tipo", string.IsNullOrWhiteSpace(tipo) ? "otro" : tipo.Trim()),
            ("$fv", Sql(vencimiento.Value)), ("$asig", (asignado ?? "").Trim()),
            ("$pri", cleanPrioridad), ("$id", id)) == 0
            ? "La tarea ya no existe"
            : null;
    }

    /// <summary>completada_at: al completar pone la marca; al reabrir queda NULL; al cancelar
    /// conserva la marca si ya existe (paridad Mac TareasService.cambiarEstado).</summary>
    public static string? CambiarEstado(long id, string estado)
    {
        if (id <= 0) return "ID inválido";
        if (!Estados.Contains(estado)) return "Estado inválido";
        using var cn = Db.Open();
        // The current estado is read before the transaction starts. It is only used to decide
        // whether a history comment is written, and a missing or borrado row stops the change
        // before anything is written.
        var actual = Db.Scalar<string?>(cn, "SELECT estado FROM clientes_tareas WHERE id = $id AND borrado = 0", ("$id", id));
        if (actual is null) return "La tarea ya no existe";
        using var tx = cn.BeginTransaction();
        // The completada_at value is spliced into the SQL text, but it can only be one of these
        // three fixed fragments, and estado was already checked against Estados. With "cancelada"
        // the column is assigned to itself, so an existing timestamp survives.
        var completadaAt = estado switch { "completada" => "datetime('now','localtime')", "pendiente" => "NULL", _ => "completada_at" };
        Db.Execute(cn, $"UPDATE clientes_tareas SET estado = $e, completada_at = {completadaAt} WHERE id = $id",
            ("$e", estado), ("$id", id));
        if (estado != actual) // mensaje de historial solo en cambio real de estado
        {
            var detalle = estado switch { "pendiente" => "Pendiente", "completada" => "Completada", _ => "Cancelada" };
            Db.Execute(cn, "INSERT INTO tareas_comentarios (tarea_id, usuario, mensaje) VALUES ($t, $u, $m)",
                ("$t", id), ("$u", UsuarioActual), ("$m", $"📋 Cambió el estado a {detalle}"));
        }
        tx.Commit();
        return null;
    }

    public static string? Eliminar(long id) => Marcar(id, "deleted_at = datetime('now','localtime')");
    public static string? Restaurar(long id) => Marcar(id, "deleted_at = NULL");
    private static string? Marcar(long id, string set)
    {
        if (id <= 0) return "ID inválido";
        using var cn = Db.Open();
        // set is spliced into the SQL text, but it only ever comes from the two fixed fragments in
        // Eliminar and Restaurar. This is the recycle-bin mark (deleted_at), not borrado.
        return Db.Execute(cn, $"UPDATE clientes_tareas SET {set} WHERE id = $id AND borrado = 0", ("$id", id)) == 0
            ? "La tarea ya no existe"
            : null;
    }

    /// <summary>Ordena las carpetas (tareas_tipos.orden) según <paramref name="nombres"/>, el orden
    /// visual de las carpetas visibles: «General» queda en 0 y las demás 1, 2, 3…; las inactivas
    /// que no están en la lista reciben números a continuación, conservando su orden.</summary>
    /// <returns>Error, o <c>null</c> si quedó guardado.</returns>
    public static string? OrdenarTipos(IReadOnlyList<string> nombres)
    {
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            var n = 0;
            foreach (var nombre in nombres)
                Db.Execute(cn, "UPDATE tareas_tipos SET orden = $o WHERE nombre = $n AND borrado = 0 AND IFNULL(orden, -1) <> $o",
                    ("$o", EsGeneral(nombre) ? 0L : ++n), ("$n", nombre));
            // Inactive folders continue right after the last visible number. With three
            // non-General names n ends at 3, so inactive folders get 4, 5, 6… in their current
            // order.
            var fin = n + 1;
            // nombres.Contains uses the default case-sensitive string comparison, so an inactive
            // folder listed with different casing is renumbered here as well.
            foreach (var i in TiposSinAsegurar(cn, soloActivos: false).Where(t => !t.Activo && !nombres.Contains(t.Nombre)))
                Db.Execute(cn, "UPDATE tareas_tipos SET orden = $o WHERE id = $id AND IFNULL(orden, -1) <> $o",
                    ("$o", (long)fin++), ("$id", i.Id));
            tx.Commit();
            return null;
        }
        catch (Exception e) { return "No se pudo guardar el orden: " + e.Message; }
    }

    // ─── carpetas del CRM (paridad Mac: eliminación real) ──────────────────────

    /// <summary>La carpeta «General» es fija: siempre la primera, nunca editable ni borrable.
    /// Comparación sin mayúsculas y sin espacios sobrantes.</summary>
    public static bool EsGeneral(string? nombre)
        => string.Equals((nombre ?? "").Trim(), TipoGeneral, StringComparison.OrdinalIgnoreCase);

    /// <summary>Deja la base lista para «General»: activa y la PRIMERA carpeta. Si no existe,
    /// recicla la carpeta «Varios» renombrándola (y pasa sus tareas a «General»); si tampoco
    /// existe, la crea.</summary>
    public static void AsegurarGeneral(SqliteConnection cn)
    {
        var gen = Db.Query(cn, "SELECT id, activo, orden FROM tareas_tipos WHERE nombre = $g COLLATE NOCASE AND borrado = 0 LIMIT 1",
            ("$g", TipoGeneral));
        if (gen.Count > 0)
        {
            // A NULL activo is treated as 1 and a NULL orden as 0, so NULLs alone never trigger
            // the update.
            if ((LN(gen[0]["activo"]) ?? 1) != 1 || (LN(gen[0]["orden"]) ?? 0) != 0)
                Db.Execute(cn, "UPDATE tareas_tipos SET activo = 1, orden = 0 WHERE id = $id", ("$id", LN(gen[0]["id"]) ?? 0));
            return;
        }
        // The rename and the move of the 'Varios' tasks commit together, so tasks never point at a
        // folder name that no longer exists.
        using var tx = cn.BeginTransaction();
        // This lookup matches 'Varios' with the column's own collation, not NOCASE, unlike the
        // «General» lookup above.
        var detenida = Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM tareas_tipos WHERE nombre = 'Varios' AND borrado = 0 LIMIT 1), 0)");
        if (detenida > 0)
        {
            Db.Execute(cn, "UPDATE tareas_tipos SET nombre = $g, activo = 1, orden = 0 WHERE id = $id", ("$g", TipoGeneral), ("$id", detenida));
            // Only non-borrado tasks with the exact tipo 'Varios' are moved. Tasks already in the
            // recycle bin (deleted_at set, borrado = 0) are moved too.
            Db.Execute(cn, "UPDATE clientes_tareas SET tipo = $g WHERE tipo = 'Varios' AND borrado = 0", ("$g", TipoGeneral));
        }
        else
        {
            Db.Execute(cn, "INSERT INTO tareas_tipos (nombre, icono, color, orden, activo) VALUES ($g, 'folder.fill', 'gray', 0, 1)",
                ("$g", TipoGeneral));
        }
        tx.Commit();
    }

    /// <summary>Elimina la carpeta y deja cada una de sus tareas en «General». Borrado lógico:
    /// no se pierde ni el historial ni los comentarios. Devuelve cuántas tareas reubicó.</summary>
    public static (int Reubicadas, string? Error) EliminarTipo(long id)
    {
        if (id <= 0) return (0, "ID inválido");
        using var cn = Db.Open();
        var nombre = Db.Scalar<string?>(cn, "SELECT nombre FROM tareas_tipos WHERE id = $id AND borrado = 0", ("$id", id));
        if (nombre is null) return (0, "La lista ya no existe");
        // «General» is compared trimmed and case-insensitively, so " general " is protected as
        // well.
        if (EsGeneral(nombre)) return (0, "La carpeta General no se puede eliminar");
        // «General» tiene que existir antes de reubicar las tareas en ella.
        AsegurarGeneral(cn);
        using var tx = cn.BeginTransaction();
        var n = Db.Execute(cn, "UPDATE clientes_tareas SET tipo = $g WHERE tipo = $t AND borrado = 0",
            ("$g", TipoGeneral), ("$t", nombre));
        // The folder row is kept with borrado = 1 and activo = 0. Its tasks have already been
        // moved to «General» in the same transaction.
        Db.Execute(cn, "UPDATE tareas_tipos SET borrado = 1, activo = 0 WHERE id = $id", ("$id", id));
        tx.Commit();
        return (n, null);
    }

    /// <summary>Avisa cuántas tareas va a mover una eliminación (para el texto del diálogo).</summary>
    public static int TareasDeTipo(string nombre)
    {
        using var cn = Db.Open();
        return (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM clientes_tareas WHERE tipo = $t AND borrado = 0", ("$t", nombre));
    }

    // ─── catálogo de tipos de tarea (tareas_tipos) ───
    public static List<TipoTarea> Tipos(SqliteConnection cn, bool soloActivos = true)
    {
        try { AsegurarGeneral(cn); }  // todo camino que lea el catálogo garantiza «General»
        catch { /* base de solo lectura o sin tareas_tipos: se lee como está */ }
        return TiposSinAsegurar(cn, soloActivos);
    }
    /// <summary>Lectura pura del catálogo, sin asegurar «General».</summary>
    private static List<TipoTarea> TiposSinAsegurar(SqliteConnection cn, bool soloActivos) => Db.Query(cn,
        $@"SELECT id, nombre, icono, color, activo, orden FROM tareas_tipos
                         WHERE borrado = 0 {(soloActivos ? "AND activo = 1" : "")}
                         ORDER BY {(soloActivos ? "" : "activo DESC, ")}orden ASC, nombre COLLATE NOCASE ASC")
        .Select(r => new TipoTarea(LN(r["id"]) ?? 0, S(r["nombre"]), S(r["icono"]), S(r["color"]), (LN(r["activo"]) ?? 1) == 1, LN(r["orden"]) ?? 0)).ToList();
    /// <summary>Solo los NOMBRES de los tipos activos, ordenados por orden/nombre — para poblar el
    /// selector de tipo. Si el catálogo no trae nada devuelve "Otro", igual que el Mac.</summary>
    public static List<string> NombresTipos(SqliteConnection cn)
    {
        // Tipos has already tried to ensure «General», so "Otro" is only returned when that failed
        // and no active folder was read.
        var lista = Tipos(cn).Select(t => t.Nombre).ToList();
        return lista.Count > 0 ? lista : new List<string> { "Otro" };
    }

    /// <summary>
    /// Only the stored name is trimmed in SQL, so callers must pass an already trimmed name.
    /// SQLite's built-in lower() folds ASCII letters only, so accented capitals are compared as-is.
    /// </summary>
    private static bool NombreTomado(SqliteConnection cn, string nombre, long excepto)
        => Db.Scalar<long>(cn, "SELECT COUNT(*) FROM tareas_tipos WHERE borrado = 0 AND id <> $id AND lower(trim(nombre)) = lower($n)",
            ("$id", excepto), ("$n", nombre)) > 0;

    /// <returns>(id creado o 0, error o null) – si el nombre ya existe devuelve error (no duplica).</returns>
    public static (long Id, string? Error) CrearTipo(string nombre, string icono, string color)
    {
        var n = (nombre ?? "").Trim();
        if (n.Length == 0) return (0, "Nombre requerido");
        using var cn = Db.Open();
        if (NombreTomado(cn, n, 0)) return (0, "Ya existe un tipo de tarea con ese nombre");
        // The new folder goes last: MAX(orden) + 1, or 1 on an empty catalogue, which leaves 0 for
        // «General».
        var siguiente = Db.Scalar<long>(cn, "SELECT COALESCE(MAX(orden),0) FROM tareas_tipos WHERE borrado = 0") + 1;
        Db.Execute(cn, "INSERT INTO tareas_tipos (nombre, icono, color, orden) VALUES ($n, $i, $c, $o)",
            ("$n", n), ("$i", string.IsNullOrWhiteSpace(icono) ? "checklist" : icono.Trim()),
            ("$c", string.IsNullOrWhiteSpace(color) ? "blue" : color.Trim()), ("$o", siguiente));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>orden null = no tocar; renombrar uno renombra también en las tareas que lo
    /// usan (paridad TareasService.actualizarTipoTarea).</summary>
    public static string? ActualizarTipo(long id, string nombre, string icono, string color, long? orden = null)
    {
        if (id <= 0) return "ID inválido";
        var n = (nombre ?? "").Trim();
        if (n.Length == 0) return "Nombre requerido";
        using var cn = Db.Open();
        var viejo = Db.Scalar<string?>(cn, "SELECT nombre FROM tareas_tipos WHERE id = $id AND borrado = 0", ("$id", id));
        if (viejo is null) return "El tipo de tarea ya no existe";
        // The row being edited is excluded, so changing only the case or spacing of its own name
        // is allowed.
        if (NombreTomado(cn, n, id)) return "Ya existe un tipo de tarea con ese nombre";
        // «General» es fijo: no se puede renombrar ni reutilizar su nombre en otra carpeta.
        if (EsGeneral(viejo) && !EsGeneral(n)) return "No se puede renombrar la carpeta General";
        if (EsGeneral(n) && !EsGeneral(viejo)) return "«General» es la carpeta fija: elige otro nombre";
        using var tx = cn.BeginTransaction();
        // This is an ordinal comparison, so a case-only rename also rewrites tipo on the tasks.
        // Tasks must be renamed in the same transaction as the folder or they would keep pointing
        // at the old name.
        if (viejo != n)
            Db.Execute(cn, "UPDATE clientes_tareas SET tipo = $nuevo WHERE tipo = $viejo AND borrado = 0",
                ("$nuevo", n), ("$viejo", viejo));
        // An empty icono or color keeps the stored value. A null orden becomes a NULL parameter,
        // and COALESCE then keeps the current orden.
        Db.Execute(cn, @"UPDATE tareas_tipos SET nombre = $n, icono = CASE WHEN $i = '' THEN icono ELSE $i END,
                                color = CASE WHEN $c = '' THEN color ELSE $c END, orden = COALESCE($o, orden)
                          WHERE id = $id",
            ("$n", n), ("$i", (icono ?? "").Trim()), ("$c", (color ?? "").Trim()), ("$o", orden), ("$id", id));
        tx.Commit();
        return null;
    }

    /// <summary>Desactiva una carpeta: mueve sus tareas a «General» y la deja apagada.
    /// La fila queda viva (borrado=0, activo=0) y se puede reactivar.</summary>
    /// <returns>Error, o <c>null</c> si quedó apagada.</returns>
    public static string? DesactivarTipo(long id)
    {
        if (id <= 0) return "ID inválido";
        using var cn = Db.Open();
        var nombre = Db.Scalar<string?>(cn, "SELECT nombre FROM tareas_tipos WHERE id = $id AND borrado = 0", ("$id", id));
        if (nombre is null) return "El tipo de tarea ya no existe";
        if (EsGeneral(nombre)) return "No se puede desactivar la carpeta General";
        // Same ordering as in EliminarTipo: «General» must exist, outside this transaction, before
        // tasks are moved into it.
        AsegurarGeneral(cn);
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "UPDATE clientes_tareas SET tipo = $g WHERE tipo = $t AND borrado = 0", ("$g", TipoGeneral), ("$t", nombre));
        Db.Execute(cn, "UPDATE tareas_tipos SET activo = 0 WHERE id = $id", ("$id", id));
        tx.Commit();
        return null;
    }

    /// <summary>Reactiva una carpeta apagada. Las tareas que ya se migraron a General se quedan ahí.</summary>
    /// <returns>Error, o <c>null</c> si quedó activa.</returns>
    public static string? ActivarTipo(long id)
    {
        if (id <= 0) return "ID inválido";
        using var cn = Db.Open();
        // A borrado folder cannot be reactivated. Tasks moved to «General» on deactivation stay
        // there.
        return Db.Execute(cn, "UPDATE tareas_tipos SET activo = 1 WHERE id = $id AND borrado = 0", ("$id", id)) == 0
            ? "El tipo de tarea ya no existe"
            : null;
    }

    /// <summary>Resuelve un color guardado como texto (clave SwiftUI del Mac o ya en hex) al
    /// hex #RRGGBB para pintarlo; cae al azul `#0A84FF` si no calza nada.</summary>
    public static string HexColor(string? color)
    {
        var c = (color ?? "").Trim();
        // A value that looks like #RGB or #RRGGBB is returned unchanged, without a catalogue
        // lookup.
        if (c.StartsWith('#') && (c.Length == 7 || c.Length == 4)) return c;
        // When nothing matches, FirstOrDefault on a tuple array yields the default tuple, whose
        // Hex is null, and the blue fallback is used. "grey" is accepted as a spelling of "gray".
        return Colores.FirstOrDefault(x => string.Equals(x.Clave, c, StringComparison.OrdinalIgnoreCase)
            || (c.Equals("grey", StringComparison.OrdinalIgnoreCase) && x.Clave == "gray")).Hex is { } hex ? hex : "#0A84FF";
    }
    /// <summary>Nombre SF Symbol de tareas_tipos.icono → recurso de icono del Desktop.</summary>
    public static string RecursoIcono(string? sf)
    {
        var s = (sf ?? "").Trim();
        // Synonyms are first turned into the canonical SF names listed in Iconos. Both lookups
        // ignore case.
        if (SinonimosSf.TryGetValue(s, out var canon)) s = canon;
        // An unknown name gives the default tuple with a null Recurso, so the tag icon is shown.
        return Iconos.FirstOrDefault(i => string.Equals(i.Sf, s, StringComparison.OrdinalIgnoreCase)).Recurso ?? "IconEtiquetas";
    }

    // ─── comentarios ────────────────────────────────────────────────────────
    public static List<ComentarioTarea> Comentarios(SqliteConnection cn, long tareaId) => Db.Query(cn,
        @"SELECT id, tarea_id, usuario, mensaje, created_at FROM tareas_comentarios
                        WHERE tarea_id = $t AND borrado = 0 ORDER BY created_at ASC, id ASC", ("$t", tareaId))
        .Select(r => new ComentarioTarea(LN(r["id"]) ?? 0, LN(r["tarea_id"]) ?? 0, S(r["usuario"]), S(r["mensaje"]), LeerFecha(r["created_at"]))).ToList();

    public static (long Id, string? Error) AgregarComentario(long tareaId, string mensaje)
    {
        var m = (mensaje ?? "").Trim();
        if (tareaId <= 0 || m.Length == 0) return (0, "Faltan datos");
        using var cn = Db.Open();
        // A comment is only added to a task that is not borrado. Tasks in the recycle bin still
        // accept comments.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM clientes_tareas WHERE id = $t AND borrado = 0", ("$t", tareaId)) == 0)
            return (0, "La tarea ya no existe");
        Db.Execute(cn, "INSERT INTO tareas_comentarios (tarea_id, usuario, mensaje) VALUES ($t, $u, $m)",
            ("$t", tareaId), ("$u", UsuarioActual), ("$m", m));
        return (Db.LastInsertId(cn), null);
    }

    // ─── adjuntos (BLOB en la fila, paridad TareasAdjuntosService) ───────────
    /// <summary>Mapea la extensión del archivo al MIME que se guarda en `tareas_adjuntos.mime_type`
    /// (paridad TareasAdjuntosService.mimeDeExtension).</summary>
    private static string MimeDeExtension(string ext) => ext switch
    {
        "pdf" => "application/pdf",
        "jpg" or "jpeg" => "image/jpeg",
        "png" => "image/png",
        "gif" => "image/gif",
        "heic" => "image/heic",
        "webp" => "image/webp",
        "doc" => "application/msword",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "xls" => "application/vnd.ms-excel",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "ppt" => "application/vnd.ms-powerpoint",
        "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        "txt" => "text/plain",
        "csv" => "text/csv",
        "zip" => "application/zip",
        "rar" => "application/vnd.rar",
        _ => "application/octet-stream",
    };
    /// <summary>Bytes → MB redondeado a 1 decimal, con la cultura es-CL (coma decimal, paridad con Mac).</summary>
    private static string Mb(long bytes) => Math.Round(bytes / 1048576.0, 1).ToString("0.#", CultureInfo.GetCultureInfo("es-CL"));
    /// <summary>Etiqueta 'X KB'/'X MB' del adjunto (paridad TareasComentariosView.swift):
    /// KB si aún no cruza 1 MB, en cualquier otro caso MB redondeado a 1 decimal.</summary>
    public static string Tamano(long bytes) => bytes < 1048576L
        ? $"{Math.Max(1, Math.Round(bytes / 1024.0))} KB"
        : $"{Mb(bytes)} MB";

    public static List<AdjuntoTarea> Adjuntos(SqliteConnection cn, long tareaId) => Db.Query(cn,
        @"SELECT id, tarea_id, filename, original_name, mime_type, size_bytes, created_at FROM tareas_adjuntos
                        WHERE tarea_id = $t AND borrado = 0 ORDER BY created_at ASC, id ASC", ("$t", tareaId))
        .Select(r => new AdjuntoTarea(LN(r["id"]) ?? 0, LN(r["tarea_id"]) ?? 0, S(r["filename"]), S(r["original_name"]),
            S(r["mime_type"]), LN(r["size_bytes"]) ?? 0, LeerFecha(r["created_at"]))).ToList();

    public static string? GuardarAdjunto(long tareaId, string ruta)
    {
        byte[] contenido;
        try
        {
            var fi = new FileInfo(ruta);
            if (!fi.Exists) return "Archivo no recibido";
            // The size is checked on disk before reading, so an oversized file is never loaded
            // into memory.
            if (fi.Length > TopeArchivoBytes)
                return $"El archivo pesa {Mb(fi.Length)} MB; el máximo por archivo es {TopeArchivoBytes / 1048576} MB.";
            contenido = File.ReadAllBytes(ruta);
        }
        catch (Exception e) { return "No se pudo leer el archivo: " + e.Message; }
        return GuardarAdjunto(tareaId, Path.GetFileName(ruta), contenido);
    }

    public static string? GuardarAdjunto(long tareaId, string nombreArchivo, byte[]? datos)
    {
        if (tareaId <= 0) return "tarea_id inválido";
        var original = Path.GetFileName((nombreArchivo ?? "").Trim());
        if (datos is null || original.Length == 0) return "Archivo no recibido";
        if (datos.Length == 0) return "El archivo está vacío.";
        try
        {
            using var cn = Db.Open();
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM clientes_tareas WHERE id = $t AND borrado = 0", ("$t", tareaId)) == 0)
                return "La tarea ya no existe";
            // The quota counts only live attachments. Reaching exactly 20 MB (20971520 bytes) is
            // allowed; one byte more is rejected.
            var usado = Db.Scalar<long>(cn, "SELECT COALESCE(SUM(size_bytes),0) FROM tareas_adjuntos WHERE tarea_id = $t AND borrado = 0", ("$t", tareaId));
            if (usado + datos.Length > TopeTareaBytes)
                return $"Límite de 20MB por tarea excedido ({Mb(usado)}MB usados + {Mb(datos.Length)}MB nuevo)";
            // The extension is lowercased only for the whitelist and MIME lookup. The stored
            // filename keeps the original casing.
            var ext = Path.GetExtension(original).TrimStart('.').ToLowerInvariant();
            if (!ExtensionesPermitidas.Contains(ext))
                return "Extensión no permitida: ." + ext;
            // The per-file limit is checked again here because the byte[] overload can be called
            // directly without the file check.
            if (datos.Length > TopeArchivoBytes)
                return $"El archivo pesa {Mb(datos.Length)} MB; el máximo por archivo es {TopeArchivoBytes / 1048576} MB.";
            // The stored name is tarea_<id>_ plus the first 13 of the 32 hex characters of a new
            // Guid, then the extension.
            var filename = "tarea_" + tareaId.ToString(CultureInfo.InvariantCulture) + "_"
                           + Guid.NewGuid().ToString("N")[..13] + "." + Path.GetExtension(original).TrimStart('.');
            // The attachment row and its history comment commit together, or neither is kept.
            using var tx = cn.BeginTransaction();
            Db.Execute(cn, @"INSERT INTO tareas_adjuntos (tarea_id, filename, original_name, mime_type, size_bytes, contenido)
                             VALUES ($t, $f, $o, $m, $s, $c)",
                ("$t", tareaId), ("$f", filename), ("$o", original), ("$m", MimeDeExtension(ext)), ("$s", (long)datos.Length), ("$c", datos));
            Db.Execute(cn, "INSERT INTO tareas_comentarios (tarea_id, usuario, mensaje) VALUES ($t, $u, $m)",
                ("$t", tareaId), ("$u", UsuarioActual), ("$m", "📎 Adjuntó archivo: " + original)); // queda en el historial de la tarea
            tx.Commit();
            return null;
        }
        catch (Exception e) { Bitacora.Escribir("CrmTareas.GuardarAdjunto", e); return "Error BD: " + e.Message; }
    }

    public static (string? Ruta, string? Error) DescargarAdjunto(long adjuntoId)
    {
        try
        {
            using var cn = Db.Open();
            var rows = Db.Query(cn, @"SELECT original_name, CAST(contenido AS BLOB) AS contenido FROM tareas_adjuntos
                                    WHERE id = $id AND borrado = 0", ("$id", adjuntoId));
            if (rows.Count == 0) return (null, "El archivo ya no existe.");
            // A row that exists but has NULL or empty content is reported as stored elsewhere
            // rather than as missing.
            if (rows[0]["contenido"] is not byte[] datos || datos.Length == 0)
                return (null, "Este adjunto no tiene su archivo en este equipo (se subió en Gescom web o en otro equipo).");
            var nombre = Path.GetFileName(S(rows[0]["original_name"]).Trim());
            var ext = Path.GetExtension(nombre);
            var baseNombre = Path.GetFileNameWithoutExtension(nombre);
            if (baseNombre.Length == 0) baseNombre = "adjunto";
            // ".bin" is used when the original name has no extension. An empty base name becomes
            // "adjunto".
            var ruta = Carpetas.RutaLibre(baseNombre, ext.Length > 0 ? ext : ".bin");
            File.WriteAllBytes(ruta, datos);
            return (ruta, null);
        }
        catch (Exception e)
        {
            Bitacora.Escribir("CrmTareas.DescargarAdjunto", e);
            return (null, "No se pudo guardar el archivo: " + e.Message);
        }
    }

    /// <summary>Error, o null si quedó borrado (también deja el comentario automático
    /// "🗑 Eliminó archivo" en el historial de la tarea).</summary>
    public static string? EliminarAdjunto(long adjuntoId)
    {
        if (adjuntoId <= 0) return "ID inválido";
        using var cn = Db.Open();
        var rows = Db.Query(cn, "SELECT tarea_id, original_name FROM tareas_adjuntos WHERE id = $id AND borrado = 0", ("$id", adjuntoId));
        if (rows.Count == 0) return "El archivo ya no existe.";
        using var tx = cn.BeginTransaction();
        // The row is kept with borrado = 1, but its content is cleared, so the file cannot be
        // downloaded again.
        Db.Execute(cn, "UPDATE tareas_adjuntos SET borrado = 1, contenido = NULL WHERE id = $id", ("$id", adjuntoId));
        var nombre = S(rows[0]["original_name"]);
        Db.Execute(cn, "INSERT INTO tareas_comentarios (tarea_id, usuario, mensaje) VALUES ($t, $u, $m)",
            ("$t", LN(rows[0]["tarea_id"])), ("$u", UsuarioActual), ("$m", "🗑️ Eliminó archivo: " + (nombre.Length > 0 ? nombre : "archivo")));
        tx.Commit();
        return null;
    }

    /// <summary>Papelera: borrado definitivo (borrado=1) de toda tarea eliminada, con sus comentarios
    /// y adjuntos (contenido→null).</summary>
    public static (int Borradas, string? Error) VaciarPapelera()
    {
        try
        {
            using var cn = Db.Open();
            // The ids are collected before the transaction, and the borrado = 0 guard below makes
            // a repeated id harmless.
            var ids = Db.Query(cn, "SELECT id FROM clientes_tareas WHERE borrado = 0 AND deleted_at IS NOT NULL")
                .Select(r => LN(r["id"]) ?? 0).Where(i => i > 0).ToList();
            using var tx = cn.BeginTransaction();
            foreach (var id in ids)
            {
                // Tasks, their comments and their attachments are all marked in the same
                // transaction, so a failure leaves the recycle bin untouched.
                Db.Execute(cn, "UPDATE clientes_tareas SET borrado = 1 WHERE id = $id AND borrado = 0", ("$id", id));
                Db.Execute(cn, "UPDATE tareas_comentarios SET borrado = 1 WHERE tarea_id = $id AND borrado = 0", ("$id", id));
                Db.Execute(cn, "UPDATE tareas_adjuntos SET borrado = 1, contenido = NULL WHERE tarea_id = $id AND borrado = 0", ("$id", id));
            }
            tx.Commit();
            return (ids.Count, null);
        }
        catch (Exception e) { return (0, "No se pudo vaciar: " + e.Message); }
    }

    /// <summary>Papelera: borrado definitivo (borrado=1 + contenido→null) de una tarea, sus comentarios y adjuntos.</summary>
    /// <returns>Error, o <c>null</c> si quedó borrada.</returns>
    public static string? EliminarPermanente(long id)
    {
        if (id <= 0) return "ID inválido";
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Only the task update decides the "ya no existe" answer. The comment and attachment
        // updates run and commit either way.
        var n = Db.Execute(cn, "UPDATE clientes_tareas SET borrado = 1 WHERE id = $id AND borrado = 0", ("$id", id));
        Db.Execute(cn, "UPDATE tareas_comentarios SET borrado = 1 WHERE tarea_id = $id AND borrado = 0", ("$id", id));
        Db.Execute(cn, "UPDATE tareas_adjuntos SET borrado = 1, contenido = NULL WHERE tarea_id = $id AND borrado = 0", ("$id", id));
        tx.Commit();
        return n == 0 ? "La tarea ya no existe" : null;
    }

    // ─── equipo ─────────────────────────────────────────────────────────────
    /// <summary>Usuarios activos para el selector de asignado; cae a todos si no hay activos
    /// (paridad TareasTeamService.cargarUsuarios). Descarta nombres vacíos.</summary>
    public static List<string> Usuarios(SqliteConnection cn)
    {
        // The ordered list falls back to all non-borrado users when none has estado 'Activo'.
        var rows = Db.Query(cn, "SELECT usuario FROM usuarios WHERE estado = 'Activo' AND borrado = 0 ORDER BY usuario COLLATE NOCASE");
        if (rows.Count == 0) rows = Db.Query(cn, "SELECT usuario FROM usuarios WHERE borrado = 0 ORDER BY usuario COLLATE NOCASE");
        return rows.Select(r => S(r["usuario"])).Where(u => u.Length > 0).ToList();
    }
}
