using System.Diagnostics;
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// Lectura y análisis de <c>auditoria_eventos</c> (migración m023):
/// panel de consulta filtrable, métricas de anulación, estadísticas por
/// vendedor y configuración del aviso de WhatsApp. Todo el cálculo de
/// correlación vive aquí; las vistas solo pintan.
public static partial class AuditoriaService
{
    /// <summary>
    /// Null becomes "". The callers below test for empty strings, never for null.
    /// </summary>
    private static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    private static long? L(object? v) => v == null ? null : Convert.ToInt64(v);

    /// datetime('now','localtime') de SQLite se guarda como texto
    /// ISO ("2026-06-19 14:30:00"), así que comparar fechas como cadenas
    /// es válido y rápido.
    private static DateTime Momento(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    // ──────────── Panel de consulta ────────────

    /// Condiciones WHERE comunes a consulta y paginación.
    /// Las fechas llegan como DateTime (del DatePicker) y el rango se
    /// aplica de inicio-de-día a fin-de-día inclusive.
    private static (string where, List<(string, object?)> p) FiltroFechas(DateTime? desde, DateTime? hasta,
                                                                          string alias = "")
    {
        // "1=1" lets every later filter be appended with a plain " AND ...".
        var w = " WHERE 1=1 ";
        var p = new List<(string, object?)>();
        if (desde.HasValue)
        {
            w += $" AND {alias}created_at >= $desde ";
            // The stored text is compared as a string, so a bare date would cut off that day.
            // Padding both ends with times makes the range inclusive: desde 2024-03-05 runs from
            // "2024-03-05 00:00:00" through hasta's "23:59:59".
            p.Add(("$desde", desde.Value.ToString("yyyy-MM-dd") + " 00:00:00"));
        }
        if (hasta.HasValue)
        {
            w += $" AND {alias}created_at <= $hasta ";
            p.Add(("$hasta", hasta.Value.ToString("yyyy-MM-dd") + " 23:59:59"));
        }
        return (w, p);
    }

    private const string Columnas =
        @"ae.id, ae.created_at, ae.usuario_id, ae.usuario_nombre,
                       ae.sucursal_id, ae.sucursal_nombre,
                       ae.modulo, ae.accion, ae.entidad, ae.entidad_id,
                       ae.referencia, ae.ip, ae.severidad, ae.datos_json,
                       IFNULL((SELECT u.usuario FROM usuarios u WHERE u.id = ae.usuario_id), '') AS login";

    /// <c>COUNT(*)</c> y la página en DOS consultas separadas: el LIMIT no
    /// afecta al total. El orden es descendente por fecha y id (los más
    /// recientes arriba), acotado además al rango de fechas pedido.
    public static (int total, List<EventoAuditoria> filas) Listar(DateTime? desde, DateTime? hasta,
        long usuarioId = 0, string modulo = "", string accion = "", string entidad = "",
        string q = "", int limit = 50, int offset = 0)
    {
        // The limit is kept between 1 and 500. A value of 0 becomes 50 and 900 becomes 500. It is
        // an int, so putting it directly into the SQL text cannot carry anything but digits.
        if (limit < 1) limit = 50; if (limit > 500) limit = 500;
        if (offset < 0) offset = 0;
        modulo = (modulo ?? "").Trim(); accion = (accion ?? "").Trim();
        entidad = (entidad ?? "").Trim(); q = (q ?? "").Trim();

        var (where, p) = FiltroFechas(desde, hasta, "ae.");
        if (usuarioId > 0)  { where += " AND ae.usuario_id = $uid ";  p.Add(("$uid", usuarioId)); }
        if (modulo.Length > 0)  { where += " AND ae.modulo = $mod ";  p.Add(("$mod", modulo)); }
        if (accion.Length > 0)  { where += " AND ae.accion = $acc ";  p.Add(("$acc", accion)); }
        if (entidad.Length > 0) { where += " AND ae.entidad = $ent "; p.Add(("$ent", entidad)); }
        // The same pattern is bound twice under two names, once for each LIKE.
        if (q.Length > 0) { where += " AND (ae.referencia LIKE $q1 OR ae.usuario_nombre LIKE $q2) "; p.Add(("$q1", "%" + q + "%")); p.Add(("$q2", "%" + q + "%")); }

        using var cn = Db.Open();
        // The count uses the same WHERE clause and parameters as the page query but has no LIMIT,
        // so the total is the full match count.
        int total = (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM auditoria_eventos ae " + where, p.ToArray());

        var r = Db.Query(cn, $@"
            SELECT {Columnas}
              FROM auditoria_eventos ae
              {where}
             ORDER BY ae.created_at DESC, ae.id DESC
             LIMIT {limit} OFFSET {offset}", p.ToArray());

        var filas = r.Select(x => new EventoAuditoria
        {
            Id = Convert.ToInt64(x["id"]),
            CreatedAt = S(x["created_at"]),
            UsuarioId = L(x["usuario_id"]),
            UsuarioNombre = S(x["usuario_nombre"]),
            SucursalId = L(x["sucursal_id"]),
            SucursalNombre = S(x["sucursal_nombre"]),
            Modulo = S(x["modulo"]), Accion = S(x["accion"]),
            Entidad = S(x["entidad"]), EntidadId = L(x["entidad_id"]),
            Referencia = S(x["referencia"]), Ip = S(x["ip"]),
            Severidad = S(x["severidad"]),
            Login = S(x["login"]),
            Motivo = Dato(S(x["datos_json"]), "motivo"),
            // Una anulación de venta devuelve el stock y un paso de pagado a debe pide revisar
            // el pago aunque datos_json no lo diga; lo que diga datos_json manda.
            ReabreCaja = Dato(S(x["datos_json"]), "reabre_caja") is "true" or "1",
            ReversaStock = Dato(S(x["datos_json"]), "reversa_stock") is { Length: > 0 } rs
                ? rs is "true" or "1" : S(x["modulo"]) == "ventas" && S(x["accion"]) is "anular" or "eliminar",
            ExigeRevisionPago = Dato(S(x["datos_json"]), "exige_revision_pago") is { Length: > 0 } rp
                ? rp is "true" or "1" : S(x["accion"]) == "pagado_a_debe",
        }).ToList();

        // The correlation covers only the rows of this page, not the whole filtered set.
        Correlacionar(cn, filas);
        return (total, filas);
    }

    /// Carritos vaciados/retirados: ¿se recrearon en ≤30 min?
    /// Se cruza el UsuarioId contra los EVENTOS REALES del usuario, no
    /// el texto del nombre: el snapshot puede estar vacío y rotar al
    /// reusarse un login.
    private static void Correlacionar(SqliteConnection cn, List<EventoAuditoria> filas)
    {
        var usuarios = filas.Where(f => f.UsuarioId > 0).Select(f => f.UsuarioId!.Value).Distinct().ToList();
        var creaPorUsuario = new Dictionary<long, List<(DateTime fecha, string mod, string acc)>>();
        if (usuarios.Count > 0)
        {
            // The window is widened by 60 minutes on each side so that the 30-minute search around
            // a row at the edge of the page still sees creations that fall outside the page. For
            // example, rows from 10:00 to 11:00 load that user's events from 09:00 to 12:00.
            DateTime min = filas.Min(f => Momento(f.CreatedAt)).AddMinutes(-60);
            DateTime max = filas.Max(f => Momento(f.CreatedAt)).AddMinutes(60);
            string mn = min.ToString("yyyy-MM-dd HH:mm:ss"), mx = max.ToString("yyyy-MM-dd HH:mm:ss");
            string inQ = string.Join(",", usuarios.Select((_, i) => "$u" + i));
            var pp = usuarios.Select((u, i) => ("$u" + i, (object?)u)).ToList();
            pp.Add(("$min", mn)); pp.Add(("$max", mx));
            var ev = Db.Query(cn, $@"
                SELECT created_at, usuario_id, modulo, accion
                  FROM auditoria_eventos
                 WHERE usuario_id IN ({inQ})
                   AND created_at BETWEEN $min AND $max", pp.ToArray());
            foreach (var x in ev)
            {
                long uid = Convert.ToInt64(x["usuario_id"]);
                if (!creaPorUsuario.TryGetValue(uid, out var l))
                    creaPorUsuario[uid] = l = new List<(DateTime, string, string)>();
                l.Add((Momento(S(x["created_at"])), S(x["modulo"]), S(x["accion"])));
            }
        }
        // 1800 seconds is 30 minutes on either side. A sale created 25 minutes before or after the
        // emptied cart counts as a recreation.
        static bool RecreadoCerca(List<(DateTime fecha, string mod, string acc)> lista, DateTime eventoMomento) =>
            lista.Any(x => x.mod == "ventas" && x.acc == "crear" && Math.Abs((eventoMomento - x.fecha).TotalSeconds) <= 1800);

        // Severidad base y severidad EFECTIVA (el score de sospecha): un
        // carrito vaciado sin venta en los 30 min de alrededor se sube a
        // "danger" (rojo) en pantalla; los demás casos quedan con el color
        // que tenían.
        var anuladasEnRango = new HashSet<long>(
            Db.Query(cn, "SELECT entidad_id FROM auditoria_eventos WHERE modulo='ventas' AND accion='anular' AND entidad_id IS NOT NULL").Select(r => Convert.ToInt64(r["entidad_id"])));
        foreach (var f in filas)
        {
            // The effective severity is reset to the stored severity first. The rules below only
            // raise it and never read a value left over from a previous pass.
            f.SeveridadEfectiva = f.Severidad;
            if (f.Modulo == "carrito" && (f.Accion == "vaciar" || f.Accion == "eliminar_linea"))
            {
                var t = Momento(f.CreatedAt);
                // A row with no UsuarioId, or whose user has no loaded events, never counts as
                // recreated, so it always ends up as "danger".
                bool recreo = f.UsuarioId is long u && creaPorUsuario.TryGetValue(u, out var lista) && RecreadoCerca(lista, t);
                if (!recreo)
                {
                    f.SeveridadEfectiva = "danger";
                    f.SospechaTexto = f.Accion == "vaciar" ? "Carrito vaciado sin venta en los 30 min de alrededor"
                                                           : "Línea quitada sin venta en los 30 min de alrededor";
                }
            }
            // Venta anulada después → también es sospechosa
            if (f.Modulo == "ventas" && f.Accion == "crear" && f.EntidadId is long veId && veId != 0 && anuladasEnRango.Contains(veId))
            {
                f.SeveridadEfectiva = "danger";
                f.SospechaTexto = "Venta creada y luego anulada";
            }
            // Anulaciones de venta sin contexto → amarillo (warning)
            if (f.Modulo == "ventas" && f.Accion == "anular" && f.SeveridadEfectiva == "info")
                f.SeveridadEfectiva = "warning";
        }
    }

    private record EvCorto(long Id, long Uid, string UsuarioNombre, string CreatedAt, DateTime Momento,
                           string Modulo, string Accion, long? EntidadId, string DatosJson);

    private static List<EvCorto> TodosDelRango(SqliteConnection cn, DateTime? desde, DateTime? hasta)
    {
        var (where, p) = FiltroFechas(desde, hasta);
        return Db.Query(cn, $@"
            SELECT id, usuario_id, usuario_nombre, created_at, modulo, accion, entidad_id, datos_json
              FROM auditoria_eventos
              {where}
             ORDER BY id", p.ToArray())
            .Select(r => new EvCorto(Convert.ToInt64(r["id"]),
                                     r["usuario_id"] == null ? 0 : Convert.ToInt64(r["usuario_id"]),
                                     S(r["usuario_nombre"]), S(r["created_at"]),
                                     Momento(S(r["created_at"])), S(r["modulo"]), S(r["accion"]),
                                     L(r["entidad_id"]), S(r["datos_json"]))).ToList();
    }

    /// Tarjetas del panel de consulta:
    ///   totalEventos        — eventos del rango
    ///   ventasAnuladas      — anulaciones y pasos de pagado a debe del rango
    ///   sospechosasVendedor — DISTINCT(usuario_id) con ≥1 evento en el rango
    ///   carritosPerdidos    — ventas creadas y luego anuladas, más vaciados
    ///                         SIN recreación en 30 min
    public static (int totalEventos, int ventasAnuladas, int sospechosasVendedor, int carritosPerdidos) Counts(DateTime? desde, DateTime? hasta)
    {
        using var cn = Db.Open();
        // Events arrive in id order, so the first event seen for each user is that user's oldest
        // by id.
        var todos = TodosDelRango(cn, desde, hasta);
        int anuladas = 0;
        var uids = new HashSet<long>();
        // Ventas anuladas por id: una venta creada y luego anulada también cuenta como perdida
        var anuladasSet = new HashSet<long>();
        var vaciados = new List<EvCorto>();
        var creados = new List<EvCorto>();
        var creacionPorUsuario = new Dictionary<long, List<DateTime>>();
        foreach (var ev in todos)
        {
            if (ev.Uid != 0) uids.Add(ev.Uid);
            // "pagado_a_debe" adds to the cancellations card but is not a cancellation id, so it
            // never marks a sale as lost.
            if (ev.Modulo == "ventas" && (ev.Accion == "anular" || ev.Accion == "pagado_a_debe"))
                anuladas++;
            if (ev.Modulo == "ventas" && ev.Accion == "anular" && ev.EntidadId is long veId2 && veId2 != 0)
                anuladasSet.Add(veId2);
            if (ev.Modulo == "ventas" && ev.Accion == "crear")
            {
                creados.Add(ev);
                if (!creacionPorUsuario.TryGetValue(ev.Uid, out var crl))
                    creacionPorUsuario[ev.Uid] = crl = new List<DateTime>();
                crl.Add(ev.Momento);
            }
            if (ev.Modulo == "carrito" && (ev.Accion == "vaciar" || ev.Accion == "eliminar_linea"))
            {
                vaciados.Add(ev);
            }
        }
        // The lost count is sales created in the range whose id was also cancelled in the range,
        // plus every emptied cart or removed line with no sale by the same user within 30 minutes.
        int perdidos = creados.Count(ev => ev.EntidadId is long veId && veId != 0 && anuladasSet.Contains(veId));
        foreach (var ev in vaciados)
        {
            bool recreado = creacionPorUsuario.TryGetValue(ev.Uid, out var lista)
                && lista.Any(t => Math.Abs((ev.Momento - t).TotalSeconds) <= 1800);
            if (!recreado) perdidos++;
        }
        return (todos.Count, anuladas, uids.Count, perdidos);
    }

    // ──────────── Estadísticas por vendedor ────────────

    /// Acepta number, string o boolean.
    private static double Numero(System.Text.Json.JsonElement e)
        => e.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => e.GetDouble(),
            System.Text.Json.JsonValueKind.String => double.TryParse(e.GetString(), System.Globalization.NumberStyles.Float,
                                                                     System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0,
            System.Text.Json.JsonValueKind.True => 1,
            _ => 0
        };
    /// Lo que interesa de datos_json de una venta auditada: el total (null si no viene o no se lee).
    private sealed record DatosVenta(double? Total);

    private static DatosVenta LeerDatos(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new DatosVenta(null);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("total", out var t)
                ? new DatosVenta(Numero(t)) : new DatosVenta(null);
        }
        catch (System.Text.Json.JsonException) { return new DatosVenta(null); }
    }

    /// Una clave de datos_json como texto ("" si no viene o no se lee); true/false quedan "true"/"false".
    private static string Dato(string? json, string clave)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty(clave, out var v)) return "";
            return v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString() ?? "",
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                System.Text.Json.JsonValueKind.Null => "",
                _ => v.GetRawText(),
            };
        }
        catch (System.Text.Json.JsonException) { return ""; }
    }

