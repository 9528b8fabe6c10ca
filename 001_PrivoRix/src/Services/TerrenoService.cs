using System.Data;
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Control de trabajadores en terreno: trabajadores, obras con su geocerca y marcaciones.
/// </summary>
public static partial class TerrenoService
{
    // -------------------------- fotografías --------------------------

    /// <summary>Tope de lo que el teléfono manda de una foto, en bytes.</summary>
    public const int FotoMaxBytes = 600 * 1024;

    public const int HorasMaxJornada = 16;
    public const string Despensa = "Despensa";
    public const int TareasMinimasRanking = 3;
    public const string TipoTraslado = "TRASLADO";
    public const string TipoVenta = "VENTA";
    public const string PlanPrograma = "PROGRAMA";
    public const string PlanTareaPersonal = "TAREA_PERSONAL";
    private const long BasePrograma = 1000000000L;
    private const long BaseTarea = 2000000000L;
    public const string PermReqOperaciones = "terr_req_op";
    public const string PermReqGerencia = "terr_req_gg";
    public const string ClaveCorreoGerencia = "req_correo_gerencia";
    public const string EtapaLista = "LISTA";
    public const string EtapaArmadoObra = "ARMADO_OBRA";

    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    static string FH(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    static DateTime? Fecha(object? v)
    {
        var s = Convert.ToString(v, Inv);
        // Only the first 10 characters are parsed, so a value stored with a time still yields its
        // date; anything shorter gives null.
        return DateTime.TryParseExact(s?.Length >= 10 ? s[..10] : "", "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : null;
    }
    /// <summary>Un momento guardado con la fecha y la hora. A diferencia de
    /// <see cref="Fecha"/>, esto no recorta a la fecha.</summary>
    static DateTime? Momento(object? v)
    {
        return DateTime.TryParse(Convert.ToString(v, Inv), Inv,
            DateTimeStyles.None, out var d) ? d : null;
    }
    /// <summary>
    /// A user id of zero or less means nobody signed in and becomes null.
    /// </summary>
    static long? Usuario => Session.UserId > 0 ? Session.UserId : null;

    static string S(object? v) => Convert.ToString(v, Inv) ?? "";
    /// <summary>
    /// NULL and DBNull read as 0; use Dn or Ln when a missing value must stay distinct from zero.
    /// </summary>
    static double D(object? v) => v != null && v is not DBNull ? Convert.ToDouble(v, Inv) : 0;
    static double? Dn(object? v) => v != null && v is not DBNull ? Convert.ToDouble(v, Inv) : null;
    static long L(object? v) => v != null && v is not DBNull ? Convert.ToInt64(v, Inv) : 0;
    static long? Ln(object? v) => v != null && v is not DBNull ? Convert.ToInt64(v, Inv) : null;

    // -------------------------- trabajadores --------------------------

    /// <summary>Trabajadores; con <paramref name="soloActivos"/>, solo los activos.</summary>
    public static List<Trabajador> Trabajadores(SqliteConnection cn, bool soloActivos = false)
    {
        return Db.Query(cn, """
            SELECT t.id, t.rut, t.nombre, t.cargo, t.valor_hh, t.usuario_id, t.activo, t.foto IS NOT NULL AS con_foto, IFNULL(u.usuario,'') AS usuario,
                              t.usa_geo, t.consent_en
                         FROM terr_trabajadores t LEFT JOIN usuarios u ON u.id = t.usuario_id
                       WHERE ($a = 0 OR t.activo = 1) ORDER BY t.activo DESC, t.nombre
            """, ("$a", soloActivos ? 1 : 0))
            .Select(r => new Trabajador(L(r["id"]), S(r["rut"]), S(r["nombre"]), S(r["cargo"]),
                                        D(r["valor_hh"]), Ln(r["usuario_id"]), S(r["usuario"]),
                                        L(r["activo"]) == 1, L(r["con_foto"]) == 1,
                                        L(r["usa_geo"]) == 1, Momento(r["consent_en"]))).ToList();
    }

    public static List<Trabajador> Trabajadores(bool soloActivos = false)
    {
        using var cn = Db.Open();
        return Trabajadores(cn, soloActivos);
    }

    // ---------------- consentimiento de control por geolocalización ----------------

    /// <summary>Clave con la que se guarda la plantilla del acuerdo de consentimiento.</summary>
    public const string ClavePlantillaConsentimiento = "consentimiento_plantilla";

    /// <summary>La plantilla que viene de serie, con los datos entre llaves para
    /// rellenar.</summary>
    public const string PlantillaConsentimientoBase = """
        ACUERDO DE USO DEL TELÉFONO PARA CONTROL INTERNO

        En {ciudad}, a {fecha}, {empresa}, RUT {rut_empresa} (la «Empresa»), y {trabajador}, RUT {rut}, {cargo} (el «Trabajador»), acuerdan lo siguiente:

        1. Finalidad. El Trabajador usará la aplicación Gescom en un teléfono para registrar su llegada, su salida y su colación en las obras, marcar las tareas terminadas con sus observaciones y fotografías, y rendir gastos. La finalidad es exclusivamente el control interno y la organización del trabajo de la Empresa.

        2. Ubicación. La aplicación toma la ubicación del teléfono únicamente en el instante en que el propio Trabajador hace una marcación. No existe seguimiento continuo ni se registra su ubicación fuera de esos momentos, ni fuera de su jornada.

        3. Datos que se tratan. Nombre, RUT, cargo, fotografía de la marcación, fecha, hora y ubicación de cada marcación, y lo que el Trabajador registre sobre su trabajo. Solo acceden a ellos las personas autorizadas de la Empresa.

        4. Derechos. De acuerdo con la Ley N° 19.628 sobre protección de la vida privada y la Ley N° 21.719 de protección de datos personales, el Trabajador puede pedir acceso, rectificación, supresión, oposición y portabilidad de sus datos, y puede revocar este consentimiento en cualquier momento, sin que ello le signifique perjuicio alguno. Revocado el consentimiento, sus marcaciones se anotarán por otro medio.

        5. Alcance. Este registro es una herramienta de control interno. No constituye ni reemplaza el sistema de registro y control de asistencia regulado por la Dirección del Trabajo, ni modifica el contrato de trabajo, la jornada pactada o las remuneraciones.

        6. Conservación. Los datos se conservan mientras dure la relación laboral y por el plazo que la ley exija; después se eliminan o se vuelven anónimos.

        El Trabajador declara haber leído este acuerdo y lo acepta libremente.
        """;

    /// <summary>El 'rol' del acceso de teléfono: lo que ve y hace el trabajador.</summary>
    public const string RolTrabajador = "Trabajador en terreno";

    public static bool ExisteRolTrabajador()
    {
        using var cn = Db.Open();
        return Db.Scalar<long>(cn, "SELECT COUNT(*) FROM roles WHERE nombre = $n COLLATE NOCASE",
            ("$n", RolTrabajador)) > 0;
    }

    /// <summary>
    /// Crea el rol del teléfono si no existe, con un solo permiso: «Mi jornada».
    /// Devuelve un error, o null si quedó.
    /// </summary>
    public static string? CrearRolTrabajador()
    {
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM roles WHERE nombre = $n COLLATE NOCASE",
            ("$n", RolTrabajador)) > 0)
            return "El rol ya existe.";

        // Without the terr_marcar permission the role would grant nothing, so the role is not
        // created at all.
        var permId = Db.Scalar<long>(cn, "SELECT id FROM permisos WHERE flag = 'terr_marcar'");
        if (permId <= 0)
            return "Falta el permiso «Mi jornada» en esta base.";

        // The role and its single permission are written together; a failure before Commit leaves
        // neither.
        using var tr = cn.BeginTransaction();
        Db.Execute(cn, "INSERT INTO roles (nombre) VALUES ($n)", ("$n", RolTrabajador));
        var rolId = Db.LastInsertId(cn);
        Db.Execute(cn, "INSERT INTO rol_permiso (role_id, permiso_id, acceso) VALUES ($r, $p, 1)",
            ("$r", rolId), ("$p", permId));
        tr.Commit();
        return null;
    }

