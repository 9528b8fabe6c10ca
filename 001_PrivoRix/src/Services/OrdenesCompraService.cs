using PrivoRix.Data;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Órdenes de compra a proveedores. La orden NO es gasto ni afecta al Estado de Resultados: la compra
/// real se registra aparte al llegar la mercadería —vía Compras→Factura— y la orden cambia a «recibida» enlazando
/// esa compra. Mientras la orden está abierta (borrador o enviada) cuenta como COMPROMISO: baja lo disponible del
/// catálogo y cuenta en la Planificación de materiales. Nunca se borra una orden ya recibida o anulada: el historial
/// de lo que se pidió y a qué precio es información que sirve para comparar proveedores y detectar desviaciones.</summary>
public static class OrdenesCompraService
{
    public const string Borrador = "BORRADOR", Enviada = "ENVIADA", Recibida = "RECIBIDA", Anulada = "ANULADA";
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Cantidad a un dictionary producto_id→cantidad: lo que ya está comprometido (en órdenes abiertas),
    /// para descontarlo de lo que el MRP o los puntos de pedido dicen que hay que comprar.</summary>
    public static Dictionary<long, double> EnCamino(SqliteConnection cn)
    {
        // Any failure, not just a missing table, returns an empty map, which callers read as
        // nothing committed.
        try
        {
            return Db.Query(cn, @"SELECT d.producto_id, SUM(d.cantidad) AS c FROM fabrica_oc_detalle d JOIN fabrica_oc o ON o.id = d.oc_id
                                   WHERE o.estado IN ('BORRADOR','ENVIADA') AND IFNULL(o.borrado,0) = 0 GROUP BY d.producto_id")
                .ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => Convert.ToDouble(r["c"]));
        }
        catch { return new(); }   // antes de aplicar la migración la tabla no existe
    }

