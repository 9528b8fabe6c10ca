using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>
/// Producción: recetas (insumos, rinde, costo), órdenes de producción (PENDIENTE → TERMINADO →
/// entregada → facturada, o ANULADO), pedidos habituales por cliente (produccion_programa), el plan
/// del día, precios por cliente y la factura de lo entregado.
///
/// Al terminar una orden entra lo producido y salen los insumos según la receta, aunque el stock
/// quede negativo (los faltantes son solo un aviso); anularla deja el stock exactamente como estaba.
/// Cada cambio de una orden sube su versión (el código de control, p. ej. OP12-v3).
/// Las órdenes del local (stock propio) no tienen cliente: cliente_id NULL; quien llama usa 0 o -1.
/// </summary>
public static class ProduccionService
{
    public const string Local = "Local (stock propio)";
    private const string Generada = "Generada desde los pedidos habituales";
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Un producto con su precio de lista y el especial de un cliente (null = sin especial).</summary>
    public sealed record FilaPrecioCliente(long ProductoId, string Codigo, string Nombre, string Unidad,
        bool Exento, double PrecioLista, double? PrecioCliente);

    // ═════════════════════════════════════════════════════════════ ayudas

    private static string S(object? v) => Convert.ToString(v, Inv) ?? "";
    private static double D(object? v) => v is null ? 0 : Convert.ToDouble(v, Inv);
    private static string Num(double v) => v.ToString("0.###", Cl);
    private static string Hoy() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>La tasa de IVA de la empresa como fracción (19 → 0,19); sin tasa, 0,19.</summary>
    private static double Iva(SqliteConnection cn)
    {
        double iva = Db.Scalar<double>(cn, "SELECT IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19)");
        if (iva > 1) iva /= 100.0;
        return iva > 0 ? iva : 0.19;
    }

    private static string NombreProducto(SqliteConnection cn, long productoId)
        => Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "";

    private const string SqlUnidad = "COALESCE(NULLIF(u.abreviatura,''), u.nombre, '')";

    // ═════════════════════════════════════════════════════════════ horas

