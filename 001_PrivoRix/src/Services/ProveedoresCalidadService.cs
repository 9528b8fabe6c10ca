using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Postventa e industria · Proveedores y recepción de insumos: la honestidad de la recepción
/// y el marcador de los proveedores.
///
/// La recepción es trazada: lo que se recibe, lo que se rechaza, por qué, y qué se hizo. El
/// rechazado retiene el lote. El marcador del proveedor se calcula de lo que pasó realmente
/// —entrega a tiempo, % aceptado, precio frente al medio— y la nota sale de los pesos
/// 0,5 / 0,3 / 0,2.
///
/// Cuando un proveedor viene mal (C), la próxima orden sugiere un proveedor mejor (A o B)
/// y dice por qué.
/// </summary>
public static class ProveedoresCalidadService
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ----- recepción -----
    public const string Aceptado = "ACEPTADO", ConObservaciones = "ACEPTADO_CON_OBS", Rechazado = "RECHAZADO";

    /// <summary>Los pesos del marcador y el mínimo de recepciones para proponer cambiar de proveedor.</summary>
    public const double PesoCalidad = 0.50, PesoPuntualidad = 0.30, PesoPrecio = 0.20;
    public const int MinRecepcionesParaCambiar = 3;

    public static readonly (string Codigo, string Nombre)[] Acciones =
    {
        ("",                   "Ninguna"),
        ("DEVOLUCION",         "Devolución al proveedor"),
        ("DESCUENTO",          "Descuento o nota de crédito"),
        ("USO_CONDICIONAL",    "Usar con cuidado (bajo control)"),
    };

    /// <summary>El resultado sale de lo que se marcó. El usuario no lo declara: lo hace.</summary>
    public static string ResultadoDe(double recibida, double rechazada, bool certificado, bool embalaje, bool cantidad, bool especificacion)
    {
        // Fully rejected only when something arrived and the rejected amount reaches it. The 1e-9
        // margin lets a rejected value that differs from received only by floating-point noise
        // still count as total.
        bool rechazado = recibida > 0 && rechazada >= recibida - 1e-9;   // se rechazó todo lo recibido
        // Any partial rejection or any failed check drops to ACEPTADO_CON_OBS, even if all four
        // checks were ticked.
        bool todoBien = certificado && embalaje && cantidad && especificacion && rechazada <= 0;
        return rechazado ? Rechazado : todoBien ? Aceptado : ConObservaciones;
    }

    public static (long Id, string? Error) Registrar(DateTime fecha, string proveedor, long? productoId, long? loteId, long? ocId,
                                                     double recibida, double rechazada, bool certificado, bool embalaje, bool cantidad,
                                                     bool especificacion, string accion, string observacion, bool retenerSiRechaza = true)
    {
        proveedor = (proveedor ?? "").Trim();
        if (proveedor.Length < 2)     return (0, "Indica el proveedor.");
        if (recibida <= 0)            return (0, "Indica cuánto se recibió.");
        // Same 1e-9 tolerance as ResultadoDe, so rejecting exactly what was received is not turned
        // away by rounding.
        if (rechazada < 0 || rechazada > recibida + 1e-9) return (0, "Lo rechazado va de 0 a lo recibido.");
        if (fecha.Date > DateTime.Today) return (0, "La recepción no puede ser de una fecha futura.");
        // An unknown action code is stored as "" ("Ninguna") instead of failing the registration.
        accion = Acciones.Any(a => a.Codigo == accion) ? accion : "";

        // The result is derived from the checks and is never taken from the caller.
        string resultado = ResultadoDe(recibida, rechazada, certificado, embalaje, cantidad, especificacion);
        // Lo que no estuvo bien queda escrito.
        if (resultado != Aceptado && (observacion ?? "").Trim().Length < 3)
            return (0, "Escribe qué estaba mal (queda en la historia del proveedor).");

        using var cn = PrivoRix.Data.Db.Open();
        // When a batch is given, a missing product is filled from that batch. An explicit
        // productoId is kept even if it differs from the batch's product.
        if (loteId.HasValue)
        {
            var lote = LotesService.PorId(cn, loteId.Value);
            if (lote != null) productoId ??= lote.ProductoId;
        }
        PrivoRix.Data.Db.Execute(cn, @"INSERT INTO fabrica_recepciones (fecha, proveedor, producto_id, lote_id, oc_id, recibida, rechazada, certificado, embalaje, cantidad_ok,
                                                           especificacion_ok, resultado, accion, observacion, usuario_id)
                         VALUES ($f, $pv, $p, $l, $oc, $r, $x, $c, $e, $q, $s, $res, $a, $o, $u)",
            ("$f", F(fecha)), ("$pv", proveedor), ("$p", productoId), ("$l", loteId), ("$oc", ocId),
            ("$r", Math.Round(recibida, 3)), ("$x", Math.Round(rechazada, 3)),
            ("$c", certificado ? 1 : 0), ("$e", embalaje ? 1 : 0), ("$q", cantidad ? 1 : 0), ("$s", especificacion ? 1 : 0),
            ("$res", resultado), ("$a", accion), ("$o", (observacion ?? "").Trim()),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        // Read on the same connection straight after the INSERT so the id belongs to this row.
        long id = PrivoRix.Data.Db.LastInsertId(cn);

        // Lo que se rechaza se queda quieto: si no, se sirve igual y el rechazo no vale nada.
        if (resultado == Rechazado && retenerSiRechaza && loteId.HasValue)
            LotesService.Retener(loteId.Value, "Rechazado en la recepción (" + proveedor + ")");
        return (id, null);
    }

    public static void Eliminar(long id)
    {
        using var cn = PrivoRix.Data.Db.Open();
        // Soft delete: the row stays, and every query here filters on IFNULL(borrado,0) = 0.
        PrivoRix.Data.Db.Execute(cn, "UPDATE fabrica_recepciones SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    public sealed record Recepcion(long Id, DateTime Fecha, string Proveedor, long? ProductoId, string Producto,
        long? LoteId, string Lote, long? OcNumero, double Recibida, double Rechazada, bool Certificado, bool Embalaje,
        bool CantidadOk, bool EspecificacionOk, string Resultado, string Accion, string Observacion)
    {
        /// <summary>
        /// Clamped at 0 so rows where rejected exceeds received never show negative accepted stock.
        /// </summary>
        public double Aceptada => Math.Max(0, Recibida - Rechazada);
        public string ResultadoTxt => Resultado == Aceptado ? "Aceptado" : Resultado == Rechazado ? "Rechazado" : "Aceptado con observaciones";
    }

    public static List<Recepcion> Recepciones(DateTime desde, DateTime hasta, string? proveedor = null)
    {
        using var cn = PrivoRix.Data.Db.Open();
        return PrivoRix.Data.Db.Query(cn, @"SELECT r.*, IFNULL(p.nombre,'') AS producto, IFNULL(l.codigo,'') AS lote, oc.numero AS oc_numero
                                FROM fabrica_recepciones r LEFT JOIN productos p ON p.id = r.producto_id LEFT JOIN fabrica_lotes l ON l.id = r.lote_id
                                LEFT JOIN fabrica_oc oc ON oc.id = r.oc_id
                               WHERE IFNULL(r.borrado,0) = 0 AND r.fecha >= $d AND r.fecha <= $h AND ($p IS NULL OR lower(trim(r.proveedor)) = $p)
                               ORDER BY r.fecha DESC, r.id DESC",
            ("$d", F(desde)), ("$h", F(hasta)), ("$p", proveedor == null ? null : Clave(proveedor)))
            .Select(r => new Recepcion(Convert.ToInt64(r["id"]), Fecha(r["fecha"]) ?? DateTime.Today, Convert.ToString(r["proveedor"]) ?? "",
                r["producto_id"] == null ? null : Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
                r["lote_id"] == null ? null : Convert.ToInt64(r["lote_id"]), Convert.ToString(r["lote"]) ?? "",
                r["oc_numero"] == null ? null : Convert.ToInt64(r["oc_numero"]),
                Convert.ToDouble(r["recibida"]), Convert.ToDouble(r["rechazada"]),
                Convert.ToInt64(r["certificado"]) == 1, Convert.ToInt64(r["embalaje"]) == 1, Convert.ToInt64(r["cantidad_ok"]) == 1, Convert.ToInt64(r["especificacion_ok"]) == 1,
                Convert.ToString(r["resultado"]) ?? Aceptado, Convert.ToString(r["accion"]) ?? "", Convert.ToString(r["observacion"]) ?? ""))
            .ToList();
    }

    // ----- marcador de proveedores -----
    public sealed record Evaluacion(string Proveedor, int Compras, double Monto, int Recepciones, int Rechazos,
        double? Calidad, double? Puntualidad, double? IndicePrecio, int ProductosComparados)
    {
        /// <summary>Índice de precio pasado a puntaje: 100 al precio medio o por debajo, baja el doble de lo que cobra de más.</summary>
        public double? PuntajePrecio => IndicePrecio is double idx
            ? Math.Clamp(100 - (idx - 100) * 2.0, 0, 100) : null;

        /// <summary>
        /// Nota 0–100 sobre lo que pasó de verdad. Sin datos el proveedor sale sin nota (null):
        /// un proveedor que todavía no ha servido nada no ha fallado en nada.
        /// </summary>
        public double? Nota
        {
            get
            {
                var partes = new List<(double v, double peso)>();
                if (Calidad is double q) partes.Add((q * 100, PesoCalidad));
                if (Puntualidad is double p) partes.Add((p, PesoPuntualidad));
                if (PuntajePrecio is double pr) partes.Add((pr, PesoPrecio));
                if (partes.Count == 0) return null;
                double sumaPeso = partes.Sum(x => x.peso);
                // Weights are renormalised over the parts that exist. A supplier with only quality
                // 90% and punctuality 80 gets (90·0.5 + 80·0.3)/0.8 = 86.3, so missing data
                // neither helps nor hurts.
                return Math.Round(partes.Sum(x => x.v * x.peso) / sumaPeso, 1);
            }
        }

        /// <summary>
        /// Without a score the class is "—", which Sugerido treats as not C, so a supplier without
        /// data is never replaced.
        /// </summary>
        public string Clase => Nota is double n ? (n >= 85 ? "A" : n >= 70 ? "B" : "C") : "—";
    }

    /// <summary>
    /// Marcador de proveedores de industria. Recoge lo que ya se sabía: el plazo de entrega
    /// (seguimiento de plazos), la recepción (lo que llega bien y lo que no), y el precio frente
    /// al medio (las compras reales: el precio de cada producto suyo entre el precio medio de sus proveedores).
    /// </summary>
    public static List<Evaluacion> Evaluar(int meses = 12, DateTime? hoy = null)
    {
        DateTime H = (hoy ?? DateTime.Today).Date;
        // Cut-off as a yyyy-MM-dd string. This relies on dates being stored as ISO text so the >=
        // comparison orders correctly.
        string desde = F(H.AddMonths(-meses));
        using var cn = PrivoRix.Data.Db.Open();
        // Las compras reales al proveedor, con el producto y el importe de la línea.
        var compras = PrivoRix.Data.Db.Query(cn, @"SELECT f.razon_social_prov AS prov, f.id AS compra, COALESCE(d.producto_id_conciliado, d.producto_id) AS producto, d.cantidad, d.neto
                                       FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                      WHERE f.pago <> 'ANULADO' AND substr(f.fecha,1,10) >= $d AND IFNULL(f.razon_social_prov,'') <> ''",
            ("$d", desde)).Select(r => (prov: (Convert.ToString(r["prov"]) ?? "").Trim(),
                                        compra: Convert.ToInt64(r["compra"]), prod: r["producto"] == null ? 0L : Convert.ToInt64(r["producto"]),
                                        cant: Convert.ToDouble(r["cantidad"]), neto: Convert.ToDouble(r["neto"]))).ToList();
        // Average unit price per product over every supplier, as total neto over total quantity.
        // Only products bought from two or more suppliers qualify, since with a single supplier
        // the index would always be 100.
        var precioProd = compras.Where(c => c.prod > 0 && c.cant > 0 && c.neto > 0).GroupBy(c => c.prod)
            .Where(g => g.Select(x => Clave(x.prov)).Distinct().Count() > 1)   // productos de dos o más proveedores
            .ToDictionary(g => g.Key, g => g.Sum(x => x.neto) / g.Sum(x => x.cant));
        // Las recepciones del periodo y lo que rechazaron.
        var recep = PrivoRix.Data.Db.Query(cn, "SELECT proveedor, recibida, rechazada FROM fabrica_recepciones WHERE IFNULL(borrado,0) = 0 AND fecha >= $d", ("$d", desde))
            .Select(r => (prov: (Convert.ToString(r["proveedor"]) ?? "").Trim(), rec: Convert.ToDouble(r["recibida"]), rech: Convert.ToDouble(r["rechazada"]))).ToList();
        // The ToDictionary throws if two entries from Plazos share the same Clave.
        var plazos = AbastecimientoService.Plazos().ToDictionary(p => Clave(p.Proveedor), p => p.PctATiempo);

        // Los proveedores son los de las compras, los de la recepción y los del seguimiento de plazos.
        var nombres = compras.Select(c => c.prov).Concat(recep.Select(r => r.prov)).Where(n => n.Length > 0)
            .GroupBy(Clave).ToDictionary(g => g.Key, g => g.First());
        // Suppliers that appear only in delivery tracking still get a row. Their name is taken
        // from Plazos because the dictionary key is lower-cased.
        foreach (var p in plazos.Keys.Where(k => !nombres.ContainsKey(k)).ToList()) nombres[p] = AbastecimientoService.Plazos().First(x => Clave(x.Proveedor) == p).Proveedor;

        return nombres.Select(kv =>
        {
            var comp = compras.Where(c => Clave(c.prov) == kv.Key).ToList();
            var rcp = recep.Where(r => Clave(r.prov) == kv.Key).ToList();
            // Quality is the accepted share of everything received, from 0 to 1. It is null when
            // nothing was received, so no score is invented.
            double? calidad = rcp.Sum(r => r.rec) > 0 ? rcp.Sum(r => Math.Max(0, r.rec - r.rech)) / rcp.Sum(r => r.rec) : null;
            // Índice de precio: lo que pagó por cada producto suyo entre el precio medio de todos sus
            // proveedores (media ponderada por el importe comprado). 100 = al precio medio; por encima, cobra caro.
            var con = comp.Where(c => c.prod > 0 && c.cant > 0 && c.neto > 0 && precioProd.ContainsKey(c.prod)).GroupBy(c => c.prod).ToList();
            // Price index weighted by spend: for each product, the supplier's average unit price
            // is divided by the all-supplier average and weighted by the neto paid for it.
            // Example: 110 vs 100 on 1000 spent and 90 vs 100 on 3000 spent gives (1.1·1000 +
            // 0.9·3000)/4000·100 = 95.
            double? idx = con.Count > 0 ? Math.Round(con.Sum(g => g.Sum(x => x.neto) / g.Sum(x => x.cant) / precioProd[g.Key] * g.Sum(x => x.neto)) / con.Sum(g => g.Sum(x => x.neto)) * 100, 1) : null;
            return new Evaluacion(kv.Value, comp.Select(c => c.compra).Distinct().Count(), Math.Round(comp.Sum(c => c.neto), 0),
                rcp.Count, rcp.Count(r => r.rech > 0), calidad, plazos.GetValueOrDefault(kv.Key), idx, con.Count);
        }).OrderBy(e => e.Nota ?? 101).ThenBy(e => e.Proveedor).ToList();
    }

    /// <summary>
    /// El proveedor sugerido por el marcador: si el último viene mal (C), uno que lo ha hecho bien
    /// con el mismo producto. No se intenta si la industria no está activa.
    /// </summary>
    public static (string Proveedor, string Motivo) Sugerido(SqliteConnection cn, long productoId, string ultimo, IReadOnlyList<Evaluacion>? evaluaciones = null)
    {
        // Returns the same supplier with an empty reason whenever no change is proposed. Callers
        // can rely on an empty reason meaning "no suggestion".
        if (!Session.IndustriaActiva() || ultimo.Trim().Length == 0) return (ultimo, "");
        // When no evaluations are passed this runs the full Evaluar, which is costly per call.
        // Pass a shared list when suggesting for many products.
        var ev = (evaluaciones ?? Evaluar()).ToDictionary(e => Clave(e.Proveedor));
        // A C grade alone is not enough. At least MinRecepcionesParaCambiar inspections are needed
        // so one bad delivery doesn't trigger a switch.
        if (!ev.TryGetValue(Clave(ultimo), out var e) || e.Clase != "C" || e.Recepciones < MinRecepcionesParaCambiar)
            return (ultimo, "");   // el último no viene mal (o no hay con qué comparar)
        // De entre los que ha usado de este producto, el de mejor nota que no sea él y que sea A o B.
        var otros = PrivoRix.Data.Db.Query(cn, @"SELECT DISTINCT trim(f.razon_social_prov) AS prov FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                    WHERE COALESCE(d.producto_id_conciliado, d.producto_id) = $p AND f.pago <> 'ANULADO' AND substr(f.fecha,1,10) >= $d",
            ("$p", productoId), ("$d", F(DateTime.Today.AddYears(-1)))).Select(r => Convert.ToString(r["prov"]) ?? "")
            .Where(p => Clave(p) != Clave(ultimo) && ev.TryGetValue(Clave(p), out var x) && x.Clase is "A" or "B")
            .OrderByDescending(p => ev[Clave(p)].Nota).ToList();
        return otros.Count > 0
            ? (otros[0], $"{ultimo} tiene nota C ({e.Nota:0}); {otros[0]} tiene {ev[Clave(otros[0])].Clase} ({ev[Clave(otros[0])].Nota:0})")
            : (ultimo, "");
    }

    // ----- ayudas -----
    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Dates parse under the invariant culture so the machine's locale does not change how stored
    /// text is read.
    /// </summary>
    static DateTime? Fecha(object? v) => DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    /// <summary>
    /// The supplier key: trimmed and lower-cased with invariant rules, used everywhere suppliers
    /// from different sources are matched.
    /// </summary>
    static string Clave(string proveedor) => (proveedor ?? "").Trim().ToLowerInvariant();
}
