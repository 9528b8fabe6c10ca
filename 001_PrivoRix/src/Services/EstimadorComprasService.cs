using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// "Para comprar": propuesta de compra por producto. Trae el stock, el consumo real del
/// período (ventas de producto terminado + gasto de semielaborados por producción) y el
/// último proveedor que lo trajo, con la reposición sugerida ya calculada.
///
/// La fórmula pública es <see cref="Sugerencia"/>: pura (sin BD) para poder
/// probarla con casos de campo. Todo lo demás son lecturas.
/// </summary>
public static class EstimadorComprasService
{
    /// <summary>Filtros del período (días de consumo a mirar).</summary>
    public static readonly int[] Periodos = [30, 60, 90];

    /// <summary>
    /// Costo neto unitario del producto: el costo cuando es positivo; si no, el costo
    /// promedio convertido a sin-IVA (salvo ítem exento); si tampoco hay, el costo tal cual.
    /// </summary>
    public const string SqlUltimoCostoNeto =
        "CASE WHEN p.costo > 0 THEN p.costo ELSE CASE WHEN p.costo_promedio > 0\n" +
        "             THEN p.costo_promedio / (CASE WHEN p.iva_exento = 1 THEN 1\n" +
        "                                           ELSE 1 + IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19) END)\n" +
        "             ELSE p.costo END END";

    /// <summary>Reposición sugerida = lo que lleva el stock de vuelta a su nivel + lo que se
    /// va a gastar mientras se recibe la próxima compra (<paramref name="diasCubrir"/>).
    /// El stock negativo cuenta como 0; 0 cuando no hay nada que hacer.
    /// Nivel objetivo = el máximo definido, o — si no hay máximo — lo que cubre el consumo
    /// del ciclo más el mínimo de seguridad (nunca menos que el stock crítico).</summary>
    public static double Sugerencia(double stock, double minimo, double critico,
                                    double maximo, double consumoDiario, int diasCubrir)
    {
        stock = Math.Max(0, stock);
        // Target stock for one cycle: daily use times the days to cover, plus the minimum.
        // Example: 3 per day over 10 days with a minimum of 5 gives 35.
        double cubreCiclo = Math.Max(0, consumoDiario) * Math.Max(0, diasCubrir) + Math.Max(0, minimo);
        // Entra al estimador en cuanto el stock queda bajo el cubre-ciclo o llega al mínimo.
        // El STOCK CRÍTICO es el caso extremo: aunque no quede bajo el ciclo (stock fuerte +
        // venta lenta), dispara sugerido siempre.
        bool hayQueReponer = stock < cubreCiclo
                             || (minimo > 0 && stock <= minimo)
                             || (critico > 0 && stock <= critico);
        if (!hayQueReponer) return 0;
        // A set maximum always wins, even when it is below the cycle need. Otherwise the target is
        // the larger of the cycle need and the critical level.
        double objetivo = maximo > 0 ? maximo : Math.Max(cubreCiclo, critico);
        // With a maximum below the current stock this floors at 0 rather than suggesting a
        // negative order.
        return Math.Max(0, objetivo - stock);
    }

    /// <summary>Unidades que admiten fracciones (carne, verdura, vino). Acepta la abreviatura
    /// Y el nombre completo de la unidad del producto. Solo las de peso, volumen, largo o
    /// tiempo: el resto se cuenta entero.</summary>
    public static bool EsFraccionable(string abreviatura, string? nombre = null)
        => UnidadesFraccionables.Contains(Normaliza(abreviatura))
           || UnidadesFraccionables.Contains(Normaliza(nombre));

    /// <summary>Abreviaturas y nombres de unidades fraccionables.</summary>
    private static readonly HashSet<string> UnidadesFraccionables = new(StringComparer.OrdinalIgnoreCase)
    {
        "kg", "kgs", "kilo", "kilos", "kilogramo", "kilogramos",
        "g", "gr", "grs", "gramo", "gramos",
        "lt", "lts", "l", "litro", "litros", "ml", "cc", "mililitro", "mililitros",
        "mt", "mts", "m", "metro", "metros", "cm",
        "hr", "hrs", "hora", "horas",
    };

