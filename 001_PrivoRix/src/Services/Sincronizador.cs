using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// El motor de la sincronización con la nube: arma el paquete de una fila propia (con sus detalles)
/// para subirlo y aplica el que llega. Entre equipos las filas se conocen por su uuid: los enlaces
/// (columnas que apuntan al id de otra tabla propia) viajan como el uuid de la fila apuntada y se
/// traducen al id local al aplicar. Qué tabla viaja y cómo lo dice <see cref="MapaSync"/>.
/// </summary>
public static class Sincronizador
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private static string Ahora() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    public enum Resultado { Aplicado, FaltaDependencia, Ignorado }

    /// <summary>Lo que pasó al aplicar: <c>Detalle</c> = qué falta, o «parcial» si entró sin algún enlace.</summary>
    public sealed record Aplicacion(Resultado Que, string Detalle, IReadOnlyList<(string Tabla, string Uuid)> Faltantes);

    /// <summary>Lo que hizo el barrido de la revisión completa; <c>Detenido</c> dice por qué no quitó nada.</summary>
    public sealed record Barrido(int Quitados, int Marcados, long Revisados, string? Detenido);

    /// <summary>Una fila de detalle que viaja con su padre.</summary>
    public sealed record FilaDetalle(Dictionary<string, object?>? Datos, Dictionary<string, string>? Enlaces);

    /// <summary>Un cambio de una fila propia: alta, cambio o baja, con sus datos, sus enlaces por uuid
    /// (columna → uuid) y sus filas de detalle (tabla hija → filas).</summary>
    public sealed record Paquete(string Tabla, string Uuid, string Operacion, string ActualizadoEn,
        Dictionary<string, object?>? Datos, Dictionary<string, string>? Enlaces, Dictionary<string, List<FilaDetalle>>? Detalles);

    public static string AJson(Paquete p) => JsonSerializer.Serialize(p, Json);

    /// <summary>El paquete de un texto JSON; null si le falta la tabla o el uuid.</summary>
    public static Paquete? DeJson(string json)
    {
        var p = JsonSerializer.Deserialize<Paquete>(json, Json);
        if (p is null || string.IsNullOrEmpty(p.Tabla) || string.IsNullOrEmpty(p.Uuid)) return null;
        return p with { Operacion = p.Operacion ?? "cambio", ActualizadoEn = p.ActualizadoEn ?? "" };
    }

    // ---- El esquema (se lee una vez por versión del esquema de la base) ----------------------------

    private static readonly object Sync = new();
    private static string _version = "";
    private static readonly Dictionary<string, HashSet<string>> _columnas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Dictionary<string, string>> _enlaces = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _tablas = new(StringComparer.OrdinalIgnoreCase);
    private static List<string>? _orden;

    private static void Vigente(SqliteConnection cn)
    {
        var version = cn.DataSource + "|" + Db.Scalar<long>(cn, "PRAGMA schema_version");
        if (version == _version) return;
        _columnas.Clear(); _enlaces.Clear(); _orden = null;
        _tablas = new HashSet<string>(Db.Query(cn, "SELECT name FROM sqlite_master WHERE type = 'table'")
            .Select(r => Convert.ToString(r["name"]) ?? ""), StringComparer.OrdinalIgnoreCase);
        _version = version;
    }

    private static bool Existe(SqliteConnection cn, string tabla) { lock (Sync) { Vigente(cn); return _tablas.Contains(tabla); } }

    private static HashSet<string> Columnas(SqliteConnection cn, string tabla)
    {
        lock (Sync)
        {
            Vigente(cn);
            if (!_columnas.TryGetValue(tabla, out var c))
                _columnas[tabla] = c = new HashSet<string>(Db.Query(cn, $"PRAGMA table_info({tabla})")
                    .Select(r => Convert.ToString(r["name"]) ?? ""), StringComparer.OrdinalIgnoreCase);
            return c;
        }
    }

    /// <summary>Todas las columnas que apuntan a otra tabla (columna → tabla): las FK declaradas, las
    /// «x_id» que nombran una tabla propia (x + s / es) y las de <see cref="MapaSync.EnlacesImplicitos"/>,
    /// sin las de <see cref="MapaSync.NoSonEnlaces"/>.</summary>
    private static Dictionary<string, string> EnlacesCrudos(SqliteConnection cn, string tabla)
    {
        var cols = Columnas(cn, tabla);
        lock (Sync)
        {
            if (_enlaces.TryGetValue(tabla, out var e)) return e;
            e = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Db.Query(cn, $"PRAGMA foreign_key_list({tabla})"))
                if (f["from"] is string de && f["table"] is string a && (f["to"] is null || string.Equals(f["to"] as string, "id", StringComparison.OrdinalIgnoreCase)))
                    e.TryAdd(de, a);
            foreach (var c in cols.Where(c => c.EndsWith("_id", StringComparison.OrdinalIgnoreCase) && !e.ContainsKey(c)))
                if (new[] { c[..^3] + "s", c[..^3] + "es" }.FirstOrDefault(MapaSync.EsPropia) is { } t) e[c] = t;
            if (MapaSync.EnlacesImplicitos.TryGetValue(tabla, out var imp))
                foreach (var (c, t) in imp) if (cols.Contains(c)) e[c] = t;
            if (MapaSync.NoSonEnlaces.TryGetValue(tabla, out var no))
                foreach (var c in no) e.Remove(c);
            return _enlaces[tabla] = e;
        }
    }

    /// <summary>Los enlaces que se traducen por uuid: a tablas propias, salvo las de id fijo (roles,
    /// medios de pago), cuyo id vale igual en todos los equipos.</summary>
    private static Dictionary<string, string> Enlaces(SqliteConnection cn, string tabla) =>
        EnlacesCrudos(cn, tabla).Where(e => MapaSync.EsPropia(e.Value) && !MapaSync.IdsFijos.ContainsKey(e.Value))
            .ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>La columna de la tabla de detalle que apunta a su padre.</summary>
    private static string? ColumnaDelPadre(SqliteConnection cn, string hijo, string padre) =>
        Existe(cn, hijo) ? EnlacesCrudos(cn, hijo).FirstOrDefault(e => string.Equals(e.Value, padre, StringComparison.OrdinalIgnoreCase)).Key : null;

    private static IEnumerable<string> HijosDe(string tabla) =>
        MapaSync.Detalles.Where(d => string.Equals(d.Value, tabla, StringComparison.OrdinalIgnoreCase)).Select(d => d.Key);

    /// <summary>Las tablas propias en el orden en que viajan: cada una después de las que apunta
    /// (también por sus detalles). Un ciclo se corta en el orden del mapa.</summary>
    public static List<string> OrdenDeViaje(SqliteConnection cn)
    {
        lock (Sync) { Vigente(cn); if (_orden is not null) return new List<string>(_orden); }
        var tablas = MapaSync.Propias.Where(t => Existe(cn, t)).ToList();
        var deps = tablas.ToDictionary(t => t, t => Enlaces(cn, t).Values.Where(d => !string.Equals(d, t, StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        foreach (var (hijo, padre) in MapaSync.Detalles)
            if (deps.TryGetValue(padre, out var dp) && Existe(cn, hijo))
                foreach (var d in Enlaces(cn, hijo).Values) if (!string.Equals(d, padre, StringComparison.OrdinalIgnoreCase)) dp.Add(d);
        var orden = new List<string>();
        var puestas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (orden.Count < tablas.Count)
        {
            var listas = tablas.Where(t => !puestas.Contains(t) && deps[t].All(d => puestas.Contains(d) || !deps.ContainsKey(d))).ToList();
            if (listas.Count == 0) listas.Add(tablas.First(t => !puestas.Contains(t)));
            foreach (var t in listas) { orden.Add(t); puestas.Add(t); }
        }
        lock (Sync) _orden = orden;
        return new List<string>(orden);
    }

    // ---- Ids y uuid ---------------------------------------------------------------------------------

    /// <summary>El id local de la fila con ese uuid (o con el uuid en que se fundió); null si no está.</summary>
    private static long? IdDe(SqliteConnection cn, string tabla, string uuid)
    {
        var id = Db.Scalar<long?>(cn, $"SELECT id FROM {tabla} WHERE uuid = $u", ("$u", uuid));
        if (id is not null) return id;
        var otro = Db.Scalar<string>(cn, "SELECT uuid_a FROM sync_alias WHERE uuid_de = $u", ("$u", uuid));
        return string.IsNullOrEmpty(otro) ? null : Db.Scalar<long?>(cn, $"SELECT id FROM {tabla} WHERE uuid = $u", ("$u", otro));
    }

    /// <summary>El sello (actualizado_en) de la fila local con ese uuid; null si no está.</summary>
    public static string? SelloLocal(SqliteConnection cn, string tabla, string uuid)
    {
        if (!MapaSync.EsPropia(tabla) || !Existe(cn, tabla) || !Columnas(cn, tabla).Contains("actualizado_en")) return null;
        return IdDe(cn, tabla, uuid) is { } id
            ? Db.Scalar<string>(cn, $"SELECT actualizado_en FROM {tabla} WHERE id = $i", ("$i", id)) : null;
    }

    private static object? AJsonValor(object? v) => v is byte[] b ? new Dictionary<string, string> { ["b64"] = Convert.ToBase64String(b) } : v;

    private static object? DeJsonValor(object? v) => v is not JsonElement e ? v : e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.Object when e.TryGetProperty("b64", out var b) => Convert.FromBase64String(b.GetString() ?? ""),
        _ => null,
    };

    /// <summary>Los datos de una fila para viajar: sin id ni las columnas indicadas; cada enlace va
    /// como el uuid de la fila apuntada.</summary>
    private static (Dictionary<string, object?> Datos, Dictionary<string, string> Enlaces) Viajera(
        SqliteConnection cn, string tabla, Dictionary<string, object?> fila, string? sinColumna)
    {
        var enlaces = Enlaces(cn, tabla);
        var datos = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var uuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (c, v) in fila)
        {
            if (string.Equals(c, "id", StringComparison.OrdinalIgnoreCase) || string.Equals(c, sinColumna, StringComparison.OrdinalIgnoreCase)) continue;
            if (v is not null && enlaces.TryGetValue(c, out var destino) && Existe(cn, destino)
                && Db.Scalar<string>(cn, $"SELECT uuid FROM {destino} WHERE id = $i", ("$i", v)) is { Length: > 0 } u)
            {
                uuids[c] = u;
                datos[c] = null;
                continue;
            }
            datos[c] = AJsonValor(v);
        }
        return (datos, uuids);
    }

    // ---- Subir ----------------------------------------------------------------------------------------

    /// <summary>El paquete de la fila para subirla; null si ya no existe (salvo una baja, que viaja sin datos).</summary>
    public static Paquete? Empaquetar(SqliteConnection cn, string tabla, string uuid, string operacion)
    {
        if (!MapaSync.EsPropia(tabla) || !Existe(cn, tabla)) return null;
        var fila = Db.Query(cn, $"SELECT * FROM {tabla} WHERE uuid = $u", ("$u", uuid)).FirstOrDefault();
        if (fila is null) return operacion == "baja" ? new Paquete(tabla, uuid, "baja", Ahora(), null, null, null) : null;
        var (datos, enlaces) = Viajera(cn, tabla, fila, null);
        var detalles = new Dictionary<string, List<FilaDetalle>>(StringComparer.OrdinalIgnoreCase);
        foreach (var hijo in HijosDe(tabla))
        {
            if (ColumnaDelPadre(cn, hijo, tabla) is not { } col) continue;
            detalles[hijo] = Db.Query(cn, $"SELECT * FROM {hijo} WHERE {col} = $p ORDER BY rowid", ("$p", fila["id"]))
                .Select(h => Viajera(cn, hijo, h, col)).Select(v => new FilaDetalle(v.Datos, v.Enlaces)).ToList();
        }
        return new Paquete(tabla, uuid, operacion, Convert.ToString(fila.GetValueOrDefault("actualizado_en")) ?? "", datos, enlaces, detalles);
    }

    /// <summary>Encola todas las filas propias para la primera subida. Devuelve cuántas quedaron en cola.</summary>
    public static long EncolarTodo(SqliteConnection cn)
    {
        foreach (var t in OrdenDeViaje(cn))
        {
            if (!Columnas(cn, t).Contains("uuid")) continue;
            // Una fila sin uuid no se puede conocer en otro equipo: se le da uno (el disparador la encola).
            Db.Execute(cn, $"UPDATE {t} SET uuid = lower(hex(randomblob(16))) WHERE uuid IS NULL OR uuid = ''");
            Db.Execute(cn, $@"INSERT INTO sync_cola (tabla, fila_uuid, operacion, encolado_en)
                              SELECT $t, uuid, 'alta', datetime('now','localtime') FROM {t} WHERE uuid IS NOT NULL AND uuid <> ''
                              ON CONFLICT (tabla, fila_uuid) WHERE enviado_en IS NULL DO NOTHING", ("$t", t));
        }
        return MapaSync.Pendientes(cn);
    }

    // ---- Aplicar --------------------------------------------------------------------------------------

    /// <summary>
    /// Aplica un paquete que llegó de la nube. Se ignora si aquí hay un cambio más nuevo. Si le falta
    /// una fila a la que apunta, espera (FaltaDependencia), salvo con <paramref name="aceptarParcial"/>:
    /// entonces entra con ese enlace vacío y el detalle «parcial». Con <paramref name="sinEco"/> lo
    /// aplicado no vuelve a la cola de subida.
    /// </summary>
    public static Aplicacion Aplicar(SqliteConnection cn, Paquete p, bool sinEco, bool aceptarParcial)
    {
        var t = p.Tabla;
        if (!MapaSync.EsPropia(t) || !Existe(cn, t)) return new Aplicacion(Resultado.Ignorado, "tabla que no viaja", []);
        var cols = Columnas(cn, t);
        var id = IdDe(cn, t, p.Uuid);
        var uuidAntes = id is { } i0 ? Db.Scalar<string>(cn, $"SELECT uuid FROM {t} WHERE id = $i", ("$i", i0)) : null;
        if (id is null && MapaSync.EsSingleton(t)) id = Db.Scalar<long?>(cn, $"SELECT MIN(id) FROM {t}");
        // Una fila que ya existe aquí con la misma identidad (mismo RUT, mismo código…) es la misma.
        if (id is null && p.Operacion != "baja" && p.Datos is { } d0 && MapaSync.ClavesDeIdentidad.TryGetValue(t, out var claves)
            && claves.All(c => cols.Contains(c) && DeJsonValor(d0.GetValueOrDefault(c)) is not null))
            id = Db.Scalar<long?>(cn, $"SELECT id FROM {t} WHERE " + string.Join(" AND ", claves.Select((c, k) => $"{c} = $k{k}")) + " LIMIT 1",
                claves.Select((c, k) => ($"$k{k}", DeJsonValor(d0[c]))).ToArray());
        if (id is { } i1 && uuidAntes is null && cols.Contains("uuid"))
            uuidAntes = Db.Scalar<string>(cn, $"SELECT uuid FROM {t} WHERE id = $i", ("$i", i1));

        if (id is { } iv && cols.Contains("actualizado_en") && p.ActualizadoEn.Length > 0
            && string.CompareOrdinal(Db.Scalar<string>(cn, $"SELECT actualizado_en FROM {t} WHERE id = $i", ("$i", iv)) ?? "", p.ActualizadoEn) > 0)
            return new Aplicacion(Resultado.Ignorado, "aquí hay un cambio más nuevo", []);

        if (p.Operacion == "baja")
        {
            if (id is not { } ib) return new Aplicacion(Resultado.Ignorado, "no está aquí", []);
            if (MapaSync.SeEliminanAlRecibirBaja.Contains(t) || !cols.Contains("borrado")) QuitarFila(cn, t, ib);
            else Db.Execute(cn, $"UPDATE {t} SET borrado = 1{(cols.Contains("actualizado_en") && p.ActualizadoEn.Length > 0 ? ", actualizado_en = $a" : "")} WHERE id = $i",
                ("$a", p.ActualizadoEn), ("$i", ib));
            if (sinEco) SinEco(cn, p.Uuid);
            return new Aplicacion(Resultado.Aplicado, "", []);
        }

        // Los enlaces, al id local; lo que no está se anota como faltante.
        var faltan = new List<(string Tabla, string Uuid)>();
        Dictionary<string, object?> Traducir(string tabla, Dictionary<string, string>? uuids)
        {
            var r = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var enlaces = Enlaces(cn, tabla);
            foreach (var (c, u) in uuids ?? new())
            {
                if (!enlaces.TryGetValue(c, out var destino) || !Existe(cn, destino)) continue;
                var local = IdDe(cn, destino, u);
                if (local is null) faltan.Add((destino, u));
                r[c] = local;
            }
            return r;
        }
        var valores = Traducir(t, p.Enlaces);
        var detalles = (p.Detalles ?? new()).Where(h => MapaSync.Detalles.TryGetValue(h.Key, out var padre)
                && string.Equals(padre, t, StringComparison.OrdinalIgnoreCase) && ColumnaDelPadre(cn, h.Key, t) is not null)
            .Select(h => (Hijo: h.Key, Filas: h.Value.Select(f => (f.Datos, Enlaces: Traducir(h.Key, f.Enlaces))).ToList())).ToList();
        if (faltan.Count > 0 && !aceptarParcial)
            return new Aplicacion(Resultado.FaltaDependencia,
                "falta " + string.Join(", ", faltan.Distinct().Take(3).Select(f => f.Tabla + " " + f.Uuid)), faltan.Distinct().ToList());

        var nuevos = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (c, v) in p.Datos ?? new())
            if (cols.Contains(c) && !string.Equals(c, "id", StringComparison.OrdinalIgnoreCase) && (id is null || !MapaSync.EsColumnaDeCadaEquipo(t, c)))
                nuevos[c] = DeJsonValor(v);
        foreach (var (c, v) in valores) nuevos[c] = v;
        if (cols.Contains("uuid")) nuevos["uuid"] = p.Uuid;
        if (cols.Contains("actualizado_en") && p.ActualizadoEn.Length > 0) nuevos["actualizado_en"] = p.ActualizadoEn;
        var nombres = nuevos.Keys.ToList();
        var args = nombres.Select((c, k) => ($"$v{k}", nuevos[c])).ToList();
        if (id is { } iu)
        {
            if (nombres.Count > 0)
                Db.Execute(cn, $"UPDATE {t} SET " + string.Join(", ", nombres.Select((c, k) => $"{c} = $v{k}")) + " WHERE id = $id",
                    args.Append(("$id", (object?)iu)).ToArray());
        }
        else
        {
            Db.Execute(cn, $"INSERT INTO {t} (" + string.Join(", ", nombres) + ") VALUES (" + string.Join(", ", nombres.Select((_, k) => $"$v{k}")) + ")",
                args.ToArray());
            id = Db.LastInsertId(cn);
            // El disparador del alta le pone la hora de este equipo: se deja la del cambio que llegó.
            if (nuevos.ContainsKey("actualizado_en"))
                Db.Execute(cn, $"UPDATE {t} SET actualizado_en = $a WHERE id = $i", ("$a", p.ActualizadoEn), ("$i", id));
        }
        // La fila local tenía otro uuid (misma identidad o tabla de una sola fila): queda el alias.
        if (!string.IsNullOrEmpty(uuidAntes) && uuidAntes != p.Uuid)
            Alias(cn, uuidAntes, p.Uuid);

        // Los detalles llegan completos: reemplazan a los de aquí.
        foreach (var (hijo, filas) in detalles)
        {
            var col = ColumnaDelPadre(cn, hijo, t)!;
            var colsHijo = Columnas(cn, hijo);
            Db.Execute(cn, $"DELETE FROM {hijo} WHERE {col} = $p", ("$p", id));
            foreach (var (datos, enlaces) in filas)
            {
                var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var (c, v) in datos ?? new())
                    if (colsHijo.Contains(c) && !string.Equals(c, "id", StringComparison.OrdinalIgnoreCase)) fila[c] = DeJsonValor(v);
                foreach (var (c, v) in enlaces) fila[c] = v;
                fila[col] = id;
                var n = fila.Keys.ToList();
                Db.Execute(cn, $"INSERT INTO {hijo} (" + string.Join(", ", n) + ") VALUES (" + string.Join(", ", n.Select((_, k) => $"$v{k}")) + ")",
                    n.Select((c, k) => ($"$v{k}", fila[c])).ToArray());
            }
        }
        if (sinEco) SinEco(cn, p.Uuid);
        return new Aplicacion(Resultado.Aplicado, faltan.Count > 0 ? "parcial" : "", faltan.Distinct().ToList());
    }

    /// <summary>Anota que el uuid <paramref name="de"/> ahora es <paramref name="a"/> (uno por uuid).</summary>
    private static void Alias(SqliteConnection cn, string de, string a)
    {
        Db.Execute(cn, "DELETE FROM sync_alias WHERE uuid_de = $d", ("$d", de));
        Db.Execute(cn, "INSERT INTO sync_alias (uuid_de, uuid_a) VALUES ($d, $a)", ("$d", de), ("$a", a));
    }

    /// <summary>Lo que escribieron los disparadores al aplicar algo que vino de la nube no se sube de vuelta.</summary>
    private static void SinEco(SqliteConnection cn, string uuid) =>
        Db.Execute(cn, "DELETE FROM sync_cola WHERE fila_uuid = $u AND enviado_en IS NULL", ("$u", uuid));

    /// <summary>Borra la fila con sus detalles y lo que muere con ella (<see cref="MapaSync.MuerenCon"/>).</summary>
    private static void QuitarFila(SqliteConnection cn, string tabla, long id)
    {
        foreach (var hijo in HijosDe(tabla))
            if (ColumnaDelPadre(cn, hijo, tabla) is { } col) Db.Execute(cn, $"DELETE FROM {hijo} WHERE {col} = $p", ("$p", id));
        if (MapaSync.MuerenCon.TryGetValue(tabla, out var mueren))
            foreach (var (hija, fk) in mueren)
                if (Existe(cn, hija) && Columnas(cn, hija).Contains(fk))
                    foreach (var r in Db.Query(cn, $"SELECT id FROM {hija} WHERE {fk} = $p", ("$p", id)))
                        QuitarFila(cn, hija, Convert.ToInt64(r["id"]));
        Db.Execute(cn, $"DELETE FROM {tabla} WHERE id = $i", ("$i", id));
    }

    // ---- Fusiones y revisión completa -------------------------------------------------------------

    /// <summary>
    /// La nube fundió la fila <paramref name="de"/> de este equipo con la <paramref name="a"/> que ya
    /// tenía de otro (mismo RUT, mismo código…). Aquí queda una sola: si ya está la otra, lo que
    /// apuntaba a esta pasa a apuntar a aquella y esta se quita; si no, esta toma el uuid de aquella.
    /// Devuelve true si cambió algo.
    /// </summary>
    public static bool Fusionar(SqliteConnection cn, string tabla, string de, string a)
    {
        if (!MapaSync.EsPropia(tabla) || !Existe(cn, tabla) || de.Length == 0 || a.Length == 0 || de == a) return false;
        var idDe = Db.Scalar<long?>(cn, $"SELECT id FROM {tabla} WHERE uuid = $u", ("$u", de));
        if (idDe is null) return false;
        var idA = Db.Scalar<long?>(cn, $"SELECT id FROM {tabla} WHERE uuid = $u", ("$u", a));
        if (idA is null)
        {
            Db.Execute(cn, $"UPDATE {tabla} SET uuid = $a WHERE id = $i", ("$a", a), ("$i", idDe));
            SinEco(cn, a);
        }
        else
        {
            foreach (var t in MapaSync.Propias.Concat(MapaSync.Detalles.Keys).Where(x => Existe(cn, x)))
                foreach (var (c, destino) in EnlacesCrudos(cn, t))
                    if (string.Equals(destino, tabla, StringComparison.OrdinalIgnoreCase))
                        Db.Execute(cn, $"UPDATE {t} SET {c} = $a WHERE {c} = $d", ("$a", idA), ("$d", idDe));
            QuitarFila(cn, tabla, idDe.Value);
        }
        SinEco(cn, de);
        Alias(cn, de, a);
        return true;
    }

    /// <summary>
    /// Revisión completa: quita lo que este equipo tiene y la nube no listó (tabla temporal sync_vistos).
    /// Solo mira lo anterior a <paramref name="desde"/> y nunca lo que espera subir. Las tablas de
    /// <see cref="MapaSync.SeEliminanAlRecibirBaja"/> se borran; las demás se marcan borradas. Si habría
    /// que quitar más que <paramref name="tope"/> (fracción) de lo revisado, no quita nada.
    /// </summary>
    public static Barrido BarrerNoVistos(SqliteConnection cn, string desde, double tope)
    {
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sync_vistos") == 0)
            return new Barrido(0, 0, 0, "la nube no entregó su lista de registros");
        var quitar = new List<(string Tabla, long Id, string Uuid)>();
        long revisados = 0;
        foreach (var t in OrdenDeViaje(cn))
        {
            var cols = Columnas(cn, t);
            if (MapaSync.EsSingleton(t) || !cols.Contains("uuid")) continue;
            var antes = cols.Contains("actualizado_en") ? " AND IFNULL(x.actualizado_en, '') < $d" : "";
            var vivas = MapaSync.SeEliminanAlRecibirBaja.Contains(t) || !cols.Contains("borrado") ? "" : " AND IFNULL(x.borrado, 0) = 0";
            revisados += Db.Scalar<long>(cn, $"SELECT COUNT(*) FROM {t} x WHERE x.uuid IS NOT NULL AND x.uuid <> ''{antes}", ("$d", desde));
            foreach (var r in Db.Query(cn, $@"SELECT x.id, x.uuid FROM {t} x
                                              WHERE x.uuid IS NOT NULL AND x.uuid <> ''{antes}{vivas}
                                                AND NOT EXISTS (SELECT 1 FROM sync_vistos v WHERE v.tabla = $t AND v.uuid = x.uuid)
                                                AND NOT EXISTS (SELECT 1 FROM sync_cola c WHERE c.fila_uuid = x.uuid AND c.enviado_en IS NULL)",
                         ("$d", desde), ("$t", t)))
                quitar.Add((t, Convert.ToInt64(r["id"]), Convert.ToString(r["uuid"]) ?? ""));
        }
        if (revisados > 0 && quitar.Count > tope * revisados)
            return new Barrido(0, 0, revisados,
                $"la nube no listó {quitar.Count:N0} de los {revisados:N0} registros de este equipo, demasiados para quitarlos sin revisar");
        int quitados = 0, marcados = 0;
        // Las hijas antes que sus padres.
        foreach (var (t, id, uuid) in Enumerable.Reverse(quitar))
        {
            if (MapaSync.SeEliminanAlRecibirBaja.Contains(t) || !Columnas(cn, t).Contains("borrado"))
            {
                if (Db.Scalar<long>(cn, $"SELECT COUNT(*) FROM {t} WHERE id = $i", ("$i", id)) == 0) continue;
                QuitarFila(cn, t, id);
                quitados++;
            }
            else
            {
                Db.Execute(cn, $"UPDATE {t} SET borrado = 1 WHERE id = $i", ("$i", id));
                marcados++;
            }
            SinEco(cn, uuid);
        }
        return new Barrido(quitados, marcados, revisados, null);
    }
}
