using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El menú Inventario (J027–J037): cada pantalla a través de su view model real, sobre una base
/// nueva con el admin conectado.
/// </summary>
[Collection("Db")]
public class InventarioTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-inv-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static long Producto(string codigo, string nombre, double stock = 0, double minimo = 0)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, costo, manejainventario, stock_minimo) VALUES ($c, $n, 1, 1190, 500, 1, $m)",
            ("$c", codigo), ("$n", nombre), ("$m", minimo));
        long id = Db.LastInsertId(cn);
        if (stock != 0)
            Db.Execute(cn, "INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $k)",
                ("$p", id), ("$s", Session.SucursalId), ("$k", stock));
        return id;
    }

    private static double Stock(long producto)
    {
        using var cn = Db.Open();
        return Db.Scalar<double>(cn, "SELECT COALESCE(SUM(stock), 0) FROM inventarios WHERE producto_id = $p", ("$p", producto));
    }

    [Fact]
    public void Inventario_AjustaElStockYQuedaEnElKardex()
    {
        BaseNueva();
        long id = Producto("TORN", "Tornillo", stock: 10);
        var vm = new InventarioViewModel();
        vm.Seleccionado = Assert.Single(vm.Items, i => i.ProductoId == id);
        vm.NuevoStockTxt = "7,5";
        vm.MotivoAjuste = "Conteo";
        vm.AjustarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal(7.5, Stock(id), 3);
    }

    [Fact]
    public void Inventario_AjusteTrasCambioEnOtraSesion_ElKardexCuadraConElStock()
    {
        BaseNueva();
        long id = Producto("TORN", "Tornillo", stock: 10);
        var vm = new InventarioViewModel();
        vm.Seleccionado = Assert.Single(vm.Items, i => i.ProductoId == id);
        using (var cn = Db.Open()) InvComun.SumarStock(cn, id, Session.SucursalId, 2);
        vm.NuevoStockTxt = "7";
        vm.MotivoAjuste = "Conteo";
        vm.AjustarCommand.Execute(null);
        using var c = Db.Open();
        Assert.Equal(5, Db.Scalar<double>(c, "SELECT salida FROM inventario_movimientos WHERE producto_id = $p ORDER BY id DESC LIMIT 1", ("$p", id)));
    }

    [Fact]
    public void ConsolidadoInventario_BuscaYGuardaElStockEditado()
    {
        BaseNueva();
        long id = Producto("TORN", "Tornillo", stock: 10);
        var vm = new ConsolidadoInventarioViewModel();
        vm.Codigo = "TORN";
        vm.BuscarCommand.Execute(null);
        var fila = Assert.Single(vm.Filas);
        Assert.Equal(10, fila.Stock, 3);
        vm.LapizFila(fila);
        fila.StockEdit = "8";
        vm.GuardarEdicionCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal(8, Stock(id), 3);
    }

    [Fact]
    public void ConteoInventario_EmpiezaUnConteo()
    {
        BaseNueva();
        Producto("TUER", "Tuerca", stock: 4);
        var vm = new ConteoInventarioViewModel();
        vm.IniciarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void AuditoriaInventario_SinConteosNoMuestraFilas()
    {
        BaseNueva();
        var vm = new AuditoriaInventarioViewModel();
        vm.ActualizarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Empty(vm.Filas);
    }

    [Fact]
    public void MovimientosInventario_ConsultaSinMovimientos()
    {
        BaseNueva();
        var vm = new MovimientosInventarioViewModel();
        vm.FiltrarCommand.Execute(null);
        Assert.False(vm.EstadoConsultaEsError, vm.EstadoConsulta);
        Assert.Empty(vm.Consulta);
    }

    [Fact]
    public void StockBajoMinimo_InformaElProductoBajoSuMinimo()
    {
        BaseNueva();
        Producto("CLAV", "Clavo", stock: 2, minimo: 10);
        var vm = new StockBajoMinimoViewModel();
        vm.ConsultarCommand.Execute(null);
        Assert.Contains(vm.Filas, f => f.Codigo == "CLAV");
    }

    [Fact]
    public void Traspasos_BuscaProductosParaMover()
    {
        BaseNueva();
        Producto("ARAN", "Arandela", stock: 5);
        var vm = new TraspasosViewModel();
        vm.Buscar = "Aran";
        vm.BuscarProductosCommand.Execute(null);
        var fila = Assert.Single(vm.Origen);
        Assert.Equal(5, fila.Stock);
    }

    [Fact]
    public void ProductosDuplicados_BuscaEnLosQueSeMantienen()
    {
        BaseNueva();
        Producto("PERNO1", "Perno");
        Producto("PERNO2", "Perno");
        var vm = new ProductosDuplicadosViewModel();
        vm.BuscarMantener = "Perno";
        vm.BuscarEnMantenerCommand.Execute(null);
        Assert.Equal(2, vm.Mantener.Count);
    }

    [Fact]
    public void InventarioPlanta_CargaElAnalisis()
    {
        BaseNueva();
        Producto("MAD", "Madera", stock: 3);
        var vm = new InventarioPlantaViewModel();
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void Bodega_CargaSinUbicaciones()
    {
        BaseNueva();
        var vm = new BodegaViewModel();
        vm.CargarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void Etiquetas_ListaLosProductosParaImprimir()
    {
        BaseNueva();
        Producto("ETQ1", "Caja de cartón");
        var vm = new EtiquetasViewModel();
        Assert.Contains(vm.Productos, p => p.Codigo == "ETQ1");
    }

    [Fact]
    public void Etiquetador_CreaYRenombraUnaCarpeta()
    {
        BaseNueva();
        Etiquetador.Archivos = null;   // en Gescom las etiquetas van en la base (las pruebas de GescomLabel dejan su carpeta)
        var vm = new EtiquetadorViewModel();
        vm.NuevaCarpetaCommand.Execute(null);
        var nodo = Assert.Single(vm.Arbol, n => n.EsCarpeta);
        Assert.True(nodo.Editando);
        nodo.NombreEdit = "Precios";
        vm.ConfirmarNombre(nodo);
        Assert.Contains(vm.Arbol, n => n.EsCarpeta && n.Titulo == "Precios");
        Assert.Contains("Precios", Etiquetador.Carpetas());
    }

    [Fact]
    public void Reponer_ProveedorEscritoConOtrasMayusculas()
    {
        BaseNueva();
        using (var cn = Db.Open())
            foreach (var proveedor in new[] { "Molino Sur", "MOLINO SUR" })
                Db.Execute(cn, "INSERT INTO fabrica_oc (proveedor, estado, enviada_en, recibida_en) VALUES ($p, 'RECIBIDA', '2026-01-02', '2026-01-05')",
                    ("$p", proveedor));

        Assert.NotNull(AbastecimientoService.Sugerencias(Session.SucursalId));
    }

    [Fact]
    public void Etiquetador_GuardaElFormatoYLosDecimalesDeUnaPieza()
    {
        var p = new Etiquetador.Plantilla { Nombre = "Precio", Ancho = 50, Alto = 30 };
        p.Piezas.Add(new Etiquetador.Pieza { Tipo = "texto", Texto = "{precio}", Formato = "moneda", Decimales = 2 });
        var leida = Etiquetador.DeArchivoJson(Etiquetador.ArchivoJson(p, null));
        var pieza = Assert.Single(leida!.Piezas);
        Assert.Equal("moneda", pieza.Formato);
        Assert.Equal(2, pieza.Decimales);
    }
}
