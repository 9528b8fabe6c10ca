using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

// Siembra OPTATIVA (11.80): historia de sensores para que los gráficos se vean llenos
// en la demo. NO es datos de cliente: son horas agregadas y lecturas sintéticas con
// los valores de los sensores de prueba SIMULADO.
public static partial class DemoIndustria
{
    // 30 días de horas agregadas para todos los sensores SIMULADO. Es idempotente:
    // si ya hay historia de un sensor, se salta.
    public static string SembrarHistoriaSensores(SqliteConnection cn, DateTime ahora, int dias = 30)
    {
        // The start is truncated to the hour so every row falls on an hour boundary. For example,
        // with now at 14:37, the first hour is 14:00 thirty days earlier.
        var desde = new DateTime(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, 0, 0)
            .AddDays(-dias);
        var sensores = SensoresService.Lista(true).Where(s => s.Protocolo == "SIMULADO").ToList();
        int horas = 0, lecturas = 0;
        int eventos0 = 0;  // se cuentan los eventos que se añaden como aparte
    
        // One transaction covers every sensor, so a failure leaves nothing half seeded. Both the
        // history and the events rely on it.
        using var tx = cn.BeginTransaction();
        foreach (var s in sensores)
        {
            // A sensor is skipped only when it has more than 100 hours. One with fewer is seeded
            // again, and existing hours are kept by the INSERT OR IGNORE below.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_sensor_horas WHERE sensor_id = $s",
                ("$s", s.Id)) > 100) continue;   // ya hay historia

            // Las etapas que pueden anotar en este sensor: las de los puntos que lee,
            // o las del centro si lee varios.
            var etapas = s.PuntoId != null
                ? Db.Query(cn, "SELECT etapa_id FROM fabrica_calidad_puntos WHERE id = $p",
                    ("$p", s.PuntoId.Value)).Select(r => Convert.ToInt64(r["etapa_id"])).ToList()
                : s.CentroId != null
                    ? Db.Query(cn, "SELECT id FROM fabrica_etapas WHERE centro_id = $c",
                        ("$c", s.CentroId.Value)).Select(r => Convert.ToInt64(r["id"])).ToList()
                    : new List<long>();

            // Only runs that end on or after the start of the history are loaded. An open run (fin
            // null) counts as lasting until now. With no stages there are no runs, and every hour
            // is left without an order.
            var tramos = etapas.Count == 0 ? new List<(long id, DateTime ini, DateTime fin)>()
                : Db.Query(cn,
                    "SELECT orden_id, inicio, IFNULL(fin, $a) AS fin FROM fabrica_tiempos " +
                    "WHERE etapa_id IN (" + string.Join(",", etapas) + ") AND IFNULL(fin, $a) >= $d",
                    ("$a", ahora.Spk()), ("$d", desde.Spk()))
                  .Select(r => (Convert.ToInt64(r["orden_id"]),
                                DateTime.Parse(Convert.ToString(r["inicio"])!, Inv),
                                DateTime.Parse(Convert.ToString(r["fin"])!, Inv))).ToList();

            // Rango de cada orden, una vez consultado.
            var rangoDe = new Dictionary<long, (double? mi, double? ma, string codigo)>();

            // La orden que se trabajaba a esa hora en las etapas del sensor (la que empezó más
            // tarde si hay varias), o ninguna.
            long? AnotarEn(SensoresService.Sensor sen, DateTime t)
            {
                var tramo = tramos.Where(x => x.Item2 <= t && t <= x.Item3).OrderByDescending(x => x.Item2).FirstOrDefault();
                return tramo.Item1 > 0 ? tramo.Item1 : null;
            }

            // El rango con que se juzga el sensor en esa orden (el del producto si tiene uno
            // propio en el control que lee) y el código del producto; sin orden, el del sensor.
            (double? mi, double? ma, string codigo) RangoDeLaOrden(long? oid, SensoresService.Sensor sen)
            {
                if (oid is not long o) return (sen.Minimo, sen.Maximo, "");
                if (rangoDe.TryGetValue(o, out var r)) return r;
                var prod = CalidadService.ProductoDeOrden(cn, o);
                var (mi, ma, _) = sen.PuntoId is long pu ? CalidadService.RangoPara(cn, pu, prod) : (sen.Minimo, sen.Maximo, false);
                var codigo = prod is long pr ? Db.Scalar<string>(cn, "SELECT codigo FROM productos WHERE id = $p", ("$p", pr)) ?? "" : "";
                return rangoDe[o] = (mi, ma, codigo);
            }

