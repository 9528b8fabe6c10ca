/*
 * Computes two inventory views from the SQLite database. Disponibles works for one branch: it
 * collects pending-order reservations, finished but undelivered production and retained lots into
 * per-product dictionaries, and writes a text trail for each product. It then builds one
 * Disponible per stock-managed product from those figures, its physical stock and what is on the
 * way. Analizar works across all branches: it totals period consumption and current stock, rolls
 * today's stock back to the period start and ranks products into ABC classes by consumed value.
 */
using System.Globalization;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Inventario industrial (por procesos): stock disponible que cruza existencias con las
/// reservas (órdenes pendientes), por entregar (órdenes entregadas sin venta), retenidos (cuarentena)
/// y lo que viene en camino, y ABC/rotación por consumo (requisiciones a producción + ventas).</summary>
public static class InventarioIndustriaService
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Gives yyyy-MM-dd in the invariant culture, so it compares as text against substr(fecha,1,10)
    /// in the queries.
    /// </summary>
    static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Matches movement types whose uppercase text contains one of these fragments, or equals STOCK
    /// INICIAL. The exits of these movements are not counted as consumption.
    /// </summary>
    const string SqlNoEsConsumo = @"(upper(m.tipo) LIKE '%TRASL%' OR upper(m.tipo) LIKE '%TRASP%' OR upper(m.tipo) LIKE '%AJUSTE%'
                                             OR upper(m.tipo) LIKE '%AUDITOR%' OR upper(m.tipo) LIKE '%CONTEO%' OR upper(m.tipo) = 'STOCK INICIAL')";

    public sealed record Disponible(long ProductoId, string Codigo, string Nombre, string Unidad,
        double Fisico, double ReservadoOrdenes, double PorEntregar, double Retenido, double EnCamino,
        double Minimo, double CostoUnit, IReadOnlyList<string> Detalle)
    {
        /// <summary>Lo que de verdad queda libre una vez cubiertas órdenes, entregas y retenciones.</summary>
        public double Libre => Math.Round(Fisico - ReservadoOrdenes - PorEntregar - Retenido, 4);
        /// <summary>
        /// The 1e-9 tolerance keeps floating-point noise near zero from marking a product as
        /// committed.
        /// </summary>
        public bool Comprometido => Libre < -0.000000001;
        /// <summary>
        /// Example: Fisico 10, reserved 6, to deliver 3, retained 2 gives Libre -1. With EnCamino
        /// 1, the sum is 0, so the shortfall counts as covered.
        /// </summary>
        public bool CubiertoEnCamino => Comprometido && Libre + EnCamino >= -0.000000001;
        public bool FaltaSinPedir => Comprometido && !CubiertoEnCamino;
        /// <summary>
        /// Only applies when the product is not already committed and has a positive minimum.
        /// </summary>
        public bool BajoMinimo => !Comprometido && Minimo > 0 && Libre < Minimo;
        public bool ConReservas => ReservadoOrdenes > 0 || PorEntregar > 0 || Retenido > 0;
    }

    public static List<Disponible> Disponibles(long sucursalId, DateTime? hoy = null)
    {
        var hoy0 = (hoy ?? DateTime.Today).Date;
        using var cn = Db.Open();

        // ----- Reservado por órdenes de producción pendientes (fórmula vigente) -----
        var reservado = new Dictionary<long, double>();
        var detalle = new Dictionary<long, List<string>>();
        // Appends a readable line to the product's detail trail, creating the list on first use.
        void Anotar(long prod, string linea)
        {
            if (!detalle.TryGetValue(prod, out var l)) detalle[prod] = l = new List<string>();
            l.Add(linea);
        }
        foreach (var o in Db.Query(cn, @"SELECT o.id, o.numero FROM produccion_ordenes o
                                         WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE' AND o.sucursal_id = $s ORDER BY o.numero",
            ("$s", sucursalId)))
        {
            var productos = Db.Query(cn, "SELECT producto_id, cantidad_pedida FROM produccion_ordenes_detalle WHERE orden_id = $o", ("$o", o["id"]))
                .Select(r => (Prod: Convert.ToInt64(r["producto_id"]), Cant: Convert.ToDouble(r["cantidad_pedida"]))).ToList();
            if (productos.Count == 0) continue;
            // Expands each pending order's products into input needs. Only stock-controlled inputs
            // with a positive need add to the reservation.
            foreach (var need in ProduccionService.InsumosPara(cn, productos, sucursalId, out _).Where(i => i.ControlaStock && i.Necesario > 0))
            {
                reservado[need.InsumoId] = reservado.GetValueOrDefault(need.InsumoId) + need.Necesario;
                Anotar(need.InsumoId, $"Orden N° {o["numero"]}: {need.Necesario.ToString("0.###", InvComun.Cl)}");
            }
        }

        // ----- Producción terminada no entregada -----
        var porEntregar = new Dictionary<long, double>();
        // Only finished orders that have a client and no sale count. The delivered quantity is
        // used if set, otherwise the produced quantity.
        foreach (var r in Db.Query(cn, @"SELECT d.producto_id, o.numero, IFNULL(c.razon_social,'') AS cliente, IFNULL(d.cantidad_entregada, d.cantidad_producida) AS c
                                            FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id LEFT JOIN clientes c ON c.id = o.cliente_id
                                           WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'TERMINADO' AND o.cliente_id IS NOT NULL AND o.venta_id IS NULL
                                             AND o.sucursal_id = $s", ("$s", sucursalId)))
        {
            var prod = Convert.ToInt64(r["producto_id"]);
            var c = Convert.ToDouble(r["c"]);
            if (c <= 0) continue;
            porEntregar[prod] = porEntregar.GetValueOrDefault(prod) + c;
            Anotar(prod, $"Por entregar a {r["cliente"]} (orden N° {r["numero"]}): {c.ToString("0.###", InvComun.Cl)}");
        }

        // ----- Retenido: lotes en cuarentena/vencidos con saldo -----
        var retenido = new Dictionary<long, double>();
        foreach (var l in LotesService.Retenidos(hoy0))
        {
            // Input lots use their remaining balance, and other lots use their quantity. Lots with
            // nothing left are skipped.
            var saldo = l.EsInsumo ? l.Saldo : l.Cantidad;
            if (saldo <= 0) continue;
            retenido[l.ProductoId] = retenido.GetValueOrDefault(l.ProductoId) + saldo;
            Anotar(l.ProductoId, $"Lote {l.Codigo} {(l.Retenido ? "retenido (" + l.MotivoRetencion + ")" : "vencido")}: { saldo.ToString("0.###", InvComun.Cl)}");
        }

        var enCamino = OrdenesCompraService.EnCamino(cn);

        // conjunto de productos a considerar
        var prods = new HashSet<long>(reservado.Keys.Concat(porEntregar.Keys).Concat(retenido.Keys));
        // Also includes products with nonzero stock in this branch, even if nothing reserves them.
        foreach (var r in Db.Query(cn, @"SELECT producto_id FROM inventarios WHERE sucursal_id = $s AND stock <> 0", ("$s", sucursalId)))
            prods.Add(Convert.ToInt64(r["producto_id"]));

        var lista = new List<Disponible>();
        foreach (var prod in prods)
        {
            var p = Db.Query(cn, @"SELECT p.codigo, p.nombre, IFNULL(p.stock_minimo,0) AS minimo, IFNULL(p.manejainventario,1) AS mi,
                                          COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                     FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p", ("$p", prod)).FirstOrDefault();
            // A null manejainventario defaults to 1, so only products explicitly marked otherwise,
            // or missing, are skipped.
            if (p is null || Convert.ToInt64(p["mi"]) != 1) continue; // no maneja inventario
            var fisico = InvComun.StockEn(cn, prod, sucursalId);
            // Caps the retained amount at the physical stock, and at zero when stock is negative.
            // Example: retained 5 with stock 3 gives 3, and with stock -2 gives 0.
            var ret = Math.Min(retenido.GetValueOrDefault(prod), Math.Max(0, fisico));
            lista.Add(new Disponible(prod,
                Convert.ToString(p["codigo"]) ?? "", Convert.ToString(p["nombre"]) ?? "", Convert.ToString(p["unidad"]) ?? "",
                fisico,
                Math.Round(reservado.GetValueOrDefault(prod), 4),
                Math.Round(porEntregar.GetValueOrDefault(prod), 4),
                Math.Round(ret, 4),
                enCamino.GetValueOrDefault(prod),
                Convert.ToDouble(p["minimo"]),
                MermasService.CostoUnitario(cn, prod),
                detalle.GetValueOrDefault(prod) ?? new List<string>()));
        }
        // Puts committed products first, then those below minimum, then those with any
        // reservation, then orders by name.
        return lista.OrderByDescending(x => x.Comprometido).ThenByDescending(x => x.BajoMinimo)
                    .ThenByDescending(x => x.ConReservas).ThenBy(x => x.Nombre).ToList();
    }

    // =================================== ABC + RC + DR ===================================

    public const double LimiteA = 0.80, LimiteB = 0.95;

    public sealed record Item(long ProductoId, string Codigo, string Nombre, string Unidad,
        double Consumo, double CostoUnit, double StockHoy, double StockInicio, int Dias)
    {
        public double Valor => Consumo * CostoUnit;
        public double ValorStock => Math.Max(0, StockHoy) * CostoUnit;
        public double PctAcumulado { get; init; }
        public char Clase { get; init; } = '-';
        // Promedio = (stock al inicio del período + stock actual) / 2, por unidades (no por valor).
        public double Promedio => Math.Max(0, (Math.Max(0, StockHoy) + Math.Max(0, StockInicio)) / 2.0);
        public double? Rotacion => Promedio > 0 ? Consumo / Promedio : null;
        public double? RotacionAnual => Rotacion is { } r && Dias > 0 ? r * 365.0 / Dias : null;
        // Días de inventario (sobre el promedio) y cobertura (sobre el stock actual) al ritmo de consumo del período.
        public double? DiasInventario => Consumo > 0 && Dias > 0 ? Promedio / (Consumo / Dias) : null;
        public double? Cobertura => Consumo > 0 && Dias > 0 ? Math.Max(0, StockHoy) / (Consumo / Dias) : null;
        public bool SinMovimiento => Consumo <= 0 && StockHoy > 0;
    }

    public static List<Item> Analizar(DateTime desde, DateTime hasta)
    {
        // The period is inclusive of both dates: 1 to 31 of a month gives 31. If hasta is earlier,
        // it is clamped to 1 so per-day rates never divide by zero.
        var dias = Math.Max(1, (int)(hasta.Date - desde.Date).TotalDays + 1);
        using var cn = Db.Open();
        // Sums entries and exits from desde up to now, with no upper bound, so current stock can
        // be rolled back to the period start.
        var saldo = Db.Query(cn, $@"SELECT m.producto_id,
                                         SUM(CASE WHEN (upper(m.tipo) LIKE '%TRASL%' OR upper(m.tipo) LIKE '%TRASP%' OR upper(m.tipo) LIKE '%AJUSTE%'
                                             OR upper(m.tipo) LIKE '%AUDITOR%' OR upper(m.tipo) LIKE '%CONTEO%' OR upper(m.tipo) = 'STOCK INICIAL') THEN 0 ELSE m.salida END) AS consumo,
                                         SUM(m.entrada) AS entradas, SUM(m.salida) AS salidas
                                    FROM inventario_movimientos m
                                   WHERE substr(m.fecha,1,10) >= $d GROUP BY m.producto_id", ("$d", F(desde)))
            .ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => r);
        // Consumption counts only exits inside the period, excluding the movement types in
        // SqlNoEsConsumo. This query covers all branches.
        var consumoPorProducto = Db.Query(cn, $@"SELECT m.producto_id, SUM(m.salida) AS c FROM inventario_movimientos m
                                              WHERE substr(m.fecha,1,10) >= $d AND substr(m.fecha,1,10) <= $h AND NOT {SqlNoEsConsumo}
                                              GROUP BY m.producto_id", ("$d", F(desde)), ("$h", F(hasta)))
            .ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => Convert.ToDouble(r["c"]));
        // Current stock is summed over every branch.
        var stockActual = Db.Query(cn, "SELECT producto_id, SUM(stock) AS s FROM inventarios GROUP BY producto_id")
            .ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => Convert.ToDouble(r["s"]));
        // Candidates are products with positive consumption or positive total stock.
        var prods = consumoPorProducto.Where(k => k.Value > 0).Select(k => k.Key)
            .Concat(stockActual.Where(k => k.Value > 0).Select(k => k.Key)).ToHashSet();
        var items = new List<Item>();
        foreach (var prod in prods)
        {
            var p = Db.Query(cn, @"SELECT p.codigo, p.nombre, IFNULL(p.manejainventario,1) AS mi, IFNULL(p.activo,1) AS activo,
                                          COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                     FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p", ("$p", prod)).FirstOrDefault();
            if (p is null || Convert.ToInt64(p["mi"]) != 1) continue;
            var hoy = stockActual.GetValueOrDefault(prod);
            var mov = saldo.GetValueOrDefault(prod);
            // Rolls current stock back over the movements since desde. Example: stock 50, entries
            // 30, exits 20 gives a start stock of 40. With no movements, the start equals today.
            var inicio = mov is null ? hoy : hoy - Convert.ToDouble(mov["entradas"]) + Convert.ToDouble(mov["salidas"]);
            items.Add(new Item(prod, Convert.ToString(p["codigo"]) ?? "", Convert.ToString(p["nombre"]) ?? "", Convert.ToString(p["unidad"]) ?? "",
                Math.Round(consumoPorProducto.GetValueOrDefault(prod), 4), MermasService.CostoUnitario(cn, prod), hoy, inicio, dias));
        }
        // Example for the Item figures: consumption 120 over 30 days with an average of 40 gives
        // rotation 3, annual 36.5 and 10 days of inventory.
        var total = items.Sum(i => i.Valor);
        var result = new List<Item>();
        double acum = 0;
        // Orders by value, highest first, so classes accumulate from the most valuable product
        // down.
        foreach (var i in items.OrderByDescending(i => i.Valor).ThenBy(i => i.Nombre))
        {
            // Items with no positive value get class '-' and a cumulative share of 1, and they do
            // not add to the running total.
            if (i.Valor <= 0) { result.Add(i with { PctAcumulado = 1, Clase = '-' }); continue; }
            // The class uses the share accumulated before this item. Example with values 70, 20
            // and 10 out of 100: the shares before are 0, 0.70 and 0.90, giving A, A and B.
            // PctAcumulado then stores the share after each item: 0.7, 0.9 and 1.0.
            var pct = total > 0 ? acum / total : 0;
            acum += i.Valor;
            result.Add(i with { PctAcumulado = total > 0 ? acum / total : 0, Clase = pct < LimiteA ? 'A' : pct < LimiteB ? 'B' : 'C' });
        }
        return result;
    }
}
