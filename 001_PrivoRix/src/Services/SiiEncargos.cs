using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Cola de encargos para el SII: cualquier computador puede crear uno y lo recoge un computador con el
/// puente abierto. Sin puente encendido el encargo simplemente espera hasta caducar.
/// </summary>
public static partial class SiiEncargos
{
    // ---- Tipos de encargo. ----
    public const string TipoEstado    = "estado";
    public const string TipoRcv       = "rcv";
    public const string TipoDocumento = "documento";
    public const string TipoFacturaVenta = "factura_venta";
    public const string TipoNota      = "nota_preparar";
    public const string TipoFactura   = "factura_llenar";

    /// <summary>Los encargos de emisión: la nota a preparar y la factura a llenar.</summary>
    public static bool EsEmision(string? tipo) => tipo == TipoNota || tipo == TipoFactura;

    // ---- Ciclo de vida. ----
    public const string Pendiente = "pendiente";
    public const string Tomado    = "tomado";
    public const string EnCurso   = "en_curso";
    public const string Listo     = "listo";
    public const string Error     = "error";
    public const string Cancelado = "cancelado";
    public const string Caducado  = "caducado";

    /// <summary>
    /// This is text for users.
    /// </summary>
    public const string NoAlcanzoATomarlo = "no alcanzó a tomar el encargo a tiempo";

    /// <summary>Un encargo nace pendiente y dura hasta 15 minutos sin que ningún puente lo tome.</summary>
    public static readonly TimeSpan Caducidad = TimeSpan.FromMinutes(15);

    /// <summary>El latido del puente: sin cambios, no se vuelve a publicar antes de este plazo.</summary>
    public static readonly TimeSpan LatidoPuente = TimeSpan.FromMinutes(5);

    /// <summary>Cuánto tiempo después de su último latido se sigue considerando reciente un puente.</summary>
    public static readonly TimeSpan VigenciaPuente = TimeSpan.FromMinutes(12);

    // ---- Quién pide, para quién es y quién lo hace. ----
    /// <summary>Quién pide el encargo: el usuario y el computador desde el que lo pidió.</summary>
    public sealed record Quien(string Usuario, string UsuarioUuid, string Equipo, string EquipoNombre);

    public sealed record Encargo(
        long Id, string Uuid, string Tipo, string Clave, string Parametros, string Estado, string VentaUuid,
        string PedidoUsuario, string PedidoUsuarioUuid, string PedidoEquipo, string PedidoEquipoNombre,
        DateTime? CreadoUtc,
        // Quién lo hizo y la toma con que lo hizo.
        string EjecutorEquipo, string EjecutorNombre, string Toma, DateTime? TomadoUtc,
        DateTime? TerminadoUtc, string Resultado, string Mensaje,
        string ActualizadoEn, string Sello = "")
    {
        /// <summary>
        /// These four states are final. Pendiente, Tomado and EnCurso are not.
        /// </summary>
        public bool Terminado => Estado is Listo or Error or Cancelado or Caducado;

        /// <summary>
        /// Pendiente desde hace más de <see cref="Caducidad"/>; un pendiente sin fecha de creación se da
        /// por vencido.
        /// </summary>
        public bool Vencido(DateTime ahoraUtc) =>
            Estado == Pendiente
            && (CreadoUtc is not { } creado || ahoraUtc - creado > Caducidad);

        /// <summary>
        /// El parámetro como TEXTO, sea cual sea su tipo en el JSON: un número o un booleano se devuelve
        /// con su representación; si falta o el JSON no es un objeto, vacío.
        /// </summary>
        public string ParamTexto(string nombre)
        {
            try
            {
                // Blank parameters are read as an empty object. Invalid JSON is caught below and
                // returns "".
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(Parametros) ? "{}" : Parametros);
                // Numbers and booleans return their raw JSON text: true comes back as "true" and 5
                // as "5". A null comes back as "".
                return doc.RootElement.ValueKind != JsonValueKind.Object
                       || !doc.RootElement.TryGetProperty(nombre, out var v)
                    ? ""
                    : v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
            }
            catch (JsonException) { return ""; }
        }

        public bool ParamBool(string nombre)
        {
            var t = ParamTexto(nombre);
            // "True", "true" and "1" are accepted. Any other text, including "yes" or an empty
            // string, is false.
            return t is "True" or "true" or "1";
        }