            // This is the number of samples a live hour would hold at this sensor's interval, e.g.
            // CadaSeg = 10 gives 360. The twelve simulated values are then scaled to it, so the
            // sum and out-of-range count look like a real hour. An interval of zero or less counts
            // as 1 second.
            int nh = (int)Math.Round(3600.0 / Math.Max(1, s.CadaSeg));
            var fueras = new List<(DateTime hora, double prom, long? ordenId, double? mi, double? ma)>();
            // The loop stops one hour before now, leaving the current and last hour for live data.
            // Each hour is tagged with the order running at its midpoint.
            for (var h = desde; h < ahora.AddHours(-1); h = h.AddHours(1))
            {
                var oid = AnotarEn(s, h.AddMinutes(30));
                var (mi, ma, _) = RangoDeLaOrden(oid, s);
                // Measured sensors are simulated against the order's range, so readings follow the
                // product being made. Other signal types use the sensor as it is.
                var sim = s.Senal == "MEDIDA" ? s with { Minimo = mi, Maximo = ma } : s;
                // 12 lecturas por hora, una cada 5 minutos
                var vals = Enumerable.Range(0, 12).Select(k =>
                    Math.Round(sim.Escalar(ConectoresSensores.Simular(sim, h.AddMinutes(5 * k))), 4)).ToList();
                // Only MEDIDA signals count values out of range. A null limit on either side is
                // never broken.
                int nfuera = s.Senal == "MEDIDA" ? vals.Count(v => (mi != null && v < mi) || (ma != null && v > ma)) : 0;
                // For each bad hour, the first value out of range is kept. Its time is 2 minutes
                // after that 5-minute sample.
                if (nfuera > 0)
                    fueras.Add((h.AddMinutes(5 * vals.FindIndex(v => (mi != null && v < mi) || (ma != null && v > ma)) + 2),
                                vals.First(v => (mi != null && v < mi) || (ma != null && v > ma)), oid, mi, ma));

                // suma is the average of the 12 values times nh, so the average is still suma / n.
                // fuera scales the same way: 3 of 12 out of range with nh = 360 gives 90. OR
                // IGNORE keeps the insert from failing on an hour already present for a sensor
                // that had up to 100 rows.
                Db.Execute(cn,
                    "INSERT OR IGNORE INTO fabrica_sensor_horas " +
                    "(sensor_id, hora, n, suma, minimo, maximo, fuera, orden_id) VALUES " +
                    "($s, $h, $n, $su, $mi, $ma, $f, $o)",
                    ("$s", s.Id), ("$h", h.Spk()), ("$n", nh), ("$su", vals.Average() * nh),
                    ("$mi", vals.Min()), ("$ma", vals.Max()),
                    ("$f", (int)Math.Round(nfuera / 12.0 * nh)), ("$o", oid));
                horas++;
            }

            // Y las lecturas puntuales de las últimas 24 h, para que se vea el trazo fino
            // (con la orden al día, como las en vivo).
            var primera = Db.Scalar<string?>(cn,
                "SELECT MIN(ts) FROM fabrica_sensor_lecturas WHERE sensor_id = $s", ("$s", s.Id));
            var hasta = primera != null ? DateTime.Parse(primera, Inv) : ahora;

