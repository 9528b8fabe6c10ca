using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Los lotes de la trazabilidad: el del insumo que recibes de un proveedor y el del producto que
/// acabas de elaborar, con la particularidad que los une — los CONSUMOS.
/// <para>
/// El rastreo es cruzar los dos lados y calzar las fechas: cuando te llama el cliente sabes
/// QUÉ lote de producto es (el de la etiqueta), miras qué lotes de insumo lleva, y por cada
/// proveedor las facturas de la semana. Cuando te llama el proveedor ("el atún que te mandamos...")
/// vas en sentido contrario. Sin este servicio esos dos cruces se hacen a mano y ahí empiezan
/// los recalls lentos y las multas de ACHIPIA.
/// </para>
/// </summary>
public static class LotesService
{
    public const string Insumo = "INSUMO";
    public const string Producto = "PRODUCTO";

    /// <summary>Los lotes con su orden y su cliente: la orden da el «para quién» del que hablan las etiquetas.</summary>
    public sealed record Lote(long Id, string Codigo, string Tipo, long ProductoId, string Producto, string Unidad,
        long? OrdenId, long? Numero, string Cliente, DateTime Fecha, DateTime? Vencimiento, double Cantidad, double Usado,
        string Proveedor, string Observacion)
    {
        /// <summary>Cuánto queda por usar (nunca negativo: si se usa de más, manda el stock).</summary>
        public double Saldo => Math.Max(0, Math.Round(Cantidad - Usado, 3));

        public bool EsInsumo => Tipo == Insumo;

        /// <summary>Días que le quedan para vencer (negativo: ya venció). Null si no tiene fecha.</summary>
        public int? DiasParaVencer => Vencimiento is { } v ? (int)Math.Floor((v.Date - DateTime.Today).TotalDays) : null;

        /// <summary>Si está retenido a mano (nadie lo usa hasta que se libere).</summary>
        public bool Retenido { get; init; }

        public string MotivoRetencion { get; init; } = "";

        public bool Vencido => Vencimiento is { } v && v.Date < DateTime.Today;
    }

    /// <summary>Un consumo: qué lote de insumo se le metió a un lote de producto y cuánto.</summary>
    public sealed record Consumo(long Id, long LoteInsumoId, string Codigo, string Insumo, double Cantidad,
        string Unidad, DateTime? Vencimiento);

    /// <summary>Un paso del rastreo (en cualquier sentido). <c>Nivel</c> indenta las líneas del árbol.</summary>
    public sealed record Paso(int Nivel, string Tipo, string Titulo, string Detalle, string Codigo);

    private const string SqlLote =
        @"SELECT l.id, l.codigo, l.tipo, l.producto_id, p.nombre AS producto, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                                            l.orden_id, o.numero, IFNULL(c.razon_social,'') AS cliente, l.fecha, l.vencimiento, l.cantidad, l.proveedor, l.observacion,
                                            IFNULL(l.retenido,0) AS retenido, IFNULL(l.motivo_retencion,'') AS motivo_retencion,
                                            (SELECT IFNULL(SUM(x.cantidad),0) FROM fabrica_lote_consumos x WHERE x.lote_insumo_id = l.id) AS usado
                                       FROM fabrica_lotes l JOIN productos p ON p.id = l.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                       LEFT JOIN produccion_ordenes o ON o.id = l.orden_id LEFT JOIN clientes c ON c.id = o.cliente_id";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Quantities are shown in Chilean format. For example, 1234.5 is written "1.234,5".
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// The yyyy-MM-dd text sorts in the same order as the dates. The SQL comparisons with &lt;,
    /// &lt;= and &gt;= on fecha and vencimiento rely on that.
    /// </summary>
    private static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Null, DBNull or unreadable text all give null. Callers that need a date fall back to today.
    /// </summary>
    private static DateTime? LeerF(object? v) => v == null || v is DBNull ? null
        : DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    /// <summary>
    /// With no logged-in user, usuario_id is stored as NULL rather than 0.
    /// </summary>
    private static long? Usuario() => Session.UserId > 0 ? Session.UserId : null;

