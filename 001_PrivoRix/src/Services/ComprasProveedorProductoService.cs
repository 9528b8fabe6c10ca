using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// Reporte "Compras por proveedor/producto": por cada documento de compra del rango se listan sus líneas de
/// detalle (compras_factura_detalle) y, si lo facturado excede lo registrado como producto, una línea
/// "Sin detalle de productos" por la diferencia. Los egresos varios de Compras se agrupan en el proveedor
/// "Egresos Varios". Las Notas de Crédito restan.
public static class ComprasProveedorProductoService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public const string SinDetalle = "Sin detalle de productos";
    public const string EgresosVarios = "Egresos Varios";

    // Por Rut; a falta de Rut, por nombre.
    public static string ClaveProveedor(string rut, string nombre)
    {
        // El prefijo "~" separa las claves por nombre de las claves por Rut, para que un nombre no
        // coincida con un Rut.
        return rut.Trim().Length == 0 ? "~" + nombre.Trim().ToUpperInvariant() : rut.Trim().ToUpperInvariant();
    }

    // Por id de producto, y a falta de id por descripción.
    public static string ClaveProducto(long? id, string nombre)
    {
        // "#" para ids y "~" para descripciones: ambos espacios de claves nunca se cruzan.
        return id is { } x ? "#" + x.ToString(Inv) : "~" + nombre.Trim().ToUpperInvariant();
    }

    // Los egresos varios no traen producto_id: cada uno es su propia línea, no se funden entre ellos.
    public static string ClaveLinea(Linea l)
    {
        // Los egresos llevan CompraId negativo; la clave "eg" más su id impide que dos egresos con
        // igual texto se fundan, y un id de factura nunca coincide con uno de egreso.
        return l.CompraId >= 0 ? ClaveProducto(l.ProductoId, l.Producto) : "eg" + l.CompraId.ToString(Inv);
    }

    public static Resultado Consultar(DateTime desde, DateTime hasta)
    {
        using var c = Db.Open();
        var rows = Db.Query(c, """
            SELECT cf.id, cf.fecha, COALESCE(cf.rut_proveedor, '') AS rut, COALESCE(cf.razon_social_prov, '') AS prov,
                   COALESCE(cf.tipo_doc, '') AS tipo, COALESCE(cf.folio, '') AS folio,
                   COALESCE(cf.monto_neto, 0) AS neto, COALESCE(cf.iva, 0) AS iva, COALESCE(cf.total, 0) AS total
              FROM compras_factura cf
             WHERE date(cf.fecha) BETWEEN $d AND $h
               AND COALESCE(cf.pago, '') <> 'ANULADO'
               AND COALESCE(cf.borrado, 0) = 0
               AND COALESCE(cf.tipo_doc, '') NOT LIKE 'Gu%a%'
               AND COALESCE(cf.por_completar, 0) = 0
               AND COALESCE(cf.visado, '') <> 'PENDIENTE'
            """,
            ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")));
        // Documentos anulados, borrados, por completar, pendientes de visado o guías no suman.
        var documentos = new List<Documento>();
        foreach (var r in rows)
        {
            var tipo = Txt(r["tipo"]);
            var nc = EsNotaCredito(tipo);
            // El signo se aplica una sola vez, al leer la fila. Neto, IVA y total de una Nota de
            // Crédito quedan negativos y el resto del cálculo solo suma.
            var signo = nc ? -1 : 1;
            var prov = Txt(r["prov"]);
            documentos.Add(new Documento(Convert.ToInt64(r["id"]), Fecha(r["fecha"]), Txt(r["rut"]),
                prov == "" ? "(sin nombre)" : prov, tipo, Txt(r["folio"]),
                signo * Num(r["neto"]), signo * Num(r["iva"]), signo * Num(r["total"]), nc));
        }
        var lineas = new List<Linea>();

        // "Egresos varios" de Compras (compras_boleta.total): se excluyen los borrados, anulados y pendientes de visado.
        foreach (var r in Db.Query(c, """
            SELECT id, fecha, COALESCE(folio, '') AS folio, COALESCE(producto_comprado, '') AS descr, COALESCE(total, 0) AS total,
                   COALESCE(tipo_gasto, '') AS gasto
              FROM compras_boleta
             WHERE date(fecha) BETWEEN $d AND $h AND COALESCE(borrado, 0) = 0
               AND UPPER(TRIM(COALESCE(pago, ''))) <> 'ANULADO' AND COALESCE(visado, '') <> 'PENDIENTE'
            """, ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd"))))
        {
            // El id negativo distingue los egresos de las facturas.
            var egresoId = -Convert.ToInt64(r["id"]);
            var total = Num(r["total"]);
            var d = new Documento(egresoId, Fecha(r["fecha"]), "", EgresosVarios,
                "Egreso varios", Txt(r["folio"]), total, 0, total, false);
            documentos.Add(d);
            // Descripción + tipo de gasto; si ya trae el tipo embebido no se repite.
            var descr = Txt(r["descr"]);
            var gasto = Txt(r["gasto"]);
            var texto = (descr == "" ? "(sin descripción)" : descr)
                + (gasto != "" && !descr.Contains(gasto, StringComparison.OrdinalIgnoreCase) ? " · " + gasto : "");
            lineas.Add(new Linea(egresoId, d.Fecha, "", EgresosVarios, d.TipoDoc, d.Folio,
                null, d.Folio != "" ? "N° " + d.Folio : "", texto, "", 0, total, false, true));
        }
        // Sin documentos no hay detalle que cruzar, y se evita la tercera consulta.
        if (documentos.Count == 0) return new Resultado(documentos, lineas);

        // El detalle también se limita a los documentos del rango: así la fila de diferencia compara lo del
        // producto contra el mismo conjunto de documentos.
        var porDoc = documentos.Where(d => d.Id > 0).ToDictionary(d => d.Id);
        var det = Db.Query(c, """
            SELECT d.compra_id, COALESCE(d.producto_id_conciliado, d.producto_id) AS pid, COALESCE(d.descripcion, '') AS descr,
                   COALESCE(d.cantidad, 0) AS cant, COALESCE(d.subtotal, 0) AS sub, COALESCE(d.neto, 0) AS unit,
                   p.codigo AS codigo, p.nombre AS pnom, u.nombre AS unidad
              FROM compras_factura_detalle d
              JOIN compras_factura cf ON cf.id = d.compra_id
              LEFT JOIN productos p ON p.id = COALESCE(d.producto_id_conciliado, d.producto_id)
              LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE date(cf.fecha) BETWEEN $d AND $h
            """,
            ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")));
        // Las notas de crédito restan. Se saltean las líneas cuyo documento no quedó en el reporte (no están en el
        // diccionario) para que la fila de diferencia "Sin detalle" compare documento contra documento.
        var sumaPorDoc = new Dictionary<long, double>();
        foreach (var r in det)
        {
            var id = Convert.ToInt64(r["compra_id"]);
            // La consulta de detalle solo filtra por fecha, así que trae líneas de documentos
            // anulados, borrados, pendientes o guías. Las que no están en porDoc se descartan aquí
            // para que no sumen.
            if (!porDoc.TryGetValue(id, out var d)) continue;
            var signo = d.EsNotaCredito ? -1 : 1;
            var cant = Num(r["cant"]);
            var sub = Num(r["sub"]);
            // Detalle sin subtotal pero con cantidad e importe unitario: no es lo mismo que "no hay detalle".
            if (Math.Abs(sub) < 0.0001) sub = cant * Num(r["unit"]);
            long? pid = r["pid"] is null or DBNull ? null : Convert.ToInt64(r["pid"]);
            var pnom = Txt(r["pnom"]);
            // Un producto_id que no existe en productos (pnom vacío) se descarta, para que la
            // línea agrupe por descripción y no bajo un "#id" sin nombre.
            if (pid is not null && pnom == "") pid = null;
            if (pnom == "") pnom = Txt(r["descr"]);
            if (pnom == "") pnom = "(sin descripción)";
            lineas.Add(new Linea(id, d.Fecha, d.Rut, d.Proveedor, d.TipoDoc, d.Folio,
                pid, Txt(r["codigo"]), pnom, Txt(r["unidad"]), signo * cant, signo * sub, d.EsNotaCredito));
            sumaPorDoc[id] = sumaPorDoc.GetValueOrDefault(id) + signo * sub;
        }
        // Si el neto del documento difiere en al menos 1 peso de la suma de su detalle, una línea
        // "Sin detalle de productos" por esa diferencia.
        foreach (var d in documentos.Where(x => x.Id > 0))
        {
            var diferencia = d.Neto - sumaPorDoc.GetValueOrDefault(d.Id);
            if (Math.Abs(diferencia) >= 1)
                lineas.Add(new Linea(d.Id, d.Fecha, d.Rut, d.Proveedor, d.TipoDoc, d.Folio,
                    null, "", SinDetalle, "", 0, diferencia, d.EsNotaCredito, true));
        }
        return new Resultado(documentos, lineas);
    }

    /// <summary>
    /// Reconoce las variantes con y sin tilde ("Crédito"/"Credito") al comparar solo el prefijo,
    /// sin distinguir mayúsculas.
    /// </summary>
    public static bool EsNotaCredito(string tipo) =>
        tipo.StartsWith("Nota de Cr", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null y DBNull se tratan como texto vacío, y el resultado siempre se recorta.
    /// </summary>
    private static string Txt(object? o) => o is null or DBNull ? "" : (Convert.ToString(o, Inv) ?? "").Trim();
    private static double Num(object? o) => o is null or DBNull ? 0 : Convert.ToDouble(o, Inv);

    private static DateTime Fecha(object? o)
    {
        // Primero se intenta un formato libre y después solo los primeros 10 caracteres como
        // yyyy-MM-dd. Si ninguno sirve, queda DateTime.MinValue.
        if (DateTime.TryParse(Txt(o), Inv, DateTimeStyles.None, out var f)) return f.Date;
        return DateTime.TryParseExact(Txt(o).Length >= 10 ? Txt(o)[..10] : Txt(o), "yyyy-MM-dd", Inv,
            DateTimeStyles.None, out var g) ? g : DateTime.MinValue;
    }

    /// Neto/Cantidad van al signo del documento, para que una Nota de Crédito reste.
    /// SinCantidad marca las líneas sin cantidad (egresos varios y diferencias "Sin detalle de productos").
    public sealed record Linea(long CompraId, DateTime Fecha, string Rut, string Proveedor, string TipoDoc,
        string Folio, long? ProductoId, string Codigo, string Producto, string Unidad,
        double Cantidad, double Neto, bool EsNotaCredito, bool SinCantidad = false);

    public sealed record Documento(long Id, DateTime Fecha, string Rut, string Proveedor, string TipoDoc,
        string Folio, double Neto, double Iva, double Total, bool EsNotaCredito);

    public sealed record Resultado(List<Documento> Documentos, List<Linea> Lineas);
}