            // Readings are generated only up to the earliest reading already stored (or up to now
            // if there is none), so live readings never overlap or get duplicated. If the stored
            // readings go back more than 24 hours, this loop writes nothing.
            for (var t = ahora.AddHours(-24); t < hasta.AddMinutes(-1); t = t.AddMinutes(2))
            {
                var oid = AnotarEn(s, t);
                var (mi, ma, _) = RangoDeLaOrden(oid, s);
                var sim = s.Senal == "MEDIDA" ? s with { Minimo = mi, Maximo = ma } : s;
                // Scaling uses the sensor's own settings; only the simulation uses the order's
                // range.
                var v = Math.Round(s.Escalar(ConectoresSensores.Simular(sim, t)), 4);
                Db.Execute(cn,
                    "INSERT INTO fabrica_sensor_lecturas (sensor_id, ts, valor, orden_id, minimo, maximo) " +
                    "VALUES ($s, $t, $v, $o, $mi, $ma)",
                    ("$s", s.Id), ("$t", t.Spk()), ("$v", v), ("$o", oid), ("$mi", mi), ("$ma", ma));
                lecturas++;
            }

            // Eventos de prueba del sensor (11.78): la alerta de fuera de rango va
            // con la orden en la que se anotó.
            if (s.Senal == "MEDIDA")
            {
                // When chance gave no value out of range and the sensor has a maximum, two are
                // forced on days derived from the Id. Each sits 15% of the range width above the
                // maximum, and never less than 0.1 above it. For example, with a range of 200 to
                // 230 it lands at 234.5.
                if (fueras.Count == 0 && s.Maximo is { } mA)
                {
                    // si no cayó ni una fuera de rango por azar, se fuerzan un par,
                    // que es lo que se está enseñando
                    foreach (var k in new[] { 4 + (int)(s.Id % 5), 15 + (int)(s.Id % 7) })
                    {
                        var t0 = ahora.Date.AddDays(-k).AddHours(10 + s.Id % 6).AddMinutes(17);
                        var oid = AnotarEn(s, t0);
                        var (fmi, fma, _) = RangoDeLaOrden(oid, s);
                        fueras.Add((t0, Math.Round((fma ?? mA) + Math.Max(0.1, ((fma ?? mA) - (fmi ?? mA - 1)) * 0.15), 2), oid, fmi, fma));
                    }
                }
                // At most 8 value-out-of-range events are written, spread evenly across the list.
                // With 20 entries, paso is 2, so entries 0, 2, 4 … are used until 8 have been
                // taken.
                int paso = Math.Max(1, fueras.Count / 8);
                foreach (var (hora, prom, oid, fmi, fma) in fueras.Where((_, k) => k % paso == 0).Take(8))
                {
                    var codigo = RangoDeLaOrden(oid, s).codigo;
                    // With no order, the number stays 0. It is only shown when there is an order.
                    var numero = oid != null ? Db.Scalar<long>(cn, "SELECT numero FROM produccion_ordenes WHERE id = $o", ("$o", oid.Value)) : 0;
                    Aviso(s.Id, hora, "Salió de su rango",
                        ($"«{s.Nombre}» salió de su rango{(codigo.Length > 0 ? $" para {codigo}" : "")}: " +
                        $"{prom.ToString("0.##", Inv)} {s.Unidad} (rango {fmi?.ToString("0.##", Inv) ?? "—"} a {fma?.ToString("0.##", Inv) ?? "—"})").Trim(), oid);
                    Aviso(s.Id, hora.AddMinutes(4 + s.Id % 5), "Volvió a su rango",
                        $"«{s.Nombre}» volvió a su rango", oid);
                    // el control del que lee lo anotó no aprobado
                    if (s.PuntoId != null && oid != null)
                        Aviso(s.Id, hora.AddSeconds(5), "Anotó un control",
                            $"anotó el control «{s.Punto}» de la orden N° {numero} (no aprobado)", oid);
                }
            }

            // y eventos EXTRA de otros tipos (11.78 + fallas): paradas que abren y cierran
            // con un ratito de diferencia, sensores que se van a la mitad y vuelven
            if (s.Senal is "ESTADO" or "CONTADOR" && s.CentroId != null)
                // paradas de prueba en días anteriores (la demo cae entera en un mes)
                foreach (var k in new[] { 2 + (int)(s.Id % 4), 11 + (int)(s.Id % 6), 22 })
                {
                    var hi = ahora.Date.AddDays(-k).AddHours(9 + s.Id % 7).AddMinutes(40);
                    Aviso(s.Id, hi, "Abrió una parada",
                        $"abrió una parada en {s.Centro} (detenida desde las {hi:HH:mm})",
                        AnotarEn(s, hi));
                    Aviso(s.Id, hi.AddMinutes(7 + s.Id % 9), "Volvió a andar",
                        $"cerró la parada de {s.Centro}: volvió a funcionar", AnotarEn(s, hi));
                }
            // la falla de red de la plataforma, repetida (que se vea el historial)
            if (s.Id % 3 == 0)
            {
                var t1 = ahora.Date.AddDays(-9).AddHours(10).AddMinutes(15 + s.Id % 20);
                Aviso(s.Id, t1, "Falla de conexión", "El equipo no respondió a tiempo: revisa que esté encendido y en la misma red.", null);
                Aviso(s.Id, t1.AddMinutes(12), "Volvió la señal", "Se pudo leer de nuevo", AnotarEn(s, t1.AddMinutes(12)));
            }
            // un sensor que se va y vuelve (3 días y unos minutos)
            if (s.Id % 4 == 1)
            {
                var t1 = ahora.Date.AddDays(-3).AddHours(3).AddMinutes(40);
                Aviso(s.Id, t1, "Sin señal", $"No manda datos desde las {t1:HH:mm}", null);
                Aviso(s.Id, t1.AddMinutes(25), "Volvió la señal", "Volvió a mandar datos", null);
            }
        }
        tx.Commit();
        return $"{horas} horas, {lecturas} lecturas y {eventos0} eventos de historia";

        // This writes one alert and counts it, so the returned summary reports how many events
        // were added.
        void Aviso(long sensorId, DateTime cuando, string titulo, string detalle, long? ordenId)
        {
            Db.Execute(cn,
                "INSERT INTO sensor_alertas (sensor_id, ts, titulo, detalle, orden_id) " +
                "VALUES ($s, $t, $d, $e, $o)",
                ("$s", sensorId), ("$t", cuando.Spk()), ("$d", titulo), ("$e", detalle), ("$o", ordenId));
            eventos0++;
        }
    }

