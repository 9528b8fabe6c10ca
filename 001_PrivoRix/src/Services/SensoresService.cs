/*
 * Keeps a catalogue of sensors in SQLite and turns each value a sensor sends into production data.
 * Procesar scales the value and stores it twice, as a raw reading and in an hourly aggregate. It
 * then reacts according to what the sensor measures: counted pieces, a machine stop opened or
 * closed, a value leaving or returning to its range with a quality control, or a daily energy
 * reading. The per-sensor row in fabrica_sensor_estado is the shared state between calls. Procesar
 * reads that row before overwriting it, so the previous values decide each transition. SaludDe and
 * HistoriaDe read the same tables for diagnosis and charts, and Revisar and Avisos are meant to
 * run periodically to mark lost signals, purge old readings and raise warnings.
 */
namespace PrivoRix.Services;

using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

/// <summary>
/// <b>Sensores y máquinas conectadas</b>.
/// Cada sensor —un contador de piezas, una temperatura, la marcha de un motor, un medidor de luz— manda valores y
/// <b>la orden de producción que esté en marcha se lleva el dato sola</b>, sin apuntarlo.
/// Los protocolos: SIMULADO (de práctica, genera valores), HTTP_ENTRADA (el sensor POSTea a Torrenex), HTTP_CONSULTA (Torrenex hace GET),
/// MQTT (suscribe a un tópico), MODBUS_TCP (lee registros de un PLC), OPC_UA (lee un nodo) y SERIE (puerto serie).
/// </summary>
public static partial class SensoresService
{
    /// <summary>
    /// Used for every timestamp and number written or parsed here, so the stored text does not
    /// depend on the machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Qué mide el sensor (fabrica_sensores.senal).
    public const string Contador = "CONTADOR";   // un contador que sube: piezas, golpes, ciclos
    /// <summary>
    /// These codes go into the senal column; Guardar only accepts a code that appears in Senales,
    /// and Procesar branches on them in its switch.
    /// </summary>
    public const string Estado = "ESTADO";       // la máquina anda (1) o está parada (0)
    public const string Medida = "MEDIDA";       // temperatura, presión, pH, luxes…
    public const string Energia = "ENERGIA";     // un medidor que acumula kWh / m³

    // Cómo se conecta (fabrica_sensores.protocolo).
    public const string Simulado = "SIMULADO";
    /// <summary>
    /// Guardar applies extra checks for HttpConsulta, Mqtt, ModbusTcp, OpcUa and Serie. SaludDe
    /// leaves out the readings-per-hour check for HttpEntrada and Mqtt.
    /// </summary>
    public const string HttpEntrada = "HTTP_ENTRADA";
    public const string HttpConsulta = "HTTP_CONSULTA";
    public const string Mqtt = "MQTT";
    public const string ModbusTcp = "MODBUS_TCP";
    public const string Serie = "SERIE";
    public const string OpcUa = "OPC_UA";   // PLC modernos y SCADA

    /// <summary>
    /// The motive text put on stops that a sensor opens. Avisos counts stops by comparing against
    /// this exact text, so changing it would leave older sensor stops out of that count.
    /// </summary>
    public const string MotivoSensor = "Detenida (sensor): falta el motivo";
    public const string PrefLector = "sensores_lector";
    /// <summary>
    /// Revisar deletes raw readings older than this many days, which is why HistoriaDe switches to
    /// hourly averages for ranges that start earlier.
    /// </summary>
    public const int DiasLecturas = 7;

    // Nivel de la salud de un sensor.
    public const string Bien = "BIEN";
    /// <summary>
    /// The class already has a method called Revisar, so this constant can't use that name. SaludDe
    /// ranks the levels Falla over Revisar_ over Bien when it picks the overall level.
    /// </summary>
    public const string Revisar_ = "REVISAR";
    public const string Falla = "FALLA";

    /// <summary>
    /// The screen name attached to the sensor warnings that Avisos builds.
    /// </summary>
    public const string Pantalla = "Sensores y máquinas conectadas";

    /// (código, nombre, icono, para qué sirve)
    public static readonly (string, string, string, string)[] Senales =
    {
        (Contador, "Piezas", "IconProduccion", "Un contador que sube con cada pieza, golpe o ciclo de la máquina."),
        (Estado, "Marcha o parada", "IconVelocimetro", "Si la máquina está andando (1) o detenida (0)."),
        (Medida, "Una medida", "IconTendencia", "Temperatura, presión, pH, humedad, peso, velocidad…"),
        (Energia, "Energía", "IconRayo", "Un medidor que acumula kWh de luz, m³ de gas o de agua."),
    };

    /// <summary>
    /// The dir and det items are the prompts for the direccion and detalle fields. They are empty
    /// for Simulado and HttpEntrada, which take neither. Guardar rejects any protocol code not
    /// listed here.
    /// </summary>
    public static readonly (string code, string nombre, string detalle, string dir, string det)[] Protocolos =
    {
        (Simulado, "Simulado", "Valores de práctica que cambian solos: para aprender sin tener el sensor.", "", ""),
        (HttpEntrada, "El sensor le avisa a Torrenex (HTTP)", "El sensor, un ESP32 o Node-RED manda el dato a este equipo: http://<este equipo>:8765/sensor/CÓDIGO?valor=12,5",
            "", ""),
        (HttpConsulta, "Torrenex le pregunta al sensor (HTTP)", "Torrenex lee una dirección web del sensor cada tantos segundos (Shelly, Sonoff, equipos con página propia).",
            "URL, por ejemplo http://192.168.1.50/status", "Dónde está el número en la respuesta, por ejemplo meters.0.power (vacío = el primer número)"),
        (Mqtt, "MQTT", "Lo que usa casi todo el IoT (Node-RED, Home Assistant, Tasmota, PLC con pasarela).",
            "Servidor MQTT, por ejemplo 192.168.1.10:1883", "Tópico, por ejemplo planta/horno/temperatura (y opcional |ruta.json)"),
        (ModbusTcp, "Modbus TCP (PLC y variadores)", "El idioma de los PLC, variadores y medidores industriales.",
            "Equipo, por ejemplo 192.168.1.20:502", "Registro, por ejemplo 40001 o 1:30001 (unidad:registro); 32 bits: 40001x2"),
        (OpcUa, "OPC UA (PLC modernos y SCADA)", "El estándar de la industria 4.0: Siemens S7-1500, Codesys, Beckhoff, Kepware… Torrenex lee el valor de un nodo cada tantos segundos (sin cifrado y sin usuario: úsalo en la red de la planta).",
            "Servidor, por ejemplo opc.tcp://192.168.1.30:4840", "Nodo, por ejemplo ns=2;s=Horno.Temperatura o ns=3;i=1001"),
        (Serie, "Puerto serie (balanzas y equipos antiguos)",
            "Balanzas e instrumentos con salida RS-232 o USB-serie: Torrenex toma el número de cada línea.", "Puerto, por ejemplo COM3 o /dev/ttyUSB0", "Velocidad, por ejemplo 9600"),
    };

    /// <summary>
    /// FirstOrDefault on a value-tuple array returns a default tuple whose strings are null, so an
    /// unknown code falls back to the code itself (NombreSenal("XYZ") returns "XYZ"). IconoSenal
    /// falls back to "IconTendencia" instead.
    /// </summary>
    public static string NombreSenal(string s) => Senales.FirstOrDefault(x => x.Item1 == s).Item2 ?? s;
    public static string NombreProtocolo(string p) => Protocolos.FirstOrDefault(x => x.code == p).Item2 ?? p;
    public static string IconoSenal(string s) => Senales.FirstOrDefault(x => x.Item1 == s).Item3 ?? "IconTendencia";