    /// <summary>Clave de comparación para unidades, robusta a variantes cosméticas:
    /// sin espacios en los extremos y SIN el punto final ("Kg." y "kg" son la misma unidad;
    /// la comparación ignora mayúsculas).</summary>
    internal static string Normaliza(string? t) => (t ?? "").Trim().TrimEnd('.').Trim();

    public static PrioridadCompra PrioridadDe(double stock, double minimo, double critico,
                                              double sugerido)
    {
        // Critical is checked before minimum, so a stock at or below both is ranked Urgente.
        if (critico > 0 && stock <= critico) return PrioridadCompra.Urgente;
        if (minimo > 0 && stock <= minimo) return PrioridadCompra.Pronto;
        return sugerido > 0 ? PrioridadCompra.Reponer : PrioridadCompra.Ok;
    }

    /// <summary>
    /// Días reales del consumo diario. Con poca historia, repartir la venta entre días aún
    /// sin registros inflaría el consumo diario. El período se acota: si el primer registro
    /// (venta o movimiento de producción) es posterior al inicio del período, ese es el piso.
    /// Días completos incluyendo ambos extremos.
    /// </summary>
    public static int DiasReales(DateTime hoy, int periodo, DateTime? primerRegistro)
    {
        // Any non-positive period falls back to 60 days.
        if (periodo <= 0) periodo = 60;
        if (primerRegistro is not { } primero) return periodo;   // sin historia: el período pedido
        // The period counts today, so 30 days starts 29 days back.
        var desde = hoy.Date.AddDays(-(periodo - 1));
        if (primero.Date <= desde) return periodo;               // el historial ya cubre todo
        // The first record date counts as day one. Example: today the 10th, first record the 8th
        // gives 3 days; a date after today still gives at least 1.
        return Math.Max(1, (int)(hoy.Date - primero.Date).TotalDays + 1);
    }

    public static List<FilaEstimador> Calcular(ParametrosEstimador par)
    {
        using var cn = Db.Open();
        return Calcular(cn, par);
    }

