using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Lógica de confirmación de venta y anulación: descuento/reposición de inventario,
/// pack (solo descuenta componentes, no el pack), solo Boleta/Factura descuentan
/// (Nota de Venta y Cotización no), y el registro de pago en la caja del turno
/// abierto. También el cambio de estado de pago de ventas ya confirmadas
/// (consv_estado_pago).
/// </summary>
public static class VentaService
{
    public static readonly string[] TiposDocumento =
    {
        "NOTA DE VENTA", "BOLETA", "FACTURA", "COTIZACIÓN",
    };

    public static bool EsVenta(string tipoDocumento) =>
        tipoDocumento == "BOLETA" || tipoDocumento == "FACTURA";

    /// <summary>Centro de costo (obra) que se graba con la venta que se confirma;
    /// se ignora si no es positivo.</summary>
    public static long? CentroCostoObraId { get; set; }

    /// <summary>
    /// Confirma una venta del carro. Devuelve el id y el folio de la venta, o un
    /// error legible. Pack: descuenta componentes, el pack no mueve stock.
    /// <paramref name="auditar"/>: <c>false</c> cuando la venta nace de una
    /// conversión (cotización/prefactura/OT → venta): ahí se audita el origen,
    /// no una venta nueva. <paramref name="antesDeConfirmar"/>:
    /// corre DENTRO de la misma transacción, ya con la venta insertada y su detalle
    /// grabado (lo usan las conversiones para amarrar el documento origen), y antes
    /// del commit: si lanza, se revierte todo.
    /// </summary>
    /// <param name="abonos">Solo aplica a Boleta/Factura: si se informa,
    /// la venta se registra con esos abonos iniciales (sin medio de pago único) y si
    /// no alcanza a cubrir el total queda saldo en "Debe".</param>
    public static ResultadoVenta Finalizar(
        List<LineaVenta> lineas, string tipoDocumento, string docNumero,
        long? medioPagoId, string medioPagoNombre, long idCliente, string razonSocial,
        string rutCliente, string atencion = "", string condiciones = "", string validez = "", string detalle = "",
        AbonosVenta? abonos = null, bool auditar = true,
        Action<Microsoft.Data.Sqlite.SqliteConnection, long>? antesDeConfirmar = null,
        long? listaPrecioId = null, long puntosClienteId = 0, long puntosCanje = 0,
        bool exigirCaja = true)
    {
        if (lineas.Count == 0) return new ResultadoVenta { Error = "El carro está vacío." };
        if (lineas.Any(l => l.Cantidad <= 0)) return new ResultadoVenta { Error = "Hay líneas con cantidad cero." };

        bool esVenta = EsVenta(tipoDocumento);
        bool fiado = medioPagoNombre == "DEBE";
        bool conAbonos = esVenta && medioPagoNombre == "ABONOS";

        if (conAbonos)
        {
            // Puntos como medio de pago: el canje se valida y se convierte a su
            // monto en pesos antes de revisar los abonos.
            if (abonos != null && abonos.Puntos != 0)
            {
                if (abonos.Puntos < 0)
                    return new ResultadoVenta { Error = "No se permiten valores negativos en los abonos." };
                if (puntosClienteId <= 0)
                    return new ResultadoVenta
                    {
                        Error = "Para pagar con puntos la venta debe ir a nombre de un cliente inscrito.",
                    };
                string? faltaCanje = PuntosService.ValidarCanje(puntosClienteId, abonos.Puntos,
                    lineas.Sum(l => l.Subtotal));
                if (faltaCanje != null) return new ResultadoVenta { Error = faltaCanje };
                // Redeemed points are converted to pesos at the configured point value, rounded to
                // a whole number. Example: 500 points at 2.0 give 1000. From here on Suma includes
                // that amount.
                abonos = abonos.ConPuntosMonto(Math.Round(abonos.Puntos * PuntosService.Ajustes().ValorPunto));
                // puntosCanje is overwritten with the points from the installments. With any other
                // payment method it ends at 0, so only the installment path redeems points.
                puntosCanje = abonos.Puntos;
            }
            else puntosCanje = 0;
            if (abonos == null || abonos.Suma <= 0)
                return new ResultadoVenta { Error = "Ingresa al menos un monto de abono. Para dejar todo pendiente usa el botón Debe." };
            if (abonos.Efectivo < 0 || abonos.Tarjetas < 0 || abonos.Cheque < 0 || abonos.Transfer < 0)
                return new ResultadoVenta { Error = "No se permiten valores negativos en los abonos." };
            // The tolerance of half a cent absorbs floating-point error in the sum of subtotals,
            // so paying the exact total is never rejected.
            if (abonos.Suma > lineas.Sum(l => l.Subtotal) + 0.005)
                return new ResultadoVenta { Error = "El total de abonos excede el total de la venta." };
            // Leaving a balance requires a customer from the master list, because the debt is
            // recorded against that customer.
            if (abonos.Suma < lineas.Sum(l => l.Subtotal) - 0.005 && idCliente <= 0)
                return new ResultadoVenta { Error = "Queda saldo pendiente: para dejarlo debiendo elige un cliente del maestro." };
        }

        using var cn = Db.Open();
        if (esVenta && fiado && idCliente <= 0)
            return new ResultadoVenta { Error = "Para vender fiado (DEBE) debes elegir un cliente del maestro." };
        // Quotes, forced sales (exigirCaja=false) and sessions with no point of sale can confirm
        // without an open shift.
        if (exigirCaja && tipoDocumento != "COTIZACIÓN" && !Session.SinPuntoDeVenta() && CajaService.Abierta(cn) == null)
            return new ResultadoVenta { Error = "No tienes un turno de caja abierto. Abre tu turno (Caja) para poder vender." };

        // No se repite el folio de un documento vigente del mismo tipo.
        if (esVenta && docNumero.Trim().Length > 0 &&
            Db.Scalar<long>(cn, @"
                SELECT COUNT(*) FROM ventas
                 WHERE tipo_documento = $t AND doc_numero = $n
                   AND UPPER(TRIM(estado_documento)) <> 'ANULADO'",
                ("$t", tipoDocumento), ("$n", docNumero.Trim())) > 0)
            return new ResultadoVenta { Error = $"Ya existe una {tipoDocumento} con folio {docNumero.Trim()}." };

        using var tx = cn.BeginTransaction();
        try
        {
            double iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
            bool validarStock = Db.Scalar<long>(cn,
                "SELECT validar_stock FROM config_empresa WHERE id = 1") == 1;

            double total = 0, neto = 0;
            var productosPorId = new Dictionary<long, Dictionary<string, object?>>();

            foreach (var l in lineas)
            {
                var prod = Db.Query(cn, "SELECT * FROM productos WHERE id = $id", ("$id", l.ProductoId));
                if (prod.Count == 0) throw new Exception("Producto no encontrado: " + l.Nombre);
                productosPorId[l.ProductoId] = prod[0];
                total += l.Subtotal;

                // Línea exenta de IVA (flag iva_exento del producto): no se afecta
                // por la tasa y el neto coincide con el subtotal.
                bool exenta = Convert.ToInt64(prod[0]["iva_exento"]) == 1;
                // The net amount strips VAT from the final price. Example: subtotal 11900 at iva
                // 0.19 gives a net of 10000 and VAT of 1900. An exempt line adds 11900 to the net
                // and nothing to VAT.
                neto += exenta ? l.Subtotal : l.Subtotal / (1 + iva);
            }
            double iva_f = total - neto;

            // Stock suficiente: los componentes del pack se suman por producto — un
            // pack y su componente pueden pedir el mismo stock entre ambos.
            if (esVenta && validarStock)
            {
                // This runs inside the transaction before anything is written. The error is raised
                // as an exception so that the catch block rolls back and returns the message.
                var faltante = FaltaStock(cn, lineas);
                if (faltante != null) throw new Exception(faltante);
            }

            // Una venta con abonos puede quedar pagada o debiendo (parcial/nada):
            // el total no es "el medio de pago" como en el camino del medio único.
            double abonado = conAbonos ? Math.Round(abonos!.Suma, 2) : 0;
            // Only Boleta/Factura carry a payment state; other documents get "-". With
            // installments, a shortfall larger than half a cent leaves the sale owing. Example:
            // total 10000 with 6000 paid in installments gives DEBE.
            string estadoPago = !esVenta ? "-" : (fiado || (conAbonos && abonado < total - 0.005)) ? "DEBE" : "PAGADO";
            // On credit (DEBE), the full total is owed. With installments, the debt is what
            // remains after rounding to cents and is never negative. Example: 10000 - 6000 = 4000.
            double adeudado = (esVenta && fiado) ? total
                : conAbonos ? Math.Max(0, Math.Round(total - abonado, 2)) : 0;

            // On credit, no shift is linked. The sale keeps caja_id null, and a later cancellation
            // reverses nothing in cash.
            var caja = esVenta && !fiado ? CajaService.Abierta(cn) : null;

            Db.Execute(cn, @"
                INSERT INTO ventas (usuario_id, sucursal_id, id_cliente, tipo_documento, doc_numero,
                    razon_social, rut_cliente, total, neto, iva, abonos, adeudado, estado_pago,
                    medio_pago_id, es_venta, estado_documento, caja_id,
                    atencion, condiciones, validez_doc, detalle, lista_precio_id, obra_id)
                VALUES ($u, $s, $cli, $tipo, $doc, $rs, $rut, $tot, $net, $iva, $abo, $ade, $ep,
                    $mp, $ev, $ed, $caja, $at, $cond, $val, $det, $lista, $obra)",
                ("$u", Session.UserId), ("$s", Session.SucursalId), ("$cli", idCliente),
                ("$tipo", tipoDocumento), ("$doc", docNumero.Trim()),
                ("$rs", razonSocial.Trim()), ("$rut", rutCliente.Trim()),
                ("$tot", total), ("$net", Math.Round(neto, 2)), ("$iva", Math.Round(iva_f, 2)),
                ("$abo", abonado), ("$ade", adeudado), ("$ep", estadoPago),
                ("$mp", conAbonos ? 5L : (esVenta && !fiado ? medioPagoId : null)),
                ("$ev", esVenta ? 1 : 0), ("$ed", tipoDocumento == "COTIZACIÓN" ? "PENDIENTE" : (esVenta ? tipoDocumento : "PENDIENTE")),
                ("$caja", caja?.Id),
                ("$at", atencion.Trim()), ("$cond", condiciones.Trim()),
                ("$val", validez.Trim()), ("$det", detalle.Trim()),
                ("$lista", listaPrecioId is > 0 ? listaPrecioId : null),
                ("$obra", CentroCostoObraId is > 0 ? CentroCostoObraId : null));

            long ventaId = Db.LastInsertId(cn);

            // Sin folio ingresado: queda con el mismo ID de la venta.
            string folio = docNumero.Trim();
            // The folio is only known once the row exists. It is set to the id inside the same
            // transaction.
            if (folio.Length == 0)
            {
                folio = ventaId.ToString();
                Db.Execute(cn, "UPDATE ventas SET doc_numero = $d WHERE id = $id",
                    ("$d", folio), ("$id", ventaId));
            }

            foreach (var l in lineas)
            {
                var prod = productosPorId[l.ProductoId];
                double costoProd = Convert.ToDouble(prod["costo_promedio"]);
                // Average cost is used if it is positive; otherwise the product's fixed cost is
                // used. The cost is frozen on the line so later margins stay stable.
                double costoUnit = costoProd > 0 ? costoProd : Convert.ToDouble(prod["costo"]);
                Db.Execute(cn, @"
                    INSERT INTO ventas_detalles (venta_id, producto_id, cantidad, precio_unitario,
                        descuento, costo_unitario, subtotal, descripcion)
                    VALUES ($v, $p, $c, $pu, $d, $cu, $st, $desc)",
                    ("$v", ventaId), ("$p", l.ProductoId), ("$c", l.Cantidad),
                    ("$pu", l.PrecioUnitario), ("$d", l.DescuentoPct),
                    ("$cu", costoUnit), ("$st", l.Subtotal),
                    ("$desc", l.Descripcion.Trim().Length > 0 ? l.Descripcion.Trim() : l.Nombre));
            }

            if (esVenta)
            {
                // Descontar inventario: de un pack, sus componentes.
                foreach (var l in lineas)
                {
                    var prod = productosPorId[l.ProductoId];
                    // Only the pack's components are deducted. A pack's own manejainventario flag
                    // is never consulted.
                    if (Convert.ToInt64(prod["es_pack"]) == 1)
                    {
                        foreach (var c in Db.Query(cn,
                            "SELECT componente_id, cantidad FROM productos_pack_detalle WHERE pack_id = $p",
                            ("$p", l.ProductoId)))
                        {
                            long compId = (long)c["componente_id"];
                            // The amount per pack is multiplied by the units sold. Example: 2 per
                            // pack × 3 packs = 6.
                            double cant = Convert.ToDouble(c["cantidad"]) * l.Cantidad;
                            Descontar(cn, compId, cant, tipoDocumento, folio, l.PrecioUnitario);
                        }
                    }
                    else if (Convert.ToInt64(prod["manejainventario"]) == 1)
                    {
                        Descontar(cn, l.ProductoId, l.Cantidad, tipoDocumento, folio, l.PrecioUnitario);
                    }
                }

                // Si se confirmó como pagada, queda registrada en la caja.
                if (caja != null && (!conAbonos))
                    CajaService.RegistrarCobro(cn, caja.Id, ventaId, total, medioPagoNombre);

                // Con abonos, cada monto con medio distinto se guarda aparte (auditoría) y
                // se registra por separado en la caja, con el mismo medio que se ingresó.
                if (conAbonos)
                {
                    // The methods are fixed as ids 1-4. The PUNTOS id is looked up only when
                    // points are redeemed.
                    foreach (var (monto, medioId, medioTxt) in new (double Monto, long Id, string Txt)[]
                    {
                        (abonos!.Efectivo,  1, "EFECTIVO"),
                        (abonos.Transfer,   2, "TRANSFERENCIA"),
                        (abonos.Tarjetas,   3, "TARJETA"),
                        (abonos.Cheque,     4, "CHEQUE"),
                        // Los canjeados se guardan como abono de medio PUNTOS: así la
                        // caja cuadra con el total y el informe de "Cobros por medio"
                        // muestra la porción de puntos.
                        (abonos.PuntosMonto, abonos.Puntos > 0 ? PuntosService.MedioPuntos(cn) : 0L, "PUNTOS"),
                    })
                    {
                        // Methods with zero are skipped, so no empty installment or cash line is
                        // created.
                        if (monto <= 0) continue;
                        Db.Execute(cn, @"
                            INSERT INTO ventas_abonos (venta_id, usuario_id, sucursal_id, medio_pago_id, monto)
                            VALUES ($v, $u, $s, $mp, $m)",
                            ("$v", ventaId), ("$u", Session.UserId), ("$s", Session.SucursalId),
                            ("$mp", medioId), ("$m", monto));
                        long abonoId = Db.LastInsertId(cn);
                        // With no open shift, the installment is still stored in ventas_abonos but
                        // does not enter cash.
                        if (caja != null)
                            Db.Execute(cn, @"
                                INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo, abono_id)
                                VALUES ($c, $v, $s, $m, $medio, $u, 'ABONO', 1, $a)",
                                ("$c", caja.Id), ("$v", ventaId), ("$s", Session.SucursalId),
                                ("$m", monto), ("$medio", medioTxt), ("$u", Session.UserId), ("$a", abonoId));
                    }
                }
            }

            // Amarre del documento origen en la misma transacción, ANTES del
            // commit — si falla, se revierte todo.
            antesDeConfirmar?.Invoke(cn, ventaId);

            // Fidelización: canje (solo con abonos) y acumulación de puntos del
            // cliente, dentro de la misma transacción.
            if (esVenta && puntosClienteId > 0)
                PuntosService.AplicarEnVenta(cn, ventaId, puntosClienteId,
                    conAbonos ? puntosCanje : 0, total, folio);

            tx.Commit();
            // Auditing happens after the commit and outside the try's rollback, so an audit
            // failure is reported as an error even though the sale is already saved.
            if (auditar) AuditarVentaCreada(ventaId, tipoDocumento, medioPagoNombre, total,
                razonSocial, rutCliente, estadoPago);
            return new ResultadoVenta { VentaId = ventaId, DocNumero = folio };
        }
        catch (Exception ex)
        {
            // This also covers the exceptions raised by antesDeConfirmar, by stock checks and by
            // missing products: nothing written is kept.
            tx.Rollback();
            return new ResultadoVenta { Error = ex.Message };
        }
    }

    // ================================================================ stock

    /// <summary>Primer faltante de stock entre lo a descontar por el carro (componentes
    /// de un pack incluidos), o null si alcanza para todo.</summary>
    public static string? FaltaStock(Microsoft.Data.Sqlite.SqliteConnection cn, IEnumerable<LineaVenta> lineas)
    {
        // Cuánto se va a descontar por producto (componentes de un pack incluidos).
        var aDescontar = new Dictionary<long, double>();
        foreach (var l in lineas)
        {
            var prod = Db.Query(cn, "SELECT es_pack, manejainventario FROM productos WHERE id = $id",
                ("$id", l.ProductoId)).FirstOrDefault();
            // A missing product is skipped here. Finalizar already rejects such a product before
            // this point.
            if (prod == null) continue;
            if (Convert.ToInt64(prod["es_pack"]) == 1)
            {
                foreach (var c in Db.Query(cn, "SELECT componente_id, cantidad FROM productos_pack_detalle WHERE pack_id = $p",
                             ("$p", l.ProductoId)))
                {
                    long compId = Convert.ToInt64(c["componente_id"]);
                    aDescontar[compId] = aDescontar.GetValueOrDefault(compId)
                                        + Convert.ToDouble(c["cantidad"]) * l.Cantidad;
                }
            }
            else if (Convert.ToInt64(prod["manejainventario"]) == 1)
            {
                aDescontar[l.ProductoId] = aDescontar.GetValueOrDefault(l.ProductoId) + l.Cantidad;
            }
        }

        foreach (var (prodId, necesario) in aDescontar)
        {
            // Pack components that do not track inventory are left out, even though their amount
            // was accumulated.
            if (Db.Scalar<long>(cn, "SELECT manejainventario FROM productos WHERE id = $p",
                    ("$p", prodId)) != 1) continue;
            // With no inventory row, stock counts as 0, so any product that tracks inventory and
            // has no row fails the check.
            double stockActual = Db.Scalar<double>(cn, @"
                SELECT IFNULL((SELECT stock FROM inventarios
                               WHERE producto_id = $p AND sucursal_id = $s), 0)",
                ("$p", prodId), ("$s", Session.SucursalId));
            // Only the first shortfall found is reported, not all of them.
            if (stockActual < necesario)
            {
                string? nombre = Db.Scalar<string?>(cn,
                    "SELECT nombre FROM productos WHERE id = $p", ("$p", prodId));
                return $"Stock insuficiente de \"{nombre}\": hay {stockActual:0.##} y se necesitan {necesario:0.##}.";
            }
        }
        return null;
    }

    // ================================================================ auditoría

    /// <summary>Audita la venta creada: monto redondeado (AwayFromZero) con formato
    /// "#,##0" en cultura es-CL, y medio normalizado con <see cref="NormalizarMedio"/>.</summary>
    private static void AuditarVentaCreada(long ventaId, string tipoDoc, string medioPago,
        double total, string razonSocial, string rutCliente, string estado)
    {
        string medio = NormalizarMedio(medioPago);
        string cliente = razonSocial.Trim().Length > 0 ? razonSocial.Trim() : "-";
        string rut = rutCliente.Trim().Length > 0 ? rutCliente.Trim() : "-";
        // The amount is rounded half away from zero, as whole pesos with Chilean thousands
        // separators. Example: 12345.5 becomes "12.346".
        string monto = Math.Round(total, MidpointRounding.AwayFromZero)
            .ToString("#,##0", CultureInfo.GetCultureInfo("es-CL"));
        var datos = new { tipoDoc, medio, total, cliente, rut, estado };
        ConsultaVentaService.Auditar("ventas", "crear", "venta", ventaId,
            $"{tipoDoc} N° {ventaId} · {medio} · $ {monto} · {cliente}", "info", datos);
    }

    /// <summary>Mapea el medio de pago recibido a la forma canónica de
    /// "Cobros por medio": quita el sufijo " (...)", y por prefijo TARJETA* es
    /// "TARJETA", TRANSFER* → "TRANSFERENCIA", el resto queda igual.</summary>
    internal static string NormalizarMedio(string? raw)
    {
        string m = (raw ?? "").Trim().ToUpperInvariant();
        int pos = m.IndexOf('(');
        // Anything after the first parenthesis is dropped. Example: "Tarjeta (débito)" becomes
        // "TARJETA".
        if (pos >= 0) m = m[..pos].TrimEnd();
        if (m.StartsWith("TARJETA")) return "TARJETA";
        if (m.StartsWith("TRANSFER")) return "TRANSFERENCIA";
        return m;
    }

    // ================================================================ estado de pago (de ventas ya confirmadas — consv_estado_pago)

    public static string? CambiarMedioPago(long ventaId, long medioId, string medioNombre)
    {
        if (!Session.HasPerm("consv_estado_pago"))
            return "No tienes permiso para cambiar el estado de pago.";

        using var cn = Db.Open();

        var v = Db.Query(cn, "SELECT estado_pago, estado_documento FROM ventas WHERE id = $id",
            ("$id", ventaId));
        if (v.Count == 0) return "La venta no existe.";
        if ((string)v[0]["estado_documento"]! == "ANULADO")
            return "La venta está anulada.";
        if ((string)v[0]["estado_pago"]! != "PAGADO")
            return "Solo se puede cambiar el medio de una venta pagada.";

        using var tx = cn.BeginTransaction();
        try
        {
            // El detalle de caja guarda el nombre del medio a mano; sin esto queda
            // el medio viejo y la caja descuadra.
            Db.Execute(cn, @"UPDATE ventas SET medio_pago_id = $m WHERE id = $id",
                ("$m", medioId), ("$id", ventaId));
            // Only VENTA movements are renamed. ABONO movements keep their original method.
            Db.Execute(cn, @"
                UPDATE cierres_caja_detalle SET medio = $nombre
                 WHERE venta_id = $id AND tipo_movto = 'VENTA'",
                ("$nombre", medioNombre.ToUpperInvariant()), ("$id", ventaId));
            tx.Commit();
            // Runs after the commit. A failure here does not undo the method change.
            PuntosService.TrasCambioDeVenta(ventaId);
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return "No se pudo cambiar el medio de pago: " + ex.Message; }
    }

    public static string? Anular(long ventaId)
    {
        if (!Session.HasPerm("ventas_anular")) return "No tienes permiso para anular ventas.";

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var v = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaId));
            if (v.Count == 0) return "Venta no encontrada.";
            var venta = v[0];
            if ((string)venta["estado_documento"]! == "ANULADO") return "La venta ya está anulada.";

            bool esVenta = Convert.ToInt64(venta["es_venta"]) == 1;
            // Stock is returned to the sale's branch, not to the current session's branch.
            long sucursalId = (long)venta["sucursal_id"]!;

            if (esVenta)
            {
                foreach (var d in Db.Query(cn,
                    "SELECT producto_id, cantidad FROM ventas_detalles WHERE venta_id = $v", ("$v", ventaId)))
                {
                    long prodId = (long)d["producto_id"]!;
                    double cant = Convert.ToDouble(d["cantidad"]);
                    var prod = Db.Query(cn, "SELECT es_pack, manejainventario FROM productos WHERE id = $p",
                        ("$p", prodId));
                    if (prod.Count == 0) continue;
                    if (Convert.ToInt64(prod[0]["es_pack"]) == 1)
                    {
                        foreach (var c in Db.Query(cn, "SELECT componente_id, cantidad FROM productos_pack_detalle WHERE pack_id = $p",
                                     ("$p", prodId)))
                            Reponer(cn, (long)c["componente_id"]!, Convert.ToDouble(c["cantidad"]) * cant, sucursalId, ventaId);
                    }
                    else if (Convert.ToInt64(prod[0]["manejainventario"]) == 1)
                        Reponer(cn, prodId, cant, sucursalId, ventaId);
                }

                // Cash is only reversed in shifts that are still open. If a shift has closed, no
                // reversal is made there.
                {
                    // Se revierte el neto de lo que se sumó a cada caja abierta, por medio y
                    // tipo de movimiento: cobros de VENTA o ABONO menos lo ya revertido.
                    foreach (var d in Db.Query(cn, @"
                        SELECT d.caja_id, d.medio, d.tipo_movto,
                               SUM(d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END) AS neto
                          FROM cierres_caja_detalle d
                          JOIN cierres_caja c ON c.id = d.caja_id AND c.status = 'ABIERTA'
                         WHERE d.venta_id = $v AND d.tipo_movto IN ('VENTA','ABONO')
                         GROUP BY d.caja_id, d.medio, d.tipo_movto
                        HAVING neto > 0",
                        ("$v", ventaId)))
                        Db.Execute(cn, @"
                            INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo)
                            VALUES ($c, $v, $s, $m, $medio, $u, $t, -1)",
                            ("$c", (long)d["caja_id"]!), ("$v", ventaId), ("$s", sucursalId),
                            ("$m", Convert.ToDouble(d["neto"])), ("$medio", (string)d["medio"]!),
                            ("$u", Session.UserId), ("$t", (string)d["tipo_movto"]!));
                }
            }

            // The debt is reset to 0 and the state to "-", so the cancelled sale does not appear
            // in collections.
            Db.Execute(cn, "UPDATE ventas SET estado_documento = 'ANULADO', estado_pago = '-',\n                             adeudado = 0 WHERE id = $id", ("$id", ventaId));
            // Si la venta nació de una OT, queda liberada para volver a facturarse.
            Db.Execute(cn, "UPDATE ot_ingreso SET venta_id = NULL WHERE venta_id = $id", ("$id", ventaId));
            tx.Commit();
            // Notifications are sent after the commit, so they see the sale already cancelled.
            PrefacturacionServicios.TrasCambioDePago();
            PuntosService.TrasCambioDeVenta(ventaId);
            return null;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return ex.Message;
        }
    }

    // ================================================================ estado de pago (de ventas ya confirmadas — consv_estado_pago)

    /// <summary>Cuánto se abonó a esta venta en cajas abiertas (abonos menos lo ya
    /// revertido, con el mismo neteo que usan los cierres).</summary>
    private static double CobradoEnCajaAbierta(Microsoft.Data.Sqlite.SqliteConnection cn, long ventaId) =>
        Db.Scalar<double>(cn, @"
            SELECT IFNULL(SUM(d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END), 0)
              FROM cierres_caja_detalle d
              JOIN cierres_caja c ON c.id = d.caja_id AND c.status = 'ABIERTA'
             WHERE d.venta_id = $v AND d.tipo_movto = 'ABONO'", ("$v", ventaId));

    /// <summary>Registro de cobro doble: si en la caja abierta ya están asentados
    /// cobros y al agregar <paramref name="monto"/> más se supera el total del
    /// documento, se está cobrando de nuevo lo mismo — típico cuando otro equipo
    /// ya lo cobró y la copia local no se había sincronizado. Devuelve el error
    /// legible, o null si el cobro es coherente.</summary>
    private static string? CobroDoble(Microsoft.Data.Sqlite.SqliteConnection cn,
        long ventaId, double total, double monto)
    {
        double cobrado = CobradoEnCajaAbierta(cn, ventaId);
        // Returns null if nothing has been collected yet. The 0.5 margin allows rounding
        // differences. Example: total 10000, collected 6000, new amount 4000 passes; a new amount
        // of 5000 is rejected.
        if (cobrado <= 0.005 || cobrado + monto <= total + 0.5) return null;
        return $"Este documento ya tiene {cobrado:N0} cobrados en la caja abierta (de un total de {total:N0}). " +
               "Puede que otro equipo ya lo haya cobrado: espera a que se sincronice antes de cobrarlo de nuevo.";
    }

    /// <summary>Registra un abono aplicado a una venta en estado DEBE (deuda pendiente).</summary>
    public static string? Abonar(long ventaId, double monto, long medioPagoId, string medioNombre)
    {
        if (monto <= 0) return "El monto del abono debe ser mayor que cero.";

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var v = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaId));
            if (v.Count == 0) return "Venta no encontrada.";
            var venta = v[0];
            if ((string)venta["estado_pago"]! != "DEBE") return "La venta no tiene deuda pendiente.";

            double adeudado = Convert.ToDouble(venta["adeudado"]);
            // The margin of half a cent allows paying the exact rounded debt.
            if (monto > adeudado + 0.005)
                return $"El abono ({monto:N0}) supera lo adeudado ({adeudado:N0}).";

            // Guardia contra cobro doble: no se registra de nuevo lo que ya se
            // cobró en caja abierta.
            string? errDoble = CobroDoble(cn, ventaId, Convert.ToDouble(venta["total"]), monto);
            if (errDoble != null) return errDoble;

            Db.Execute(cn, @"
                INSERT INTO ventas_abonos (venta_id, usuario_id, sucursal_id, medio_pago_id, monto)
                VALUES ($v, $u, $s, $mp, $m)",
                ("$v", ventaId), ("$u", Session.UserId), ("$s", Session.SucursalId),
                ("$mp", medioPagoId), ("$m", monto));

            long abonoId = Db.LastInsertId(cn);
            double nuevoAdeudado = Math.Round(adeudado - monto, 2);
            // A remainder at or below half a cent is treated as cleared: the state becomes PAGADO
            // with a debt of 0 and method 5.
            bool saldado = nuevoAdeudado <= 0.005;

            Db.Execute(cn, @"
                UPDATE ventas SET abonos = abonos + $m, adeudado = $ade,
                    estado_pago = $ep, medio_pago_id = CASE WHEN $saldado = 1 THEN 5 ELSE medio_pago_id END
                WHERE id = $id",
                ("$m", monto), ("$ade", saldado ? 0 : nuevoAdeudado),
                ("$ep", saldado ? "PAGADO" : "DEBE"), ("$saldado", saldado ? 1 : 0), ("$id", ventaId));

            // AbiertaParaCobro is used, unlike Finalizar. With no shift, the installment is
            // recorded without a cash movement.
            var caja = CajaService.AbiertaParaCobro(cn);
            if (caja != null)
                Db.Execute(cn, @"
                    INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo, abono_id)
                    VALUES ($c, $v, $s, $m, $medio, $u, 'ABONO', 1, $a)",
                    ("$c", caja.Id), ("$v", ventaId), ("$s", Session.SucursalId),
                    ("$m", monto), ("$medio", medioNombre.ToUpperInvariant()), ("$u", Session.UserId), ("$a", abonoId));

            tx.Commit();
            PrefacturacionServicios.TrasCambioDePago();
            PuntosService.TrasCambioDeVenta(ventaId);
            if (saldado) DocumentoPendiente.AlSaldar(ventaId);
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return ex.Message; }
    }

    /// <summary>Cobra la deuda pendiente completa: salda la venta con el medio indicado
    /// y registra el cobro en la caja abierta.</summary>
    public static string? MarcarPagada(long ventaId, long medioPagoId, string medioNombre)
    {
        if (!Session.HasPerm("consv_estado_pago")) return "No tienes permiso para cambiar el estado de pago.";

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var v = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaId));
            if (v.Count == 0) return "Venta no encontrada.";
            var venta = v[0];
            if ((string)venta["estado_pago"]! != "DEBE") return "La venta no está pendiente de pago.";

            double total = Convert.ToDouble(venta["total"]);
            double adeudado = Convert.ToDouble(venta["adeudado"]);

            // Si ya están asentados cobros en esta caja por todo el documento, no
            // se cobra de nuevo.
            string? errDoble = CobroDoble(cn, ventaId, total, adeudado);
            if (errDoble != null) return errDoble;

            // abonos is set to the total even though part of it was paid earlier in installments.
            Db.Execute(cn, @"UPDATE ventas SET estado_pago = 'PAGADO', adeudado = 0,
                             abonos = $t, medio_pago_id = $mp WHERE id = $id",
                ("$t", total), ("$mp", medioPagoId), ("$id", ventaId));
            var caja = CajaService.AbiertaParaCobro(cn);
            if (caja != null)
                Db.Execute(cn, @"
                    INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo)
                    VALUES ($c, $v, $s, $m, $medio, $u, 'ABONO', 1)",
                    ("$c", caja.Id), ("$v", ventaId), ("$s", Session.SucursalId),
                    ("$m", adeudado), ("$medio", medioNombre.ToUpperInvariant()), ("$u", Session.UserId));

            tx.Commit();
            PrefacturacionServicios.TrasCambioDePago();
            PuntosService.TrasCambioDeVenta(ventaId);
            DocumentoPendiente.AlSaldar(ventaId);
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return ex.Message; }
    }

    /// <summary>Devuelve la venta a estado DEBE (deuda pendiente). Deja la deuda igual al
    /// total y revierte los cobros registrados en caja (los abonos se conservan como historial).</summary>
    public static string? MarcarDebe(long ventaId)
    {
        if (!Session.HasPerm("consv_estado_pago")) return "No tienes permiso para cambiar el estado de pago.";

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var v = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaId));
            if (v.Count == 0) return "Venta no encontrada.";
            var venta = v[0];
            if ((string)venta["estado_pago"]! != "PAGADO") return "La venta no está pagada.";
            if (Convert.ToInt64(venta["es_venta"]) != 1) return "Este documento no maneja estado de pago.";

            double total = Convert.ToDouble(venta["total"]);
            // Mirror inverso del cobro: reversa visible y acotada (signo -1) en vez de borrar.
            // Cobros y devoluciones de ESTA venta en cajas aún abiertas: se revierte por
            // medio y tipo de movimiento, para que neutralice al cobro sin tocar una
            // devolución vigente.
            foreach (var d in Db.Query(cn, @"
                SELECT d.caja_id, d.medio, d.tipo_movto,
                       SUM(d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END) AS neto
                  FROM cierres_caja_detalle d
                  JOIN cierres_caja c ON c.id = d.caja_id AND c.status = 'ABIERTA'
                 WHERE d.venta_id = $v AND d.tipo_movto IN ('VENTA','ABONO')
                 GROUP BY d.caja_id, d.medio, d.tipo_movto
                HAVING neto > 0",
                ("$v", ventaId)))
                Db.Execute(cn, @"
                    INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo)
                    VALUES ($c, $v, $s, $m, $medio, $u, $t, -1)",
                    ("$c", (long)d["caja_id"]!), ("$v", ventaId), ("$s", Session.SucursalId),
                    ("$m", Convert.ToDouble(d["neto"])), ("$medio", (string)d["medio"]!),
                    ("$u", Session.UserId), ("$t", (string)d["tipo_movto"]!));

            // Installment rows are kept as history. Only the sale's totals are reset.
            Db.Execute(cn, @"UPDATE ventas SET estado_pago = 'DEBE', adeudado = $t, abonos = 0,
                             medio_pago_id = NULL WHERE id = $id",
                ("$t", total), ("$id", ventaId));
            tx.Commit();
            PrefacturacionServicios.TrasCambioDePago();
            PuntosService.TrasCambioDeVenta(ventaId);
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return ex.Message; }
    }

    /// <summary>Reversa de una venta por una Nota de Crédito: los productos vuelven al
    /// inventario y el cobro en caja se revierte con el neto por caja, medio y tipo de
    /// movimiento. Si la caja del cobro ya cerró, la reversa va a la caja abierta y,
    /// de no haber ninguna, el monto queda pendiente de devolver al cliente. Devuelve
    /// un resumen del impacto, o "" si no había nada que revertir.</summary>
    internal static string RevertirPorNotaCredito(Microsoft.Data.Sqlite.SqliteConnection cn,
        long ventaId, string folioNc)
    {
        var v = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaId));
        // Quotes and notes did not move stock or cash; an empty result means there is nothing to
        // report.
        if (v.Count == 0 || Convert.ToInt64(v[0]["es_venta"]) != 1) return "";
        long sucursalId = (long)v[0]["sucursal_id"]!;
        string motivo = ("NOTA DE CRÉDITO " + folioNc).Trim();

        int productos = 0;
        foreach (var d in Db.Query(cn,
            "SELECT producto_id, cantidad FROM ventas_detalles WHERE venta_id = $v", ("$v", ventaId)))
        {
            long prodId = (long)d["producto_id"]!;
            double cant = Convert.ToDouble(d["cantidad"]);
            var prod = Db.Query(cn, "SELECT es_pack, manejainventario FROM productos WHERE id = $p",
                ("$p", prodId));
            if (prod.Count == 0) continue;
            if (Convert.ToInt64(prod[0]["es_pack"]) == 1)
            {
                foreach (var c in Db.Query(cn,
                    "SELECT componente_id, cantidad FROM productos_pack_detalle WHERE pack_id = $p",
                    ("$p", prodId)))
                    Reponer(cn, (long)c["componente_id"]!, Convert.ToDouble(c["cantidad"]) * cant,
                        sucursalId, ventaId, motivo);
                // Counts sale lines, not returned units. A pack counts once however many
                // components it has.
                productos++;
            }
            else if (Convert.ToInt64(prod[0]["manejainventario"]) == 1)
            {
                Reponer(cn, prodId, cant, sucursalId, ventaId, motivo);
                productos++;
            }
        }

        double revertidoCajaAbierta = 0, revertidoCajaCerrada = 0, pendiente = 0;
        // Destination for reversals whose shift has already closed: the user's shift first,
        // otherwise any open shift in the branch.
        var cajaHoy = CajaService.Abierta(cn) ?? CajaService.AbiertaEnSucursal(cn);
        foreach (var d in Db.Query(cn, @"
            SELECT d.caja_id, d.medio, d.tipo_movto, IFNULL(c.status, '') AS estado,
                   SUM(d.monto * CASE WHEN d.signo = 0 THEN 1 ELSE d.signo END) AS neto
              FROM cierres_caja_detalle d
              LEFT JOIN cierres_caja c ON c.id = d.caja_id
             WHERE d.venta_id = $v AND d.tipo_movto IN ('VENTA','ABONO')
             GROUP BY d.caja_id, d.medio, d.tipo_movto
            HAVING neto > 0.005",
            ("$v", ventaId)))
        {
            double neto = Convert.ToDouble(d["neto"]);
            long? destino = (string)d["estado"]! == "ABIERTA" ? (long)d["caja_id"]!
                          : cajaHoy?.Id;
            // With no open shift, the amount is not recorded in cash and is reported as owed to
            // the customer.
            if (destino == null) { pendiente += neto; continue; }
            Db.Execute(cn, @"
                INSERT INTO cierres_caja_detalle (caja_id, venta_id, sucursal_id, monto, medio, usuario_id, tipo_movto, signo)
                VALUES ($c, $v, $s, $m, $medio, $u, $t, -1)",
                ("$c", destino), ("$v", ventaId), ("$s", sucursalId),
                ("$m", neto), ("$medio", (string)d["medio"]!),
                ("$u", Session.UserId > 0 ? Session.UserId : (long)v[0]["usuario_id"]!),
                ("$t", (string)d["tipo_movto"]!));
            // If the reversal went into the original shift, it counts as open. If it went to
            // another shift, it counts as a closed one.
            if (destino == (long)d["caja_id"]!) revertidoCajaAbierta += neto;
            else revertidoCajaCerrada += neto;
        }

        // Si la venta nació de una OT, queda liberada para volver a facturarse.
        Db.Execute(cn, "UPDATE ot_ingreso SET venta_id = NULL WHERE venta_id = $id", ("$id", ventaId));

        var partes = new List<string>();
        if (productos > 0) partes.Add(productos == 1
            ? "el producto volvió al stock" : $"{productos} productos volvieron al stock");
        double revertido = revertidoCajaAbierta + revertidoCajaCerrada;
        if (revertido > 0) partes.Add($"se descontaron $ {Math.Round(revertido):N0} de la caja"
            + (revertidoCajaCerrada > 0 ? " abierta (la del cobro ya estaba cerrada)" : ""));
        string resumen = partes.Count > 0
            ? char.ToUpper(partes[0][0]) + string.Join(" y ", partes).Substring(1) + "."
            : "";
        if (pendiente > 0)
            resumen += $" No hay una caja abierta: devuelve $ {Math.Round(pendiente):N0} al cliente y regístralo como egreso en Caja.";
        return resumen.Trim();
    }

    private static void Reponer(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId,
        double cantidad, long sucursalId, long ventaId, string tipo = "ANULACIÓN VENTA")
    {
        // The upsert creates the stock row if it does not exist, so returning stock never fails
        // because a row is missing.
        Db.Execute(cn, @"
            INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $c)
            ON CONFLICT(producto_id, sucursal_id)
            DO UPDATE SET stock = stock + $c, updated_at = datetime('now','localtime')",
            ("$p", productoId), ("$s", sucursalId), ("$c", cantidad));
        Db.Execute(cn, @"
            INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id, entrada, usuario_id)
            VALUES ($p, $s, $tipo, 'VENTA', $doc, $c, $u)",
            ("$p", productoId), ("$s", sucursalId), ("$tipo", tipo), ("$doc", ventaId),
            ("$c", cantidad), ("$u", Session.UserId));
    }

    private static void Descontar(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId,
        double cantidad, string tipoDoc, string docNumero, double precioUnit)
    {
        // Stock can go negative when validation is turned off. The row is created starting at
        // -cantidad.
        Db.Execute(cn, @"
            INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, -$c)
            ON CONFLICT(producto_id, sucursal_id)
            DO UPDATE SET stock = stock - $c, updated_at = datetime('now','localtime')",
            ("$p", productoId), ("$s", Session.SucursalId), ("$c", cantidad));
        Db.Execute(cn, @"
            INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                salida, precio_unit, subtotal, usuario_id)
            VALUES ($p, $s, 'VENTA', $t, $doc, $c, $pu, $st, $u)",
            ("$p", productoId), ("$s", Session.SucursalId), ("$t", tipoDoc),
            ("$doc", long.TryParse(docNumero, out var n) ? n : (long?)null), ("$c", cantidad),
            ("$pu", precioUnit), ("$st", Math.Round(cantidad * precioUnit, 2)),
            ("$u", Session.UserId));
    }
}