    /// <summary>Lo que ESTÁ pedido por fecha de entrega: para dónde ya estoy comprando. No es necesidad bruta,
    /// es el compromiso real de compra por delante, día a día.</summary>
    public static List<(long ProductoId, DateTime Cuando, double Cantidad)> Recepciones(SqliteConnection cn)
    {
        try
        {
            // An order with no delivery date uses the date part of its creation date; a value that
            // won't parse falls back to today.
            return Db.Query(cn, @"SELECT d.producto_id, IFNULL(o.para_fecha, substr(o.fecha,1,10)) AS f, SUM(d.cantidad) AS c
                                    FROM fabrica_oc_detalle d JOIN fabrica_oc o ON o.id = d.oc_id
                                   WHERE o.estado IN ('BORRADOR','ENVIADA') AND IFNULL(o.borrado,0) = 0 GROUP BY d.producto_id, f")
                .Select(r => (Convert.ToInt64(r["producto_id"]),
                              DateTime.TryParse(Convert.ToString(r["f"]), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d.Date : DateTime.Today,
                              Convert.ToDouble(r["c"])))
                .ToList();
        }
        catch { return new(); }
    }

    // ---------- Leer ----------
    private static Orden Leer(SqliteConnection cn, Dictionary<string, object?> r)
    {
        long id = Convert.ToInt64(r["id"]);
        var lineas = Db.Query(cn, @"SELECT d.id, d.producto_id, IFNULL(p.codigo,'') AS codigo, COALESCE(NULLIF(d.descripcion,''), p.nombre, '') AS descr,
                                           COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, d.cantidad, d.neto_unitario
                                      FROM fabrica_oc_detalle d LEFT JOIN productos p ON p.id = d.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                     WHERE d.oc_id = $o ORDER BY d.id", ("$o", id))
            .Select(l => new Linea(Convert.ToInt64(l["id"]), Convert.ToInt64(l["producto_id"]), Convert.ToString(l["codigo"]) ?? "",
                Convert.ToString(l["descr"]) ?? "", Convert.ToString(l["unidad"]) ?? "", Convert.ToDouble(l["cantidad"]), Convert.ToDouble(l["neto_unitario"])))
            .ToList();
        // obra_id and obra_cargada are read with TryGetValue, so rows without those columns load
        // as the Despensa and not loaded.
        return new Orden(id, Convert.ToInt64(r["numero"]), r["proveedor_id"] is null ? null : Convert.ToInt64(r["proveedor_id"]),
            Convert.ToString(r["proveedor"]) ?? "", Convert.ToString(r["rut_proveedor"]) ?? "",
            LeerFecha(r["fecha"]) ?? DateTime.Today, LeerFecha(r["para_fecha"]), Convert.ToString(r["estado"]) ?? Borrador,
            Convert.ToString(r["observacion"]) ?? "", r["compra_id"] is null ? null : Convert.ToInt64(r["compra_id"]), lineas,
            r.TryGetValue("obra_id", out var o) && o is not null and not DBNull ? Convert.ToInt64(o) : null,
            r.TryGetValue("obra_id", out var on) && on is not null and not DBNull
                ? PrivoRix.Data.Db.Scalar<string>(cn, "SELECT codigo || ' · ' || nombre FROM obras WHERE id = $o", ("$o", Convert.ToInt64(on))) ?? "" : "",
            r.TryGetValue("obra_cargada", out var oc) && oc is not null and not DBNull && Convert.ToInt64(oc) == 1);
    }

    /// <summary>Ahora las órdenes pueden ser BORRADOR (se están afinando), ENVIADA, RECIBIDA o ANULADA. Por defecto
    /// se muestran los borradores y las enviadas (abiertas); las recibidas y anuladas quedan como historial de lo
    /// que se pidió y a qué precio fue —la fuente para comparar proveedores y precios a lo largo del tiempo.</summary>
    public static List<Orden> Lista(bool conCerradas)
    {
        using var cn = Db.Open();
        // Drafts are listed first, then sent orders, then the rest, newest number first, capped at
        // 400 rows.
        return Db.Query(cn, @"SELECT * FROM fabrica_oc WHERE IFNULL(borrado,0) = 0 " + (conCerradas ? "" : "AND estado IN ('BORRADOR','ENVIADA')") + @"
                               ORDER BY estado = 'BORRADOR' DESC, estado = 'ENVIADA' DESC, numero DESC LIMIT 400")
            .Select(r => Leer(cn, r)).ToList();
    }

    public static Orden? De(long id)
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT * FROM fabrica_oc WHERE id = $i AND IFNULL(borrado,0) = 0", ("$i", id)).Select(r => Leer(cn, r)).FirstOrDefault();
    }

    // ---------- Alta ----------
    private static (long? Id, string Nombre, string Rut) Proveedor(SqliteConnection cn, string nombre)
    {
        nombre = (nombre ?? "").Trim();
        // Matches the business name case- and space-insensitively, or the exact RUT when the
        // master has one; among duplicates an active supplier wins.
        var prov = Db.Query(cn, "SELECT id, razon_social, rut FROM proveedores WHERE lower(trim(razon_social)) = lower($n) OR (rut <> '' AND rut = $n) ORDER BY activo DESC LIMIT 1",
            ("$n", nombre)).FirstOrDefault();
        var rut = Convert.ToString(prov?["rut"]) ?? "";
        // With no master record, or one without a RUT, the name is returned as typed and the RUT
        // comes from the most recent invoice under that name, or stays empty.
        if (rut.Length == 0)  // si no está en el maestro, tomar el de una compra previa con el mismo nombre (lo guarda la OC para la factura)
            rut = Db.Scalar<string>(cn, "SELECT rut_proveedor FROM compras_factura WHERE lower(trim(razon_social_prov)) = lower($n) AND rut_proveedor <> '' ORDER BY fecha DESC LIMIT 1", ("$n", nombre)) ?? "";
        return (prov is null ? null : Convert.ToInt64(prov["id"]), prov is null ? nombre : Convert.ToString(prov["razon_social"]) ?? nombre, rut);
    }

    /// <summary>Crea la orden con sus líneas {productoId, cantidad, costoNetoUnit} y, si <paramref name="paraFecha"/>,
    /// marca cuándo se necesita. No está enviada aún: queda en borrador hasta que se envía o se anula.</summary>
    /// <returns>id de la orden creada y su N° correlativo, para que el que la llama lo muestre donde quiere
    /// —la planificación informa el N° de cada OC generada en un aviso, en vez de tener que mirar la lista a parte—.</returns>
    public static (long Id, long Numero, string? Error) Crear(string proveedor, DateTime? paraFecha, IReadOnlyList<(long ProductoId, double Cantidad, double CostoNeto)> lineas,
                                                              string observacion = "", DateTime? hoy = null)
    {
        if ((proveedor ?? "").Trim().Length < 2) return (0, 0, "Indica el proveedor.");
        // Lines with zero or negative quantity are dropped silently rather than rejected, so a
        // list of only zeros reports that there is nothing to buy.
        var ls = lineas.Where(l => l.Cantidad > 0).ToList();
        if (ls.Count == 0) return (0, 0, "La orden no tiene nada que comprar.");
        if (ls.Any(l => l.CostoNeto < 0)) return (0, 0, "El precio no puede ser negativo.");
        using var cn = Db.Open();
        // The supplier lookup runs before the transaction opens, so it reads master data without
        // holding the write lock.
        var prov = Proveedor(cn, proveedor);
        using var tx = cn.BeginTransaction();
        // The next number is MAX+1 read inside the same transaction as the insert, so the read and
        // the insert commit together; an empty table starts at 1.
        long numero = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero), 0) + 1 FROM fabrica_oc");
        Db.Execute(cn, @"INSERT INTO fabrica_oc (numero, proveedor_id, proveedor, rut_proveedor, fecha, para_fecha, estado, observacion, usuario_id)
                         VALUES ($n, $pi, $p, $r, $f, $pf, 'BORRADOR', $o, $u)",
            ("$n", numero), ("$pi", (object?)prov.Id ?? null), ("$p", prov.Nombre), ("$r", prov.Rut),
            ("$f", (hoy ?? DateTime.Today).ToString("yyyy-MM-dd", Inv)), ("$pf", paraFecha?.ToString("yyyy-MM-dd", Inv)), ("$o", (observacion ?? "").Trim()),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        long id = Db.LastInsertId(cn);
        foreach (var l in ls)
            Db.Execute(cn, @"INSERT INTO fabrica_oc_detalle (oc_id, producto_id, descripcion, cantidad, neto_unitario) VALUES ($o, $p, (SELECT nombre FROM productos WHERE id = $p), $c, $n)",
                ("$o", id), ("$p", l.ProductoId), ("$c", l.Cantidad), ("$n", Math.Round(l.CostoNeto, 2)));
        tx.Commit();
        ConsultaVentaService.Auditar("compras", "oc_crear", "orden_compra", id, $"Orden de compra N° {numero} a {prov.Nombre} ({ls.Count} insumos)", "info");
        return (id, numero, null);
    }

    /// <summary>Genera las órdenes que necesitan compra a partir de las líneas de <see cref="IndustriaService.Mrp"/>,
    /// una por proveedor (lo que no tenga proveedor conocido se amontona en «Proveedor por definir», para revisarlo
    /// y separarlo a mano antes de enviarla). Con fecha de entrega: la del primer día en que ese insumo falta, o en
    /// tres días si no hay fecha, y nunca antes de hoy. Devuelve cuántas se crearon, cuántas líneas llevan y el error
    /// de cada proveedor cuya orden no se pudo crear.</summary>
    public static (int Creadas, int Lineas, List<string> Detalle) GenerarDesdeMrp(IEnumerable<IndustriaService.LineaMrp> mrp, DateTime? hoy = null)
    {
        var detalle = new List<string>();
        var pedir = mrp.Where(l => l.Sugerido > 0).ToList();
        int creadas = 0, lineas = 0;
        // Grouping is by the trimmed supplier text, so every line with a blank supplier lands in
        // one order under the placeholder name, which Crear then resolves like any typed name.
        foreach (var grupo in pedir.GroupBy(l => l.Proveedor.Trim().Length > 0 ? l.Proveedor.Trim() : "Proveedor por definir"))
        {
            var fecha = (hoy ?? DateTime.Today).Date;
            // Takes the earliest date any line in this supplier's group falls short; a group with
            // no dates gets today + 3. Example: today the 10th, lines short on the 14th and 12th
            // give the 12th; no dates gives the 13th.
            var paraCuando = grupo.Where(l => l.Cuando is not null).Select(l => l.Cuando!.Value.Date).DefaultIfEmpty(fecha.AddDays(3)).Min();
            // A date already past would ask for a delivery before today, so it is pulled up to
            // today.
            if (paraCuando < fecha) paraCuando = fecha;   // lo que ya debió llegar se pide para hoy
            // Each group is created in its own transaction, so a failing supplier only adds a line
            // to the detail list and the orders already created stay.
            var res = Crear(grupo.Key, paraCuando,
                            grupo.Select(l => (l.InsumoId, l.Sugerido, l.CostoUnit)).ToList(),
                            "Generada desde la Planificación de materiales", hoy);
            if (res.Error is not null) detalle.Add($"{grupo.Key}: {res.Error}");
            else { creadas++; lineas += grupo.Count(); }
        }
        return (creadas, lineas, detalle);
    }

    /// <summary>Reemplaza las líneas: el operador pone y saca insumos según va.
    /// Solo se edita en borrador: una orden ya enviada es la que está yendo al proveedor y no se cambia.</summary>
    public static string? Guardar(long id, string proveedor, DateTime? paraFecha, string observacion,
                                  IReadOnlyList<(long Id, double Cantidad, double CostoNeto)> lineas,
                                  IReadOnlyList<(long ProductoId, double Cantidad, double CostoNeto)>? nuevas = null)
    {
        nuevas ??= Array.Empty<(long, double, double)>();
        if ((proveedor ?? "").Trim().Length < 2) return "Indica el proveedor.";
        if (lineas.Any(l => l.Cantidad < 0 || l.CostoNeto < 0) || nuevas.Any(l => l.Cantidad < 0 || l.CostoNeto < 0)) return "Las cantidades y los precios no pueden ser negativos.";
        // Refuses when every existing and new line is zero or less, because saving would leave an
        // order with no lines; emptying is done by cancelling instead.
        if (lineas.All(l => l.Cantidad <= 0) && nuevas.All(l => l.Cantidad <= 0)) return "La orden quedaría vacía: si ya no se necesita, anúlala.";
        using var cn = Db.Open();
        // The state check runs before the transaction, so the order must be a draft at the moment
        // of reading; a missing id returns null and is also refused.
        if (Db.Scalar<string>(cn, "SELECT estado FROM fabrica_oc WHERE id = $i", ("$i", id)) != Borrador) return "Solo se edita una orden en borrador.";
        var prov = Proveedor(cn, proveedor);
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "UPDATE fabrica_oc SET proveedor_id = $pi, proveedor = $p, rut_proveedor = $r, para_fecha = $pf, observacion = $o,\n" +
            "                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$pi", (object?)prov.Id ?? null), ("$p", prov.Nombre), ("$r", prov.Rut),
            ("$pf", paraFecha?.ToString("yyyy-MM-dd", Inv)), ("$o", (observacion ?? "").Trim()), ("$i", id));
        foreach (var l in lineas)
        {
            // A zero quantity deletes the line. The oc_id condition keeps a line id from another
            // order from being touched.
            if (l.Cantidad <= 0) Db.Execute(cn, "DELETE FROM fabrica_oc_detalle WHERE id = $l AND oc_id = $o", ("$l", l.Id), ("$o", id));
            else Db.Execute(cn, "UPDATE fabrica_oc_detalle SET cantidad = $c, neto_unitario = $n WHERE id = $l AND oc_id = $o",
                ("$c", l.Cantidad), ("$n", Math.Round(l.CostoNeto, 2)), ("$l", l.Id), ("$o", id));
        }
        // New lines with zero quantity are skipped, not stored.
        foreach (var l in nuevas.Where(x => x.Cantidad > 0))
            Db.Execute(cn, "INSERT INTO fabrica_oc_detalle (oc_id, producto_id, descripcion, cantidad, neto_unitario) VALUES ($o, $p, (SELECT nombre FROM productos WHERE id = $p), $c, $n)",
                ("$o", id), ("$p", l.ProductoId), ("$c", l.Cantidad), ("$n", Math.Round(l.CostoNeto, 2)));
        tx.Commit();
        return null;
    }