    /// <summary>
    /// Sobrecarga sobre una conexión ya abierta.
    /// </summary>
    public static List<FilaEstimador> Calcular(Microsoft.Data.Sqlite.SqliteConnection cn,
                                               ParametrosEstimador par)
    {
        var hoy = (par.Hoy ?? DateTime.Now).Date;
        // Only the listed periods are accepted; any other value silently becomes 60.
        int periodo = Periodos.Contains(par.DiasPeriodo) ? par.DiasPeriodo : 60;
        int diasCubrir = Math.Max(0, par.DiasCubrir);
        long sucursal = par.SucursalId;

        var desde = hoy.AddDays(-(periodo - 1));
        // Bounds are text in the stored date format, so the queries compare strings; the end of
        // today is included.
        var d = desde.ToString("yyyy-MM-dd") + " 00:00:00";
        var h = hoy.ToString("yyyy-MM-dd") + " 23:59:59";

        double tasaIva = Db.Scalar<double>(
            cn, "SELECT IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19)");
        // A negative VAT rate from configuration is treated as 0.
        if (tasaIva < 0) tasaIva = 0;

        // Días reales: desde la primera venta o el primer movimiento de producción de la
        // sucursal; sin registros cae a los días del período.
        var primerRegistro = DateTime.TryParse(
            Db.Scalar<string>(cn, @"
            SELECT MIN(f) FROM (
                SELECT MIN(v.fecha) AS f FROM ventas v
                 WHERE v.sucursal_id = $s AND v.es_venta = 1 AND COALESCE(v.borrado, 0) = 0
                UNION ALL
                SELECT MIN(m.fecha) FROM inventario_movimientos m
                 WHERE m.sucursal_id = $s AND m.doc_ref_tipo = 'PRODUCCION')", ("$s", sucursal)),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var pr) ? pr : (DateTime?)null;
        // Daily use is divided by these days, so short history does not spread sales over days
        // with no records.
        int diasPeriodo = DiasReales(hoy, periodo, primerRegistro);

        // Consumo por venta normal: producto terminado + packs desarmados al componente.
        var consumoVentas = new Dictionary<long, double>();
        // Packs are never counted as products: each pack line is expanded into its components,
        // multiplied by the component quantity per pack.
        foreach (var r in Db.Query(cn, @"
            SELECT pid, SUM(q) AS q FROM (
                SELECT vd.producto_id AS pid, vd.cantidad AS q
                  FROM ventas_detalles vd
                  JOIN ventas v ON v.id = vd.venta_id
                  LEFT JOIN productos pp ON pp.id = vd.producto_id
                 WHERE v.sucursal_id = $s AND v.es_venta = 1 AND COALESCE(v.borrado, 0) = 0
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND UPPER(TRIM(v.estado_pago)) <> 'ANULADO'
                   AND v.fecha >= $d AND v.fecha <= $h
                   AND COALESCE(pp.es_pack, 0) = 0
                UNION ALL
                SELECT pd.componente_id, vd.cantidad * pd.cantidad
                  FROM ventas_detalles vd
                  JOIN ventas v ON v.id = vd.venta_id
                  JOIN productos pp ON pp.id = vd.producto_id AND pp.es_pack = 1
                  JOIN productos_pack_detalle pd ON pd.pack_id = pp.id
                 WHERE v.sucursal_id = $s AND v.es_venta = 1 AND COALESCE(v.borrado, 0) = 0
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND UPPER(TRIM(v.estado_pago)) <> 'ANULADO'
                   AND v.fecha >= $d AND v.fecha <= $h)
             GROUP BY pid", ("$s", sucursal), ("$d", d), ("$h", h)))
            consumoVentas[Convert.ToInt64(r["pid"])] = Convert.ToDouble(r["q"] ?? 0);

        // Gasto por producción asistida: salidas menos entradas de los movimientos de
        // producción y de sus anulaciones. Un neto negativo no suma demanda.
        var consumoProduccion = new Dictionary<long, double>();
        // Cancellation movements are summed together with production, so a cancelled order nets
        // out to zero consumption.
        foreach (var r in Db.Query(cn, @"
            SELECT m.producto_id AS pid,
                   -- Neto de la orden: salidas menos entradas (una corrección que produjo menos
                   -- devuelve insumos como entrada; una anulación devuelve todo)
                   SUM(m.salida) - SUM(m.entrada) AS q
              FROM inventario_movimientos m
             WHERE m.sucursal_id = $s AND COALESCE(m.borrado, 0) = 0
               AND m.doc_ref_tipo IN ('PRODUCCION', 'ANULACION PRODUCCION')
               AND m.fecha >= $d AND m.fecha <= $h
             GROUP BY m.producto_id", ("$s", sucursal), ("$d", d), ("$h", h)))
            consumoProduccion[Convert.ToInt64(r["pid"])] = Math.Max(0, Convert.ToDouble(r["q"] ?? 0));

        // Último proveedor que trajo el producto: última línea de factura por producto
        // conciliado.
        var ultimoProv = new Dictionary<long, (string Rut, string Nombre, string Fecha)>();
        // Reconciled product ids take priority over the raw ones. Credit notes and cancelled
        // invoices are excluded, and ties on date are broken by the higher invoice id.
        foreach (var r in Db.Query(cn, @"
            SELECT pid, rut, nombre, fecha FROM (
                SELECT COALESCE(d.producto_id_conciliado, d.producto_id) AS pid,
                       c.rut_proveedor AS rut, c.razon_social_prov AS nombre, c.fecha,
                       ROW_NUMBER() OVER (PARTITION BY COALESCE(d.producto_id_conciliado, d.producto_id)
                                          ORDER BY c.fecha DESC, c.id DESC) AS n
                  FROM compras_factura_detalle d
                  JOIN compras_factura c ON c.id = d.compra_id
                 WHERE COALESCE(d.producto_id_conciliado, d.producto_id) IS NOT NULL
                   AND c.pago <> 'ANULADO' AND COALESCE(c.borrado, 0) = 0
                   AND c.tipo_doc NOT LIKE 'Nota de%')
             WHERE n = 1"))
        {
            string rut = (Convert.ToString(r["rut"]) ?? "").Trim();
            string nom = (Convert.ToString(r["nombre"]) ?? "").Trim();
            // Only when the invoice lacks a supplier name is the supplier table looked up, falling
            // back to the tax id itself.
            if (nom.Length == 0 && rut.Length > 0)
                nom = Db.Scalar<string>(cn,
                    "SELECT razon_social FROM proveedores WHERE rut = $r LIMIT 1", ("$r", rut)) ?? rut;
            ultimoProv[Convert.ToInt64(r["pid"])] =
                (rut, nom, Convert.ToString(r["fecha"]) ?? "");
        }

        var lista = new List<FilaEstimador>();
        foreach (var r in Db.Query(cn, @"
            SELECT p.id, p.codigo, p.nombre, IFNULL(p.categoria_id, 0) AS categoria_id,
                   IFNULL(c.nombre, '') AS familia,
                   COALESCE(NULLIF(u.abreviatura, ''), u.nombre, '') AS unidad, IFNULL(u.nombre, '') AS unidad_nombre,
                   p.stock_minimo, p.stock_critico, p.stock_maximo, p.iva_exento,
                   " + SqlUltimoCostoNeto + @" AS costo_neto,
                   IFNULL(i.stock, 0) AS stock
              FROM productos p
              LEFT JOIN categorias c ON c.id = p.categoria_id
              LEFT JOIN unidades u ON u.id = p.unidad_id
              LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
             WHERE p.activo = 1 AND p.manejainventario = 1 AND COALESCE(p.es_pack, 0) = 0
               AND COALESCE(p.borrado, 0) = 0", ("$s", sucursal)))
        {
            long pid = Convert.ToInt64(r["id"]);
            double stock = Convert.ToDouble(r["stock"] ?? 0);
            double min = Convert.ToDouble(r["stock_minimo"] ?? 0);
            double crit = Convert.ToDouble(r["stock_critico"] ?? 0);
            double max = Convert.ToDouble(r["stock_maximo"] ?? 0);
            double cv = consumoVentas.GetValueOrDefault(pid);
            double cp = consumoProduccion.GetValueOrDefault(pid);
            // This repeats FilaEstimador.ConsumoDiario so the suggestion uses the same daily rate
            // the row will report.
            double diario = diasPeriodo > 0 ? (cv + cp) / diasPeriodo : 0;

            double sug = Sugerencia(stock, min, crit, max, diario, diasCubrir);
            string unidadAbrev = Convert.ToString(r["unidad"]) ?? "";
            string unidadNombre = Convert.ToString(r["unidad_nombre"]) ?? "";
            // Products counted in whole units round up. Example: 3.2 becomes 4, while 3.0000000001
            // stays 3.
            if (sug > 0 && !EsFraccionable(unidadAbrev, unidadNombre))
                sug = Math.Ceiling(sug - 1e-9);   // descarta el ruido de punto flotante antes de redondear

            // A product with no purchase leaves the tuple at its default, with null strings that
            // are replaced by empty ones below.
            ultimoProv.TryGetValue(pid, out var prov);
            lista.Add(new FilaEstimador
            {
                ProductoId = pid,
                Codigo = (Convert.ToString(r["codigo"]) ?? "").Trim(),
                Nombre = (Convert.ToString(r["nombre"]) ?? "").Trim(),
                CategoriaId = Convert.ToInt64(r["categoria_id"] ?? 0),
                Familia = (Convert.ToString(r["familia"]) ?? "").Trim(),
                Unidad = (Convert.ToString(r["unidad"]) ?? "").Trim(),
                Stock = stock, Minimo = min, Critico = crit, Maximo = max,
                ConsumoVentas = cv, ConsumoProduccion = cp, DiasPeriodo = diasPeriodo,
                Sugerido = sug,
                Prioridad = PrioridadDe(stock, min, crit, sug),
                ProveedorRut = prov.Rut ?? "", ProveedorNombre = prov.Nombre ?? "",
                UltimaCompra = prov.Fecha ?? "",
                CostoNeto = Math.Max(0, Convert.ToDouble(r["costo_neto"] ?? 0)),
                IvaExento = Convert.ToInt64(r["iva_exento"] ?? 0) == 1,
                TasaIva = tasaIva,
            });
        }
        return lista;
    }
}
