using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Venta y producción sobre una base nueva: totales, stock y kardex.</summary>
[Collection("Db")]
public class ServiciosVentaProduccionTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-svc-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Assert.Single(Auth.SucursalesActivas()).Id));
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE config_empresa SET iva = 0.19 WHERE id = 1");
    }

    private static long Producto(string codigo, string nombre, double precio, double costo, long? unidad = null)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, costo, manejainventario, activo, unidad_id) VALUES ($c, $n, $p, $k, 1, 1, $u)",
            ("$c", codigo), ("$n", nombre), ("$p", precio), ("$k", costo), ("$u", unidad));
        return Db.LastInsertId(cn);
    }

    private static double Stock(long productoId)
    {
        using var cn = Db.Open();
        return InvComun.StockEn(cn, productoId, Session.SucursalId);
    }

    [Fact]
    public void Venta_TotalesNetoIvaYSalidaDeStock()
    {
        BaseNueva();
        var pan = Producto("PAN", "Pan amasado", 1190, 500);
        using (var cn = Db.Open()) InvComun.SumarStock(cn, pan, Session.SucursalId, 10);

        var r = VentaService.Finalizar(new List<LineaVenta> { new() { ProductoId = pan, Nombre = "Pan amasado", Cantidad = 2, PrecioUnitario = 1190 } },
            "BOLETA", "", 1, "EFECTIVO", 0, "", "", exigirCaja: false);

        Assert.Null(r.Error);
        using var c = Db.Open();
        var v = Db.Query(c, "SELECT total, neto, iva, estado_pago FROM ventas WHERE id = $v", ("$v", r.VentaId)).Single();
        Assert.Equal(2380, Convert.ToDouble(v["total"]), 2);
        Assert.Equal(2000, Convert.ToDouble(v["neto"]), 2);
        Assert.Equal(380, Convert.ToDouble(v["iva"]), 2);
        Assert.Equal("PAGADO", v["estado_pago"]);
        Assert.Equal(8, Stock(pan), 6);
        Assert.Equal(2, Db.Scalar<double>(c, "SELECT SUM(salida) FROM inventario_movimientos WHERE producto_id = $p AND tipo = 'VENTA'", ("$p", pan)), 6);
    }

    [Fact]
    public void Produccion_RecetaOrdenTerminarYAnular()
    {
        BaseNueva();
        long kg, g;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO unidades (nombre, abreviatura) VALUES ('Kilo', 'kg')"); kg = Db.LastInsertId(cn);
            Db.Execute(cn, "INSERT INTO unidades (nombre, abreviatura) VALUES ('Gramo', 'g')"); g = Db.LastInsertId(cn);
        }
        var harina = Producto("HAR", "Harina", 0, 1000, kg);
        var sal = Producto("SAL", "Sal", 0, 500, kg);
        var pan = Producto("PAN", "Pan amasado", 2380, 0, kg);
        using (var cn = Db.Open())
        {
            InvComun.SumarStock(cn, harina, Session.SucursalId, 10);
            InvComun.SumarStock(cn, sal, Session.SucursalId, 1);
        }

        // 1 kg de harina y 20 g de sal rinden 1,5 kg de pan.
        var (receta, err) = ProduccionService.GuardarReceta(null, pan, "", true, [(harina, 1, "kg"), (sal, 20, "g")], 1.5);
        Assert.Null(err);
        using (var cn = Db.Open())
        {
            Assert.Equal(receta, ProduccionService.RecetaActiva(cn, pan));
            Assert.Equal(1010 / 1.5, ProduccionService.CostoUnidad(cn, receta), 3);
            Assert.Equal(2000, ProduccionService.Economia(cn, pan, 0).PrecioNeto, 3);
            // Una receta que se contiene a sí misma no se acepta.
            Assert.True(ProduccionService.UsaAlProducto(cn, pan, pan));
        }

        var (orden, numero, e1) = ProduccionService.CrearOrden(-1, DateTime.Today, [(pan, 3)], "", "7");
        Assert.Null(e1);
        using (var cn = Db.Open()) Assert.Equal($"OP{numero}-v1", ProduccionService.CodigoControl(cn, orden));

        var (e2, avisos) = ProduccionService.Terminar(orden, null);
        Assert.Null(e2);
        Assert.Empty(avisos);
        Assert.Equal(3, Stock(pan), 6);
        Assert.Equal(8, Stock(harina), 6);          // 1 kg × 3 / 1,5
        Assert.Equal(0.96, Stock(sal), 6);          // 0,02 kg × 3 / 1,5

        Assert.Null(ProduccionService.Anular(orden));
        Assert.Equal(0, Stock(pan), 6);
        Assert.Equal(10, Stock(harina), 6);
        Assert.Equal(1, Stock(sal), 6);
        using (var cn = Db.Open())
            Assert.Equal("ANULADO", Db.Scalar<string>(cn, "SELECT estado FROM produccion_ordenes WHERE id = $o", ("$o", orden)));
    }
}