    /// Redondear a decimales sin depender de `Math.Round(v, n)`, que por
    /// defecto redondea "a lo banquero"; aquí el medio se aleja del cero.
    public static double Redondear(double v, int decimales)
        => Math.Round(v, decimales, MidpointRounding.AwayFromZero);

    /// 1 fila por usuario con TODOS sus eventos del rango:
    ///   - Eventos de ventas (crear / anular)
    ///   - Carritos vaciados / líneas eliminadas
    ///
    /// Sospecha = carritos destruidos sin venta en ±30 min, más ventas
    /// creadas y luego anuladas. Solo se cruza el estatus real (entidad_id
    /// de la venta anulada), NO el texto de una columna que se puede editar
    /// a mano.
    public static List<StatVendedor> StatsVendedores(DateTime? desde, DateTime? hasta)
    {
        using var cn = Db.Open();
        var av = TodosDelRango(cn, desde, hasta);
        // Set de ids de venta anulada (verdad del sistema, no de texto libre)
        var anuladasIds = new HashSet<long>(av.Where(ev => ev.Modulo == "ventas" && ev.Accion == "anular" && ev.EntidadId is not null && ev.EntidadId != 0).Select(ev => ev.EntidadId!.Value));

        var orden = new List<long>();
        var porUsuario = new Dictionary<long, List<EvCorto>>();
        foreach (var ev in av)
        {
            if (ev.Uid == 0) continue;
            // orden records each user at their first appearance. OrderByDescending is stable, so
            // users with equal scores keep that first-seen order.
            if (!porUsuario.TryGetValue(ev.Uid, out var l)) { porUsuario[ev.Uid] = l = new(); orden.Add(ev.Uid); }
            l.Add(ev);
        }

        var filas = new List<StatVendedor>();
        foreach (long uid in orden)
        {
            var eventos = porUsuario[uid];
            // The name comes from the user's earliest event. An empty name or "0" is replaced by
            // "user#" plus the id, for example "user#12".
            string nombre = eventos[0].UsuarioNombre;
            if (nombre.Length == 0 || nombre == "0") nombre = "user#" + uid;

            int creadas = 0, anuladasMias = 0, vaciados = 0, eliminadas = 0, peligro = 0;
            double vendido = 0;
            string? ultima = null;

            foreach (var ev in eventos)
            {
                // An ordinal comparison works because the stored timestamps are fixed-width ISO
                // text.
                if (ultima == null || string.CompareOrdinal(ev.CreatedAt, ultima) > 0) ultima = ev.CreatedAt;

                if (ev.Modulo == "ventas" && ev.Accion == "crear")
                {
                    creadas++;
                    // A creation whose data has no readable total still counts as a sale but adds
                    // nothing to the amount.
                    if (LeerDatos(ev.DatosJson).Total is double tot) vendido += tot;
                    // Venta creada pero luego anulada
                    if (ev.EntidadId is long veId && veId != 0 && anuladasIds.Contains(veId))
                        peligro++;
                }
                else if (ev.Modulo == "ventas" && ev.Accion == "anular") anuladasMias++;

                if (ev.Modulo == "carrito" && (ev.Accion == "vaciar" || ev.Accion == "eliminar_linea"))
                {
                    if (ev.Accion == "vaciar") vaciados++; else eliminadas++;
                    var tv = ev.Momento;
                    // The user's creations are filtered again for every emptied cart. This uses
                    // only events inside the loaded range.
                    var creaMias = porUsuario.TryGetValue(ev.Uid, out var mias)
                        ? mias.Where(v => v.Modulo == "ventas" && v.Accion == "crear") : Enumerable.Empty<EvCorto>();
                    bool recreo = creaMias.Any(v => Math.Abs((tv - v.Momento).TotalSeconds) <= 1800);
                    if (!recreo) peligro++;
                }
            }

            filas.Add(new StatVendedor
            {
                UsuarioId = uid, UsuarioNombre = nombre,
                VentasCreadas = creadas, MontoVendido = vendido,
                VentasAnuladas = anuladasMias, PctAnulacion = creadas > 0 ? Redondear(anuladasMias * 100.0 / Math.Max(creadas, 1), 1) : 0,
                CarritosVaciados = vaciados, LineasEliminadas = eliminadas,
                EventosSospechosos = peligro,
                UltimaActividad = ultima ?? "", TotalEventos = eventos.Count
            });
        }
        // The most suspicious sellers come first, and ties are broken by the number of sales
        // created.
        return filas.OrderByDescending(s => s.EventosSospechosos).ThenByDescending(s => s.VentasCreadas).ToList();
    }