        /// <summary>
        /// An empty or non-integer text, or one out of int range, gives 0, so 0 cannot be told
        /// apart from missing.
        /// </summary>
        public int ParamEntero(string nombre) =>
            int.TryParse(ParamTexto(nombre), out var n) ? n : 0;
    }

    private const string FormatoUtc = "yyyy-MM-dd HH:mm:ss";

    private const string Columnas =
        "id, uuid, tipo, clave, parametros, estado, venta_uuid, pedido_usuario,\n        pedido_usuario_uuid, pedido_equipo, pedido_equipo_nombre, creado_utc, ejecutor_equipo, ejecutor_nombre,\n        toma, tomado_utc, terminado_utc, resultado, mensaje, actualizado_en, sello";

    // Marca creciente: siempre posterior a la última escritura de la fila, aunque el reloj local vaya atrasado.
    private const string Creciente = @"max(datetime('now','localtime'),
            datetime(COALESCE(NULLIF(actualizado_en, ''), '2000-01-01 00:00:00'), '+1 second'),
            datetime(COALESCE(NULLIF(sello, ''), '2000-01-01 00:00:00'), '+1 second'))";

    // actualizado_en y sello suben juntos con la marca creciente.
    private const string SelloCreciente = @"actualizado_en = max(datetime('now','localtime'),
            datetime(COALESCE(NULLIF(actualizado_en, ''), '2000-01-01 00:00:00'), '+1 second'),
            datetime(COALESCE(NULLIF(sello, ''), '2000-01-01 00:00:00'), '+1 second')), sello = max(datetime('now','localtime'),
            datetime(COALESCE(NULLIF(actualizado_en, ''), '2000-01-01 00:00:00'), '+1 second'),
            datetime(COALESCE(NULLIF(sello, ''), '2000-01-01 00:00:00'), '+1 second'))";

    public static bool Conocido(string? tipo) =>
        tipo == TipoEstado || tipo == TipoRcv || tipo == TipoDocumento || tipo == TipoFacturaVenta
        || tipo == TipoNota || tipo == TipoFactura;

    /// <summary>
    /// Always stored in UTC with second precision. A DateTime of unspecified kind is treated as
    /// local when converted.
    /// </summary>
    public static string Utc(DateTime cuando) =>
        cuando.ToUniversalTime().ToString(FormatoUtc, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parsed as UTC. Empty text, or text in another format, gives null.
    /// </summary>
    public static DateTime? DeUtc(string? texto) =>
        DateTime.TryParseExact((texto ?? "").Trim(), FormatoUtc, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
            ? dt
            : null;

    private static Encargo DeFila(Dictionary<string, object?> f)
    {
        // NULL or DBNull becomes "", so empty strings stand in for missing values across the
        // record.
        string T(string c) => Convert.ToString(f[c], CultureInfo.InvariantCulture) ?? "";
        return new Encargo(
            Id: Convert.ToInt64(f["id"]),
            Uuid: T("uuid"),
            Tipo: T("tipo"),
            Clave: T("clave"),
            Parametros: T("parametros"),
            Estado: T("estado"),
            VentaUuid: T("venta_uuid"),
            PedidoUsuario: T("pedido_usuario"),
            PedidoUsuarioUuid: T("pedido_usuario_uuid"),
            PedidoEquipo: T("pedido_equipo"),
            PedidoEquipoNombre: T("pedido_equipo_nombre"),
            CreadoUtc: DeUtc(T("creado_utc")),
            EjecutorEquipo: T("ejecutor_equipo"),
            EjecutorNombre: T("ejecutor_nombre"),
            Toma: T("toma"),
            TomadoUtc: DeUtc(T("tomado_utc")),
            TerminadoUtc: DeUtc(T("terminado_utc")),
            Resultado: T("resultado"),
            Mensaje: SiiBridge.SinDatosAjenos(T("mensaje")),
            ActualizadoEn: T("actualizado_en"),
            Sello: T("sello"));
    }

    public static Encargo? Leer(Microsoft.Data.Sqlite.SqliteConnection cn, string uuid)
    {
        // Deleted rows are never returned.
        var fila = Db.Query(cn,
            $"SELECT {Columnas} FROM sii_encargos WHERE uuid = $u AND borrado = 0",
            ("$u", uuid)).FirstOrDefault();
        return fila is null ? null : DeFila(fila);
    }

    /// <summary>Pendientes y aún a tiempo, de los más viejos a los más nuevos.</summary>
    public static List<Encargo> Pendientes(Microsoft.Data.Sqlite.SqliteConnection cn, DateTime ahoraUtc) =>
        Db.Query(cn,
                $@"SELECT {Columnas} FROM sii_encargos
                         WHERE estado = 'pendiente' AND borrado = 0 ORDER BY creado_utc, id")
            .Select(DeFila)
            .Where(e => !e.Vencido(ahoraUtc))
            .ToList();

    /// <summary>¿Hay algún encargo pendiente en la cola?</summary>
    public static bool HayPendientes(Microsoft.Data.Sqlite.SqliteConnection cn) =>
        Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sii_encargos WHERE estado = 'pendiente' AND borrado = 0") > 0;

    /// <summary>
    /// El último encargo listo y con resultado para <paramref name="clave"/>, el más reciente primero.
    /// </summary>
    public static Encargo? UltimoListo(Microsoft.Data.Sqlite.SqliteConnection cn, string clave)
    {
        // An empty key is never reused, because it would match unrelated jobs.
        if (string.IsNullOrEmpty(clave)) return null;
        // Solo cuenta el que trae resultado: uno vacío no tapa a uno anterior válido.
        var fila = Db.Query(cn,
                $@"SELECT {Columnas} FROM sii_encargos
                                     WHERE clave = $c AND estado = 'listo' AND borrado = 0 AND resultado <> ''
                                     ORDER BY terminado_utc DESC, id DESC LIMIT 1",
                ("$c", clave))
            .FirstOrDefault();
        return fila is null ? null : DeFila(fila);
    }

    /// <summary>
    /// El encargo en marcha —pendiente a tiempo, tomado o en curso— con la misma <paramref name="clave"/>,
    /// el más antiguo primero: quien pide lo mismo puede esperar ese en vez de crear otro.
    /// </summary>
    /// <param name="salvoUuid">El propio encargo, que no se cuenta.</param>
    public static Encargo? Vivo(Microsoft.Data.Sqlite.SqliteConnection cn, string clave, DateTime ahoraUtc, string? salvoUuid = null)
    {
        if (string.IsNullOrEmpty(clave)) return null;
        // Filtering by time is done in memory after the SQL, because the time limit depends on the
        // state and type. The first alive row by creation date is returned, skipping salvoUuid.
        return Db.Query(cn,
                $@"SELECT {Columnas} FROM sii_encargos
                                WHERE clave = $c AND borrado = 0 AND estado IN ('pendiente','tomado','en_curso')
                                ORDER BY creado_utc, id",
                ("$c", clave))
            .Select(DeFila)
            .FirstOrDefault(e => e.Uuid != salvoUuid && SigueVivo(e, ahoraUtc));
    }

    /// <summary>
    /// A 'tomado' job stays alive 10 minutes for emission jobs and 3 for the rest, and 'en_curso'
    /// for 60, all counted from TomadoUtc. Without a take date it is never alive. For example, a
    /// note taken 4 minutes ago is alive, while an "estado" job taken 4 minutes ago is not.
    /// </summary>
    private static bool SigueVivo(Encargo e, DateTime ahoraUtc) => e.Estado switch
    {
        Pendiente => !e.Vencido(ahoraUtc),
        Tomado    => e.TomadoUtc is { } t && ahoraUtc - t < (EsEmision(e.Tipo) ? TimeSpan.FromMinutes(10)
                                                                               : TimeSpan.FromMinutes(3)),
        EnCurso   => e.TomadoUtc is { } t && ahoraUtc - t < TimeSpan.FromMinutes(60),
        _         => false,
    };

    /// <summary>
    /// Los últimos 50 encargos listos de <paramref name="tipo"/> pedidos por <paramref name="equipo"/>,
    /// del más nuevo al más viejo.
    /// </summary>
    public static List<Encargo> ListosDe(Microsoft.Data.Sqlite.SqliteConnection cn, string equipo, string tipo) =>
        Db.Query(cn,
                $@"SELECT {Columnas} FROM sii_encargos
                         WHERE pedido_equipo = $e AND tipo = $t AND estado = 'listo' AND borrado = 0
                         ORDER BY id DESC LIMIT 50",
                ("$e", equipo), ("$t", tipo))
            .Select(DeFila)
            .ToList();

    /// <summary>Revisa que los parámetros de un encargo no lleven secretos.</summary>
    public static void ExigirSinSecretos(string json)
    {
        // Invalid JSON throws JsonException here, so Crear refuses to save it.
        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        RevisarElemento(doc.RootElement);
    }

    private sealed class NombreCampo
    {
        public string? Nombre;
        /// <summary>
        /// A field name matches if it equals the secret word, starts with it plus "_", or ends with
        /// "_" plus it. "clave_sii" and "user_pin" match, but "clavesii" does not. Any name
        /// containing clavetributaria matches as well.
        /// </summary>
        internal bool Coincide(string s) => Nombre == s || Nombre!.StartsWith(s + "_") || Nombre.EndsWith("_" + s)
            || Nombre.Contains("clavetributaria") || Nombre.Contains("clave_tributaria");
    }

    private static readonly string[] NombresDeSecreto =
        { "clave", "password", "contrasena", "contraseña", "pass", "secret", "token", "pin" };

    /// <summary>Recorre todo el JSON: ningún campo, a ninguna profundidad, puede llamarse como un
    /// secreto. Los nombres se comparan en minúsculas y con «_» entre palabras (claveSii → clave_sii).</summary>
    private static void RevisarElemento(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray()) RevisarElemento(x);
        if (e.ValueKind != JsonValueKind.Object) return;
        foreach (var p in e.EnumerateObject())
        {
            var nombre = new StringBuilder();
            for (int i = 0; i < p.Name.Length; i++)
            {
                char c = p.Name[i];
                if (char.IsUpper(c) && i > 0 && char.IsLetterOrDigit(p.Name[i - 1]) && !char.IsUpper(p.Name[i - 1])) nombre.Append('_');
                nombre.Append(c is '-' or ' ' ? '_' : char.ToLowerInvariant(c));
            }
            var campo = new NombreCampo { Nombre = nombre.ToString() };
            if (NombresDeSecreto.Any(campo.Coincide))
                throw new InvalidOperationException("Un encargo no puede llevar secretos (campo «" + p.Name + "»).");
            RevisarElemento(p.Value);
        }
    }

    public static string Crear(
        Microsoft.Data.Sqlite.SqliteConnection cn, string tipo, string clave, object parametros,
        string? ventaUuid, Quien quien, DateTime ahoraUtc)
    {
        // Unknown types are refused before anything is written.
        if (!Conocido(tipo)) throw new InvalidOperationException("Tipo de encargo desconocido: " + tipo);
        // A string is stored as the JSON it already is; any other object is serialized. The secret
        // check runs on the final text before inserting.
        var json = parametros is string s ? s : JsonSerializer.Serialize(parametros ?? new { });
        ExigirSinSecretos(json);
        // The uuid has 32 hex characters without hyphens ("N" format).
        var uuid = Guid.NewGuid().ToString("N");
        Db.Execute(cn,
            @"INSERT INTO sii_encargos (uuid, tipo, clave, parametros, estado, venta_uuid, pedido_usuario,
                                                   pedido_usuario_uuid, pedido_equipo, pedido_equipo_nombre, creado_utc)
                         VALUES ($u, $t, $c, $p, 'pendiente', $v, $us, $uu, $e, $en, $cr)",
            ("$u", uuid), ("$t", tipo), ("$c", clave ?? ""), ("$p", json), ("$v", ventaUuid ?? ""),
            ("$us", quien.Usuario), ("$uu", quien.UsuarioUuid),
            ("$e", quien.Equipo), ("$en", quien.EquipoNombre), ("$cr", Utc(ahoraUtc)));
        return uuid;
    }

    /// <summary>
    /// Reescribe SOLO los campos pasados, con el sello creciente. <paramref name="condicion"/> es SQL
    /// adicional para el WHERE; los valores viajan siempre en parámetros ($p0…).
    /// </summary>
    public static int Cambiar(
        Microsoft.Data.Sqlite.SqliteConnection cn, string uuid, string? condicion,
        params (string campo, object? valor)[] cambios)
    {
        // Each change becomes "campo = $pN", numbered by position, and the values stay in
        // parameters. Field names and condicion are pasted into the SQL as they are, so they must
        // come from code, never from input. With no changes, only the stamp is updated.
        var sets = string.Join(", ", cambios.Select((c, i) => $"{c.campo} = $p{i}"));
        var ps = cambios.Select((c, i) => ($"$p{i}", c.valor)).Append(("$u", uuid)).ToArray();
        // The return value is the number of rows touched. A 0 means the uuid does not exist, the
        // row is deleted, or condicion no longer holds, and callers can use that to detect losing
        // a race.
        return Db.Execute(cn,
            $@"UPDATE sii_encargos SET {sets}{(sets.Length > 0 ? ", " : "")}{SelloCreciente}
                                  WHERE uuid = $u AND borrado = 0{(string.IsNullOrEmpty(condicion) ? "" : " AND (" + condicion + ")")}",
            ps);
    }

    /// <summary>
    /// Devuelve el encargo a como estaba en <paramref name="antes"/> si su cambio todavía no salió de la
    /// cola de sincronización, y retira ese cambio de la cola.
    /// </summary>
    /// <returns>true si se deshizo; false si el cambio ya se había enviado.</returns>
    public static bool DeshacerSiNoSubio(Microsoft.Data.Sqlite.SqliteConnection cn, Encargo antes)
    {
        // Checking the queue, restoring the row and deleting the queue entry happen as one unit,
        // so a send cannot slip in between them.
        using var tx = cn.BeginTransaction();
        var enCola = Db.Scalar<long>(cn,
            @"SELECT COUNT(*) FROM sync_cola
                                            WHERE tabla = 'sii_encargos' AND fila_uuid = $u AND enviado_en IS NULL",
            ("$u", antes.Uuid));
        // Nothing unsent remains in the sync queue, so the change has already left this computer
        // and stays. The commit only closes the transaction, which has written nothing.
        if (enCola == 0) { tx.Commit(); return false; }   // ya se envió: el cambio queda

        // This puts back the take fields, actualizado_en and sello exactly as they were, with no
        // increasing stamp. The row then looks as if the change never happened, because that
        // change is also pulled from the queue below.
        Db.Execute(cn,
            @"UPDATE sii_encargos SET estado = $e, ejecutor_equipo = $q, ejecutor_nombre = $n, toma = $t,
                                tomado_utc = $tu, actualizado_en = $a, sello = $s
                          WHERE uuid = $u",
            ("$e", antes.Estado), ("$q", antes.EjecutorEquipo), ("$n", antes.EjecutorNombre),
            ("$t", antes.Toma), ("$tu", antes.TomadoUtc is { } tu ? Utc(tu) : ""),
            ("$a", antes.ActualizadoEn), ("$s", antes.Sello), ("$u", antes.Uuid));
        // The queue entry is deleted in the same transaction as the rollback. Otherwise the undone
        // change could still be sent, or the rollback could stay without its queue entry removed.
        Db.Execute(cn,
            @"DELETE FROM sync_cola WHERE tabla = 'sii_encargos' AND fila_uuid = $u AND enviado_en IS NULL",
            ("$u", antes.Uuid));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Limpieza de los encargos pedidos por <paramref name="equipo"/>:
    ///   1. Los pendientes que nadie tomó a tiempo pasan a <c>Caducado</c>.
    ///   2. Los terminados hace más de tres días se marcan borrados y sin resultado ni parámetros, salvo
    ///      el último listo de cada clave.
    /// </summary>
    public static void Ordenar(Microsoft.Data.Sqlite.SqliteConnection cn, string equipo, DateTime ahoraUtc)
    {
        // (1) Los que esperaron de más.
        var lim = Utc(ahoraUtc - Caducidad);
        // creado_utc is compared as text. This works because Utc always writes "yyyy-MM-dd
        // HH:mm:ss", which sorts in time order. Rows with an empty date are skipped here, though
        // Vencido treats them as expired.
        foreach (var f in Db.Query(cn,
                     @"SELECT uuid FROM sii_encargos
                                          WHERE pedido_equipo = $e AND estado = 'pendiente' AND borrado = 0
                                            AND creado_utc <> '' AND creado_utc < $l",
                     ("$e", equipo), ("$l", lim)))
        {
            // The extra condition estado = 'pendiente' is checked again at write time. If another
            // computer took the job after the SELECT, the update touches 0 rows and the take is
            // not overwritten. TipoEstado holds "estado", so that pair writes the estado column.
            Cambiar(cn, (string)f["uuid"]!,
                "estado = 'pendiente'",
                (TipoEstado, Caducado), ("terminado_utc", Utc(ahoraUtc)),
                ("mensaje", "Ningún computador con el puente SII tomó este encargo a tiempo."));
        }

        // (2) Lo terminado y viejo, salvo el último listo de cada clave.
        var hace3 = Utc(ahoraUtc - TimeSpan.FromDays(3));
        // Old finished jobs are soft-deleted and stripped of result and parameters. The newest
        // 'listo' with a non-empty key (highest id) is kept, so UltimoListo still finds a reusable
        // result. Jobs with an empty key get no such protection.
        foreach (var f in Db.Query(cn,
                     @"SELECT e.uuid FROM sii_encargos e
                                          WHERE e.pedido_equipo = $e AND e.borrado = 0
                                            AND e.estado IN ('listo','error','cancelado','caducado')
                                            AND e.creado_utc <> '' AND e.creado_utc < $v
                                            AND NOT (e.estado = 'listo' AND e.clave <> '' AND e.id =
                                                     (SELECT MAX(x.id) FROM sii_encargos x
                                                       WHERE x.clave = e.clave AND x.estado = 'listo' AND x.borrado = 0))",
                     ("$e", equipo), ("$v", hace3)))
        {
            // The row is marked borrado instead of deleted, so the change goes through Cambiar
            // with an increasing stamp like any other update.
            Cambiar(cn, (string)f["uuid"]!, null,
                ("borrado", 1), ("resultado", ""), ("parametros", "{}"));
        }
    }

    // ================= Puentes =================
    /// <summary>
    /// Los puentes publicados, uno por equipo (sin distinguir mayúsculas): de cada equipo, el latido más
    /// reciente.
    /// </summary>
    public static List<Puente> Puentes(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var puentes = new List<Puente>();
        foreach (var f in Db.Query(cn,
                     @"SELECT equipo, nombre, sistema, puente, sesion, atiende, acepta_emision,
                                                version_puente, version_app, mensaje, visto_utc
                                           FROM sii_puentes WHERE borrado = 0 ORDER BY visto_utc DESC, id DESC"))
        {
            string T(string c) => Convert.ToString(f[c], CultureInfo.InvariantCulture) ?? "";
            // A NULL reads as 0, which is false. Only exactly 1 counts as true.
            bool B(string c) => Convert.ToInt64(f[c] ?? 0L) == 1;
            var equipo = T("equipo");
            // Rows arrive newest first, so the first row for each computer is its latest beat.
            // Later ones are dropped, compared ignoring case.
            if (!vistos.Add(equipo)) continue;   // ya va el más reciente de esta instalación
            puentes.Add(new Puente(equipo, T("nombre"), T("sistema"), B("puente"), B("sesion"),
                B("atiende"), B("acepta_emision"), T("version_puente"), T("version_app"),
                T("mensaje"), DeUtc(T("visto_utc"))));
        }
        return puentes;
    }

    /// <summary>
    /// Publica el estado de un puente. Sin cambios y con un latido reciente no escribe nada.
    /// Devuelve si escribió.
    /// </summary>
    public static bool PublicarPuente(Microsoft.Data.Sqlite.SqliteConnection cn, Puente p, DateTime ahoraUtc)
    {
        // The oldest non-deleted row for the computer is updated, compared with its exact equipo.
        // Puentes, however, groups ignoring case, so different spellings create separate rows
        // here.
        var actual = Db.Query(cn,
                @"SELECT id, nombre, sistema, puente, sesion, atiende, acepta_emision, version_puente,
                                           version_app, mensaje, visto_utc
                                      FROM sii_puentes WHERE equipo = $e AND borrado = 0 ORDER BY id LIMIT 1",
                ("$e", p.Equipo))
            .FirstOrDefault();
        if (actual is null)
        {
            Db.Execute(cn,
                @"INSERT INTO sii_puentes (equipo, nombre, sistema, puente, sesion, atiende, acepta_emision,
                                                      version_puente, version_app, mensaje, visto_utc)
                             VALUES ($e, $n, $s, $p, $se, $a, $em, $vp, $va, $m, $v)",
                ("$e", p.Equipo), ("$n", p.Nombre), ("$s", p.Sistema), ("$p", p.Encendido ? 1 : 0),
                ("$se", p.Sesion ? 1 : 0), ("$a", p.Atiende ? 1 : 0), ("$em", p.AceptaEmision ? 1 : 0),
                ("$vp", p.VersionPuente), ("$va", p.VersionApp), ("$m", p.Mensaje), ("$v", Utc(ahoraUtc)));
            return true;
        }

        // Values are compared as text and flags as 1 or 0, the same way Puentes reads them.
        string T(string c) => Convert.ToString(actual[c], CultureInfo.InvariantCulture) ?? "";
        bool B(string c) => Convert.ToInt64(actual[c] ?? 0L) == 1;
        var cambio = T("nombre") != p.Nombre || T("sistema") != p.Sistema
                     || B("puente") != p.Encendido || B("sesion") != p.Sesion || B("atiende") != p.Atiende
                     || B("acepta_emision") != p.AceptaEmision
                     || T("version_puente") != p.VersionPuente || T("version_app") != p.VersionApp
                     || T("mensaje") != p.Mensaje;
        var visto = DeUtc(T("visto_utc"));
        // The write is skipped only if nothing changed, the last beat is under 5 minutes old, and
        // it is not in the future. If the clock went backwards (ahoraUtc < antes), it writes again
        // so visto_utc does not stay stuck ahead.
        if (!cambio && visto is { } antes && ahoraUtc - antes < LatidoPuente && ahoraUtc >= antes)
            return false; // sin cambios y con latido reciente: no hay nada que escribir

        Db.Execute(cn,
            @"UPDATE sii_puentes SET nombre = $n, sistema = $s, puente = $p, sesion = $se, atiende = $a,
                                acepta_emision = $em, version_puente = $vp, version_app = $va, mensaje = $m, visto_utc = $v
                          WHERE id = $id",
            ("$n", p.Nombre), ("$s", p.Sistema), ("$p", p.Encendido ? 1 : 0),
            ("$se", p.Sesion ? 1 : 0), ("$a", p.Atiende ? 1 : 0), ("$em", p.AceptaEmision ? 1 : 0),
            ("$vp", p.VersionPuente), ("$va", p.VersionApp), ("$m", p.Mensaje), ("$v", Utc(ahoraUtc)), ("$id", actual["id"]));
        return true;
    }

    public sealed record Puente(
        string Equipo, string Nombre, string Sistema, bool Encendido, bool Sesion, bool Atiende,
        bool AceptaEmision, string VersionPuente, string VersionApp, string Mensaje, DateTime? VistoUtc)
    {
        /// <summary>
        /// Duration() takes the absolute difference, so a beat up to 12 minutes in the future
        /// (clocks out of step) also counts as recent.
        /// </summary>
        public bool Reciente(DateTime ahoraUtc) =>
            VistoUtc is { } v && (ahoraUtc - v).Duration() <= VigenciaPuente;

        public bool Disponible(DateTime ahoraUtc) => Encendido && Atiende && Reciente(ahoraUtc);

        /// <summary>Listo para recoger un encargo: disponible y con una sesión abierta.</summary>
        public bool Listo(DateTime ahoraUtc) => Disponible(ahoraUtc) && Sesion;

        /// <summary>Cómo se rotula: el nombre del sistema, si dio uno.</summary>
        public string SistemaTexto => Sistema.Length > 0 ? Sistema : "Computador";

        public string VistoTexto(DateTime ahoraUtc)
        {
            // With no beat recorded, this shows "sin señal".
            if (VistoUtc is not { } v) return "sin señal";
            var hace = ahoraUtc - v;
            // Below 90 seconds it shows "hace un momento". From there it rounds, so 100 seconds
            // shows "hace 2 min" and 90 minutes shows "hace 2 h".
            if (hace < TimeSpan.FromMinutes(1.5)) return "hace un momento";
            if (hace < TimeSpan.FromHours(1)) return $"hace {(int)Math.Round(hace.TotalMinutes)} min";
            if (hace < TimeSpan.FromHours(24)) return $"hace {(int)Math.Round(hace.TotalHours)} h";
            // Beyond a day, it shows the local date in dd-MM-yyyy.
            return "el " + v.ToLocalTime().ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }
    }
}
