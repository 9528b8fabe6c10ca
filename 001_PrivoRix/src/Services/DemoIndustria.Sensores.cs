/*
 * Seeds the demo industrial plant's sensor data in SQLite and provides lookup helpers that turn
 * stage, centre, product, client, lot and meter names or codes into ids. CargarSensores registers
 * six simulated sensors through SensoresService. For each one it writes two hours of per-minute
 * readings, quarter-hour piece totals for counters, and the sensor's current state. It then sets
 * the "sensores_lector" preference. CrearSensor, PuntoDeEtapa and RangoDeProducto each look up
 * existing rows before saving, so running them again skips rows that already exist. Every
 * timestamp is written as "yyyy-MM-dd HH:mm:ss" with the invariant culture.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    // Dataset de DEMOSTRACION del sector industrial.
    public static partial class DemoIndustria
    {
        /// <summary>
        /// Fixed culture for every timestamp string, so the text stored in SQLite does not depend
        /// on the machine's regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly (string nombre, string[] materiales)[] SinTareas = Array.Empty<(string, string[])>();

        // Centro de coste de la producción.
        public sealed record Centro(string Nombre, string Tipo, double Horas, int Dias, double CostoHora, string Color,
            string Proveedor = "", double CostoExterno = 0, int DiasExterno = 0);
        // Etapa con su centro, sus minutos base y sus tareas (nombre y materiales).
        public sealed record Etapa(string Nombre, string Color, string Centro, double MinBase,
            (string nombre, string[] materiales)[] Tareas = null);

        /// <summary>
        /// A null error means success; any other value becomes an exception prefixed with the step
        /// name, e.g. que "Sensores" and err "x" gives "Sensores: x".
        /// </summary>
        internal static void OK(string err, string que) { if (err != null) throw new InvalidOperationException(que + ": " + err); }

        // Jornada industrial 08:00–19:00 L-S (domingo descansa): empuja la hora al siguiente turno hábil.
        internal static DateTime LocalHora(DateTime t)
        {
            while (t.DayOfWeek == DayOfWeek.Sunday) t = t.Date.AddDays(1).AddHours(8);
            // Before 08:00 the time moves to 08:00 the same day; this drops the minutes, so 06:45
            // becomes 08:00.
            if (t.Hour < 8) t = t.Date.AddHours(8);
            // From 19:00 on, the time jumps to 08:00 the next day. That day can be Sunday
            // (Saturday 20:30 gives Sunday 08:00), which is why the Sunday loop runs again below
            // and yields Monday 08:00.
            if (t.Hour >= 19) t = t.Date.AddDays(1).AddHours(8);
            while (t.DayOfWeek == DayOfWeek.Sunday) t = t.Date.AddDays(1).AddHours(8);
            return t;
        }

        // Id del punto de control de calidad de una etapa.
        private static long AsegurarPuntoEtapa(SqliteConnection cn, string etapa, string nombre)
        {
            // Only reads and creates nothing. The point is matched by both the stage name (through
            // the join) and the point name, so points with the same name in different stages are
            // kept apart.
            return Db.Scalar<long>(cn, @"SELECT p.id FROM fabrica_calidad_puntos p JOIN fabrica_etapas e ON e.id = p.etapa_id
                                                                         WHERE e.nombre = $e AND p.nombre = $n",
                ("$e", etapa), ("$n", nombre));
        }
        private static long EtapaPorNombre(SqliteConnection cn, string n) { return Db.Scalar<long>(cn, "SELECT id FROM fabrica_etapas WHERE nombre = $n", ("$n", n)); }

        private static long ProductoId(SqliteConnection cn, string cod)
        {
            // The IFNULL around the subquery makes the SQL always return one row, with 0 when no
            // product has that code.
            return Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM productos WHERE codigo = $c), 0)", ("$c", cod));
        }
        private static long EtapaId(SqliteConnection cn, string n)
        {
            return Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM fabrica_etapas WHERE nombre = $n), 0)", ("$n", n));
        }
        private static long? MaquinaId(SqliteConnection cn, string n)
        {
            return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_centros WHERE nombre = $n", ("$n", n));
        }
        private static long? ClienteId(SqliteConnection cn, string inicio)
        {
            // Prefix match on the company name: "inicio%" matches any name that starts with
            // inicio, and when several match, the lowest id wins. A % or _ inside inicio also acts
            // as a LIKE wildcard.
            return Db.Scalar<long?>(cn, "SELECT id FROM clientes WHERE razon_social LIKE $n ORDER BY id LIMIT 1", ("$n", inicio + "%"));
        }
        private static long? LoteId(SqliteConnection cn, string cod)
        {
            // When a product has several lots, the one with the latest fecha is returned.
            return Db.Scalar<long?>(cn, "SELECT l.id FROM fabrica_lotes l JOIN productos p ON p.id = l.producto_id WHERE p.codigo = $c ORDER BY l.fecha DESC LIMIT 1", ("$c", cod));
        }
        internal static string Spk(this DateTime t) { return t.ToString("yyyy-MM-dd HH:mm:ss", Inv); }

        // Registra un evento del sensor con la orden asociada si la hay.
        private static void RegistrarEvento(SqliteConnection cn, ref int eventos, long s, DateTime t, string tipo, string detalle, long? orden)
        {
            // The counter goes up only after the insert returns, so a failed insert that throws
            // leaves it unchanged.
            Db.Execute(cn, "INSERT INTO fabrica_sensor_eventos (sensor_id, ts, tipo, detalle, orden_id) VALUES ($s, $t, $ti, $d, $o)",
                ("$s", s), ("$t", t.Spk()), ("$ti", tipo), ("$d", detalle), ("$o", orden));
            eventos++;
        }

        // Sensores del demo: cada uno se crea solo si su código no existe todavía.
        private static long? CentroDelSensor(SqliteConnection cn, string n) { return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_centros WHERE nombre = $n", ("$n", n)); }
        private static long? EtapaDelPunto(SqliteConnection cn, string n) { return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_etapas WHERE nombre = $n", ("$n", n)); }
        private static long? ProductoPorNombre(SqliteConnection cn, string n)
        {
            // Products whose borrado is NULL count as not deleted. Of several matches, only one id
            // is returned.
            return Db.Scalar<long?>(cn, "SELECT id FROM productos WHERE nombre = $n AND IFNULL(borrado,0) = 0 LIMIT 1", ("$n", n));
        }
        private static long? PuntoDeEtapa(SqliteConnection cn, string etapa, string nombre, string unidad, double min, double max)
        {
            // Returns null when the stage is missing, so callers such as RangoDeProducto quietly do
            // nothing.
            if (EtapaDelPunto(cn, etapa) is not long eId) return null;
            // Looking the point up first means repeated demo loads reuse the existing point
            // instead of saving another one.
            var existe = Db.Scalar<long?>(cn, "SELECT id FROM fabrica_calidad_puntos WHERE etapa_id = $e AND nombre = $n", ("$e", eId), ("$n", nombre));
            if (existe is not null) return existe;
            CalidadService.GuardarPunto(null, eId, nombre, "MEDIDA", unidad, min, max, true);
            // The id is read back from the table instead of being taken from GuardarPunto, so the
            // result is the same whether the point was just saved or already existed.
            return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_calidad_puntos WHERE etapa_id = $e AND nombre = $n", ("$e", eId), ("$n", nombre));
        }
        /// <summary>
        /// Saves the per-product range only when both the point and a non-deleted product with that
        /// name resolve to ids; otherwise nothing is written.
        /// </summary>
        private static void RangoDeProducto(SqliteConnection cn, long? punto, string producto, double min, double max) { if (punto is long pId && ProductoPorNombre(cn, producto) is long prId) CalidadService.GuardarRangoProducto(pId, prId, min, max); }
        private static void CrearSensor(SqliteConnection cn, string cod, string nombre, string senal, string unidad, string centro, long? punto, double? min, double? max, string medidor, ref int creados)
        {
            // A sensor code is treated as unique: if any row already has it, the sensor is left as
            // it is and creados is not touched.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_sensores WHERE codigo = $c", ("$c", cod)) > 0) return;
            long? cId = centro is null ? null : CentroDelSensor(cn, centro);
            if (centro is not null && cId is null) return; // el centro del demo no está sembrado → se omite este sensor
            long? mId = medidor is null ? null : Db.Scalar<long?>(cn, "SELECT id FROM fabrica_medidores WHERE codigo = $c", ("$c", medidor));
            // Save failures are ignored here. Only a null error counts toward creados, and
            // CONTADOR sensors get the counter flag set to true.
            var (id, error2) = SensoresService.Guardar(null, cod, nombre, senal, "SIMULADO", "", "", 5, 1, 0, unidad, cId, punto, mId, min, max, 3, senal == "CONTADOR", 30, true);
            if (error2 is null) creados++;
        }
        // Etapa por nombre, o 0 si no existe.
        private static long BuscarEtapa(SqliteConnection cn, string n) { return Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM fabrica_etapas WHERE nombre = $n), 0)", ("$n", n)); }
        private static long? CentroDeEtapa(SqliteConnection cn, string n) { return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_centros WHERE nombre = $n", ("$n", n)); }

        /// <summary>
        /// Unlike CrearSensor, this does not look for existing codes first. It relies on
        /// SensoresService.Guardar's error for a duplicate or invalid sensor, prints it and skips
        /// that sensor's readings.
        /// </summary>
        static void CargarSensores(SqliteConnection cn, DateTime ahora)
        {
            // id a partir del nombre (o código) en cada fila de los sensores.
            long? CentroId(string n) { return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_centros WHERE nombre = $n", ("$n", n)); }
            long? PuntoId(string n) { return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_calidad_puntos WHERE nombre = $n", ("$n", n)); }
            long? MedidorId(string c) { return Db.Scalar<long?>(cn, "SELECT id FROM fabrica_medidores WHERE codigo = $c", ("$c", c)); }

            // {codigo, nombre, señal, unidad (unidad física de la curva simulada), centro (nombre, o null),
            //  punto de control de calidad (nombre, o null), medidor (código, o null), min/max, contador}
            (string codigo, string nombre, string senal, string unidad, string centro, string punto, string medidor, double? min, double? max, bool contador)[] sondas =
            {
                ("PAST-T1", "Temperatura del pasteurizador", "MEDIDA",  "°C", "Pasteurizador de placas", "Temperatura de pasteurización", null,     72,   75,   false),
                ("AUTOC-T1", "Temperatura del autoclave", "MEDIDA",  "°C", "Autoclave",               "Temperatura del autoclave",      null,     98,   102,  false),
                ("INY120-C", "Contador de la inyectora 120 t", "CONTADOR", "", "Inyectora 120 t",                null,                null,     null, null, true),
                ("OFFSET-M", "Marcha de la prensa offset", "ESTADO",   "", "Prensa offset",             null,                null,     null, null, false),
                ("LUZ-PLANTA", "Energía del empalme principal","ENERGIA",  "kWh",null,                      null,                "LUZ-01", null, null, false),
                ("CAMARA-H", "Humedad de la cámara de maduración","MEDIDA",  "%", "Cámara de maduración",     null,                null,     80,   90,   false),
            };
            // A missing centre, point or meter name is not checked; its id is simply passed on to
            // Guardar.
            foreach (var (codigo, nombre, senal, unidad, centro, punto, medidor, min, max, contador) in sondas)
            {
                long? cId = centro is null ? null : CentroId(centro);
                long? pId = punto is null ? null : PuntoId(punto);
                long? mId = medidor is null ? null : MedidorId(medidor);
                // conector SIMULADO, con factor 1 y sin desplazamiento.
                var (id, error) = SensoresService.Guardar(null, codigo, nombre, senal, "SIMULADO", "", "", 10, 1, 0,
                    unidad, cId, pId, mId, min, max, 3, contador, 30, true);
                if (error is not null) { Console.WriteLine("Sensor " + codigo + ": " + error); continue; }

                // 2 horas de lecturas (cada minuto). En los contadores, las muescas se guardan acumuladas y se registran las
                // diferencias (piezas por periodo); en medida/estado, cada lectura cuenta.
                var s = SensoresService.PorId(id)!;
                // Starts with no previous value, so the first reading of a counter never produces
                // pieces.
                double? anterior = null;
                double totalPiezas = 0;
                // The bounds are inclusive at both ends, so each sensor gets 121 readings, from
                // ahora minus 2 hours up to ahora.
                for (var t = ahora.AddHours(-2); t <= ahora; t = t.AddMinutes(1))
                {
                    double bruto = ConectoresSensores.Simular(s, t);
                    // The stored value is the simulated raw value passed through the sensor's
                    // scaling and rounded to 4 decimals. The unscaled raw value goes to the state
                    // table below.
                    double lectura = Math.Round(s.Escalar(bruto), 4);     // el valor que se registra: ya escalado
                    Db.Execute(cn, "INSERT INTO fabrica_sensor_lecturas (sensor_id, ts, valor) VALUES ($s, $t, $v)",
                        ("$s", id), ("$t", t.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$v", lectura));
                    // Only increases are credited. If the counter drops (a reset), nothing is
                    // added, and the next difference is measured from the new, lower value.
                    if (senal == "CONTADOR" && anterior is double a0 && lectura > a0)
                    {
                        // Integer division floors the minute to its quarter hour, e.g. 10:37 →
                        // 10:30 and 10:44 → 10:30.
                        var cuando = new DateTime(t.Year, t.Month, t.Day, t.Hour, (t.Minute / 15) * 15, 0);  // se acredita a cuartos de hora
                        // The upsert adds to an existing bucket. For example, differences of 3 at
                        // 10:31 and 4 at 10:44 leave 7 pieces for 10:30.
                        Db.Execute(cn, @"INSERT INTO fabrica_sensor_piezas (sensor_id, desde, piezas) VALUES ($s, $d, $p)
                                     ON CONFLICT(sensor_id, desde) DO UPDATE SET piezas = piezas + $p",
                            ("$s", id), ("$d", cuando.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$p", lectura - a0));
                        totalPiezas += lectura - a0;
                    }
                    anterior = lectura;
                    // estado actual del sensor: el mismo valor que se acaba de sembrar.
                    Db.Execute(cn, @"INSERT INTO fabrica_sensor_estado (sensor_id, ultimo_valor, ultimo_en, crudo, conexion) VALUES ($s, $v, $t, $c, 'OK')
                                 ON CONFLICT(sensor_id) DO UPDATE SET ultimo_valor = $v, ultimo_en = $t, crudo = $c, conexion = 'OK'",
                        ("$s", id), ("$v", lectura), ("$t", t.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$c", bruto));
                }
            }
            // Set once after the loop, even if some sensors failed to save.
            Prefs.SetTexto("sensores_lector", "1");
        }
    }
}