    private static readonly HttpClient Http = new();

    /// Usuarios activos para el selector de filtro + módulos y tipos
    /// distintos para poblarlo sin tener una lista codificada fija
    /// (acepta módulos nuevos que se vayan añadiendo).
    public static (List<(long id, string nombre)> usuarios, List<string> modulos, List<string> acciones, List<string> entidades) Catalogos()
    {
        using var cn = Db.Open();
        var usuarios = Db.Query(cn, "SELECT id, usuario AS nombre FROM usuarios WHERE estado = 'Activo' ORDER BY usuario ASC")
                        .Select(r => (Convert.ToInt64(r["id"]), S(r["nombre"]))).ToList();
        var modulos = Db.Query(cn, "SELECT DISTINCT modulo FROM auditoria_eventos ORDER BY modulo").Select(r => S(r["modulo"])).ToList();
        var acciones = Db.Query(cn, "SELECT DISTINCT accion FROM auditoria_eventos ORDER BY accion").Select(r => S(r["accion"])).ToList();
        var entidades = Db.Query(cn, @"SELECT DISTINCT entidad FROM auditoria_eventos
                                        WHERE entidad IS NOT NULL AND entidad <> '' ORDER BY entidad")
                          .Select(r => S(r["entidad"])).ToList();
        return (usuarios, modulos, acciones, entidades);
    }

    // ──────────── Configuración de alertas WhatsApp ────────────

    public static Dictionary<string, string> ConfigLeer()
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT clave, valor FROM auditoria_config WHERE borrado = 0")
                 .GroupBy(r => S(r["clave"])).ToDictionary(g => g.Key, g => S(g.Last()["valor"]));
    }
    /// <summary>
    /// Keys of 6 characters or fewer are fully masked. "abcdefgh" is shown as "abc…fgh".
    /// </summary>
    public static string ApikeyPreview(string apikey) =>
        apikey.Length <= 6 ? "****" : apikey[..3] + "…" + apikey[^3..];

