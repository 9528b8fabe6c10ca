using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Conexión opcional a la nube: esquemas por empresa,
/// enrolamiento por código, sincronización por uuid con reintentos.
/// </summary>
public static partial class NubeService
{
    /// <summary>Dirección del servidor de la nube. Igual en toda la aplicación: es parte del protocolo.</summary>
    private static readonly string ApiPorDefecto =
        Environment.GetEnvironmentVariable("GESCOM_URL_NUBE") ?? "https://nube.example/privorix/nube.php";

    private const int PorTanda = 200;

    /// <summary>Lo más grande que acepta el servidor en un envío.</summary>
    public const int TopeServidorBytes = 7500000;

    public const string MensajeAppAntigua = "Hay una versión nueva de Gescom. Actualiza para seguir sincronizando.";

    private const int FotosPorVuelta = 8;

    public static string Api => ApiPorDefecto;
    /// <summary>Llave del equipo: vive en preferencias.</summary>
    private static string? _tokenLlavero;   // el llavero se consulta una sola vez

    [ThreadStatic] private static int _actualizados;
    private static Timer? _reloj;
    private static int _tic;
    public static volatile bool BajadaRapida;

    // Lo que tocó, aceptó y rechazó la llamada en curso de este hilo.
    [ThreadStatic] private static HashSet<string>? _tocadas;
    [ThreadStatic] private static HashSet<string>? _aceptados;
    [ThreadStatic] private static HashSet<string>? _rechazados;

    /// <summary>El enrolamiento retomó una carga ya bajada antes para este mismo código.</summary>
    public static bool SembradaAlEnrolar { get; private set; }

    /// <summary>Llave del equipo. La de la versión de escritorio.</summary>
    public static string Token
    {
        get
        {
            if (Plataforma.LeerSecreto == null)
                return Prefs.GetTexto("nube_token", "");          // la de siempre

            string a = Prefs.GetTexto("nube_token", "");
            if (a.Length == 64)                                    // traíble de una versión de antes
            {
                GuardarToken(a);                                   // se pasa y se borra del archivo
                return a;
            }
            // Without the "1" flag, the keychain is not queried and the device counts as not
            // linked.
            if (Prefs.GetTexto("nube_en_llavero", "") != "1")
                return "";                                         // no hay vínculo

            // El llavero se consulta UNA vez y se guarda: esto corre en cada consulta.
            string? commodity = _tokenLlavero;
            // The keychain result is cached, including the empty string, so the keychain is read
            // only once until GuardarToken clears the cache.
            if (commodity == null)
            {
                commodity = Plataforma.LeerSecreto("nube_token") ?? "";
                _tokenLlavero = commodity;
            }
            return commodity;
        }
    }

    // Con puntero de llavero trabaja sobre el llavero y su copia; sin él, la de siempre.
    private static void GuardarToken(string? token)
    {
        // Clearing the cache makes the next read of Token see the value just saved.
        _tokenLlavero = null;   // se vuelve a mirar después

        if (Plataforma.GuardarSecreto == null)
        {
            if (token == null) Prefs.Borrar("nube_token");
            else Prefs.SetTexto("nube_token", token);
            return;
        }

        // Saving to the keychain also removes the copy in the file. The "nube_en_llavero" flag
        // follows the token: set when there is one, removed when it is null.
        Plataforma.GuardarSecreto("nube_token", token);   // null lo quita
        Prefs.Borrar("nube_token");
        if (token == null) Prefs.Borrar("nube_en_llavero");
        else Prefs.SetTexto("nube_en_llavero", "1");
    }
    public static string Empresa => Prefs.GetTexto("nube_empresa", "");
    /// <summary>
    /// Being connected depends only on the token length being 64, not on the server accepting it.
    /// </summary>
    public static bool Conectada => Token.Length == 64;

    /// <summary>Hasta dónde llegó este equipo en los cambios de la nube.</summary>
    private static long Cursor
    {
        // A missing or non-numeric cursor counts as 0, which means downloading from the start.
        get => long.TryParse(Prefs.GetTexto("nube_cursor", ""), out long c) ? c : 0;
        set => Prefs.SetTexto("nube_cursor", value.ToString());
    }

    /// <summary>Versión de la app que este equipo registra ante la nube. Sale de un solo lugar: la licencia.</summary>
    public static string VersionApp => Licencia.VersionApp();

    public static bool RevisandoTodo
    {
        get { try { return Prefs.GetTexto("nube_revisando", "") == "1"; } catch { return false; } }
        private set { try { Prefs.SetTexto("nube_revisando", value ? "1" : "0"); } catch { } }
    }

