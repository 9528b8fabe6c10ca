/*
 * Backs the work-order (OT) window. It searches clients, catalog products and paragraphs; saves an
 * order with its items and paragraphs in one transaction; loads, queries and changes the state of
 * orders; and creates or voids the linked sale through VentaService. Each public method opens its
 * own connection with Db.Open. GenerarVenta and Anular read in one connection, call the sale
 * operations, and then write the link in another connection. Item costs are written from the form
 * only when the session has the "ot_costos" permission; without it, Guardar carries over the
 * earlier costs of each item code. LineasCostos and LineasRentabilidad build OtCostoLinea rows
 * through Linea, which Agrupar consolidates per service and Pct turns into a margin percentage.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>OT de ingreso (taller): ítems del catálogo con precio editable, párrafos y firmas.
/// Centraliza la lógica que la ventana de OT requiere: guardar, consultar, cambiar estado,
/// anular y generar la venta enlazada; además de los costos y la rentabilidad por servicio.</summary>
public static class OrdenTrabajoService
{
    /// <summary>
    /// CambiarEstado rejects any state not listed here, using an exact, case-sensitive match.
    /// </summary>
    public static readonly string[] Estados = { "PENDIENTE", "TERMINADA", "ANULADA", "GARANTIA" };
    /// <summary>
    /// Guardar upper-cases the incoming form and stores EFECTIVO for anything not listed.
    /// GenerarVenta and SincronizarPagoVenta map only the first three to payment ids 1–3, so OTRO
    /// gets no id.
    /// </summary>
    public static readonly string[] FormasPago = { "EFECTIVO", "TRANSFERENCIA", "TARJETA", "OTRO" };
    /// <summary>
    /// A property, so it rereads the current session permission on every access.
    /// </summary>
    public static bool PuedeCostos => Session.HasPerm("ot_costos");

    /// <summary>
    /// Null and DBNull become 0. Invariant culture means a text value such as "1.5" is read with a
    /// dot as the decimal separator.
    /// </summary>
    static double D(object? v) => v is null or DBNull ? 0 : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null and DBNull become an empty string, so callers can test Length instead of null.
    /// </summary>
    static string S(object? v) => v is null or DBNull ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    // ============================================================
    // RUT chileno — dígitos + dígito verificador.
    // ============================================================
    /// <summary>Solo dígitos y K en mayúscula (normalización de almacenamiento).</summary>
    public static string LimpiarRut(string? rut) => new string((rut ?? "").Where(c => char.IsDigit(c) || c is 'K' or 'k').ToArray()).ToUpperInvariant();

    /// <summary>
    /// Cleans the input, puts dots every three digits in the body and a dash before the last
    /// character. Example: "123456785" becomes body "12345678", which gives "12.345.678-5". Input
    /// of one character or less comes back cleaned but unformatted.
    /// </summary>
    public static string FormatearRut(string? rut)
    {
        string r = LimpiarRut(rut);
        if (r.Length <= 1) return r;
        return System.Text.RegularExpressions.Regex.Replace(r[..^1], @"\B(?=(\d{3})+(?!\d))", ".") + "-" + r[^1];
    }

    /// <summary>Verifica el dígito verificador (módulo 11).</summary>
    public static bool RutValido(string? rut)
    {
        string r = LimpiarRut(rut);
        // At least one body digit plus the check character is required.
        if (r.Length < 2) return false;
        string cuerpo = r[..^1]; char dv = r[^1];
        // K is accepted only as the check character; a K inside the body makes the RUT invalid.
        if (!cuerpo.All(char.IsDigit)) return false;
        int suma = 0, mult = 2;
        // Multiplies the digits right to left by 2,3,4,5,6,7, then repeats. Example body
        // "12345678": 16+21+24+25+24+21+4+3 = 138.
        for (int i = cuerpo.Length - 1; i >= 0; i--) { suma += (cuerpo[i] - '0') * mult; mult = mult == 7 ? 2 : mult + 1; }
        // Continuing the example: 138 % 11 = 6, so resto = 5 and the expected check character is
        // "5".
        int resto = 11 - suma % 11;
        // A result of 11 maps to "0" and 10 maps to "K". The check character is already upper-case
        // from LimpiarRut, so "k" also validates.
        string esperado = resto == 11 ? "0" : resto == 10 ? "K" : resto.ToString();
        return esperado == dv.ToString();
    }

    // ============================================================
    // Buscadores para el formulario.
    // ============================================================
    public static List<OtClienteSug> BuscarClientes(string termino)
    {
        // t is matched as typed against RUT and name. l is the cleaned RUT, lower-cased to compare
        // with LOWER(rut) stripped of dots, dashes and spaces, so "12345678" finds "12.345.678-5".
        // When l is empty, that branch is skipped. Results are active clients only, up to 30,
        // sorted by name.
        string t = (termino ?? "").Trim();
        string l = LimpiarRut(t).ToLowerInvariant();
        using var c = Db.Open();
        return Db.Query(c, @"
            SELECT id, rut, razon_social, direccion, telefono FROM clientes
             WHERE estado = 'Activo'
               AND (rut LIKE '%' || $t || '%' OR razon_social LIKE '%' || $t || '%'
                    OR ($l <> '' AND REPLACE(REPLACE(REPLACE(LOWER(rut),'.',''),'-',''),' ','') LIKE '%' || $l || '%'))
             ORDER BY razon_social LIMIT 30",
            ("$t", t), ("$l", l))
            .Select(r => new OtClienteSug
            {
                Id = Convert.ToInt64(r["id"]), Rut = S(r["rut"]), RazonSocial = S(r["razon_social"]),
                Direccion = S(r["direccion"]), Telefono = S(r["telefono"])
            }).ToList();
    }

    public static List<OtProductoSug> BuscarProductos(string termino)
    {
        // Null becomes an empty term, which matches every active product through LIKE '%%'.
        string t = (termino ?? "").Trim();
        using var c = Db.Open();
        // Results are active products only, up to 20, sorted by name. The LEFT JOIN keeps products
        // without a unit and gives them an empty unit name.
        return Db.Query(c, @"
            SELECT p.id, p.codigo, p.nombre, IFNULL(u.nombre,'') AS unidad, p.precio_venta
              FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.activo = 1 AND (p.nombre LIKE '%' || $t || '%' OR p.codigo LIKE '%' || $t || '%')
             ORDER BY p.nombre LIMIT 20", ("$t", t))
            .Select(r => new OtProductoSug
            {
                Id = Convert.ToInt64(r["id"]), Codigo = S(r["codigo"]), Nombre = S(r["nombre"]),
                Unidad = S(r["unidad"]), PrecioVenta = D(r["precio_venta"])
            }).ToList();
    }

    public static List<OtParrafo> Parrafos()
    {
        // Only ACTIVADO paragraphs that are not deleted, sorted by type and then name, for the
        // form's paragraph picker.
        using var c = Db.Open();
        return Db.Query(c, @"SELECT id, nombre, tipo, texto FROM ot_parrafos
                               WHERE estado = 'ACTIVADO' AND borrado = 0 ORDER BY tipo, nombre")
            .Select(r => new OtParrafo { Id = Convert.ToInt64(r["id"]), Nombre = S(r["nombre"]), Tipo = S(r["tipo"]), Texto = S(r["texto"]) })
            .ToList();
    }

    // ============================================================
    // Guardar (INSERT o UPDATE). Devuelve (error, ot_id, cliente_id, total).
    // ============================================================
    public static (string? Error, long OtId, long ClienteId, double Total) Guardar(OtDatos d)
    {
        // An empty item list is rejected before any database work and returns zero ids and total.
        if (d.Items.Count == 0) return ("Agrega al menos un ítem a la OT.", 0, 0, 0);

        // Any value outside FormasPago, including null, is saved as EFECTIVO.
        string formaPago = FormasPago.Contains((d.FormaPago ?? "").ToUpperInvariant()) ? d.FormaPago!.ToUpperInvariant() : "EFECTIVO";
        // Only PAGADO (any case) counts as paid; every other value becomes DEBE.
        string pagoEstado = (d.PagoEstado ?? "").ToUpperInvariant() == "PAGADO" ? "PAGADO" : "DEBE";
        // Blank signatures are stored as NULL instead of an empty string.
        string? firma1 = string.IsNullOrWhiteSpace(d.Firma1) ? null : d.Firma1;
        string? firma2 = string.IsNullOrWhiteSpace(d.Firma2) ? null : d.Firma2;
        // Read once, so every item in this save follows the same cost rule.
        bool puedeCostos = PuedeCostos;

        double total = 0;
        foreach (var it in d.Items)
        {
            // Changes the caller's items in place: quantities become whole numbers with a minimum
            // of 1. Example: 2.7 becomes 2, and 0 or -3 becomes 1.
            it.Cantidad = Math.Max(1, Math.Truncate(it.Cantidad));
            // Descuento is a percentage. Example: 2 × 10000 × (1 − 15/100) = 17000.
            it.Subtotal = it.Cantidad * it.Precio * (1 - it.Descuento / 100.0);
            total += it.Subtotal;
        }
        // The total is rounded to 2 decimals, while item price and subtotal are stored rounded to
        // whole numbers below. The stored total can therefore differ from the sum of the stored
        // subtotals.
        total = Math.Round(total, 2);
        // No partial payment exists here: paid orders record the whole total as the down payment,
        // and unpaid ones record 0. GenerarVenta and Cargar later infer the paid status from abono
        // >= total.
        double abono = pagoEstado == "PAGADO" ? total : 0;

        using var c = Db.Open();
        // Client creation, the header, the items and the paragraphs commit together. Any
        // exception, including the validation throws below, rolls everything back and is returned
        // as the Error text.
        using var tx = c.BeginTransaction();
        try
        {
            long clienteId = d.ClienteId;
            // A client id of 0 means the form holds a new or unselected client, identified by RUT
            // and name.
            if (clienteId == 0)
            {
                if (d.ClienteRut.Trim() == "" || d.ClienteNombre.Trim() == "")
                    throw new Exception("Debes indicar RUT y nombre para crear el cliente.");
                // Búsqueda normalizada (con y sin puntos encuentra el mismo cliente).
                string rutNorm = LimpiarRut(d.ClienteRut);
                // Finds an existing client by normalized RUT regardless of its estado. UPPER makes
                // a stored "12.345.678-k" equal "12345678K", and the lowest id wins. A result of 0
                // is treated as not found.
                clienteId = Db.Scalar<long>(c, @"
                    SELECT id FROM clientes
                     WHERE $l <> '' AND UPPER(REPLACE(REPLACE(REPLACE(rut,'.',''),'-',''),' ','')) = $l
                     ORDER BY id LIMIT 1", ("$l", rutNorm));
                if (clienteId == 0)
                {
                    // The new client keeps the RUT as typed (trimmed, not cleaned) and starts as
                    // Activo.
                    Db.Execute(c, @"INSERT INTO clientes (rut, razon_social, telefono, estado)
                                     VALUES ($r, $n, $t, 'Activo')",
                        ("$r", d.ClienteRut.Trim()), ("$n", d.ClienteNombre.Trim()), ("$t", d.ClienteFono.Trim()));
                    clienteId = Db.LastInsertId(c);
                }
            }

            // Holds each item code's earlier costs. It is filled before the old items are deleted,
            // so saving without cost permission does not wipe costs already loaded.
            Dictionary<string, (double CP, double CF, bool OK)> costosPorCodigoPrevio = new();

            long otId;
            // EditId greater than 0 edits that order; null or a value of 0 or less inserts a new
            // one.
            if (d.EditId is long otIdExist && otIdExist > 0)
            {
                otId = otIdExist;
                if (Db.Scalar<long>(c, "SELECT COUNT(*) FROM ot_ingreso WHERE id = $id", ("$id", otId)) == 0)
                    throw new Exception("OT inválida.");
                // Editing resets estado to PENDIENTE and doc_tipo to BOLETA, but leaves venta_id,
                // fecha and usuario_id as they were.
                Db.Execute(c, @"
                    UPDATE ot_ingreso SET cliente_id = $c, doc_tipo = 'BOLETA', forma_pago = $f,
                           abono_inicial = $a, observaciones = $o, total_final = $t,
                           firma1 = $f1, firma2 = $f2, estado = 'PENDIENTE',
                           updated_at = datetime('now','localtime')
                     WHERE id = $id",
                    ("$c", clienteId), ("$f", formaPago), ("$a", abono), ("$o", d.Observaciones ?? ""),
                    ("$t", total), ("$f1", firma1), ("$f2", firma2), ("$id", otId));

                // Rows are read in id order and only the first row per code is kept, so repeated
                // codes all inherit the first row's costs.
                foreach (var it in Db.Query(c, "SELECT codigo, costo_pieza, costo_flete, costo_ok FROM ot_items WHERE ot_id = $id ORDER BY id", ("$id", otId)))
                {
                    string cod = S(it["codigo"]);
                    if (!costosPorCodigoPrevio.ContainsKey(cod))
                        costosPorCodigoPrevio[cod] = (D(it["costo_pieza"]), D(it["costo_flete"]), Convert.ToInt64(it["costo_ok"]) == 1);
                }

                // Items and paragraphs are replaced as a whole, so item ids change on every save.
                Db.Execute(c, "DELETE FROM ot_items WHERE ot_id = $id", ("$id", otId));
                Db.Execute(c, "DELETE FROM ot_ingreso_parrafos WHERE ot_id = $id", ("$id", otId));
            }
            else
            {
                // A new order starts PENDIENTE with no linked sale and is recorded under the
                // current session user.
                Db.Execute(c, @"
                    INSERT INTO ot_ingreso (fecha, cliente_id, doc_tipo, forma_pago, abono_inicial, observaciones,
                        estado, venta_id, usuario_id, total_final, firma1, firma2)
                    VALUES (datetime('now','localtime'), $c, 'BOLETA', $f, $a, $o, 'PENDIENTE', NULL, $u, $t, $f1, $f2)",
                    ("$c", clienteId), ("$f", formaPago), ("$a", abono), ("$o", d.Observaciones ?? ""),
                    ("$u", Session.UserId), ("$t", total), ("$f1", firma1), ("$f2", firma2));
                otId = Db.LastInsertId(c);
            }

            foreach (var it in d.Items)
            {
                double costoP, costoF; bool costoOk;
                // With permission, form costs are used with negatives raised to 0. The line counts
                // as reviewed if flagged or if either cost is positive.
                if (puedeCostos)
                {
                    costoP = Math.Max(0, it.CostoPieza);
                    costoF = Math.Max(0, it.CostoFlete);
                    costoOk = it.CostoOk || costoP > 0 || costoF > 0;
                }
                else if (costosPorCodigoPrevio.TryGetValue(it.Codigo ?? "", out var prev))
                {
                    // Without permission, the costs are copied from the earlier item with the same
                    // code.
                    costoP = prev.CP; costoF = prev.CF; costoOk = prev.OK;
                }
                else
                {
                    // A new code without permission gets zero costs and stays unreviewed, so it
                    // appears in the pending-cost list.
                    costoP = 0; costoF = 0; costoOk = false;
                }
                // Unit price and subtotal are stored rounded to whole numbers away from zero, with
                // the truncated quantity and the discount as given.
                Db.Execute(c, @"
                    INSERT INTO ot_items (ot_id, producto_id, codigo, descripcion, unidad, cantidad, precio_unit,
                        descuento, subtotal, costo_pieza, costo_flete, costo_ok)
                    VALUES ($ot, $p, $cod, $desc, $un, $c, $pu, $d, $st, $cp, $cf, $ok)",
                    ("$ot", otId), ("$p", it.ProductoId), ("$cod", it.Codigo ?? ""), ("$desc", it.Descripcion ?? ""),
                    ("$un", it.Unidad ?? ""), ("$c", it.Cantidad), ("$pu", Math.Round(it.Precio, MidpointRounding.AwayFromZero)),
                    ("$d", it.Descuento), ("$st", Math.Round(it.Subtotal, MidpointRounding.AwayFromZero)),
                    ("$cp", costoP), ("$cf", costoF), ("$ok", costoOk ? 1 : 0));
            }

            // Duplicate paragraph ids are dropped here, and INSERT OR IGNORE skips any row the
            // table rejects by constraint.
            foreach (var parrafoId in d.Parrafos.Distinct())
                Db.Execute(c, "INSERT OR IGNORE INTO ot_ingreso_parrafos (ot_id, parrafo_id) VALUES ($o, $p)", ("$o", otId), ("$p", parrafoId));

            tx.Commit();
            // A null Error means success; the caller gets the order id, the client id (existing or
            // new) and the total.
            return (null, otId, clienteId, total);
        }
        catch (Exception ex) { tx.Rollback(); return (ex.Message, 0, 0, 0); }
    }

    /// <summary>Genera la venta con los mismos ítems de la OT y la enlaza. Si la OT se cobró
    /// completa en el acto, la venta sale pagada y se emite la boleta; si no, la venta queda
    /// marcada como documento pendiente. Un ítem sin código devuelve un aviso.</summary>
    public static (string? Error, string? Warning, long VentaId) GenerarVenta(long otId)
    {
        // All reads use one short-lived connection that is closed before VentaService.Finalizar
        // runs.
        List<Dictionary<string, object?>> ots, items;
        Dictionary<string, object?> o;
        using (var c = Db.Open())
        {
            ots = Db.Query(c, @"SELECT ot.*, c.razon_social AS cli, c.rut AS cli_rut
                                   FROM ot_ingreso ot JOIN clientes c ON c.id = ot.cliente_id
                                  WHERE ot.id = $id", ("$id", otId));
            if (ots.Count == 0) return ("Orden de Trabajo no encontrada", null, 0);
            object? ventaIdExistente = ots[0]["venta_id"];
            // An order already linked to a sale is refused, so a second sale is never generated
            // for it.
            if (ventaIdExistente is long vex && vex > 0)
                return ("La OT ya está asociada a una venta", null, 0);
            items = Db.Query(c, "SELECT * FROM ot_items WHERE ot_id = $id ORDER BY id", ("$id", otId));
        }
        o = ots[0];
        // An order with no items creates nothing and returns no error, no warning and a VentaId of
        // 0.
        if (items.Count == 0) return (null, null, 0);
        // Every item must have a product id and a code; otherwise only a warning comes back and no
        // sale is created.
        if (items.Any(i => i["producto_id"] is null || S(i["codigo"]).Length == 0))
            return (null, "Para generar la venta automática, cada ítem debe provenir del catálogo (con código).", 0);

        // Sale lines reuse the stored whole-number unit price, the quantity and the discount
        // percentage.
        var lineas = items.Select(i => new LineaVenta
        {
            ProductoId = Convert.ToInt64(i["producto_id"]), Codigo = S(i["codigo"]),
            Nombre = S(i["descripcion"]), Cantidad = D(i["cantidad"]), PrecioUnitario = D(i["precio_unit"]), DescuentoPct = D(i["descuento"])
        }).ToList();

        // Paid on the spot only when the down payment is positive and covers the total. Since
        // Guardar stores abono = total for PAGADO, a paid order with a total above 0 qualifies,
        // and a total of 0 never does.
        bool pagarEnActo = D(o["abono_inicial"]) > 0 && D(o["abono_inicial"]) >= D(o["total_final"]);
        string formaPago = S(o["forma_pago"]).ToUpperInvariant();
        long? medioId = null; string medioSigno = "DEBE";
        if (pagarEnActo)
        {
            // The payment label is the stored form, or EFECTIVO if empty. OTRO keeps its label but
            // gets no payment id. Unpaid orders keep label DEBE with no id.
            medioSigno = formaPago.Length > 0 ? formaPago : "EFECTIVO";
            medioId = medioSigno switch { "EFECTIVO" => 1, "TRANSFERENCIA" => 2, "TARJETA" => 3, _ => null };
        }

        string clienteNombre = S(o["cli"]);
        // Empty client names and RUTs are sent as "-".
        var r = VentaService.Finalizar(
            lineas, "BOLETA", "",
            medioId, medioSigno,
            Convert.ToInt64(o["cliente_id"]),
            clienteNombre.Length > 0 ? clienteNombre : "-",
            S(o["cli_rut"]).Length > 0 ? S(o["cli_rut"]) : "-",
            clienteNombre, "", "", "",
            null, true, null, null, 0, 0, true);

        // If the sale fails, the order stays unlinked and nothing below runs.
        if (r.Error is not null) return (r.Error, null, 0);

        // La observación de la venta lleva "Orden de Trabajo Nº: X" y la venta queda
        // enlazada a la OT. Si no se cobró en el acto, queda como documento pendiente.
        using (var c2 = Db.Open())
        {
            string obsOt = S(o["observaciones"]).Trim();
            // Example: order 57 with observation "Cambio de aceite" gives "Orden de Trabajo Nº:
            // 57", a blank line, then "Cambio de aceite".
            string detalleVenta = obsOt.Length > 0
                ? $"Orden de Trabajo Nº: {otId}\n\n{obsOt}"
                : $"Orden de Trabajo Nº: {otId}";
            Db.Execute(c2, "UPDATE ventas SET detalle = $d WHERE id = $v", ("$d", detalleVenta), ("$v", r.VentaId));
            // Writing venta_id is what makes later calls refuse a second sale and lets Anular void
            // this one.
            Db.Execute(c2, "UPDATE ot_ingreso SET venta_id = $v WHERE id = $id", ("$v", r.VentaId), ("$id", otId));
            // Only unpaid sales are marked as a pending document; paid ones go to BoletaSii below
            // instead.
            if (!pagarEnActo) DocumentoPendiente.Marcar(c2, r.VentaId);
        }
        // La venta de la OT sale como BOLETA: si se cobró en el acto también va al SII.
        if (pagarEnActo) BoletaSii.EmitirEnSegundoPlano(r.VentaId, "BOLETA");
        return (null, null, r.VentaId);
    }

    /// <summary>Alinea el estado de pago de la venta vinculada con el de la OT. Devuelve null
    /// si no aplica o no hay cambios; si no, el mensaje de la operación sobre la venta.</summary>
    public static string? SincronizarPagoVenta(long ventaId, string pagoEstado, string formaPago)
    {
        Dictionary<string, object?> v;
        using (var c = Db.Open())
        {
            // A missing sale returns null, meaning nothing to do.
            var filas = Db.Query(c, "SELECT estado_pago, medio_pago_id, estado_documento FROM ventas WHERE id = $id", ("$id", ventaId));
            if (filas.Count == 0) return null;
            v = filas[0];
        }
        // A voided sale is never changed.
        if (S(v["estado_documento"]) == "ANULADO")
            return "La venta está ANULADA y no puede modificarse.";
        string actual = S(v["estado_pago"]);

        // The comparison is exact: anything other than "PAGADO" takes the unpaid path at the end.
        if (pagoEstado == "PAGADO")
        {
            string fp = (formaPago ?? "").ToUpperInvariant();
            // OTRO and unknown forms have no payment id, so a paid order using them returns an
            // error instead of syncing.
            long? medioNuevo = fp switch { "EFECTIVO" => 1, "TRANSFERENCIA" => 2, "TARJETA" => 3, _ => null };
            if (medioNuevo is null) return "Medio de pago no válido";
            // Unpaid sales are marked paid with the new method. Paid sales are changed only if
            // their stored method differs. Any other estado_pago value leaves the sale as is.
            if (actual == "DEBE") return VentaService.MarcarPagada(ventaId, medioNuevo.Value, fp);
            if (actual == "PAGADO" && !(v["medio_pago_id"] is long ml && ml == medioNuevo.Value))
                return VentaService.CambiarMedioPago(ventaId, medioNuevo.Value, fp);
            return null;
        }
        // Unpaid requested and sale paid: the sale reverts to DEBE. Otherwise there is nothing to
        // change.
        if (actual == "PAGADO") return VentaService.MarcarDebe(ventaId);
        return null;
    }

    // Manda el ESTADO; anular una OT también anula la venta vinculada.
    public static (string? Error, int Afectadas) CambiarEstado(IReadOnlyCollection<long> ids, string estado)
    {
        // An empty selection or empty state is rejected before any lookup.
        if (ids.Count == 0 || estado.Length == 0) return ("Debes seleccionar órdenes y un estado.", 0);
        if (!Estados.Contains(estado)) return ("Estado no válido.", 0);

        // Voiding goes through Anular one id at a time with no shared transaction. It stops at the
        // first error and returns how many were voided; those stay voided.
        if (estado == "ANULADA")
        {
            int n = 0;
            foreach (long id in ids)
            {
                var e = Anular(id);
                if (e is not null) return (e, n);
                n++;
            }
            return (null, n);
        }
        // Other states are updated in one transaction. Moving an order out of ANULADA does not
        // restore its voided sale.
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        int afect = 0;
        foreach (long id in ids)
            afect += Db.Execute(c, "UPDATE ot_ingreso SET estado = $e WHERE id = $id", ("$e", estado), ("$id", id));
        tx.Commit();
        return (null, afect);
    }

    /// <summary>Anula una OT y la venta asociada (si la hay). Usado por CambiarEstado.</summary>
    public static string? Anular(long otId)
    {
        long ventaId;
        using (var c = Db.Open())
        {
            var filas = Db.Query(c, "SELECT venta_id FROM ot_ingreso WHERE id = $id", ("$id", otId));
            if (filas.Count == 0) return "OT no encontrada";
            // A NULL venta_id reads as 0, meaning no sale to void.
            ventaId = filas[0]["venta_id"] as long? ?? 0;
        }
        if (ventaId > 0)
        {
            string? e = VentaService.Anular(ventaId);
            // A sale that is already voided or missing counts as success, and the order is still
            // voided.
            if (e is not null && e != "La venta ya está anulada." && e != "Venta no encontrada.")
                return $"OT {otId}: no se pudo anular la venta #{ventaId} asociada: {e}";
        }
        // Clearing venta_id removes the link, so GenerarVenta's check would no longer block a new
        // sale for this order.
        using (var c = Db.Open())
            Db.Execute(c, @"UPDATE ot_ingreso SET estado = 'ANULADA', venta_id = NULL,
                               updated_at = datetime('now','localtime') WHERE id = $id", ("$id", otId));
        return null;
    }

    // ============================================================
    // Consulta con filtros como parámetros SQL (máximo 500 filas).
    // ============================================================
    public static (List<OtConsultaFila> Filas, double Total) Consultar(OtFiltroConsulta f)
    {
        var where = new List<string>();
        var p = new List<(string, object?)>();
        // The order-number filter applies only to a nonzero integer; text like "abc" is ignored.
        if (long.TryParse(f.Orden.Trim(), out long ord) && ord != 0)
            { where.Add("ot.id = $orden"); p.Add(("$orden", ord)); }
        if (f.Rut.Trim().Length > 0)
            { where.Add("c.rut LIKE '%' || $rut || '%'"); p.Add(("$rut", f.Rut.Trim())); }
        if (f.Cliente.Trim().Length > 0)
            { where.Add("c.razon_social LIKE '%' || $cli || '%'"); p.Add(("$cli", f.Cliente.Trim())); }
        if (f.Estado.Length > 0)
            { where.Add("ot.estado = $est"); p.Add(("$est", f.Estado)); }
        if (f.Observaciones.Trim().Length > 0)
            { where.Add("ot.observaciones LIKE '%' || $obs || '%'"); p.Add(("$obs", f.Observaciones.Trim())); }
        // Dates are compared as yyyy-MM-dd text on date(ot.fecha), inclusive at both ends.
        if (f.Desde is DateTime desde)
            { where.Add("date(ot.fecha) >= $d"); p.Add(("$d", desde.ToString("yyyy-MM-dd"))); }
        if (f.Hasta is DateTime hasta)
            { where.Add("date(ot.fecha) <= $h"); p.Add(("$h", hasta.ToString("yyyy-MM-dd"))); }

        // Deleted orders are excluded. Results are newest first, capped at 500, and the returned
        // Total sums only these rows.
        string sql = "SELECT ot.id, ot.fecha, c.rut, c.razon_social AS cliente, ot.estado, ot.total_final AS total,\n" +
                     "                           ot.venta_id, ot.abono_inicial\n" +
                     "                      FROM ot_ingreso ot JOIN clientes c ON c.id = ot.cliente_id\n" +
                     "                     WHERE ot.borrado = 0" +
                     (where.Count > 0 ? " AND " + string.Join(" AND ", where) : "") +
                     " ORDER BY ot.id DESC LIMIT 500";

        using var c = Db.Open();
        var filas = Db.Query(c, sql, p.ToArray()).Select(r =>
        {
            double total = D(r["total"]), abono = D(r["abono_inicial"]);
            // Fecha is shown as dd-MM-yyyy when the stored text parses, and raw otherwise.
            // PagoEstado example: total 10000 with down payment 4000 is ABONADO, 10000 is PAGADO,
            // 0 is DEBE.
            return new OtConsultaFila
            {
                Id = Convert.ToInt64(r["id"]),
                Fecha = DateTime.TryParse(S(r["fecha"]), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("dd-MM-yyyy") : S(r["fecha"]),
                Rut = S(r["rut"]), Cliente = S(r["cliente"]), Estado = S(r["estado"]), Total = total,
                VentaId = r["venta_id"] as long?,
                PagoEstado = abono >= total && total > 0 ? "PAGADO" : (abono > 0 ? "ABONADO" : "DEBE"),
            };
        }).ToList();
        // The total is the sum of the listed rows, not of every matching order.
        return (filas, filas.Sum(x => x.Total));
    }

    /// <summary>Carga completa de una OT para reimprimirla o editarla. Los ítems sueltos
    /// (sin producto del catálogo) quedan con ProductoId null.</summary>
    public static OtCargada? Cargar(long otId)
    {
        using var c = Db.Open();
        var filas = Db.Query(c, @"SELECT ot.*, c.rut, c.razon_social AS cliente, c.telefono
                                   FROM ot_ingreso ot JOIN clientes c ON c.id = ot.cliente_id
                                  WHERE ot.id = $id", ("$id", otId));
        // Returns null when the order is missing or its client row is gone, since the join is
        // inner.
        if (filas.Count == 0) return null;
        var r = filas[0];
        // Only PAGADO or DEBE, the two values Guardar accepts, so reloading and saving again keeps
        // the payment state.
        double abono = D(r["abono_inicial"]), total = D(r["total_final"]);
        // An empty payment form loads as EFECTIVO. Items come in id order with their costs;
        // paragraph ids come in no set order.
        return new OtCargada
        {
            Id = otId, ClienteId = Convert.ToInt64(r["cliente_id"]),
            Cliente = S(r["cliente"]), Rut = S(r["rut"]), Telefono = S(r["telefono"]),
            DocTipo = S(r["doc_tipo"]),
            FormaPago = S(r["forma_pago"]).Length > 0 ? S(r["forma_pago"]) : "EFECTIVO",
            PagoEstado = abono > 0 && abono >= total ? "PAGADO" : "DEBE",
            Observaciones = S(r["observaciones"]), Estado = S(r["estado"]),
            Firma1 = r["firma1"] as string, Firma2 = r["firma2"] as string, VentaId = r["venta_id"] as long?,
            Items = Db.Query(c, "SELECT * FROM ot_items WHERE ot_id = $id ORDER BY id", ("$id", otId))
                .Select(i => new OtLineaDatos
                {
                    ProductoId = i["producto_id"] as long?, Codigo = S(i["codigo"]),
                    Descripcion = S(i["descripcion"]), Unidad = S(i["unidad"]),
                    Cantidad = D(i["cantidad"]), Precio = D(i["precio_unit"]), Descuento = D(i["descuento"]),
                    Subtotal = D(i["subtotal"]), CostoPieza = D(i["costo_pieza"]),
                    CostoFlete = D(i["costo_flete"]), CostoOk = Convert.ToInt64(i["costo_ok"]) == 1
                }).ToList(),
            Parrafos = Db.Query(c, "SELECT parrafo_id FROM ot_ingreso_parrafos WHERE ot_id = $id", ("$id", otId))
                .Select(p => Convert.ToInt64(p["parrafo_id"])).ToList(),
        };
    }
    // ============================================================
    // Costos de las líneas de OT y consolidación venta/costo/margen por descripción.
    // ============================================================
    /// <summary>Líneas de OT con costos, para la carga rápida y el informe de
    /// rentabilidad. <paramref name="soloPendientes"/> = líneas sin costo revisado
    /// (costo_ok=0); si es false, trae todas. Excluye OT anuladas y borradas.</summary>
    public static (List<OtCostoLinea> Lineas, long SinCostoTotal) LineasCostos(DateTime desde, DateTime hasta, string buscar, bool soloPendientes)
    {
        // Day-level dates, inclusive, in the same text format stored by date().
        string d = desde.ToString("yyyy-MM-dd"), h = hasta.ToString("yyyy-MM-dd");
        string b = (buscar ?? "").Trim();
        using var c = Db.Open();
        // Excludes voided and deleted orders. $solo = 1 keeps only unreviewed lines. The search
        // matches description, code or client name, or an exact order id. Capped at 400 rows.
        const string joins = @"
            SELECT i.id, i.ot_id, i.codigo, i.descripcion, i.cantidad, i.subtotal,
                   i.costo_pieza, i.costo_flete, i.costo_ok, o.fecha, o.estado, o.observaciones,
                   COALESCE(c.razon_social,'—') AS cliente
              FROM ot_items i
              JOIN ot_ingreso o ON o.id = i.ot_id
              LEFT JOIN clientes c ON c.id = o.cliente_id
             WHERE date(o.fecha) BETWEEN $d AND $h AND o.estado <> 'ANULADA' AND o.borrado = 0
               AND ($solo = 0 OR COALESCE(i.costo_ok,0) = 0)
               AND ($b = '' OR i.descripcion LIKE '%' || $b || '%' OR i.codigo LIKE '%' || $b || '%'
                    OR c.razon_social LIKE '%' || $b || '%' OR o.id = $bn)
             ORDER BY o.fecha DESC, i.ot_id DESC, i.id
             LIMIT 400";
        // A numeric search also matches that order id, so "123" finds order 123 plus any text
        // containing 123. A non-numeric search uses 0.
        var lineas = Db.Query(c, joins, ("$d", d), ("$h", h), ("$solo", soloPendientes ? 1 : 0), ("$b", b),
                              ("$bn", long.TryParse(b, out var bn) ? bn : 0)).Select(Linea).ToList();

        // Counts every unreviewed line in the range, ignoring both the search and the 400 cap, so
        // it can exceed the listed lines.
        long sinCosto = Db.Scalar<long>(c, @"
            SELECT COUNT(*) FROM ot_items i JOIN ot_ingreso o ON o.id = i.ot_id
             WHERE date(o.fecha) BETWEEN $d AND $h AND o.estado <> 'ANULADA' AND o.borrado = 0
               AND COALESCE(i.costo_ok,0) = 0", ("$d", d), ("$h", h));
        return (lineas, sinCosto);
    }

    /// <summary>
    /// Shared row mapper for both cost queries; a NULL costo_ok reads as not reviewed.
    /// </summary>
    static OtCostoLinea Linea(Dictionary<string, object?> r) => new()
    {
        Id = Convert.ToInt64(r["id"]), OtId = Convert.ToInt64(r["ot_id"]),
        Fecha = S(r["fecha"]), Codigo = S(r["codigo"]), Descripcion = S(r["descripcion"]),
        Cliente = S(r["cliente"]), Estado = S(r["estado"]), Observaciones = S(r["observaciones"]),
        Cantidad = D(r["cantidad"]), Subtotal = D(r["subtotal"]),
        CostoPieza = D(r["costo_pieza"]), CostoFlete = D(r["costo_flete"]),
        CostoOk = Convert.ToInt64(r["costo_ok"] ?? 0) == 1,
    };

    /// <summary>Guarda los costos de las líneas editadas. El inventario no se toca.</summary>
    public static (string? Error, int Guardadas) GuardarCostos(IEnumerable<(long Id, double Pieza, double Flete, bool Revisada)> filas)
    {
        var lista = filas.ToList();
        if (lista.Count == 0) return ("No llegó ninguna línea que guardar.", 0);
        // The permission check comes after the empty check, so an empty batch reports the missing
        // lines first.
        if (!PuedeCostos) return ("Sin permiso para cargar costos.", 0);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        try
        {
            int n = 0;
            foreach (var f in lista)
            {
                // Ids of 0 or less are skipped without counting.
                if (f.Id <= 0) continue;
                // One negative cost rolls back the whole batch, including rows already updated.
                if (f.Pieza < 0 || f.Flete < 0) throw new Exception("Los costos no pueden ser negativos.");
                // Same review rule as Guardar: any positive cost marks the line reviewed even if
                // the flag is off.
                bool revisada = f.Revisada || f.Pieza > 0 || f.Flete > 0;
                // Guardadas counts rows actually updated; unknown ids add 0.
                n += Db.Execute(c, @"UPDATE ot_items SET costo_pieza = $p, costo_flete = $f, costo_ok = $o
                                      WHERE id = $id", ("$p", f.Pieza), ("$f", f.Flete), ("$o", revisada ? 1 : 0), ("$id", f.Id));
            }
            tx.Commit();
            return (null, n);
        }
        catch (Exception ex) { tx.Rollback(); return (ex.Message, 0); }
    }

    // Líneas de un rango y estado, incluso sin costo — para el informe de rentabilidad,
    // que las muestra marcadas "sin costo" en vez de inventarles un margen.
    public static List<OtCostoLinea> LineasRentabilidad(DateTime desde, DateTime hasta, string estado, bool soloCosteadas)
    {
        // estado "TODAS" keeps every non-voided state. Passing ANULADA returns nothing because
        // voided orders are always excluded. soloCosteadas keeps only reviewed lines. There is no
        // row cap, and results are oldest first.
        const string sql = @"
            SELECT i.id, i.ot_id, i.codigo, i.descripcion, i.cantidad, i.subtotal,
                   i.costo_pieza, i.costo_flete, i.costo_ok, o.fecha, o.estado, o.observaciones,
                   COALESCE(c.razon_social,'—') AS cliente
              FROM ot_items i
              JOIN ot_ingreso o ON o.id = i.ot_id
              LEFT JOIN clientes c ON c.id = o.cliente_id
             WHERE date(o.fecha) BETWEEN $d AND $h AND o.estado <> 'ANULADA' AND o.borrado = 0
               AND ($e = 'TODAS' OR o.estado = $e)
               AND ($solo = 0 OR COALESCE(i.costo_ok,0) = 1)
             ORDER BY o.fecha, i.ot_id, i.id";
        using var c = Db.Open();
        return Db.Query(c, sql, ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")),
                        ("$e", estado), ("$solo", soloCosteadas ? 1 : 0)).Select(Linea).ToList();
    }

    /// <summary>Agrupa por servicio (descripción) consolidando venta/costo/margen.</summary>
    public static List<OtRentGrupo> Agrupar(IEnumerable<OtCostoLinea> lineas)
    {
        var map = new Dictionary<string, OtRentGrupo>();
        foreach (var x in lineas)
        {
            // Groups by trimmed description, then by code, then under "(sin nombre)"; keys match
            // exactly, including case.
            string key = x.Descripcion.Trim().Length > 0 ? x.Descripcion.Trim() : (x.Codigo.Length > 0 ? x.Codigo : "(sin nombre)");
            if (!map.TryGetValue(key, out var g)) map[key] = g = new OtRentGrupo { Servicio = key };
            // Sums venta, cost, margin and quantity as provided by each line, and counts lines and
            // unreviewed ones.
            g.Venta += x.Subtotal; g.Costo += x.Costo; g.Margen += x.Margen; g.Cantidad += x.Cantidad; g.Lineas++;
            if (x.SinRevisar) g.SinCosto++;
        }
        // Highest total margin first.
        return map.Values.OrderByDescending(x => x.Margen).ToList();
    }

    /// <summary>
    /// Rounds to a whole percent. Example: margin 2500 on sales of 10000 gives "25%". Sales of 0 or
    /// less give "—", which avoids dividing by zero.
    /// </summary>
    public static string Pct(double margen, double venta) =>
        venta > 0 ? Math.Round(margen / venta * 100, MidpointRounding.AwayFromZero) + "%" : "—";
}