    // Sensores de prueba SIMULADO, con los controles que leen y los rangos por producto.
    public static string SembrarSensores(SqliteConnection cn)
    {
        int creados = 0;

        // Points are created before sensors, because each sensor stores the point it reads.
        // Per-product ranges narrow the point's general range.
        var horno = PuntoDeEtapa(cn, "Horneado", "Temperatura del horno", "°C", 200, 230);
        RangoDeProducto(cn, horno, "Kuchen de frambuesa", 170, 185);
        RangoDeProducto(cn, horno, "Torta mil hojas 20 personas", 175, 190);
        CrearSensor(cn, "HORNO-T", "Temperatura · Horno rotativo", "MEDIDA", "°C", "Horno rotativo", horno, 200, 230, null, ref creados);

        var camara = PuntoDeEtapa(cn, "Fermentación", "Temperatura de la cámara", "°C", 26, 30);
        CrearSensor(cn, "CAMFERM-T", "Temperatura · Cámara de fermentación", "MEDIDA", "°C", "Cámara de fermentación", camara, 26, 30, null, ref creados);
        CrearSensor(cn, "CAMFERM-H", "Humedad · Cámara de fermentación", "MEDIDA", "%", "Cámara de fermentación", null, 75, 85, null, ref creados);
        CrearSensor(cn, "SELLA-PZ", "Piezas · Selladora", "CONTADOR", "", "Selladora", null, null, null, null, ref creados);

        var coccion = PuntoDeEtapa(cn, "Cocción", "Temperatura de cocción", "°C", 95, 105);
        RangoDeProducto(cn, coccion, "Salsa de tomate casera 500 g", 88, 95);
        CrearSensor(cn, "MARMITA-T", "Temperatura · Marmita 200 L", "MEDIDA", "°C", "Marmita 200 L", coccion, 95, 105, null, ref creados);
        // This range is added to the point read by AUTOC-T1, which must already exist. If that
        // sensor is missing, the value passed in is null.
        RangoDeProducto(cn, Db.Scalar<long?>(cn, "SELECT punto_id FROM fabrica_sensores WHERE codigo = 'AUTOC-T1'"),
            "Salsa de tomate casera 500 g", 115, 121);
        CrearSensor(cn, "AUTOC-P", "Presión · Autoclave", "MEDIDA", "bar", "Autoclave", null, 0.9, 1.2, null, ref creados);

        var fermentacion = PuntoDeEtapa(cn, "Fermentación y maduración", "Temperatura de fermentación", "°C", 10, 21);
        RangoDeProducto(cn, fermentacion, "Cerveza Lager 330 ml (caja 24)", 10, 13);
        RangoDeProducto(cn, fermentacion, "Cerveza IPA 330 ml (caja 24)", 18, 21);
        RangoDeProducto(cn, fermentacion, "Cerveza Stout 330 ml (caja 24)", 17, 20);
        CrearSensor(cn, "FERM-T", "Temperatura · Fermentadores", "MEDIDA", "°C", "Fermentadores", fermentacion, 10, 21, null, ref creados);
        CrearSensor(cn, "EMBOT-PZ", "Piezas · Embotelladora", "CONTADOR", "", "Embotelladora", null, null, null, null, ref creados);
        CrearSensor(cn, "EMBOT-M", "Marcha · Embotelladora", "ESTADO", "", "Embotelladora", null, null, null, null, ref creados);

        var cuajado = PuntoDeEtapa(cn, "Cuajado y corte", "Temperatura de cuajado", "°C", 30, 34);
        RangoDeProducto(cn, cuajado, "Queso gauda", 30, 32);
        RangoDeProducto(cn, cuajado, "Queso mantecoso", 32, 34);
        CrearSensor(cn, "TINA-T", "Temperatura · Tina quesera", "MEDIDA", "°C", "Tina quesera 1.000 L", cuajado, 30, 34, null, ref creados);
        CrearSensor(cn, "AHUM-T", "Temperatura · Horno de cocción y ahumado", "MEDIDA", "°C", "Horno de cocción y ahumado", null, 75, 85, null, ref creados);
        CrearSensor(cn, "PELET-M", "Marcha · Peletizadora", "ESTADO", "", "Peletizadora", null, null, null, null, ref creados);

        var acondicionado = PuntoDeEtapa(cn, "Peletizado", "Temperatura de acondicionado", "°C", 75, 85);
        RangoDeProducto(cn, acondicionado, "Pellet lechero 25 kg", 80, 85);
        RangoDeProducto(cn, acondicionado, "Pellet terneros 25 kg", 75, 80);
        CrearSensor(cn, "ACOND-T", "Temperatura · Acondicionador de la peletizadora", "MEDIDA", "°C", "Peletizadora", acondicionado, 75, 85, null, ref creados);

        var pesoSaco = Db.Scalar<long?>(cn,
            "SELECT p.id FROM fabrica_calidad_puntos p JOIN fabrica_etapas e ON e.id = p.etapa_id " +
            "WHERE e.nombre = 'Ensacado' AND p.nombre = 'Peso del saco'");
        CrearSensor(cn, "ENSAC-PESO", "Peso · Ensacadora", "MEDIDA", "kg", "Ensacadora", pesoSaco, 24.8, 25.3, null, ref creados);
        CrearSensor(cn, "INY120-T", "Temperatura · Molde de la inyectora 120 t", "MEDIDA", "°C", "Inyectora 120 t", null, 40, 60, null, ref creados);
        CrearSensor(cn, "SOLD-M", "Marcha · Soldadora MIG", "ESTADO", "", "Soldadora MIG", null, null, null, null, ref creados);
        CrearSensor(cn, "OFFSET-PZ", "Piezas · Prensa offset", "CONTADOR", "", "Prensa offset", null, null, null, null, ref creados);
        CrearSensor(cn, "GAS-HORNOS", "Gas · Hornos y marmitas", "ENERGIA", "m³", null, null, null, null, "GAS-01", ref creados);

        return $"{creados} sensor(es) nuevos";
    }
}
