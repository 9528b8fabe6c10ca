/*
 * Moves product stock from the session's branch to another branch under one receipt number,
 * reverses such a transfer, and renders a receipt as fixed-width text. Ejecutar and Anular each
 * run their stock changes, detail rows and kardex entries in a single transaction. Inside that
 * transaction, a thrown exception is rolled back and returned as a message. Anular and
 * GenerarComprobante find their rows through the comprobante_id that Ejecutar wrote. The receipt
 * layout passes all text through Partir, which wraps it to the width set in
 * ImpresionAjustes.Columnas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

public static class TraspasoService
{
    /// <summary>
    /// Stored as doc_ref_tipo in kardex entries; the receipt-number query in Ejecutar repeats this
    /// literal, so the two must stay identical.
    /// </summary>
    public const string DocRefTipo = "TRASPASO BODEGA";

    /// <summary>
    /// Up to two decimals with an invariant dot: 2.5 gives "2.5", 3.0 gives "3", 1.234 gives
    /// "1.23".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the new receipt number with a null error on success, or 0 with a message; the origin
    /// is always the current session's branch.
    /// </summary>
    public static (long Comprobante, string Error) Ejecutar(
        long destinoId, List<(long ProductoId, double Cantidad)> lineas)
    {
        var origenId = Session.SucursalId;
        // Rejects a missing or non-positive destination, a transfer to the origin itself and an
        // empty line list before opening a connection.
        if (destinoId <= 0 || destinoId == origenId || lineas.Count == 0)
            return (0, "Datos inválidos");

        using var cn = Db.Open();
        var dest = Db.Query(cn, "SELECT activo FROM sucursales WHERE id = $s",
            ("$s", destinoId));
        if (dest.Count == 0) return (0, "Datos inválidos");
        // Only an activo value of exactly 1 counts as active.
        if (Convert.ToInt64(dest[0]["activo"]) != 1)
            return (0, "La sucursal destino está INACTIVA. No se puede traspasar.");

        using var tx = cn.BeginTransaction();
        try
        {
            var nomDest = Db.Scalar<string>(cn,
                "SELECT nombre FROM sucursales WHERE id = $s", ("$s", destinoId)) ?? "";
            var nomOrigen = Db.Scalar<string>(cn,
                "SELECT nombre FROM sucursales WHERE id = $s", ("$s", origenId)) ?? "";

            // The next number is one above the highest found in either the detail table or this
            // document type's kardex references: maxima of 41 and 43 give 44.
            var nroComp = Db.Scalar<long>(cn, @"
                SELECT MAX(
                    (SELECT IFNULL(MAX(comprobante_id),0) FROM traslados_detalle),
                    (SELECT IFNULL(MAX(doc_ref_id),0) FROM inventario_movimientos
                      WHERE doc_ref_tipo = 'TRASPASO BODEGA')
                ) + 1");

            int aplicados = 0;
            foreach (var (prodId, cantSol) in lineas)
            {
                // Quantities are rounded first; a line that rounds to zero or less is skipped
                // silently rather than failing the transfer.
                var cant = InvComun.RedCantidad(cantSol);
                if (cant <= 0) continue;
                var disp = InvComun.StockEn(cn, prodId, origenId);
                // The 0.000001 margin absorbs floating-point drift, so a stored 4.9999999 still
                // allows moving 5.
                if (disp + 0.000001 < cant)
                {
                    var nom = Db.Scalar<string>(cn,
                        "SELECT nombre FROM productos WHERE id = $p", ("$p", prodId)) ?? $"ID {prodId}";
                    // Throwing here discards every line already applied in this call, because the
                    // catch rolls the whole transaction back.
                    throw new InvalidOperationException(
                        $"Stock insuficiente para producto «{nom}» (disp. {disp.ToString("0.##", InvComun.Cl)})");
                }
                InvComun.SumarStock(cn, prodId, origenId, -cant);
                InvComun.SumarStock(cn, prodId, destinoId, cant);
                Db.Execute(cn, @"
                    INSERT INTO traslados_detalle (comprobante_id, producto_id, cantidad,
                        sucursal_origen_id, sucursal_destino_id, usuario_id, estado)
                    VALUES ($comp, $p, $c, $o, $d, $u, 'OK')",
                    ("$comp", nroComp), ("$p", prodId), ("$c", cant),
                    ("$o", origenId), ("$d", destinoId), ("$u", Session.UserId));
                // Both kardex entries carry nroComp, so the movement can be traced per branch
                // under the same receipt.
                InvComun.Kardex(cn, prodId, origenId,
                    $"Traspaso hacia Sucursal {nomDest} ( -{Num(cant)} )",
                    DocRefTipo, nroComp, entrada: 0, salida: cant);
                InvComun.Kardex(cn, prodId, destinoId,
                    $"Traspaso desde Sucursal {nomOrigen} ( +{Num(cant)} )",
                    DocRefTipo, nroComp, entrada: cant, salida: 0);
                aplicados++;
            }
            // If every line was skipped, nothing has changed, but the call still fails instead of
            // committing an empty receipt.
            if (aplicados == 0) throw new InvalidOperationException("Datos inválidos");
            tx.Commit();
            return (nroComp, null);
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// Returns null on success or a message; a receipt can only be reversed while each destination
    /// still holds what it received.
    /// </summary>
    public static string? Anular(long comprobante)
    {
        if (comprobante <= 0) return "Comp. inválido";
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            // Rows already marked ANULADO are excluded, so a second call finds nothing and reports
            // it as already annulled.
            var det = Db.Query(cn, @"
                SELECT t.producto_id, t.cantidad, t.sucursal_origen_id, t.sucursal_destino_id,
                       p.nombre, sd.nombre AS destino
                  FROM traslados_detalle t
                  JOIN productos p ON p.id = t.producto_id
                  JOIN sucursales sd ON sd.id = t.sucursal_destino_id
                 WHERE t.comprobante_id = $c AND t.estado <> 'ANULADO'
                 ORDER BY t.id", ("$c", comprobante));
            if (det.Count == 0) { tx.Rollback(); return "Ya está anulado o vacío"; }

            // Lines are grouped by product and destination because one receipt may list a product
            // more than once: lines of 3 and 2.5 require 5.5 at the destination.
            foreach (var grupo in det.GroupBy(l => (
                ProdId: Convert.ToInt64(l["producto_id"]),
                Dest: Convert.ToInt64(l["sucursal_destino_id"]))))
            {
                var requerido = Math.Round(grupo.Sum(l => Convert.ToDouble(l["cantidad"])), 2);
                var disp = InvComun.StockEn(cn, grupo.Key.ProdId, grupo.Key.Dest);
                if (disp + 0.000001 < requerido)
                {
                    var linea = grupo.First();
                    tx.Rollback();
                    return $"No se puede eliminar el comprobante N° {comprobante}: la sucursal {linea["destino"]} " +
                           $"ya no tiene stock suficiente de «{linea["nombre"]}» " +
                           $"(disp. {disp.ToString("0.##", InvComun.Cl)}, se deben devolver {requerido.ToString("0.##", InvComun.Cl)}). " +
                           $"Regulariza primero el stock en esa sucursal.";
                }
            }

            // Reversal starts only after every group has passed its stock check, so a failure
            // returns before any stock moves.
            foreach (var l in det)
            {
                long prod = Convert.ToInt64(l["producto_id"]);
                double cant = Convert.ToDouble(l["cantidad"]);
                long origen = Convert.ToInt64(l["sucursal_origen_id"]);
                long destino = Convert.ToInt64(l["sucursal_destino_id"]);
                InvComun.SumarStock(cn, prod, origen, cant);
                InvComun.SumarStock(cn, prod, destino, -cant);
                InvComun.Kardex(cn, prod, origen, "Eliminación de Traspaso",
                    DocRefTipo, comprobante, entrada: cant, salida: 0);
                InvComun.Kardex(cn, prod, destino, "Eliminación de Traspaso",
                    DocRefTipo, comprobante, entrada: 0, salida: cant);
            }
            // Marking the rows ANULADO is what lets the query above skip them on a later call.
            Db.Execute(cn, @"UPDATE traslados_detalle SET estado = 'ANULADO'
                              WHERE comprobante_id = $c AND estado <> 'ANULADO'",
                ("$c", comprobante));
            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return ex.Message;
        }
    }

    /// <summary>
    /// Returns null when the receipt has no rows; annulled rows are included, since there is no
    /// estado filter.
    /// </summary>
    public static string? GenerarComprobante(long comprobante)
    {
        using var cn = Db.Open();
        var det = Db.Query(cn, @"
            SELECT t.fecha, t.cantidad, p.codigo, p.nombre, so.nombre AS origen, sd.nombre AS destino
              FROM traslados_detalle t
              JOIN productos p ON p.id = t.producto_id
              JOIN sucursales so ON so.id = t.sucursal_origen_id
              JOIN sucursales sd ON sd.id = t.sucursal_destino_id
             WHERE t.comprobante_id = $c
             ORDER BY t.id", ("$c", comprobante));
        if (det.Count == 0) return null;
        var empresa = Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa ORDER BY id LIMIT 1");
        if (string.IsNullOrWhiteSpace(empresa)) empresa = "Mi Empresa";
        // The earliest fecha is picked by string comparison; if it parses, it is reformatted,
        // otherwise it is shown unchanged.
        var rawFecha = det.Select(l => Convert.ToString(l["fecha"]) ?? "").Min() ?? "";
        string fecha;
        fecha = DateTime.TryParse(rawFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt.ToString("dd-MM-yyyy, HH:mm:ss") : rawFecha;
        int w = ImpresionAjustes.Columnas;
        var sb = new System.Text.StringBuilder();
        Centrado(sb, empresa, w);
        Centrado(sb, $"COMPROBANTE DE TRASPASO N° {comprobante}", w);
        sb.AppendLine();
        Par(sb, "Origen", Convert.ToString(det[0]["origen"]) ?? "", w);
        Par(sb, "Destino", Convert.ToString(det[0]["destino"]) ?? "", w);
        Par(sb, "Fecha", fecha, w);
        sb.AppendLine(new string('-', w));
        foreach (var l in det)
        {
            string codigo = Convert.ToString(l["codigo"]) ?? "";
            string nombre = (Convert.ToString(l["nombre"]) ?? "").Trim();
            if (codigo.Length > 0) Envolver(sb, codigo, w);
            Envolver(sb, nombre, w);
            // Each item prints its code (if any), its name, and then the quantity joined to the
            // name, for example "2.5x " plus the name.
            Envolver(sb, Num(Convert.ToDouble(l["cantidad"])) + "x " + nombre, w);
            sb.AppendLine(new string('.', w));
        }
        sb.AppendLine(new string('-', w));
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine();
        // The signature line is 70% of the width with a minimum of 10: a width of 40 gives 28
        // underscores.
        Centrado(sb, new string('_', Math.Max(10, (int)Math.Round(w * 0.7))), w);
        Centrado(sb, "Recibí conforme", w);
        sb.AppendLine(new string('-', w));
        Centrado(sb, "Documento interno de movimiento de inventario", w);
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Each wrapped line is left-padded by half of the leftover width, rounded down.
    /// </summary>
    private static void Centrado(System.Text.StringBuilder sb, string texto, int ancho)
    {
        foreach (var l in Partir(texto, ancho))
            sb.AppendLine(new string(' ', Math.Max(0, (ancho - l.Length) / 2)) + l);
    }

    /// <summary>
    /// The label takes a 9-column gutter and the value wraps at width minus 9 (at least 8);
    /// continuation lines leave the gutter blank.
    /// </summary>
    private static void Par(System.Text.StringBuilder sb, string etiqueta, string valor, int ancho)
    {
        bool primera = true;
        foreach (var f in Partir(valor, Math.Max(8, ancho - 9)))
        {
            sb.AppendLine((primera ? etiqueta : "").PadRight(9) + f);
            primera = false;
        }
    }

    private static void Envolver(System.Text.StringBuilder sb, string texto, int ancho)
    {
        foreach (var l in Partir(texto, ancho))
            sb.AppendLine(l);
    }

    /// <summary>
    /// Breaks at the last space at or before position ancho, or cuts hard when there is none:
    /// "ABCDEFGHIJ" at width 4 gives "ABCD", "EFGH", "IJ". Blank text yields a single empty line.
    /// </summary>
    private static IEnumerable<string> Partir(string texto, int ancho)
    {
        texto = texto.Trim();
        if (texto.Length == 0) { yield return ""; yield break; }
        while (texto.Length > ancho)
        {
            int corte = texto.LastIndexOf(' ', ancho);
            if (corte <= 0) corte = ancho;
            yield return texto[..corte].TrimEnd();
            texto = texto[corte..].TrimStart();
        }
        if (texto.Length > 0) yield return texto;
    }
}
