using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// La consulta que Consultar y Refrescar nombran: corre el motor FIFO con los filtros y deja el
// resumen, el detalle y la cobertura listos para la vista.
public partial class ReporteVentasProveedorViewModel
{
    private void Cargar()
    {
        var desde = Desde ?? DateTime.Today;
        var hasta = Hasta ?? DateTime.Today;
        var proveedor = Proveedor?.Valor ?? "";
        var res = ReporteVentasProveedorService.Calcular(desde, hasta, proveedor, Producto);

        // Lo consultado queda guardado para que el Excel salga con esto y no con filtros sin aplicar.
        _res = res;
        _qDesde = desde; _qHasta = hasta; _qProveedor = proveedor; _qProducto = Producto ?? "";
        Error = res.Error;
        SinDatos = res.SinDatos;
        HayInforme = !res.SinDatos && res.Error.Length == 0;
        Mensaje = "";

        // El combo se rearma con los proveedores conocidos, conservando el elegido.
        Proveedores.Clear();
        Proveedores.Add(new ComboItemTexto("", "Todos"));
        foreach (var (rut, linea) in ReporteVentasProveedorService.OpcionesProveedor(res))
            Proveedores.Add(new ComboItemTexto(rut, linea));
        Proveedor = Proveedores.FirstOrDefault(p => p.Valor == proveedor) ?? Proveedores[0];

        Resumen.Clear();
        foreach (var p in res.Resumen)
            Resumen.Add(new RvprResumenVm
            {
                Proveedor = res.NombreProveedor(p.Rut),
                Unidades = ReporteVentasProveedorService.FmtU(p.Unidades),
                PctVendido = Pct(p.Unidades, res.UnidadesPeriodo),
                Venta = "$" + ReporteVentasProveedorService.Fmt(p.Venta),
                Costo = "$" + ReporteVentasProveedorService.Fmt(p.Costo),
                Margen = "$" + ReporteVentasProveedorService.Fmt(p.Margen),
                MargenPct = Pct(p.Margen, p.Venta),
            });
        // Lo vendido sin compra que lo respalde va al final, y sólo sin proveedor elegido.
        if (res.UnidadesDesconocido > 0.005 && proveedor.Length == 0 && HayInforme)
            Resumen.Add(new RvprResumenVm
            {
                Proveedor = "Origen desconocido",
                Unidades = ReporteVentasProveedorService.FmtU(res.UnidadesDesconocido),
                PctVendido = Pct(res.UnidadesDesconocido, res.UnidadesPeriodo),
                Venta = "$" + ReporteVentasProveedorService.Fmt(res.VentaDesconocido),
                Costo = "-", Margen = "-", MargenPct = "-",
                Desconocido = true,
            });

        Detalle.Clear();
        foreach (var d in res.Detalle)
            Detalle.Add(new RvprDetalleVm
            {
                Producto = d.Producto,
                Proveedor = res.NombreProveedor(d.Rut),
                Unidades = ReporteVentasProveedorService.FmtU(d.Unidades),
                Venta = "$" + ReporteVentasProveedorService.Fmt(d.Venta),
                Costo = d.Costo is null ? "-" : "$" + ReporteVentasProveedorService.Fmt(d.Costo.Value),
                Margen = d.Costo is null ? "-" : "$" + ReporteVentasProveedorService.Fmt(d.Venta - d.Costo.Value),
                MargenPct = d.Costo is null ? "-" : Pct(d.Venta - d.Costo.Value, d.Venta),
                Desconocido = d.Rut.Length == 0,
            });
        ResumenVacio = Resumen.Count == 0;
        DetalleVacio = Detalle.Count == 0;

        // Cobertura: qué parte de las unidades vendidas se pudo atribuir a un proveedor.
        var cob = res.Cobertura;
        CoberturaNivel = cob >= 90 ? "ok" : cob >= 60 ? "media" : "baja";
        CoberturaTexto = "Cobertura " + ReporteVentasProveedorService.Fmt1(cob) + "%";
        Cobertura = res.UnidadesPeriodo > 0
            ? $"{ReporteVentasProveedorService.FmtU(res.UnidadesAtribuidas)} de {ReporteVentasProveedorService.FmtU(res.UnidadesPeriodo)} unidades vendidas en el período tienen una compra conciliada que las respalda."
            : "Sin ventas en el período.";
    }

    /// <summary>Porcentaje con un decimal; "-" si la base es 0.</summary>
    private static string Pct(double parte, double total) =>
        total > 0 ? ReporteVentasProveedorService.Fmt1(100 * parte / total) + "%" : "-";
}