    public static void ConfigGuardar(string waPhone, string waApikey, bool alertasActivas)
    {
        using var cn = Db.Open();
        void Poner(string k, string v)
        {
            // An UPDATE is tried first and an INSERT is done only when no row changed. The UPDATE
            // also clears borrado, which brings a soft-deleted key back.
            if (Db.Execute(cn, "UPDATE auditoria_config SET valor = $v, borrado = 0,\n                                        updated_at = datetime('now','localtime') WHERE clave = $k",
                new[] { ("$k", (object?)k), ("$v", v) }) == 0)
                Db.Execute(cn, "INSERT INTO auditoria_config (clave, valor) VALUES ($k, $v)",
                    new[] { ("$k", (object?)k), ("$v", v) });
        }
        // Only digits are kept. "+1 (555) 010" is stored as "1555010".
        Poner("wa_phone", System.Text.RegularExpressions.Regex.Replace((waPhone ?? "").Trim(), "[^0-9]", ""));
        string apikey = (waApikey ?? "").Trim();
        // An empty key field keeps the stored apikey instead of erasing it.
        if (apikey.Length > 0) Poner("wa_apikey", apikey);
        Poner("alertas_activas", alertasActivas ? "1" : "0");
    }

    // ──────────── Alertas CallMeBot WhatsApp ────────────