    private static Lote Leer(Dictionary<string, object?> r) => new(
        Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["tipo"]) ?? Insumo,
        Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
        r["orden_id"] != null ? Convert.ToInt64(r["orden_id"]) : null, r["numero"] != null ? Convert.ToInt64(r["numero"]) : null,
        Convert.ToString(r["cliente"])?.Length > 0 ? Convert.ToString(r["cliente"])! : (r["orden_id"] == null ? "" : "Local (stock propio)"),
        LeerF(r["fecha"]) ?? DateTime.Today, LeerF(r["vencimiento"]), Convert.ToDouble(r["cantidad"]),
        Convert.ToDouble(r["usado"]), Convert.ToString(r["proveedor"]) ?? "", Convert.ToString(r["observacion"]) ?? "")
    {
        Retenido = Convert.ToInt64(r["retenido"]) == 1,
        MotivoRetencion = Convert.ToString(r["motivo_retencion"]) ?? ""
    };

    /// <summary>Los lotes en un rango (por su fecha), con sus clientes y cuánto se ha usado de cada insumo.</summary>
    public static List<Lote> Lotes(DateTime desde, DateTime hasta, string tipo = "", string buscar = "")
    {
        using var cn = Db.Open();
        // An empty search becomes "%%", which the query treats as "no filter" instead of running
        // the LIKEs.
        var b = "%" + (buscar ?? "").Trim().ToLowerInvariant() + "%";
        // Both ends of the range are inclusive by day. Results are capped at 1000, newest first.
        return Db.Query(cn, SqlLote + @" WHERE l.fecha >= $d AND l.fecha <= $h AND ($t = '' OR l.tipo = $t)
                                          AND ($b = '%%' OR lower(l.codigo) LIKE $b OR lower(p.nombre) LIKE $b OR lower(l.proveedor) LIKE $b)
                                        ORDER BY l.fecha DESC, l.id DESC LIMIT 1000",
            ("$d", F(desde)), ("$h", F(hasta)), ("$t", tipo ?? ""), ("$b", b)).Select(Leer).ToList();
    }

    /// <summary>El lote por su código (el que trae la etiqueta o la barra del lote).</summary>
    public static Lote? PorCodigo(string codigo)
    {
        using var cn = Db.Open();
        // The code is matched without regard to case, so a lowercase scan or entry still finds the
        // lot.
        var r = Db.Query(cn, SqlLote + " WHERE lower(l.codigo) = lower($c) LIMIT 1", ("$c", (codigo ?? "").Trim())).FirstOrDefault();
        return r == null ? null : Leer(r);
    }

    /// <summary>
    /// This takes the caller's connection so it can run in the middle of other queries without
    /// opening a new one.
    /// </summary>
    public static Lote? PorId(SqliteConnection cn, long id)
    {
        var r = Db.Query(cn, SqlLote + " WHERE l.id = $i", ("$i", id)).FirstOrDefault();
        return r == null ? null : Leer(r);
    }

    /// <summary>Código propio: I-AAMMDD-n / L-AAMMDD-n (correlativo por día). Se usa si no escriben el del proveedor/lote.</summary>
    public static string CodigoNuevo(SqliteConnection cn, string tipo, DateTime fecha)
    {
        var pre = (tipo == Producto ? "L" : "I") + "-" + fecha.ToString("yyMMdd", Inv) + "-";
        var mx = Db.Query(cn, "SELECT codigo FROM fabrica_lotes WHERE codigo LIKE $p", ("$p", pre + "%"))
            .Select(r =>
            {
                var c = Convert.ToString(r["codigo"]) ?? "";
                // A suffix that is not a whole number counts as 0, so hand-typed codes sharing the
                // prefix never push the sequence. For example, with I-250101-7 and I-250101-ABC
                // stored, the next code is I-250101-8.
                return int.TryParse(c[pre.Length..], out var n) ? n : 0;
            }).DefaultIfEmpty(0).Max();
        return pre + (mx + 1);
    }

    /// <summary>Guarda un lote (alta o edición). <see langword="null"/> <paramref name="id"/> = nuevo. El código se normaliza
    /// a mayúsculas y debe ser único. Devuelve el id o un mensaje de error.</summary>
    public static (long id, string? error) GuardarLote(long? id, string tipo, long productoId, long? ordenId, string codigo,
        DateTime fecha, DateTime? vencimiento, double cantidad, string proveedor, string observacion)
    {
        // Any type other than PRODUCTO is stored as INSUMO, so the column only ever holds the two
        // constants.
        tipo = tipo == Producto ? Producto : Insumo;
        if (productoId <= 0) return (0, "Elige el producto.");
        if (cantidad <= 0) return (0, "La cantidad debe ser mayor a 0.");
        // The expiry check compares only dates, so expiring on the same day as the lot is allowed.
        if (vencimiento is { } venc && venc.Date < fecha.Date) return (0, "El vencimiento no puede ser anterior a la fecha del lote.");
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        if (codigo.Length > 40) return (0, "El código del lote es muy largo (máximo 40).");
        // ASCII imprimible (32..126): el Code128 del PDF no tiene cómo codificar tildes ni ñ,
        // y un código que no se puede codificar es un lote que en bodega no se identifica.
        if (codigo.Length > 0 && codigo.Any(ch => ch < 32 || ch > 126))
            return (0, "El código solo puede tener letras sin tilde, números y guiones (para el código de barras).");

        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId)) == 0)
            return (0, "Ese producto no existe.");
        if (ordenId is { } o && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE id = $o", ("$o", o)) == 0)
            return (0, "Esa orden no existe.");
        // The code is generated only after validation, and with the same connection that runs the
        // uniqueness check below.
        if (codigo.Length == 0) codigo = CodigoNuevo(cn, tipo, fecha);
        // A new lot passes 0 as the id, so every stored lot counts against the code. An edited lot
        // is only checked against the others. The lower() on both sides makes "ab-1" clash with
        // "AB-1".
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_lotes WHERE lower(codigo) = lower($c) AND id <> $i",
            ("$c", codigo), ("$i", id ?? 0)) > 0) return (0, "Ya existe el lote «" + codigo + "».");

        if (id != null && id > 0)
        {
            // No se puede bajar la cantidad por debajo de lo ya consumido (el saldo sería negativo y el rastreo mentiría).
            var yaUsado = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad),0) FROM fabrica_lote_consumos WHERE lote_insumo_id = $i", ("$i", id));
            // The 1e-9 slack keeps a quantity equal to what was consumed from being rejected by
            // floating-point noise.
            if (cantidad + 1e-9 < yaUsado) return (0, "Ya se usaron " + yaUsado.ToString("#,##0.###", Cl) + " de este lote: la cantidad no puede ser menor.");
            Db.Execute(cn, @"UPDATE fabrica_lotes SET codigo = $c, tipo = $t, producto_id = $p, orden_id = $o, fecha = $f, vencimiento = $v, cantidad = $q,
                                    proveedor = $pr, observacion = $ob, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$c", codigo), ("$t", tipo), ("$p", productoId), ("$o", ordenId), ("$f", F(fecha)), ("$v", vencimiento == null ? null : F(vencimiento.Value)),
                ("$q", Math.Round(cantidad, 3)), ("$pr", (proveedor ?? "").Trim()), ("$ob", (observacion ?? "").Trim()), ("$i", id));
            return (id.Value, null);
        }
        Db.Execute(cn, @"INSERT INTO fabrica_lotes (codigo, tipo, producto_id, orden_id, fecha, vencimiento, cantidad, proveedor, observacion, usuario_id)
                         VALUES ($c, $t, $p, $o, $f, $v, $q, $pr, $ob, $u)",
            ("$c", codigo), ("$t", tipo), ("$p", productoId), ("$o", ordenId), ("$f", F(fecha)), ("$v", vencimiento == null ? null : F(vencimiento.Value)),
            ("$q", Math.Round(cantidad, 3)), ("$pr", (proveedor ?? "").Trim()), ("$ob", (observacion ?? "").Trim()), ("$u", Usuario()));
        // This must come right after the INSERT on this same connection, or it returns another
        // row's id.
        var nuevo = Db.LastInsertId(cn);
        // Conexión automática lote ↔ PCC↔orden: un lote de PRODUCTO que se liga a una orden se retiene
        // solo si esa orden tiene un PCC desviado sin cerrar (aunque la desviación se haya hecho antes
        // de crear el lote, que es el caso típico: no había ni orden ni lote todavía). Con un insumo no
        // hay conexión aquí.
        if (tipo == Producto && ordenId is { } orden)
            if (HaccpService.DesviacionAbiertaDe(cn, orden) is { } motivoDesv)
                Db.Execute(cn, "UPDATE fabrica_lotes SET retenido = 1, motivo_retencion = $m WHERE id = $i",
                    ("$m", "Desviación de PCC: " + motivoDesv), ("$i", nuevo));
        return (nuevo, null);
    }

    /// <summary>No se borra un lote de insumo que ya se usó en producción (se perdería el rastreo).</summary>
    public static string? EliminarLote(long id)
    {
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_lote_consumos WHERE lote_insumo_id = $i", ("$i", id)) > 0)
            return "Este lote de insumo ya se usó en lotes de producto: no se elimina (se perdería el rastreo).";
        // Ni uno con inspección de recepción: es parte de la historia del proveedor.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_recepciones WHERE lote_id = $i AND IFNULL(borrado,0) = 0", ("$i", id)) > 0)
            return "Este lote tiene su inspección de recepción: no se elimina (es parte de la historia del proveedor).";
        // Ni uno con reclamo de cliente: si se borra, se pierde el rastreo de ese reclamo.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_reclamos WHERE lote_id = $i AND IFNULL(borrado,0) = 0", ("$i", id)) > 0)
            return "Este lote tiene un reclamo de cliente: no se elimina (se perdería el rastreo del reclamo).";
        // Ni un simulacro de retiro del lote: es el registro del plan de retiro (quién se llamó, en cuánto se recuperó);
        // si se borra, se pierde la prueba precisamente cuando hay que demostrar que el plan funciona.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_retiros WHERE lote_id = $i AND IFNULL(borrado,0) = 0", ("$i", id)) > 0)
            return "Este lote tiene un simulacro de retiro: no se elimina (es parte del registro de inocuidad).";
        // Si es un lote de producto, se van con él sus consumos.
        using var tx = cn.BeginTransaction();
        // Consumptions are deleted first, inside the transaction, so a product lot never
        // disappears while its consumptions remain. The checks above already ensure no product
        // uses this lot as an insumo.
        Db.Execute(cn, "DELETE FROM fabrica_lote_consumos WHERE lote_producto_id = $i", ("$i", id));
        Db.Execute(cn, "DELETE FROM fabrica_lotes WHERE id = $i", ("$i", id));
        tx.Commit();
        return null;
    }

    // -----------------------------------------------------------------------
    // Consumos (qué insumo se le metió a cada lote de producto)
    // -----------------------------------------------------------------------

    public static List<Consumo> ConsumosDe(long loteProductoId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT x.id, x.lote_insumo_id, l.codigo, p.nombre, x.cantidad, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, l.vencimiento
                                FROM fabrica_lote_consumos x JOIN fabrica_lotes l ON l.id = x.lote_insumo_id JOIN productos p ON p.id = l.producto_id
                                LEFT JOIN unidades u ON u.id = p.unidad_id WHERE x.lote_producto_id = $l ORDER BY p.nombre",
            ("$l", loteProductoId)).Select(r => new Consumo(Convert.ToInt64(r["id"]), Convert.ToInt64(r["lote_insumo_id"]),
            Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["cantidad"]),
            Convert.ToString(r["unidad"]) ?? "", LeerF(r["vencimiento"]))).ToList();
    }

    /// <summary>Agrega un consumo. No deja usar más de lo que le queda al lote de insumo (descontando lo ya anotado).</summary>
    public static string? AgregarConsumo(long loteProductoId, long loteInsumoId, double cantidad)
    {
        if (cantidad <= 0) return "Indica cuánto se usó (más de 0).";
        using var cn = Db.Open();
        var lp = PorId(cn, loteProductoId);
        var li = PorId(cn, loteInsumoId);
        if (lp == null || lp.Tipo != Producto) return "Guarda primero el lote de producto.";
        if (li == null || li.Tipo != Insumo) return "Elige un lote de insumo.";
        // This slack is wider than the one used when editing a lot, so a consumption matching the
        // displayed saldo (rounded to 3 decimals) is still accepted.
        if (cantidad > li.Saldo + 1e-6) return $"Al lote {li.Codigo} le quedan {li.Saldo.ToString("#,##0.###", Cl)} {li.Unidad}.";
        Db.Execute(cn, "INSERT INTO fabrica_lote_consumos (lote_producto_id, lote_insumo_id, cantidad) VALUES ($p, $i, $c)",
            ("$p", loteProductoId), ("$i", loteInsumoId), ("$c", Math.Round(cantidad, 3)));
        return null;
    }

    public static void QuitarConsumo(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "DELETE FROM fabrica_lote_consumos WHERE id = $i", ("$i", id));
    }

    /// <summary>
    /// Sugerencia de consumos para una orden: por cada insumo de la receta (ajustada a lo que se pidió o se hizo),
    /// los lotes de insumo que quedan, el que VENCE ANTES primero. Solo informa: el operario marca qué y cuánto usó.
    /// </summary>
    public static List<Sugerencia> SugerirConsumos(long ordenId)
    {
        using var cn = Db.Open();
        var estado = Db.Scalar<string>(cn, "SELECT estado FROM produccion_ordenes WHERE id = $o", ("$o", ordenId));
        var salida = Db.Query(cn, "SELECT producto_id, cantidad_pedida, cantidad_producida FROM produccion_ordenes_detalle WHERE orden_id = $o", ("$o", ordenId))
            .Select(r => (productoId: Convert.ToInt64(r["producto_id"]),
                cant: estado == "TERMINADO" ? Convert.ToDouble(r["cantidad_producida"]) : Convert.ToDouble(r["cantidad_pedida"])))
            .ToList();
        var necesidades = ProduccionService.InsumosPara(cn, salida, Session.SucursalId, out _);

        var res = new List<Sugerencia>();
        foreach (var n in necesidades)
        {
            // Por vencimiento (nulos al final); a igual fecha, el que se recibió antes.
            var lotes = Db.Query(cn, SqlLote + " WHERE l.tipo = 'INSUMO' AND l.producto_id = $p ORDER BY l.vencimiento IS NULL, l.vencimiento, l.fecha",
                ("$p", n.InsumoId)).Select(Leer).Where(l => l.Saldo > 0).ToList();
            res.Add(new Sugerencia(n.InsumoId, n.Nombre, n.Unidad, Math.Round(n.Necesario, 3), lotes));
        }
        return res;
    }

    public sealed record Sugerencia(long InsumoId, string Insumo, string Unidad, double Necesario, IReadOnlyList<Lote> Disponibles);

    // -----------------------------------------------------------------------
    // Rastreo (los dos sentidos)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Lo que salió o entró de un lote. Desde un lote de producto: qué insumos lleva + por cada proveedor los que trajo.
    /// Desde un lote de insumo: qué lotes de producto lo usaron.
    /// </summary>
    public static List<Paso> Rastrear(string codigo)
    {
        var res = new List<Paso>();
        using var cn = Db.Open();
        var raiz = Db.Query(cn, SqlLote + " WHERE lower(l.codigo) = lower($c) LIMIT 1", ("$c", (codigo ?? "").Trim())).FirstOrDefault();
        if (raiz == null) return res;
        var lote = Leer(raiz);
        res.Add(new Paso(0, lote.Tipo, "Lote " + lote.Codigo + " · " + lote.Producto, Resumen(lote), lote.Codigo));

        if (lote.EsInsumo)
        {
            // ¿De dónde vino? (proveedor)
            if (lote.Proveedor.Length > 0)
                res.Add(new Paso(-1, "PROVEEDOR", "Proveedor: " + lote.Proveedor, $"Recibido el {lote.Fecha:dd-MM-yyyy}", ""));
            // ¿En qué lotes de producto se usó?
            foreach (var x in Db.Query(cn, "SELECT lote_producto_id, cantidad FROM fabrica_lote_consumos WHERE lote_insumo_id = $i", ("$i", lote.Id)))
            {
                var destino = PorId(cn, Convert.ToInt64(x["lote_producto_id"]));
                if (destino == null) continue;
                res.Add(new Paso(1, Producto, "Se usó en el lote " + destino.Codigo + " · " + destino.Producto,
                    $"usó {Convert.ToDouble(x["cantidad"]).ToString("#,##0.###", Cl)} {lote.Unidad} · lote de {Resumen(destino)}", destino.Codigo));
                // This goes one level below the product lot, so the order and its delivery hang
                // under the lot that used the insumo.
                AgregarDestino(cn, destino, res, 2);
            }
        }
        else
        {
            // De dónde salieron los insumos de este producto.
            foreach (var con in ConsumosDe(lote.Id))
            {
                var li = PorId(cn, con.LoteInsumoId);
                // The supplier comes from a second lookup of the insumo lot. If that lot no longer
                // exists, the line is still shown without a supplier.
                res.Add(new Paso(-1, Insumo, "Lleva el lote " + con.Codigo + " · " + con.Insumo,
                    $"{con.Cantidad.ToString("#,##0.###", Cl)} {con.Unidad}" + (li is { Proveedor.Length: > 0 } ? " · proveedor " + li.Proveedor : "") +
                    (con.Vencimiento is { } v ? $" · vence {v:dd-MM-yyyy}" : ""), con.Codigo));
            }
            // A quién se despachó.
            AgregarDestino(cn, lote, res, 1);
        }
        return res;
    }

    /// <summary>Agrega la orden de entrega y la venta del lote (el «para quién el lote»).</summary>
    private static void AgregarDestino(SqliteConnection cn, Lote lp, List<Paso> res, int nivel)
    {
        // A lot without an order has no destination to show, so it adds no steps.
        if (lp.OrdenId is not { } orden) return;
        var o = Db.Query(cn, @"SELECT o.numero, o.estado, IFNULL(o.entregada_en,'') AS entregada, IFNULL(o.recibido_por,'') AS recibio, o.venta_id,
                                      IFNULL(c.razon_social,'') AS cliente, IFNULL(c.rut,'') AS rut
                                 FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id WHERE o.id = $o",
            ("$o", orden)).FirstOrDefault();
        if (o == null) return;
        var cliente = Convert.ToString(o["cliente"]);
        // The same "Local (stock propio)" rule as Leer: an order with no client is own stock.
        var quien = cliente is { Length: > 0 } ? cliente : "Local (stock propio)";
        res.Add(new Paso(nivel, "ORDEN", $"Orden N° {o["numero"]} · {quien}", "Estado: " + Convert.ToString(o["estado"])?.ToLowerInvariant(), ""));
        if (Convert.ToString(o["entregada"]) is { Length: > 0 } e)
            res.Add(new Paso(nivel + 1, "ENTREGA", "Entregada a " + quien,
                $"El {LeerF(e):dd-MM-yyyy HH:mm}" + (Convert.ToString(o["recibio"]) is { Length: > 0 } rc ? " · recibió " + rc : ""), ""));
        // A null venta_id means the order was not invoiced, and no VENTA line is added.
        if (o["venta_id"] != null)
        {
            var v = Db.Query(cn, "SELECT tipo_documento, folio, fecha FROM ventas WHERE id = $v", ("$v", o["venta_id"])).FirstOrDefault();
            if (v != null) res.Add(new Paso(nivel + 1, "VENTA", $"Facturada: {v["tipo_documento"]} N° {v["folio"]}", $"El {LeerF(v["fecha"]):dd-MM-yyyy}", ""));
        }
    }

    private static string Resumen(Lote l) => $"{l.Cantidad.ToString("#,##0.###", Cl)} {l.Unidad} · {l.Fecha:dd-MM-yyyy}"
        + (l.Vencimiento is { } v ? $" · vence {v:dd-MM-yyyy}" : "")
        + (l.EsInsumo ? $" · saldo {l.Saldo.ToString("#,##0.###", Cl)}" : "")
        + (l.Numero is { } n ? $" · orden N° {n}" : "");

    public static List<Lote> Retenidos(DateTime? hoy = null)
    {
        using var cn = Db.Open();
        // "Retained" here also includes anything already expired, even if it was never held by
        // hand. Insumo lots used up in full are left out. Product lots always stay.
        return Db.Query(cn, SqlLote + @" WHERE IFNULL(l.retenido,0) = 1 OR (l.vencimiento IS NOT NULL AND l.vencimiento < $h) ORDER BY l.codigo",
            ("$h", F((hoy ?? DateTime.Today).Date))).Select(Leer).Where(l => !l.EsInsumo || l.Saldo > 0).ToList();
    }

    // -----------------------------------------------------------------------
    // Retención de lote + Vencimientos próximos
    // -----------------------------------------------------------------------

    /// <summary>Retiene un lote a mano (producto terminado en espera de protocolo), con su motivo y la fecha.</summary>
    public static string? Retener(long loteId, string motivo)
    {
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 3) return "Escribe por qué se retiene el lote (por ejemplo: «esperando análisis»).";
        using var cn = Db.Open();
        var n = Db.Execute(cn, "UPDATE fabrica_lotes SET retenido = 1, motivo_retencion = $m, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$m", motivo), ("$i", loteId));
        // Retaining again overwrites the previous reason. Zero rows affected only happens when the
        // id does not exist.
        return n == 0 ? "El lote ya no existe." : null;
    }

    /// <summary>Libera un lote retenido (cuando ya pasó el protocolo). No graba nada si no estaba retenido.</summary>
    public static string? Liberar(long loteId)
    {
        using var cn = Db.Open();
        var n = Db.Execute(cn, "UPDATE fabrica_lotes SET retenido = 0, updated_at = datetime('now','localtime') WHERE id = $i AND IFNULL(retenido,0) = 1",
            ("$i", loteId));
        // The retention reason is kept after release. Only the flag goes back to 0.
        return n == 0 ? "Ese lote no estaba retenido." : null;
    }

    /// <summary>Lotes que vencen en los próximos <paramref name="dias"/> días o ya vencieron (vencidos y por vencer primero),
    /// solo los que todavía tienen algo por usar — el insumo que ya se consumió entero en producción no es un riesgo.</summary>
    public static List<Lote> Vencimientos(int dias)
    {
        using var cn = Db.Open();
        return Db.Query(cn, SqlLote + @" WHERE l.vencimiento IS NOT NULL AND l.vencimiento <= $h ORDER BY l.vencimiento, l.codigo",
            ("$h", F(DateTime.Today.AddDays(Math.Max(0, dias))))).Select(Leer)
            .Where(l => !l.EsInsumo || l.Saldo > 0).ToList();
    }

    /// <summary>
    /// Etiqueta con los datos del lote y el CÓDIGO DE BARRAS (Code 128) que vas pegando en
    /// cada bandeja — lo que le mostrás al cliente cuando llama y lo que lees a la entrada para atrás.
    /// Devuelve la ruta del PDF (o null si el lote no existe). Sin diálogo: lo abre el llamador.
    /// </summary>
    public static string? Etiqueta(long loteId, string carpeta)
    {
        using var cn = Db.Open();
        var lote = PorId(cn, loteId);
        if (lote == null) return null;
        var nombre = Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";

        // Una página con cuatro etiquetas (se imprime en hoja de etiquetas o se recorta sobrando).
        var pdf = new Pdf();
        for (int i = 0; i < 4; i++)
        {
            // Two columns 285 pt apart and two rows 190 pt apart. For example, label i = 3 sits at
            // x = 321, y = 230.
            double x = 36 + (i % 2) * 285, y = 40 + (i / 2) * 190; // 2 por fila, 2 filas
            pdf.Rect(x, y, 270, 170, "#FFFFFF", "#9AA0A6", 0.8, 8, 8, 8, 8);
            pdf.Texto(x + 12, y + 10, nombre, 9, false, "#5A6A80");
            // El producto en negrita arriba y, si el nombre es largo, en dos renglones: es lo que
            // se lee a distancia y manda en cada bandeja de congelado.
            var renglonesNombre = pdf.Envolver(lote.Producto, 246, 13, true);
            double yProd = y + 26;
            // At most two lines of the name are drawn. Anything longer is cut off so it does not
            // run into the barcode.
            foreach (var l in renglonesNombre.Take(2)) { pdf.Texto(x + 12, yProd, l, 13, true); yProd += 16; }
            pdf.Texto(x + 12, yProd + 2, "Lote " + lote.Codigo, 12, true, "#164F9F");
            pdf.Texto(x + 12, yProd + 18, $"{(lote.EsInsumo ? "Recibido" : "Elaborado")}: {lote.Fecha:dd-MM-yyyy}"
                + (lote.Vencimiento is { } v ? $"   Vence: {v:dd-MM-yyyy}" : ""), 9.5);
            // The barcode has a fixed height within the label, whatever the name takes up. The
            // code was limited to printable ASCII when the lot was saved, which is what Code 128
            // can encode.
            Code128.Dibujar(pdf, lote.Codigo, x + 12, y + 118, 246, 38);
        }

        // Creating a folder that already exists does nothing. The PDF is overwritten if a label
        // for the same code was already there.
        Directory.CreateDirectory(carpeta);
        var ruta = Path.Combine(carpeta, "Etiqueta lote "
            + string.Concat(lote.Codigo.Select(ch => ch == '\\' || Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)) + ".pdf");
        pdf.Guardar(ruta);
        return ruta;
    }
}
