using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class EmparejadorCompras
{
    /// <summary>
    /// Los proveedores de las facturas de compra vigentes: cuántas facturas y líneas tienen por
    /// conciliar, unas líneas de muestra, lo que el usuario marcó (inventario sí/no, o nada) y si
    /// parecen de servicios, por su nombre o porque casi todas sus líneas cobran un servicio.
    /// </summary>
    public static List<ProveedorCompras> ProveedoresDeCompras()
    {
        using var cn = Db.Open();
        var tipos = TiposProveedor(cn);
        var lineas = Db.Query(cn, @"SELECT f.id AS compra, f.rut_proveedor, f.razon_social_prov, d.descripcion, d.conciliado
                                      FROM compras_factura f
                                      JOIN compras_factura_detalle d ON d.compra_id = f.id
                                     WHERE COALESCE(f.borrado,0) = 0 AND f.pago <> 'ANULADO'
                                     ORDER BY f.fecha DESC, d.id");
        var lista = new List<ProveedorCompras>();
        // Un proveedor es su rut; sin rut, su nombre.
        foreach (var g in lineas.GroupBy(r =>
                 {
                     var rut = NormRut(Convert.ToString(r["rut_proveedor"]) ?? "");
                     return rut.Length > 0 ? rut : "#" + Norm(Convert.ToString(r["razon_social_prov"]) ?? "");
                 }))
        {
            var primero = g.First();
            string rut = Convert.ToString(primero["rut_proveedor"]) ?? "", nombre = Convert.ToString(primero["razon_social_prov"]) ?? "";
            var pendientes = g.Where(r => Convert.ToInt64(r["conciliado"] ?? 0L) == 0).ToList();
            var descripciones = g.Select(r => Convert.ToString(r["descripcion"]) ?? "").ToList();
            // Las muestras salen de lo pendiente, si queda algo; si no, de todo lo comprado.
            var ejemplos = (pendientes.Count > 0 ? pendientes : g.ToList())
                .Select(r => (Convert.ToString(r["descripcion"]) ?? "").Trim())
                .Where(s => s.Length > 0).Distinct().Take(3).ToList();
            lista.Add(new ProveedorCompras(rut, nombre,
                pendientes.Select(r => Convert.ToInt64(r["compra"])).Distinct().Count(),
                pendientes.Count, ejemplos,
                tipos.TryGetValue(NormRut(rut), out var inv) ? inv : null,
                PareceServicio(nombre, descripciones.Count, descripciones.Count(PareceLineaServicio))));
        }
        return lista;
    }
}