    private static string UrlCallMeBot(string phone, string texto, string apikey)
        => "https://api.callmebot.com/whatsapp.php?phone=" + Uri.EscapeDataString(phone)
         + "&text=" + Uri.EscapeDataString(texto)
         + "&apikey=" + Uri.EscapeDataString(apikey);

    /// Envía el aviso. Fire-and-forget: NO AWAIT en el hilo de la venta.
    /// callmebot.com devuelve SIEMPRE HTTP 200, aunque la apikey esté mal o
    /// la cuenta esté pausada: el fallo va DENTRO del cuerpo ("apikey is
    /// invalid", "Your account is paused..."), no en el código HTTP.
    public static async Task NotificarWhatsapp(string titulo, string cuerpo)
    {
        try
        {
            var cfg = ConfigLeer();
            string phone = System.Text.RegularExpressions.Regex.Replace(cfg.GetValueOrDefault("wa_phone") ?? "", "[^0-9]", "");
            string apikey = (cfg.GetValueOrDefault("wa_apikey") ?? "").Trim();
            // Without both a phone and an apikey the alert is dropped silently.
            if (phone.Length == 0 || apikey.Length == 0) return;

            // The 3-second cap keeps a slow service from holding the call. The response status and
            // body are not read here.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)); // no colgar la venta
            using var resp = await Http.GetAsync(UrlCallMeBot(phone, "🚨 *" + titulo + "*\n" + cuerpo, apikey), cts.Token);
        }
        catch (Exception ex)
        {
            // Every failure, including the timeout, is logged and swallowed, so this Task never
            // faults.
            Bitacora.Escribir("AUDITORÍA WHATSAPP", ex);
        }
    }

