using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El menú Ventas (J008–J018) y la Caja (J121), a través de los view models reales: la venta en
/// el punto de venta, su consulta, despachos, notas, prefacturación, precios, cotizaciones,
/// predictor, catálogo, órdenes de trabajo, sus costos y rentabilidad, y la caja del turno.
/// </summary>
[Collection("Db")]
public class VentasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-ventas-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    /// <summary>Un producto sin control de stock, con su precio de venta (IVA incluido).</summary>
    private static long Producto(string codigo, string nombre, double precio)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo) VALUES ($c, $n, $p, 0, 1)",
            ("$c", codigo), ("$n", nombre), ("$p", precio));
        return Db.LastInsertId(cn);
    }

    /// <summary>Una venta de hoy con una línea del producto.</summary>
    private static long Venta(string tipo, long productoId, double total, int esVenta = 1, string folio = "",
        string estado = "PAGADO", string cliente = "Cliente de prueba", string rut = "")
    {
        using var cn = Db.Open();
        double neto = Math.Round(total / 1.19), iva = total - neto;
        Db.Execute(cn, @"INSERT INTO ventas (fecha, tipo_documento, es_venta, total, neto, iva, estado_pago, adeudado,
                                             razon_social, rut_cliente, sucursal_id, usuario_id, folio, doc_numero, id_cliente)
                         VALUES ($f, $t, $e, $tot, $n, $i, $ep, 0, $rs, $rut, $s, $u, $fo, $fo, 0)",
            ("$f", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), ("$t", tipo), ("$e", esVenta),
            ("$tot", total), ("$n", neto), ("$i", iva), ("$ep", estado), ("$rs", cliente), ("$rut", rut),
            ("$s", Session.SucursalId), ("$u", Session.UserId), ("$fo", folio));
        long id = Db.LastInsertId(cn);
        Db.Execute(cn, "INSERT INTO ventas_detalles (venta_id, producto_id, cantidad, precio_unitario, subtotal) VALUES ($v, $p, 1, $t, $t)",
            ("$v", id), ("$p", productoId), ("$t", total));
        return id;
    }

    [Fact]
    public void NuevaVenta_ElCodigoEscritoEntraAlCarro_YSumaElTotal()
    {
        BaseNueva();
        Producto("P-100", "Martillo carpintero", 11900);
        var vm = new VentasViewModel();

        vm.Buscar = "P-100";
        vm.AgregarPorTexto();
        vm.Buscar = "P-100";
        vm.AgregarPorTexto();          // el mismo producto suma a su línea

        var linea = Assert.Single(vm.Carro);
        Assert.Equal(2, linea.Cantidad);
        Assert.Equal("$23.800", vm.TotalTexto);
        Assert.Equal("", vm.Buscar);
    }

    [AvaloniaFact]
    public void NuevaVenta_SuVistaSeMuestraConElCarro()
    {
        BaseNueva();
        Producto("P-100", "Martillo carpintero", 11900);
        var vm = new VentasViewModel { Buscar = "P-100" };
        vm.AgregarPorTexto();

        // El ViewLocator halla la vista del punto de venta; sus plantillas (medios de pago, líneas)
        // llaman comandos del view model de la página.
        var ventana = new Window { Content = vm, Width = 1400, Height = 900 };
        ventana.Show();
        var vista = ventana.GetVisualDescendants().OfType<VentasView>().Single();
        Assert.Same(vm, vista.DataContext);
        Assert.Contains(vista.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Martillo carpintero");
        ventana.Close();
    }

    [Fact]
    public void ConsultaVenta_ListaLaVentaDeHoy_YAlElegirlaMuestraSusLineas()
    {
        BaseNueva();
        long p = Producto("P-200", "Serrucho", 8990);
        long id = Venta("BOLETA", p, 8990, folio: "5501");
        var vm = new ConsultaVentasViewModel(_ => { });

        var fila = Assert.Single(vm.Ventas, v => v.Id == id);
        vm.Seleccionada = fila;

        Assert.True(vm.ModalDetalleAbierto);
        Assert.Single(vm.Detalles);
        Assert.Equal("1 documento", vm.Resumen);
    }

    [Fact]
    public void Despachos_ElPerfilDeRepartoSeGuardaConSusProductos()
    {
        BaseNueva();
        Producto("P-300", "Cemento 25 kg", 6500);
        var vm = new DespachosViewModel();

        vm.AbrirPerfilesCommand.Execute(null);
        vm.PerfilNombre = "Ruta norte";
        vm.AlternarProductoPerfil(Assert.Single(vm.ProductosNodo));
        vm.GuardarPerfilCommand.Execute(null);

        Assert.False(vm.EstadoPerfilesEsError, vm.EstadoPerfiles);
        Assert.Contains(vm.PerfilesReparto, p => p.Nombre == "Ruta norte");
        Assert.Single(vm.ProductosPerfil);
    }

    [Fact]
    public void NotasCreditoDebito_ListaLaFacturaConFolio_YSuBusqueda()
    {
        BaseNueva();
        long p = Producto("P-400", "Taladro", 59990);
        Venta("FACTURA", p, 59990, folio: "1234", cliente: "Constructora Andes", rut: "76.123.456-7");
        var vm = new NotasCreditoDebitoViewModel();

        Assert.Contains(vm.Facturas, f => f.Folio == "1234");
        vm.Buscar = "Andes";
        vm.CargarCommand.Execute(null);
        Assert.Single(vm.Facturas);
    }

    [Fact]
    public void Prefacturacion_SinServiciosNoHayFilasNiNadaQueEmitir()
    {
        BaseNueva();
        var vm = new PrefacturacionServiciosViewModel();

        vm.EsteMesCommand.Execute(null);

        Assert.False(vm.HayFilas);
        Assert.False(vm.PuedeEmitir);
        Assert.Equal("Este equipo no está conectado a la nube de la empresa.", vm.Estado);
    }

    [Fact]
    public void ConsultaPrecios_EncuentraElProductoPorSuNombre()
    {
        BaseNueva();
        Producto("P-500", "Pintura esmalte blanco", 12990);
        var vm = new ConsultaPreciosViewModel();

        vm.Buscar = "esmalte";

        Assert.Contains(vm.Resultados, r => r.ToString()!.Length > 0);
        Assert.False(vm.MostrarSinResultados);
    }

    [Fact]
    public void Cotizaciones_LaCotizacionSeListaYSeAbreConSusLineas()
    {
        BaseNueva();
        long p = Producto("P-600", "Plancha OSB", 15990);
        long id = Venta("COTIZACIÓN", p, 15990, esVenta: 0, estado: "PENDIENTE");
        var vm = new CotizacionesViewModel();

        vm.Seleccionado = Assert.Single(vm.Cotizaciones, c => c.Id == id);
        vm.AbrirEdicionCommand.Execute(null);

        Assert.True(vm.ModalAbierto);
        Assert.Single(vm.Lineas);
        Assert.Equal("$15.990", vm.TotalTexto);
    }

    [Fact]
    public void Predictor_SinHistoriaNoHayClientesQueLlamar()
    {
        BaseNueva();
        var vm = new PredictorPedidosViewModel();

        vm.ElegirKpiCommand.Execute("todos");

        Assert.True(vm.KpiTodos);
        Assert.DoesNotContain(vm.Filas, f => f is PredFilaCliente);
    }

    [Fact]
    public async Task CatalogoProductos_LaSubcategoriaMarcadaMuestraSusProductos()
    {
        BaseNueva();
        long p = Producto("P-700", "Tornillo 6x1", 50);
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO subcategorias (nombre) VALUES ('Fijaciones')");
            Db.Execute(cn, "UPDATE productos SET subcategoria_id = $s WHERE id = $p", ("$s", Db.LastInsertId(cn)), ("$p", p));
        }
        var vm = new CatalogoProductosViewModel();

        Assert.Single(vm.Subcategorias).Marcado = true;
        vm.FotoTodos = true;           // de entrada se muestran solo los que tienen foto
        await vm.FiltrarCommand.ExecuteAsync(null);

        Assert.True(vm.HayProductos, vm.Mensaje);
        Assert.Equal(1, vm.Total);
    }

    [Fact]
    public void OrdenesTrabajo_LaOrdenSeGuardaConSuItem()
    {
        BaseNueva();
        var vm = new OrdenesTrabajoViewModel();

        vm.NuevaOtCommand.Execute(null);
        vm.ClienteRut = "11.111.111-1";
        vm.ClienteNombre = "Juan Pérez";
        vm.ProductoBusqueda = "Mantención general";
        vm.ItemCantidadTxt = "1";
        vm.ItemPrecioTxt = "25000";
        vm.AgregarItemCommand.Execute(null);
        Assert.Single(vm.Items);
        vm.GuardarCommand.Execute(null);

        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.NotNull(vm.OtGuardadaId);
    }

    [Fact]
    public void OrdenesTrabajo_ProductoEscritoExactoConservaLaCantidad()
    {
        BaseNueva();
        using (var cn = Db.Open())
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta) VALUES ('FILTRO', 'Filtro de aceite', 1, 8000)");
        var vm = new OrdenesTrabajoViewModel();

        vm.NuevaOtCommand.Execute(null);
        vm.ProductoBusqueda = "Filtro de aceite";
        vm.ItemCantidadTxt = "3";
        vm.AgregarItemCommand.Execute(null);

        Assert.Equal("3", Assert.Single(vm.Items).CantidadTxt);
    }

    [Fact]
    public void CostosYRentabilidadOt_AbrenSinOrdenes()
    {
        BaseNueva();
        var costos = new CostosOtViewModel();
        var rent = new RentabilidadOtViewModel();

        Assert.Empty(costos.Filas);
        Assert.False(rent.MensajeEsError, rent.Mensaje);
    }

    [Fact]
    public void Caja_SeAbreConSuMontoInicial()
    {
        BaseNueva();
        var vm = new CajaViewModel();
        Assert.True(vm.MostrarApertura);

        vm.MontoInicialTxt = "20000";
        vm.AbrirCommand.Execute(null);

        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.True(vm.CajaEsAbierta);
        using var cn = Db.Open();
        Assert.NotNull(CajaService.Abierta(cn));
    }

    [Fact]
    public void Caja_CerrarUnTurnoYaCerradoAvisa()
    {
        BaseNueva();
        Assert.Null(CajaService.Abrir(20000));
        long caja;
        using (var cn = Db.Open()) caja = CajaService.Abierta(cn)!.Id;

        Assert.Null(CajaService.Cerrar(caja, 20000));
        // El segundo arqueo no queda anotado: no puede darse por cerrado.
        Assert.NotNull(CajaService.Cerrar(caja, 15000));
    }

    [Fact]
    public void EmisionFactura_PrecioDeUnMillonConPuntosDeMiles()
    {
        var linea = new LineaFacturaSii { PrecioNetoTxt = "1.250.000", CantidadTxt = "2" };
        Assert.Equal(1250000, linea.PrecioNeto);
        Assert.Equal(2500000, linea.SubtotalNeto);
    }

    [Fact]
    public void Anular_VentaVueltaADebeEnCajaAbierta_NoDescuentaDosVecesLaCaja()
    {
        BaseNueva();
        long p = Producto("P-700", "Taladro", 10000);
        long id = Venta("BOLETA", p, 10000);
        Assert.Null(CajaService.Abrir(0));
        using (var cn = Db.Open())
        {
            long caja = CajaService.Abierta(cn)!.Id;
            Db.Execute(cn, "UPDATE ventas SET caja_id = $c WHERE id = $v", ("$c", caja), ("$v", id));
            CajaService.RegistrarCobro(cn, caja, id, 10000, "EFECTIVO");
        }

        Assert.Null(VentaService.MarcarDebe(id));
        Assert.Null(VentaService.Anular(id));

        using var c2 = Db.Open();
        // El cobro ya se revirtió al volver a DEBE: anular no vuelve a restarlo.
        Assert.Equal(0, Db.Scalar<double>(c2,
            "SELECT IFNULL(SUM(monto * signo), 0) FROM cierres_caja_detalle WHERE venta_id = $v", ("$v", id)));
    }
}
