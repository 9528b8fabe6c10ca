/*
 * Manages vehicle maintenance plans and maintenance records, the daily closing check on mileage
 * entries, work crews with their members and roles, and delivering a request straight from
 * warehouse stock. Methods that take a SqliteConnection are read helpers that other methods
 * compose. The rest open their own connection, validate input first, and return an error text
 * instead of throwing; a null error means success. Writes that change several rows, such as plan
 * assignments and crew saves, run inside one transaction that is committed only at the end.
 * CerrarDia relies on DiaCerrado and SinKilometraje, and GuardarCuadrilla relies on NormalizarRol
 * before it checks for duplicate roles.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// Asignaciones, mantenciones, cierre de día y cuadrillas del módulo gestión terreno.
public static partial class TerrenoService
{
    // -------- plan de mantenciones de un vehículo --------

    /// <summary>Guarda la tabla completa del plan de un vehículo: qué mantenciones le aplican y con qué
    /// frecuencia. Recibe todos los registros de una vez porque la pantalla los edita en conjunto.</summary>
    public static string? GuardarAsignaciones(long vehiculoId,
        IEnumerable<(long PlanId, bool Aplica, double CadaKm, double CadaHoras, int CadaDias)> filas)
    {
        // The rows are materialized once so the whole batch can be rejected before any write if a
        // single interval is negative.
        var lista = filas.ToList();
        if (lista.Any(f => f.CadaKm < 0 || f.CadaHoras < 0 || f.CadaDias < 0)) return "Los intervalos no pueden ser negativos.";

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        foreach (var f in lista)
        {
            // This is an upsert. When the UPDATE matches zero rows, the (vehicle, plan) pair has
            // no row yet, so it is inserted with the same values.
            if (Db.Execute(cn,
                    @"UPDATE terr_veh_asignaciones SET aplica = $a, cada_km = $k, cada_horas = $h, cada_dias = $d, updated_at = datetime('now','localtime')
                       WHERE vehiculo_id = $v AND plan_id = $p",
                    ("$a", f.Aplica ? 1 : 0), ("$k", f.CadaKm), ("$h", f.CadaHoras), ("$d", f.CadaDias),
                    ("$v", vehiculoId), ("$p", f.PlanId)) == 0)
                Db.Execute(cn, "INSERT INTO terr_veh_asignaciones (vehiculo_id, plan_id, aplica, cada_km, cada_horas, cada_dias) VALUES ($v, $p, $a, $k, $h, $d)",
                    ("$v", vehiculoId), ("$p", f.PlanId), ("$a", f.Aplica ? 1 : 0), ("$k", f.CadaKm), ("$h", f.CadaHoras), ("$d", f.CadaDias));
        }
        // If an exception is thrown before this point, disposing the uncommitted transaction rolls
        // back every row written so far in the batch.
        tx.Commit();
        return null;
    }

    /// <summary>
    /// An empty date or a vehiculoId of 0 disables that filter in the SQL, so calling with no
    /// arguments returns every maintenance, newest first. The label is "patente · nombre" when the
    /// vehicle has a name. A missing plan reads as '', and an unreadable date becomes
    /// DateTime.MinValue.
    /// </summary>
    public static List<Mantencion> Mantenciones(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null, long vehiculoId = 0)
        => Db.Query(cn,
                @"SELECT m.*, v.patente, v.nombre AS veh_nombre, IFNULL(p.nombre,'') AS plan
                   FROM terr_veh_mantenciones m JOIN terr_vehiculos v ON v.id = m.vehiculo_id LEFT JOIN terr_veh_planes p ON p.id = m.plan_id
                  WHERE ($d = '' OR m.fecha >= $d) AND ($h = '' OR m.fecha <= $h) AND ($v = 0 OR m.vehiculo_id = $v)
                  ORDER BY m.fecha DESC, m.id DESC",
                ("$d", desde is { } d ? F(d) : ""), ("$h", hasta is { } h ? F(h) : ""), ("$v", vehiculoId))
            .Select(r => new Mantencion(L(r["id"]), L(r["vehiculo_id"]),
                S(r["veh_nombre"]).Length > 0 ? S(r["patente"]) + " · " + S(r["veh_nombre"]) : S(r["patente"]),
                Ln(r["plan_id"]), S(r["plan"]), Fecha(r["fecha"]) ?? DateTime.MinValue,
                D(r["km"]), D(r["costo"]), S(r["detalle"]), S(r["taller"]), D(r["horas"]))).ToList();

    /// <summary>Anota una mantención hecha. En maquinaria lo que marcaba son horas; en los demás, kilómetros.</summary>
    public static (long Id, string? Error) RegistrarMantencion(long vehiculoId, long? planId, DateTime fecha, double km, double costo,
        string detalle, string taller)
    {
        // Here km is the meter reading, which may be either kilometres or hours. It is checked
        // before any connection is opened.
        if (km < 0 || costo < 0) return (0, "Lo que marcaba y el costo no pueden ser negativos.");

        using var cn = Db.Open();
        // The vehicle is looked up only to learn whether it is machinery, which decides the column
        // that receives the reading.
        var vehiculo = Vehiculos(cn, false).FirstOrDefault(x => x.Id == vehiculoId);
        if (vehiculo is null) return (0, "Elige el vehículo.");
        // A planId that is null or ≤ 0 counts as no plan and is stored as NULL. In that case the
        // detail must have at least 3 characters after trimming.
        bool conPlan = planId is > 0;
        if (!conPlan && (detalle ?? "").Trim().Length < 3) return (0, "Elige la mantención o describe lo que se hizo.");

        // The reading goes to exactly one column, and the other gets 0. For example, 1234.56 is
        // stored as horas 1234.6 on machinery and as km 1235 otherwise. Math.Round rounds
        // midpoints to even, so a cost of 2.5 is stored as 2.
        Db.Execute(cn,
            @"INSERT INTO terr_veh_mantenciones (vehiculo_id, plan_id, fecha, km, horas, costo, detalle, taller, usuario_id)
               VALUES ($v, $p, $f, $k, $h, $c, $d, $t, $u)",
            ("$v", vehiculoId), ("$p", conPlan ? planId : null), ("$f", F(fecha)),
            ("$k", vehiculo.EsMaquinaria ? 0d : Math.Round(km)), ("$h", vehiculo.EsMaquinaria ? Math.Round(km, 1) : 0d),
            ("$c", Math.Round(costo)), ("$d", (detalle ?? "").Trim()), ("$t", (taller ?? "").Trim()), ("$u", Usuario));
        // LastInsertId is read on the same connection that ran the INSERT, so it returns this
        // row's id.
        return (Db.LastInsertId(cn), null);
    }

    public static string? QuitarMantencion(long id)
    {
        using var cn = Db.Open();
        // Zero affected rows means the id was not found, which is reported as an error.
        return Db.Execute(cn, "DELETE FROM terr_veh_mantenciones WHERE id = $i", ("$i", id)) > 0 ? null : "La mantención ya no existe.";
    }

    // -------- cierre de día --------

    public static bool DiaCerrado(SqliteConnection cn, DateTime fecha)
        => Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_veh_cierres WHERE fecha = $f", ("$f", F(fecha))) > 0;

    /// <summary>Vehículos activos que no tienen kilometraje anotado ese día.</summary>
    public static List<Vehiculo> SinKilometraje(SqliteConnection cn, DateTime fecha)
        => Vehiculos(cn, true).Where(v => Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_veh_km WHERE vehiculo_id = $v AND fecha = $f",
            ("$v", v.Id), ("$f", F(fecha))) == 0).ToList();

    /// <summary>Cierra el día. Si falta el kilometraje de algún vehículo, el cierre pide una nota que lo explique.</summary>
    public static string? CerrarDia(DateTime fecha, string nota)
    {
        // Only the date parts are compared, so today can be closed but tomorrow cannot.
        if (fecha.Date > DateTime.Today) return "No se puede cerrar un día que todavía no llega.";

        using var cn = Db.Open();
        if (DiaCerrado(cn, fecha)) return $"El día {fecha:dd-MM-yyyy} ya está cerrado.";
        // SinKilometraje runs one COUNT query for each active vehicle.
        var faltan = SinKilometraje(cn, fecha);
        nota = (nota ?? "").Trim();
        // The note of at least 5 trimmed characters is required only when some vehicle is missing
        // its entry. With nothing missing, an empty note is accepted.
        if (faltan.Count > 0 && nota.Length < 5)
            return "Faltan por anotar: " + string.Join(", ", faltan.Select(v => v.Patente)) + ". Anota su kilometraje o escribe una nota que lo explique.";

        Db.Execute(cn, "INSERT INTO terr_veh_cierres (fecha, nota, usuario_id) VALUES ($f, $n, $u)",
            ("$f", F(fecha)), ("$n", nota), ("$u", Usuario));
        return null;
    }

    public static string? ReabrirDia(DateTime fecha)
    {
        using var cn = Db.Open();
        // Every closing row for that date is deleted. When there was none, the caller gets an
        // error instead of a silent success.
        return Db.Execute(cn, "DELETE FROM terr_veh_cierres WHERE fecha = $f", ("$f", F(fecha))) > 0 ? null : "Ese día no está cerrado.";
    }

    /// <summary>
    /// Only the newest closings are returned, 60 by default. A closing whose user no longer exists
    /// shows an empty user name.
    /// </summary>
    public static List<CierreDia> Cierres(SqliteConnection cn, int tope = 60)
        => Db.Query(cn,
                @"SELECT c.fecha, c.nota, IFNULL(u.usuario,'') AS usuario FROM terr_veh_cierres c LEFT JOIN usuarios u ON u.id = c.usuario_id
                   ORDER BY c.fecha DESC LIMIT $n",
                ("$n", tope))
            .Select(r => new CierreDia(Fecha(r["fecha"]) ?? DateTime.MinValue, S(r["nota"]), S(r["usuario"]))).ToList();

    /// <summary>
    /// The values are passed positionally into Hoy, so the order must match its constructor.
    /// AlertasFlota is called once, and its result supplies both the total alert count and the
    /// count of overdue alerts.
    /// </summary>
    public static Hoy ResumenHoy(SqliteConnection cn, long sucursalId)
    {
        var alertas = AlertasFlota(cn, null, 30);
        return new Hoy(EnObraAhora(cn).Count, Trabajadores(cn, true).Count,
            (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_inconvenientes WHERE estado = 'ABIERTO'"),
            StockCriticoDe(cn, sucursalId).Count, alertas.Count, alertas.Count(a => a.Vencido),
            (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_avances WHERE visado_por IS NULL"));
    }

    // -------- cuadrillas --------

    /// <summary>Un rol vale o no: "M" y "A" sueltos pasan a Maestro 1 y Peón 1, y lo que no está en la lista
    /// cerrada de RolesCuadrilla cae a A1.</summary>
    public static string NormalizarRol(string? rol)
        => rol == "M" ? "M1"
            : rol is not null && rol.Length == 2 && RolesCuadrilla.Any(x => x.Codigo == rol) ? rol : "A1";

    /// <summary>El rol se guarda como código y el nombre se intercambia solo en este punto.</summary>
    public static string NombreRol(string? rol) => RolesCuadrilla.First(x => x.Codigo == NormalizarRol(rol)).Nombre;

    /// <summary>
    /// With soloActivas false every crew is returned. Crews are ordered by linea and then by
    /// nombre.
    /// </summary>
    public static List<Cuadrilla> Cuadrillas(SqliteConnection cn, bool soloActivas = false)
        => Db.Query(cn, "SELECT * FROM terr_cuadrillas WHERE ($a = 0 OR activo = 1) ORDER BY linea, nombre",
                ("$a", soloActivas ? 1 : 0)).Select(r =>
        {
            long id = L(r["id"]);
            // One member query runs per crew. Members whose role starts with M come first, then
            // the rest by role code, then by insertion order.
            List<MiembroCuadrilla> miembros = Db.Query(cn,
                    @"SELECT m.trabajador_id, m.rol, t.nombre FROM terr_cuadrilla_miembros m JOIN terr_trabajadores t ON t.id = m.trabajador_id
                       WHERE m.cuadrilla_id = $c ORDER BY CASE WHEN m.rol LIKE 'M%' THEN 0 ELSE 1 END, m.rol, m.id",
                    ("$c", id))
                .Select(m => new MiembroCuadrilla(L(m["trabajador_id"]), S(m["nombre"]), S(m["rol"]))).ToList();
            return new Cuadrilla(id, S(r["nombre"]), S(r["linea"]), L(r["activo"]) == 1, miembros);
        }).ToList();

    /// <summary>
    /// Only active crews are searched, and the first one containing the worker wins. The result is
    /// null when the worker is in none.
    /// </summary>
    public static Cuadrilla? CuadrillaDe(SqliteConnection cn, long trabajadorId)
        => Cuadrillas(cn, true).FirstOrDefault(c => c.Miembros.Any(m => m.TrabajadorId == trabajadorId));

    /// <summary>Crea o edita una cuadrilla y su gente. Una persona no puede estar en dos cuadrillas ACTIVAS;
    /// al guardar una cuadrilla activa, sus miembros salen de las otras cuadrillas activas.</summary>
    public static (long Id, string? Error) GuardarCuadrilla(long? id, string nombre, string linea,
        IReadOnlyList<(long TrabajadorId, string Rol)> miembros, bool activa = true)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return (0, "Escribe el nombre de la cuadrilla (por ejemplo, «Equipo 1»).");
        // Entries with a worker id ≤ 0 are dropped and roles are normalized here. For example, two
        // people sent with unknown roles both become A1 and are rejected by the duplicate-role
        // check below.
        var gente = miembros.Where(x => x.TrabajadorId > 0).Select(x => (x.TrabajadorId, Rol: NormalizarRol(x.Rol))).ToList();
        // The same worker listed twice is rejected before roles are compared.
        if (gente.GroupBy(x => x.TrabajadorId).FirstOrDefault(g => g.Count() > 1) is not null)
            return (0, "Una persona aparece dos veces en la cuadrilla.");
        // Dos personas no pueden llevar el mismo rol.
        var repetido = gente.GroupBy(x => x.Rol).FirstOrDefault(g => g.Count() > 1);
        if (repetido is not null) return (0, "Hay dos personas como «" + NombreRol(repetido.Key) + "»: cambia el rol de una.");
        var lista = gente;
        if (lista.Count == 0) return (0, "Agrega al menos al maestro de la cuadrilla.");
        // After normalization a bare "M" has become "M1", so this check requires at least one role
        // starting with M.
        if (!lista.Any(x => x.Rol.StartsWith('M'))) return (0, "La cuadrilla lleva al menos un maestro (Maestro 1).");

        using var cn = Db.Open();
        linea = (linea ?? "").Trim();
        // The name must be unique within its line, ignoring case and excluding the crew's own id.
        // A new crew passes 0 as its id.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_cuadrillas WHERE lower(nombre) = lower($n) AND lower(linea) = lower($l) AND id <> $i",
                ("$n", nombre), ("$l", linea), ("$i", id ?? 0)) > 0)
            return (0, $"Ya existe «{nombre}»{(linea.Length > 0 ? " en " + linea + "." : ".")}");

        using var tx = cn.BeginTransaction();
        long cid;
        // When editing, the header is updated and every member row is deleted, so the loop below
        // rebuilds the whole membership.
        if (id is > 0)
        {
            Db.Execute(cn, "UPDATE terr_cuadrillas SET nombre = $n, linea = $l, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$n", nombre), ("$l", linea), ("$a", activa ? 1 : 0), ("$i", id.Value));
            cid = id.Value;
            Db.Execute(cn, "DELETE FROM terr_cuadrilla_miembros WHERE cuadrilla_id = $c", ("$c", cid));
        }
        else
        {
            Db.Execute(cn, "INSERT INTO terr_cuadrillas (nombre, linea, activo) VALUES ($n, $l, $a)",
                ("$n", nombre), ("$l", linea), ("$a", activa ? 1 : 0));
            // A new crew's id comes from the insert on this same connection.
            cid = Db.LastInsertId(cn);
        }
        foreach (var m in lista)
        {
            // Una persona solo está en una cuadrilla viva. La que estaba en otra se le baja de la cuadrilla
            // anterior para no entrar dos veces al mismo turno.
            if (activa)
            {
                // Only when this crew is active, each member is removed from every other active
                // crew. Inactive crews keep their members, and saving an inactive crew removes
                // nobody from elsewhere.
                Db.Execute(cn,
                    @"DELETE FROM terr_cuadrilla_miembros WHERE trabajador_id = $t AND cuadrilla_id <> $c
                       AND cuadrilla_id IN (SELECT id FROM terr_cuadrillas WHERE activo = 1)",
                    ("$t", m.TrabajadorId), ("$c", cid));
                // This stamps updated_at on every other active crew, not only on those that lost a
                // member, and it repeats once for each member.
                Db.Execute(cn, "UPDATE terr_cuadrillas SET updated_at = datetime('now','localtime') WHERE id <> $c AND activo = 1",
                    ("$c", cid));
            }
            Db.Execute(cn, "INSERT INTO terr_cuadrilla_miembros (cuadrilla_id, trabajador_id, rol) VALUES ($c, $t, $r)",
                ("$c", cid), ("$t", m.TrabajadorId), ("$r", m.Rol));
        }
        tx.Commit();
        return (cid, null);
    }

    /// <summary>Bodega lo entrega desde el stock: los materiales con producto salen de bodega EN EL MOMENTO,
    /// y el pedido queda ENTREGADO sin pasar por compra. Lo que no está en el maestro de productos (texto libre)
    /// no tiene stock que descontar. Devuelve (retirados, error o null).</summary>
    public static (int Retirados, string? Error) EntregarPedidoDeBodega(long requisicionId, DateTime? fecha = null)
    {
        Requisicion? r;
        // The request is read on a short-lived connection that closes before RetirarVarios is
        // called.
        using (var cn0 = Db.Open()) r = Requisiciones(cn0, id: requisicionId).FirstOrDefault();
        if (r is null) return (0, "El pedido ya no existe.");
        // Only a request still in SOLICITADA can be delivered. The message shows its current state
        // name in lower case.
        if (r.Estado != "SOLICITADA") return (0, "Solo se entrega de bodega un pedido recién hecho por el operario (está: " + r.NombreEstado.ToLowerInvariant() + ").");
        if (r.ObraId is null or <= 0 || r.SolicitanteId is null or <= 0) return (0, "El pedido no dice la obra o quién lo pide.");

        // Free-text lines without a product are skipped because they have no stock to withdraw.
        var items = r.Lineas.Where(l => l.ProductoId is > 0).Select(l => (l.ProductoId!.Value, l.Cantidad)).ToList();
        if (items.Count == 0) return (0, "El pedido no tiene materiales del maestro de productos.");
        var (n, error) = RetirarVarios(r.ObraId!.Value, r.SolicitanteId!.Value, items, fecha);
        // On error the request is not marked as delivered, even if n materials were already
        // withdrawn. The hint to generate a purchase list is added only when nothing was
        // withdrawn.
        if (error is not null) return (n, error + (n == 0 ? " Si hay que comprarlo, usa «Generar listado»." : ""));

        using var cn = Db.Open();
        // The delivery date is the given fecha or today. PasoReq then records the step, saying
        // "material" when n is 1 and "materiales" otherwise.
        Db.Execute(cn, "UPDATE terr_requisiciones SET estado = 'ENTREGADA', entregada_en = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", F(fecha ?? DateTime.Today)), ("$i", requisicionId));
        PasoReq(cn, requisicionId, "ENTREGADA", $"Entregado desde la bodega ({n} material{(n == 1 ? "" : "es")}), sin compra");
        return (n, null);
    }
}
