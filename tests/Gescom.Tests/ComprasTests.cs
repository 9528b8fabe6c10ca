using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El menú Compras (J019–J026): cada pantalla que está en el build, a través de su view model
/// real, sobre una base nueva con el admin conectado.
/// </summary>
[Collection("Db")]
public class ComprasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-com-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static long Producto(string codigo, string nombre)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, costo, manejainventario) VALUES ($c, $n, 1, 1190, 500, 1)",
            ("$c", codigo), ("$n", nombre));
        return Db.LastInsertId(cn);
    }

    private static void Proveedor(string razon, string rut)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO proveedores (razon_social, rut) VALUES ($r, $u)", ("$r", razon), ("$u", rut));
    }

    [Fact]
    public void EgresosVarios_GuardaUnaBoletaYLaMuestra()
    {
        BaseNueva();
        var vm = new EgresosVariosViewModel();
        vm.NuevoEgresoCommand.Execute(null);
        vm.IngProducto = "Cuenta de luz";
        vm.IngTotal = "15000";
        vm.GuardarEgresoCommand.Execute(null);
        Assert.Equal("", vm.IngError);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Single(vm.Filas);
    }

    [Fact]
    public void ComparadorPrecios_ProductoSinComprasNoTraeProveedores()
    {
        BaseNueva();
        Producto("HARINA", "Harina 25 kg");
        var vm = new ComparadorPreciosViewModel();
        vm.Q = "Harina";
        vm.BuscarCommand.Execute(null);
        Assert.Empty(vm.Proveedores);
    }

    [Fact]
    public void EstimadorCompras_ConsultaSinVentas()
    {
        BaseNueva();
        Producto("AZUCAR", "Azúcar");
        var vm = new EstimadorComprasViewModel();
        vm.ConsultarCommand.Execute(null);
        Assert.NotNull(vm.TotalNetoTexto);
    }

    [Fact]
    public void OrdenesCompra_CreaUnaOrdenEnBorrador()
    {
        BaseNueva();
        Producto("ACEITE", "Aceite 5 L");
        Proveedor("Distribuidora Sur", "76.111.111-1");
        var vm = new OrdenesCompraViewModel();
        vm.NuevaCommand.Execute(null);
        Assert.True(vm.NuevaAbierta, vm.Estado);
        vm.NProveedor = Assert.Single(vm.Proveedores);
        vm.NLineas[0].Producto = Assert.Single(vm.ProductosOc);
        vm.NLineas[0].CantidadTxt = "12";
        vm.NLineas[0].PrecioTxt = "4500";
        vm.CrearNuevaCommand.Execute(null);
        Assert.Equal("", vm.NError);
        Assert.Single(vm.Ordenes);
    }

    [Fact]
    public void OrdenesCompra_RecibirConUnaLineaNuevaSinGuardar_EntraAlStock()
    {
        BaseNueva();
        Producto("ACEITE", "Aceite 5 L");
        long arroz = Producto("ARROZ", "Arroz 1 kg");
        Proveedor("Distribuidora Sur", "76.111.111-1");
        var vm = new OrdenesCompraViewModel();
        vm.NuevaCommand.Execute(null);
        vm.NProveedor = Assert.Single(vm.Proveedores);
        vm.NLineas[0].Producto = vm.ProductosOc.First(p => p.StartsWith("ACEITE"));
        vm.NLineas[0].CantidadTxt = "12";
        vm.NLineas[0].PrecioTxt = "4500";
        vm.CrearNuevaCommand.Execute(null);
        Assert.Equal("", vm.NError);

        // Se abre el borrador, se le agrega el arroz y se recibe sin pasar por «Guardar».
        vm.Abrir(Assert.Single(vm.Ordenes));
        vm.AgregarLineaOcCommand.Execute(null);
        var nueva = vm.Lineas.Last();
        nueva.Producto = vm.ProductosOc.First(p => p.StartsWith("ARROZ"));
        nueva.CantidadTxt = "5";
        nueva.PrecioTxt = "900";
        vm.EmpezarRecepcionCommand.Execute(null);
        vm.Folio = "321";
        vm.ConfirmarRecepcionCommand.Execute(null);
        Assert.Equal("", vm.Error);

        using var cn = Db.Open();
        Assert.Equal(5, InvComun.StockEn(cn, arroz, Session.SucursalId));
    }

    [Fact]
    public void ConciliacionCompras_SinFacturasNoHayLineas()
    {
        BaseNueva();
        var vm = new ConciliacionComprasViewModel();
        vm.RecargarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Empty(vm.Filas);
    }

    [Fact]
    public void AgregarLinea_UnServicioNoSumaStockNiKardex()
    {
        BaseNueva();
        long flete;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, costo, manejainventario) VALUES ('FLETE', 'Flete', 1, 0, 0, 0)");
            flete = Db.LastInsertId(cn);
        }
        var (compra, error) = CompraService.Guardar(DateTime.Today.ToString("yyyy-MM-dd"), "11111111-1", "Proveedor Uno", "Factura Electrónica",
            "20", "PAGADO", "EFECTIVO", "", [new LineaCompra { Descripcion = "Harina", Cantidad = 1, NetoUnitario = 8000 }]);
        Assert.Null(error);

        Assert.Null(CompraService.AgregarLinea(compra, new LineaCompra { ProductoId = flete, Descripcion = "Flete", Cantidad = 2, NetoUnitario = 5000 }));

        using var c2 = Db.Open();
        Assert.Equal(0, Db.Scalar<long>(c2, "SELECT COUNT(*) FROM inventarios WHERE producto_id = $p", ("$p", flete)));
        Assert.Equal(0, Db.Scalar<long>(c2, "SELECT COUNT(*) FROM inventario_movimientos WHERE producto_id = $p", ("$p", flete)));
    }

    [Fact]
    public void FacturaSii_LeeCantidadYPrecioDeUnaFilaConVariosNumeros()
    {
        var items = FacturaSiiParser.Detalle("CODIGO DESCRIPCION\nTornillo hexagonal\n2 1.500 3.000\nMONTO NETO 3.000", new());
        var item = Assert.Single(items);
        Assert.Equal(2, item.Cantidad);
        Assert.Equal(1500, item.Precio);
    }

    [Fact]
    public void MercadoLibre_LaFacturaDeOtroProveedorConElMismoFolioNoLaDaPorRegistrada()
    {
        BaseNueva();
        using (var cn = Db.Open())
            Db.Execute(cn, "INSERT INTO compras_factura (rut_proveedor, tipo_doc, folio, total) VALUES ('11111111-1', 'Factura Electrónica', '500', 1190)");
        var dte = new MercadoLibreRevision.Dte("33", "500", "2026-01-10", "22222222-2", "Otro proveedor", "", "", 1000, 0, 190, 1190, new(), new());
        Assert.Equal("nueva", MercadoLibreRevision.Estado(dte, "").Accion);
    }
}
