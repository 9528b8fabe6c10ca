/*
 * Builds per-obra cost summaries and keeps a fleet log of odometer and hour-meter readings and
 * maintenance plans in SQLite. CostoPorObra merges jornadas, obra_gastos grouped by tipo,
 * maestranza and movilización into one CostoObra per obra. Vehicles are saved under a normalized
 * code. A new reading must sit between the readings dated before and after it, and closed days are
 * rejected. Kilometrajes derives each reading's increase by walking the vehicle's full history in
 * date order. Methods that take a connection use the caller's; the saving and removing methods
 * open their own.
 */
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>Gasto de obra anotado. El monto entra como "OTRO" al informe CostoPorObra del período
    /// en que se anota.</summary>
    public static string AnotarGasto(long obraId, DateTime fecha, string descripcion, string documento, double monto) =>
        ObrasService.AgregarGasto(obraId, null, fecha, "OTRO", descripcion, "", documento, monto);

    // ===================================================================
    // COSTOS POR OBRA
    // ===================================================================
    public static List<CostoObra> CostoPorObra(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null,
        long obraId = 0)
    {
        // A missing desde falls back to an early fixed date, so the range is effectively open at
        // the start; a missing hasta ends at today.
        var d = desde ?? new DateTime(2000, 1, 1);
        var h = hasta ?? DateTime.Today;
        // Jornadas are summed per obra into hours and cost. obraId is passed so the jornadas can
        // already be limited to one obra.
        var jorn = Jornadas(cn, d, h, obraId).GroupBy(j => j.ObraId).ToDictionary(g => g.Key,
            g => (horas: g.Sum(x => x.Horas), costo: g.Sum(x => x.Costo)));
        // One query covers every obra, with amounts summed per obra and tipo. Grouping by obra_id
        // and tipo makes each inner tipo key unique, so the inner ToDictionary cannot meet a
        // duplicate.
        var gastos = Db.Query(cn,
                "SELECT obra_id, tipo, SUM(monto) AS monto FROM obra_gastos WHERE fecha >= $d AND fecha <= $h GROUP BY obra_id, tipo",
                ("$d", F(d)), ("$h", F(h))).GroupBy(r => L(r["obra_id"]))
            .ToDictionary(g => g.Key, g => g.ToDictionary(r => S(r["tipo"]), r => D(r["monto"])));
        // The maestranza and movilización figures are computed once for the whole range and looked
        // up per obra inside the loop.
        var manoObra = MaestranzaPorObra(cn, d, h);
        var movil = MovilizacionPorObra(cn, d, h);
        var list = new List<CostoObra>();
        foreach (var o in Obras(cn))
        {
            // An obraId of 0 means all obras. The gastos dictionary is not filtered by obra, so
            // this check is what limits the result.
            if (obraId != 0 && o.Id != obraId) continue;
            gastos.TryGetValue(o.Id, out var ga);
            // When an obra has no jornadas, hm stays the default tuple and adds 0 hours and 0
            // cost.
            jorn.TryGetValue(o.Id, out var hm);
            // When the contract amount is not positive, the sum of the obra's partidas totals is
            // used as the contract value instead.
            var contrato = o.MontoContrato > 0 ? o.MontoContrato
                : ObrasService.Partidas(cn, o.Id).Sum(p => p.Total);
            manoObra.TryGetValue(o.Id, out var mo);
            movil.TryGetValue(o.Id, out var mov);
            // Labour cost adds jornada cost to MANO_OBRA gastos, for example 120000 + 30000 =
            // 150000. The next column lumps EQUIPO, SUBCONTRATO and OTRO together, which is where
            // AnotarGasto's entries land. Hours are rounded to one decimal, and mo supplies
            // maestranza cost (Item2) and hours (Item1).
            list.Add(new CostoObra(o, contrato, Math.Round(CadaCarta("MATERIAL", ga)),
                Math.Round(hm.costo + CadaCarta("MANO_OBRA", ga)), Math.Round(hm.horas, 1),
                Math.Round(CadaCarta("EQUIPO", ga) + CadaCarta("SUBCONTRATO", ga) + CadaCarta("OTRO", ga)),
                AvanceObra(cn, o.Id).Item4,
                Math.Round(mo.Item2), Math.Round(mo.Item1, 1), mov));
        }
        return list;
    }

    // ===== Vehículos y kilometraje (flota propia de la obra) =====
    public static List<Vehiculo> Vehiculos(SqliteConnection cn, bool soloActivos = false) =>
        Db.Query(cn,
            @"SELECT v.*, IFNULL(t.nombre,'') AS conductor,
                              (SELECT MAX(k.km) FROM terr_veh_km k WHERE k.vehiculo_id = v.id) AS km_max,
                              (SELECT MAX(k.horas) FROM terr_veh_km k WHERE k.vehiculo_id = v.id) AS horas_max,
                              (SELECT MAX(k.fecha) FROM terr_veh_km k WHERE k.vehiculo_id = v.id) AS km_fecha
                         FROM terr_vehiculos v LEFT JOIN terr_trabajadores t ON t.id = v.conductor_id
                        WHERE ($a = 0 OR v.activo = 1) ORDER BY v.activo DESC, v.patente", ("$a", soloActivos ? 1 : 0))
            .Select(r => new Vehiculo(L(r["id"]), S(r["patente"]), S(r["nombre"]),
                Ln(r["conductor_id"]), S(r["conductor"]), D(r["km_inicial"]), Fecha(r["rev_tecnica"]),
                Fecha(r["permiso_circulacion"]), Fecha(r["seguro"]), L(r["activo"]) == 1,
                Math.Max(D(r["km_max"]), D(r["km_inicial"])), Fecha(r["km_fecha"]),
                L(r["es_maquinaria"]) == 1, D(r["horas_inicial"]), Math.Max(D(r["horas_max"]), D(r["horas_inicial"])))).ToList();

    /// <summary>
    /// Returns the saved id with a null error, or 0 with a message for the user.
    /// </summary>
    public static (long id, string? error) GuardarVehiculo(long? id, string patente, string nombre,
        long? conductorId, double kmInicial, DateTime? revTecnica, DateTime? permiso, DateTime? seguro, bool activo,
        bool esMaquinaria = false, double horasInicial = 0)
    {
        // El código (patente o N° de maquinaria) se guarda en mayúsculas y solo con letras, dígitos y guiones.
        patente = new string((patente ?? "").ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        // The minimum length is checked after normalization: " ab-12 cd" becomes "AB-12CD", seven
        // characters, which passes for both kinds of vehicle.
        if (patente.Length < (esMaquinaria ? 2 : 5))
            return (0, esMaquinaria ? "Escribe el código de la maquinaria." : "Escribe la patente.");
        if (kmInicial < 0 || horasInicial < 0) return (0, "El kilometraje y las horas no pueden ser negativos.");
        using var cn = Db.Open();
        // Excluding the vehicle's own id lets an update keep its code. A new vehicle uses 0 here
        // and is compared against every row.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_vehiculos WHERE patente = $p AND id <> $i",
                ("$p", patente), ("$i", id ?? 0)) > 0) return (0, $"Ya existe un vehículo con la patente o código {patente}.");
        // The UPDATE and the INSERT share one parameter array, and the INSERT simply does not use
        // $i. A conductor of 0 or less is stored as NULL, km is rounded to a whole number and
        // hours to one decimal.
        var p = new (string, object?)[] {
            ("$p", patente), ("$n", (nombre ?? "").Trim()), ("$c", conductorId is > 0 ? conductorId : null),
            ("$k", Math.Round(kmInicial)), ("$rt", revTecnica.HasValue ? F(revTecnica.Value) : null),
            ("$pc", permiso.HasValue ? F(permiso.Value) : null), ("$se", seguro.HasValue ? F(seguro.Value) : null),
            ("$a", activo ? 1 : 0), ("$i", id ?? 0), ("$m", esMaquinaria ? 1 : 0), ("$h", Math.Round(horasInicial, 1))};
        if (id is > 0)
        {
            Db.Execute(cn, @"UPDATE terr_vehiculos SET patente = $p, nombre = $n, conductor_id = $c, km_inicial = $k, rev_tecnica = $rt, permiso_circulacion = $pc,
                             seguro = $se, activo = $a, es_maquinaria = $m, horas_inicial = $h, updated_at = datetime('now','localtime') WHERE id = $i", p);
            return (id.Value, null);
        }
        Db.Execute(cn, @"INSERT INTO terr_vehiculos (patente, nombre, conductor_id, km_inicial, rev_tecnica, permiso_circulacion, seguro, activo, es_maquinaria, horas_inicial)
                         VALUES ($p, $n, $c, $k, $rt, $pc, $se, $a, $m, $h)", p);
        // LastInsertId reads from the same connection as the INSERT, so it returns the new
        // vehicle's id.
        return (Db.LastInsertId(cn), null);
    }

    public static List<RegistroKm> Kilometrajes(SqliteConnection cn, DateTime? desde, DateTime? hasta, long vehiculoId = 0)
    {
        // Every reading is loaded regardless of dates, ordered by vehicle, date and id. This lets
        // each difference be measured against the true previous reading even when that reading
        // falls outside the requested range.
        var rows = Db.Query(cn, @"SELECT k.*, v.patente, v.nombre AS veh_nombre, v.km_inicial, v.horas_inicial, IFNULL(o.codigo,'') AS obra, IFNULL(t.nombre,'') AS trabajador
                                     FROM terr_veh_km k JOIN terr_vehiculos v ON v.id = k.vehiculo_id
                                     LEFT JOIN obras o ON o.id = k.obra_id LEFT JOIN terr_trabajadores t ON t.id = k.trabajador_id
                                    WHERE ($v = 0 OR k.vehiculo_id = $v) ORDER BY k.vehiculo_id, k.fecha, k.id", ("$v", vehiculoId));
        var list = new List<RegistroKm>();
        foreach (var g in rows.GroupBy(r => L(r["vehiculo_id"])))     // dif contra el último anterior REAL del vehículo
        {
            // Each vehicle starts from its initial km and hours. The first reading is therefore
            // compared with the value the vehicle was registered with.
            double prev = D(g.First()["km_inicial"]), prevH = D(g.First()["horas_inicial"]);
            foreach (var r in g)
            {
                var km = D(r["km"]);
                var horas = D(r["horas"]);
                var f = Fecha(r["fecha"]) ?? DateTime.MinValue;
                // The date filter only decides what is returned; rows outside the range still move
                // the baseline. Example: initial km 1000 and readings 1200 then 1500 give
                // increases of 200 and 300.
                if ((!desde.HasValue || f >= desde.Value.Date) && (!hasta.HasValue || f <= hasta.Value.Date))
                    list.Add(new RegistroKm(L(r["id"]), g.Key, S(r["veh_nombre"]).Length > 0 ? S(r["patente"]) + " · " + S(r["veh_nombre"]) : S(r["patente"]), f, km,
                        km > 0 ? Math.Max(km - prev, 0) : 0, D(r["litros"]), D(r["monto_combustible"]),
                        S(r["obra"]), S(r["trabajador"]), S(r["nota"]), horas, horas > 0 ? Math.Max(horas - prevH, 0) : 0));
                // A zero reading does not reset the baseline, because rows in the other unit store
                // 0 in this column. An increase that would be negative is reported as 0.
                if (km > 0) prev = km;
                if (horas > 0) prevH = horas;
            }
        }
        // Newest readings come first, with ties on the same date broken by id.
        return list.OrderByDescending(r => r.Fecha).ThenByDescending(r => r.Id).ToList();
    }

    public static (long id, string? error) RegistrarKm(long vehiculoId, DateTime fecha, double km, double litros,
        double montoCombustible, long? obraId, long? trabajadorId, string nota = "", double horas = 0)
    {
        if (litros < 0 || montoCombustible < 0) return (0, "Los litros y el monto no pueden ser negativos.");
        using var cn = Db.Open();
        // The vehicle is looked up among all vehicles, so inactive vehicles can still receive
        // readings.
        var v = Vehiculos(cn).FirstOrDefault(x => x.Id == vehiculoId);
        if (v == null) return (0, "Elige el vehículo.");
        // Un camión se lleva por kilómetros; una máquina, por horas del horómetro.
        if (v.EsMaquinaria ? horas <= 0 : km <= 0)
            return (0, v.EsMaquinaria ? "Escribe las horas que marca el horómetro." : "Escribe el kilometraje que marca el vehículo.");
        if (DiaCerrado(cn, fecha)) return (0, $"El día {fecha:dd-MM-yyyy} ya tiene su cierre operativo: no admite más registros.");
        var campo = v.EsMaquinaria ? "horas" : "km";
        var valor = v.EsMaquinaria ? horas : km;
        var unidad = v.EsMaquinaria ? "h" : "km";
        // No debe ser MENOR que lo último ANTERIOR en el tiempo, ni MAYOR que lo posterior: las dos
        // acotan — así ningún día puede invadir a otro.
        var anterior = Db.Scalar<double?>(cn, $"SELECT MAX({campo}) FROM terr_veh_km WHERE vehiculo_id = $v AND fecha <= $f",
            ("$v", vehiculoId), ("$f", F(fecha))) ?? (v.EsMaquinaria ? v.HorasInicial : v.KmInicial);
        // The lower bound is never below the vehicle's initial value, even when there are no
        // earlier rows or the earlier rows are lower.
        anterior = Math.Max(anterior, v.EsMaquinaria ? v.HorasInicial : v.KmInicial);
        if (valor < anterior)
            return (0, $"No puede ser menor que lo último anotado ({InvComun.N0(anterior)} {unidad}).");
        // Rows on the same date count as earlier, because the previous query uses <=. Zero values
        // are skipped because they belong to the other unit. Example: 10000 dated on the 3rd and
        // 10500 on the 10th allow only 10000 to 10500 on the 5th.
        var posterior = Db.Scalar<double?>(cn, $"SELECT MIN({campo}) FROM terr_veh_km WHERE vehiculo_id = $v AND fecha > $f AND {campo} > 0",
            ("$v", vehiculoId), ("$f", F(fecha)));
        if (posterior is > 0 && valor > posterior.Value)
            return (0, $"Hay un registro posterior con {InvComun.N0(posterior.Value)} {unidad}: este no puede ser mayor.");
        // A machine stores km as 0 and a vehicle stores hours as 0. This is why zero is treated as
        // "not recorded" in the bounds and in Kilometrajes.
        Db.Execute(cn, @"INSERT INTO terr_veh_km (vehiculo_id, fecha, km, horas, litros, monto_combustible, obra_id, trabajador_id, nota, usuario_id)
                         VALUES ($v, $f, $k, $h, $l, $m, $o, $t, $n, $u)",
            ("$v", vehiculoId), ("$f", F(fecha)), ("$k", v.EsMaquinaria ? 0 : Math.Round(km)),
            ("$h", v.EsMaquinaria ? Math.Round(horas, 1) : 0.0), ("$l", Math.Round(litros, 2)),
            ("$m", Math.Round(montoCombustible)), ("$o", obraId is > 0 ? obraId : null),
            ("$t", trabajadorId is > 0 ? trabajadorId : null), ("$n", (nota ?? "").Trim()), ("$u", Usuario));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>
    /// Returns null when the row was deleted, or a message otherwise.
    /// </summary>
    public static string? QuitarKm(long id)
    {
        using var cn = Db.Open();
        var fecha = Fecha(Db.Scalar<string>(cn, "SELECT fecha FROM terr_veh_km WHERE id = $i", ("$i", id)));
        // When no date is read back for the id, the row is reported as already gone and nothing is
        // deleted.
        if (!fecha.HasValue) return "El registro ya no existe.";
        // Readings on a day with its operational closing cannot be removed, just as RegistrarKm
        // refuses to add them.
        if (DiaCerrado(cn, fecha.Value)) return "Ese día ya tiene su cierre operativo.";
        Db.Execute(cn, "DELETE FROM terr_veh_km WHERE id = $i", ("$i", id));
        return null;
    }

    // ===== Planes maestros de mantención + su asignación por vehículo =====
    public static List<PlanMant> Planes(SqliteConnection cn) => Db.Query(cn,
        "SELECT * FROM terr_veh_planes ORDER BY activo DESC, nombre").Select(r => new PlanMant(L(r["id"]), S(r["nombre"]),
            D(r["cada_km"]), (int)L(r["cada_dias"]), L(r["activo"]) == 1, D(r["cada_horas"]))).ToList();

    /// <summary>
    /// At least one interval (km, hours or days) must be above zero, and the name must be at least
    /// three characters after trimming.
    /// </summary>
    public static (long id, string? error) GuardarPlan(long? id, string nombre, double cadaKm, int cadaDias, bool activo,
        double cadaHoras = 0)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 3) return (0, "Escribe el nombre de la mantención.");
        if (cadaKm < 0 || cadaDias < 0 || cadaHoras < 0)
            return (0, "Los kilómetros, las horas y los días no pueden ser negativos.");
        if (cadaKm == 0 && cadaDias == 0 && cadaHoras == 0)
            return (0, "Indica cada cuántos kilómetros, horas o días corresponde.");
        using var cn = Db.Open();
        // The name must be unique across plans, ignoring the plan being edited.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_veh_planes WHERE nombre = $n AND id <> $i",
                ("$n", nombre), ("$i", id ?? 0)) > 0) return (0, "Ya hay una mantención con ese nombre.");
        if (id is > 0)
        {
            Db.Execute(cn, "UPDATE terr_veh_planes SET nombre = $n, cada_km = $k, cada_horas = $h, cada_dias = $d, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$n", nombre), ("$k", cadaKm), ("$h", cadaHoras), ("$d", cadaDias), ("$a", activo ? 1 : 0), ("$i", id));
            return (id.Value, null);
        }
        Db.Execute(cn, "INSERT INTO terr_veh_planes (nombre, cada_km, cada_horas, cada_dias, activo) VALUES ($n, $k, $h, $d, $a)",
            ("$n", nombre), ("$k", cadaKm), ("$h", cadaHoras), ("$d", cadaDias), ("$a", activo ? 1 : 0));
        return (Db.LastInsertId(cn), null);
    }

    // La asignación por vehículo NO crea filas hasta guardarse: los planes activos se asignan por defecto
    // heredando el plazo del plan maestro; un plan inactivo solo aparece si el vehículo tiene asignación propia.
    public static List<AsignacionMant> Asignaciones(SqliteConnection cn, long vehiculoId)
    {
        // If several assignment rows exist for the same plan, the one with the highest id wins.
        var propias = Db.Query(cn, "SELECT * FROM terr_veh_asignaciones WHERE vehiculo_id = $v ORDER BY id", ("$v", vehiculoId))
            .GroupBy(r => L(r["plan_id"])).ToDictionary(g => g.Key, g => g.Last());
        // The last constructor argument tells whether the values come from the vehicle's own row
        // (true) or are inherited from the master plan (false).
        return Planes(cn).Where(p => p.Activo || propias.ContainsKey(p.Id)).Select(p =>
            propias.TryGetValue(p.Id, out var a)
                ? new AsignacionMant(p.Id, p.Nombre, L(a["aplica"]) == 1, D(a["cada_km"]), D(a["cada_horas"]), (int)L(a["cada_dias"]), true)
                : new AsignacionMant(p.Id, p.Nombre, true, p.CadaKm, p.CadaHoras, p.CadaDias, false)).ToList();
    }
}
