/*
 * Manages cash-register shifts (turnos) per branch, stored in cierres_caja. It opens a shift,
 * finds the open one, records sale payments and manual income and expense rows against it, and
 * closes it with totals. Resumen groups a shift's cierres_caja_detalle rows by payment method, and
 * both Cerrar (manual close) and CerrarVencidos (automatic close of stale shifts) write those
 * totals back with status CERRADA, guarded by status = 'ABIERTA'. Branch and user come from
 * Session unless passed in. The day-view and period-report queries apply the same rule that a
 * signo of 0 counts as +1.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Apertura y cierre del turno de caja, cobros registrados en el turno,
/// ingresos/egresos manuales y resúmenes por turno, día y período.
/// </summary>
public static class CajaService
{
    /// <summary>Turno abierto del usuario en la sucursal actual (null si no tiene).</summary>
    public static CajaAbierta? AbiertaDe(SqliteConnection cn, long usuarioId)
    {
        // Only open, non-annulled shifts of this user in the session's branch qualify, and IFNULL
        // treats a NULL anulado as not annulled. If several rows match, the one with the latest
        // fecha_apertura wins.
        var filas = Db.Query(cn, @"
            SELECT id, fecha_apertura, monto_inicial, usuario_id FROM cierres_caja
             WHERE sucursal_id = $s AND usuario_id = $u AND status = 'ABIERTA' AND IFNULL(anulado, 0) = 0
             ORDER BY fecha_apertura DESC LIMIT 1", ("$s", Session.SucursalId), ("$u", usuarioId));
        // No match yields null; Abrir and AbiertaParaCobro rely on this to detect that the user
        // has no shift.
        if (filas.Count == 0) return null;
        var f = filas[0];
        return new CajaAbierta { Id = (long)f["id"], FechaApertura = (string)f["fecha_apertura"],
            MontoInicial = Convert.ToDouble(f["monto_inicial"]), UsuarioId = (long)f["usuario_id"] };
    }

    /// <summary>Turno abierto del usuario actual en la sucursal actual (null si no tiene).</summary>
    public static CajaAbierta? Abierta(SqliteConnection cn) => AbiertaDe(cn, Session.UserId);

    /// <summary>
    /// Turno de CUALQUIER vendedor abierto en la sucursal actual (null si nadie abrió).
    /// </summary>
    public static CajaAbierta? AbiertaEnSucursal(SqliteConnection cn)
    {
        // Same lookup as AbiertaDe but without the user filter, so whichever seller opened most
        // recently in the branch is returned.
        var filas = Db.Query(cn, @"
            SELECT id, fecha_apertura, monto_inicial, usuario_id FROM cierres_caja
             WHERE sucursal_id = $s AND status = 'ABIERTA' AND IFNULL(anulado, 0) = 0
             ORDER BY fecha_apertura DESC LIMIT 1", ("$s", Session.SucursalId));
        if (filas.Count == 0) return null;
        var f = filas[0];
        return new CajaAbierta { Id = (long)f["id"], FechaApertura = (string)f["fecha_apertura"],
            MontoInicial = Convert.ToDouble(f["monto_inicial"]), UsuarioId = (long)f["usuario_id"] };
    }

    /// <summary>
    /// El turno en el que caen los cobros y abonos: primero el del usuario actual;
    /// si éste no abrió, el de cualquier vendedor de la sucursal.
    /// </summary>
    public static CajaAbierta? AbiertaParaCobro(SqliteConnection cn) => Abierta(cn) ?? AbiertaEnSucursal(cn);

    /// <summary>Abre un turno nuevo. Devuelve null si ok, o el mensaje de error.</summary>
    public static string? Abrir(double montoInicial)
    {
        // Abrir opens and disposes its own connection rather than taking one from the caller.
        using var cn = Db.Open();
        // Only the current user's open shift in this branch blocks a new one; another seller's
        // open shift in the same branch does not.
        if (Abierta(cn) is not null) return "Ya tienes un turno abierto en esta sucursal.";
        // Only user, branch and opening amount are written here; the status and opening date are
        // not set by this statement.
        Db.Execute(cn, @"INSERT INTO cierres_caja (usuario_id, sucursal_id, monto_inicial)
                         VALUES ($u, $s, $m)",
            ("$u", Session.UserId), ("$s", Session.SucursalId), ("$m", montoInicial));
        return null;
    }

    /// <summary>
    /// Registra el cobro de una venta en el turno indicado, con signo +1.
    /// </summary>
    public static void RegistrarCobro(SqliteConnection cn, long cajaId, long ventaId, double monto, string medio)
    {
        // Every row written here is a VENTA with signo 1. The medio is upper-cased so that
        // Resumen's switch finds 'EFECTIVO' and similar. Using the caller's connection lets the
        // insert share whatever transaction the caller has open.
        Db.Execute(cn, @"
            INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo)
            VALUES ($c, $v, $s, $m, $medio, $u, 'VENTA', 1)",
            ("$c", cajaId), ("$v", ventaId), ("$s", Session.SucursalId), ("$m", monto),
            ("$medio", medio.ToUpperInvariant()), ("$u", Session.UserId));
    }

    /// <summary>Registra un ingreso o egreso manual de caja. Error o null si ok.</summary>
    public static string? AgregarMovimiento(long cajaId, bool esIngreso, string detalle, double monto)
    {
        // Validation runs before any connection is opened. Zero or negative amounts are rejected
        // because the direction comes from the chosen table, not from the sign.
        if (monto <= 0) return "El monto debe ser mayor que cero.";
        // A detail made only of whitespace counts as empty.
        if (detalle.Trim().Length == 0) return "Indica el detalle del movimiento.";
        using var cn = Db.Open();
        // The table name is picked from two fixed literals and interpolated into the SQL, since a
        // parameter cannot stand for a table name.
        var tabla = esIngreso ? "ingresos_caja" : "egresos_caja";
        // The trimmed detail is stored, so leading and trailing spaces never reach the table.
        Db.Execute(cn, $@"INSERT INTO {tabla} (caja_id, detalle, monto, usuario_id)
                          VALUES ($c, $d, $m, $u)",
            ("$c", cajaId), ("$d", detalle.Trim()), ("$m", monto), ("$u", Session.UserId));
        return null;
    }

    /// <summary>Lista ingresos y egresos manuales de un turno, ordenados por fecha desc.</summary>
    public static List<Dictionary<string, object?>> Movimientos(SqliteConnection cn, long cajaId)
        => Db.Query(cn, @"
            SELECT id, 1 AS es_ingreso, detalle, monto, fecha FROM ingresos_caja WHERE caja_id = $c
            UNION ALL
            SELECT id, 0 AS es_ingreso, detalle, monto, fecha FROM egresos_caja WHERE caja_id = $c
            ORDER BY fecha DESC, id DESC", ("$c", cajaId));

    /// <summary>Corrige un movimiento manual (ingreso o egreso). Error o null si ok.</summary>
    public static string? ActualizarMovimiento(bool esIngreso, long id, string detalle, double monto)
    {
        // Same validation rules as AgregarMovimiento, checked again because an edit can supply new
        // values.
        if (monto <= 0) return "El monto debe ser mayor que cero.";
        if (detalle.Trim().Length == 0) return "El detalle no puede quedar vacío.";
        using var cn = Db.Open();
        var tabla = esIngreso ? "ingresos_caja" : "egresos_caja";
        // The row is matched by id alone, with no check on which shift it belongs to or whether
        // that shift is still open. An id that matches nothing still returns null.
        Db.Execute(cn, $@"UPDATE {tabla} SET detalle = $d, monto = $m WHERE id = $id",
            ("$d", detalle.Trim()), ("$m", monto), ("$id", id));
        return null;
    }

    /// <summary>Elimina un movimiento manual (ingreso o egreso).</summary>
    public static void EliminarMovimiento(bool esIngreso, long id)
    {
        using var cn = Db.Open();
        var tabla = esIngreso ? "ingresos_caja" : "egresos_caja";
        // Deleting an unknown id affects no rows and raises nothing from this method.
        Db.Execute(cn, $"DELETE FROM {tabla} WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Builds a shift's totals: opening amount, manual income and expense sums, then one grouped
    /// row per normalized payment method. Each group is added to TotalVentas and to exactly one
    /// bucket. Example: EFECTIVO 1000 signo 1, EFECTIVO 200 signo -1 and TARJETA 500 signo 0 group
    /// into EFECTIVO 800 and TARJETA 500, giving TotalVentas 1300, Efectivo 800 and Tarjetas 500.
    /// </summary>
    public static ResumenCaja Resumen(SqliteConnection cn, long cajaId)
    {
        var r = new ResumenCaja();
        // The opening amount is read from the shift row itself.
        r.MontoInicial = Db.Scalar<double>(cn, "SELECT monto_inicial FROM cierres_caja WHERE id = $c", ("$c", cajaId));
        // IFNULL makes a shift with no manual income report 0 instead of NULL; the expense query
        // below does the same.
        r.Ingresos = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(monto),0) FROM ingresos_caja WHERE caja_id = $c", ("$c", cajaId));
        r.Egresos  = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(monto),0) FROM egresos_caja WHERE caja_id = $c", ("$c", cajaId));
        // SUM * signo: un signo 0 cuenta como positivo.
        var filas = Db.Query(cn, @"
            SELECT UPPER(TRIM(medio)) AS medio, SUM(monto * CASE WHEN signo = 0 THEN 1 ELSE signo END) AS total
              FROM cierres_caja_detalle
             WHERE caja_id = $c AND tipo_movto IN ('VENTA','ABONO')
             GROUP BY UPPER(TRIM(medio))", ("$c", cajaId));
        // The SQL already applied the signo, so a group's total can be negative if refunds
        // outweigh charges.
        foreach (var f in filas)
        {
            double total = Convert.ToDouble(f["total"]);
            r.TotalVentas += total;
            // The SQL applied UPPER(TRIM()) to medio, so the case labels only need upper-case
            // spellings.
            switch ((string)f["medio"]!)
            {
                case "EFECTIVO":      r.Efectivo += total; break;
                case "TRANSFERENCIA": case "TRANSFER":  r.Transferencias += total; break;
                case "CHEQUE": case "CHEQUES":          r.Cheques += total; break;
                // Any method not listed, including an empty string, falls into Tarjetas. A new
                // method name therefore shows up as card money unless a case is added.
                default:              r.Tarjetas += total; break;   // "" , TARJETA, CREDITO, DEBITO, etc.
            }
        }
        return r;
    }

    /// <summary>
    /// Cierra automáticamente los turnos abiertos que llevan más de TurnoMaxHoras horas
    /// sin cerrarse (solo con el modo de turnos activo). Cada cierre queda en la
    /// auditoría. Devuelve la cantidad de turnos cerrados.
    /// </summary>
    public const int TurnoMaxHoras = 18;
    /// <summary>
    /// Checks the configuration flag, selects stale open shifts in every branch (not only the
    /// session's), and closes each one with its Resumen totals. It returns how many UPDATEs
    /// actually changed a row.
    /// </summary>
    public static int CerrarVencidos()
    {
        // Any exception is written to Bitacora and turned into a return of 0. Shifts already
        // closed earlier in the loop stay closed because no transaction wraps them.
        try
        {
            using var cn = Db.Open();
            // COALESCE makes a NULL caja_modo_turnos behave as 1, so automatic closing is on
            // unless the flag is explicitly another value.
            if (Db.Scalar<long>(cn, "SELECT COALESCE(caja_modo_turnos, 1) FROM config_empresa WHERE id = 1") != 1) return 0;
            // TurnoMaxHoras is interpolated into the datetime modifier, and the cutoff is compared
            // with fecha_apertura as text in local time. With 18, a shift opened 19 hours ago
            // matches and one opened 17 hours ago does not.
            var vencidos = Db.Query(cn, $@"
                SELECT cc.id, cc.usuario_id, cc.fecha_apertura,
                       COALESCE(u.usuario, 'usuario #' || cc.usuario_id) AS usuario
                  FROM cierres_caja cc LEFT JOIN usuarios u ON u.id = cc.usuario_id
                 WHERE cc.status = 'ABIERTA' AND COALESCE(cc.anulado, 0) = 0
                   AND cc.fecha_apertura < datetime('now', 'localtime', '-{TurnoMaxHoras} hours')");
            int cerrados = 0;
            foreach (var t in vencidos)
            {
                long id = Convert.ToInt64(t["id"]);
                // Totals are computed on the same connection immediately before that shift's
                // UPDATE.
                var r = Resumen(cn, id);
                // No efectivo_contado is written because nothing was counted. diferencia is stored
                // as TotalVentas + Ingresos − Egresos, so sales 5000, income 300 and expenses 800
                // give 4500.
                int n = Db.Execute(cn, @"
                    UPDATE cierres_caja SET
                        fecha_cierre = datetime('now','localtime'),
                        total_ventas = $tv, total_efectivo = $ef, total_tarjetas = $ta,
                        total_cheques = $ch, total_transferencias = $tr,
                        total_ingresos = $in, total_egresos = $eg, diferencia = $dif,
                        status = 'CERRADA'
                    WHERE id = $c AND status = 'ABIERTA'",
                    ("$tv", r.TotalVentas), ("$ef", r.Efectivo), ("$ta", r.Tarjetas),
                    ("$ch", r.Cheques), ("$tr", r.Transferencias),
                    ("$in", r.Ingresos), ("$eg", r.Egresos),
                    ("$dif", r.TotalVentas + r.Ingresos - r.Egresos),
                    ("$c", id));
                // The status = 'ABIERTA' guard makes n zero when the shift was closed between the
                // SELECT and the UPDATE. Such a shift is neither counted nor audited.
                if (n > 0)
                {
                    cerrados++;
                    var usuario = Convert.ToString(t["usuario"]) ?? "";
                    var apertura = Convert.ToString(t["fecha_apertura"]) ?? "";
                    // The message rounds TotalVentas and formats it with Chilean N0 digit
                    // grouping, while the anonymous payload keeps the unrounded figures for the
                    // audit record.
                    ConsultaVentaService.Auditar("caja", "cierre_automatico", "turno", id,
                        $"Turno #{id} de {usuario} quedó SIN CERRAR: superó las {TurnoMaxHoras} h " +
                        $"(abierto desde {apertura}) y se cerró automáticamente con $ {Math.Round(r.TotalVentas).ToString("N0", CultureInfo.GetCultureInfo("es-CL"))} recaudados",
                        "warning", new { usuario_id = Convert.ToInt64(t["usuario_id"]),
                            usuario, apertura, max_horas = TurnoMaxHoras, total = r.TotalVentas, efectivo = r.Efectivo, ingresos = r.Ingresos, egresos = r.Egresos });
                }
            }
            return cerrados;
        }
        catch (Exception ex) { Bitacora.Escribir("CajaService.CerrarVencidos", ex); return 0; }
    }

    /// <summary>Cierra el turno con el efectivo contado. Error o null si ok.</summary>
    public static string? Cerrar(long cajaId, double efectivoContado)
    {
        // Cerrar opens its own connection, so the transaction below covers only this close.
        using var cn = Db.Open();
        // Resumen y cierre en una sola transacción.
        using var tx = cn.BeginTransaction();
        // Totals are read inside the transaction, before the UPDATE that freezes them into the
        // shift row.
        var r = Resumen(cn, cajaId);
        // diferencia is the counted cash minus Resumen's EfectivoEsperado. Counting 10500 against
        // an expected 10000 stores +500, and a negative value means cash is short.
        int n = Db.Execute(cn, @"
            UPDATE cierres_caja SET
                fecha_cierre = datetime('now','localtime'),
                total_ventas = $tv, total_efectivo = $ef, total_tarjetas = $ta,
                total_cheques = $ch, total_transferencias = $tr,
                total_ingresos = $in, total_egresos = $eg,
                efectivo_contado = $cont, diferencia = $dif,
                status = 'CERRADA'
            WHERE id = $c AND status = 'ABIERTA'",
            ("$tv", r.TotalVentas), ("$ef", r.Efectivo), ("$ta", r.Tarjetas),
            ("$ch", r.Cheques), ("$tr", r.Transferencias),
            ("$in", r.Ingresos), ("$eg", r.Egresos),
            ("$cont", efectivoContado), ("$dif", efectivoContado - r.EfectivoEsperado),
            ("$c", cajaId));
        // Returning here skips Commit, and disposing an uncommitted SqliteTransaction rolls it
        // back, so an already closed or unknown shift is left untouched.
        if (n == 0) return "El turno ya no está abierto; no se registró el cierre.";
        // Commit happens only after the guarded UPDATE has changed exactly the open row.
        tx.Commit();
        return null;
    }

    /// <summary>
    /// Turnos cerrados, más recientes primero. <paramref name="soloPropias"/> filtra al
    /// usuario actual.
    /// </summary>
    public static List<Dictionary<string, object?>> Historial(bool soloPropias, int limite = 60)
        => Historial(soloPropias ? Session.UserId : 0, Session.SucursalId, null, null, limite);

    /// <summary>
    /// Historial filtrable por rango de fechas, usuario (0 = todos) y sucursal
    /// (0 = todas).
    /// </summary>
    public static List<Dictionary<string, object?>> Historial(long usuarioId, long sucursalId,
        DateTime? desde, DateTime? hasta, int limite = 200)
    {
        // Full-filter history: a usuarioId or sucursalId of 0 disables that filter through the ($x
        // = 0 OR …) pattern, and limite caps the row count.
        using var cn = Db.Open();
        // The text bounds d and h come from InvComun.Rango and are compared with fecha_apertura
        // through BETWEEN, so a shift is placed by its opening time, not its closing time.
        var (d, h) = ViewModels.InvComun.Rango(desde, hasta);
        // The inner JOIN leaves out shifts whose user row is missing. cc.anulado = 0 has no
        // IFNULL, so rows with a NULL anulado do not match either.
        return Db.Query(cn, @"
            SELECT cc.*, u.usuario
              FROM cierres_caja cc JOIN usuarios u ON u.id = cc.usuario_id
             WHERE cc.status = 'CERRADA' AND cc.anulado = 0
               AND cc.fecha_apertura BETWEEN $d AND $h
               AND ($s = 0 OR cc.sucursal_id = $s)
               AND ($u = 0 OR cc.usuario_id = $u)
             ORDER BY cc.fecha_apertura DESC LIMIT $l",
            ("$d", d), ("$h", h), ("$s", sucursalId), ("$u", usuarioId), ("$l", limite));
    }

    /// <summary>
    /// Movimientos de un turno para la boleta de caja: cobros de ventas (fecha de venta
    /// y fecha de cobro) e ingresos/egresos manuales, más recientes primero.
    /// </summary>
    public static List<Dictionary<string, object?>> MovimientosDia(SqliteConnection cn, long cajaId)
        => Db.Query(cn, @"
            SELECT 0 AS es_manual, 0 AS es_ingreso, d.id, IFNULL(d.venta_id, 0) AS venta_id,
                   IFNULL(v.fecha, d.fecha) AS fecha_venta, d.fecha AS fecha_pago,
                   UPPER(TRIM(d.medio)) AS medio,
                   CASE
                     WHEN v.id IS NULL THEN ''
                     WHEN UPPER(v.tipo_documento) LIKE 'FACTURA ELECTR%' THEN 'Factura N° ' || v.doc_numero
                     WHEN UPPER(v.tipo_documento) LIKE 'BOLETA%' THEN 'Venta N° ' || v.id
                     ELSE TRIM(v.tipo_documento || ' ' || v.doc_numero)
                   END AS detalle,
                   d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END AS monto
              FROM cierres_caja_detalle d
              LEFT JOIN ventas v ON v.id = d.venta_id
             WHERE d.caja_id = $c AND d.tipo_movto IN ('VENTA','ABONO')
               AND (v.id IS NULL OR UPPER(TRIM(v.estado_documento)) <> 'ANULADO')
            UNION ALL
            SELECT 1, 1, id, 0, fecha, fecha, 'INGRESO', detalle, monto FROM ingresos_caja WHERE caja_id = $c
            UNION ALL
            SELECT 1, 0, id, 0, fecha, fecha, 'EGRESO', detalle, -monto FROM egresos_caja WHERE caja_id = $c
            ORDER BY fecha_pago DESC, id DESC", ("$c", cajaId));

    // ------------------------------------------------------------------
    // VISTA "CAJA POR SUCURSAL" — agrega TODOS los turnos de la sucursal y sus
    // movimientos del día (solo lectura).
    // ------------------------------------------------------------------

    /// <summary>Turnos que tocaron el día : abiertos antes/en ese día o cerrados ese día.</summary>
    public static List<Dictionary<string, object?>> TurnosDelDia(SqliteConnection cn, long sucursalId, DateTime dia)
        => Db.Query(cn, @"
            SELECT cc.*, IFNULL(u.usuario, 'Usuario #' || cc.usuario_id) AS usuario
              FROM cierres_caja cc LEFT JOIN usuarios u ON u.id = cc.usuario_id
             WHERE cc.sucursal_id = $s AND IFNULL(cc.anulado, 0) = 0
               AND date(cc.fecha_apertura) <= $f
               AND (date(cc.fecha_apertura) = $f OR cc.status = 'ABIERTA'
                    OR (cc.fecha_cierre IS NOT NULL AND date(cc.fecha_cierre) >= $f))
             ORDER BY cc.fecha_apertura, cc.id", ("$s", sucursalId), ("$f", dia.ToString("yyyy-MM-dd")));

    /// <summary>Totales de un día para la sucursal : ingresos/egresos de los turnos + cobros por medio.</summary>
    public static ResumenCaja ResumenDiaSucursal(SqliteConnection cn, long sucursalId, DateTime dia)
    {
        // Aggregates every shift of a branch for one calendar day. Money moved that day counts
        // even when the shift opened on an earlier day.
        var r = new ResumenCaja();
        // The yyyy-MM-dd text matches what SQLite's date() returns, so it can be compared directly
        // with date(…) below.
        string f = dia.ToString("yyyy-MM-dd");
        // The opening amount is the sum over every shift TurnosDelDia returns, including shifts
        // opened earlier that are still open or closed on or after this day. A NULL monto_inicial
        // counts as 0.
        r.MontoInicial = TurnosDelDia(cn, sucursalId, dia).Sum(t => Convert.ToDouble(t["monto_inicial"] ?? 0));
        // Manual movements are tied to the branch through their shift and to the day by the
        // movement's own date, not the shift's opening date.
        r.Ingresos = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(m.monto),0) FROM ingresos_caja m
                JOIN cierres_caja cc ON cc.id = m.caja_id WHERE cc.sucursal_id = $s AND date(m.fecha) = $f", ("$s", sucursalId), ("$f", f));
        r.Egresos = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(m.monto),0) FROM egresos_caja m
                JOIN cierres_caja cc ON cc.id = m.caja_id WHERE cc.sucursal_id = $s AND date(m.fecha) = $f", ("$s", sucursalId), ("$f", f));
        // Un signo 0 cuenta como positivo.
        foreach (var x in Db.Query(cn, @"
            SELECT UPPER(TRIM(d.medio)) AS medio, SUM(d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END) AS total
              FROM cierres_caja_detalle d
              LEFT JOIN ventas v ON v.id = d.venta_id
              LEFT JOIN cierres_caja cc ON cc.id = d.caja_id
             WHERE d.tipo_movto IN ('VENTA','ABONO') AND date(d.fecha) = $f
               AND COALESCE(NULLIF(d.sucursal_id, 0), cc.sucursal_id) = $s
               AND (v.id IS NULL OR UPPER(TRIM(v.estado_documento)) <> 'ANULADO')
             GROUP BY UPPER(TRIM(d.medio))", ("$s", sucursalId), ("$f", f)))
        {
            // Each x is one method's net total for the day. A detail row's branch is its own
            // sucursal_id, falling back to the shift's when that is 0 or NULL, and unlike Resumen,
            // charges on sales whose estado_documento is ANULADO are excluded.
            double t = Convert.ToDouble(x["total"]);
            r.TotalVentas += t;
            switch ((string)x["medio"]!)
            {
                case "EFECTIVO":                  r.Efectivo += t; break;
                case "TRANSFERENCIA": case "TRANSFER": r.Transferencias += t; break;
                case "CHEQUE": case "CHEQUES":    r.Cheques += t; break;
                // Unlisted methods fall into Tarjetas, exactly as in Resumen, so both summaries
                // classify methods the same way.
                default:                          r.Tarjetas += t; break;
            }
        }
        return r;
    }

    /// <summary>Movimientos del día de todos los turnos de la sucursal (ventas anuladas excluidas).</summary>
    public static List<Dictionary<string, object?>> MovimientosDiaSucursal(SqliteConnection cn, long sucursalId, DateTime dia)
        => Db.Query(cn, @"
            SELECT 0 AS es_manual, 0 AS es_ingreso, d.id AS id, IFNULL(d.venta_id, 0) AS venta_id,
                   IFNULL(v.fecha, d.fecha) AS fecha_venta, d.fecha AS fecha_pago,
                   UPPER(TRIM(d.medio)) AS medio,
                   CASE
                     WHEN v.id IS NULL THEN ''
                     WHEN UPPER(v.tipo_documento) LIKE 'FACTURA ELECTR%' THEN 'Factura N° ' || v.doc_numero
                     WHEN UPPER(v.tipo_documento) LIKE 'BOLETA%' THEN 'Venta N° ' || v.id
                     ELSE TRIM(v.tipo_documento || ' ' || v.doc_numero)
                   END AS detalle,
                   d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END AS monto,
                   IFNULL(u.usuario, '') AS usuario
              FROM cierres_caja_detalle d
              LEFT JOIN ventas v ON v.id = d.venta_id
              LEFT JOIN cierres_caja cc ON cc.id = d.caja_id
              LEFT JOIN usuarios u ON u.id = COALESCE(NULLIF(d.usuario_id, 0), cc.usuario_id)
             WHERE d.tipo_movto IN ('VENTA','ABONO') AND date(d.fecha) = $f
               AND COALESCE(NULLIF(d.sucursal_id, 0), cc.sucursal_id) = $s
               AND (v.id IS NULL OR UPPER(TRIM(v.estado_documento)) <> 'ANULADO')
            UNION ALL
            SELECT 1, 1, m.id, 0, m.fecha, m.fecha, 'INGRESO', m.detalle, m.monto, IFNULL(u.usuario, '')
              FROM ingresos_caja m JOIN cierres_caja cc ON cc.id = m.caja_id
              LEFT JOIN usuarios u ON u.id = COALESCE(NULLIF(m.usuario_id, 0), cc.usuario_id)
             WHERE cc.sucursal_id = $s AND date(m.fecha) = $f
            UNION ALL
            SELECT 1, 0, m.id, 0, m.fecha, m.fecha, 'EGRESO', m.detalle, -m.monto, IFNULL(u.usuario, '')
              FROM egresos_caja m JOIN cierres_caja cc ON cc.id = m.caja_id
              LEFT JOIN usuarios u ON u.id = COALESCE(NULLIF(m.usuario_id, 0), cc.usuario_id)
             WHERE cc.sucursal_id = $s AND date(m.fecha) = $f
            ORDER BY fecha_pago DESC, id DESC", ("$s", sucursalId), ("$f", dia.ToString("yyyy-MM-dd")));

    // ------------------------------------------------------------------
    // INFORME F · Caja por período — totales agregados en SQL
    // ------------------------------------------------------------------

    public class TotalesRango
    {
        /// <summary>
        /// Net sum of VENTA and ABONO rows in the period after applying signo, with 0 treated as
        /// +1.
        /// </summary>
        public double Total { get; set; }
        /// <summary>
        /// Number of detail rows, including refund rows with a negative signo.
        /// </summary>
        public int Cobros { get; set; }
        public double Ingresos { get; set; }
        public double Egresos { get; set; }
        /// <summary>
        /// Canonical method totals in display order: EFECTIVO, TARJETA, TRANSFERENCIA, CHEQUE
        /// first, then others alphabetically.
        /// </summary>
        public List<(string Medio, double Monto)> PorMedio { get; } = new();
        /// <summary>
        /// One entry per calendar day with activity, with the date as dd-MM-yyyy. Efectivo is the
        /// cash-only part of Monto.
        /// </summary>
        public List<(string Fecha, double Monto, double Efectivo, int Cobros)> PorDia { get; } = new();
        /// <summary>
        /// One entry per usuario_id, largest net amount first.
        /// </summary>
        public List<(string Usuario, double Monto, int Cobros)> PorUsuario { get; } = new();
    }

    /// <summary>
    /// Totales del período filtrables por sucursal (0=todas) y usuario (0=todos) — informe F.
    /// </summary>
    public static TotalesRango Rango(DateTime? desde, DateTime? hasta, long sucursalId, long usuarioId)
    {
        // Rango runs four independent queries on one connection, all sharing the same parameter
        // set.
        using var cn = Db.Open();
        // Same date-bound helper as Historial; detail rows and manual movements are compared by
        // their own fecha.
        var (d, h) = ViewModels.InvComun.Rango(desde, hasta);
        var r = new TotalesRango();
        // The (object) cast gives the tuple array a common value type so that text bounds and
        // numeric filters fit in one array. A filter value of 0 disables the branch or user
        // condition.
        var p = new[] { ("$d", d), ("$h", h), ("$s", sucursalId), ("$u", (object)usuarioId) };
        var porMedioMap = new Dictionary<string, double>();
        // Se normaliza y colapsa por medio en C#: variantes como 'TRANSFER' o
        // 'TARJETAS (DEB. CRED.)' se suman a su medio canónico.
        foreach (var f in Db.Query(cn, @"
            SELECT UPPER(TRIM(medio)) AS medio,
                   SUM(monto * CASE WHEN signo = 0 THEN 1 ELSE signo END) AS s, COUNT(*) AS n
              FROM cierres_caja_detalle d WHERE d.tipo_movto IN ('VENTA','ABONO') AND d.fecha BETWEEN $d AND $h
                               AND ($s = 0 OR d.sucursal_id = $s) AND ($u = 0 OR d.usuario_id = $u)
             GROUP BY UPPER(TRIM(medio))", p))
        {
            string m = (string)f["medio"]!;
            // Spelling variants merge into one bucket: 'TRANSFER' 200 plus 'TRANSFERENCIA' 300
            // gives TRANSFERENCIA 500, and an empty method becomes OTRO. Names not mapped here,
            // such as CHEQUES, stay separate entries.
            string canon = m switch { "TRANSFER" => "TRANSFERENCIA", "TARJETAS" or "TARJETAS (DEB. CRED.)" => "TARJETA", "" => "OTRO", _ => m };
            // GetValueOrDefault starts a new bucket at 0, so the first variant seen creates the
            // entry and later ones add to it.
            porMedioMap[canon] = porMedioMap.GetValueOrDefault(canon) + Convert.ToDouble(f["s"]);
            r.Total   += Convert.ToDouble(f["s"]);
            r.Cobros  += Convert.ToInt32(f["n"]);
        }
        string[] orden = { "EFECTIVO", "TARJETA", "TRANSFERENCIA", "CHEQUE" };
        // Known methods sort by their position in orden, and anything else gets 99 and is ordered
        // by name. CHEQUE therefore precedes CHEQUES, and CHEQUES precedes OTRO.
        foreach (var kv in porMedioMap.OrderBy(kv => { int i = Array.IndexOf(orden, kv.Key); return i >= 0 ? i : 99; }).ThenBy(kv => kv.Key))
            r.PorMedio.Add((kv.Key, kv.Value));
        // The ef column keeps only EFECTIVO rows, with the same signo rule. The branch filter here
        // uses only d.sucursal_id, with no fallback to the shift's branch as in the day view.
        foreach (var f in Db.Query(cn, @"
            SELECT date(d.fecha) AS f,
                   SUM(monto * CASE WHEN signo = 0 THEN 1 ELSE signo END) AS s,
                   SUM(CASE WHEN UPPER(TRIM(medio)) = 'EFECTIVO'
                            THEN monto * CASE WHEN signo = 0 THEN 1 ELSE signo END ELSE 0 END) AS ef,
                   COUNT(*) AS n
              FROM cierres_caja_detalle d WHERE d.tipo_movto IN ('VENTA','ABONO') AND d.fecha BETWEEN $d AND $h
                               AND ($s = 0 OR d.sucursal_id = $s) AND ($u = 0 OR d.usuario_id = $u)
             GROUP BY date(d.fecha) ORDER BY f", p))
            r.PorDia.Add((DateTime.Parse((string)f["f"]!).ToString("dd-MM-yyyy"), Convert.ToDouble(f["s"]),
                          Convert.ToDouble(f["ef"]), Convert.ToInt32(f["n"])));
        // Rows are grouped by usuario_id, and a user id with no usuarios row is labelled 'Usuario
        // #' plus the id so it still appears.
        foreach (var f in Db.Query(cn, @"
            SELECT IFNULL(u.usuario, 'Usuario #' || d.usuario_id) AS usuario,
                   SUM(monto * CASE WHEN signo = 0 THEN 1 ELSE signo END) AS s, COUNT(*) AS n
              FROM cierres_caja_detalle d LEFT JOIN usuarios u ON u.id = d.usuario_id
             WHERE d.tipo_movto IN ('VENTA','ABONO') AND d.fecha BETWEEN $d AND $h
                               AND ($s = 0 OR d.sucursal_id = $s) AND ($u = 0 OR d.usuario_id = $u)
             GROUP BY d.usuario_id ORDER BY s DESC", p))
            r.PorUsuario.Add(((string)f["usuario"]!, Convert.ToDouble(f["s"]), Convert.ToInt32(f["n"])));
        // The same sum runs on both manual tables, picked from a fixed pair. esIng decides which
        // field receives the result.
        foreach (var (tabla, esIng) in new[] { ("ingresos_caja", true), ("egresos_caja", false) })
        {
            // Manual movements get their branch from their shift, while the user filter uses the
            // movement's own usuario_id.
            double v = Db.Scalar<double>(cn, $@"
                SELECT IFNULL(SUM(m.monto), 0) FROM {tabla} m JOIN cierres_caja cc ON cc.id = m.caja_id
                 WHERE m.fecha BETWEEN $d AND $h
                   AND ($s = 0 OR cc.sucursal_id = $s) AND ($u = 0 OR m.usuario_id = $u)", p);
            if (esIng) r.Ingresos = v; else r.Egresos = v;
        }
        // An empty period yields zero totals and empty lists rather than null.
        return r;
    }
}