    /// Dispara el aviso solo si las alertas están activas Y el evento es
    /// sospechoso (warning/danger). Llamado justo después del INSERT.
    public static void AlertarEvento(string modulo, string accion, string severidad,
                                     string usuario, string sucursal, string referencia)
    {
        // Severities other than these two return before the configuration is read.
        if (severidad != "warning" && severidad != "danger") return;
        try
        {
            var cfg = ConfigLeer();
            if (cfg.GetValueOrDefault("alertas_activas") != "1") return;
        }
        catch { return; }

        string icono = severidad == "danger" ? "🔴" : "🟡";
        string titulo = $"{icono} {modulo}/{accion}";
        string cuerpo = "Usuario: " + (usuario.Length > 0 ? usuario : "desconocido")
                      + (sucursal.Length > 0 ? " (" + sucursal + ")" : "")
                      + "\nRef: " + (referencia.Length > 0 ? referencia : "-")
                      + "\nHora: " + DateTime.Now.ToString("dd-MM-yyyy HH:mm");
        // The send is discarded and not awaited, so the INSERT path returns immediately. Because
        // the method catches everything, no exception is left unobserved.
        _ = Task.Run(() => NotificarWhatsapp(titulo, cuerpo));
    }

    /// Envía un aviso de prueba ahora mismo.
    public static async Task<string> EnviarPrueba()
    {
        await NotificarWhatsapp("Prueba de alerta", "Si recibes esto, las alertas WhatsApp están configuradas correctamente.\nUsuario: " + (Session.Usuario.Length > 0 ? Session.Usuario : "-") + "\nHora: " + DateTime.Now.ToString("dd-MM-yyyy HH:mm"));
        // This text is returned whatever happened, because NotificarWhatsapp reports no outcome.
        // Diagnosticar is what actually checks the result.
        return "Mensaje de prueba enviado (revisa tu WhatsApp en unos segundos)";
    }

