using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Lo que piden las pantallas de terreno (configuración, personal, mi jornada, gestión y
/// tableros) y no estaba en las otras piezas.</summary>
public static partial class TerrenoService
{
    // ---------------- consentimiento de control por geolocalización ----------------

    /// <summary>La plantilla del acuerdo guardada en terr_config; si no hay, la de serie.</summary>
    public static string PlantillaConsentimiento(SqliteConnection cn)
    {
        var t = Db.Scalar<string>(cn, "SELECT valor FROM terr_config WHERE clave = $c", ("$c", ClavePlantillaConsentimiento));
        return string.IsNullOrWhiteSpace(t) ? PlantillaConsentimientoBase : t;
    }

    /// <summary>Guarda la plantilla del acuerdo. Quien ya firmó conserva el texto que firmó.</summary>
    public static string? GuardarPlantillaConsentimiento(string texto)
    {
        texto = (texto ?? "").Trim();
        if (texto.Length < 20) return "Escribe el texto del acuerdo.";
        using var cn = Db.Open();
        if (Db.Execute(cn, "UPDATE terr_config SET valor = $v, updated_at = datetime('now','localtime') WHERE clave = $c",
                ("$c", ClavePlantillaConsentimiento), ("$v", texto)) == 0)
            Db.Execute(cn, "INSERT INTO terr_config (clave, valor) VALUES ($c, $v)", ("$c", ClavePlantillaConsentimiento), ("$v", texto));
        return null;
    }

    /// <summary>Activa o quita la marcación por teléfono en la ficha del trabajador.</summary>
    public static string? FijarUsaGeo(long trabajadorId, bool usaGeo)
    {
        using var cn = Db.Open();
        return Db.Execute(cn, "UPDATE terr_trabajadores SET usa_geo = $g, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$g", usaGeo ? 1 : 0), ("$i", trabajadorId)) > 0 ? null : "El trabajador ya no existe.";
    }

    /// <summary>El acuerdo con los datos de la empresa y del trabajador puestos en la plantilla.</summary>
    public static string TextoConsentimiento(SqliteConnection cn, Trabajador t)
    {
        var e = Db.Query(cn, "SELECT nombre, nombre_fantasia, rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
        string empresa = e == null ? "" : S(e["nombre"]).Length > 0 ? S(e["nombre"]) : S(e["nombre_fantasia"]);
        return PlantillaConsentimiento(cn)
            .Replace("{empresa}", empresa)
            .Replace("{rut_empresa}", e == null ? "" : S(e["rut"]))
            .Replace("{ciudad}", e == null ? "" : S(e["ciudad_sii"]))
            .Replace("{fecha}", DateTime.Today.ToString("dd-MM-yyyy"))
            .Replace("{trabajador}", t.Nombre)
            .Replace("{rut}", t.Rut)
            .Replace("{cargo}", t.Cargo);
    }

    /// <summary>Registra que el trabajador aceptó el acuerdo: guarda el texto que aceptó, su firma y el momento.</summary>
    public static string? FirmarConsentimiento(long trabajadorId, string firma)
    {
        firma = (firma ?? "").Trim();
        if (firma.Length < 3) return "Escribe tu nombre como firma.";
        using var cn = Db.Open();
        var t = Trabajadores(cn).FirstOrDefault(x => x.Id == trabajadorId);
        if (t == null || !t.Activo) return "El trabajador no existe o está inactivo.";
        Db.Execute(cn, @"UPDATE terr_trabajadores SET consent_en = $m, consent_texto = $t, consent_firma = $f,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$m", FH(DateTime.Now)), ("$t", TextoConsentimiento(cn, t)), ("$f", firma), ("$i", trabajadorId));
        return null;
    }

    /// <summary>El trabajador revoca el acuerdo: deja de marcar por teléfono.</summary>
    public static string? RevocarConsentimiento(long trabajadorId)
    {
        using var cn = Db.Open();
        return Db.Execute(cn, @"UPDATE terr_trabajadores SET consent_en = NULL, consent_firma = '',
                                       updated_at = datetime('now','localtime') WHERE id = $i AND consent_en IS NOT NULL",
            ("$i", trabajadorId)) > 0 ? null : "El trabajador no tiene un acuerdo aceptado.";
    }

    /// <summary>El acuerdo en PDF: el texto que firmó (o el de hoy, si aún no firma) y la firma.</summary>
    public static Pdf ConsentimientoPdf(long trabajadorId)
    {
        using var cn = Db.Open();
        var t = Trabajadores(cn).FirstOrDefault(x => x.Id == trabajadorId) ?? throw new InvalidOperationException("El trabajador ya no existe.");
        var r = Db.Query(cn, "SELECT consent_texto, consent_firma FROM terr_trabajadores WHERE id = $i", ("$i", trabajadorId)).FirstOrDefault();
        string texto = t.ConsentEn != null && r != null && S(r["consent_texto"]).Length > 0 ? S(r["consent_texto"]) : TextoConsentimiento(cn, t);
        var pdf = new Pdf();
        double y = 50;
        foreach (var parrafo in texto.Replace("\r", "").Split('\n'))
        {
            var lineas = parrafo.Trim().Length == 0 ? new List<string> { "" } : pdf.Envolver(parrafo.Trim(), 512, 10);
            foreach (var l in lineas)
            {
                if (y > 750) { pdf.NuevaPagina(); y = 50; }
                pdf.Texto(50, y, l, 10, y == 50 && l == lineas[0] && parrafo == texto.Split('\n')[0]);
                y += 14;
            }
        }
        y += 30;
        if (y > 720) { pdf.NuevaPagina(); y = 80; }
        pdf.Linea(50, y, 260, y, "#000000", .6);
        pdf.Texto(50, y + 5, t.Nombre + " · " + t.Rut, 9);
        if (t.ConsentEn is { } en)
            pdf.Texto(50, y + 18, $"Aceptado el {en:dd-MM-yyyy HH:mm} · firma: {(r == null ? "" : S(r["consent_firma"]))}", 9, false, "#444444");
        else
            pdf.Texto(50, y + 18, "Pendiente de aceptar", 9, false, "#AA5500");
        return pdf;
    }

    // ---------------- colación ----------------

    /// <summary>Salida o vuelta de colación, sin foto: la que toque según la última marcación.
    /// Se registra en la obra de la entrada; la ubicación, si llega, queda anotada.</summary>
    public static (string Tipo, string? Error) MarcarColacion(long trabajadorId, double? latitud, double? longitud, double? precisionM)
    {
        var momento = DateTime.Now;
        using var cn = Db.Open();
        var trab = Trabajadores(cn, soloActivos: true).FirstOrDefault(x => x.Id == trabajadorId);
        if (trab == null) return ("", "El trabajador no existe o está inactivo.");
        if (PermisoParaMarcar(trab) is { } msg) return ("", msg);
        var (sig, en) = QueLeToca(cn, trabajadorId, momento);
        if (sig != "SALIDA" || en == null) return ("", "Primero marca tu llegada a la obra.");
        if (momento <= en.Momento) return ("", "Ya hay una marcación posterior a esta hora.");
        string tipo = en.Tipo == "COLACION_INICIO" ? "COLACION_FIN" : "COLACION_INICIO";
        var obra = Obra(cn, en.ObraId);
        double? dist = obra is { TieneGeocerca: true } && latitud.HasValue && longitud.HasValue
            ? Math.Round(DistanciaM(latitud.Value, longitud.Value, obra.Latitud!.Value, obra.Longitud!.Value), 1) : null;
        bool dentro = dist.HasValue && dist.Value <= obra!.RadioM + Math.Min(Math.Max(precisionM ?? 0, 0), 50);
        Db.Execute(cn, @"INSERT INTO terr_marcaciones (trabajador_id, obra_id, tipo, momento, latitud, longitud, precision_m, distancia_m, dentro, origen, usuario_id)
                         VALUES ($t, $o, $ti, $m, $la, $lo, $pr, $di, $de, 'APP', $u)",
            ("$t", trabajadorId), ("$o", en.ObraId), ("$ti", tipo), ("$m", FH(momento)), ("$la", latitud), ("$lo", longitud),
            ("$pr", precisionM), ("$di", dist), ("$de", dentro ? 1 : 0), ("$u", Usuario));
        return (tipo, null);
    }

    // ---------------- gastos del teléfono ----------------

    /// <summary>Tipos de gasto que el trabajador rinde desde el teléfono (clave guardada y etiqueta).</summary>
    public static readonly IReadOnlyList<(string Clave, string Etiqueta)> TiposGasto =
        TiposRendicion.Select(t => (t, t)).ToArray();

    /// <summary>Revisada y conforme: se aprueba y su costo entra a la obra como gasto (la de
    /// Despensa no tiene obra y no genera gasto).</summary>
    public static string? AprobarRendicion(long id)
    {
        using var cn = Db.Open();
        var r = Rendiciones(cn).FirstOrDefault(x => x.Id == id);
        if (r == null) return "La rendición ya no existe.";
        if (r.Estado != "POR_REVISAR") return "La rendición ya fue revisada.";
        using var tx = cn.BeginTransaction();
        long? gasto = null;
        if (r.ObraId is > 0)
        {
            Db.Execute(cn, @"INSERT INTO obra_gastos (obra_id, fecha, tipo, descripcion, proveedor, documento, monto, usuario_id)
                             VALUES ($o, $f, 'OTRO', $d, $p, $do, $m, $u)",
                ("$o", r.ObraId), ("$f", F(r.Fecha)), ("$d", $"Rendición {r.Tipo} · {r.Trabajador}"), ("$p", r.Proveedor),
                ("$do", (r.Documento + " " + r.Folio).Trim()), ("$m", Math.Round(r.Costo, 2)), ("$u", Usuario));
            gasto = Db.LastInsertId(cn);
        }
        Db.Execute(cn, @"UPDATE terr_rendiciones SET estado = 'APROBADA', gasto_id = $g, revisado_por = $u, revisado_en = datetime('now','localtime'),
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$g", gasto), ("$u", Usuario), ("$i", id));
        tx.Commit();
        return null;
    }

    // ---------------- pedidos del operario ----------------

    /// <summary>Cómo ve el operario su pedido: pedido (esperando la revisión de operaciones),
    /// revisado (con gerencia) o a comprar (aprobado, por entregar).</summary>
    public static class EstReq
    {
        public const string Pedida = "PEDIDA";
        public const string Revisada = "REVISADA";
        public const string Comprar = "COMPRAR";
    }

    /// <summary>Un pedido del operario, como lo muestra su teléfono.</summary>
    public sealed record PedidoOperario(long Id, string Estado, string EstadoNombre, string NumeroVisible, DateTime Fecha, string Item);

    /// <summary>Los pedidos que hizo el trabajador, del más nuevo al más viejo.</summary>
    public static List<PedidoOperario> RequisicionesDe(SqliteConnection cn, long trabajadorId) =>
        Db.Query(cn, @"SELECT q.id, q.numero, q.estado, q.fecha,
                              (SELECT d.descripcion FROM terr_requisicion_detalle d WHERE d.requisicion_id = q.id ORDER BY d.id LIMIT 1) AS item,
                              (SELECT COUNT(*) FROM terr_requisicion_detalle d WHERE d.requisicion_id = q.id) AS lineas
                         FROM terr_requisiciones q
                        WHERE q.solicitante_id = $t AND IFNULL(q.borrado,0) = 0
                        ORDER BY q.fecha DESC, q.id DESC", ("$t", trabajadorId))
            .Select(r =>
            {
                string e = S(r["estado"]);
                string visto = e switch
                {
                    "SOLICITADA" or "EN_OPERACIONES" => EstReq.Pedida,
                    "EN_GERENCIA" => EstReq.Revisada,
                    "APROBADA" => EstReq.Comprar,
                    _ => e,
                };
                long lineas = L(r["lineas"]);
                string item = S(r["item"]) + (lineas > 1 ? $" y {lineas - 1} más" : "");
                return new PedidoOperario(L(r["id"]), visto, NombreEstadoRequisicion(e), "N° " + L(r["numero"]),
                    Fecha(r["fecha"]) ?? DateTime.Today, item);
            }).ToList();

    // ---------------- bitácora del personal ----------------

    /// <summary>Las anotaciones de la bitácora del personal que tocan el período.</summary>
    public static List<NovedadPersonal> Novedades(SqliteConnection cn, DateTime desde, DateTime hasta, long trabajadorId = 0) =>
        Db.Query(cn, @"SELECT n.id, n.trabajador_id, n.tipo, n.desde, n.hasta, n.nota, n.anotada_en,
                              IFNULL(t.nombre,'') AS trabajador, IFNULL(t.cargo,'') AS cargo, IFNULL(u.usuario,'') AS usuario
                         FROM terr_novedades n LEFT JOIN terr_trabajadores t ON t.id = n.trabajador_id LEFT JOIN usuarios u ON u.id = n.usuario_id
                        WHERE IFNULL(n.borrado,0) = 0 AND n.desde <= $h AND IFNULL(n.hasta, n.desde) >= $d AND ($t = 0 OR n.trabajador_id = $t)
                        ORDER BY n.desde DESC, n.id DESC",
                ("$d", F(desde)), ("$h", F(hasta)), ("$t", trabajadorId))
            .Select(r => new NovedadPersonal(L(r["id"]), L(r["trabajador_id"]), S(r["trabajador"]), S(r["cargo"]), S(r["tipo"]),
                Fecha(r["desde"]) ?? DateTime.Today, Fecha(r["hasta"]), S(r["nota"]), S(r["usuario"]), Momento(r["anotada_en"])))
            .ToList();

    /// <summary>Anota (o corrige) en la bitácora del personal. Devuelve el id, o el error.</summary>
    public static (long Id, string? Error) GuardarNovedad(long? id, long trabajadorId, string tipo, DateTime desde, DateTime? hasta, string nota)
    {
        if (trabajadorId <= 0) return (0, "Elige al trabajador.");
        if (!TiposNovedad.Contains(tipo)) return (0, "Elige qué se anota.");
        if (hasta is { } h && h.Date < desde.Date) return (0, "El término no puede ser antes del inicio.");
        using var cn = Db.Open();
        var p = new (string, object?)[] { ("$t", trabajadorId), ("$ti", tipo), ("$d", F(desde)), ("$h", hasta is { } x ? F(x) : null),
                                           ("$n", (nota ?? "").Trim()), ("$u", Usuario), ("$i", id ?? 0) };
        if (id is > 0)
        {
            return Db.Execute(cn, @"UPDATE terr_novedades SET trabajador_id = $t, tipo = $ti, desde = $d, hasta = $h, nota = $n,
                                          actualizado_en = datetime('now','localtime') WHERE id = $i AND IFNULL(borrado,0) = 0", p) > 0
                ? (id.Value, null) : (0, "La anotación ya no existe.");
        }
        Db.Execute(cn, @"INSERT INTO terr_novedades (trabajador_id, tipo, desde, hasta, nota, usuario_id, anotada_en)
                         VALUES ($t, $ti, $d, $h, $n, $u, datetime('now','localtime'))", p.Where(q => q.Item1 != "$i").ToArray());
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Quita una anotación de la bitácora del personal (queda marcada como borrada).</summary>
    public static string? QuitarNovedad(long id)
    {
        using var cn = Db.Open();
        return Db.Execute(cn, "UPDATE terr_novedades SET borrado = 1, actualizado_en = datetime('now','localtime') WHERE id = $i AND borrado = 0",
            ("$i", id)) > 0 ? null : "La anotación ya no existe.";
    }

    // ---------------- dónde está cada uno ----------------

    public static string NombreSituacion(string estado) => estado switch
    {
        "EN_OBRA" => "En obra",
        "EN_COLACION" => "En colación",
        "SALIO" => "Salió",
        "AUSENTE" => "Ausente",
        _ => "Sin marca",
    };

    /// <summary>La situación de hoy de cada trabajador activo: en obra, en colación, salió, ausente
    /// (por una novedad de ausencia vigente) o sin marca. Con <paramref name="obraId"/>, solo los de esa obra.</summary>
    public static List<Situacion> Situaciones(SqliteConnection cn, long obraId = 0, long trabajadorId = 0)
    {
        var hoy = DateTime.Today;
        var ausencias = Novedades(cn, hoy, hoy).Where(n => n.Vigente(hoy)).GroupBy(n => n.TrabajadorId).ToDictionary(g => g.Key, g => g.First());
        var lista = new List<Situacion>();
        foreach (var t in Trabajadores(cn, soloActivos: true).Where(t => trabajadorId <= 0 || t.Id == trabajadorId))
        {
            var m = UltimaMarcacion(cn, t.Id);
            bool deHoy = m != null && (m.Momento.Date == hoy || (m.Tipo != "SALIDA" && m.Momento > DateTime.Now.AddHours(-HorasMaxJornada)));
            Situacion s;
            if (deHoy && m!.Tipo is "ENTRADA" or "COLACION_FIN")
                s = new Situacion(t, "EN_OBRA", NombreMarcacion(m.Tipo) + " " + m.Momento.ToString("HH:mm"), m.ObraId, m.Obra, m.Momento, m.Latitud, m.Longitud, m.Dentro);
            else if (deHoy && m!.Tipo == "COLACION_INICIO")
                s = new Situacion(t, "EN_COLACION", "Salió a colación a las " + m.Momento.ToString("HH:mm"), m.ObraId, m.Obra, m.Momento, m.Latitud, m.Longitud, m.Dentro);
            else if (deHoy && m!.Tipo == "SALIDA")
                s = new Situacion(t, "SALIO", "Salió a las " + m.Momento.ToString("HH:mm"), m.ObraId, m.Obra, m.Momento, null, null, false);
            else if (ausencias.TryGetValue(t.Id, out var n))
                s = new Situacion(t, "AUSENTE", n.Tipo + (n.Nota.Length > 0 ? " · " + n.Nota : ""), null, "", n.Desde, null, null, false);
            else
                s = new Situacion(t, "SIN_MARCA", "No ha marcado hoy", null, "", null, null, null, false);
            if (obraId > 0 && s.ObraId != obraId) continue;
            lista.Add(s);
        }
        return lista;
    }

    // ---------------- cuadrillas ----------------

    public sealed partial record Cuadrilla
    {
        /// <summary>Los nombres de quienes la forman, separados por coma.</summary>
        public string Integrantes => string.Join(", ", Miembros.Select(m => m.Nombre));
    }

    // ---------------- plan ----------------

    /// <summary>El id en el plan de una tarea del personal (ver <see cref="OrigenPlan"/>).</summary>
    public static long IdPlanTarea(long tareaId) => -(tareaId + BaseTarea);

    // ---------------- plantilla de estados de avance y procedimientos ----------------

    /// <summary>Carga una plantilla JSON con estados de avance y procedimientos:
    /// <c>{"protocolos":[{"nombre","items":[{"grupo","nombre","por_piso"}]}],
    /// "procedimientos":[{"codigo","revision","titulo","resumen","pasos":[{"titulo","texto"}]}]}</c>.
    /// Un estado de avance que ya existe (por nombre) recibe solo los ítems que no tiene; un procedimiento con un
    /// código que ya existe se salta. Devuelve cuántos de cada uno se crearon o completaron.</summary>
    public static (int Protocolos, int Procedimientos, string? Error) CargarPlantilla(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex) { return (0, 0, "La plantilla no es un JSON válido: " + ex.Message); }
        using var _ = doc;
        static string Txt(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
        int protos = 0, procs = 0;
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        if (doc.RootElement.TryGetProperty("protocolos", out var ps) && ps.ValueKind == JsonValueKind.Array)
            foreach (var p in ps.EnumerateArray())
            {
                var nombre = Txt(p, "nombre");
                if (nombre.Length < 3) continue;
                long pid = Db.Scalar<long>(cn, "SELECT id FROM terr_protocolos WHERE nombre = $n", ("$n", nombre));
                if (pid <= 0)
                {
                    Db.Execute(cn, "INSERT INTO terr_protocolos (nombre, activo) VALUES ($n, 1)", ("$n", nombre));
                    pid = Db.LastInsertId(cn);
                }
                if (p.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                    foreach (var it in its.EnumerateArray())
                    {
                        var n = Txt(it, "nombre");
                        if (n.Length < 2 || Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_protocolo_items WHERE protocolo_id = $p AND nombre = $n AND grupo = $g AND IFNULL(borrado,0) = 0",
                                ("$p", pid), ("$n", n), ("$g", Txt(it, "grupo"))) > 0) continue;
                        bool porPiso = it.TryGetProperty("por_piso", out var pp) && pp.ValueKind == JsonValueKind.True;
                        Db.Execute(cn, @"INSERT INTO terr_protocolo_items (protocolo_id, grupo, nombre, por_piso, orden)
                                         VALUES ($p, $g, $n, $pp, (SELECT IFNULL(MAX(orden),0) + 1 FROM terr_protocolo_items WHERE protocolo_id = $p))",
                            ("$p", pid), ("$g", Txt(it, "grupo")), ("$n", n), ("$pp", porPiso ? 1 : 0));
                    }
                protos++;
            }
        if (doc.RootElement.TryGetProperty("procedimientos", out var prs) && prs.ValueKind == JsonValueKind.Array)
            foreach (var p in prs.EnumerateArray())
            {
                var codigo = Txt(p, "codigo");
                if (codigo.Length > 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_procedimientos WHERE codigo = $c AND IFNULL(borrado,0) = 0", ("$c", codigo)) > 0) continue;
                var (id, err) = GuardarProcedimiento(cn, null, codigo, Txt(p, "revision"), Txt(p, "titulo"), Txt(p, "resumen"),
                    Txt(p, "elaborado_por"), Txt(p, "elaborado_cargo"), Txt(p, "revisado_por"), Txt(p, "revisado_cargo"), true);
                if (err != null) continue;
                int orden = 0;
                if (p.TryGetProperty("pasos", out var pasos) && pasos.ValueKind == JsonValueKind.Array)
                    foreach (var paso in pasos.EnumerateArray())
                    {
                        string ti = Txt(paso, "titulo"), te = Txt(paso, "texto");
                        if (ti.Length == 0 && te.Length == 0) continue;
                        Db.Execute(cn, "INSERT INTO terr_procedimiento_pasos (procedimiento_id, titulo, texto, orden) VALUES ($p, $t, $x, $o)",
                            ("$p", id), ("$t", ti), ("$x", te), ("$o", ++orden));
                    }
                procs++;
            }
        tx.Commit();
        return (protos, procs, protos + procs == 0 ? "La plantilla no trae estados de avance ni procedimientos." : null);
    }
}
