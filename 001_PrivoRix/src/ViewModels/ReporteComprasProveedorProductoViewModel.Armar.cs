using PrivoRix.Services;
using static PrivoRix.Services.ComprasProveedorProductoService;

namespace PrivoRix.ViewModels;

// Armar, que los filtros, la vista y el orden nombran: rehace lo que se muestra con lo ya leído
// (_res), sin volver a la base.
public partial class ReporteComprasProveedorProductoViewModel
{
    private void Armar()
    {
        Filas.Clear();
        Lineas.Clear();
        OnPropertyChanged(nameof(HayFiltro));
        OnPropertyChanged(nameof(FiltroTxt));

        var provSel = Proveedor?.Clave ?? "";
        var prodSel = Producto?.Clave ?? "";
        var lineas = (_res?.Lineas ?? new List<ComprasProveedorProductoService.Linea>())
            .Where(l => provSel == "" || ClaveProveedor(l.Rut, l.Proveedor) == provSel)
            .Where(l => prodSel == "" || (!l.SinCantidad && ClaveProducto(l.ProductoId, l.Producto) == prodSel))
            .ToList();
        // Los documentos que entran: los del proveedor y, con un producto elegido, sólo los que lo traen.
        var conLineas = lineas.Select(l => l.CompraId).ToHashSet();
        var docs = (_res?.Documentos ?? new List<ComprasProveedorProductoService.Documento>())
            .Where(d => provSel == "" || ClaveProveedor(d.Rut, d.Proveedor) == provSel)
            .Where(d => prodSel == "" || conLineas.Contains(d.Id))
            .ToList();
        // El total con IVA es por documento: con un producto elegido no se puede partir, y no se muestra.
        bool conIva = prodSel == "";
        double neto = lineas.Sum(l => l.Neto);

        KNeto = Plata(neto);
        KIva = conIva ? Plata(docs.Sum(d => d.Iva)) : "—";
        KTotal = conIva ? Plata(docs.Sum(d => d.Total)) : "—";
        KProveedores = lineas.Select(l => ClaveProveedor(l.Rut, l.Proveedor)).Distinct().Count().ToString(Cl);
        KProductos = lineas.Where(l => !l.SinCantidad).Select(l => ClaveProducto(l.ProductoId, l.Producto)).Distinct().Count().ToString(Cl);
        KDocumentos = docs.Count.ToString(Cl);
        var nc = docs.Count(d => d.EsNotaCredito);
        KDocumentosSub = nc > 0 ? $"{nc} nota{(nc == 1 ? "" : "s")} de crédito" : "";

        Vacio = lineas.Count == 0;
        VacioTxt = _res is null ? "No se pudo leer las compras." : "Sin compras en el período con estos filtros.";
        if (Vacio) return;

        double Pct(double v) => Math.Abs(neto) > 0.000001 ? v / neto * 100 : 0;
        Filas.Add(new FilaCompraProvProd
        {
            Nivel = 0, Nombre = "Total general", Neto = neto,
            Total = conIva ? docs.Sum(d => d.Total) : null,
            Documentos = docs.Count, Ultima = lineas.Max(l => l.Fecha), Pct = 100,
        });

        var grupos = lineas.GroupBy(l => ClaveProveedor(l.Rut, l.Proveedor)).ToList();
        var ordenados = Orden == 1
            ? grupos.OrderBy(g => g.First().Proveedor, StringComparer.CurrentCultureIgnoreCase)
            : grupos.OrderByDescending(g => g.Sum(l => l.Neto));
        foreach (var g in ordenados)
        {
            var primero = g.First();
            double netoProv = g.Sum(l => l.Neto);
            Filas.Add(new FilaCompraProvProd
            {
                Nivel = 1, Clave = g.Key, Nombre = primero.Proveedor, Rut = primero.Rut, Neto = netoProv,
                Total = conIva ? docs.Where(d => ClaveProveedor(d.Rut, d.Proveedor) == g.Key).Sum(d => d.Total) : null,
                Documentos = g.Select(l => l.CompraId).Distinct().Count(),
                Ultima = g.Max(l => l.Fecha), Pct = Pct(netoProv),
            });
            if (!MostrarProductos) continue;
            var productos = g.GroupBy(ClaveLinea).ToList();
            var prodOrden = Orden == 1
                ? productos.OrderBy(p => p.First().Producto, StringComparer.CurrentCultureIgnoreCase)
                : productos.OrderByDescending(p => p.Sum(l => l.Neto));
            foreach (var p in prodOrden)
            {
                var l0 = p.First();
                double netoProd = p.Sum(l => l.Neto);
                bool sinCantidad = p.All(l => l.SinCantidad);
                Filas.Add(new FilaCompraProvProd
                {
                    Nivel = 2, Clave = ClaveProducto(l0.ProductoId, l0.Producto), Nombre = l0.Producto,
                    Codigo = l0.Codigo, Unidad = l0.Unidad,
                    Cantidad = sinCantidad ? null : p.Sum(l => l.Cantidad),
                    Neto = netoProd, Documentos = p.Select(l => l.CompraId).Distinct().Count(),
                    Ultima = p.Max(l => l.Fecha), Pct = Pct(netoProd),
                    SinCantidad = sinCantidad, SinDetalle = l0.Producto == SinDetalle,
                });
            }
        }

        foreach (var l in lineas.OrderByDescending(l => l.Fecha).ThenBy(l => l.Proveedor, StringComparer.CurrentCultureIgnoreCase))
            Lineas.Add(new LineaCompraProvProd { L = l });
    }
}