    /// <summary>Borrador → enviada al proveedor: el compromiso de compra ya está ahí de verdad, aunque la
    /// mercadería aún no llegue ni se haya registrado la factura.</summary>
    public static string? MarcarEnviada(long id)
    {
        using var cn = Db.Open();
        if (Db.Scalar<string>(cn, "SELECT estado FROM fabrica_oc WHERE id = $i", ("$i", id)) != Borrador) return "Solo se envía una orden en borrador.";
        Db.Execute(cn, "UPDATE fabrica_oc SET estado = 'ENVIADA', enviada_en = datetime('now','localtime'), updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        return null;
    }

    public static string? Anular(long id)
    {
        using var cn = Db.Open();
        string e = Db.Scalar<string>(cn, "SELECT estado FROM fabrica_oc WHERE id = $i", ("$i", id));
        if (e is not (Borrador or Enviada)) return "Una orden recibida o anulada ya no se anula.";
        Db.Execute(cn, "UPDATE fabrica_oc SET estado = 'ANULADA', updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        ConsultaVentaService.Auditar("compras", "oc_anular", "orden_compra", id, "Orden de compra anulada", "warning");
        return null;
    }

    // ---------- Recepción → compra ----------
    /// <summary>Recibe la orden como factura o guía: lo que llegó de verdad por cada insumo. Reutiliza
    /// <see cref="CompraService.Guardar"/>, con lo que sube el stock y el costo promedio igual que cualquier compra.
    /// Lo ordenado y lo recibido pueden diferir: si falta o sobra, manda lo que llegó.</summary>
    public static (long CompraId, string? Error) Recibir(long id, string tipoDoc, string folio, DateTime fecha, string pago,
                                                         string medioPago, IReadOnlyList<(long Id, double Cantidad, double CostoNeto)> llegado)
    {
        // The permission check comes first, because receiving records a real purchase.
        if (!ReposicionService.PuedeComprar) return (0, "No tienes permiso para registrar compras.");
        var oc = De(id);
        if (oc is null) return (0, "La orden ya no existe.");
        if (!oc.Abierta) return (0, "La orden ya está " + oc.Estado.ToLowerInvariant() + ".");
        // Only an invoice needs the RUT; another document type is let through with an empty RUT.
        if (oc.Rut.Length == 0 && tipoDoc == "Factura") return (0, "El proveedor no tiene RUT: agrégalo en Compras → Proveedores (la factura lo necesita).");
        // Received lines are matched to the order by line id; an id not on this order is dropped,
        // and each line is charged at the price given on arrival, not the ordered one.
        var compraLineas = llegado.Where(l => l.Cantidad > 0).Select(l => (oc.Lineas.FirstOrDefault(x => x.Id == l.Id), l.Cantidad, l.CostoNeto)).Where(x => x.Item1 is not null)
            .Select(x => new LineaCompra { ProductoId = x.Item1!.ProductoId, Descripcion = x.Item1.Descripcion, Cantidad = x.Cantidad, NetoUnitario = x.CostoNeto }).ToList();
        if (compraLineas.Count == 0) return (0, "Indica lo que llegó (al menos una línea con cantidad).");
        // The purchase is saved before the order is marked received, in a separate connection. If
        // this fails the order stays open and nothing changes.
        var (res, err) = CompraService.Guardar(fecha.ToString("yyyy-MM-dd", Inv), oc.Rut, oc.Proveedor, tipoDoc, folio,
                                               pago, medioPago, $"Orden de compra N° {oc.Numero}", compraLineas);
        if (err is not null) return (0, err);
        long compraId = res;
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_oc SET estado = 'RECIBIDA', compra_id = $c, recibida_en = datetime('now','localtime'), updated_at = datetime('now','localtime') WHERE id = $i", ("$c", compraId), ("$i", id));
        ConsultaVentaService.Auditar("compras", "oc_recibir", "orden_compra", id, $"Orden de compra N° {oc.Numero} recibida: compra {tipoDoc} {folio}", "info");
        // Si el destino es una obra: al recibir, el mismo costo entra directo a la estructura de costo de esa
        // obra (la compra es real, no es el compromiso).
        if (oc.ObraId is long obraId &&
            PrivoRix.Services.TerrenoService.CargarCompraAObra(obraId, $"OC N° {oc.Numero} · {tipoDoc} {folio}".Trim(),
                compraLineas.Select(l => (l.ProductoId ?? 0, l.Cantidad, l.NetoUnitario)).ToList(), fecha) == null)
            Db.Execute(cn, "UPDATE fabrica_oc SET obra_cargada = 1 WHERE id = $i", ("$i", id));
        return (compraId, null);
    }

    /// <summary>Manda esta orden a una obra, o la baja de ahí (null = a la Despensa). Se puede hasta que ya se
    /// cargó su costo: en ese momento el dato es histórico y no se cambia el destino.
    /// Si la orden ya estaba recibida y antes no tenía obra, se carga de una vez (OC N° x).</summary>
    public static string? AsignarDestino(long id, long? obraId)
    {
        var oc = De(id);
        if (oc is null) return "La orden ya no existe.";
        if (oc.Estado == Anulada) return "La orden está anulada.";
        // Null and 0 both mean the Despensa, so moving from no job site to no job site does
        // nothing.
        if (oc.ObraId.GetValueOrDefault() == obraId.GetValueOrDefault()) return null;
        // Once the cost is loaded, the destination is frozen so the job site's cost stays in step
        // with the purchase.
        if (oc.ObraCargada) return "Lo comprado ya se cargó al costo de " + oc.Obra + ": no cambia de destino.";
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE fabrica_oc SET obra_id = $o, updated_at = datetime('now','localtime') WHERE id = $i", ("$o", obraId is > 0 ? obraId : null), ("$i", id));
        // A received order moved to a job site is loaded here with its ordered lines. The
        // destination is written first, so on error it stays changed and obra_cargada stays 0.
        if (oc.Estado == Recibida && obraId is > 0)
        {
            var err = PrivoRix.Services.TerrenoService.CargarCompraAObra(obraId.Value, $"OC N° {oc.Numero}",
                oc.Lineas.Select(l => (l.ProductoId, l.Cantidad, l.NetoUnitario)).ToList());
            if (err is not null) return err;
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE fabrica_oc SET obra_cargada = 1 WHERE id = $i", ("$i", id));
        }
        return null;
    }

    // ---------- Documento ----------
    /// <summary>La orden impresa, para mandarla al proveedor. Valores netos; el proveedor pone su precio en la factura.</summary>
    public static Pdf Documento(Orden oc)
    {
        using var cn = Db.Open();
        var e = Db.Query(cn, "SELECT nombre, nombre_fantasia, rut, giro, direccion, fono, email FROM config_empresa WHERE id = 1").First();
        string S(string k) => Convert.ToString(e[k]) ?? "";
        var pdf = new Pdf();
        double y = 50;
        pdf.Texto(40, y, S("nombre_fantasia").Length > 0 ? S("nombre_fantasia") : S("nombre"), 13, true);
        pdf.Texto(572, y, "ORDEN DE COMPRA", 15, true, "#111111", 2);
        y += 18;
        pdf.Texto(40, y, S("nombre") + " · RUT " + S("rut"), 9, false, "#444444");
        pdf.Texto(572, y, $"N° {oc.Numero}", 13, true, "#0067B8", 2);
        y += 13;
        pdf.Texto(40, y, string.Join(" · ", new[] { S("direccion"), S("fono"), S("email") }.Where(x => x.Length > 0)), 9, false, "#444444");
        pdf.Texto(572, y, $"Fecha {oc.Fecha:dd-MM-yyyy}", 9.5, false, "#444444", 2);
        y += 26;
        pdf.Rect(40, y - 12, 532, 44, "#F2F4F7");
        pdf.Texto(50, y + 2, "Proveedor: " + oc.Proveedor, 11, true);
        pdf.Texto(50, y + 18, (oc.Rut.Length > 0 ? "RUT " + oc.Rut : "") + (oc.ParaFecha is { } f ? $"   ·   Entregar el {f:dd-MM-yyyy}" : ""), 9.5, false, "#333333");
        y += 50;

        double xC = 40, xD = 110, xQ = 400, xP = 480, xT = 572;
        pdf.Linea(40, y, 572, y, "#111111", 1);
        y += 13;
        pdf.Texto(xC, y, "Código", 9, true);
        pdf.Texto(xD, y, "Descripción", 9, true);
        pdf.Texto(xQ, y, "Cantidad", 9, true, "#111111", 2);
        pdf.Texto(xP + 30, y, "Neto unit.", 9, true, "#111111", 2);
        pdf.Texto(xT, y, "Neto", 9, true, "#111111", 2);
        y += 14;
        pdf.Linea(40, y, 572, y, "#999999", 0.6);
        y += 9;
        var cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
        foreach (var ln in oc.Lineas)
        {
            pdf.Texto(xC, y, ln.Codigo, 9, false, "#222222");
            // Descriptions over 52 characters are cut to fit before the quantity column at x 400.
            pdf.Texto(xD, y, ln.Descripcion.Length > 52 ? ln.Descripcion[..52] + "…" : ln.Descripcion, 9, false, "#222222");
            pdf.Texto(xQ, y, ln.Cantidad.ToString("#,##0.###", cl) + " " + ln.Unidad, 9, false, "#222222", 2);
            pdf.Texto(xP + 30, y, "$" + ln.NetoUnitario.ToString("#,##0", cl), 9, false, "#222222", 2);
            pdf.Texto(xT, y, "$" + ln.Neto.ToString("#,##0", cl), 9, false, "#222222", 2);
            y += 15;
            // Lines stop after y passes 700 so they don't run into the footer at 760. Totals still
            // use every line, so a long order prints a total larger than the lines shown.
            if (y > 700) break;
        }
        y += 4;
        pdf.Linea(40, y, 572, y, "#111111", 1);
        y += 16;
        // VAT is 19% of the net, rounded to whole pesos, and the net is already a sum of rounded
        // lines. Example: net 10,000 gives VAT 1,900 and total 11,900.
        double neto = oc.Neto, iva = Math.Round(neto * 0.19, 0), total = neto + iva;
        pdf.Texto(xP + 30, y, "Neto", 10, false, "#222222", 2);
        pdf.Texto(xT, y, "$" + neto.ToString("#,##0", cl), 10, true, "#111111", 2);
        y += 15;
        pdf.Texto(xP + 30, y, "IVA 19 %", 10, false, "#222222", 2);
        pdf.Texto(xT, y, "$" + iva.ToString("#,##0", cl), 10, false, "#111111", 2);
        y += 15;
        pdf.Texto(xP + 30, y, "Total", 11, true, "#222222", 2);
        pdf.Texto(xT, y, "$" + total.ToString("#,##0", cl), 11, true, "#111111", 2);
        y += 24;
        if (oc.Observacion.Length > 0) { pdf.Texto(40, y, "Observación: " + oc.Observacion, 9, false, "#333333"); y += 14; }
        pdf.Texto(40, 760, "Precios netos estimados según la última compra; el proveedor confirma su precio en la factura. Favor indicar el N° de esta orden en la factura.", 8, false, "#666666");
        return pdf;
    }

    // ---------- Modelos ----------
    public sealed record Linea(long Id, long ProductoId, string Codigo, string Descripcion, string Unidad, double Cantidad, double NetoUnitario)
    { public double Neto => Math.Round(Cantidad * NetoUnitario, 0); }

    public sealed record Orden(long Id, long Numero, long? ProveedorId, string Proveedor, string Rut, DateTime Fecha, DateTime? ParaFecha,
                               string Estado, string Observacion, long? CompraId, IReadOnlyList<Linea> Lineas,
                               long? ObraId = null, string Obra = "", bool ObraCargada = false)
    {
        public string Destino => ObraId is > 0 ? Obra : "Despensa";
        public double Neto => Lineas.Sum(l => l.Neto);
        /// <summary>
        /// Only drafts and sent orders are open; they are the states counted by EnCamino and
        /// Recepciones.
        /// </summary>
        public bool Abierta => Estado is Borrador or Enviada;
        public bool Editable => Estado == Borrador;
    }

    /// <summary>
    /// A missing or unparseable value gives null, which Leer turns into today for the order date.
    /// </summary>
    internal static DateTime? LeerFecha(object? v) => v is null or DBNull
        ? null
        : DateTime.TryParse(Convert.ToString(v), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
}
