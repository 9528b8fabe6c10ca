/*
 * Manages inventory audits for a branch: a user opens an audit, records counted quantities and
 * losses per product, closes it, and can then post the differences to stock. Each public method
 * checks session permissions first, opens its own connection, and nearly all of them return a
 * fresh AuditoriaDetalle built by CargarDetalle, so callers always get recomputed totals after a
 * change. The expected order is Iniciar, then repeated GuardarItem, then Finalizar, then
 * AplicarSaldos once. Editing is allowed only while the audit is ABIERTA (checked by
 * AsegurarEditable), and applying balances only once it is FINALIZADA and not yet applied. The
 * remaining static helpers format numbers, dates and incidence labels for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    public static class AuditoriaInventarioService
    {
        /// <summary>
        /// Permission codes checked against the session. The read check passes with either code, so
        /// the stock-change code also grants read access.
        /// </summary>
        public const string PermConsultar = "inv_consultar";
        public const string PermCambiarStock = "inv_cambiar_stock";
        /// <summary>
        /// Chilean culture, used only to format numbers for display with '.' as the group separator
        /// and ',' as the decimal separator.
        /// </summary>
        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
        /// <summary>
        /// Tolerance used to treat rounded double quantities as zero, so leftovers like 0.000000001
        /// from subtraction do not count as a difference or a loss.
        /// </summary>
        private const double Tol = 0.00001;

        /// <summary>
        /// Builds the display number of an audit, padded to five digits: 42 gives "#00042".
        /// </summary>
        public static string Numero(long id) => "#" + id.ToString("00000", CultureInfo.InvariantCulture);
        /// <summary>
        /// Rounds to two decimals with midpoint away from zero and formats with es-CL separators,
        /// dropping trailing zeros: 1234.5 gives "1.234,5" and 3.005 gives "3,01".
        /// </summary>
        public static string Cant(double v)
        {
            double x = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            // After rounding, a tiny negative like -0.001 becomes negative zero, which would print
            // as "-0". Forcing it to 0 prints "0" instead.
            if (Math.Abs(x) < 0.005) x = 0;
            return x.ToString("#,##0.##", Cl);
        }
        /// <summary>
        /// Whole-number format with es-CL grouping, for example 12345.6 gives "12.346".
        /// </summary>
        public static string Entero(double v) => Math.Round(v).ToString("#,##0", Cl);
        /// <summary>
        /// Blank input shows "-". Text that parses with the invariant culture is reformatted as
        /// day-month-year and 24-hour time. Anything unparseable is returned unchanged.
        /// </summary>
        public static string FechaHora(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "-";
            return DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                ? dt.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture)
                : v;
        }
        /// <summary>
        /// Turns a stored incidence code into a label, for example "FALTANTE_CON_MERMA" becomes
        /// "FALTANTE CON MERMA". Null gives an empty string.
        /// </summary>
        public static string EtiquetaIncidencia(string? incidencia) =>
            (incidencia ?? "").Replace('_', ' ');

        /// <summary>
        /// Classifies an item by the sign of its difference, then by whether any loss exists.
        /// Example: diferencia 1.5 and merma 0.5 gives "SOBRANTE_CON_MERMA". Diferencia 0 and merma
        /// 0 gives "CUADRA". Values within Tol of zero count as zero.
        /// </summary>
        public static string ResolverIncidencia(double diferencia, double merma)
        {
            bool conMerma = merma > Tol;
            if (diferencia > Tol) return conMerma ? "SOBRANTE_CON_MERMA" : "SOBRANTE";
            if (diferencia < -Tol) return conMerma ? "FALTANTE_CON_MERMA" : "FALTANTE";
            return conMerma ? "MERMA" : "CUADRA";
        }

        /// <summary>
        /// Read access: holding either permission code is enough. Otherwise it throws
        /// AuditoriaException.
        /// </summary>
        private static void ExigirLectura()
        {
            if (!Session.HasPerm(PermConsultar) && !Session.HasPerm(PermCambiarStock))
                throw new AuditoriaException("403 – acceso denegado");
        }
        /// <summary>
        /// Write access: requires the stock-change permission specifically.
        /// </summary>
        private static void ExigirCambio()
        {
            if (!Session.HasPerm(PermCambiarStock))
                throw new AuditoriaException("403 – acceso denegado");
        }

        /// <summary>
        /// Returns combo data for filters and forms: active, non-deleted branches (a NULL activo
        /// also counts as active), users whose estado is 'Activo' or NULL, and the session's branch
        /// as the default selection.
        /// </summary>
        public static (List<ComboItem> Sucursales, List<ComboItem> Usuarios, long SucursalDefault) Meta()
        {
            ExigirLectura();
            using var cn = Db.Open();
            var sucursales = Db.Query(cn,
                "SELECT id, nombre FROM sucursales WHERE (activo = 1 OR activo IS NULL) AND IFNULL(borrado, 0) = 0 ORDER BY nombre")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
            var usuarios = Db.Query(cn,
                "SELECT id, usuario FROM usuarios WHERE estado = 'Activo' OR estado IS NULL ORDER BY usuario")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["usuario"]) ?? "")).ToList();
            return (sucursales, usuarios, Session.SucursalId);
        }

        /// <summary>
        /// Role id 1 may edit audits started by other users (see AsegurarEditable).
        /// </summary>
        private static bool PuedeGestionarTodo => Session.RoleId == 1;

        /// <summary>
        /// Lists up to 250 audits, newest first, with per-audit totals computed in SQL from the
        /// detail rows. A zero id or an empty string in a filter disables that filter. An estado
        /// other than ABIERTA or FINALIZADA is also treated as no filter. The free-text consulta
        /// matches the audit id, auditor, branch, and both closing notes. The LEFT JOIN keeps
        /// audits with no items, which then report zero totals.
        /// </summary>
        public static List<AuditoriaListado> Listar(long sucursalId, long usuarioId, DateTime? desde, DateTime? hasta, string estado, string consulta)
        {
            ExigirLectura();
            // Normalises estado to upper case so "abierta" still matches the stored 'ABIERTA'.
            estado = (estado ?? "").Trim().ToUpperInvariant();
            consulta = (consulta ?? "").Trim();

            using var cn = Db.Open();
            return Db.Query(cn, @"
            SELECT a.id, a.estado, a.saldos_aplicados, a.fecha_inicio,
                   u.usuario AS auditor, s.nombre AS sucursal,
                   COUNT(d.id) AS total_items,
                   IFNULL(SUM(CASE WHEN ABS(IFNULL(d.diferencia,0)) > 0 OR IFNULL(d.merma,0) > 0 THEN 1 ELSE 0 END),0) AS items_con_diferencia,
                   IFNULL(SUM(CASE WHEN IFNULL(d.diferencia,0) > 0 THEN d.diferencia ELSE 0 END),0) AS total_sobrante,
                   IFNULL(SUM(CASE WHEN IFNULL(d.diferencia,0) < 0 THEN ABS(d.diferencia) ELSE 0 END),0) AS total_faltante,
                   IFNULL(SUM(IFNULL(d.merma,0)),0) AS total_merma
              FROM inventario_auditorias a
              JOIN usuarios u ON u.id = a.usuario_id
              JOIN sucursales s ON s.id = a.sucursal_id
              LEFT JOIN inventario_auditoria_detalles d ON d.auditoria_id = a.id
             WHERE ($suc = 0 OR a.sucursal_id = $suc)
               AND ($usu = 0 OR a.usuario_id = $usu)
               AND ($desde = '' OR date(a.fecha_inicio) >= $desde)
               AND ($hasta = '' OR date(a.fecha_inicio) <= $hasta)
               AND ($estado = '' OR a.estado = $estado)
               AND ($q = '' OR CAST(a.id AS TEXT) LIKE '%' || $q || '%'
                    OR u.usuario LIKE '%' || $q || '%'
                    OR s.nombre LIKE '%' || $q || '%'
                    OR IFNULL(a.hallazgos_extranos,'') LIKE '%' || $q || '%'
                    OR IFNULL(a.observaciones_finales,'') LIKE '%' || $q || '%')
             GROUP BY a.id
             ORDER BY a.fecha_inicio DESC, a.id DESC
             LIMIT 250",
                ("$suc", sucursalId), ("$usu", usuarioId), ("$desde", desde?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""),
                ("$hasta", hasta?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""),
                ("$estado", estado == "ABIERTA" || estado == "FINALIZADA" ? estado : ""), ("$q", consulta))
                .Select(r => new AuditoriaListado
                {
                    Id = Convert.ToInt64(r["id"]),
                    Estado = Convert.ToString(r["estado"]) ?? "",
                    SaldosAplicados = Convert.ToInt64(r["saldos_aplicados"] ?? 0) == 1,
                    FechaInicio = Convert.ToString(r["fecha_inicio"]) ?? "",
                    Auditor = Convert.ToString(r["auditor"]) ?? "",
                    Sucursal = Convert.ToString(r["sucursal"]) ?? "",
                    TotalItems = Convert.ToInt32(r["total_items"]),
                    ItemsConDiferencia = Convert.ToInt32(r["items_con_diferencia"]),
                    TotalSobrante = Math.Round(Convert.ToDouble(r["total_sobrante"]), 2),
                    TotalFaltante = Math.Round(Convert.ToDouble(r["total_faltante"]), 2),
                    TotalMerma = Math.Round(Convert.ToDouble(r["total_merma"]), 2)
                }).ToList();
        }

        /// <summary>
        /// Finds the newest ABIERTA audit for this branch that was started by the current session
        /// user. Callers treat a result above zero as found. Audits open by other users are
        /// ignored.
        /// </summary>
        private static long IdAbierta(SqliteConnection cn, long sucursalId) =>
            Db.Scalar<long>(cn, @"
            SELECT id FROM inventario_auditorias
             WHERE sucursal_id = $s AND usuario_id = $u AND estado = 'ABIERTA'
             ORDER BY fecha_inicio DESC, id DESC LIMIT 1",
                ("$s", sucursalId), ("$u", Session.UserId));

        /// <summary>
        /// Returns the current user's open audit for the branch, or null if there is none or the
        /// branch id is not positive.
        /// </summary>
        public static AuditoriaDetalle? AuditoriaAbierta(long sucursalId)
        {
            ExigirLectura();
            if (sucursalId <= 0) return null;
            using var cn = Db.Open();
            long id = IdAbierta(cn, sucursalId);
            return id > 0 ? CargarDetalle(cn, id) : null;
        }

        /// <summary>
        /// Starts an audit for the branch. If the same user already has one open there, that audit
        /// is returned with Reutilizada set, so there is at most one open audit per user and branch
        /// through this path. Otherwise it inserts a new ABIERTA header stamped with local time and
        /// loads it back by its new id.
        /// </summary>
        public static AuditoriaDetalle Iniciar(long sucursalId)
        {
            ExigirLectura(); ExigirCambio();
            if (sucursalId <= 0) throw new AuditoriaException("Selecciona una sucursal para iniciar la auditoría.");

            using var cn = Db.Open();
            long abierta = IdAbierta(cn, sucursalId);
            if (abierta > 0)
            {
                var detAbierta = CargarDetalle(cn, abierta)
                    ?? throw new AuditoriaException("No se pudo abrir la auditoría activa.");
                detAbierta.Reutilizada = true;
                return detAbierta;
            }

            Db.Execute(cn, @"
            INSERT INTO inventario_auditorias (sucursal_id, usuario_id, estado, fecha_inicio)
            VALUES ($s, $u, 'ABIERTA', datetime('now','localtime'))",
                ("$s", sucursalId), ("$u", Session.UserId));
            long id = Db.LastInsertId(cn);
            return CargarDetalle(cn, id) ?? throw new AuditoriaException("No se pudo abrir la auditoría activa.");
        }

        /// <summary>
        /// Searches active products that track inventory, with system stock taken from this branch
        /// (0 when the branch has no inventory row). An exact code match is sorted first, then by
        /// name, up to 25 rows. An empty term returns the first 25 by name. A non-positive branch
        /// returns an empty list without querying.
        /// </summary>
        public static List<ProductoConteo> BuscarProductos(long sucursalId, string termino)
        {
            ExigirLectura();
            if (sucursalId <= 0) return new List<ProductoConteo>();
            string q = (termino ?? "").Trim();
            using var cn = Db.Open();
            return Db.Query(cn, @"
            SELECT p.id, p.codigo, p.nombre, IFNULL(u.nombre,'') AS unidad_nombre, IFNULL(i.stock,0) AS stock_sistema
              FROM productos p
              LEFT JOIN unidades u ON u.id = p.unidad_id
              LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
             WHERE p.activo = 1 AND p.manejainventario = 1
               AND ($t = '' OR p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
             ORDER BY (p.codigo = $t) DESC, p.nombre ASC
             LIMIT 25",
                ("$s", sucursalId), ("$t", q))
                .Select(r => new ProductoConteo
                {
                    Id = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    UnidadNombre = Convert.ToString(r["unidad_nombre"]) ?? "",
                    StockSistema = Math.Round(Convert.ToDouble(r["stock_sistema"]), 2)
                }).ToList();
        }

        /// <summary>
        /// Records or replaces one product's count in an open audit, then returns the reloaded
        /// audit. Inputs are rounded to two decimals before validation, so the range checks apply
        /// to the rounded values. The note is trimmed and cut to 255 characters.
        /// </summary>
        public static AuditoriaDetalle GuardarItem(long auditoriaId, long productoId, double contado, double merma, string? nota)
        {
            ExigirLectura(); ExigirCambio();
            contado = Math.Round(contado, 2, MidpointRounding.AwayFromZero);
            merma = Math.Round(merma, 2, MidpointRounding.AwayFromZero);
            nota = (nota ?? "").Trim();
            if (nota.Length > 255) nota = nota[..255];
            if (auditoriaId <= 0 || productoId <= 0)
                throw new AuditoriaException("Faltan datos para guardar el detalle auditado.");
            if (contado < 0 || merma < 0)
                throw new AuditoriaException("Las cantidades no pueden ser negativas.");
            // The loss is part of the physical count, so it cannot exceed it: contado 9 with merma
            // 10 is rejected, while merma 9 gives a real stock of 0.
            if (merma > contado)
                throw new AuditoriaException("La merma no puede superar a la cantidad física contada.");

            using var cn = Db.Open();
            // Throws unless the audit is ABIERTA and the user owns it or has role 1. The returned
            // header supplies the branch whose stock is compared.
            var cab = AsegurarEditable(cn, auditoriaId);
            long sucursalId = Convert.ToInt64(cab["sucursal_id"]);
            // System stock is read at save time and stored with the item. Re-saving the product
            // later takes a new snapshot of the current stock.
            var prod = Db.Query(cn, @"
            SELECT p.id, p.codigo, p.nombre, IFNULL(u.nombre,'') AS unidad_nombre, IFNULL(i.stock,0) AS stock_sistema
              FROM productos p
              LEFT JOIN unidades u ON u.id = p.unidad_id
              LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
             WHERE p.id = $p AND p.activo = 1 AND p.manejainventario = 1
             LIMIT 1",
                ("$s", sucursalId), ("$p", productoId)).FirstOrDefault()
                ?? throw new AuditoriaException("No se encontró el producto para esta sucursal.");

            double sistema = Math.Round(Convert.ToDouble(prod["stock_sistema"]), 2, MidpointRounding.AwayFromZero);
            // Example: sistema 10, contado 9, merma 2 gives real 7 and diferencia -3, which
            // ResolverIncidencia classifies as FALTANTE_CON_MERMA.
            double real = Math.Round(contado - merma, 2, MidpointRounding.AwayFromZero);
            double diferencia = Math.Round(real - sistema, 2, MidpointRounding.AwayFromZero);
            string incidencia = ResolverIncidencia(diferencia, merma);

            // SQLite upsert: ON CONFLICT on (auditoria_id, producto_id) requires a unique index on
            // that pair. Saving the same product again overwrites its row, so each product appears
            // once per audit. Code, name and unit are stored as copies so the audit keeps the
            // values it was counted with.
            Db.Execute(cn, @"
            INSERT INTO inventario_auditoria_detalles (auditoria_id, producto_id, producto_codigo, producto_nombre,
                unidad_nombre, stock_sistema, stock_contado, merma, stock_real, diferencia, incidencia, nota)
            VALUES ($a, $p, $cod, $nom, $uni, $sis, $con, $mer, $real, $dif, $inc, $nota)
            ON CONFLICT (auditoria_id, producto_id) DO UPDATE SET
                producto_codigo = excluded.producto_codigo,
                producto_nombre = excluded.producto_nombre,
                unidad_nombre = excluded.unidad_nombre,
                stock_sistema = excluded.stock_sistema,
                stock_contado = excluded.stock_contado,
                merma = excluded.merma,
                stock_real = excluded.stock_real,
                diferencia = excluded.diferencia,
                incidencia = excluded.incidencia,
                nota = excluded.nota,
                updated_at = datetime('now','localtime')",
                ("$a", auditoriaId), ("$p", productoId),
                ("$cod", Convert.ToString(prod["codigo"]) ?? ""),
                ("$nom", Convert.ToString(prod["nombre"]) ?? ""),
                ("$uni", Convert.ToString(prod["unidad_nombre"]) ?? ""),
                ("$sis", sistema), ("$con", contado), ("$mer", merma),
                ("$real", real), ("$dif", diferencia), ("$inc", incidencia), ("$nota", nota));

            // Touches the header's updated_at so the audit shows activity whenever an item
            // changes.
            Db.Execute(cn, "UPDATE inventario_auditorias SET updated_at = datetime('now','localtime') WHERE id = $a", ("$a", auditoriaId));
            return CargarDetalle(cn, auditoriaId)!;
        }

        /// <summary>
        /// Closes an open audit owned by the user (or by anyone for role 1). It refuses an audit
        /// with no items. Trimmed findings and observations are stored, and fecha_fin is set. After
        /// this, AsegurarEditable blocks further item edits.
        /// </summary>
        public static AuditoriaDetalle Finalizar(long auditoriaId, string? hallazgos, string? observaciones)
        {
            ExigirLectura(); ExigirCambio();
            if (auditoriaId <= 0) throw new AuditoriaException("No se indicó la auditoría a finalizar.");

            using var cn = Db.Open();
            AsegurarEditable(cn, auditoriaId);
            long items = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM inventario_auditoria_detalles WHERE auditoria_id = $a", ("$a", auditoriaId));
            if (items <= 0) throw new AuditoriaException("La auditoría no tiene productos registrados.");

            Db.Execute(cn, @"
            UPDATE inventario_auditorias
               SET estado = 'FINALIZADA', hallazgos_extranos = $h, observaciones_finales = $o,
                   fecha_fin = datetime('now','localtime'), updated_at = datetime('now','localtime')
             WHERE id = $a",
                ("$h", (hallazgos ?? "").Trim()), ("$o", (observaciones ?? "").Trim()), ("$a", auditoriaId));
            return CargarDetalle(cn, auditoriaId)!;
        }

        /// <summary>
        /// Loads any audit for viewing, in any state, and throws if the id is not positive or no
        /// header row is found.
        /// </summary>
        public static AuditoriaDetalle Detalle(long auditoriaId)
        {
            ExigirLectura();
            if (auditoriaId <= 0) throw new AuditoriaException("Debes indicar una auditoría.");
            using var cn = Db.Open();
            return CargarDetalle(cn, auditoriaId) ?? throw new AuditoriaException("No se encontró la auditoría solicitada.");
        }

        /// <summary>
        /// Posts each item's difference to branch stock once the audit is FINALIZADA and
        /// saldos_aplicados is not yet 1. Kardex and movement rows are written, and the header is
        /// marked applied. The work runs after BeginTransaction, and Commit is reached only after
        /// every item has passed its checks. Any exception thrown earlier leaves the transaction
        /// uncommitted when it is disposed.
        /// </summary>
        public static AuditoriaDetalle AplicarSaldos(long auditoriaId)
        {
            ExigirLectura(); ExigirCambio();
            if (auditoriaId <= 0) throw new AuditoriaException("Debes indicar una auditoría.");

            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();

            var cab = Db.Query(cn,
                "SELECT id, estado, saldos_aplicados, sucursal_id FROM inventario_auditorias WHERE id = $a",
                ("$a", auditoriaId)).FirstOrDefault()
                ?? throw new AuditoriaException("No se encontró la auditoría solicitada.");

            if (!string.Equals(Convert.ToString(cab["estado"]), "FINALIZADA", StringComparison.Ordinal))
                throw new AuditoriaException("Solo puedes aplicar saldos en auditorías finalizadas.");
            if (Convert.ToInt64(cab["saldos_aplicados"] ?? 0) == 1)
                throw new AuditoriaException("Los saldos de esta auditoría ya fueron aplicados.");

            long sucursalId = Convert.ToInt64(cab["sucursal_id"]);
            var detalles = Db.Query(cn,
                "SELECT producto_id, producto_nombre, diferencia FROM inventario_auditoria_detalles WHERE auditoria_id = $a ORDER BY id",
                ("$a", auditoriaId));
            // An audit with rows that all match is not empty. It still gets marked as applied,
            // with no movement id.
            if (detalles.Count == 0) throw new AuditoriaException("La auditoría no tiene productos para aplicar.");

            string numero = Numero(auditoriaId);
            // Only items with a difference beyond Tol move stock. Items that only have loss have
            // no difference left to post, because the loss was already subtracted in stock_real.
            var aAplicar = detalles
                .Select(r => (productoId: Convert.ToInt64(r["producto_id"]),
                              nombre: Convert.ToString(r["producto_nombre"]) ?? "",
                              diferencia: Math.Round(Convert.ToDouble(r["diferencia"]), 2, MidpointRounding.AwayFromZero)))
                .Where(x => Math.Abs(x.diferencia) > Tol)
                .ToList();

            // One movement number, the current maximum plus one, is shared by every row of this
            // application. It stays null when nothing needs posting.
            long? movimientoId = aAplicar.Count > 0
                ? Db.Scalar<long>(cn, "SELECT COALESCE(MAX(id_movimiento),0) + 1 FROM movimientos_inventario")
                : null;

            foreach (var item in aAplicar)
            {
                long productoId = item.productoId;
                string nombre = item.nombre;
                double diferencia = item.diferencia;
                // Checks against current stock, not the snapshot from counting. Example: stock 2
                // and diferencia -3 would leave -1, so the whole application aborts before commit,
                // naming the product.
                double stockActual = InvComun.StockEn(cn, productoId, sucursalId);
                if (stockActual + diferencia < -Tol)
                    throw new AuditoriaException("La aplicación dejaría stock negativo en " + nombre + ".");

                InvComun.SumarStock(cn, productoId, sucursalId, diferencia);
                // Kardex and the movement table take a positive quantity plus a direction. A
                // difference of -3 is posted as 3 in the outgoing column and as a SALIDA. A
                // positive difference goes in as an ENTRADA.
                double cantidad = Math.Abs(diferencia);
                InvComun.Kardex(cn, productoId, sucursalId, "AUDITORIA INVENTARIO " + numero, "AUD. INVENTARIO",
                    movimientoId, diferencia >= 0 ? cantidad : 0, diferencia < 0 ? cantidad : 0, 0);
                Db.Execute(cn, @"
                    INSERT INTO movimientos_inventario (id_movimiento, fecha, usuario_id, sucursal_origen_id,
                        producto_id, cantidad, operacion, detalle)
                    VALUES ($n, datetime('now','localtime'), $u, $s, $p, $c, $o, $d)",
                    ("$n", movimientoId!.Value), ("$u", Session.UserId), ("$s", sucursalId),
                    ("$p", productoId), ("$c", cantidad), ("$o", diferencia >= 0 ? "ENTRADA" : "SALIDA"), ("$d", "Aplicación auditoría " + numero));
            }

            // Marks the audit applied along with the user and movement number. Together with the
            // check on saldos_aplicados, this keeps a second call from posting the same
            // differences twice.
            Db.Execute(cn, @"
                UPDATE inventario_auditorias
                   SET saldos_aplicados = 1, fecha_aplicacion = datetime('now','localtime'),
                       usuario_aplicacion_id = $u, movimiento_aplicacion_id = $g,
                       updated_at = datetime('now','localtime')
                 WHERE id = $a",
                ("$u", Session.UserId), ("$g", movimientoId), ("$a", auditoriaId));

            tx.Commit();
            return CargarDetalle(cn, auditoriaId)!;
        }

        /// <summary>
        /// Precondition for every edit: the audit exists, is ABIERTA, and belongs to the session
        /// user unless the user has role 1. It returns the header row so callers can reuse
        /// sucursal_id.
        /// </summary>
        private static Dictionary<string, object?> AsegurarEditable(SqliteConnection cn, long auditoriaId)
        {
            var cab = Db.Query(cn,
                "SELECT id, estado, usuario_id, sucursal_id FROM inventario_auditorias WHERE id = $a",
                ("$a", auditoriaId)).FirstOrDefault()
                ?? throw new AuditoriaException("No se encontró la auditoría.");
            if (!string.Equals(Convert.ToString(cab["estado"]), "ABIERTA", StringComparison.Ordinal))
                throw new AuditoriaException("La auditoría ya fue finalizada.");
            if (!PuedeGestionarTodo && Convert.ToInt64(cab["usuario_id"]) != Session.UserId)
                throw new AuditoriaException("Solo quien inició la auditoría puede modificarla.");
            return cab;
        }

        /// <summary>
        /// Builds the full audit view: header with auditor, applying user and branch names, then
        /// the items, then totals. It returns null when the id matches no header. Because the
        /// auditor and branch joins are inner joins, a header whose user or branch row is missing
        /// also yields null.
        /// </summary>
        private static AuditoriaDetalle? CargarDetalle(SqliteConnection cn, long auditoriaId)
        {
            var cab = Db.Query(cn, @"
            SELECT a.*, u.usuario AS auditor, ua.usuario AS usuario_aplicacion, s.nombre AS sucursal
              FROM inventario_auditorias a
              JOIN usuarios u ON u.id = a.usuario_id
              LEFT JOIN usuarios ua ON ua.id = a.usuario_aplicacion_id
              JOIN sucursales s ON s.id = a.sucursal_id
             WHERE a.id = $a LIMIT 1", ("$a", auditoriaId)).FirstOrDefault();
            if (cab == null) return null;

            // Items are ordered by severity: loss combined with a shortage first, then loss with a
            // surplus, loss only, shortage, surplus, and finally CUADRA or any other code, each
            // group by product name.
            var items = Db.Query(cn, @"
            SELECT id, producto_id, producto_codigo, producto_nombre, unidad_nombre, stock_sistema, stock_contado,
                   merma, stock_real, diferencia, incidencia, nota
              FROM inventario_auditoria_detalles
             WHERE auditoria_id = $a
             ORDER BY CASE incidencia
                        WHEN 'FALTANTE_CON_MERMA' THEN 1
                        WHEN 'SOBRANTE_CON_MERMA' THEN 2
                        WHEN 'MERMA' THEN 3
                        WHEN 'FALTANTE' THEN 4
                        WHEN 'SOBRANTE' THEN 5
                        ELSE 6 END,
                      producto_nombre ASC",
                ("$a", auditoriaId))
                .Select(r => new AuditoriaItem
                {
                    Id = Convert.ToInt64(r["id"]),
                    ProductoId = Convert.ToInt64(r["producto_id"]),
                    ProductoCodigo = Convert.ToString(r["producto_codigo"]) ?? "",
                    ProductoNombre = Convert.ToString(r["producto_nombre"]) ?? "",
                    UnidadNombre = Convert.ToString(r["unidad_nombre"]) ?? "",
                    StockSistema = Convert.ToDouble(r["stock_sistema"] ?? 0),
                    StockContado = Convert.ToDouble(r["stock_contado"] ?? 0),
                    Merma = Convert.ToDouble(r["merma"] ?? 0),
                    StockReal = Convert.ToDouble(r["stock_real"] ?? 0),
                    Diferencia = Convert.ToDouble(r["diferencia"] ?? 0),
                    Incidencia = Convert.ToString(r["incidencia"]) ?? "CUADRA",
                    Nota = Convert.ToString(r["nota"]) ?? ""
                }).ToList();

            // Totals are recomputed in C# with the same Tol used elsewhere. An item counts as
            // having a difference if it has either a nonzero difference or a positive loss.
            // Shortages are summed as positive amounts, so diferencia values -3 and 2 give
            // faltante 3 and sobrante 2.
            int conDif = 0;
            double sobrante = 0, faltante = 0, mermaTotal = 0;
            foreach (var it in items)
            {
                if (Math.Abs(it.Diferencia) > Tol || it.Merma > Tol) conDif++;
                if (it.Diferencia > Tol) sobrante += it.Diferencia;
                else if (it.Diferencia < -Tol) faltante += Math.Abs(it.Diferencia);
                if (it.Merma > Tol) mermaTotal += it.Merma;
            }

            return new AuditoriaDetalle
            {
                Id = Convert.ToInt64(cab["id"]),
                Estado = Convert.ToString(cab["estado"]) ?? "",
                SaldosAplicados = Convert.ToInt64(cab["saldos_aplicados"] ?? 0) == 1,
                FechaInicio = Convert.ToString(cab["fecha_inicio"]) ?? "",
                FechaFin = NullIfEmpty(cab["fecha_fin"]),
                FechaAplicacion = NullIfEmpty(cab["fecha_aplicacion"]),
                HallazgosExtranos = Convert.ToString(cab["hallazgos_extranos"]) ?? "",
                ObservacionesFinales = Convert.ToString(cab["observaciones_finales"]) ?? "",
                UsuarioId = Convert.ToInt64(cab["usuario_id"]),
                Auditor = Convert.ToString(cab["auditor"]) ?? "",
                UsuarioAplicacionId = ToNullableLong(cab["usuario_aplicacion_id"]),
                UsuarioAplicacion = Convert.ToString(cab["usuario_aplicacion"]) ?? "",
                SucursalId = Convert.ToInt64(cab["sucursal_id"]),
                Sucursal = Convert.ToString(cab["sucursal"]) ?? "",
                MovimientoAplicacionId = ToNullableLong(cab["movimiento_aplicacion_id"]),
                Items = items,
                Resumen = new AuditoriaResumen
                {
                    TotalItems = items.Count,
                    ItemsConDiferencia = conDif,
                    TotalSobrante = Math.Round(sobrante, 2),
                    TotalFaltante = Math.Round(faltante, 2),
                    TotalMerma = Math.Round(mermaTotal, 2)
                }
            };
        }
        /// <summary>
        /// Maps a null column value to null. Any other value is converted to long.
        /// </summary>
        private static long? ToNullableLong(object? v) => v is null ? null : Convert.ToInt64(v);
        /// <summary>
        /// Keeps only non-empty strings, so optional dates that were never set come back as null.
        /// </summary>
        private static string? NullIfEmpty(object? v) => (v is string s && s.Length > 0) ? s : null;
    }
}