    /// <summary>Rebobina el cursor para repasar TODA la nube: baja lo que falte y actualiza lo que esté viejo.</summary>
    public static void RevisarTodoDesdeLaNube()
    {
        if (!Conectada) return;
        // Rewinding the cursor to 0 makes the next syncs go through all of the cloud again. The
        // start time saved below limits what the sweep may delete.
        Cursor = 0;
        try { Prefs.SetTexto("nube_revision_inicio", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }
        RevisandoTodo = true;
    }

    /// <summary>Cuándo terminó la última revisión completa y qué pasó. Null si esta sesión no revisó nada.</summary>
    public static Revision? UltimaRevision { get; private set; }

    /// <summary>Aviso de la última revisión mientras tenga ~3 minutos: que se note que sí revisó.</summary>
    public static string? AvisoRevision
    {
        get
        {
            var u = UltimaRevision;
            // The notice only shows for 3 minutes after the review. After that it returns null
            // even though UltimaRevision is still there.
            return u != null && DateTime.Now - u.Cuando < TimeSpan.FromMinutes(3) ? TextoRevision(u) : null;
        }
    }

    /// <summary>El texto de una revisión: usado por el aviso de la última y por el que llega de otros equipos.</summary>
    public static string TextoRevision(Revision r)
    {
        string eq = r.Traidos <= 0 ? "" : $" Se trajeron {r.Traidos:N0} registro{(r.Traidos == 1 ? "" : "s")} que faltaban en este equipo.";
        string ac = r.Actualizados <= 0 ? "" : $" Se pusieron al día {r.Actualizados:N0} registro{(r.Actualizados == 1 ? "" : "s")} que estaban desactualizados.";
        string bado = r.NoEntran <= 0
            ? ""
            : $" {r.NoEntran:N0} registro{(r.NoEntran == 1 ? "" : "s")} de la nube no pued{(r.NoEntran == 1 ? "e" : "en")} entrar en este equipo"
              + $"{(!string.IsNullOrEmpty(r.Motivo) ? " (" + r.Motivo + ")" : "")}"
              + ": el informe ya quedó en la nube para revisarlo.";

        // Una revisión que se detiene no es una revisión hecha: se dice, y se dice todo lo que sí se supo.
        if (r.Detenido != null) return "Revisión completa, sin quitar nada: " + r.Detenido + "." + eq + ac + bado;

        // Deleted and marked rows are reported together as "quitados".
        int quit = r.Quitados + r.Marcados;
        string rec = quit == 0 ? "" : $" {quit:N0} registro{(quit == 1 ? "" : "s")} que la nube ya no tenía se quit{(quit == 1 ? "ó" : "aron")}.";
        // When every part is empty, everything matched and the short message is used.
        return rec.Length + eq.Length + ac.Length + bado.Length == 0
            ? "Revisión completa: todo coincide con la nube."
            : "Revisión completa:" + rec + eq + ac + bado;
    }

    /// <summary>
    /// Revisión completa: compara la lista de uuid de TODAS las tablas con la de la nube y se queda
    /// solo con lo que coincide. Lo que este equipo tiene y la nube no, se quita aquí (es de otro equipo
    /// que ya se dio de baja); lo que la nube tiene y este no, se manda a buscar al «todos».
    /// </summary>
    private static void BarrerHuerfanos(SqliteConnection cn, List<string> avisos)
    {
        // La nube declara para cada uuid en qué momento lo dejó: eso alcanza para detectar lo que este
        // equipo tiene viejo, sin pedirle a nadie lo que ya trae.  tabla -> (uuid -> actualizado_en)
        void AnotarVivos(SqliteConnection p, JsonElement json)
        {
            if (!json.TryGetProperty("vivos", out JsonElement m) || m.ValueKind != JsonValueKind.Object) return;
            json.TryGetProperty("vivos_act", out JsonElement mAct);
            foreach (JsonProperty tp in m.EnumerateObject())
            {
                if (tp.Value.ValueKind != JsonValueKind.Array) continue;
                List<string> acts = mAct.ValueKind == JsonValueKind.Object && mAct.TryGetProperty(tp.Name, out JsonElement aAct)
                    && aAct.ValueKind == JsonValueKind.Array
                        ? aAct.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").ToList()
                        : new List<string>();
                int k = 0;
                foreach (JsonElement e in tp.Value.EnumerateArray())
                {
                    string u = e.GetString() ?? "";
                    // vivos and vivos_act are parallel arrays by position. If the dates array is
                    // shorter, the missing dates are stored as '', and Viejos ignores those rows.
                    string act = k < acts.Count ? acts[k] : "";
                    k++;
                    if (u.Length == 0) continue;
                    Db.Execute(p, "INSERT OR IGNORE INTO sync_vivos (tabla, uuid, act) VALUES ($t, $u, $a)",
                        ("$t", tp.Name), ("$u", u), ("$a", act));
                }
            }
        }

        Revision rev;
        try
        {
            var (json, err) = Llamar("inventario", new { token = Token, esquema = 1, app = VersionApp, perezoso = true });
            if (err != null || json == null)
            {
                rev = new Revision(DateTime.Now, 0, 0, 0, "no se pudo pedir la lista de la nube (" + (err ?? "sin respuesta") + ")");
            }
            else
            {
                // sync_vistos is created if missing and emptied, while sync_vivos is rebuilt from
                // scratch. Both must start empty so that data from an earlier review does not
                // count as seen.
                Db.Execute(cn, "CREATE TABLE IF NOT EXISTS sync_vistos (tabla TEXT NOT NULL, uuid TEXT NOT NULL, PRIMARY KEY (tabla, uuid)) WITHOUT ROWID");
                Db.Execute(cn, "DELETE FROM sync_vistos");
                Db.Execute(cn, "DROP TABLE IF EXISTS sync_vivos");
                Db.Execute(cn, "CREATE TABLE sync_vivos (tabla TEXT NOT NULL, uuid TEXT NOT NULL, act TEXT NOT NULL DEFAULT '', PRIMARY KEY (tabla, uuid)) WITHOUT ROWID");

                // Loading the lists inside one transaction avoids a separate commit for every
                // INSERT.
                using (SqliteTransaction tv = cn.BeginTransaction())
                {
                    CargarUuidsVistos(cn, json.Value, "vivos", null);
                    AnotarVivos(cn, json.Value);
                    // Removals of tables that are deleted on receiving a removal are not counted
                    // as seen. Every other removal counts as seen, so the sweep does not delete
                    // those rows as orphans.
                    CargarUuidsVistos(cn, json.Value, "bajas", t => !MapaSync.SeEliminanAlRecibirBaja.Contains(t));
                    tv.Commit();
                }

                // Se barre desde el inicio de la revisión; sin esa marca, desde el principio.
                string desde = Prefs.GetTexto("nube_revision_inicio", "");
                // With no start mark, the fixed-width zero text sorts before any real date, so the
                // sweep covers everything.
                if (desde.Length == 0) desde = "0000-00-00 00:00:00";
                Sincronizador.Barrido b;
                using (SqliteTransaction tx = cn.BeginTransaction())
                {
                    b = Sincronizador.BarrerNoVistos(cn, desde, 0.5);
                    tx.Commit();
                }
                Db.Execute(cn, "DROP TABLE IF EXISTS sync_vistos");
                // _actualizados is per thread and is filled in by TraerLoQueFalta. It is reset
                // here so that only this review is counted.
                _actualizados = 0;

                var (traidos, noEntran, motivo) = TraerLoQueFalta(cn, desde, avisos);
                // sync_vivos is still needed by TraerLoQueFalta, so it is only dropped after that
                // call.
                Db.Execute(cn, "DROP TABLE IF EXISTS sync_vivos");

                rev = new Revision(DateTime.Now, b.Quitados, b.Marcados, b.Revisados, b.Detenido, traidos, noEntran, motivo, _actualizados);

                // Lo que se quitó cambia las tablas propias: se anotan como tocadas para que las pantallas se refresquen.
                if (b.Quitados + b.Marcados > 0)
                    foreach (string t in MapaSync.Propias)
                        _tocadas?.Add(t);
            }
        }
        catch (Exception e)
        {
            try
            {
                // El temporal vive en esta conexión y quedaría colgado si la transacción falla a medias.
                Db.Execute(cn, "DROP TABLE IF EXISTS sync_vistos");
                Db.Execute(cn, "DROP TABLE IF EXISTS sync_vivos");
            }
            catch { }
            rev = new Revision(DateTime.Now, 0, 0, 0, "falló el barrido: " + e.Message);
        }

        UltimaRevision = rev;
        string txt = TextoRevision(rev);
        if (!avisos.Contains(txt)) avisos.Add(txt);
        Bitacora.Escribir($"Nube: {txt} (revisados {rev.Revisados:N0})", null);
        InformarDiagnostico(txt, forzar: true);
    }

    private static (int Traidos, int NoEntran, string? Motivo) TraerLoQueFalta(SqliteConnection cn, string desde, List<string> avisos)
    {
        // Lo que la nube tiene vivo y aquí no está (ni en alias, espera o cola reciente).
        List<(string t, string uuid)> Perdidos()
        {
            var lista = new List<(string t, string uuid)>();
            foreach (string t in MapaSync.Propias)
            {
                // Singleton tables and product photos are left out here. Photos are handled
                // separately by ConciliarFotos.
                if (MapaSync.EsSingleton(t) || t == "productos_imagenes") continue;
                // Tables without a uuid column cannot be compared with the cloud list, so they are
                // skipped.
                if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name = 'uuid'", ("$t", t)) == 0) continue;
                foreach (var f in Db.Query(cn, @"
                    SELECT v.uuid FROM sync_vivos v
                     WHERE v.tabla = $t
                       AND NOT EXISTS (SELECT 1 FROM " + t + @" x WHERE x.uuid = v.uuid)
                       AND NOT EXISTS (SELECT 1 FROM sync_alias a WHERE a.uuid_de = v.uuid OR a.uuid_a = v.uuid)
                       AND NOT EXISTS (SELECT 1 FROM sync_espera e WHERE e.fila_uuid = v.uuid)
                       AND NOT EXISTS (SELECT 1 FROM sync_cola c WHERE c.fila_uuid = v.uuid AND (c.enviado_en IS NULL OR c.encolado_en >= $d))
                     LIMIT 3000", ("$t", t), ("$d", desde)))
                    lista.Add((t, (string)f["uuid"]));
                // The combined limit keeps a single review from asking for more than about 3000
                // rows. A later review picks up the rest.
                if (lista.Count >= 3000) break;
            }
            return lista;
        }

        // Lo que aquí está más viejo que en la nube y no tiene cambios propios sin subir.
        List<(string t, string uuid)> Viejos()
        {
            var lista = new List<(string t, string uuid)>();
            foreach (string t in MapaSync.Propias)
            {
                if (MapaSync.EsSingleton(t) || t == "productos_imagenes") continue;
                // Both uuid and actualizado_en are needed to decide that a row is older than the
                // cloud copy.
                if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name IN ('uuid','actualizado_en')", ("$t", t)) < 2) continue;
                foreach (var f in Db.Query(cn, @"
                    SELECT v.uuid FROM sync_vivos v JOIN " + t + @" x ON x.uuid = v.uuid
                     WHERE v.tabla = $t AND v.act <> '' AND IFNULL(x.actualizado_en, '') < v.act
                       AND NOT EXISTS (SELECT 1 FROM sync_espera e WHERE e.fila_uuid = v.uuid)
                       AND NOT EXISTS (SELECT 1 FROM sync_cola c WHERE c.fila_uuid = v.uuid AND c.enviado_en IS NULL)
                     LIMIT 3000", ("$t", t)))
                    lista.Add((t, (string)f["uuid"]));
                if (lista.Count >= 3000) break;
            }
            return lista;
        }

        bool SigueEnEspera((string t, string uuid) f)
            => Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sync_espera WHERE fila_uuid = $u", ("$u", f.uuid)) > 0;

        try
        {
            var perdidos = Perdidos();
            var viejos = Viejos();

            // Lo desactualizado se vuelve a pedir y se pisa igual que un apunte nuevo.
            if (viejos.Count > 0)
            {
                Bitacora.Escribir($"Nube: en la revisión había {viejos.Count:N0} registros más viejos que en la nube " +
                                  $"({string.Join(", ", viejos.GroupBy(f => f.t).Select(g => $"{g.Key} {g.Count()}"))}); se vuelven a pedir.", null);
                // Requests go in batches of 250 uuid. A failed batch stops the loop, and what
                // remains is left for a later review.
                foreach (var lote in viejos.Chunk(250))
                {
                    var (jsonV, errV) = Llamar("traer", new { token = Token, esquema = 1, app = VersionApp, uuids = lote.Select(f => f.uuid).ToArray() });
                    if (errV != null || jsonV == null) break;
                    foreach (JsonElement f in jsonV.Value.GetProperty("filas").EnumerateArray())
                        if (!Intentar(cn, f, avisos)) GuardarEnEspera(cn, f);
                }
                // Counts the records that really became current: the stale rows found before,
                // minus the ones that are still stale after fetching. If there were 40 stale rows
                // and 5 remain, _actualizados is 35.
                _actualizados = viejos.Count - Viejos().Count;   // lo que efectivamente quedó al día
            }

            if (perdidos.Count == 0) return (0, 0, null);

            Bitacora.Escribir($"Nube: en la revisión faltaban {perdidos.Count:N0} registros aquí " +
                              $"({string.Join(", ", perdidos.GroupBy(f => f.t).Select(g => $"{g.Key} {g.Count()}"))}); se piden.", null);
            foreach (var lote in perdidos.Chunk(250))
            {
                var (json, err) = Llamar("traer", new { token = Token, esquema = 1, app = VersionApp, uuids = lote.Select(f => f.uuid).ToArray() });
                if (err != null || json == null) break;
                foreach (JsonElement f in json.Value.GetProperty("filas").EnumerateArray())
                    if (!Intentar(cn, f, avisos)) GuardarEnEspera(cn, f);
            }

            // Lo que quedó en espera se reintenta, incluidos los que fallaron antes.
            ReintentarEspera(cn, avisos, incluirErrores: true);

            // Lo que no entra queda en espera para mirarlo con calma, y se explica con el motivo más repetido.
            List<(string t, string uuid)> aunFaltan = Perdidos();
            // Counts the originally missing rows that still sit in sync_espera after the retries.
            // These are reported as "no pueden entrar".
            int noEntran = perdidos.Count(SigueEnEspera);
            // Shows the three most repeated (table, reason) pairs, with their count when it is
            // above 1, for example "ventas: esperando (12)".
            string? motivo = Db.Scalar<string>(cn, @"SELECT GROUP_CONCAT(m, '; ') FROM (
                    SELECT tabla || ': ' || IFNULL(NULLIF(falta,''), 'esperando') || CASE WHEN COUNT(*) > 1 THEN ' (' || COUNT(*) || ')' ELSE '' END AS m
                      FROM sync_espera GROUP BY tabla, falta ORDER BY COUNT(*) DESC LIMIT 3)");

            // Brought in means missing before, minus still missing, minus still waiting. With 100
            // missing, 10 still missing and 4 waiting, the result is 86. Math.Max keeps the result
            // from going negative when the two sets overlap.
            return (Math.Max(0, perdidos.Count - aunFaltan.Count - noEntran), noEntran, noEntran > 0 ? motivo : null);
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Nube: no se pudo revisar lo que faltaba aquí: " + e.Message, null);
            return (0, 0, null);
        }
    }

    /// <summary>
    /// Una línea de diagnóstico a la nube: lo que este equipo tiene detenido, por qué, y un
    /// muestreo de los próximos. `revision` lleva el resultado de la última revisión completa.
    /// </summary>
    public static void InformarDiagnostico(string? revision = null, bool forzar = false)
    {
        try
        {
            if (!Conectada) return;
            // forzar=true skips the 30-minute limit, and the full review uses that. The time is
            // only recorded after the database opened and the count succeeded.
            if (!forzar && DateTime.Now - _ultimoDiagnostico < TimeSpan.FromMinutes(30)) return;   // como mucho cada 30 min

            using SqliteConnection cn = Db.Open();
            long atorados  = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sync_espera");
            _ultimoDiagnostico = DateTime.Now;
            var muestra = Db.Query(cn, @"SELECT tabla, fila_uuid, IFNULL(falta,'') AS falta, intentos, guardado_en FROM sync_espera ORDER BY intentos DESC, rowid LIMIT 60")
                .Select(f => new { tabla = f["tabla"], uuid = f["fila_uuid"], falta = f["falta"], intentos = f["intentos"], en = f["guardado_en"] }).ToList();
            var porTabla = Db.Query(cn, @"SELECT tabla, COUNT(*) AS n FROM sync_espera GROUP BY tabla")
                .ToDictionary(f => (string)f["tabla"], f => Convert.ToInt64(f["n"]));
            // Las ventas de los últimos dos días, fila por fila: el cuadre con la nube se hace con estos campos.
            var ventas = Db.Query(cn, @"SELECT uuid, substr(fecha,1,16) AS f, total, estado_documento AS e, es_venta AS v, IFNULL(actualizado_en,'') AS a
                                          FROM ventas WHERE date(fecha) >= date('now','localtime','-2 days') ORDER BY fecha")
                .Select(f => new { uuid = f["uuid"], f = f["f"], total = f["total"], e = f["e"], v = f["v"], a = f["a"] }).ToList();

            var carga = new
            {
                token = Token, esquema = 1, app = VersionApp,
                diagnostico = new
                {
                    fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    revision, atorados, por_tabla = porTabla, muestra,
                    ultimo_error = UltimoError,
                    ventas
                }
            };
            // The result is ignored. The diagnostic never changes the sync state, apart from
            // AppAntigua being updated inside Llamar.
            Llamar("diagnostico", carga);
        }
        catch { /* nunca debe romper por el diagnóstico */ }
    }

    /// <summary>La respuesta de la nube pide rebobinar (json.rebobinar).</summary>
    public static bool PideRebobinar(JsonElement json)
        => json.TryGetProperty("rebobinar", out var r) && (r.ValueKind == JsonValueKind.True || (r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out long n) && n != 0));

    /// <summary>
    /// La nube pidió una versión más nueva: queda así hasta que una llamada vuelva a salir bien.
    /// </summary>
    public static bool AppAntigua { get; private set; }

    /// <summary>
    /// Solo lo que puede estar en un código de instalación: letras mayúsculas y números. Es el
    /// mismo criterio que usa el servidor para buscar, así que no hay sorpresas en los guiones
    /// ni en la mayúscula con que lo copia cada uno.
    /// </summary>
    public static string NormalizarCodigo(string? codigo)
        => new string((codigo ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Conecta este equipo con la empresa usando su código de 8 caracteres. El servidor entrega
    /// toda la información de la empresa y devuelve la llave del equipo, que se guarda una sola
    /// vez. Después de esto el equipo nunca vuelve a usar el código.
    /// </summary>
    public static (bool tieneDatos, long filas, string? error) Enrolar(string codigo, string nombreEquipo)
    {
        if (ModoDemo.Activo)
            return (false, 0, "Esta es una versión de demostración: no se conecta a la nube.");                 // la demo no se enrola

        string limpio = NormalizarCodigo(codigo);
        if (limpio.Length == 0)
            return (false, 0, "Escribe el código de instalación (ej. K7PQ-M3XR).");
        // A long code starting with GSCM is a license serial and not an install code, so it is
        // refused before any call to the server.
        if (limpio.StartsWith("GSCM") && limpio.Length > 20)
            return (false, 0, "Ese es el SERIAL de la licencia. Aquí va el código de instalación, "
                            + "el corto de 8 letras y números (ej. K7PQ-M3XR) que te entregamos.");

        // El RUT de esta instalación para el chequeo de identidad del enrolar: si el esquema de la
        // empresa ya es de otro RUT, el servidor rechaza y no roba la llave de esa empresa.
        string rutLocal = "";
        try { using SqliteConnection cnR = Db.Open(); rutLocal = Db.Scalar<string>(cnR, "SELECT IFNULL(rut,'') FROM config_empresa ORDER BY id LIMIT 1") ?? ""; }
        catch { }

        // codigo is only filled in when the clean code is exactly 8 characters. clave_empresa
        // always carries the clean code, whatever its length.
        var (json, err) = Llamar("enrolar", new { codigo = limpio.Length == 8 ? limpio : "", clave_empresa = limpio, nombre_equipo = nombreEquipo, rut = (rutLocal ?? "").Trim() });
        if (err != null) return (false, 0, err);

        string token = json!.Value.TryGetProperty("token", out JsonElement t) ? t.GetString() ?? "" : "";
        // Only a 64-character token is stored, which is the same length Conectada checks for.
        if (token.Length != 64) return (false, 0, "El servidor no entregó una llave válida.");

        GuardarToken(token);
        Prefs.SetTexto("nube_empresa", json.Value.TryGetProperty("empresa", out JsonElement e) ? e.GetString() ?? "" : "");
        // The device has just been linked and has nothing of its own yet.
        Prefs.SetTexto("nube_rebobinado", "1");   // en este equipo no hay nada que proteger todavía
        Cursor = 0;
        SembradaAlEnrolar = false;

        // Si ya se bajó antes una carga para este mismo código («código|último»), se retoma desde ahí
        // y se descartan los pendientes que existían cuando se bajó.
        try
        {
            string sembrada = Prefs.GetTexto("nube_sembrada", "") ?? "";
            int barra = sembrada.IndexOf('|');
            string entra = json.Value.TryGetProperty("codigo", out JsonElement ce) ? NormalizarCodigo(ce.GetString() ?? "") : "";   // el código que devuelve el servidor
            // The saved seed is "código|último". It is resumed if the code part matches the code
            // typed or the code returned by the server, normalized and ignoring case.
            if (barra > 0 && (string.Equals(sembrada[..barra], NormalizarCodigo(codigo), StringComparison.OrdinalIgnoreCase)
                   || (entra.Length > 0 && string.Equals(sembrada[..barra], entra, StringComparison.OrdinalIgnoreCase))))
            {
                string s = sembrada;
                // Only a positive number is used to resume. Otherwise the cursor stays at 0.
                if (long.TryParse(s.Substring(barra + 1, s.Length - barra - 1), out long ultimo) && ultimo > 0)
                {
                    Cursor = ultimo;
                    SembradaAlEnrolar = true;
                    using SqliteConnection cnB = Db.Open();
                    // Solo los pendientes que existían cuando se bajó la carga; sin la marca, la cola entera.
                    if (long.TryParse(Prefs.GetTexto("nube_cola_hasta", "") ?? "", out long hasta))
                        Db.Execute(cnB, "DELETE FROM sync_cola WHERE id <= $h", ("$h", hasta));
                    else
                        Db.Execute(cnB, "DELETE FROM sync_cola");
                }
            }
            // The seed and the mark are used once. They are removed whether or not they matched,
            // so a later enrolment does not resume them by mistake.
            if (sembrada.Length > 0) Prefs.Borrar("nube_sembrada");
            Prefs.Borrar("nube_cola_hasta");
        }
        catch { }   // si no calza con este código o no es numérico, queda el Cursor=0 de antes

        long filas = json.Value.TryGetProperty("filas", out JsonElement f) && f.TryGetInt64(out long n) ? n : 0;
        return (json.Value.TryGetProperty("tiene_datos", out JsonElement td) && td.GetBoolean(), filas, null);
    }

    public static void Desconectar()
    {
        // Unpausing on disconnect means a later link does not start paused.
        Pausado = false;
        GuardarToken(null);
        Prefs.Borrar("nube_empresa");
        Prefs.Borrar("nube_cursor");
        Prefs.Borrar("nube_revisando");
        Prefs.Borrar("nube_revision_inicio");
        AppAntigua = false;
        UltimaRevision = null;
    }

    /// <summary>
    /// Qué tiene este equipo, para decidir antes de enrolar y no descartarlo sin aviso.
    /// </summary>
    public static LoLocal LoQueTieneEsteEquipo()
    {
        try
        {
            using SqliteConnection cn = Db.Open();
            // Only rows with borrado = 0 are counted. An error from a missing table or column is
            // caught below and counted as nothing.
            int Cuantos(string tabla) => (int)Db.Scalar<long>(cn, $"SELECT COUNT(*) FROM {tabla} WHERE borrado = 0");
            // Los cambios sin subir solo cuentan si este equipo ya subió algo alguna vez.
            int sinSubir = Prefs.GetTexto("nube_subio_algo", "") == "1"
                ? (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sync_cola WHERE enviado_en IS NULL")
                : 0;
            return new LoLocal(Cuantos("ventas"), Cuantos("compras_factura"), Cuantos("clientes"), sinSubir);
        }
        catch { return new LoLocal(0, 0, 0, 0); }   // sin base o sin las columnas: como si no hubiera nada
    }

    private static int _ocupado;                      // 0/1, se toma con Interlocked

    /// <summary>
    /// <b>Adopta la empresa de la nube: vacía ENTERO lo que este equipo tenía y baja la nube.</b>
    /// <para>Así queda igual que los demás equipos de la empresa, sin ningún documento duplicado.</para>
    /// <para>Devuelve un error o null.</para>
    /// </summary>
    public static string? Adoptar(bool descartando = false)
    {
        // Without explicit confirmation, a device that has work does not adopt, so its work is not
        // lost without a warning.
        if (!descartando && LoQueTieneEsteEquipo().HayAlgo)
            return "Este equipo ya tiene trabajo registrado y hay que confirmar que se descarta.";
        while (Interlocked.CompareExchange(ref _ocupado, 1, 0) == 1) Thread.Sleep(50);   // espera a que termine la pasada actual de la nube
        try { return AdoptarSinCerrojo(); }
        finally { Interlocked.Exchange(ref _ocupado, 0); }
    }

    private static string? AdoptarSinCerrojo()
    {
        // Se vacía ANTES de traer: quedan los documentos de la nube y nada más.
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "PRAGMA foreign_keys = OFF");
            using (var tx = cn.BeginTransaction())
            {
                // Primero las tablas de detalle.
                foreach (string tTaj in MapaSync.Detalles.Keys)
                    Db.Execute(cn, $"DELETE FROM {tTaj}");

                // Después las tablas, hijas antes que padres.
                var orden = Sincronizador.OrdenDeViaje(cn);
                // The travel order puts parents before children. Reversing it deletes children
                // first.
                orden.Reverse();                                    // hijas antes que padres
                foreach (string t in orden)
                    if (!MapaSync.EsSingleton(t)) Db.Execute(cn, $"DELETE FROM {t}");

                Db.Execute(cn, "DELETE FROM sync_alias");
                // Emptying the queue means nothing local is uploaded over the cloud data that is
                // about to be downloaded.
                Db.Execute(cn, "DELETE FROM sync_cola");   // no hay nada local que subir
                tx.Commit();
            }
            Db.Execute(cn, "PRAGMA foreign_keys = ON");
            Prefs.Borrar("nube_subio_algo");   // esta casa no tiene nada propio que mirar por «HayAlgo»
            Cursor = 0;                        // a traer todo
            return null;                        // bajará lo que esté en la nube; ya no se llena encima
        }
    }

    /// <summary>Saluda a la nube y trae el estado de la empresa para este equipo.</summary>
    public static (Estado? Info, string? Error) Saludar()
    {
        if (!Conectada) return (null, "Este equipo todavía no está conectado a una empresa.");
        var (json, err) = Llamar("saludo", new { token = Token, esquema = 1, app = VersionApp });
        // Txt and Num are only evaluated after the error check, because json has no value when
        // there is an error.
        string Txt(string k) => json.Value.TryGetProperty(k, out JsonElement v) ? v.GetString() ?? "" : "";
        long Num(string k) => json.Value.TryGetProperty(k, out JsonElement v) && v.TryGetInt64(out long n) ? n : 0;
        if (err != null) return (null, err);
        return (new Estado(Txt("empresa"), Txt("equipo"), Num("version"), Num("version_vista"), Num("filas")), null);
    }

    /// <summary>Encola todo lo local para la primera subida. Devuelve cuántos registros quedaron en cola.</summary>
    public static long PrepararPrimeraCarga()
    {
        try
        {
            using SqliteConnection cn = Db.Open();
            return Sincronizador.EncolarTodo(cn);
        }
        catch { return 0; }
    }

    /// <summary>Cambios locales que esperan subir.</summary>
    public static long EnEspera()
    {
        try
        {
            using SqliteConnection cn = Db.Open();
            return MapaSync.Pendientes(cn);
        }
        catch { return 0; }
    }

    public static Resultado Sincronizar() => Sincronizar(true);

    /// <summary>
    /// Una pasada con la nube: sube una tanda de la cola, baja los cambios desde el
    /// <see cref="Cursor"/> (acción <c>bajar</c> {cursor} → <c>filas</c>, <c>cursor</c>,
    /// <c>quedan</c> y, si la nube lo pide, <c>rebobinar</c>) y reintenta lo que espera
    /// dependencias. Con <paramref name="completa"/> hace además lo de fondo: las fotos de los
    /// productos y, al terminar de repasar la nube, la revisión completa.
    /// </summary>
    private static Resultado Sincronizar(bool completa)
    {
        if (!Conectada) return new Resultado(0, 0, new(), "Este equipo todavía no está conectado a una empresa.");
        var avisos = new List<string>();
        _tocadas = new(StringComparer.OrdinalIgnoreCase);
        _aceptados = new(StringComparer.OrdinalIgnoreCase);
        _rechazados = new(StringComparer.OrdinalIgnoreCase);
        int subidos = 0, bajados = 0;
        bool alDia = false;
        string? error;
        try
        {
            (subidos, error) = Subir(avisos);
            if (error == null)
            {
                using SqliteConnection cn = Db.Open();
                var (json, err) = Llamar("bajar", new { token = Token, esquema = 1, app = VersionApp, cursor = Cursor });
                if (err != null) error = err;
                else
                {
                    var r = json!.Value;
                    var esperando = new List<JsonElement>();
                    int llegaron = 0;
                    if (r.TryGetProperty("filas", out JsonElement filas) && filas.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement f in filas.EnumerateArray())
                        {
                            llegaron++;
                            // Lo que espera una dependencia se guarda y se le pide a la nube lo que falta.
                            if (Intentar(cn, f, avisos)) bajados++;
                            else { GuardarEnEspera(cn, f); esperando.Add(f); }
                        }
                    if (esperando.Count > 0) PedirFaltantes(cn, esperando, avisos);

                    // El cursor solo avanza con lo que ya quedó guardado aquí (o en espera).
                    if (PideRebobinar(r)) Cursor = 0;
                    else if (r.TryGetProperty("cursor", out JsonElement c) && c.TryGetInt64(out long nuevo) && nuevo > Cursor)
                        Cursor = nuevo;
                    long quedan = r.TryGetProperty("quedan", out JsonElement q) && q.TryGetInt64(out long nq) ? nq : 0;
                    AnotarPorRecibir(quedan, llegaron);
                    alDia = quedan <= 0 && !PideRebobinar(r);

                    bajados += ReintentarEspera(cn, avisos);
                    if (completa)
                    {
                        bajados += ConciliarFotos(avisos);
                        // La revisión completa se cierra cuando el cursor rebobinado llegó al final.
                        if (RevisandoTodo && alDia)
                        {
                            BarrerHuerfanos(cn, avisos);
                            RevisandoTodo = false;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            error = "No se pudo sincronizar: " + e.Message;
        }

        var res = new Resultado(subidos, bajados, avisos, error)
        {
            Tablas = _tocadas,
            Aceptados = _aceptados,
            Rechazados = _rechazados,
            AlDia = error == null && alDia && EnEspera() == 0,
        };
        _tocadas = null; _aceptados = null; _rechazados = null;
        Ultima = res;
        UltimaVez = DateTime.Now;
        return res;
    }

    /// <summary>Resultado de una revisión completa contra la nube.</summary>
    public record Revision(DateTime Cuando, int Quitados, int Marcados, long Revisados, string? Detenido,
                           int Traidos = 0, int NoEntran = 0, string? Motivo = null, int Actualizados = 0);

    public record Resultado(int Subidos, int Bajados, List<string> Avisos, string? Error)
    {
        // Qué tablas cambiaron en esta llamada.
        public HashSet<string> Tablas { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        // Qué uuid aceptó y cuáles rechazó la nube en esta misma llamada.
        public HashSet<string> Aceptados  { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Rechazados { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        // La respuesta de la sincronización dijo que no hay nada pendiente para este equipo.
        public bool AlDia { get; init; }
    }

    /// <summary>Estado de la nube según este equipo.</summary>
    public record Estado(string Empresa, string Equipo, long Version, long VersionVista, long Filas);

    /// <summary>Lo que hay en un equipo, clasificado por lo que SÍ aparece en pantalla.</summary>
    public record LoLocal(int Ventas, int Compras, int Clientes, int SinSubir = 0)
    {
        public bool HayAlgo => Ventas > 0 || Compras > 0 || Clientes > 0 || SinSubir > 0;
        public string Resumen()
        {
            var cosas = new List<string>();
            if (Ventas > 0)   cosas.Add($"{Ventas} venta{(Ventas == 1 ? "" : "s")}");
            if (Compras > 0)  cosas.Add($"{Compras} compra{(Compras == 1 ? "" : "s")}");
            if (Clientes > 0) cosas.Add($"{Clientes} cliente{(Clientes == 1 ? "" : "s")}");
            // Aparte de los registros: los cambios que quedaron en la cola sin subir.
            if (SinSubir > 0) cosas.Add($"{SinSubir} cambio{(SinSubir == 1 ? "" : "s")} que no alcanzaron a subir");
            return cosas.Count == 0 ? "nada registrado" : string.Join(", ", cosas);
        }
    }

    // ---- IA ----

    /// <summary>Un registro pendiente de conciliar: lo que dijo el proveedor de su factura y los
    /// productos candidatos.</summary>
    public sealed record LineaIa(long Id, string Desc, string Prov, IReadOnlyList<(long Prod, string Codigo)> Candidatos);

    /// <summary>Lo que respondió la IA para una línea: el producto que ganó (o null) y qué
    /// categoría/subcategoría propuso para ese producto (null/null si ninguna aplica).
    /// <paramref name="Unidades"/> solo viene de la conciliación de factura: cuántas de estas
    /// unidades trae la línea que se está comprando (9 tomates de un Canasto de 9).</summary>
    public sealed record PropuestaIa(long? Producto, string? Categoria, string? Subcategoria, double Unidades = 1);

    /// <summary>Un archivo que llegó a la casilla de correo de la empresa.</summary>
    public sealed record ArchivoBuzon(long Id, string Nombre, string Tipo, string Remitente, string Asunto, byte[] Contenido);

    /// <summary>Estado de la casilla de correo que recibe documentos.</summary>
    public sealed record CasillaInfo(string Direccion, bool Propia, string Host, int Puerto, string Usuario,
                                     string UltimaLectura, string Error, int Pendientes);

    // Clientes HTTP: normal, largo (cargas grandes y emparejado) y el de la lectura con IA.
    private static readonly HttpClient Http = Red.ClienteNordavan(TimeSpan.FromSeconds(25));
    private static readonly HttpClient HttpLargo = Red.ClienteNordavan(TimeSpan.FromSeconds(75));
    // Esta sí lee de buena gana: un PDF escaneado pesa mucho y el proveedor tarda.
    private static readonly HttpClient HttpIa = Red.ClienteNordavan(TimeSpan.FromSeconds(130));

    /// <summary>
    /// Cuándo se avisó por última vez, para no mandar más de un informe cada 30 minutos.
    /// </summary>
    private static DateTime _ultimoDiagnostico = DateTime.MinValue;

    /// <summary>El último resultado de sincronización y cuándo fue.</summary>
    public static Resultado? Ultima { get; private set; }
    public static DateTime? UltimaVez { get; private set; }
    /// <summary>Cuántos registros le faltan por bajar a este equipo de los que la nube ya tiene.</summary>
    public static long PorRecibir { get; private set; }

    /// <summary>Lo mayor que se le vio contar la brecha en esta sesión: el tamaño de la carga. Es
    /// lo que le pone denominador a la barra.</summary>
    public static long RecibirTotal { get; private set; }

    /// <summary>El total de la subida en curso, para la barra de avance.</summary>
    public static long SubirTotal { get; private set; }

    private static void AnotarPorRecibir(long quedan, int recienLlegadas)
    {
        // With nothing left to receive, both values go back to 0, so the next download starts a
        // fresh total.
        if (quedan <= 0) { PorRecibir = 0; RecibirTotal = 0; return; }
        // El total sube mientras la brecha siga creciendo y se queda
        // quieto cuando ya está bajando — si no, la barra se reiniciaría sola constantemente.
        if (PorRecibir == 0 || quedan + recienLlegadas > RecibirTotal) RecibirTotal = Math.Max(RecibirTotal, quedan + recienLlegadas);
        PorRecibir = quedan;
    }

    /// <summary>0-1 de lo recibido contra el total de la carga, o null sin carga pendiente.</summary>
    public static double? AvanceRecepcion
        => PorRecibir <= 0 || RecibirTotal <= 0 ? null : 1.0 - (double)PorRecibir / RecibirTotal;
    public static double? AvanceSubida(long pendientes)   // pendientes: los de la cola sin subir; null sin nada que subir
    {
        // Reaching zero resets SubirTotal, so a later upload measures against its own size and not
        // the old one.
        if (pendientes <= 0) { SubirTotal = 0; return null; }          // todo subido: la próxima vuelta arranca cuenta nueva
        // The total only grows within a round. With 80 pending and SubirTotal at 100, the progress
        // is 0.2. If 150 arrive, SubirTotal becomes 150 and the progress drops to 0.
        if (pendientes > SubirTotal) SubirTotal = pendientes;          // si entran más en la misma ronda, el total sube
        return SubirTotal <= 0 ? null : 1.0 - (double)pendientes / SubirTotal;
    }
    /// <summary>Problema actual para mostrarle a la persona en pantalla (null = sin problema).</summary>
    public static string? UltimoError { get; private set; }
    /// <summary>Vueltas seguidas que terminaron con error.</summary>
    public static int FallasSeguidas { get; private set; }

    /// <summary>
    /// Detiene la sincronización automática y sus avisos. Persistente: sobrevive al reinicio (es un estado del equipo, no una ventana).
    /// </summary>
    public static bool Pausado { get => Prefs.GetTexto("nube_pausada", "") == "1"; set => Prefs.SetTexto("nube_pausada", value ? "1" : "0"); }

    /// <summary>
    /// Se dispara cuando una sincronización trae altas, bajas, cambios o avisos para mostrar en pantalla.
    /// Lo llama un hilo de fondo; el que escucha ha de despacharse a la interfaz.
    /// </summary>
    public static event Action<Resultado>? AlSincronizar;

    /// <summary>
    /// Candado entre procesos: gana quien lo toma y el resto solo mira. Si el proceso se cae,
    /// el sistema operativo lo libera solo. Se guarda abierto mientras viva el proceso.
    /// </summary>
    private static FileStream? _candadoSync;

    /// <summary>
    /// Toma el derecho a sincronizar y lo guarda: FileShare.None hace exclusión mutua contra
    /// todos los procesos; false = no lo tengo y miro.
    /// </summary>
    private static bool TengoCandadoSync()
    {
        if (_candadoSync != null) return true;
        // The lock is taken once and kept for the life of the process. Later calls return true at
        // once.
        try
        {
            // FileShare.None makes a second process fail to open the file. That failure means
            // "someone else syncs".
            _candadoSync = new FileStream(Db.DbPath + ".sync.lock",
                                          FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }   // el otro proceso lo tiene
        catch (UnauthorizedAccessException) { return false; }
    }

    public static void Arrancar(int cadaSegundos = 5)
    {
        Detener();
        // The interval is at least 2 ticks.
        CadaSegundos = Math.Max(2, cadaSegundos);

        // El reloj mira cada segundo si hay algo que hacer; una sola pasada a la vez.
        _reloj = new Timer(_ =>
        {
            // Exchange returns the previous value. A 1 means another pass, or Adoptar or
            // SincronizarAhora, holds the flag, and this tick does nothing.
            if (Interlocked.Exchange(ref _ocupado, 1) == 1) return;   // la pasada anterior aún no termina
            try
            {
                if (!Conectada || Pausado) return;

                // Un solo proceso sincroniza a la vez; los demás solo miran.
                if (!TengoCandadoSync()) return;

                // The counter only advances on ticks that got past the lock and the connection
                // checks.
                int vuelta = _tic = _tic + 1;              // contador de pasadas del reloj
                // The timer fires every second, so `cada` is measured in ticks. BajadaRapida
                // forces 2.
                int cada = BajadaRapida ? 2 : Math.Max(2, cadaSegundos);   // con BajadaRapida se baja cada 2 vueltas

                // La nube exige versión nueva: se sigue intentando, pero mucho más lento.
                if (AppAntigua && vuelta % (cada * 12) != 0) return;

                // Si hay trabajo pendiente se ataca enseguida; si no, cada `cada` vueltas.
                bool hayTrabajo = EnEspera() > 0;
                // Pending work is attacked on every tick. Without work, the sync runs only on
                // multiples of `cada`.
                bool tocaCiclo   = vuelta % cada == 0;
                if (!hayTrabajo && !tocaCiclo) return;

                Resultado r = Sincronizar();
                FallasSeguidas = r.Error == null ? 0 : FallasSeguidas + 1;
                UltimoError = r.Error;
                // The error is only logged on the 1st and 3rd failures in a row, so a long outage
                // does not flood the log.
                if (r.Error != null && (FallasSeguidas == 1 || FallasSeguidas == 3))
                    Bitacora.Escribir($"Nube (falla {FallasSeguidas} seguida): {r.Error}" +
                                      (Red.UltimaCausa.Length > 0 ? $" [causa: {Red.UltimaCausa}]" : ""), null);

                if (r.Subidos > 0 || r.Bajados > 0 || r.Avisos.Count > 0) AlSincronizar?.Invoke(r);

                // Sin error, se manda el diagnóstico (él mismo limita cada cuánto).
                if (r.Error == null) InformarDiagnostico();

                // Sin nada bajado, se revisan los clientes que quedaron sin estado.
                if (r.Error == null && r.Bajados == 0) PrivoRix.ViewModels.EstadoCliente.RevisarSinEstado();
            }
            catch (Exception) { /* la sincronización nunca debe romper la app */ }
            finally { Interlocked.Exchange(ref _ocupado, 0); }
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1));
    }

    public static void Detener() { _reloj?.Dispose(); _reloj = null; }

    /// <summary>
    /// Una sincronización que no espera la siguiente vuelta del reloj sino
    /// que se hace de inmediato — por ejemplo cuando el usuario
    /// quiere forzarla con el botón «Actualizar». Es bloqueante.
    /// </summary>
    public static NubeService.Resultado SincronizarAhora()
    {
        if (!Conectada || Pausado) return new NubeService.Resultado(0, 0, new(), "Este equipo no está conectado a la nube.");
        while (Interlocked.CompareExchange(ref _ocupado, 1, 0) == 1) Thread.Sleep(50);   // queda atrás de la pasada que ya le ganó al reloj
        try
        {
            var r = Sincronizar(false);
            FallasSeguidas = r.Error == null ? 0 : FallasSeguidas + 1;
            UltimoError = r.Error;
            if (r.Subidos > 0 || r.Bajados > 0 || r.Avisos.Count > 0)
                try { AlSincronizar?.Invoke(r); } catch { }
            return r;
        }
        catch (Exception) { return new NubeService.Resultado(0, 0, new(), "No se pudo sincronizar."); }
        finally { Interlocked.Exchange(ref _ocupado, 0); }
    }

    /// <summary>Sube una tanda de la cola. Devuelve cuántos aceptó la nube, o el error.</summary>
    private static (int Subidos, string? Error) Subir(List<string> avisos)
    {
        using SqliteConnection cn = Db.Open();
        List<string> orden = Sincronizador.OrdenDeViaje(cn);

        // Lo que no cabe ni a solas queda fuera de la tanda; va por parámetros, no pegado al SQL.
        List<string> noCaben = _noCaben.ToList();
        // Uuid that do not fit are passed as numbered parameters ($n0, $n1, …) and never pasted
        // into the SQL.
        string filtro = noCaben.Count == 0 ? "" : " AND fila_uuid NOT IN (" + string.Join(",", noCaben.Select((_, i) => "$n" + i)) + ")";
        var parametros = new List<(string, object)> { ("$t", TandaSubida) };
        parametros.AddRange(noCaben.Select((u, i) => ("$n" + i, (object)u)));

        // The LIMIT picks the oldest rows by id. Those rows are then reordered by travel order, so
        // parents go before children within the batch.
        var cola = Db.Query(cn, @"SELECT id, tabla, fila_uuid, operacion
                                          FROM sync_cola WHERE enviado_en IS NULL" + filtro + @"
                                         ORDER BY id LIMIT $t", parametros.ToArray())
            .Where(f => MapaSync.EsPropia((string)f["tabla"]))
            .OrderBy(f => orden.IndexOf((string)f["tabla"]))
            .ThenBy(f => Convert.ToInt64(f["id"]))
            .ToList();
        if (cola.Count == 0) return (0, null);

        var paquetes = new List<Sincronizador.Paquete>();
        var idPorUuid = new Dictionary<string, long>();
        foreach (var f in cola)
        {
            long id = Convert.ToInt64(f["id"]);
            Sincronizador.Paquete? p = Sincronizador.Empaquetar(cn, (string)f["tabla"], (string)f["fila_uuid"], (string)f["operacion"]);
            // When the row no longer exists, its queue entry is marked as sent so it does not come
            // back.
            if (p == null) MarcarEnviada(cn, id);   // la fila ya no existe: nada que subir
            else
            {
                paquetes.Add(p);
                idPorUuid[p.Uuid] = id;
            }
        }
        if (paquetes.Count == 0) return (0, null);

        // Se corta por peso: lo que pasa el tope del servidor ni a solas se aparta con aviso.
        int tope = TopeBytesSubida;
        long bytes = 0;
        var tanda = new List<Sincronizador.Paquete>();
        foreach (Sincronizador.Paquete p in paquetes)
        {
            // The limit is measured as the length of the JSON text of each package.
            int peso = AJson(p).Length;
            if (peso > TopeServidorBytes)
            {
                // A record over the server limit is kept aside in _noCaben for the rest of the
                // process. The notice is only given the first time.
                if (_noCaben.Add(p.Uuid))
                    avisos.Add($"Un registro de {p.Tabla} pesa {peso / 1e6:0.#} MB y la nube no acepta envíos de más de {TopeServidorBytes / 1_000_000} MB: queda pendiente y el resto sigue subiendo.");
                continue;
            }
            bytes += peso;
            tanda.Add(p);
            // The package that crosses the limit still goes in. With a 2,000,000 limit and
            // packages of 1.5 MB and 0.8 MB, the batch carries 2.3 MB. Only packages above
            // TopeServidorBytes are left out.
            if (bytes > tope) break;
        }
        if (tanda.Count == 0) return (0, null);

        var (json, err) = Llamar("subir", new { token = Token, esquema = 1, app = VersionApp, paquetes = tanda });
        if (err != null)
        {
            if (err.Contains("demasiado grande", StringComparison.OrdinalIgnoreCase))
            {
                // A single record that is too big is set aside without returning an error, so the
                // next call goes on with the rest.
                if (tanda.Count == 1)
                {
                    if (_noCaben.Add(tanda[0].Uuid))
                        avisos.Add("Un registro de " + tanda[0].Tabla + " no cabe en un envío a la nube: queda pendiente y el resto sigue subiendo.");
                    return (0, null);
                }
                // Each "too big" answer halves both the count and the byte limit, with floors. The
                // count goes 200→100→50→25→12→10, and the bytes go
                // 2,000,000→1,000,000→500,000→250,000.
                TandaSubida = Math.Max(10, TandaSubida / 2);
                TopeBytesSubida = Math.Max(250000, TopeBytesSubida / 2);
                avisos.Add($"La nube pidió envíos más chicos: ahora de {TandaSubida} cambios y {TopeBytesSubida / 1000} KB.");
            }
            return (0, err);
        }

        int subidos = 0;
        // Only uuid that belong to this batch are marked as sent. Any other uuid in the answer is
        // ignored.
        foreach (JsonElement a in json!.Value.GetProperty("aceptados").EnumerateArray())
        {
            if (idPorUuid.TryGetValue(a.GetString() ?? "", out long id))
            {
                MarcarEnviada(cn, id);
                subidos++;
                _aceptados?.Add(a.GetString() ?? "");
            }
        }
        // This flag makes pending changes count in LoQueTieneEsteEquipo from now on.
        if (subidos > 0 && Prefs.GetTexto("nube_subio_algo", "") != "1")
            Prefs.SetTexto("nube_subio_algo", "1");

        // Lo que la nube fundió con un registro ya existente de otro equipo.
        if (json.Value.TryGetProperty("fusiones", out JsonElement fusiones))
        {
            foreach (JsonElement fu in fusiones.EnumerateArray())
            {
                string tabla = fu.TryGetProperty("tabla", out JsonElement ft) ? ft.GetString() ?? "" : "";
                string de = fu.TryGetProperty("de", out JsonElement fd) ? fd.GetString() ?? "" : "";
                string a = fu.TryGetProperty("a", out JsonElement fa) ? fa.GetString() ?? "" : "";
                try
                {
                    if (Sincronizador.Fusionar(cn, tabla, de, a))
                    {
                        string aviso = QueSeFundio(tabla);
                        if (!avisos.Contains(aviso)) avisos.Add(aviso);
                    }
                    if (fu.TryGetProperty("fila", out JsonElement fila) && fila.ValueKind == JsonValueKind.Object)
                        Intentar(cn, fila, avisos);
                }
                catch (Exception e)
                {
                    Anotar(avisos, tabla, "fusión: " + e.Message);
                }
            }
        }

        foreach (JsonElement r in json.Value.GetProperty("rechazados").EnumerateArray())
        {
            string uuid = r.TryGetProperty("uuid", out JsonElement ru) ? ru.GetString() ?? "" : "";
            string motivo = r.TryGetProperty("motivo", out JsonElement rm) ? rm.GetString() ?? "" : "";
            // A rejected change is marked as sent so it is not sent again. Its reason goes to the
            // notices without repeats.
            if (idPorUuid.TryGetValue(uuid, out long id)) MarcarEnviada(cn, id);
            if (uuid.Length > 0) _rechazados?.Add(uuid);
            if (motivo.Length > 0 && !avisos.Contains(motivo)) avisos.Add(motivo);
        }
        return (subidos, null);
    }

    private static string AJson(Sincronizador.Paquete p) => Sincronizador.AJson(p);

    private static string QueSeFundio(string tabla) => tabla switch
    {
        "clientes"    => "Un cliente que se creó aquí ya existía en otro equipo (mismo RUT): quedó uno solo.",
        "proveedores" => "Un proveedor que se creó aquí ya existía en otro equipo (mismo RUT): quedó uno solo.",
        "productos"   => "Un producto que se creó aquí ya existía en otro equipo (mismo código): quedó uno solo y el stock se sumó.",
        "usuarios"    => "Un usuario que se creó aquí ya existía en otro equipo: quedó uno solo.",
        _             => "Algo que se creó aquí ya existía en otro equipo: quedó uno solo."
    };

    private static void MarcarEnviada(SqliteConnection cn, long id)
        => Db.Execute(cn, "UPDATE sync_cola SET enviado_en = datetime('now','localtime') WHERE id = $i", ("$i", id));

    /// <summary>Guarda una fila que todavía no puede aplicarse para reintentarla después.</summary>
    private static void GuardarEnEspera(SqliteConnection cn, JsonElement fila)
    {
        Sincronizador.Paquete? p = Leer(fila);
        if (p == null) return;
        // Storing a row that is already waiting only replaces the package. Attempts, reason and
        // saved date are kept.
        Db.Execute(cn, @"INSERT INTO sync_espera (fila_uuid, tabla, paquete, guardado_en)
                         VALUES ($u, $t, $p, datetime('now','localtime'))
                         ON CONFLICT (fila_uuid) DO UPDATE SET paquete = excluded.paquete",
            ("$u", p.Uuid), ("$t", p.Tabla), ("$p", fila.GetRawText()));
    }

    /// <summary>
    /// Reintenta lo que espera dependencias, por vueltas mientras algo entre. Si una vuelta no
    /// logra nada, la siguiente acepta aplicar lo que se pueda; dos vueltas sin avance cortan.
    /// </summary>
    private static int ReintentarEspera(SqliteConnection cn, List<string> avisos, bool incluirErrores = false)
    {
        int aplicadas = 0;
        bool forzar = false;
        for (int vuelta = 0; vuelta < 12; vuelta++)
        {
            int enEsta = 0;
            long desde = 0;
            while (true)
            {
                // Rows marked 'error:' with 5 or more attempts are left out of normal retries.
                // incluirErrores=true brings them back in, as the full review does.
                var filas = Db.Query(cn, @"SELECT rowid AS r, fila_uuid, paquete, intentos FROM sync_espera
                       WHERE rowid > $d AND ($todo = 1 OR NOT (IFNULL(falta,'') LIKE 'error:%' AND intentos >= 5))
                       ORDER BY rowid LIMIT 500", ("$d", desde), ("$todo", incluirErrores ? 1 : 0));
                if (filas.Count == 0) break;
                // Paging is by rowid greater than the last one read, not by OFFSET. Rows deleted
                // or updated during the same pass do not shift the page.
                desde = Convert.ToInt64(filas[^1]["r"]);

                foreach (var f in filas)
                {
                    Sincronizador.Paquete? p = Sincronizador.DeJson((string)f["paquete"]);
                    if (p == null)
                    {
                        // A package that can no longer be read will never apply, so it is dropped
                        // from sync_espera instead of being retried forever.
                        Db.Execute(cn, "DELETE FROM sync_espera WHERE fila_uuid = $u", ("$u", f["fila_uuid"]));
                        continue;
                    }
                    try
                    {
                        // Si aquí ya hay algo más nuevo, lo de la espera sobra.
                        string? sello = Sincronizador.SelloLocal(cn, p.Tabla, p.Uuid);
                        // Both stamps are compared as ordinal strings. This only orders them
                        // correctly if both use the same fixed-width date text (for example
                        // "2024-05-01 10:00:00"), as the datetime('now','localtime') values
                        // written in this file do.
                        if (!string.IsNullOrEmpty(sello) && p.ActualizadoEn.Length > 0 && string.CompareOrdinal(sello, p.ActualizadoEn) > 0)
                        {
                            Db.Execute(cn, "DELETE FROM sync_espera WHERE fila_uuid = $u", ("$u", p.Uuid));
                            continue;
                        }

                        long intentos = Convert.ToInt64(f["intentos"] ?? 0);
                        // Partial application is allowed in a forcing round, or once a row has
                        // already failed 3 times. Otherwise a row waits for all of its
                        // dependencies.
                        bool aceptarParcial = forzar || intentos >= 3;
                        Sincronizador.Aplicacion r = Sincronizador.Aplicar(cn, p, true, aceptarParcial);
                        if (r.Que == Sincronizador.Resultado.FaltaDependencia)
                        {
                            Db.Execute(cn, @"UPDATE sync_espera SET intentos = intentos + 1, falta = $f
                                              WHERE fila_uuid = $u", ("$f", r.Detalle), ("$u", p.Uuid));
                            continue;
                        }

                        // A partial result keeps the row in sync_espera with its attempts
                        // increased, so the missing part is retried later. Any other result
                        // removes the row.
                        if (r.Detalle == "parcial")
                            Db.Execute(cn, "UPDATE sync_espera SET intentos = intentos + 1, falta = 'parcial' WHERE fila_uuid = $u", ("$u", p.Uuid));
                        else
                            Db.Execute(cn, "DELETE FROM sync_espera WHERE fila_uuid = $u", ("$u", p.Uuid));

                        if (r.Que == Sincronizador.Resultado.Aplicado)
                        {
                            // A partial application on a row with 3 or more attempts is not
                            // counted as progress. Without this rule, a row that keeps coming out
                            // partial would count as progress every round and keep forcing
                            // switched off, and the loop would not end early.
                            if (r.Detalle != "parcial" || intentos < 3)
                            {
                                aplicadas++;
                                enEsta++;
                            }
                            _tocadas?.Add(p.Tabla);
                        }
                    }
                    catch (Exception e)
                    {
                        Anotar(avisos, p.Tabla, e.Message);
                        // An exception increases the attempt count and stores a shortened 'error:'
                        // reason. After 5 attempts, the filter above skips the row in ordinary
                        // passes.
                        Db.Execute(cn, "UPDATE sync_espera SET intentos = intentos + 1, falta = $f WHERE fila_uuid = $u",
                            ("$f", "error: " + Recortar(e.Message)), ("$u", p.Uuid));
                    }
                }
            }

            // A round that applied something turns forcing off again. A round that applied nothing
            // first turns forcing on, and a second empty round while forcing ends the loop early.
            // The loop runs at most 12 rounds either way.
            if (enEsta > 0) forzar = false;
            else
            {
                if (forzar) break;
                forzar = true;
            }
        }
        return aplicadas;
    }

    public static long EnEsperaDeDependencias()
    {
        try
        {
            using SqliteConnection cn = Db.Open();
            return Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sync_espera");
        }
        catch { return 0; }
    }

    /// <summary>Pide a la nube lo que les falta a las filas en espera y las vuelve a intentar.</summary>
    private static void PedirFaltantes(SqliteConnection cn, List<JsonElement> esperando, List<string> avisos)
    {
        var faltan = new List<string>();
        foreach (JsonElement fila in esperando)
        {
            Sincronizador.Paquete? p = Leer(fila);
            if (p == null) continue;
            Sincronizador.Aplicacion r = Sincronizador.Aplicar(cn, p, true, false);
            faltan.AddRange(r.Faltantes.Select(f => f.Item2));
        }
        // Repeated dependencies are asked for once.
        faltan = faltan.Distinct().ToList();
        if (faltan.Count == 0) return;

        var (json, err) = Llamar("traer", new { token = Token, esquema = 1, app = VersionApp, uuids = faltan });
        if (err != null || json == null) return;
        foreach (JsonElement f in json.Value.GetProperty("filas").EnumerateArray())
            Intentar(cn, f, avisos);
        // The waiting rows are tried again after their dependencies have been brought in.
        foreach (JsonElement f in esperando)
            Intentar(cn, f, avisos);
    }

    /// <summary>
    /// Cada 60 vueltas compara las fotos de productos con las de la nube y trae, de a pocas, las
    /// que faltan, están viejas o difieren mucho en peso. Devuelve cuántas se aplicaron.
    /// </summary>
    private static int ConciliarFotos(List<string> avisos)
    {
        // The short-circuit matters here. Once the counter reaches 60 or more, `++` is skipped, so
        // the initial int.MaxValue is never incremented and cannot wrap to a negative. Starting at
        // 0, calls 1 to 59 return early, call 60 reaches 60 and runs, and the counter goes back to
        // 0. A reconciliation therefore happens once every 60 calls.
        if (_vueltasDesdeFotos < 60 && ++_vueltasDesdeFotos < 60) return 0;
        _vueltasDesdeFotos = 0;

        try
        {
            var (json, err) = Llamar("fotos", new { token = Token, esquema = 1, app = VersionApp });
            if (err != null || json == null) return 0;
            if (!json.Value.TryGetProperty("fotos", out JsonElement fotos)) return 0;

            using SqliteConnection cn = Db.Open();
            var locales = new Dictionary<string, (string Act, long Peso)>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Db.Query(cn, @"SELECT uuid, COALESCE(actualizado_en,'') act, LENGTH(imagen_base64) peso
                             FROM productos_imagenes WHERE uuid IS NOT NULL AND uuid <> ''"))
                locales[(string)f["uuid"]] = ((string)(f["act"] ?? ""), Convert.ToInt64(f["peso"] ?? 0L));

            var pedir = new List<string>();
            foreach (JsonElement n in fotos.EnumerateArray())
            {
                string uuid = n.TryGetProperty("uuid", out JsonElement u) ? u.GetString() ?? "" : "";
                // Entries whose uuid is not 32 characters are ignored.
                if (uuid.Length != 32) continue;
                string act = n.TryGetProperty("act", out JsonElement a) ? a.GetString() ?? "" : "";
                long peso = n.TryGetProperty("peso", out JsonElement pe) && pe.TryGetInt64(out long pv) ? pv : 0;

                if (n.TryGetProperty("op", out JsonElement op) && string.Equals(op.GetString(), "borrado", StringComparison.OrdinalIgnoreCase))
                {
                    // A removal in the cloud is only requested if the photo exists here.
                    if (locales.ContainsKey(uuid)) pedir.Add(uuid);
                    continue;
                }

                if (!locales.TryGetValue(uuid, out var local)) pedir.Add(uuid);
                else if (string.CompareOrdinal(act, local.Act) > 0) pedir.Add(uuid);
                else if (peso > 0 && local.Peso > 0 && Math.Abs(peso - local.Peso) > local.Peso / 4) pedir.Add(uuid);
                // At most FotosPorVuelta photos are requested on each pass. The rest wait for the
                // next reconciliation.
                if (pedir.Count >= FotosPorVuelta) break;
            }
            if (pedir.Count == 0) return 0;

            var (jsonF, errF) = Llamar("traer", new { token = Token, esquema = 1, app = VersionApp, uuids = pedir });
            if (errF != null || jsonF == null) return 0;
            int aplicadas = 0;
            foreach (JsonElement x in jsonF.Value.GetProperty("filas").EnumerateArray())
                if (Intentar(cn, x, avisos)) aplicadas++;
            return aplicadas;
        }
        catch (Exception e)
        {
            Anotar(avisos, "productos_imagenes", e.Message);
            return 0;
        }
    }

    /// <summary>Aplica una fila de la nube. False solo si le falta una dependencia.</summary>
    private static bool Intentar(SqliteConnection cn, JsonElement fila, List<string> avisos)
    {
        Sincronizador.Paquete? p = Leer(fila);
        // A row that cannot be read returns true, so it is not put in sync_espera. It is simply
        // lost.
        if (p == null) return true;
        try
        {
            Sincronizador.Aplicacion r = Sincronizador.Aplicar(cn, p, true, false);
            if (r.Que == Sincronizador.Resultado.Aplicado) _tocadas?.Add(p.Tabla);
            // Any result other than a missing dependency clears the row from sync_espera.
            if (r.Que != Sincronizador.Resultado.FaltaDependencia)
                Db.Execute(cn, "DELETE FROM sync_espera WHERE fila_uuid = $u", ("$u", p.Uuid));
            return r.Que != Sincronizador.Resultado.FaltaDependencia;
        }
        catch (Exception e)
        {
            Anotar(avisos, p.Tabla, e.Message);
            try
            {
                GuardarEnEspera(cn, fila);
                Db.Execute(cn, "UPDATE sync_espera SET falta = $f WHERE fila_uuid = $u",
                    ("$f", "error: " + Recortar(e.Message)), ("$u", p.Uuid));
            }
            catch { }
            // An exception counts as handled (true). The row is left in sync_espera marked
            // 'error:' and not as a missing dependency.
            return true;
        }
    }

    /// <summary>
    /// Failure reasons are cut to 240 characters before they are stored in sync_espera and sent in
    /// the diagnostic.
    /// </summary>
    private static string Recortar(string m) => m.Length <= 240 ? m : m.Substring(0, 240);

    private static Sincronizador.Paquete? Leer(JsonElement fila)
    {
        try { return Sincronizador.DeJson(fila.GetRawText()); }
        catch (JsonException) { return null; }
    }

    private static void Anotar(List<string> avisos, string tabla, string mensaje)
    {
        string aviso = "No se pudo aplicar un cambio de " + tabla + ": " + mensaje;
        if (!avisos.Contains(aviso)) avisos.Add(aviso);
    }

    /// <summary>Sube un contenido de tienda para verlo antes de publicarlo; devuelve la dirección de la vista previa.</summary>
    public static (string? Url, string? Error) VistaPreviaTienda(IReadOnlyDictionary<string, string> contenido)
    {
        if (!Conectada) return (null, "Este equipo todavía no está conectado a una empresa.");
        var (json, err) = Llamar("vista_previa_tienda", new { token = Token, esquema = 1, app = VersionApp, contenido });
        if (err != null) return (null, err);
        string vista = json!.Value.TryGetProperty("vista_previa", out JsonElement v) ? v.GetString() ?? "" : "";
        // Only 32 hexadecimal characters are accepted before the link is built.
        if (vista.Length != 32 || !vista.All(Uri.IsHexDigit))
            return (null, "El servidor no devolvió la vista previa.");
        return (UrlVistaPrevia(vista), null);
    }

    public static string UrlVistaPrevia(string token)
        => "https://nube.example/nuevatienda/?vista_previa=" + Uri.EscapeDataString(token);

    /// <summary>Pide a la IA qué producto corresponde a cada línea. Devuelve id de línea -> producto (o null).</summary>
    public static (Dictionary<long, long?>? Pares, double CostoUsd, string? Error, int Codigo) EmparejarConIa(IReadOnlyList<LineaIa> lineas)
    {
        if (!Conectada) return (null, 0, "Este equipo todavía no está conectado a una empresa.", 0);

        var carga = new
        {
            token = Token, esquema = 1, app = VersionApp,
            lineas = lineas.Select(l => new { id = l.Id, desc = l.Desc, prov = l.Prov, candidatos = l.Candidatos.Select(k => new object[] { k.Prod, k.Codigo }) })
        };
        int codigo = 0;
        // The HTTP status reaches the caller even when there is an error, so the caller can tell
        // the status codes apart.
        var (json, err) = Llamar("ia_emparejar", carga, HttpLargo, n => codigo = n);
        if (err != null) return (null, 0, err, codigo);

        var pares = new Dictionary<long, long?>();
        if (json!.Value.TryGetProperty("r", out JsonElement r) && r.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty par in r.EnumerateObject())
                if (long.TryParse(par.Name, out long id))
                    pares[id] = par.Value.ValueKind == JsonValueKind.Number ? par.Value.GetInt64() : null;
        }
        double costo = json.Value.TryGetProperty("costo_usd", out JsonElement cu) && cu.ValueKind == JsonValueKind.Number ? cu.GetDouble() : 0;
        return (pares, costo, null, codigo);
    }

    /// <summary>Pide a la IA el producto, la categoría y las unidades de cada línea de factura.</summary>
    public static (Dictionary<long, PropuestaIa>? Propuestas, double CostoUsd, string Modelo, string? Error, int Codigo) ConciliarConIa(
        IReadOnlyList<LineaIa> lineas, IReadOnlyList<string> categorias)
    {
        if (!Conectada) return (null, 0, "", "Este equipo todavía no está conectado a una empresa.", 0);

        var carga = new
        {
            token = Token, esquema = 1, app = VersionApp,
            lineas = lineas.Select(l => new { id = l.Id, desc = l.Desc, prov = l.Prov, candidatos = l.Candidatos.Select(k => new object[] { k.Prod, k.Codigo }) }),
            categorias
        };
        int codigo = 0;
        var (json, err) = Llamar("ia_conciliar", carga, HttpLargo, n => codigo = n);
        if (err != null) return (null, 0, "", err, codigo);

        var propuestas = new Dictionary<long, PropuestaIa>();
        if (json!.Value.TryGetProperty("r", out JsonElement r) && r.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty par in r.EnumerateObject())
            {
                if (!long.TryParse(par.Name, out long id)) continue;
                if (par.Value.ValueKind != JsonValueKind.Object) continue;
                JsonElement v = par.Value;
                long? producto = v.TryGetProperty("p", out JsonElement p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : null;
                string? categoria = v.TryGetProperty("c", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                string? sub = v.TryGetProperty("s", out JsonElement s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                double unidades = v.TryGetProperty("n", out JsonElement u) && u.ValueKind == JsonValueKind.Number ? u.GetDouble() : 1;
                // Units outside 2 to 500, or a missing value, become 1, so an extreme answer from
                // the AI cannot multiply the quantity.
                propuestas[id] = new PropuestaIa(producto, categoria, sub, unidades >= 2 && unidades <= 500 ? unidades : 1);
            }
        }
        double costo = json.Value.TryGetProperty("costo_usd", out JsonElement cu) && cu.ValueKind == JsonValueKind.Number ? cu.GetDouble() : 0;
        string modelo = json.Value.TryGetProperty("modelo", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
        return (propuestas, costo, modelo, null, codigo);
    }

    /// <summary>
    /// Toma el próximo archivo de la casilla de correo (o solo cuenta los pendientes). Va por la
    /// licencia si está activa; si no, por la nube de la empresa.
    /// </summary>
    public static (int Pendientes, string Direccion, ArchivoBuzon? Archivo, string? Error) BuzonTomar(bool soloContar)
    {
        JsonElement? json;
        string? err;
        // A valid license takes priority. The company cloud is only used without one.
        if (Licencia.Verificar().Valida)
            (json, err) = Licencia.Casilla("casilla_tomar", new Dictionary<string, object> { ["solo_contar"] = soloContar });
        else if (Conectada)
            (json, err) = Llamar("buzon_tomar", new { token = Token, esquema = 1, app = VersionApp, solo_contar = soloContar }, HttpLargo);
        else
            return (0, "", null, "Este equipo no tiene licencia activa ni nube de la empresa.");
        if (err != null) return (0, "", null, err);

        JsonElement d = json!.Value;
        int pendientes = d.TryGetProperty("pendientes", out JsonElement pe) && pe.ValueKind == JsonValueKind.Number ? pe.GetInt32() : 0;
        string direccion = d.TryGetProperty("direccion", out JsonElement di) && di.ValueKind == JsonValueKind.String ? di.GetString() ?? "" : "";

        ArchivoBuzon? archivo = null;
        if (d.TryGetProperty("item", out JsonElement it) && it.ValueKind == JsonValueKind.Object)
        {
            string T(string k) => it.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            try
            {
                // A missing id or bad base64 content turns into an error message, but the pending
                // count and the address are still returned.
                archivo = new ArchivoBuzon(it.GetProperty("id").GetInt64(), T("nombre"), T("tipo"), T("remitente"), T("asunto"),
                                           Convert.FromBase64String(T("contenido")));
            }
            catch (Exception e)
            {
                return (pendientes, direccion, null, "El archivo de la casilla llegó dañado: " + e.Message);
            }
        }
        return (pendientes, direccion, archivo, null);
    }

    private static CasillaInfo LeerCasilla(JsonElement j)
    {
        string T(string k) => j.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int N(string k) => j.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        bool propia = j.TryGetProperty("propia", out JsonElement p) && p.ValueKind == JsonValueKind.True;
        return new CasillaInfo(T("direccion"), propia, T("host"), N("port"), T("usuario"), T("ultima_lectura"), T("error"), N("pendientes"));
    }

    private static (CasillaInfo? Info, string? Error) Casilla(string accionLicencia, string accionNube, Dictionary<string, object>? extra = null)
    {
        JsonElement? json;
        string? err;
        if (Licencia.Verificar().Valida)
            (json, err) = Licencia.Casilla(accionLicencia, extra);
        else if (Conectada)
        {
            var carga = new Dictionary<string, object> { ["token"] = Token, ["esquema"] = 1, ["app"] = VersionApp };
            // Extra keys overwrite token, esquema or app if they have the same name.
            if (extra != null)
                foreach (var (clave, valor) in extra)
                    carga[clave] = valor;
            (json, err) = Llamar(accionNube, carga, HttpLargo);
        }
        else
            return (null, "Este equipo no tiene licencia activa ni nube de la empresa.");

        return err == null ? (LeerCasilla(json!.Value), null) : (null, err);
    }

    public static (CasillaInfo? Info, string? Error) BuzonVer() => Casilla("casilla_ver", "buzon_ver");

    public static (CasillaInfo? Info, string? Error) BuzonGuardar(string direccion, string host, int puerto, string usuario, string clave)
        => Casilla("casilla_guardar", "buzon_guardar", new Dictionary<string, object>
        {
            ["direccion"] = direccion, ["host"] = host, ["port"] = puerto, ["usuario"] = usuario, ["clave"] = clave
        });

    public static (CasillaInfo? Info, string? Error) BuzonQuitar() => Casilla("casilla_quitar", "buzon_quitar");

    /// <summary>Avisa que un archivo de la casilla ya se procesó (bien o mal).</summary>
    public static void BuzonListo(long id, bool ok, string nota)
    {
        if (Licencia.Verificar().Valida)
        {
            Licencia.Casilla("casilla_listo", new Dictionary<string, object> { ["id"] = id, ["ok"] = ok, ["nota"] = nota });
            return;
        }
        if (!Conectada) return;
        Llamar("buzon_listo", new { token = Token, esquema = 1, app = VersionApp, id, ok, nota });
    }

    /// <summary>
    /// Lee una factura desde una imagen o un texto con la IA de la nube. Devuelve el documento tal
    /// como viene del servidor, lo que costó y el modelo usado.
    /// </summary>
    public static (JsonElement? Doc, double CostoUsd, string Modelo, string? Error, int Codigo) LeerFacturaConIa(
        byte[]? imagen, string mime, string texto, IReadOnlyList<string> tiposGasto)
    {
        if (!Conectada)
            return (null, 0, "", "Este equipo todavía no está conectado a una empresa: la lectura con IA necesita la nube.", 0);

        var carga = new
        {
            token = Token, esquema = 1, app = VersionApp,
            imagen = imagen == null ? "" : Convert.ToBase64String(imagen),
            mime, texto, tipos_gasto = tiposGasto
        };
        int codigo = 0;
        var (json, err) = Llamar("ia_leer_factura", carga, HttpIa, n => codigo = n);
        if (err != null) return (null, 0, "", err, codigo);

        if (!json!.Value.TryGetProperty("doc", out JsonElement doc) || doc.ValueKind != JsonValueKind.Object)
            return (null, 0, "", "La nube no devolvió el documento leído.", codigo);
        double costo = json.Value.TryGetProperty("costo_usd", out JsonElement cu) && cu.ValueKind == JsonValueKind.Number ? cu.GetDouble() : 0;
        string modelo = json.Value.TryGetProperty("modelo", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
        // Clone lets the document outlive the JsonDocument it came from.
        return (doc.Clone(), costo, modelo, null, codigo);
    }

    /// <summary>Transporte de reemplazo para pruebas: (acción, cuerpo) -> (código, texto).</summary>
    public static Func<string, string, (int, string)>? TransportePrueba { get; set; }

    internal static (JsonElement? Json, string? Error) Llamar(string accion, object carga, HttpClient? cliente = null, Action<int>? alCodigo = null)
    {
        try
        {
            string cuerpo = JsonSerializer.Serialize(carga);
            int codigo;
            string texto;
            if (TransportePrueba != null)
                (codigo, texto) = TransportePrueba(accion, cuerpo);
            else
            {
                // The call blocks with .Result. Callers such as the timer and SincronizarAhora run
                // it on their own thread.
                HttpResponseMessage resp = (cliente ?? Http).PostAsync(Api + "?a=" + accion,
                    new StringContent(cuerpo, Encoding.UTF8, "application/json")).Result;
                texto = resp.Content.ReadAsStringAsync().Result;
                codigo = (int)resp.StatusCode;
            }
            // Any answer, even an error one, counts as a connection and resets the network state.
            Red.Reiniciar();
            alCodigo?.Invoke(codigo);

            var (json, error) = InterpretarRespuesta(codigo, texto);
            // Only the old-app message turns AppAntigua on. Any successful answer turns it off,
            // and other errors leave it as it was.
            if (error == MensajeAppAntigua) AppAntigua = true;
            else if (error == null) AppAntigua = false;
            return (json, error);
        }
        catch (AggregateException e) when (e.InnerException is TaskCanceledException)
        {
            Red.AnotarCausa(e);
            return (null, "El servidor no respondió a tiempo. Se reintenta solo.");
        }
        catch (Exception e)
        {
            Red.AnotarCausa(e);
            return (null, TransportePrueba != null ? "Sin conexión con el servidor." : Red.Explicar(e));
        }
    }

    public static (JsonElement? Json, string? Error) InterpretarRespuesta(int codigo, string texto)
    {
        JsonElement raiz;
        // Parsing comes first, so an answer that is not JSON, even with a 401 status, is reported
        // as "no se entiende".
        try { raiz = JsonDocument.Parse(texto).RootElement.Clone(); }
        catch (JsonException) { return (null, "El servidor respondió algo que no se entiende."); }

        // A 401 means the device has to be linked again. The local data is not touched here.
        if (codigo == 401)
            return (null, "Este equipo ya no está autorizado en la empresa. Desconéctalo y vuelve a conectarlo con el código; tus datos locales no se tocan.");

        // A 426 only counts as an old app when the error says "app_antigua". The minimum version
        // is saved to show it to the user.
        if (codigo == 426 && raiz.TryGetProperty("error", out JsonElement ea)
            && string.Equals(ea.GetString(), "app_antigua", StringComparison.OrdinalIgnoreCase))
        {
            VersionMinimaNube = raiz.TryGetProperty("minima", out JsonElement m) ? m.GetString() ?? "" : "";
            return (null, MensajeAppAntigua);
        }

        // Outside the 2xx range, the server's text is preferred. If the server sent no text, the
        // message includes the status code.
        if (codigo < 200 || codigo >= 300)
            return (null, raiz.TryGetProperty("error", out JsonElement er) ? er.GetString() : $"El servidor rechazó la sincronización ({codigo}).");

        // A 2xx answer with an "error" field is still an error.
        if (raiz.TryGetProperty("error", out JsonElement e))
            return (null, e.GetString());
        return (raiz, null);
    }

    // El corte de cada envío: por cantidad y por peso. Si la nube pide envíos más chicos, ambos
    // se reducen a la mitad.
    public static int TandaSubida { get; set; } = PorTanda;
    public static int TopeBytesSubida { get; set; } = 2000000;

    /// <summary>Registros que no pasan por tamaño aunque vaya A SOLAS (lo avisa el servidor).</summary>
    private static readonly HashSet<string> _noCaben = new();

    /// <summary>La versión mínima que pidió la nube la última vez que rechazó esta app.</summary>
    public static string VersionMinimaNube { get; private set; } = "";

    public static int CadaSegundos { get; private set; } = 5;

    /// <summary>
    /// Starting at int.MaxValue makes the first call to ConciliarFotos run at once. The
    /// short-circuit in ConciliarFotos keeps this value from ever being incremented.
    /// </summary>
    private static int _vueltasDesdeFotos = int.MaxValue;   // la primera vuelta ya concilia

    /// <summary>Anota en la tabla temporal los uuid que la nube lista bajo <paramref name="clave"/> (tabla -> [uuid]).</summary>
    internal static void CargarUuidsVistos(SqliteConnection cn, JsonElement json, string clave, Func<string, bool>? filtro, string destino = "sync_vistos")
    {
        if (!json.TryGetProperty(clave, out JsonElement m) || m.ValueKind != JsonValueKind.Object) return;
        foreach (JsonProperty tp in m.EnumerateObject())
        {
            // The filter drops whole tables by name before their uuid are read.
            if (filtro != null && !filtro(tp.Name)) continue;
            if (tp.Value.ValueKind != JsonValueKind.Array) continue;
            foreach (JsonElement e in tp.Value.EnumerateArray())
            {
                string u = e.GetString() ?? "";
                // Empty uuid are skipped, and repeats are ignored through INSERT OR IGNORE on the
                // key.
                if (u.Length == 0) continue;
                Db.Execute(cn, "INSERT OR IGNORE INTO " + destino + " (tabla, uuid) VALUES ($t, $u)", ("$t", tp.Name), ("$u", u));
            }
        }
    }
}