    /// <summary>
    /// A fixed, sortable format: the SQL compares these strings with &gt;= and &lt;, which only
    /// orders chronologically because the format runs from year down to second.
    /// </summary>
    static string Ts(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// Returns null for null, DBNull or text that does not parse, instead of throwing.
    /// </summary>
    static DateTime? LeerTs(object? v) => v is null or DBNull ? null : DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;
    static double? Num(object? v) => v is null or DBNull ? null : Convert.ToDouble(v, Inv);

    /// La cabecera de las consultas del catálogo: el sensor con los nombres de su centro, punto y medidor, sin los borrados.
    const string Sql = """
        SELECT s.*, IFNULL(c.nombre,'') AS centro, IFNULL(p.nombre,'') AS punto, IFNULL(m.nombre,'') AS medidor
                                   FROM fabrica_sensores s LEFT JOIN fabrica_centros c ON c.id = s.centro_id
                                   LEFT JOIN fabrica_calidad_puntos p ON p.id = s.punto_id LEFT JOIN fabrica_medidores m ON m.id = s.medidor_id
                                  WHERE IFNULL(s.borrado,0) = 0
        """;

    // ==================== Catálogo ====================

    /// El sensor tal como está en la tabla (con los nombres ya traducidos).
    public sealed record Sensor(long Id, string Codigo, string Nombre, string Senal, string Protocolo, string Direccion, string Detalle,
        int CadaSeg, double Factor, double Desplazamiento, string Unidad,
        long? CentroId, string Centro, long? PuntoId, string Punto, long? MedidorId, string Medidor,
        double? Minimo, double? Maximo, double ParadaMin, bool ParadaSiQuieto, int InspeccionCadaMin,
        bool Activo)
    {
        /// El valor que manda el sensor pasa por esto antes de guardarse: así los sensores sin factor hacen
        /// x1 y el resto (un shunt, un transductor de 4-20 mA, un sensor en décimas) queda en la unidad buena.
        public double Escalar(double crudo) => crudo * Factor + Desplazamiento;

        /// Si el valor está fuera del rango del sensor.
        public bool FueraDeRango(double v) => Minimo is { } mi && v < mi || Maximo is { } ma && v > ma;

        /// Cuánto tarda en dar por perdida la señal (4 intervalos de lo que debe mandar, y nunca menos de 2 min:
        /// así un sensor de cada 10 s no da la alarma por una caída de red).
        public TimeSpan SinSenalTras => TimeSpan.FromSeconds(Math.Max(120, CadaSeg * 4));
    }

    /// <summary>
    /// The Sql constant already has a WHERE clause, so every extra condition is appended starting
    /// with AND. soloActivos adds activo = 1, and results are sorted by name.
    /// </summary>
    public static List<Sensor> Lista(bool soloActivos = false)
    {
        using var cn = Db.Open();
        return Db.Query(cn, Sql + (soloActivos ? " AND s.activo = 1" : "") + " ORDER BY s.nombre")
            .Select(Leer).ToList();
    }

    public static Sensor? PorId(long id)
    {
        using var cn = Db.Open();
        // Goes through Sql, so a soft-deleted sensor yields null even though its row still exists.
        return Db.Query(cn, Sql + " AND s.id = $i", ("$i", id)).Select(Leer).FirstOrDefault();
    }

    public static Sensor? PorCodigo(string codigo)
    {
        using var cn = Db.Open();
        // The code is trimmed and compared upper-cased on both sides, so "horno-t1 " finds
        // HORNO-T1. A null code is searched as an empty string.
        return Db.Query(cn, Sql + " AND UPPER(s.codigo) = UPPER($c)", ("$c", (codigo ?? "").Trim())).Select(Leer).FirstOrDefault();
    }

    /// <summary>
    /// Maps one row from Sql to a Sensor. A null senal falls back to Medida and a null protocolo to
    /// Simulado. Booleans are stored as 1/0. cada_seg, factor, desplazamiento, parada_min,
    /// parada_si_quieto, inspeccion_cada_min and activo go straight through Convert, so they are
    /// expected to hold values.
    /// </summary>
    static Sensor Leer(Dictionary<string, object?> r)
    {
        var codigo = Convert.ToString(r["codigo"]) ?? "";
        var nombre = Convert.ToString(r["nombre"]) ?? "";
        var senal = Convert.ToString(r["senal"]) ?? Medida;
        var protocolo = Convert.ToString(r["protocolo"]) ?? Simulado;
        var dir = Convert.ToString(r["direccion"]) ?? "";
        var det = Convert.ToString(r["detalle"]) ?? "";
        var cada = Convert.ToInt32(r["cada_seg"]);
        var factor = Convert.ToDouble(r["factor"]);
        var desplaza = Convert.ToDouble(r["desplazamiento"]);
        var unidad = Convert.ToString(r["unidad"]) ?? "";
        var centroId = r["centro_id"] is null or DBNull ? null : (long?)Convert.ToInt64(r["centro_id"]);
        var centro = Convert.ToString(r["centro"]) ?? "";
        var puntoId = r["punto_id"] is null or DBNull ? null : (long?)Convert.ToInt64(r["punto_id"]);
        var punto = Convert.ToString(r["punto"]) ?? "";
        var medidorId = r["medidor_id"] is null or DBNull ? null : (long?)Convert.ToInt64(r["medidor_id"]);
        return new Sensor(Convert.ToInt64(r["id"]), codigo, nombre, senal, protocolo, dir, det,
            cada, factor, desplaza, unidad, centroId, centro, puntoId, punto, medidorId,
            Convert.ToString(r["medidor"]) ?? "",
            Num(r["minimo"]), Num(r["maximo"]), Convert.ToDouble(r["parada_min"]), Convert.ToInt64(r["parada_si_quieto"]) == 1,
            Convert.ToInt32(r["inspeccion_cada_min"]), Convert.ToInt64(r["activo"]) == 1);
    }

    /// <returns>(id, error)</returns>
    public static (long id, string? error) Guardar(long? id, string codigo, string nombre, string senal, string protocolo,
        string direccion, string detalle, int cadaSeg, double factor, double desplazamiento, string unidad,
        long? centroId, long? puntoId, long? medidorId, double? minimo, double? maximo, double paradaMin, bool paradaSiQuieto,
        int inspeccionCadaMin = 30, bool activo = true)
    {
        // Normalises the code before any check: " horno t1 " becomes "HORNO-T1". The length and
        // character checks then see the normalised form.
        codigo = (codigo ?? "").Trim().ToUpperInvariant().Replace(' ', '-');
        nombre = (nombre ?? "").Trim();
        if (codigo.Length < 2) return (0, "Ponle un código corto al sensor (por ejemplo HORNO-T1).");
        // char.IsLetterOrDigit also accepts non-ASCII letters such as Ñ. Only the hyphen and
        // underscore are allowed besides letters and digits.
        if (codigo.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
            return (0, "El código solo lleva letras, números, guion o guion bajo (va en la dirección del sensor).");
        if (nombre.Length < 3) return (0, "Ponle un nombre que se entienda (por ejemplo «Temperatura del horno»).");
        // All(...) is true when no entry matches, which means the code is not one of the known
        // signals.
        if (Senales.All(x => x.Item1 != senal)) return (0, "Elige qué mide el sensor.");
        if (Protocolos.All(x => x.code != protocolo)) return (0, "Elige cómo se conecta.");
        direccion = (direccion ?? "").Trim();
        detalle = (detalle ?? "").Trim();
        // Only the "http" prefix is checked, without regard to case, so https addresses pass as
        // well.
        if (protocolo == HttpConsulta && !direccion.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return (0, "Escribe la dirección web del sensor (empieza con http://).");
        if (protocolo == Mqtt && (direccion.Length < 3 || detalle.Length < 1)) return (0, "Indica el servidor MQTT y el tópico que publica el sensor.");
        // The register text only has to pass RegistroModbus.TryParse; the parsed result is thrown
        // away here.
        if (protocolo == ModbusTcp && (direccion.Length < 3 || !RegistroModbus.TryParse(detalle, out _)))
            return (0, "Indica el equipo (IP:puerto) y el registro Modbus (por ejemplo 40001).");
        if (protocolo == OpcUa)
        {
            // Both calls are made only for the exception they may throw. An ErrorOpcUa message
            // becomes the validation error; exceptions of any other type are not caught here.
            try { ClienteOpcUa.Separar(direccion); ClienteOpcUa.CodificarNodo(detalle); }
            catch (ClienteOpcUa.ErrorOpcUa e) { return (0, e.Message); }
        }
        if (protocolo == Serie && direccion.Length < 3) return (0, "Indica el puerto serie (por ejemplo COM3 o /dev/ttyUSB0).");
        // Checked only when both bounds are given; a single bound is always accepted.
        if (minimo is { } mi && maximo is { } ma && mi > ma) return (0, "El mínimo no puede ser mayor que el máximo.");
        // An energy sensor needs a meter, because Procesar only writes energy readings when
        // MedidorId is set.
        if (senal == Energia && medidorId is null) return (0, "Une el sensor de energía a su medidor (Energía y seguridad → Nuevo medidor).");
        // Stops and piece counts are tied to the work centre: AbrirParadaDelSensor does nothing
        // without CentroId, and PiezasContadas joins on centro_id.
        if (senal is Estado or Contador && centroId is null) return (0, "Une el sensor a su máquina o puesto: así sus paradas y piezas quedan en ella.");
        // With a factor of 0, Escalar would turn every value into the offset alone, so 0 is stored
        // as 1.
        if (factor == 0) factor = 1;
        // The interval is kept between 1 s and 1 h: 0 becomes 1 and 7200 becomes 3600.
        cadaSeg = Math.Clamp(cadaSeg, 1, 3600);

        using var cn = Db.Open();
        // The code must be unique among sensors that are not deleted, so a deleted sensor's code
        // can be reused. A new sensor passes id 0 so that no row is excluded. The code was already
        // upper-cased above, so only the column needs UPPER.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_sensores WHERE UPPER(codigo) = $c AND IFNULL(borrado,0) = 0 AND id <> $i",
            ("$c", codigo), ("$i", id ?? 0)) > 0) return (0, $"Ya hay un sensor con el código {codigo}.");
        // One parameter array serves both the UPDATE and the INSERT; the INSERT simply does not
        // use $id. The stop threshold is floored at 0.5 min and the inspection interval is clamped
        // to 1–1440 min.
        var p = new[] { ("$co", codigo), ("$n", nombre), ("$s", senal), ("$p", protocolo), ("$d", direccion), ("$de", detalle),
            ("$cs", cadaSeg), ("$f", factor), ("$o", desplazamiento), ("$u", (unidad ?? "").Trim()),
            ("$c", centroId), ("$pu", puntoId), ("$m", medidorId), ("$mi", minimo), ("$ma", maximo as object),
            ("$pm", Math.Max(0.5, paradaMin)), ("$pq", paradaSiQuieto ? 1 : 0), ("$ic", Math.Clamp(inspeccionCadaMin, 1, 1440)),
            ("$a", activo ? 1 : 0), ("$id", id ?? 0) };
        // A positive id updates that row and returns the same id whether or not a row matched;
        // null or a non-positive id inserts a new row.
        if (id is > 0)
        {
            Db.Execute(cn, """
                UPDATE fabrica_sensores SET codigo=$co, nombre=$n, senal=$s, protocolo=$p, direccion=$d, detalle=$de, cada_seg=$cs, factor=$f, desplazamiento=$o,
                       unidad=$u, centro_id=$c, punto_id=$pu, medidor_id=$m, minimo=$mi, maximo=$ma, parada_min=$pm, parada_si_quieto=$pq, inspeccion_cada_min=$ic,
                       activo=$a, updated_at=datetime('now','localtime') WHERE id=$id
                """, p);
            return (id.Value, null);
        }
        Db.Execute(cn, """
            INSERT INTO fabrica_sensores (codigo, nombre, senal, protocolo, direccion, detalle, cada_seg, factor, desplazamiento, unidad, centro_id, punto_id,
                           medidor_id, minimo, maximo, parada_min, parada_si_quieto, inspeccion_cada_min, activo)
                         VALUES ($co,$n,$s,$p,$d,$de,$cs,$f,$o,$u,$c,$pu,$m,$mi,$ma,$pm,$pq,$ic,$a)
            """, p);
        // Read on the same connection that ran the INSERT.
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>
    /// A soft delete: borrado and activo take the sensor out of Sql and out of Lista(true). Only
    /// the state row is physically deleted; readings, hourly rows, pieces and events stay.
    /// </summary>
    public static void Eliminar(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_sensores SET borrado = 1, activo = 0, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        Db.Execute(cn, "DELETE FROM fabrica_sensor_estado WHERE sensor_id = $i", ("$i", id));
    }

    // ==================== Estado y salud ====================

    public sealed record EstadoSensor(long SensorId, double? Valor, DateTime? En, string Conexion, string Error, DateTime? QuietoDesde, long? ParadaId, DateTime? FueraDesde);

    /// <summary>
    /// Takes an open connection so Procesar, SaludDe, Revisar and Avisos can reuse theirs. Returns
    /// null when the sensor has no state row yet.
    /// </summary>
    public static EstadoSensor? EstadoDe(SqliteConnection cn, long sensorId) =>
        Db.Query(cn, "SELECT * FROM fabrica_sensor_estado WHERE sensor_id = $s", ("$s", sensorId)).Select(r => new EstadoSensor(sensorId,
            Num(r["ultimo_valor"]), LeerTs(r["ultimo_en"]), Convert.ToString(r["conexion"]) ?? "", Convert.ToString(r["error"]) ?? "",
            LeerTs(r["quieto_desde"]), r["parada_id"] is null or DBNull ? null : Convert.ToInt64(r["parada_id"]), LeerTs(r["fuera_desde"]))).FirstOrDefault();

    public static EstadoSensor? EstadoDe(long sensorId) { using var cn = Db.Open(); return EstadoDe(cn, sensorId); }

    /// <summary>
    /// Creates the state row only if it is missing. This relies on sensor_id being unique in that
    /// table; otherwise each call would add another row.
    /// </summary>
    static void AsegurarEstado(SqliteConnection cn, long sensorId) =>
        Db.Execute(cn, "INSERT OR IGNORE INTO fabrica_sensor_estado (sensor_id) VALUES ($s)", ("$s", sensorId));

    /// Anota que el sensor no respondió.
    public static void AnotarError(long sensorId, string error)
    {
        using var cn = Db.Open();
        AsegurarEstado(cn, sensorId);
        // The previous connection state is read before it is overwritten. That way only the change
        // into ERROR logs a failure event, and repeated failures just replace the stored message,
        // which is cut to 300 characters.
        var prev = Db.Scalar<string>(cn, "SELECT conexion FROM fabrica_sensor_estado WHERE sensor_id = $s", ("$s", sensorId)) ?? "";
        Db.Execute(cn, "UPDATE fabrica_sensor_estado SET conexion = 'ERROR', error = $e WHERE sensor_id = $s",
            ("$e", error.Length > 300 ? error[..300] : error), ("$s", sensorId));
        if (prev != "ERROR") Evento(cn, sensorId, DateTime.Now, EvFalla, error, null);
    }

    /// <summary>
    /// The labels stored in the tipo column of fabrica_sensor_eventos.
    /// </summary>
    public const string EvFuera = "Salió de su rango", EvVolvio = "Volvió a su rango", EvParada = "Abrió una parada",
                 EvAnda = "Volvió a andar", EvControl = "Anotó un control", EvFalla = "Falla de conexión", EvSinSenal = "Sin señal", EvSenal = "Volvió la señal", EvAviso = "Aviso";
    /// <summary>
    /// The event detail is cut to 400 characters. The timestamp goes through Ts so it sorts and
    /// compares with the other ts columns.
    /// </summary>
    static void Evento(SqliteConnection cn, long sensorId, DateTime t, string tipo, string detalle, long? ordenId) =>
        Db.Execute(cn, "INSERT INTO fabrica_sensor_eventos (sensor_id, ts, tipo, detalle, orden_id) VALUES ($s, $t, $ti, $d, $o)",
            ("$s", sensorId), ("$t", Ts(t)), ("$ti", tipo), ("$d", detalle.Length > 400 ? detalle[..400] : detalle), ("$o", ordenId));

    /// <summary>
    /// Classifies the text lines that Procesar collects by looking for fragments of their wording.
    /// For example, "«Horno» salió de su rango: 250 °C" becomes EvFuera. If those texts are
    /// reworded, they fall through to EvAviso. "cerró" and "volvió a funcionar" both map to EvAnda.
    /// </summary>
    static string TipoDe(string hecho) =>
        hecho.Contains("salió de su rango") ? EvFuera :
        hecho.Contains("volvió a su rango") ? EvVolvio :
        hecho.Contains("abrió una parada") ? EvParada :
        hecho.Contains("cerró") || hecho.Contains("volvió a funcionar") ? EvAnda :
        hecho.Contains("anotó el control") ? EvControl : EvAviso;

    /// El diagnóstico de un sensor: si llega la señal, cuántas lecturas llegan, huecos, valores trabados o a saltos.
    public sealed record Salud(string Nivel, string Resumen, IReadOnlyList<(string, string)> Puntos, double PctRecibidas, int Huecos,
        TimeSpan HuecoMayor, DateTime? Desde, long TotalHoras);

    /// <summary>
    /// Builds a list of (level, text) findings from the state row, the raw readings and the hourly
    /// table. The worst level found becomes the sensor's overall level. The optional ahora lets a
    /// caller evaluate as of a given moment.
    /// </summary>
    public static Salud SaludDe(Sensor s, DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        var e = EstadoDe(cn, s.Id);
        var puntos = new List<(string, string)>();
        // Exactly one of these four connection findings is added. ERROR is checked before the age
        // of the last value, so a failed read is reported as a failure even when the last value is
        // recent.
        if (e is null || e.En is null)
            puntos.Add((Revisar_, "Todavía no manda ningún dato."));
        else if (e.Conexion == "ERROR")
            puntos.Add((Falla, "No se puede leer: " + e.Error));
        else if (t - e.En.Value > s.SinSenalTras)
            puntos.Add((Falla, $"Sin señal desde las {e.En:HH:mm} del {e.En:dd-MM} (debería mandar un dato cada {s.CadaSeg} s)."));
        else
            puntos.Add((Bien, $"Conectado: el último dato llegó hace {Math.Max(1, (int)(t - e.En.Value).TotalSeconds)} s."));

        // La última hora: cuántas lecturas llegaron de las que debían llegar.
        var ultimaHora = Db.Query(cn, "SELECT ts, valor FROM fabrica_sensor_lecturas WHERE sensor_id = $s AND ts >= $d ORDER BY ts",
                ("$s", s.Id), ("$d", Ts(t.AddHours(-1))))
            .Select(r => (LeerTs(r["ts"]) ?? t, Convert.ToDouble(r["valor"]))).ToList();
        // Expected readings per hour come from the interval: with CadaSeg 10 that is 360, and 324
        // received gives 90 %, which still counts as Bien. The percentage is capped at 100.
        var esperadas = 3600.0 / Math.Max(1, s.CadaSeg);
        var pct = Math.Min(100, Math.Round(100 * ultimaHora.Count / esperadas));
        // Skipped when the last hour has no readings, because the connection finding above already
        // covers that case.
        if (ultimaHora.Count > 0 && s.Protocolo is not (HttpEntrada or Mqtt))
            puntos.Add(pct >= 90
                ? (Bien, $"En la última hora llegaron {ultimaHora.Count} de {esperadas:0} lecturas esperadas ({pct:0} %).")
                : (Revisar_, $"En la última hora llegaron solo {ultimaHora.Count} de {esperadas:0} lecturas ({pct:0} %): la conexión se corta a ratos."));

        // Los huecos de las últimas 24 h.
        var dia = Db.Query(cn, "SELECT ts FROM fabrica_sensor_lecturas WHERE sensor_id = $s AND ts >= $d ORDER BY ts",
                ("$s", s.Id), ("$d", Ts(t.AddHours(-24))))
            .Select(r => LeerTs(r["ts"]) ?? t).ToList();
        // The same threshold as SinSenalTras: 120 s for a 10 s sensor, 240 s for a 60 s sensor.
        // Only gaps between two consecutive readings inside the 24 h window are counted, not the
        // time since the last reading.
        var limite = TimeSpan.FromSeconds(Math.Max(120, s.CadaSeg * 4));
        var huecos = 0;
        var mayor = TimeSpan.Zero;
        for (var i = 1; i < dia.Count; i++)
        {
            var hueco = dia[i] - dia[i - 1];
            if (hueco > limite)
            {
                huecos++;
                if (hueco > mayor) mayor = hueco;
            }
        }
        // Up to five gaps in a day still rate as Bien; six or more rate as Revisar_.
        if (huecos > 0)
            puntos.Add((huecos > 5 ? Revisar_ : Bien, $"En las últimas 24 h dejó de mandar datos {huecos} vez(es); la más larga, {(int)mayor.TotalMinutes} min."));

        // Both checks need at least 30 readings in the last hour and apply only to measurements. A
        // spread under 1e-9 across the last 30 readings counts as a stuck sensor.
        if (s.Senal == Medida && ultimaHora.Count >= 30)
        {
            var ultimas = ultimaHora.TakeLast(30).Select(x => x.Item2).ToList();
            if (ultimas.Max() - ultimas.Min() < 1e-9)
                puntos.Add((Revisar_, "Las últimas 30 lecturas son exactamente iguales: el sensor podría estar trabado o desconectado de lo que mide."));
            // A jump is a step larger than 80 % of the sensor's configured range. With a 0–100
            // range, only steps above 80 count. Without a valid range, the spread observed during
            // the hour is used, floored at 1e-6 so it is never zero.
            var ancho = s.Maximo is { } ma && s.Minimo is { } mi && ma > mi
                ? ma - mi
                : Math.Max(1e-6, ultimaHora.Max(x => x.Item2) - ultimaHora.Min(x => x.Item2));
            var saltos = ultimaHora.Zip(ultimaHora.Skip(1), (x, y) => Math.Abs(y.Item2 - x.Item2)).Count(salto => salto > ancho * 0.8);
            if (saltos > 2)
                puntos.Add((Revisar_, $"Dio {saltos} saltos bruscos en la última hora: revisa el cable, la conexión o si hay interferencia."));
        }

        // The 24 h out-of-range share comes from the hourly table. For example, 50 out of 400
        // readings is 12.5 %, which is above the 10 % threshold.
        var fila = Db.Query(cn, "SELECT IFNULL(SUM(n),0) AS n, IFNULL(SUM(fuera),0) AS f FROM fabrica_sensor_horas WHERE sensor_id = $s AND hora >= $d",
            ("$s", s.Id), ("$d", Ts(t.AddHours(-24)))).First();
        var lecturas = Convert.ToDouble(fila["n"]);
        var fuera = Convert.ToDouble(fila["f"]);
        if (s.Senal == Medida && lecturas > 0 && fuera / lecturas > 0.1)
            puntos.Add((Revisar_, $"El {100 * fuera / lecturas:0} % de las lecturas de las últimas 24 h estuvo fuera de rango: revisa el proceso, la calibración del sensor o el rango."));

        // This finding is Bien, so it informs without lowering the overall level.
        if (s.Protocolo == Simulado)
            puntos.Add((Bien, "Es un sensor simulado: sus valores son de práctica."));

        // desde is the first hour with data for this sensor, and totalHoras is the number of hours
        // that received at least one reading.
        var desde = LeerTs(Db.Scalar<string>(cn, "SELECT MIN(hora) FROM fabrica_sensor_horas WHERE sensor_id = $s", ("$s", s.Id)));
        var totalHoras = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_sensor_horas WHERE sensor_id = $s", ("$s", s.Id));
        // The worst level wins: any Falla makes the whole result Falla, otherwise any Revisar_
        // makes it Revisar_.
        var nivel = puntos.Any(x => x.Item1 == Falla) ? Falla : puntos.Any(x => x.Item1 == Revisar_) ? Revisar_ : Bien;
        var resumen = nivel switch
        {
            Falla => "No está funcionando",
            Revisar_ => "Funciona, pero hay algo que revisar",
            _ => "Funciona bien",
        };
        return new Salud(nivel, resumen, puntos, pct, huecos, mayor, desde, totalHoras);
    }

    // ==================== Lo que el sensor se llevó ====================

    /// Una orden por la que pasó el sensor entre dos fechas: donde marcó alguna hora o anotó alguna lectura.
    public sealed record OrdenDelSensor(long OrdenId, long Numero, long? ProductoId, string Producto, long? PerfilId, string Perfil);

    /// <summary>
    /// Gathers the ids of orders from both the hourly and the raw tables within the dates, leaving
    /// out null ids. Each order is then described by its number, the product of its first detail
    /// line and its profile. Orders that no longer exist are skipped. The list is sorted by order
    /// number, newest first.
    /// </summary>
    public static List<OrdenDelSensor> OrdenesDelSensor(long sensorId, DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        var ids = Db.Query(cn, """
            SELECT DISTINCT orden_id FROM fabrica_sensor_horas WHERE sensor_id = $s AND hora >= $d AND hora <= $h AND orden_id IS NOT NULL
                       UNION SELECT DISTINCT orden_id FROM fabrica_sensor_lecturas WHERE sensor_id = $s AND ts >= $d AND ts <= $h AND orden_id IS NOT NULL
            """, ("$s", sensorId), ("$d", Ts(desde)), ("$h", Ts(hasta))).Select(r => Convert.ToInt64(r["orden_id"])).Distinct().ToList();
        var lista = new List<OrdenDelSensor>();
        foreach (var id in ids)
        {
            var o = Db.Query(cn, """
                SELECT o.numero, d.producto_id, IFNULL(p.nombre,'') AS producto FROM produccion_ordenes o
                                     LEFT JOIN produccion_ordenes_detalle d ON d.id = (SELECT MIN(id) FROM produccion_ordenes_detalle WHERE orden_id = o.id)
                                     LEFT JOIN productos p ON p.id = d.producto_id WHERE o.id = $o
                """, ("$o", id)).FirstOrDefault();
            if (o is null) continue;   // la orden ya no existe
            var perfil = PerfilesFabricaService.DeOrden(cn, id);
            lista.Add(new OrdenDelSensor(id, Convert.ToInt64(o["numero"]), o["producto_id"] is null ? null : Convert.ToInt64(o["producto_id"]),
                Convert.ToString(o["producto"]) ?? "", perfil.PerfilId, perfil.Nombre));
        }
        return lista.OrderByDescending(x => x.Numero).ToList();
    }

    /// <summary>Los tramos de tiempo en que las órdenes pasaron por las etapas que mide este sensor
    /// (un tramo sin fin llega hasta ahora).</summary>
    public static List<(DateTime desde, DateTime hasta)> IntervalosDeOrdenes(SqliteConnection cn, Sensor s, IReadOnlyCollection<long> ordenes)
    {
        // Returns an empty list when there are no stages or no orders, so an empty IN () list is
        // never built. Rows without a start are dropped, and a missing end is taken as now.
        var etapas = EtapasDe(cn, s);
        if (etapas.Count == 0 || ordenes.Count == 0) return new();
        return Db.Query(cn, $"""
            SELECT inicio, fin FROM fabrica_tiempos WHERE etapa_id IN ({string.Join(",", etapas)}) AND orden_id IN ({string.Join(",", ordenes)})
            """).Select(r => (LeerTs(r["inicio"]) ?? DateTime.MinValue,
                              LeerTs(r["fin"]) ?? DateTime.Now)).Where(x => x.Item1 != DateTime.MinValue).ToList();
    }

    /// <summary>
    /// A control point's stage takes precedence over the stages of the work centre. A sensor with
    /// neither gets an empty list.
    /// </summary>
    public static List<long> EtapasDe(SqliteConnection cn, Sensor s)
    {
        if (s.PuntoId is { } p)
            return Db.Query(cn, "SELECT etapa_id FROM fabrica_calidad_puntos WHERE id = $p", ("$p", p)).Select(r => Convert.ToInt64(r["etapa_id"])).ToList();
        if (s.CentroId is not { } c) return new();
        return Db.Query(cn, "SELECT id FROM fabrica_etapas WHERE centro_id = $c", ("$c", c)).Select(r => Convert.ToInt64(r["id"])).ToList();
    }

    /// <summary>Nombre corto de cada orden («orden N° número · producto»).</summary>
    public static Dictionary<long, string> NombresDeOrdenes(IEnumerable<long> ids)
    {
        // Duplicate ids are removed, and an empty input returns early so the IN list is never
        // empty. Labels look like "orden N° 12 · Tornillo", and the product part is left off when
        // there is no product name.
        var lista = ids.Distinct().ToList();
        if (lista.Count == 0) return new();
        using var cn = Db.Open();
        return Db.Query(cn, $"""
                SELECT o.id, o.numero, IFNULL(p.nombre,'') AS producto FROM produccion_ordenes o
                                LEFT JOIN produccion_ordenes_detalle d ON d.id = (SELECT MIN(id) FROM produccion_ordenes_detalle WHERE orden_id = o.id)
                                LEFT JOIN productos p ON p.id = d.producto_id WHERE o.id IN ({string.Join(",", lista)})
                """).ToDictionary(r => Convert.ToInt64(r["id"]),
                                   r => $"orden N° {r["numero"]}" + (Convert.ToString(r["producto"]) is { Length: > 0 } p ? " · " + p : ""));
    }

    /// Un punto de la gráfica: una lectura en bruto o la media de una hora.
    public sealed record PuntoHistoria(DateTime Ts, double Valor, double? Minimo, double? Maximo, long? OrdenId, int Lecturas, int Fuera,
        double ValorMin = double.NaN, double ValorMax = double.NaN);

    public sealed record EventoSensor(DateTime Ts, string Tipo, string Detalle, long? OrdenId, long? Numero);

    public sealed record Historia(IReadOnlyList<PuntoHistoria> Puntos, bool PorHora, int Lecturas, double? Minimo, double? Maximo, double? Promedio,
        double PctFuera, IReadOnlyList<EventoSensor> Eventos);

    /// <summary>Lo que el sensor ha mandado entre dos fechas, para su gráfica. Si el rango es de dos días como mucho y empieza
    /// dentro de la última semana, pinta las <b>lecturas en bruto</b>; si no, la <b>media horaria</b>. Con órdenes, se queda con
    /// lo de esas órdenes o de sus tramos de tiempo. Como mucho <paramref name="maxPuntos"/> puntos.</summary>
    public static Historia HistoriaDe(Sensor s, DateTime desde, DateTime hasta, IReadOnlyCollection<long>? ordenes = null, int maxPuntos = 400)
    {
        // Decides between raw and hourly data, optionally narrows to the given orders, computes
        // statistics over all points, then thins the points and adds the events.
        using var cn = Db.Open();
        // Time intervals are only looked up when orders are given; otherwise filtering by orders
        // is skipped entirely.
        var intervalos = ordenes != null && ordenes.Count > 0
            ? IntervalosDeOrdenes(cn, s, ordenes) : new List<(DateTime, DateTime)>();
        var ahora = DateTime.Now;
        // Past 2 days of range, or starting more than DiasLecturas days back, raw readings are no
        // longer used: Revisar deletes them after DiasLecturas days.
        var porHora = (hasta - desde).TotalDays > 2.01 || desde < ahora.AddDays(-DiasLecturas);
        // Si las órdenes pasaron en pocos días recientes, también van en bruto.
        if (porHora && intervalos.Count > 0)
        {
            // Even when the requested range calls for hourly data, the orders' own intervals can
            // switch back to raw readings. For example, a 30-day range whose orders all ran within
            // the last week, over at most about two days, is drawn from raw readings.
            var d1 = intervalos.Min(x => x.Item1);
            var h2 = intervalos.Max(x => x.Item2);
            if (d1 >= ahora.AddDays(-DiasLecturas) && (h2 - d1).TotalDays <= 2.01) porHora = false;
        }

        // With no orders this adds nothing. Otherwise a row matches if it belongs to one of the
        // orders or falls inside any interval. For hourly rows, the interval start is rounded down
        // to the hour, so an interval starting at 10:40 still matches the 10:00 bucket.
        string FiltroOrdenes(string col, string colOrden, bool redondearHora = false)
        {
            if (ordenes == null || ordenes.Count <= 0) return "";
            var partes = new List<string> { $"{colOrden} IN ({string.Join(",", ordenes)})" };
            foreach (var (ini, fin) in intervalos)
                partes.Add($"({col} >= '{Ts(redondearHora ? new DateTime(ini.Year, ini.Month, ini.Day, ini.Hour, 0, 0) : ini)}' AND {col} <= '{Ts(fin)}')");
            return " AND (" + string.Join(" OR ", partes) + ")";
        }

        var filtroHoras = FiltroOrdenes("hora", "orden_id", true);
        var filtroLecturas = FiltroOrdenes("ts", "orden_id");
        var puntos = new List<PuntoHistoria>();
        // Each raw reading carries the range that applied when it was stored, falling back to the
        // sensor's current range. Out-of-range flags are computed only for Medida sensors.
        if (!porHora)
        {
            puntos = Db.Query(cn, "SELECT ts, valor, minimo, maximo, orden_id FROM fabrica_sensor_lecturas WHERE sensor_id = $s AND ts >= $d AND ts <= $h" + filtroLecturas + " ORDER BY ts",
                    ("$s", s.Id), ("$d", Ts(desde)), ("$h", Ts(hasta)))
                .Select(r =>
                {
                    var v = Convert.ToDouble(r["valor"]);
                    var mi = r["minimo"] is null or DBNull ? s.Minimo : Convert.ToDouble(r["minimo"]);
                    var ma = r["maximo"] is null or DBNull ? s.Maximo : Convert.ToDouble(r["maximo"]);
                    var fuera = s.Senal == Medida && (mi is { } a && v < a || ma is { } b && v > b) ? 1 : 0;
                    return new PuntoHistoria(LeerTs(r["ts"]) ?? desde, v, mi, ma, r["orden_id"] is null or DBNull ? null : Convert.ToInt64(r["orden_id"]), 1, fuera,
                        double.NaN, double.NaN);
                }).ToList();
        }
        // Sin lecturas en bruto de esas órdenes, tira de la media horaria.
        if (!porHora && puntos.Count == 0 && ordenes != null && ordenes.Count > 0)
            porHora = true;
        // Each hourly bucket is plotted at its mean, suma/n, with the hour's own lowest and
        // highest values in ValorMin and ValorMax. The start is rounded down to the hour so the
        // bucket containing desde is included.
        if (porHora)
        {
            puntos = Db.Query(cn, "SELECT hora, n, suma, minimo, maximo, fuera, orden_id FROM fabrica_sensor_horas WHERE sensor_id = $s AND hora >= $d AND hora <= $h" + filtroHoras + " ORDER BY hora",
                    ("$s", s.Id), ("$d", Ts(new DateTime(desde.Year, desde.Month, desde.Day, desde.Hour, 0, 0))), ("$h", Ts(hasta)))
                .Select(r =>
                {
                    var n = Convert.ToInt32(r["n"]);
                    var media = n > 0 ? Convert.ToDouble(r["suma"]) / n : 0;
                    return new PuntoHistoria(LeerTs(r["hora"]) ?? desde, media, s.Minimo, s.Maximo, r["orden_id"] is null or DBNull ? null : Convert.ToInt64(r["orden_id"]), n, Convert.ToInt32(r["fuera"]),
                        r["minimo"] is null or DBNull ? double.NaN : Convert.ToDouble(r["minimo"]), r["maximo"] is null or DBNull ? double.NaN : Convert.ToDouble(r["maximo"]));
                }).ToList();
        }
        // Raw points count one reading each, while hourly points count their n.
        var total = puntos.Sum(p => p.Lecturas);
        double? min = null, max = null, prom = null;
        if (puntos.Count > 0)
        {
            if (!porHora)
            {
                // With raw data the statistics come from the points themselves.
                min = puntos.Min(p => p.Valor); max = puntos.Max(p => p.Valor); prom = puntos.Average(p => p.Valor);
            }
            else
            {
                // Un agregado sobre todo el rango: son dos columnas, no pesa.
                var fila = Db.Query(cn, "SELECT MIN(minimo) AS mi, MAX(maximo) AS ma, SUM(suma) AS su, SUM(n) AS n FROM fabrica_sensor_horas WHERE sensor_id = $s AND hora >= $d AND hora <= $h" + filtroHoras,
                    ("$s", s.Id), ("$d", Ts(desde)), ("$h", Ts(hasta))).First();
                // The hourly average is weighted by readings rather than by hours. An hour with 10
                // readings averaging 5 and an hour with 2 readings averaging 20 give (50+40)/12 =
                // 7.5, not 12.5.
                min = fila["mi"] is null or DBNull ? null : Convert.ToDouble(fila["mi"]);
                max = fila["ma"] is null or DBNull ? null : Convert.ToDouble(fila["ma"]);
                prom = Convert.ToDouble(fila["n"] ?? 0L) > 0 ? Convert.ToDouble(fila["su"]) / Convert.ToDouble(fila["n"]) : null;
            }
        }
        // Rounded to one decimal and computed before thinning, so the percentage covers every
        // point.
        var pct = total > 0 ? Math.Round(100.0 * puntos.Sum(p => p.Fuera) / total, 1) : 0;
        // Si son demasiados, se queda una muestra repartida (los eventos de abajo siempre van enteros).
        if (puntos.Count > maxPuntos)
        {
            // Picks evenly spaced points. With 1000 points and a limit of 400, paso is 2.5 and the
            // indices are 0, 2, 5, 8…, because Math.Round rounds halves to even. Math.Min keeps
            // the last index inside the list.
            var paso = (double)puntos.Count / maxPuntos;
            puntos = Enumerable.Range(0, maxPuntos).Select(i => puntos[(int)Math.Min(puntos.Count - 1, Math.Round(i * paso))]).ToList();
        }
        // Events are not thinned. They are capped at 500, newest first, and narrowed by the same
        // order filter applied to the event's own timestamp and order.
        var eventos = Db.Query(cn, """
            SELECT e.ts, e.tipo, e.detalle, e.orden_id, o.numero FROM fabrica_sensor_eventos e LEFT JOIN produccion_ordenes o ON o.id = e.orden_id
                                       WHERE e.sensor_id = $s AND e.ts >= $d AND e.ts <= $h
            """ + FiltroOrdenes("e.ts", "e.orden_id") + " ORDER BY e.ts DESC LIMIT 500", ("$s", s.Id), ("$d", Ts(desde)), ("$h", Ts(hasta)))
            .Select(r => new EventoSensor(LeerTs(r["ts"]) ?? desde, Convert.ToString(r["tipo"]) ?? "", Convert.ToString(r["detalle"]) ?? "",
                r["orden_id"] is null or DBNull ? null : Convert.ToInt64(r["orden_id"]),
                r["numero"] is null or DBNull ? null : Convert.ToInt64(r["numero"]))).ToList();
        return new Historia(puntos, porHora, total, min, max, prom, pct, eventos);
    }

    // ==================== Contexto y lecturas ====================

    /// La orden que está en la máquina o punto del sensor y el rango que toca (el del producto o el del sensor).
    public sealed record Contexto(long? OrdenId, long? Numero, string Producto, string Etapa, double? Minimo, double? Maximo, bool RangoDelProducto)
    {
        /// <summary>
        /// True when a running order was found for the sensor's machine or stage.
        /// </summary>
        public bool HayOrden => OrdenId.HasValue;
    }

    /// <summary>
    /// Overload that opens its own connection.
    /// </summary>
    public static Contexto ContextoDe(Sensor s)
    {
        using var cn = Db.Open();
        return ContextoDe(cn, s);
    }

    /// La orden en curso en la máquina del sensor (o en la etapa de su punto de control) y el rango con que se
    /// juzga el valor: el propio del producto en ese punto si lo tiene; si no, el del sensor.
    static Contexto ContextoDe(SqliteConnection cn, Sensor s)
    {
        // The stage of the sensor's control point, or null when it has no point.
        var etapaPunto = s.PuntoId is { } punto
            ? Db.Scalar<long?>(cn, "SELECT etapa_id FROM fabrica_calidad_puntos WHERE id = $p", ("$p", punto)) : null;
        // Looks for the most recently started in-progress step of a pending, non-deleted order on
        // the sensor's work centre or on its point's stage. If CentroId is null, e.centro_id =
        // NULL is never true in SQL, so only the stage match applies.
        var o = s.CentroId is null && etapaPunto is null ? null : Db.Query(cn, """
            SELECT a.orden_id, o.numero, IFNULL(e.nombre,'') AS etapa FROM fabrica_avance a
                                 JOIN produccion_ordenes o ON o.id = a.orden_id JOIN fabrica_etapas e ON e.id = a.etapa_id
                                WHERE a.estado = 'EN_CURSO' AND o.estado = 'PENDIENTE' AND IFNULL(o.borrado,0) = 0
                                  AND (e.centro_id = $c OR e.id = $e)
                                ORDER BY a.inicio DESC, a.id DESC LIMIT 1
            """, ("$c", s.CentroId), ("$e", etapaPunto)).FirstOrDefault();
        // With no running order, the value is judged against the sensor's own range.
        if (o is null) return new Contexto(null, null, "", "", s.Minimo, s.Maximo, false);
        var ordenId = Convert.ToInt64(o["orden_id"]);
        var productoId = CalidadService.ProductoDeOrden(cn, ordenId);
        var producto = productoId is { } pid
            ? Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", pid)) ?? "" : "";
        // A product-specific range is only looked up when the sensor has a control point. If
        // RangoPara does not report a product range, the sensor's range is used instead of
        // whatever min and max it returned.
        var (min, max, delProducto) = s.PuntoId is { } pto ? CalidadService.RangoPara(cn, pto, productoId) : (null, null, false);
        return delProducto
            ? new Contexto(ordenId, Convert.ToInt64(o["numero"]), producto, Convert.ToString(o["etapa"]) ?? "", min, max, true)
            : new Contexto(ordenId, Convert.ToInt64(o["numero"]), producto, Convert.ToString(o["etapa"]) ?? "", s.Minimo, s.Maximo, false);
    }

    /// Las últimas lecturas con su orden y su rango, de la más vieja a la más nueva.
    public static List<(DateTime, double, long?, double?, double?)> LecturasConContexto(long sensorId, int max = 60)
    {
        using var cn = Db.Open();
        // Takes the newest rows by insertion id and then reverses them, so the list reads from
        // oldest to newest.
        return Db.Query(cn, "SELECT ts, valor, orden_id, minimo, maximo FROM fabrica_sensor_lecturas WHERE sensor_id = $s ORDER BY id DESC LIMIT $m",
                ("$s", sensorId), ("$m", max))
            .Select(r => (LeerTs(r["ts"]) ?? DateTime.MinValue, Convert.ToDouble(r["valor"]),
                r["orden_id"] is null ? null : (long?)Convert.ToInt64(r["orden_id"]),
                r["minimo"] is null ? null : (double?)Convert.ToDouble(r["minimo"]),
                r["maximo"] is null ? null : (double?)Convert.ToDouble(r["maximo"])))
            .Reverse().ToList();
    }

    /// Las lecturas de una orden, repartidas en como mucho <paramref name="max"/>.
    public static List<(DateTime, double, long?, double?, double?)> LecturasDeOrden(long sensorId, long ordenId, int max = 60)
    {
        using var cn = Db.Open();
        // Fetches every reading of the order in insertion order, then thins them with the same
        // even spacing as HistoriaDe.
        var todas = Db.Query(cn, "SELECT ts, valor, orden_id, minimo, maximo FROM fabrica_sensor_lecturas WHERE sensor_id = $s AND orden_id = $o ORDER BY id",
                ("$s", sensorId), ("$o", ordenId))
            .Select(r => (LeerTs(r["ts"]) ?? DateTime.MinValue, Convert.ToDouble(r["valor"]), (long?)ordenId,
                r["minimo"] is null ? null : (double?)Convert.ToDouble(r["minimo"]),
                r["maximo"] is null ? null : (double?)Convert.ToDouble(r["maximo"])))
            .ToList();
        if (todas.Count <= max) return todas;
        var paso = (double)todas.Count / max;
        return Enumerable.Range(0, max).Select(i => todas[(int)Math.Min(todas.Count - 1, Math.Round(i * paso))]).ToList();
    }

    public static List<(DateTime, double)> Lecturas(long sensorId, int max = 120)
    {
        using var cn = Db.Open();
        // Takes the newest max readings by timestamp and then reverses them into chronological
        // order.
        return Db.Query(cn, "SELECT ts, valor FROM fabrica_sensor_lecturas WHERE sensor_id = $s ORDER BY ts DESC LIMIT $n",
                ("$s", sensorId), ("$n", max))
            .Select(r => (LeerTs(r["ts"]) ?? DateTime.MinValue, Convert.ToDouble(r["valor"])))
            .Reverse().ToList();
    }

    /// Las piezas que contaron los sensores de una máquina entre dos fechas.
    public static double PiezasContadas(long centroId, DateTime desde, DateTime hasta)
    {
        // Adds up the quarter-hour buckets of every sensor on the work centre whose start falls in
        // [desde, hasta). A span from 8:00 to 9:00 includes the 8:00, 8:15, 8:30 and 8:45 buckets.
        // Returns 0 when there are none.
        using var cn = Db.Open();
        return Db.Scalar<double?>(cn, """
            SELECT SUM(z.piezas) FROM fabrica_sensor_piezas z JOIN fabrica_sensores s ON s.id = z.sensor_id
                                         WHERE s.centro_id = $c AND z.desde >= $d AND z.desde < $h
            """, ("$c", centroId), ("$d", Ts(desde)), ("$h", Ts(hasta))) ?? 0;
    }

    // ==================== Procesar un valor ====================

    /// <summary>Guarda un valor del sensor y hace lo que toca con él: cuenta piezas, abre o cierra la parada de la máquina,
    /// avisa si sale de su rango, anota el control de calidad o la lectura de energía. Devuelve lo que hizo.</summary>
    public static List<string> Procesar(Sensor s, double crudo, DateTime? cuando = null)
    {
        // Returns the text lines describing what happened. Each of these lines is also written as
        // an event before the method returns.
        var t = cuando ?? DateTime.Now;
        var hechos = new List<string>();
        // Scaled and rounded to 4 decimals: a raw 125 with factor 0.1 and offset -2 is stored as
        // 10.5.
        var v = Math.Round(s.Escalar(crudo), 4);
        using var cn = Db.Open();
        // The state row is created first, so EstadoDe finds it. e holds the state as it was before
        // this value, and every transition below depends on that.
        AsegurarEstado(cn, s.Id);
        var e = EstadoDe(cn, s.Id)!;
        // The previous raw value must be read here, because the state update below overwrites
        // crudo with the current one.
        var crudoAnterior = Db.Scalar<double?>(cn, "SELECT crudo FROM fabrica_sensor_estado WHERE sensor_id = $s", ("$s", s.Id));
        // The order and range are stored with each reading, so a later change to a product's range
        // does not rewrite history.
        var ctx = ContextoDe(cn, s);
        Db.Execute(cn, "INSERT INTO fabrica_sensor_lecturas (sensor_id, ts, valor, orden_id, minimo, maximo) VALUES ($s, $t, $v, $o, $mi, $ma)",
            ("$s", s.Id), ("$t", Ts(t)), ("$v", v), ("$o", ctx.OrdenId), ("$mi", ctx.Minimo), ("$ma", ctx.Maximo));
        var fuera = s.Senal == Medida && (ctx.Minimo is { } mi && v < mi || ctx.Maximo is { } ma && v > ma);
        // Upserts one row per sensor and hour, keyed by the hour truncated to :00. Values 10 then
        // 14 in the same hour give n=2, suma=24, minimo 10, maximo 14. A reading without an order
        // keeps the order the hour already had. This requires a unique constraint on (sensor_id,
        // hora).
        Db.Execute(cn, """
            INSERT INTO fabrica_sensor_horas (sensor_id, hora, n, suma, minimo, maximo, fuera, orden_id) VALUES ($s, $h, 1, $v, $v, $v, $f, $o)
                                     ON CONFLICT(sensor_id, hora) DO UPDATE SET n = n + 1, suma = suma + $v, minimo = MIN(minimo, $v), maximo = MAX(maximo, $v), fuera = fuera + $f,
                                                                               orden_id = COALESCE($o, orden_id)
            """, ("$s", s.Id), ("$h", Ts(new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0))), ("$v", v), ("$f", fuera ? 1 : 0), ("$o", ctx.OrdenId));
        // Logs recovery only when the earlier state was ERROR or SIN_SENAL; the update right after
        // it sets the state back to OK.
        if (e.Conexion is "ERROR" or "SIN_SENAL")
            Evento(cn, s.Id, t, EvSenal, e.Conexion == "ERROR" ? "Se pudo leer de nuevo" : "Volvió a mandar datos", ctx.OrdenId);
        Db.Execute(cn, "UPDATE fabrica_sensor_estado SET ultimo_valor = $v, ultimo_en = $t, crudo = $c, conexion = 'OK', error = '' WHERE sensor_id = $s",
            ("$v", v), ("$t", Ts(t)), ("$c", crudo), ("$s", s.Id));

        switch (s.Senal)
        {
            case Contador:
            {
                // The previous raw value is scaled with the current factor, so both values are in
                // the same unit even after a calibration change.
                double? anterior = crudoAnterior is { } ca ? s.Escalar(ca) : null;
                // Si el contador vuelve a empezar, lo que marca ahora son piezas nuevas.
                var piezas = anterior is { } previo ? (v >= previo ? v - previo : v) : 0;
                if (piezas > 0)
                {
                    // Pieces are grouped into quarter-hour buckets: a value at 10:37 goes into the
                    // 10:30 bucket.
                    var cuarto = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute / 15 * 15, 0);
                    Db.Execute(cn, """
                        INSERT INTO fabrica_sensor_piezas (sensor_id, desde, piezas) VALUES ($s, $d, $p)
                                                         ON CONFLICT(sensor_id, desde) DO UPDATE SET piezas = piezas + $p
                        """, ("$s", s.Id), ("$d", Ts(cuarto)), ("$p", piezas));
                    Db.Execute(cn, "UPDATE fabrica_sensor_estado SET quieto_desde = NULL WHERE sensor_id = $s", ("$s", s.Id));
                    if (s.ParadaSiQuieto) CerrarParadaDelSensor(cn, s, e, t, hechos);
                }
                else if (anterior is not null && s.ParadaSiQuieto)
                {
                    // Stillness starts at the stored time, or else at the time of the last value
                    // received before this one. With ParadaMin 5, a value at 10:00 followed by no
                    // progress at 10:05 opens a stop that starts at 10:00.
                    var quieto = e.QuietoDesde ?? e.En ?? t;
                    if (e.QuietoDesde is null)
                        Db.Execute(cn, "UPDATE fabrica_sensor_estado SET quieto_desde = $t WHERE sensor_id = $s", ("$t", Ts(quieto)), ("$s", s.Id));
                    if ((t - quieto).TotalMinutes >= s.ParadaMin)
                        AbrirParadaDelSensor(cn, s, e, quieto, t, hechos, "el contador no avanza");
                }
                break;
            }
            case Estado:
                // Values above 0.5 mean running. This closes the sensor's stop whether or not
                // ParadaSiQuieto is set.
                if (v > 0.5)
                {
                    Db.Execute(cn, "UPDATE fabrica_sensor_estado SET quieto_desde = NULL WHERE sensor_id = $s", ("$s", s.Id));
                    CerrarParadaDelSensor(cn, s, e, t, hechos);
                }
                else
                {
                    // The stop starts at the first "stopped" value. With ParadaMin 2, stopped
                    // values at 9:00, 9:01 and 9:02 open a stop at 9:02 that starts from 9:00.
                    var detenida = e.QuietoDesde ?? t;
                    if (e.QuietoDesde is null)
                        Db.Execute(cn, "UPDATE fabrica_sensor_estado SET quieto_desde = $t WHERE sensor_id = $s", ("$t", Ts(detenida)), ("$s", s.Id));
                    if ((t - detenida).TotalMinutes >= s.ParadaMin)
                        AbrirParadaDelSensor(cn, s, e, detenida, t, hechos, "marca detenida");
                }
                break;
            case Medida:
                // fuera_desde marks an ongoing out-of-range episode, so only the change in and the
                // change out produce a line, not each out-of-range value.
                if (fuera && e.FueraDesde is null)
                {
                    Db.Execute(cn, "UPDATE fabrica_sensor_estado SET fuera_desde = $t WHERE sensor_id = $s", ("$t", Ts(t)), ("$s", s.Id));
                    hechos.Add($"«{s.Nombre}» salió de su rango{(ctx.RangoDelProducto ? " para " + ctx.Producto : "")}: {v.ToString("0.##", Inv)} {s.Unidad}".TrimEnd());
                }
                if (!fuera && e.FueraDesde is not null)
                {
                    Db.Execute(cn, "UPDATE fabrica_sensor_estado SET fuera_desde = NULL WHERE sensor_id = $s", ("$s", s.Id));
                    hechos.Add("«" + s.Nombre + "» volvió a su rango");
                }
                if (s.PuntoId is { } puntoId)
                {
                    // El control se anota cada tantos minutos, y siempre que el valor acaba de salir de su rango.
                    var ultima = LeerTs(Db.Scalar<string>(cn, "SELECT ultima_inspeccion FROM fabrica_sensor_estado WHERE sensor_id = $s", ("$s", s.Id)));
                    // An inspection is due when there has never been one, when InspeccionCadaMin
                    // has elapsed, or when this value is the first of an out-of-range episode.
                    var toca = ultima is null || (t - ultima.Value).TotalMinutes >= s.InspeccionCadaMin || fuera && e.FueraDesde is null;
                    if (toca)
                    {
                        // Uses the running order from the context, otherwise whichever order
                        // OrdenEnLaEtapa finds on the point's stage. Without an order, no control
                        // is recorded.
                        var orden = ctx.OrdenId is { } ordenId ? (ordenId, ctx.Numero ?? 0) : OrdenEnLaEtapa(cn, puntoId, t);
                        if (orden is { } o)
                        {
                            // The connection is closed while CalidadService.InspeccionarYRevisar
                            // runs and reopened afterwards, because the statements that follow use
                            // cn again.
                            cn.Close();
                            var (aprobado, error, avisos) = CalidadService.InspeccionarYRevisar(o.Item1, puntoId, v, null,
                                "Medida automática del sensor " + s.Codigo, null, t);
                            cn.Open();
                            // The inspection time is stored only when the call succeeds, so a
                            // failed control is tried again on the next value.
                            if (error is null)
                            {
                                Db.Execute(cn, "UPDATE fabrica_sensor_estado SET ultima_inspeccion = $t WHERE sensor_id = $s", ("$t", Ts(t)), ("$s", s.Id));
                                hechos.Add($"anotó el control «{s.Punto}» de la orden N° {o.Item2} ({(aprobado ? "aprobado" : "no aprobado")})");
                                hechos.AddRange(avisos);
                            }
                        }
                    }
                }
                break;
            case Energia:
                // Energy values only act when a meter is linked; Guardar requires one for this
                // signal.
                if (s.MedidorId is { } medidorId) AnotarEnergia(cn, s, medidorId, v, t, hechos);
                break;
        }

        foreach (var hecho in hechos)
            Evento(cn, s.Id, t, TipoDe(hecho), hecho, ctx.OrdenId);
        return hechos;
    }

    /// La orden que trabaja en la etapa del punto de control en ese momento (o la primera que esté en ella).
    static (long, long)? OrdenEnLaEtapa(SqliteConnection cn, long puntoId, DateTime t)
    {
        // Uses the Tablero for a window of one year either side of t. It prefers a card on this
        // stage with someone working and otherwise takes the first card on the stage. Any
        // exception is logged and treated as no order.
        var etapa = Db.Scalar<long?>(cn, "SELECT etapa_id FROM fabrica_calidad_puntos WHERE id = $p", ("$p", puntoId));
        if (etapa is null) return null;
        try
        {
            var tarjetas = FabricaService.Tablero(t.Date.AddYears(-1), t.Date.AddYears(1), true, t).Where(x => x.EtapaId == etapa).ToList();
            var tarjeta = tarjetas.FirstOrDefault(k => k.Trabajando.Count > 0) ?? tarjetas.FirstOrDefault();
            return tarjeta is null ? null : (tarjeta.OrdenId, tarjeta.Numero);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Sensores: orden en la etapa", ex);
            return null;
        }
    }

    static void AbrirParadaDelSensor(SqliteConnection cn, Sensor s, EstadoSensor e, DateTime desde, DateTime t, List<string> hechos, string porque)
    {
        // Does nothing without a work centre or when this sensor already has a stop linked. It
        // also does nothing when the centre already has any open stop, whoever opened it.
        if (s.CentroId is not { } centro || e.ParadaId is not null) return;
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_paradas WHERE centro_id = $c AND fin IS NULL", ("$c", centro)) > 0) return;
        // A non-null result from RegistrarParada is treated as a failure, and nothing is linked.
        if (IndustriaService.RegistrarParada(centro, desde, null, MotivoSensor, false,
                $"La abrió el sensor {s.Codigo}: {porque}. Elige el motivo real en Paradas y OEE.") != null) return;
        // Links the newest open stop on the centre, which is taken to be the one just registered.
        var parada = Db.Scalar<long>(cn, "SELECT MAX(id) FROM fabrica_paradas WHERE centro_id = $c AND fin IS NULL", ("$c", centro));
        Db.Execute(cn, "UPDATE fabrica_sensor_estado SET parada_id = $p WHERE sensor_id = $s", ("$p", parada), ("$s", s.Id));
        hechos.Add($"abrió una parada en {s.Centro} (detenida desde las {desde:HH:mm})");
    }

    static void CerrarParadaDelSensor(SqliteConnection cn, Sensor s, EstadoSensor e, DateTime t, List<string> hechos)
    {
        // Without a linked stop nothing changes. A stop that was already closed elsewhere is only
        // unlinked, without a line being added.
        if (e.ParadaId is not { } parada) return;
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_paradas WHERE id = $p AND fin IS NULL", ("$p", parada)) > 0)
        {
            IndustriaService.CerrarParada(parada, t);
            hechos.Add($"cerró la parada de {s.Centro}: volvió a funcionar a las {t:HH:mm}");
        }
        Db.Execute(cn, "UPDATE fabrica_sensor_estado SET parada_id = NULL, quieto_desde = NULL WHERE sensor_id = $s", ("$s", s.Id));
    }

    /// La lectura del día en el medidor: la primera se anota entera; después se sube como mucho cada 10 minutos.
    static void AnotarEnergia(SqliteConnection cn, Sensor s, long medidorId, double v, DateTime t, List<string> hechos)
    {
        // Each sensor keeps one reading per meter per day, found by the observation text "Sensor
        // CODE". Later values update it at most every 10 minutes, and MAX keeps it from going
        // down: 1520.4 followed by 1519 stays 1520.4.
        var fecha = t.ToString("yyyy-MM-dd", Inv);
        var observacion = "Sensor " + s.Codigo;
        var existente = Db.Scalar<long?>(cn, "SELECT id FROM fabrica_lecturas WHERE medidor_id = $m AND fecha = $f AND observacion = $o AND IFNULL(borrado,0) = 0",
            ("$m", medidorId), ("$f", fecha), ("$o", observacion));
        if (existente is { } lectura)
        {
            var cambio = LeerTs(Db.Scalar<string>(cn, "SELECT updated_at FROM fabrica_lecturas WHERE id = $i", ("$i", lectura)));
            if (cambio is null || (t - cambio.Value).TotalMinutes >= 10)
                Db.Execute(cn, "UPDATE fabrica_lecturas SET lectura = MAX(lectura, $l), updated_at = $t WHERE id = $i",
                    ("$l", Math.Round(v, 3)), ("$t", Ts(t)), ("$i", lectura));
            return;
        }
        // The first reading of the day goes through EnergiaSeguridadService with cn closed and is
        // reopened afterwards. A line is added only when that call returns no error.
        cn.Close();
        var error = EnergiaSeguridadService.AnotarLectura(medidorId, t.Date, v, observacion);
        cn.Open();
        if (error == null)
            hechos.Add("anotó la lectura de hoy en «" + s.Medidor + "»");
    }

    // ==================== Revisión y avisos ====================

    /// Marca sin señal los sensores que dejaron de mandar y limpia las lecturas viejas. Devuelve los que se acaban de perder.
    public static List<Sensor> Revisar(DateTime? cuando = null)
    {
        // Each active sensor whose last value is older than SinSenalTras is switched to SIN_SENAL
        // once, and the event is logged only on that change. Sensors that never sent a value are
        // skipped.
        var t = cuando ?? DateTime.Now;
        var perdidos = new List<Sensor>();
        using var cn = Db.Open();
        // Lista opens its own connection while cn stays open.
        foreach (var s in Lista(true))
        {
            var e = EstadoDe(cn, s.Id);
            if (e?.En is { } en && t - en > s.SinSenalTras && e.Conexion != "SIN_SENAL")
            {
                Db.Execute(cn, "UPDATE fabrica_sensor_estado SET conexion = 'SIN_SENAL' WHERE sensor_id = $s", ("$s", s.Id));
                Evento(cn, s.Id, t, EvSinSenal, $"No manda datos desde las {e.En:HH:mm}", null);
                perdidos.Add(s);
            }
        }
        // Raw readings older than DiasLecturas days and piece buckets older than 400 days are
        // deleted. Hourly rows and events are not removed here.
        Db.Execute(cn, "DELETE FROM fabrica_sensor_lecturas WHERE ts < $d", ("$d", Ts(t.AddDays(-DiasLecturas))));
        Db.Execute(cn, "DELETE FROM fabrica_sensor_piezas WHERE desde < $d", ("$d", Ts(t.AddDays(-400))));
        return perdidos;
    }

    /// <summary>
    /// Builds at most three warnings: sensors out of range, sensors without signal, and sensor
    /// stops without a motive. With no active sensors, it returns an empty list before checking
    /// stops.
    /// </summary>
    public static List<AvisosIndustriaService.Aviso> Avisos(DateTime? cuando = null)
    {
        var t = cuando ?? DateTime.Now;
        var avisos = new List<AvisosIndustriaService.Aviso>();
        using var cn = Db.Open();
        var sensores = Lista(true);
        if (sensores.Count == 0) return avisos;
        var fuera = new List<string>();
        var sinSenal = new List<string>();
        foreach (var s in sensores)
        {
            var e = EstadoDe(cn, s.Id);
            // Sensors without a state row have never sent anything and are skipped.
            if (e is null) continue;
            // A sensor without signal is listed only as such, so its last, possibly stale, value
            // is not reported as out of range.
            if (e.En is { } en && t - en > s.SinSenalTras)
            {
                sinSenal.Add(s.Nombre);
                continue;
            }
            if (s.Senal == Medida && e.FueraDesde is not null && e.Valor is { } valor)
                fuera.Add($"{s.Nombre} ({valor.ToString("0.##", Inv)} {s.Unidad})".Replace(" )", ")"));
        }
        // Each warning shows at most four names, while its title gives the full count.
        if (fuera.Count > 0)
            avisos.Add(new AvisosIndustriaService.Aviso("sensores:fuera", fuera.Count == 1 ? "1 sensor fuera de su rango" : $"{fuera.Count} sensores fuera de su rango",
                string.Join(", ", fuera.Take(4)), true, Pantalla, "IconAlerta"));
        if (sinSenal.Count > 0)
            avisos.Add(new AvisosIndustriaService.Aviso("sensores:sin", sinSenal.Count == 1 ? "1 sensor sin señal" : $"{sinSenal.Count} sensores sin señal",
                string.Join(", ", sinSenal.Take(4)) + " · revisa su conexión", false, Pantalla, "IconAlerta"));
        // Counts non-deleted stops from the last 7 days, compared on the date part of inicio, that
        // still carry MotivoSensor, whether open or closed. Choosing the real motive removes a
        // stop from this count.
        var sinMotivo = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_paradas WHERE motivo = $m AND IFNULL(borrado,0) = 0 AND substr(inicio,1,10) >= $d",
            ("$m", MotivoSensor), ("$d", t.Date.AddDays(-7).ToString("yyyy-MM-dd", Inv)));
        if (sinMotivo > 0)
            avisos.Add(new AvisosIndustriaService.Aviso("sensores:motivo", sinMotivo == 1 ? "1 parada de un sensor sin motivo" : $"{sinMotivo} paradas de sensores sin motivo",
                "Los sensores vieron la máquina detenida: elige qué pasó para que el OEE diga la causa", false, "Paradas y OEE", "IconReloj"));
        return avisos;
    }
}