    /// <summary>El trabajador ligado al usuario que entró: lo que el teléfono muestra como
    /// «usted». Null si quien entró no está ligado a ninguno.</summary>
    public static Trabajador? TrabajadorDeLaSesion()
    {
        if (Session.UserId <= 0) return null;
        using var cn = Db.Open();
        // Only active workers count, so a deactivated worker's user gets null here.
        return Trabajadores(cn, soloActivos: true).FirstOrDefault(t => t.UsuarioId == Session.UserId);
    }

    /// <summary>Crea o corrige un trabajador. El nombre es obligatorio.</summary>
    public static (long Id, string? Error) GuardarTrabajador(long? id, string rut, string nombre,
        string cargo, double valorHh, long? usuarioId, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 3) return (0, "Escribe el nombre del trabajador.");
        if (valorHh < 0) return (0, "El valor de la hora no puede ser negativo.");

        using var cn = Db.Open();

        // Un mismo usuario de acceso no puede llevar puesto a dos trabajadores: al
        // marcar no se sabría cuál de los dos era.
        if (usuarioId > 0)
        {
            // On create id is null and 0 is compared, which matches no row, so every other link to
            // the same user is counted.
            var otro = Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM terr_trabajadores WHERE usuario_id = $u AND id <> $i",
                ("$u", usuarioId), ("$i", id ?? 0L));
            if (otro > 0) return (0, "Ese usuario ya está ligado a otro trabajador.");
        }

        var p = new (string, object?)[]
        {
            ("$r", (rut ?? "").Trim()), ("$n", nombre), ("$c", (cargo ?? "").Trim()),
            ("$v", Math.Round(valorHh, 2)), ("$u", usuarioId > 0 ? usuarioId : null),
            ("$a", activo ? 1 : 0), ("$i", id ?? 0L),
        };

        if (id is > 0)
        {
            Db.Execute(cn, """
                UPDATE terr_trabajadores SET rut = $r, nombre = $n, cargo = $c, valor_hh = $v, usuario_id = $u, activo = $a,
                             updated_at = datetime('now','localtime') WHERE id = $i
                """, p);
            return (id.Value, null);
        }

        Db.Execute(cn, """
            INSERT INTO terr_trabajadores (rut, nombre, cargo, valor_hh, usuario_id, activo) VALUES ($r, $n, $c, $v, $u, $a)
            """, p);
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>La foto del trabajador. Null si no tiene.</summary>
    public static byte[]? FotoTrabajador(long id)
    {
        using var cn = Db.Open();
        return Db.Scalar<byte[]?>(cn, "SELECT foto FROM terr_trabajadores WHERE id = $i", ("$i", id));
    }

    /// <summary>Guarda la foto ya reducida y comprimida. Devuelve el error, o null si
    /// quedó.</summary>
    public static string? FijarFotoTrabajador(long id, byte[]? foto)
    {
        // A null photo passes the check and clears the stored one.
        if (foto != null && foto.Length > FotoMaxBytes)
            return "La foto pesa demasiado.";
        using var cn = Db.Open();
        // Zero affected rows means the id did not match any worker.
        return Db.Execute(cn, "UPDATE terr_trabajadores SET foto = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", foto), ("$i", id)) > 0 ? null : "El trabajador no existe.";
    }

    /// <summary>Cargos activos del catálogo.</summary>
    public static List<string> Cargos()
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT nombre FROM cargos WHERE activo = 1 ORDER BY nombre")
            .Select(r => S(r["nombre"])).ToList();
    }

    // -------------------------- obras --------------------------

    /// <summary>Consulta principal de obras con LEFT JOIN para evitar N+1.</summary>
    private const string SqlObraT = """
        SELECT o.*, IFNULL(c.razon_social,'') AS cliente, IFNULL(p.nombre,'') AS protocolo
                                        FROM obras o LEFT JOIN clientes c ON c.id = o.cliente_id LEFT JOIN terr_protocolos p ON p.id = o.protocolo_id
        """;

    private static ObraT LeerObraT(Dictionary<string, object?> r)
    {
        return new ObraT(L(r["id"]), S(r["codigo"]), S(r["nombre"]), S(r["cliente"]), S(r["direccion"]), S(r["estado"]),
            Dn(r["latitud"]), Dn(r["longitud"]), D(r["radio_m"]) > 0 ? D(r["radio_m"]) : 150,
            S(r["torres"]), (int)L(r["pisos"]), Ln(r["protocolo_id"]), S(r["protocolo"]),
            D(r["monto_contrato"]), S(r["contacto"]), S(r["contacto_fono"]));
    }

    /// <summary>Nombre con el que se repite cada pieza del conjunto. Con uno guardado manda
    /// ese; sin él, o si es «Piso», el genérico «Zona».</summary>
    public static string NombreRepite(string? guardado)
    {
        var nombre = (guardado ?? "").Trim();
        // "Piso" is compared case-insensitively and maps to the generic "Zona", as does an empty
        // name.
        return nombre.Length == 0 || string.Equals(nombre, "Piso", StringComparison.OrdinalIgnoreCase)
            ? "Zona" : nombre;
    }

    public static List<ObraT> Obras(SqliteConnection cn, bool soloVigentes = false)
    {
        // ANULADA obras never appear. TERMINADA ones are dropped only with soloVigentes, and
        // otherwise sort last because false (0) orders before true (1).
        return Db.Query(cn, $"{SqlObraT} WHERE o.estado <> 'ANULADA' AND ($v = 0 OR o.estado <> 'TERMINADA') ORDER BY o.estado = 'TERMINADA', o.codigo DESC",
            ("$v", soloVigentes ? 1 : 0)).Select(LeerObraT).ToList();
    }

    public static List<ObraT> Obras(bool soloVigentes = false)
    {
        using var cn = Db.Open();
        return Obras(cn, soloVigentes);
    }

    public static ObraT? Obra(SqliteConnection cn, long id)
    {
        return Db.Query(cn, $"{SqlObraT} WHERE o.id = $i", ("$i", id)).Select(LeerObraT).FirstOrDefault();
    }

    /// <summary>
    /// Crea o corrige una obra. <paramref name="codigo"/> es opcional: sin él se propone el
    /// que toca. La geocerca también se puede fijar después con
    /// <see cref="FijarGeocerca"/>.
    /// </summary>
    public static (long Id, string? Error) GuardarObra(long? id, string codigo, string nombre,
        long? clienteId, string direccion, double? latitud, double? longitud, double radioM,
        string torres, int pisos, long? protocoloId, double montoContrato,
        string contacto = "", string contactoFono = "")
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 3) return (0, "Escribe el nombre de la obra.");
        if ((latitud == null) != (longitud == null))
            return (0, "La geocerca necesita latitud y longitud (o ninguna de las dos).");
        // With both values null these patterns do not match, so an obra may have no centre.
        if (latitud is < -90 or > 90 || longitud is < -180 or > 180)
            return (0, "La ubicación no es válida: latitud de -90 a 90 y longitud de -180 a 180.");
        // Unlike the lat and lon, the radius is always required, even when no centre is set.
        if (radioM < 20 || radioM > 5000) return (0, "El radio de la geocerca va de 20 a 5.000 metros.");
        if (pisos is < 0 or > 200) return (0, "Las zonas van de 0 a 200.");
        if (montoContrato < 0) return (0, "El monto del contrato no puede ser negativo.");

        // Las torres que se escriben se limpian, y las repetidas caen.

        torres = string.Join(",", (torres ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct());
        using var cn = Db.Open();
        codigo = (codigo ?? "").Trim();
        if (codigo.Length == 0)
            codigo = ObrasService.NuevoCodigo(cn, DateTime.Today);
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obras WHERE codigo = $c AND id <> $i",
            ("$c", codigo), ("$i", id ?? 0L)) > 0)
            return (0, $"Ya existe una obra con el código {codigo}.");

        // El monto del contrato se guarda redondeado a entero.

        var p = new (string, object?)[]
        {
            ("$c", codigo), ("$n", nombre), ("$cl", clienteId > 0 ? clienteId : null),
            ("$d", (direccion ?? "").Trim()), ("$la", latitud), ("$lo", longitud),
            ("$ra", Math.Round(radioM)), ("$to", torres),
            ("$pi", pisos), ("$pr", protocoloId > 0 ? protocoloId : null),
            ("$mo", Math.Round(montoContrato)), ("$i", id ?? 0L),
            ("$co", (contacto ?? "").Trim()), ("$cf", (contactoFono ?? "").Trim()),
        };

        if (id is > 0)
        {
            Db.Execute(cn, """
                UPDATE obras SET codigo = $c, nombre = $n, cliente_id = $cl, direccion = $d, latitud = $la, longitud = $lo, radio_m = $ra,
                             torres = $to, pisos = $pi, protocolo_id = $pr, monto_contrato = $mo, contacto = $co, contacto_fono = $cf,
                             updated_at = datetime('now','localtime') WHERE id = $i
                """, p);
            // Un protocolo solo desde esta pantalla reemplaza al que la obra pudiera traer.
            var foliosGuardados = ProtocolosDeObra(cn, id.Value);
            // On edit the protocol list is rewritten only when it holds at most one folio or its
            // first folio differs from the chosen one; a list of several folios that already
            // starts with the chosen protocol is left as it is. A null protocol is passed as 0.
            if (foliosGuardados.Count <= 1 || foliosGuardados[0] != (protocoloId ?? 0))
                FijarProtocolos(cn, id.Value, new[] { protocoloId ?? 0 });
            return (id.Value, null);
        }

        Db.Execute(cn, """
            INSERT INTO obras (codigo, nombre, cliente_id, direccion, fecha_inicio, estado, latitud, longitud, radio_m, torres,
                         pisos, protocolo_id, monto_contrato, contacto, contacto_fono)
                         VALUES ($c, $n, $cl, $d, date('now','localtime'), 'EN_EJECUCION', $la, $lo, $ra, $to, $pi, $pr, $mo, $co, $cf)
            """, p);
        var nuevoId = Db.LastInsertId(cn);
        // A new obra always gets a protocol list with one entry, 0 when no protocol was chosen.
        FijarProtocolos(cn, nuevoId, new[] { protocoloId ?? 0 });
        return (nuevoId, null);
    }

    /// <summary>La geocerca de una obra: el centro y el radio (150 m si no tiene).
    /// Las coordenadas nulas indican que no tiene centro fijado.</summary>
    public static (double? Latitud, double? Longitud, double Radio) GeocercaDe(long obraId)
    {
        using var cn = Db.Open();
        foreach (var r in Db.Query(cn, "SELECT latitud, longitud, IFNULL(radio_m,0) AS radio_m FROM obras WHERE id = $i", ("$i", obraId)))
            return (Dn(r["latitud"]), Dn(r["longitud"]), D(r["radio_m"]) > 0 ? D(r["radio_m"]) : 150);
        return (null, null, 150);
    }

    /// <summary>Fija o quita la geocerca de una obra. Null en lat y lon deja la obra sin
    /// centro fijado.</summary>
    public static string? FijarGeocerca(long obraId, double? latitud, double? longitud, double radioM)
    {
        if ((latitud == null) != (longitud == null))
            return "La geocerca necesita latitud y longitud (o ninguna de las dos).";
        if (latitud is < -90 or > 90 || longitud is < -180 or > 180)
            return "La ubicación no es válida.";
        if (radioM is < 20 or > 5000) return "El radio de la geocerca va de 20 a 5.000 metros.";
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE obras SET latitud = $la, longitud = $lo, radio_m = $ra,"
            + " updated_at = datetime('now','localtime') WHERE id = $i",
            ("$la", latitud), ("$lo", longitud), ("$ra", Math.Round(radioM)), ("$i", obraId));
        return null;
    }

    /// <summary>Marca una obra como terminada o la devuelve a ejecución. Devuelve el error,
    /// o null si quedó.</summary>
    public static string? FijarEstadoObra(long obraId, bool terminada)
    {
        using var cn = Db.Open();
        var estado = Db.Scalar<string?>(cn, "SELECT estado FROM obras WHERE id = $i",
            ("$i", obraId));
        if (estado == null) return "La obra no existe.";
        if (estado == "ANULADA") return "La obra está anulada.";
        var nuevo = terminada ? "TERMINADA" : "EN_EJECUCION";
        // Asking for the state it already has succeeds without writing, so updated_at is left
        // unchanged.
        if (estado == nuevo) return null;
        // No se termina una obra con gente todavía adentro.
        if (terminada && EnObraAhora(cn).Any(j => j.ObraId == obraId))
            return "Hay trabajadores que todavía no marcan su salida de esta obra.";
        Db.Execute(cn, "UPDATE obras SET estado = $e, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", nuevo), ("$i", obraId));
        return null;
    }

    /// <summary>
    /// Lee una ubicación pegada: «-33.45, -70.66», «-33,45; -70,66» o directamente un enlace
    /// de Maps con @-33.45,-70.66. Null si no trae dos coordenadas válidas.
    /// </summary>
    public static (double Lat, double Lon)? LeerUbicacion(string? texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return null;
        // Primero con punto decimal (la coma es separador, como en -33.45,-70.66);
        // si no hay, con coma decimal y el separador ; o espacio.
        var m = System.Text.RegularExpressions.Regex.Match(t, @"(-?\d{1,2}\.\d+)\s*,\s*(-?\d{1,3}\.\d+)");
        if (!m.Success)
            m = System.Text.RegularExpressions.Regex.Match(t, @"(-?\d{1,2},\d+)[\s;]+(-?\d{1,3},\d+)");
        if (!m.Success) return null;
        // The non-short-circuit | runs both TryParse calls so lat and lon are always assigned;
        // either failing returns null. The comma is turned into a point because parsing uses the
        // invariant culture.
        if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, Inv,
                out var lat) | !double.TryParse(m.Groups[2].Value.Replace(',', '.'),
                NumberStyles.Float, Inv, out var lon)) return null;
        // The regex caps the digit count but not the value, so 95.0 would still match; the range
        // check rejects it.
        return Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180 ? (lat, lon) : null;
    }

    /// <summary>Distancia en metros entre dos puntos (fórmula de haversine).</summary>
    public static double DistanciaM(double lat1, double lng1, double lat2, double lng2)
    {
        // Mean Earth radius in metres, so the result is in metres.
        const double R = 6371000;
        double Rad(double g) => g * Math.PI / 180.0;
        var dlat = Rad(lat2 - lat1);
        var dlng = Rad(lng2 - lng1);
        var a = Math.Sin(dlat / 2) * Math.Sin(dlat / 2)
            + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dlng / 2) * Math.Sin(dlng / 2);
        // Atan2 keeps the result stable when a rounds slightly above 1 for antipodal points.
        // Example: one degree of latitude is about 111,195 m with R = 6,371,000 m.
        return 2 * R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    // -------------------------- marcación --------------------------

    /// <summary>Última marcación del trabajador.</summary>
    public static Marcacion? UltimaMarcacion(SqliteConnection cn, long trabajadorId)
        => Marcaciones(cn, null, null, trabajadorId: trabajadorId, tope: 1).FirstOrDefault();
}