    /// <summary>
    /// La hora escrita como HH:mm («7» → 07:00, «7.30» o «730» → 07:30); vacía queda vacía (sin hora).
    /// null si no se entiende como hora.
    /// </summary>
    public static string? NormalizarHora(string? texto)
    {
        var t = (texto ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return "";
        var m = Regex.Match(t, @"^(\d{1,2})(?:\s*[:.,h]\s*(\d{1,2})|(\d{2}))?\s*(?:h|hrs?|horas?)?$");
        if (!m.Success) return null;
        int h = int.Parse(m.Groups[1].Value, Inv);
        var min = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : "0";
        int mi = int.Parse(min, Inv);
        if (h > 23 || mi > 59) return null;
        return $"{h:00}:{mi:00}";
    }

    public static string ErrorHora(string? texto)
        => $"«{(texto ?? "").Trim()}» no es una hora: escríbela como 7, 7:30 o 19:00 (o déjala en blanco).";

    /// <summary>La hora para leer en un mensaje: HH:mm, o «sin hora».</summary>
    public static string TextoHora(string? hora)
    {
        var h = NormalizarHora(hora) ?? (hora ?? "").Trim();
        return h.Length == 0 ? "sin hora" : h;
    }

    /// <summary>Clave para ordenar por hora (texto ordinal): HH:mm; sin hora va al final.</summary>
    public static string ClaveHora(string? hora)
    {
        var h = NormalizarHora(hora) ?? (hora ?? "").Trim();
        return h.Length == 0 ? "99:99" : h;
    }

    // ═════════════════════════════════════════════════════════════ etapa y código

    /// <summary>La etapa de una orden: PENDIENTE, TERMINADA, ENTREGADA, FACTURADA o ANULADA.</summary>
    public static string Etapa(string estado, bool entregada, bool facturada)
        => estado == "ANULADO" ? "ANULADA"
         : facturada ? "FACTURADA"
         : estado == "PENDIENTE" ? "PENDIENTE"
         : entregada ? "ENTREGADA"
         : "TERMINADA";

    /// <summary>El código de control impreso en la hoja, el comprobante y el ticket (OP12-v3).</summary>
    public static string CodigoControl(long numero, long version) => $"OP{numero}-v{Math.Max(1, version)}";

    public static string CodigoControl(SqliteConnection cn, long ordenId)
    {
        var o = Db.Query(cn, "SELECT numero, IFNULL(version,1) AS version FROM produccion_ordenes WHERE id = $o", ("$o", ordenId)).FirstOrDefault();
        return o is null ? "" : CodigoControl(Convert.ToInt64(o["numero"]), Convert.ToInt64(o["version"]));
    }

    // ═════════════════════════════════════════════════════════════ recetas y costos

    /// <summary>La receta activa del producto (la más nueva), o null.</summary>
    public static long? RecetaActiva(SqliteConnection cn, long productoId)
    {
        var id = Db.Scalar<long>(cn, @"SELECT id FROM produccion_recetas WHERE producto_id = $p AND activo = 1 AND IFNULL(borrado,0) = 0
                                        ORDER BY id DESC LIMIT 1", ("$p", productoId));
        return id > 0 ? id : null;
    }

    /// <summary>Cuántas unidades del producto salen de una receta (1 si no se dijo).</summary>
    public static double Rinde(SqliteConnection cn, long recetaId)
    {
        var r = Db.Scalar<double>(cn, "SELECT IFNULL(rinde,1) FROM produccion_recetas WHERE id = $r", ("$r", recetaId));
        return r > 0 ? r : 1;
    }

    /// <summary>El costo neto (sin IVA) de una unidad del producto según su ficha.</summary>
    public static double CostoNeto(SqliteConnection cn, long productoId)
        => Db.Scalar<double>(cn, "SELECT IFNULL((SELECT costo FROM productos WHERE id = $p), 0)", ("$p", productoId));

    /// <summary>Los insumos de una receta, en su orden. CantidadReceta va en UnidadReceta (como se
    /// escribió); Cantidad, pasada a la unidad del insumo (la del stock y del costo).</summary>
    public static List<InsumoReceta> Insumos(SqliteConnection cn, long recetaId)
        => Db.Query(cn, $@"SELECT d.insumo_id, IFNULL(d.cantidad,0) AS cantidad, IFNULL(d.unidad,'') AS unidad_receta, IFNULL(d.explotar,0) AS explotar,
                                  IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre, IFNULL(p.costo,0) AS costo,
                                  IFNULL(p.manejainventario,1) AS mi, {SqlUnidad} AS unidad
                             FROM produccion_recetas_detalle d
                             JOIN productos p ON p.id = d.insumo_id
                             LEFT JOIN unidades u ON u.id = p.unidad_id
                            WHERE d.receta_id = $r ORDER BY d.id", ("$r", recetaId))
            .Select(r =>
            {
                var unidad = S(r["unidad"]);
                var unidadReceta = S(r["unidad_receta"]).Trim();
                if (unidadReceta.Length == 0) unidadReceta = unidad;
                var cant = D(r["cantidad"]);
                return new InsumoReceta
                {
                    InsumoId = Convert.ToInt64(r["insumo_id"]), Codigo = S(r["codigo"]), Nombre = S(r["nombre"]),
                    Unidad = unidad, UnidadReceta = unidadReceta,
                    CantidadReceta = cant, Cantidad = cant * UnidadesReceta.Factor(unidadReceta, unidad),
                    CostoUnit = D(r["costo"]), Explotar = Convert.ToInt64(r["explotar"]) == 1,
                    ControlaStock = Convert.ToInt64(r["mi"]) == 1,
                };
            }).ToList();

    /// <summary>
    /// Lo que cuesta hacer una unidad con la receta: la suma de sus insumos (un insumo que tiene
    /// receta propia se valora por ella) dividida por el rinde, menos el crédito de sus subproductos.
    /// </summary>
    public static double CostoUnidad(SqliteConnection cn, long recetaId)
        => CostoUnidad(cn, recetaId, new HashSet<long>());

    private static double CostoUnidad(SqliteConnection cn, long recetaId, HashSet<long> camino)
    {
        if (!camino.Add(recetaId) || camino.Count > 8) return 0;
        double total = 0;
        foreach (var i in Insumos(cn, recetaId)) total += i.Cantidad * CostoInsumo(cn, i, camino);
        camino.Remove(recetaId);
        return Math.Round(total / Rinde(cn, recetaId) - RecetaIndustriaService.Credito(cn, recetaId), 4);
    }

    /// <summary>El costo de una unidad de un insumo: por su receta si tiene una (y da costo), si no su ficha.</summary>
    private static double CostoInsumo(SqliteConnection cn, InsumoReceta i, HashSet<long> camino)
    {
        if (RecetaActiva(cn, i.InsumoId) is long sub)
        {
            var c = CostoUnidad(cn, sub, camino);
            if (c > 0) return c;
        }
        return i.CostoUnit;
    }

    /// <summary>Costo, precio de venta (con IVA) y precio neto de una unidad del producto.</summary>
    public static EconomiaReceta Economia(SqliteConnection cn, long productoId, double costoUnidad)
    {
        var p = Db.Query(cn, "SELECT IFNULL(precio_venta,0) AS pv, IFNULL(iva_exento,0) AS ex FROM productos WHERE id = $p",
            ("$p", productoId)).FirstOrDefault();
        double pv = p is null ? 0 : D(p["pv"]);
        bool exento = p is not null && Convert.ToInt64(p["ex"]) == 1;
        return new EconomiaReceta(Math.Round(costoUnidad, 4), pv, Math.Round(exento ? pv : pv / (1 + Iva(cn)), 4));
    }

    /// <summary>Si la receta del insumo (o la de algo dentro de ella) lleva al producto: una receta
    /// circular. Un producto se usa a sí mismo.</summary>
    public static bool UsaAlProducto(SqliteConnection cn, long insumoId, long productoId, HashSet<long>? visto = null)
    {
        if (insumoId == productoId) return true;
        visto ??= new HashSet<long>();
        if (!visto.Add(insumoId)) return false;
        if (RecetaActiva(cn, insumoId) is not long receta) return false;
        return Insumos(cn, receta).Any(i => UsaAlProducto(cn, i.InsumoId, productoId, visto));
    }

    /// <summary>El árbol de la receta del producto por una unidad: nivel 0 sus insumos; los que se
    /// fabrican con su receta (marcados para fabricar) abren debajo los suyos.</summary>
    public static List<NodoReceta> Arbol(SqliteConnection cn, long productoId)
    {
        var nodos = new List<NodoReceta>();
        void Abrir(long prod, double porUnidad, int nivel, HashSet<long> camino)
        {
            if (RecetaActiva(cn, prod) is not long receta || nivel > 7 || !camino.Add(prod)) return;
            double rinde = Rinde(cn, receta);
            foreach (var i in Insumos(cn, receta))
            {
                var sub = RecetaActiva(cn, i.InsumoId);
                double cant = i.Cantidad * porUnidad / rinde;
                nodos.Add(new NodoReceta(nivel, i.InsumoId, i.Nombre, Math.Round(cant, 6), i.Unidad,
                    CostoInsumo(cn, i, new HashSet<long>()), sub is not null, sub is not null && i.Explotar));
                if (sub is not null && i.Explotar) Abrir(i.InsumoId, cant, nivel + 1, camino);
            }
            camino.Remove(prod);
        }
        Abrir(productoId, 1, 0, new HashSet<long>());
        return nodos;
    }

    /// <summary>
    /// Lo que hay que sacar de bodega para producir esas cantidades: sus recetas multiplicadas y
    /// sumadas por insumo, abriendo los semielaborados marcados para fabricar. <paramref name="conReceta"/>
    /// devuelve los productos que tenían receta activa. El stock es el de la sucursal.
    /// </summary>
    public static List<NecesidadInsumo> InsumosPara(SqliteConnection cn, IEnumerable<(long ProductoId, double Cantidad)> items,
        long sucursalId, out HashSet<long> conReceta)
    {
        conReceta = new HashSet<long>();
        var total = new Dictionary<long, (InsumoReceta I, double Cant)>();
        foreach (var (productoId, cantidad) in items)
        {
            if (cantidad <= 0 || RecetaActiva(cn, productoId) is null) continue;
            conReceta.Add(productoId);
            Explotar(cn, productoId, cantidad, total, new HashSet<long>());
        }
        return total.Values.Select(x => new NecesidadInsumo
        {
            InsumoId = x.I.InsumoId, Codigo = x.I.Codigo, Nombre = x.I.Nombre, Unidad = x.I.Unidad,
            ControlaStock = x.I.ControlaStock, Necesario = Math.Round(x.Cant, 4),
            Stock = InvComun.StockEn(cn, x.I.InsumoId, sucursalId),
        }).OrderBy(n => n.Nombre, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>Suma en <paramref name="total"/> los insumos (unidad del stock) que lleva producir
    /// esa cantidad del producto según su receta activa.</summary>
    private static void Explotar(SqliteConnection cn, long productoId, double cantidad,
        Dictionary<long, (InsumoReceta I, double Cant)> total, HashSet<long> camino)
    {
        if (RecetaActiva(cn, productoId) is not long receta || !camino.Add(productoId) || camino.Count > 8) return;
        double rinde = Rinde(cn, receta);
        foreach (var i in Insumos(cn, receta))
        {
            double cant = i.Cantidad * cantidad / rinde;
            // Un semielaborado marcado para fabricar se hace en la misma orden: salen sus insumos.
            if (i.Explotar && RecetaActiva(cn, i.InsumoId) is not null && !camino.Contains(i.InsumoId))
            {
                Explotar(cn, i.InsumoId, cant, total, camino);
                continue;
            }
            total[i.InsumoId] = total.TryGetValue(i.InsumoId, out var x) ? (x.I, x.Cant + cant) : (i, cant);
        }
        camino.Remove(productoId);
    }

    /// <summary>
    /// Guarda una receta (nueva si <paramref name="recetaId"/> es null): sus insumos (id, cantidad,
    /// unidad de la receta), rinde, los insumos que se fabrican con su propia receta y, si se dan, sus
    /// subproductos. Con <paramref name="motivo"/> el cambio queda como versión de la receta.
    /// </summary>
    public static (long Id, string? Error) GuardarReceta(long? recetaId, long productoId, string? notas, bool activo,
        IReadOnlyList<(long InsumoId, double Cantidad, string? Unidad)> insumos, double rinde = 1,
        IReadOnlyList<long>? explotar = null, IReadOnlyList<(long Id, double Cantidad)>? subproductos = null,
        string? motivo = null)
    {
        if (productoId <= 0) return (0, "Elige el producto elaborado.");
        if (insumos.Count == 0) return (0, "La receta necesita al menos un insumo.");
        if (insumos.Any(i => !(i.Cantidad > 0))) return (0, "Cada insumo necesita una cantidad mayor a 0.");
        if (!(rinde > 0)) return (0, "Indica cuánto rinde la receta (mayor a 0).");
        if (subproductos != null &&
            RecetaIndustriaService.ValidarSubproductos(productoId, subproductos, insumos.Select(i => i.InsumoId).ToList()) is { } malSub)
            return (0, malSub);
        try
        {
            using var cn = Db.Open();
            foreach (var i in insumos)
                if (UsaAlProducto(cn, i.InsumoId, productoId))
                    return (0, i.InsumoId == productoId
                        ? "Un producto no puede ser insumo de su propia receta."
                        : $"«{NombreProducto(cn, i.InsumoId)}» ya lleva este producto en su receta: sería una receta circular.");
            if (recetaId is null && activo && RecetaActiva(cn, productoId) is not null)
                return (0, $"«{NombreProducto(cn, productoId)}» ya tiene una receta activa: edítala (o desactívala antes).");

            using var tx = cn.BeginTransaction();
            long id;
            if (recetaId is long existente)
            {
                if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_recetas WHERE id = $r", ("$r", existente)) == 0)
                    return (0, "Esa receta ya no existe.");
                // La primera versión guarda cómo estaba antes de este cambio.
                if (motivo != null) RecetaIndustriaService.AsegurarInicial(cn, existente);
                Db.Execute(cn, "UPDATE produccion_recetas SET producto_id = $p, activo = $a, notas = $n, rinde = $ri WHERE id = $r",
                    ("$p", productoId), ("$a", activo ? 1 : 0), ("$n", (notas ?? "").Trim()), ("$ri", rinde), ("$r", existente));
                if (activo)
                    Db.Execute(cn, "UPDATE produccion_recetas SET activo = 0 WHERE producto_id = $p AND id <> $r AND activo = 1",
                        ("$p", productoId), ("$r", existente));
                Db.Execute(cn, "DELETE FROM produccion_recetas_detalle WHERE receta_id = $r", ("$r", existente));
                id = existente;
            }
            else
            {
                Db.Execute(cn, "INSERT INTO produccion_recetas (producto_id, activo, notas, rinde) VALUES ($p, $a, $n, $ri)",
                    ("$p", productoId), ("$a", activo ? 1 : 0), ("$n", (notas ?? "").Trim()), ("$ri", rinde));
                id = Db.LastInsertId(cn);
            }
            var fabricar = new HashSet<long>(explotar ?? Array.Empty<long>());
            foreach (var i in insumos)
            {
                var unidad = (i.Unidad ?? "").Trim();
                if (unidad.Length == 0)
                    unidad = Db.Scalar<string>(cn, $"SELECT {SqlUnidad} FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p",
                        ("$p", i.InsumoId)) ?? "";
                Db.Execute(cn, "INSERT INTO produccion_recetas_detalle (receta_id, insumo_id, cantidad, unidad, explotar) VALUES ($r, $i, $c, $u, $e)",
                    ("$r", id), ("$i", i.InsumoId), ("$c", Math.Round(i.Cantidad, 6)), ("$u", unidad), ("$e", fabricar.Contains(i.InsumoId) ? 1 : 0));
            }
            if (subproductos != null) RecetaIndustriaService.EscribirSubproductos(cn, id, subproductos);
            if (motivo != null) RecetaIndustriaService.Registrar(cn, id, motivo);
            tx.Commit();
            return (id, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: guardar receta", ex);
            return (0, "No se pudo guardar la receta: " + ex.Message);
        }
    }

    /// <summary>Activa o desactiva una receta; al activarla, las otras del mismo producto quedan inactivas.</summary>
    public static string? ActivarReceta(long recetaId, bool activa)
    {
        using var cn = Db.Open();
        var prod = Db.Scalar<long>(cn, "SELECT producto_id FROM produccion_recetas WHERE id = $r AND IFNULL(borrado,0) = 0", ("$r", recetaId));
        if (prod <= 0) return "Esa receta ya no existe.";
        using var tx = cn.BeginTransaction();
        if (activa)
            Db.Execute(cn, "UPDATE produccion_recetas SET activo = 0 WHERE producto_id = $p AND id <> $r AND activo = 1", ("$p", prod), ("$r", recetaId));
        Db.Execute(cn, "UPDATE produccion_recetas SET activo = $a WHERE id = $r", ("$a", activa ? 1 : 0), ("$r", recetaId));
        tx.Commit();
        return null;
    }

    /// <summary>Graba los costos netos de insumos corregidos a mano y, si se da, el precio de venta del elaborado.</summary>
    public static string? ActualizarCostosYPrecio(IReadOnlyList<(long InsumoId, double Costo)> costos, (long Id, double Precio)? precio)
    {
        if (costos.Any(c => c.Costo < 0) || precio is { Precio: < 0 }) return "Los costos y el precio no pueden ser negativos.";
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            foreach (var (id, costo) in costos)
                Db.Execute(cn, "UPDATE productos SET costo = $c, updated_at = datetime('now','localtime') WHERE id = $p",
                    ("$c", Math.Round(costo, 4)), ("$p", id));
            if (precio is { } p)
                Db.Execute(cn, "UPDATE productos SET precio_venta = $v, updated_at = datetime('now','localtime') WHERE id = $p",
                    ("$v", Math.Round(p.Precio, 2)), ("$p", p.Id));
            tx.Commit();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    // ═════════════════════════════════════════════════════════════ órdenes

    /// <summary>Las líneas de una orden, con su producto, unidad y receta activa.</summary>
    public static List<LineaOrdenProduccion> LineasOrden(SqliteConnection cn, long ordenId)
        => Db.Query(cn, $@"SELECT d.id, d.producto_id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre, {SqlUnidad} AS unidad,
                                  IFNULL(d.cantidad_pedida,0) AS pedida, IFNULL(d.cantidad_producida,0) AS producida,
                                  IFNULL(d.cantidad_entregada, IFNULL(d.cantidad_producida,0)) AS entregada
                             FROM produccion_ordenes_detalle d
                             JOIN productos p ON p.id = d.producto_id
                             LEFT JOIN unidades u ON u.id = p.unidad_id
                            WHERE d.orden_id = $o ORDER BY d.id", ("$o", ordenId))
            .Select(r => new LineaOrdenProduccion
            {
                Id = Convert.ToInt64(r["id"]), ProductoId = Convert.ToInt64(r["producto_id"]),
                Codigo = S(r["codigo"]), Nombre = S(r["nombre"]), Unidad = S(r["unidad"]),
                RecetaId = RecetaActiva(cn, Convert.ToInt64(r["producto_id"])),
                CantidadPedida = D(r["pedida"]), CantidadProducida = D(r["producida"]), CantidadEntregada = D(r["entregada"]),
            }).ToList();

    private static Dictionary<string, object?>? Orden(SqliteConnection cn, long ordenId)
        => Db.Query(cn, @"SELECT o.*, IFNULL(o.version,1) AS ver, IFNULL(o.hora_entrega,'') AS hora
                            FROM produccion_ordenes o WHERE o.id = $o AND IFNULL(o.borrado,0) = 0", ("$o", ordenId)).FirstOrDefault();

    private static void SubirVersion(SqliteConnection cn, long ordenId)
        => Db.Execute(cn, "UPDATE produccion_ordenes SET version = IFNULL(version,1) + 1 WHERE id = $o", ("$o", ordenId));

    /// <summary>Crea una orden PENDIENTE para el cliente (0 o -1: el local) con sus productos y cantidades.</summary>
    public static (long Id, long Numero, string? Error) CrearOrden(long clienteId, DateTime fecha,
        IReadOnlyList<(long ProductoId, double Cantidad)> items, string? observaciones, string? hora = "")
    {
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            var r = CrearOrden(cn, clienteId, fecha, items, observaciones, hora);
            if (r.Error is null) tx.Commit();
            return r;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: crear orden", ex);
            return (0, 0, "No se pudo crear la orden: " + ex.Message);
        }
    }

    private static (long Id, long Numero, string? Error) CrearOrden(SqliteConnection cn, long clienteId, DateTime fecha,
        IReadOnlyList<(long ProductoId, double Cantidad)> items, string? observaciones, string? hora)
    {
        if (items.Count == 0) return (0, 0, "Agrega al menos un producto a la orden.");
        if (items.Any(i => !(i.Cantidad > 0))) return (0, 0, "Todas las líneas deben tener cantidad mayor a 0.");
        if (NormalizarHora(hora) is not { } h) return (0, 0, ErrorHora(hora));
        if (clienteId > 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM clientes WHERE id = $c", ("$c", clienteId)) == 0)
            return (0, 0, "El cliente ya no existe.");
        foreach (var i in items)
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", i.ProductoId)) == 0)
                return (0, 0, "Uno de los productos ya no existe.");
        long numero = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM produccion_ordenes");
        Db.Execute(cn, @"INSERT INTO produccion_ordenes (numero, fecha, cliente_id, sucursal_id, usuario_id, estado, observaciones, hora_entrega, version, created_at)
                         VALUES ($n, $f, $c, $s, $u, 'PENDIENTE', $o, $h, 1, $ahora)",
            ("$n", numero), ("$f", fecha.ToString("yyyy-MM-dd", Inv)), ("$c", clienteId > 0 ? clienteId : null),
            ("$s", Session.SucursalId > 0 ? Session.SucursalId : null), ("$u", Session.UserId > 0 ? Session.UserId : null),
            ("$o", (observaciones ?? "").Trim()), ("$h", h), ("$ahora", Hoy()));
        long id = Db.LastInsertId(cn);
        foreach (var i in items) AgregarLinea(cn, id, i.ProductoId, i.Cantidad);
        return (id, numero, null);
    }

    private static void AgregarLinea(SqliteConnection cn, long ordenId, long productoId, double cantidad)
    {
        // La versión de la receta queda congelada al programar la orden.
        int? version = RecetaActiva(cn, productoId) is long rec && RecetaIndustriaService.VersionActual(cn, rec) is > 0 and var v ? v : null;
        Db.Execute(cn, @"INSERT INTO produccion_ordenes_detalle (orden_id, producto_id, cantidad_pedida, cantidad_producida, receta_version)
                         VALUES ($o, $p, $c, 0, $v)",
            ("$o", ordenId), ("$p", productoId), ("$c", Math.Round(cantidad, 4)), ("$v", version));
    }

    /// <summary>Crea la orden y la termina al tiro con lo pedido: entra lo producido y salen los
    /// insumos. Un error con OrdenId distinto de 0 dice que la orden quedó creada pero no terminada.</summary>
    public static (long OrdenId, long Numero, string? Error, List<string> Avisos) ProducirAhora(long clienteId, DateTime fecha,
        IReadOnlyList<(long ProductoId, double Cantidad)> items, string? observaciones, string? hora = "")
    {
        var (id, numero, error) = CrearOrden(clienteId, fecha, items, observaciones, hora);
        if (error is not null) return (0, 0, error, new List<string>());
        var (err, avisos) = Terminar(id, null);
        return (id, numero, err, avisos);
    }

    /// <summary>
    /// Termina una orden PENDIENTE con lo producido por línea (id de la línea → cantidad; sin
    /// diccionario, o una línea que no viene, es lo pedido): entra lo producido y salen sus insumos
    /// (y los subproductos) en la sucursal de la orden. Devuelve los avisos: líneas en 0, productos
    /// sin receta e insumos que quedaron con stock negativo.
    /// </summary>
    public static (string? Error, List<string> Avisos) Terminar(long ordenId, IReadOnlyDictionary<long, double>? producido)
    {
        var avisos = new List<string>();
        try
        {
            using var cn = Db.Open();
            var o = Orden(cn, ordenId);
            if (o is null) return ("La orden ya no existe.", avisos);
            if (S(o["estado"]) != "PENDIENTE") return ($"La orden N° {o["numero"]} ya no está pendiente ({S(o["estado"])}).", avisos);
            var lineas = LineasOrden(cn, ordenId);
            if (lineas.Count == 0) return ("La orden no tiene productos.", avisos);
            var cantidades = lineas.ToDictionary(l => l.Id,
                l => producido is not null && producido.TryGetValue(l.Id, out var c) ? c : l.CantidadPedida);
            if (cantidades.Values.Any(c => !(c >= 0))) return ("Las cantidades producidas deben ser mayores o iguales a 0.", avisos);
            if (cantidades.Values.All(c => c <= 0)) return ("No se anotó nada producido: escribe lo que se hizo o anula la orden.", avisos);

            long suc = o["sucursal_id"] is null ? Session.SucursalId : Convert.ToInt64(o["sucursal_id"]);
            string tipo = $"PRODUCCIÓN OP N° {o["numero"]}";
            using var tx = cn.BeginTransaction();
            foreach (var l in lineas)
            {
                double cant = cantidades[l.Id];
                Db.Execute(cn, "UPDATE produccion_ordenes_detalle SET cantidad_producida = $c WHERE id = $i",
                    ("$c", Math.Round(cant, 4)), ("$i", l.Id));
                if (cant <= 0) { avisos.Add($"«{l.Nombre}» quedó en 0: no se produjo."); continue; }
                if (l.RecetaId is null) avisos.Add($"«{l.Nombre}» no tiene receta: no salieron insumos.");
                MoverProduccion(cn, l, cant, suc, tipo, ordenId);
            }
            Db.Execute(cn, "UPDATE produccion_ordenes SET estado = 'TERMINADO', terminada_en = $t WHERE id = $o",
                ("$t", Hoy()), ("$o", ordenId));
            avisos.AddRange(Negativos(cn, lineas, cantidades, suc));
            tx.Commit();
            return (null, avisos);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: terminar orden", ex);
            return ("No se pudo terminar la orden: " + ex.Message, avisos);
        }
    }

    /// <summary>Mueve el stock de <paramref name="cant"/> unidades producidas (negativa = se deshace):
    /// entra el producto, salen los insumos según la receta y se mueven los subproductos.</summary>
    private static void MoverProduccion(SqliteConnection cn, LineaOrdenProduccion l, double cant, long suc, string tipo, long ordenId)
    {
        if (Math.Abs(cant) < 1e-9) return;
        double costo = l.RecetaId is long rec ? CostoUnidad(cn, rec) : CostoNeto(cn, l.ProductoId);
        if (Db.Scalar<long>(cn, "SELECT IFNULL(manejainventario,1) FROM productos WHERE id = $p", ("$p", l.ProductoId)) == 1)
        {
            InvComun.SumarStock(cn, l.ProductoId, suc, cant);
            InvComun.Kardex(cn, l.ProductoId, suc, tipo, "PRODUCCION", ordenId, Math.Max(0, cant), Math.Max(0, -cant), costo);
        }
        if (l.RecetaId is not long receta) return;
        var insumos = new Dictionary<long, (InsumoReceta I, double Cant)>();
        Explotar(cn, l.ProductoId, Math.Abs(cant), insumos, new HashSet<long>());
        foreach (var (i, q) in insumos.Values)
        {
            if (!i.ControlaStock) continue;
            double sale = Math.Round(Math.Sign(cant) * q, 4);
            InvComun.SumarStock(cn, i.InsumoId, suc, -sale);
            InvComun.Kardex(cn, i.InsumoId, suc, tipo, "PRODUCCION", ordenId, Math.Max(0, -sale), Math.Max(0, sale), i.CostoUnit);
        }
        RecetaIndustriaService.MoverSubproductos(cn, receta, cant, suc, tipo, ordenId);
    }

    /// <summary>Avisos de los insumos que quedaron con stock negativo tras producir.</summary>
    private static IEnumerable<string> Negativos(SqliteConnection cn, List<LineaOrdenProduccion> lineas,
        Dictionary<long, double> cantidades, long suc)
    {
        var faltan = InsumosPara(cn, lineas.Select(l => (l.ProductoId, Math.Abs(cantidades[l.Id]))), suc, out _)
            .Where(i => i.ControlaStock && i.Stock < -0.0005);
        foreach (var i in faltan)
            yield return $"«{i.Nombre}» quedó con stock negativo ({Num(i.Stock)} {i.Unidad}).".Replace(" )", ")");
    }

    /// <summary>Anula una orden. Si ya estaba terminada, el stock vuelve exactamente como estaba antes
    /// de producirla. Una orden entregada o facturada no se anula.</summary>
    public static string? Anular(long ordenId)
    {
        try
        {
            using var cn = Db.Open();
            var o = Orden(cn, ordenId);
            if (o is null) return "La orden ya no existe.";
            if (S(o["estado"]) == "ANULADO") return "La orden ya está anulada.";
            if (o["venta_id"] is not null) return "La orden está facturada: anula primero la factura.";
            if (o["entregada_en"] is not null) return "La orden ya se entregó: deshaz la entrega antes de anularla.";
            using var tx = cn.BeginTransaction();
            // Se devuelve, producto por producto, el neto de todo lo que la orden movió.
            foreach (var m in Db.Query(cn, @"SELECT producto_id, sucursal_id, SUM(IFNULL(entrada,0)) - SUM(IFNULL(salida,0)) AS neto,
                                                    MAX(IFNULL(precio_unit,0)) AS pu
                                               FROM inventario_movimientos
                                              WHERE doc_ref_tipo = 'PRODUCCION' AND doc_ref_id = $o AND IFNULL(borrado,0) = 0
                                              GROUP BY producto_id, sucursal_id", ("$o", ordenId)))
            {
                double neto = Math.Round(D(m["neto"]), 6);
                if (Math.Abs(neto) < 1e-9) continue;
                long pid = Convert.ToInt64(m["producto_id"]), suc = Convert.ToInt64(m["sucursal_id"]);
                InvComun.SumarStock(cn, pid, suc, -neto);
                InvComun.Kardex(cn, pid, suc, $"ANULACIÓN OP N° {o["numero"]}", "ANULACION PRODUCCION", ordenId,
                    Math.Max(0, -neto), Math.Max(0, neto), D(m["pu"]));
            }
            Db.Execute(cn, "UPDATE produccion_ordenes SET estado = 'ANULADO', anulada_en = $t WHERE id = $o", ("$t", Hoy()), ("$o", ordenId));
            tx.Commit();
            ConsultaVentaService.Auditar("produccion", "anular_orden", "orden", ordenId, $"Orden N° {o["numero"]} anulada", "warning");
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: anular orden", ex);
            return "No se pudo anular la orden: " + ex.Message;
        }
    }

    /// <summary>Cambia lo que se va a producir de una orden PENDIENTE (id de línea → cantidad), su hora y observaciones.</summary>
    public static string? EditarPendiente(long ordenId, IReadOnlyList<(long Id, double Cantidad)> lineas, string? hora, string? observaciones)
    {
        if (lineas.Any(l => !(l.Cantidad >= 0))) return "Las cantidades deben ser mayores o iguales a 0.";
        if (lineas.All(l => l.Cantidad <= 0)) return "Todas las cantidades quedaron en 0: para no producir nada, anula la orden.";
        if (NormalizarHora(hora) is not { } h) return ErrorHora(hora);
        using var cn = Db.Open();
        var o = Orden(cn, ordenId);
        if (o is null) return "La orden ya no existe.";
        if (S(o["estado"]) != "PENDIENTE") return "La orden ya no está pendiente: recarga la lista.";
        using var tx = cn.BeginTransaction();
        bool cambio = false;
        foreach (var l in LineasOrden(cn, ordenId))
        {
            var nueva = lineas.FirstOrDefault(x => x.Id == l.Id);
            if (nueva.Id != l.Id || Math.Abs(nueva.Cantidad - l.CantidadPedida) < 1e-9) continue;
            Db.Execute(cn, "UPDATE produccion_ordenes_detalle SET cantidad_pedida = $c WHERE id = $i", ("$c", Math.Round(nueva.Cantidad, 4)), ("$i", l.Id));
            cambio = true;
        }
        cambio |= GuardarDatos(cn, o, h, observaciones);
        if (cambio) SubirVersion(cn, ordenId);
        tx.Commit();
        return null;
    }

    private static bool GuardarDatos(SqliteConnection cn, Dictionary<string, object?> o, string hora, string? observaciones)
    {
        var obs = (observaciones ?? "").Trim();
        if (S(o["hora"]) == hora && S(o["observaciones"]).Trim() == obs) return false;
        Db.Execute(cn, "UPDATE produccion_ordenes SET hora_entrega = $h, observaciones = $o WHERE id = $i",
            ("$h", hora), ("$o", obs), ("$i", Convert.ToInt64(o["id"])));
        return true;
    }

    /// <summary>Guarda la hora de entrega y las observaciones de una orden no facturada ni anulada.</summary>
    public static string? EditarDatos(long ordenId, string? hora, string? observaciones)
    {
        if (NormalizarHora(hora) is not { } h) return ErrorHora(hora);
        using var cn = Db.Open();
        var o = Orden(cn, ordenId);
        if (o is null) return "La orden ya no existe.";
        if (S(o["estado"]) == "ANULADO" || o["venta_id"] is not null) return "Esta orden ya no se puede editar.";
        using var tx = cn.BeginTransaction();
        if (GuardarDatos(cn, o, h, observaciones)) SubirVersion(cn, ordenId);
        tx.Commit();
        return null;
    }

    /// <summary>
    /// Corrige lo producido de una orden TERMINADA (id de línea → cantidad), sin facturar: el stock del
    /// producto y de sus insumos se ajusta por la diferencia. Pide motivo. Devuelve avisos de stock negativo.
    /// </summary>
    public static (string? Error, List<string> Avisos) CorregirProduccion(long ordenId, IReadOnlyList<(long Id, double Cantidad)> lineas,
        string? motivo, string? hora, string? observaciones)
    {
        var avisos = new List<string>();
        if ((motivo ?? "").Trim().Length == 0) return ("Escribe el motivo de la corrección.", avisos);
        if (lineas.Any(l => !(l.Cantidad >= 0))) return ("Las cantidades deben ser mayores o iguales a 0.", avisos);
        if (NormalizarHora(hora) is not { } h) return (ErrorHora(hora), avisos);
        try
        {
            using var cn = Db.Open();
            var o = Orden(cn, ordenId);
            if (o is null) return ("La orden ya no existe.", avisos);
            if (S(o["estado"]) != "TERMINADO") return ("Solo se corrige lo producido de una orden terminada.", avisos);
            if (o["venta_id"] is not null) return ("La orden está facturada: ya no se corrige.", avisos);
            long suc = o["sucursal_id"] is null ? Session.SucursalId : Convert.ToInt64(o["sucursal_id"]);
            string tipo = $"CORRECCIÓN OP N° {o["numero"]}";
            var actuales = LineasOrden(cn, ordenId);
            var cambios = new Dictionary<long, double>();
            using var tx = cn.BeginTransaction();
            foreach (var l in actuales)
            {
                var nueva = lineas.FirstOrDefault(x => x.Id == l.Id);
                if (nueva.Id != l.Id) continue;
                double delta = Math.Round(nueva.Cantidad - l.CantidadProducida, 4);
                if (Math.Abs(delta) < 1e-9) continue;
                Db.Execute(cn, "UPDATE produccion_ordenes_detalle SET cantidad_producida = $c WHERE id = $i",
                    ("$c", Math.Round(nueva.Cantidad, 4)), ("$i", l.Id));
                MoverProduccion(cn, l, delta, suc, tipo, ordenId);
                cambios[l.Id] = delta;
            }
            bool datos = GuardarDatos(cn, o, h, observaciones);
            if (cambios.Count > 0 || datos) SubirVersion(cn, ordenId);
            if (cambios.Count > 0)
                avisos.AddRange(Negativos(cn, actuales.Where(l => cambios.ContainsKey(l.Id)).ToList(), cambios, suc));
            tx.Commit();
            if (cambios.Count > 0)
                ConsultaVentaService.Auditar("produccion", "corregir_produccion", "orden", ordenId,
                    $"Orden N° {o["numero"]}: corrección de lo producido · {motivo!.Trim()}", "warning", cambios);
            return (null, avisos);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: corregir orden", ex);
            return ("No se pudo corregir la orden: " + ex.Message, avisos);
        }
    }

    // ═════════════════════════════════════════════════════════════ entrega

    /// <summary>Registra que el cliente recibió una orden terminada y firmó el comprobante.</summary>
    public static string? RegistrarEntrega(long ordenId, string? recibidoPor, string? rut, bool firmado)
    {
        if ((recibidoPor ?? "").Trim().Length == 0) return "Anota quién recibió.";
        if (!firmado) return "Confirma que el cliente firmó el comprobante.";
        using var cn = Db.Open();
        var o = Orden(cn, ordenId);
        if (o is null) return "La orden ya no existe.";
        if (o["cliente_id"] is null) return "La orden es del local: no se entrega.";
        if (S(o["estado"]) == "PENDIENTE") return "La orden todavía está pendiente: lo pendiente no se despacha.";
        if (S(o["estado"]) != "TERMINADO") return "La orden está anulada.";
        if (o["entregada_en"] is not null) return "La orden ya estaba entregada.";
        Db.Execute(cn, @"UPDATE produccion_ordenes SET entregada_en = $t, entregada_por = $u, recibido_por = $r, recibido_rut = $rut
                         WHERE id = $o",
            ("$t", Hoy()), ("$u", Session.UserId > 0 ? Session.UserId : null), ("$r", recibidoPor!.Trim()),
            ("$rut", (rut ?? "").Trim()), ("$o", ordenId));
        return null;
    }

    /// <summary>Deshace la entrega de una orden no facturada (con motivo): vuelve a «por entregar» y
    /// lo entregado vuelve a ser lo producido.</summary>
    public static string? DeshacerEntrega(long ordenId, string? motivo)
    {
        if ((motivo ?? "").Trim().Length == 0) return "Escribe por qué se deshace la entrega.";
        using var cn = Db.Open();
        var o = Orden(cn, ordenId);
        if (o is null) return "La orden ya no existe.";
        if (o["entregada_en"] is null) return "La orden no estaba entregada.";
        if (o["venta_id"] is not null) return "La orden está facturada: anula primero la factura.";
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, @"UPDATE produccion_ordenes SET entregada_en = NULL, entregada_por = NULL, recibido_por = '', recibido_rut = ''
                         WHERE id = $o", ("$o", ordenId));
        Db.Execute(cn, "UPDATE produccion_ordenes_detalle SET cantidad_entregada = NULL WHERE orden_id = $o", ("$o", ordenId));
        SubirVersion(cn, ordenId);
        tx.Commit();
        ConsultaVentaService.Auditar("produccion", "deshacer_entrega", "orden", ordenId,
            $"Orden N° {o["numero"]}: entrega deshecha · {motivo!.Trim()}", "warning");
        return null;
    }

    /// <summary>Ajusta lo que de verdad recibió el cliente (id de línea → cantidad) de una orden
    /// terminada sin facturar: se factura eso. El stock de lo producido no cambia. Pide motivo.</summary>
    public static string? AjustarEntrega(long ordenId, IReadOnlyList<(long Id, double Cantidad)> lineas, string? motivo)
    {
        if ((motivo ?? "").Trim().Length == 0) return "Escribe el motivo del ajuste.";
        if (lineas.Any(l => !(l.Cantidad >= 0))) return "Las cantidades entregadas deben ser mayores o iguales a 0.";
        using var cn = Db.Open();
        var o = Orden(cn, ordenId);
        if (o is null) return "La orden ya no existe.";
        if (S(o["estado"]) != "TERMINADO") return "Solo se ajusta la entrega de una orden terminada.";
        if (o["venta_id"] is not null) return "La orden ya está facturada.";
        using var tx = cn.BeginTransaction();
        bool cambio = false;
        foreach (var l in LineasOrden(cn, ordenId))
        {
            var nueva = lineas.FirstOrDefault(x => x.Id == l.Id);
            if (nueva.Id != l.Id || Math.Abs(nueva.Cantidad - l.CantidadEntregada) < 1e-9) continue;
            Db.Execute(cn, "UPDATE produccion_ordenes_detalle SET cantidad_entregada = $c WHERE id = $i",
                ("$c", Math.Round(nueva.Cantidad, 4)), ("$i", l.Id));
            cambio = true;
        }
        if (cambio) SubirVersion(cn, ordenId);
        tx.Commit();
        if (cambio)
            ConsultaVentaService.Auditar("produccion", "ajustar_entrega", "orden", ordenId,
                $"Orden N° {o["numero"]}: entrega ajustada · {motivo!.Trim()}", "info", lineas.Select(l => new { l.Id, l.Cantidad }).ToList());
        return null;
    }

    // ═════════════════════════════════════════════════════════════ precios y factura

    /// <summary>La expresión SQL del precio (con IVA) de un producto para un cliente: su precio
    /// especial o, si no tiene, el de lista. Los dos argumentos son expresiones SQL.</summary>
    public static string SqlPrecio(string clienteId, string productoId)
        => $@"COALESCE((SELECT pc.precio FROM precios_cliente pc
                         WHERE pc.cliente_id = {clienteId} AND pc.producto_id = {productoId} AND IFNULL(pc.borrado,0) = 0
                         ORDER BY pc.id DESC LIMIT 1),
                       (SELECT IFNULL(pp.precio_venta,0) FROM productos pp WHERE pp.id = {productoId}), 0)";

    /// <summary>Total neto y con IVA de una orden al precio de su cliente: pendiente, lo pedido;
    /// si no, lo entregado (o lo producido).</summary>
    public static (double Neto, double ConIva) TotalesOrden(SqliteConnection cn, long ordenId)
    {
        double iva = Iva(cn), neto = 0, total = 0;
        foreach (var r in Db.Query(cn, $@"SELECT CASE WHEN o.estado = 'PENDIENTE' THEN d.cantidad_pedida
                                                      ELSE IFNULL(d.cantidad_entregada, d.cantidad_producida) END AS cant,
                                                 {SqlPrecio("IFNULL(o.cliente_id,0)", "d.producto_id")} AS precio,
                                                 IFNULL(p.iva_exento,0) AS ex
                                            FROM produccion_ordenes_detalle d
                                            JOIN produccion_ordenes o ON o.id = d.orden_id
                                            JOIN productos p ON p.id = d.producto_id
                                           WHERE d.orden_id = $o", ("$o", ordenId)))
        {
            double linea = Math.Round(D(r["cant"]) * D(r["precio"]), 2);
            total += linea;
            neto += Convert.ToInt64(r["ex"]) == 1 ? linea : linea / (1 + iva);
        }
        return (Math.Round(neto, 2), Math.Round(total, 2));
    }

    /// <summary>Los productos con el precio especial del cliente: los de producción (con receta,
    /// en los pedidos habituales o con precio especial), o todos los activos.</summary>
    public static List<FilaPrecioCliente> PreciosCliente(long clienteId, bool todos)
    {
        using var cn = Db.Open();
        return Db.Query(cn, $@"SELECT p.id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre, {SqlUnidad} AS unidad,
                                      IFNULL(p.iva_exento,0) AS ex, IFNULL(p.precio_venta,0) AS lista,
                                      (SELECT pc.precio FROM precios_cliente pc WHERE pc.cliente_id = $c AND pc.producto_id = p.id
                                          AND IFNULL(pc.borrado,0) = 0 ORDER BY pc.id DESC LIMIT 1) AS especial
                                 FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                WHERE IFNULL(p.borrado,0) = 0 AND IFNULL(p.activo,1) = 1
                                  AND ($todos = 1
                                       OR EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0)
                                       OR EXISTS (SELECT 1 FROM produccion_programa g WHERE g.producto_id = p.id AND IFNULL(g.borrado,0) = 0)
                                       OR EXISTS (SELECT 1 FROM precios_cliente pc WHERE pc.cliente_id = $c AND pc.producto_id = p.id AND IFNULL(pc.borrado,0) = 0))
                                ORDER BY p.nombre COLLATE NOCASE", ("$c", clienteId), ("$todos", todos ? 1 : 0))
            .Select(r => new FilaPrecioCliente(Convert.ToInt64(r["id"]), S(r["codigo"]), S(r["nombre"]), S(r["unidad"]),
                Convert.ToInt64(r["ex"]) == 1, D(r["lista"]), r["especial"] is null ? null : D(r["especial"])))
            .ToList();
    }

    /// <summary>Graba los precios especiales (con IVA) de un cliente; null quita el especial (vuelve al de lista).</summary>
    public static string? GuardarPreciosCliente(long clienteId, IReadOnlyList<(long ProductoId, double? Precio)> cambios)
    {
        if (clienteId <= 0) return "Elige el cliente.";
        if (cambios.Any(c => c.Precio is < 0)) return "Los precios no pueden ser negativos.";
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            foreach (var (pid, precio) in cambios)
            {
                if (precio is not double p)
                {
                    Db.Execute(cn, "UPDATE precios_cliente SET borrado = 1, updated_at = datetime('now','localtime') WHERE cliente_id = $c AND producto_id = $p AND IFNULL(borrado,0) = 0",
                        ("$c", clienteId), ("$p", pid));
                    continue;
                }
                if (Db.Execute(cn, "UPDATE precios_cliente SET precio = $v, borrado = 0, updated_at = datetime('now','localtime') WHERE cliente_id = $c AND producto_id = $p",
                        ("$v", Math.Round(p, 2)), ("$c", clienteId), ("$p", pid)) == 0)
                    Db.Execute(cn, "INSERT INTO precios_cliente (cliente_id, producto_id, precio) VALUES ($c, $p, $v)",
                        ("$c", clienteId), ("$p", pid), ("$v", Math.Round(p, 2)));
            }
            tx.Commit();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Las líneas de la factura de esas órdenes del cliente: lo entregado por producto, a su
    /// precio (con IVA). Neto dice que el precio no lleva IVA (producto exento).</summary>
    public static List<(LineaVenta L, string Unidad, bool Neto)> LineasFactura(SqliteConnection cn, long clienteId, IReadOnlyList<long> ordenes)
    {
        if (ordenes.Count == 0) return new();
        var ids = string.Join(",", ordenes.Select(i => i.ToString(Inv)));
        return Db.Query(cn, $@"SELECT d.producto_id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre, {SqlUnidad} AS unidad,
                                      IFNULL(p.iva_exento,0) AS ex, SUM(IFNULL(d.cantidad_entregada, d.cantidad_producida)) AS cant,
                                      {SqlPrecio("$c", "d.producto_id")} AS precio
                                 FROM produccion_ordenes_detalle d
                                 JOIN produccion_ordenes o ON o.id = d.orden_id
                                 JOIN productos p ON p.id = d.producto_id
                                 LEFT JOIN unidades u ON u.id = p.unidad_id
                                WHERE o.id IN ({ids}) AND o.cliente_id = $c AND o.estado = 'TERMINADO' AND o.venta_id IS NULL
                                GROUP BY d.producto_id ORDER BY MIN(d.id)", ("$c", clienteId))
            .Where(r => D(r["cant"]) > 0)
            .Select(r => (new LineaVenta
            {
                ProductoId = Convert.ToInt64(r["producto_id"]), Codigo = S(r["codigo"]), Nombre = S(r["nombre"]),
                Cantidad = Math.Round(D(r["cant"]), 4), PrecioUnitario = Math.Round(D(r["precio"]), 2),
            }, S(r["unidad"]), Convert.ToInt64(r["ex"]) == 1))
            .ToList();
    }

    /// <summary>Factura (N° <paramref name="folio"/>) lo entregado de esas órdenes del cliente: una
    /// venta FACTURA a crédito con sus productos, y las órdenes quedan ligadas a ella.</summary>
    public static (long VentaId, string? Error) Facturar(long clienteId, string? folio, IReadOnlyList<long> ordenes)
    {
        folio = (folio ?? "").Trim();
        if (clienteId <= 0) return (0, "Elige el cliente.");
        if (folio.Length == 0) return (0, "Escribe el N° de la factura.");
        if (ordenes.Count == 0) return (0, "Marca al menos una orden.");
        List<(LineaVenta L, string Unidad, bool Neto)> lineas;
        Dictionary<string, object?>? cli;
        var numeros = new List<long>();
        using (var cn = Db.Open())
        {
            foreach (var id in ordenes.Distinct())
            {
                var o = Orden(cn, id);
                if (o is null) return (0, "Una de las órdenes ya no existe.");
                numeros.Add(Convert.ToInt64(o["numero"]));
                if (o["cliente_id"] is null || Convert.ToInt64(o["cliente_id"]) != clienteId)
                    return (0, $"La orden N° {o["numero"]} es de otro cliente.");
                if (S(o["estado"]) != "TERMINADO") return (0, $"La orden N° {o["numero"]} no está terminada.");
                if (o["venta_id"] is not null) return (0, $"La orden N° {o["numero"]} ya está facturada.");
                if (o["entregada_en"] is null) return (0, $"La orden N° {o["numero"]} no está entregada: solo se factura lo entregado.");
            }
            lineas = LineasFactura(cn, clienteId, ordenes);
            cli = Db.Query(cn, "SELECT IFNULL(razon_social,'') AS rs, IFNULL(rut,'') AS rut FROM clientes WHERE id = $c", ("$c", clienteId)).FirstOrDefault();
        }
        if (cli is null) return (0, "El cliente ya no existe.");
        if (lineas.Count == 0) return (0, "Las órdenes marcadas no tienen cantidades entregadas.");
        var r = VentaService.Finalizar(lineas.Select(l => l.L).ToList(), "FACTURA", folio, null, "DEBE", clienteId,
            S(cli["rs"]), S(cli["rut"]),
            detalle: "Órdenes de producción N° " + string.Join(", ", numeros.OrderBy(n => n)), exigirCaja: false);
        if (r.Error is not null) return (0, r.Error);
        using (var cn = Db.Open())
        {
            using var tx = cn.BeginTransaction();
            foreach (var id in ordenes.Distinct())
                Db.Execute(cn, "UPDATE produccion_ordenes SET venta_id = $v WHERE id = $o", ("$v", r.VentaId), ("$o", id));
            tx.Commit();
        }
        return (r.VentaId, null);
    }

    // ═════════════════════════════════════════════════════════════ pedidos habituales y plan del día

    /// <summary>
    /// Guarda el pedido habitual de un cliente (-1: el local) completo: las líneas (id 0 = nueva)
    /// con producto, cantidad, frecuencia (DIARIA, SEMANAL con sus días ISO «1,2,…», PUNTUAL con su
    /// fecha) y hora. Las líneas que ya no vienen se quitan.
    /// </summary>
    public static string? GuardarPrograma(long clienteId,
        IReadOnlyList<(long Id, long ProductoId, double Cantidad, string Frecuencia, string DiasSemana, DateTime? FechaPuntual, string Hora)> lineas)
    {
        if (clienteId == 0) return "Elige para quién es el pedido: el local o un cliente.";
        foreach (var l in lineas)
        {
            if (!(l.Cantidad > 0)) return "Cada producto necesita una cantidad mayor a 0.";
            if (NormalizarHora(l.Hora) is null) return ErrorHora(l.Hora);
            if (l.Frecuencia == "PUNTUAL" && l.FechaPuntual is null) return "Indica la fecha del pedido de una sola vez.";
            if (l.Frecuencia == "SEMANAL" && (l.DiasSemana ?? "").Trim().Length == 0) return "Marca al menos un día de la semana.";
        }
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            object? cli = clienteId > 0 ? clienteId : null;
            var siguen = lineas.Where(l => l.Id > 0).Select(l => l.Id).ToHashSet();
            foreach (var r in Db.Query(cn, @"SELECT id FROM produccion_programa WHERE (($c IS NULL AND cliente_id IS NULL) OR cliente_id = $c)
                                              AND IFNULL(borrado,0) = 0", ("$c", cli)))
                if (!siguen.Contains(Convert.ToInt64(r["id"])))
                    Db.Execute(cn, "UPDATE produccion_programa SET borrado = 1, activo = 0 WHERE id = $i", ("$i", r["id"]));
            foreach (var l in lineas)
            {
                var args = new (string, object?)[]
                {
                    ("$c", cli), ("$p", l.ProductoId), ("$q", Math.Round(l.Cantidad, 4)), ("$f", l.Frecuencia),
                    ("$d", l.Frecuencia == "SEMANAL" ? l.DiasSemana : ""),
                    ("$fp", l.Frecuencia == "PUNTUAL" ? l.FechaPuntual!.Value.ToString("yyyy-MM-dd", Inv) : null),
                    ("$h", NormalizarHora(l.Hora)), ("$i", l.Id),
                };
                if (l.Id > 0 && Db.Execute(cn, @"UPDATE produccion_programa SET cliente_id = $c, producto_id = $p, cantidad = $q, frecuencia = $f,
                                                        dias_semana = $d, fecha_puntual = $fp, hora = $h, activo = 1, borrado = 0 WHERE id = $i", args) > 0)
                    continue;
                Db.Execute(cn, @"INSERT INTO produccion_programa (cliente_id, producto_id, cantidad, frecuencia, dias_semana, fecha_puntual, hora, activo)
                                 VALUES ($c, $p, $q, $f, $d, $fp, $h, 1)", args);
            }
            tx.Commit();
            return null;
        }
        catch (Exception ex) { return "No se pudo guardar el pedido habitual: " + ex.Message; }
    }

    /// <summary>Las líneas de pedidos habituales que tocan ese día.</summary>
    private static List<Dictionary<string, object?>> ProgramaDelDia(SqliteConnection cn, DateTime dia)
    {
        int iso = dia.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dia.DayOfWeek;
        return Db.Query(cn, @"SELECT g.cliente_id, g.producto_id, g.cantidad, IFNULL(g.hora,'') AS hora, IFNULL(c.razon_social,'') AS cliente,
                                     IFNULL(g.frecuencia,'') AS frecuencia, IFNULL(g.dias_semana,'') AS dias, IFNULL(g.fecha_puntual,'') AS fecha
                                FROM produccion_programa g
                                JOIN productos p ON p.id = g.producto_id
                                LEFT JOIN clientes c ON c.id = g.cliente_id
                               WHERE g.activo = 1 AND IFNULL(g.borrado,0) = 0 AND g.cantidad > 0
                               ORDER BY g.cliente_id IS NOT NULL, c.razon_social, g.id")
            .Where(r => S(r["frecuencia"]) switch
            {
                "DIARIA" => true,
                "PUNTUAL" => S(r["fecha"]).StartsWith(dia.ToString("yyyy-MM-dd", Inv), StringComparison.Ordinal),
                _ => S(r["dias"]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(iso.ToString(Inv)),
            }).ToList();
    }

    /// <summary>Los pedidos habituales de ese día como despachos (cliente y hora), sin orden todavía.</summary>
    public static List<DespachoDia> HabitualesDelDia(SqliteConnection cn, DateTime dia)
        => ProgramaDelDia(cn, dia)
            .GroupBy(r => (Cliente: r["cliente_id"] is null ? -1L : Convert.ToInt64(r["cliente_id"]), Hora: NormalizarHora(S(r["hora"])) ?? ""))
            .Select(g => new DespachoDia
            {
                ClienteId = g.Key.Cliente, Cliente = g.Key.Cliente < 0 ? Local : S(g.First()["cliente"]),
                Hora = g.Key.Hora, Etapa = "PENDIENTE", DesdeHabitual = true,
                Cantidades = g.GroupBy(r => Convert.ToInt64(r["producto_id"])).ToDictionary(x => x.Key, x => x.Sum(r => D(r["cantidad"]))),
            })
            .OrderBy(d => ClaveHora(d.Hora), StringComparer.Ordinal).ThenBy(d => d.ClienteId < 0 ? "" : d.Cliente, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>Las órdenes del día (no anuladas) como despachos: una por orden.</summary>
    private static List<DespachoDia> OrdenesDelDia(SqliteConnection cn, DateTime dia)
    {
        var ordenes = Db.Query(cn, @"SELECT o.id, o.numero, IFNULL(o.version,1) AS version, o.cliente_id, IFNULL(c.razon_social,'') AS cliente,
                                            IFNULL(o.hora_entrega,'') AS hora, o.estado, o.entregada_en, o.venta_id
                                       FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                      WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO' AND substr(o.fecha,1,10) = $d
                                      ORDER BY o.numero", ("$d", dia.ToString("yyyy-MM-dd", Inv)));
        return ordenes.Select(o =>
            {
                bool pendiente = S(o["estado"]) == "PENDIENTE";
                return new DespachoDia
                {
                    OrdenId = Convert.ToInt64(o["id"]), Numero = Convert.ToInt64(o["numero"]), Version = Convert.ToInt64(o["version"]),
                    ClienteId = o["cliente_id"] is null ? -1 : Convert.ToInt64(o["cliente_id"]),
                    Cliente = o["cliente_id"] is null ? Local : S(o["cliente"]),
                    Hora = S(o["hora"]), Etapa = Etapa(S(o["estado"]), o["entregada_en"] is not null, o["venta_id"] is not null),
                    Cantidades = LineasOrden(cn, Convert.ToInt64(o["id"])).GroupBy(l => l.ProductoId)
                        .ToDictionary(g => g.Key, g => g.Sum(l => pendiente ? l.CantidadPedida : l.CantidadProducida)),
                };
            })
            .OrderBy(d => ClaveHora(d.Hora), StringComparer.Ordinal).ThenBy(d => d.ClienteId < 0 ? "" : d.Cliente, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>Un producto para una columna de la grilla, o null si no existe.</summary>
    public static ProductoGrilla? ProductoParaGrilla(long productoId)
    {
        using var cn = Db.Open();
        return ProductoGrilla(cn, productoId);
    }

    private static ProductoGrilla? ProductoGrilla(SqliteConnection cn, long productoId)
    {
        var r = Db.Query(cn, $@"SELECT p.id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre, {SqlUnidad} AS unidad
                                  FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p", ("$p", productoId)).FirstOrDefault();
        return r is null ? null : new ProductoGrilla(Convert.ToInt64(r["id"]), S(r["codigo"]), S(r["nombre"]), S(r["unidad"]));
    }

    /// <summary>
    /// La grilla de pedidos de un día: las órdenes que ya tiene (una fila por orden); si no tiene
    /// ninguna, sus pedidos habituales (SinPlan = true). Las columnas son los productos que aparecen
    /// más los agregados a mano, por nombre.
    /// </summary>
    public static (List<ProductoGrilla> Productos, List<DespachoDia> Despachos, bool SinPlan) PedidosDelDia(DateTime dia, IEnumerable<long>? extras)
    {
        using var cn = Db.Open();
        var despachos = OrdenesDelDia(cn, dia);
        bool sinPlan = despachos.Count == 0;
        if (sinPlan) despachos = HabitualesDelDia(cn, dia);
        var ids = despachos.SelectMany(d => d.Cantidades.Keys).Concat(extras ?? Enumerable.Empty<long>()).Distinct();
        var productos = ids.Select(id => ProductoGrilla(cn, id)).OfType<ProductoGrilla>()
            .OrderBy(p => p.Nombre, StringComparer.CurrentCulture).ToList();
        return (productos, despachos, sinPlan);
    }

    /// <summary>
    /// Guarda la grilla de pedidos de un día: una fila nueva con cantidades crea su orden; una orden
    /// pendiente cambiada se actualiza (sube su versión) y una que quedó toda en 0 se anula. Las filas
    /// de órdenes que ya no están pendientes no se tocan. Todo o nada.
    /// </summary>
    public static (int Nuevas, int Cambiadas, int Anuladas, List<string> Avisos, string? Error) GuardarPedidosDia(DateTime fecha, IReadOnlyList<DespachoDia> datos)
    {
        int nuevas = 0, cambiadas = 0, anuladas = 0;
        var avisos = new List<string>();
        foreach (var d in datos)
        {
            if (NormalizarHora(d.Hora) is null) return (0, 0, 0, avisos, d.Cliente + ": " + ErrorHora(d.Hora));
            if (d.Cantidades.Values.Any(v => !(v >= 0))) return (0, 0, 0, avisos, d.Cliente + ": las cantidades deben ser mayores o iguales a 0.");
            if (d.OrdenId <= 0 && d.Cantidades.Values.Any(v => v > 0) && d.ClienteId == 0)
                return (0, 0, 0, avisos, "Hay una fila sin cliente: elige el local o un cliente.");
        }
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            foreach (var d in datos)
            {
                string hora = NormalizarHora(d.Hora)!;
                var items = d.Cantidades.Where(c => c.Value > 0).Select(c => (c.Key, c.Value)).ToList();
                if (d.OrdenId <= 0)
                {
                    if (items.Count == 0) continue;
                    var (_, _, err) = CrearOrden(cn, d.ClienteId, fecha, items, d.DesdeHabitual ? Generada : "", hora);
                    if (err is not null) return (0, 0, 0, avisos, d.Cliente + ": " + err);
                    nuevas++;
                    continue;
                }
                var o = Orden(cn, d.OrdenId);
                if (o is null || S(o["estado"]) == "ANULADO") continue;
                if (S(o["estado"]) != "PENDIENTE")
                {
                    if (!d.Bloqueada) avisos.Add($"La orden N° {o["numero"]} ya no está pendiente: no se cambió.");
                    continue;
                }
                if (items.Count == 0)
                {
                    Db.Execute(cn, "UPDATE produccion_ordenes SET estado = 'ANULADO', anulada_en = $t WHERE id = $o", ("$t", Hoy()), ("$o", d.OrdenId));
                    anuladas++;
                    continue;
                }
                bool cambio = false;
                var lineas = LineasOrden(cn, d.OrdenId);
                foreach (var (pid, cant) in d.Cantidades)
                {
                    var l = lineas.FirstOrDefault(x => x.ProductoId == pid);
                    if (l is null)
                    {
                        if (cant > 0) { AgregarLinea(cn, d.OrdenId, pid, cant); cambio = true; }
                    }
                    else if (cant <= 0)
                    {
                        Db.Execute(cn, "DELETE FROM produccion_ordenes_detalle WHERE id = $i", ("$i", l.Id));
                        cambio = true;
                    }
                    else if (Math.Abs(cant - l.CantidadPedida) > 1e-9)
                    {
                        Db.Execute(cn, "UPDATE produccion_ordenes_detalle SET cantidad_pedida = $c WHERE id = $i", ("$c", Math.Round(cant, 4)), ("$i", l.Id));
                        cambio = true;
                    }
                }
                if (S(o["hora"]) != hora)
                {
                    Db.Execute(cn, "UPDATE produccion_ordenes SET hora_entrega = $h WHERE id = $o", ("$h", hora), ("$o", d.OrdenId));
                    cambio = true;
                }
                if (!cambio) continue;
                SubirVersion(cn, d.OrdenId);
                cambiadas++;
            }
            tx.Commit();
            return (nuevas, cambiadas, anuladas, avisos, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: guardar pedidos del día", ex);
            return (0, 0, 0, avisos, ex.Message);
        }
    }

    /// <summary>
    /// El plan de un día: qué producir (por producto, con el reparto por cliente y hora) y qué
    /// insumos hacen falta contra el stock de la sucursal. Si el día ya tiene órdenes, son ellas; si
    /// no, los pedidos habituales que tocan ese día.
    /// </summary>
    public static (List<NecesidadProducto> Productos, List<NecesidadInsumo> Insumos) NecesidadDia(DateTime dia, long sucursalId)
    {
        using var cn = Db.Open();
        var despachos = OrdenesDelDia(cn, dia);
        if (despachos.Count == 0) despachos = HabitualesDelDia(cn, dia);
        var productos = new Dictionary<long, NecesidadProducto>();
        foreach (var d in despachos)
            foreach (var (pid, cant) in d.Cantidades.Where(c => c.Value > 0))
            {
                if (!productos.TryGetValue(pid, out var n))
                {
                    var g = ProductoGrilla(cn, pid);
                    if (g is null) continue;
                    productos[pid] = n = new NecesidadProducto
                    {
                        ProductoId = pid, Codigo = g.Codigo, Nombre = g.Nombre, Unidad = g.Unidad,
                        ConReceta = RecetaActiva(cn, pid) is not null,
                    };
                }
                n.Cantidad += cant;
                if (!n.Clientes.Contains(d.Cliente)) n.Clientes.Add(d.Cliente);
                n.Reparto.Add((d.Cliente, d.Hora, cant));
            }
        var lista = productos.Values.OrderBy(p => p.Nombre, StringComparer.CurrentCulture).ToList();
        foreach (var p in lista) p.Cantidad = Math.Round(p.Cantidad, 4);
        var insumos = InsumosPara(cn, lista.Select(p => (p.ProductoId, p.Cantidad)), sucursalId, out _);
        return (lista, insumos);
    }

    /// <summary>
    /// Crea las órdenes del día desde los pedidos habituales: una por cliente y hora. Un cliente y
    /// hora que ya tiene orden ese día no se repite. Avisa los productos sin receta.
    /// </summary>
    public static (int Creadas, List<string> Avisos, string? Error) GenerarOrdenDia(DateTime fecha)
    {
        var avisos = new List<string>();
        try
        {
            using var cn = Db.Open();
            var habituales = HabitualesDelDia(cn, fecha);
            if (habituales.Count == 0) return (0, avisos, $"No hay pedidos habituales para el {fecha:dd-MM-yyyy}.");
            var ya = OrdenesDelDia(cn, fecha);
            int creadas = 0;
            var sinReceta = new HashSet<long>();
            using var tx = cn.BeginTransaction();
            foreach (var h in habituales)
            {
                if (ya.Any(o => o.ClienteId == h.ClienteId && (NormalizarHora(o.Hora) ?? o.Hora) == h.Hora))
                {
                    avisos.Add($"{h.Cliente} ({TextoHora(h.Hora)}) ya tenía orden ese día: no se repitió.");
                    continue;
                }
                var items = h.Cantidades.Select(c => (c.Key, c.Value)).ToList();
                var (_, _, err) = CrearOrden(cn, h.ClienteId, fecha, items, Generada, h.Hora);
                if (err is not null) return (0, avisos, h.Cliente + ": " + err);
                creadas++;
                foreach (var pid in h.Cantidades.Keys.Where(p => RecetaActiva(cn, p) is null)) sinReceta.Add(pid);
            }
            tx.Commit();
            avisos.AddRange(sinReceta.Select(p => $"«{NombreProducto(cn, p)}» no tiene receta: al terminar no saldrán insumos."));
            return (creadas, avisos, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Producción: generar órdenes del día", ex);
            return (0, avisos, "No se pudieron crear las órdenes: " + ex.Message);
        }
    }
}