    /// Diagnóstico cuando llega "200 OK" pero no llega nada: prueba real y
    /// devuelve el aviso al usuario. CallMeBot SIEMPRE devuelve 200
    /// aunque la apikey esté mal o la cuenta pausada — el fallo viaja dentro
    /// del cuerpo, así que hay que leer el HTML, no mirar el código HTTP.
    public record Diagnostico(bool Ok, string Mensaje, string Texto, string Phone, string ApikeyPrev,
                              int HttpCode, long TiempoMs, string? Error, string Body);
    public static async Task<Diagnostico> Diagnosticar()
    {
        var cfg = ConfigLeer();
        string phone = System.Text.RegularExpressions.Regex.Replace(cfg.GetValueOrDefault("wa_phone") ?? "", "[^0-9]", "");
        string apikey = (cfg.GetValueOrDefault("wa_apikey") ?? "").Trim();
        if (phone.Length == 0 || apikey.Length == 0)
            return new(false, "Falta wa_phone o wa_apikey en la configuración", "", phone, "", 0, 0, null, "");

        var reloj = Stopwatch.StartNew();
        int code = 0; string body = ""; string? error = null;
        try
        {
            // The diagnostic allows 10 seconds, longer than the 3 seconds of a normal alert,
            // because the user is waiting for the answer.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await Http.GetAsync(UrlCallMeBot(phone, "Diagnóstico " + DateTime.Now.ToString("HH:mm:ss"), apikey), cts.Token);
            code = (int)resp.StatusCode;
            // The body is read because the status code does not show failures from this service.
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { error = ex.Message; }
        long ms = reloj.ElapsedMilliseconds;

        // Quita etiquetas: CallMeBot devuelve HTML
        string corto = System.Text.RegularExpressions.Regex.Replace(body, "<[^>]*>", "");
        // The stripped text is cut to 500 characters for display.
        if (corto.Length > 500) corto = corto[..500];

        string m = "OK aparente";
        // The checks run in order and the first match wins: transport error, then no status, then
        // 5xx, then known phrases in the body. Anything unrecognised stays as "OK aparente".
        if (error != null) m = "ERROR cURL: " + error;
        else if (code == 0) m = "Sin respuesta del servidor (timeout / DNS)";
        else if (code >= 500) m = "Servidor CallMeBot caído (5xx)";
        else if (corto.Contains("apikey is invalid", StringComparison.OrdinalIgnoreCase)) m = "❌ APIKEY INVÁLIDA — vuelve a generarla con CallMeBot";
        else if (corto.Contains("paused", StringComparison.OrdinalIgnoreCase)) m = "⏸ CUENTA PAUSADA — envía la palabra \"resume\" al bot +34 644 51 95 23";
        else if (corto.Contains("not registered", StringComparison.OrdinalIgnoreCase)) m = "❌ NÚMERO NO REGISTRADO — vuelve a hacer el setup del bot";
        else if (corto.Contains("Whatsapp message", StringComparison.OrdinalIgnoreCase) && corto.Contains("sent", StringComparison.OrdinalIgnoreCase)) m = "✅ Mensaje encolado correctamente";

        // Ok is true whenever a request was attempted. The real verdict is in Texto and in the raw
        // fields.
        return new(true, "", m, phone, ApikeyPreview(apikey), code, ms, error, corto);
    }
}
