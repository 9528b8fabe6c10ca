using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Los informes que faltaban por su view model: Cobranzas (J128), Ranking por vendedor (J136),
/// Proveedores por pagar (J143), Compras y tendencias (J154) y el Registro de Compra y Venta (J123).</summary>
public partial class ReportesTests
{
    [Fact]
    public void Cobranzas_ListaLoQueSeDebe_YLoMarcaPagado()
    {
        BaseNueva();
        long cli = Cliente("Debe Harto", "7-7");
        long venta = Venta(Dia1.AddHours(9), 2000, cliente: cli, razon: "Debe Harto", adeudado: 2000);
        Venta(Dia1.AddHours(10), 500, cliente: cli, razon: "Debe Harto");          // pagada: no aparece

        var vm = new CobranzaViewModel();
        var doc = Assert.Single(vm.Documentos);
        Assert.Equal(venta, doc.VentaId);
        Assert.Contains(vm.Clientes, c => c.ClienteId == cli);

        vm.DocumentoSel = doc;
        vm.MedioDocumento = vm.MediosPago.First();
        vm.EstadoPagoSel = "Pagado";
        vm.EditarPagoCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Empty(vm.Documentos);
        using var cn = Db.Open();
        Assert.Equal(0d, Db.Scalar<double>(cn, "SELECT adeudado FROM ventas WHERE id = $v", ("$v", venta)));
    }

    [Fact]
    public void Cobranzas_UnMontoIlegible_NoDejaAbonadoElOtroMedio()
    {
        BaseNueva();
        long cli = Cliente("Debe Harto", "7-7");
        long venta = Venta(Dia1.AddHours(9), 2000, cliente: cli, razon: "Debe Harto", adeudado: 2000);

        var vm = new CobranzaViewModel();
        vm.DocumentoSel = Assert.Single(vm.Documentos);
        vm.AbonoEfectivo = "500";
        vm.AbonoTransferencia = "quinientos";
        vm.AbonarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);
        using var cn = Db.Open();
        Assert.Equal(2000d, Db.Scalar<double>(cn, "SELECT adeudado FROM ventas WHERE id = $v", ("$v", venta)));
        Assert.Equal(0L, Db.Scalar<long>(cn, "SELECT COUNT(*) FROM ventas_abonos WHERE venta_id = $v", ("$v", venta)));
    }

    [Fact]
    public void RankingPorVendedor_SumaLoVendidoDelMes()
    {
        BaseNueva();
        Venta(Dia1.AddHours(9), 1000);
        Venta(Dia1.AddHours(11), 3000);

        var vm = new ReporteRankingVendedorViewModel();
        Assert.Equal("$4.000", vm.KpiTotal);
    }

    [Fact]
    public void ProveedoresPorPagar_AgrupaLasFacturasPorProveedor_YSumaLoAdeudado()
    {
        BaseNueva();
        Factura(Dia1.AddHours(9), 1190, proveedor: "Ferretería", pago: "DEBE", adeudado: 1190);
        Factura(Dia1.AddHours(10), 595, proveedor: "Ferretería");
        Factura(Dia1.AddHours(11), 357, proveedor: "Librería", rut: "2-7", pago: "DEBE", adeudado: 357);

        var vm = new ReporteProveedoresPorPagarViewModel();
        Assert.Equal(2, vm.Bloques.Count);
        var ferreteria = Assert.Single(vm.Bloques, b => b.Proveedor == "Ferretería");
        Assert.Equal(1190d, ferreteria.TotalAdeudado);
        Assert.Equal(1785d, ferreteria.TotalFacturado);
    }

    [Fact]
    public void ComprasYTendencias_ParteSinSociosYConElFiltroDeTodos()
    {
        BaseNueva();
        var vm = new ReporteTendenciasPuntosViewModel();
        Assert.Equal(0L, vm.Cliente.Id);
        Assert.False(vm.HayFilas);
    }

    [Fact]
    public void RegistroCompraVenta_MueveElPeriodo_YPideElRutDeLaEmpresa()
    {
        BaseNueva();
        var vm = new RegistroCompraVentaSiiViewModel { Periodo = "2026-01" };
        vm.MesAnteriorCommand.Execute(null);
        Assert.Equal("2025-12", vm.Periodo);
        using (var cn = Db.Open()) Db.Execute(cn, "UPDATE config_empresa SET rut = '' WHERE id = 1");
        vm = new RegistroCompraVentaSiiViewModel { Periodo = "2026-01" };
        vm.ConsultarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);
        Assert.Contains("RUT", vm.Estado);
    }

    // ───────────── Impuestos: Configuración SII (J122), Cuadratura SII (J124) y Reparar puente (J125); Ventas de productos (J133),
    //               Ventas por proveedor (J134) y Compras por proveedor y producto (J142) ─────────────

    [Fact]
    public async Task CuadraturaSii_SinPuenteLoDice_YConElPuenteCuadraElRcvConLoLocal()
    {
        BaseNueva();
        using (var cn = Db.Open()) Db.Execute(cn, "UPDATE config_empresa SET rut = '76123456-0' WHERE id = 1");
        var periodo = Hoy.ToString("yyyy-MM");
        long boleta = Venta(Hoy, 11900);
        Insertar("UPDATE ventas SET doc_numero = '5' WHERE id = $v", ("$v", boleta));
        Insertar(@"INSERT INTO compras_factura (fecha, total, monto_neto, iva, razon_social_prov, rut_proveedor, folio, tipo_doc, pago, sucursal_id)
            VALUES ($f, 11900, 10000, 1900, 'Proveedor Uno', '11111111-1', '77', 'Factura Electrónica', 'PAGADO', 1)", ("$f", F(Hoy)));

        // Sin el puente la pantalla abre y, al cuadrar, dice que no hay puente.
        var vm = new CuadraturaSiiViewModel { Periodo = periodo };
        await vm.CompararCommand.ExecuteAsync(null);
        Assert.True(vm.EstadoEsError);
        Assert.Contains("puente SII", vm.Estado);

        // Con el puente: la factura del proveedor está en el RCV de compras; la boleta no se envió al SII.
        using var puente = new Stub("puente_sii.py", SiiBridge.Puerto);
        await SiiBridge.GuardarEIniciarSesionAsync("11111111-1", "clave-sii");
        using (var http = new HttpClient())
            (await http.PostAsync($"http://127.0.0.1:{SiiBridge.Puerto}/stub/recibido", new StringContent(
                $"{{\"empresa\":\"76123456-0\",\"rutEmisor\":\"11111111-1\",\"razonSocial\":\"Proveedor Uno\",\"tipo\":33,\"folio\":\"77\",\"fecha\":\"{Hoy:yyyy-MM-dd}\",\"neto\":10000}}",
                System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        await vm.CompararCommand.ExecuteAsync(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal("$0", vm.DebitoTexto);
        Assert.Equal("$1.900", vm.CreditoTexto);
        Assert.Equal("Remanente estimado de crédito", vm.SaldoEtiqueta);
        Assert.True(vm.SinExcepcionesCompras);
        Assert.Equal("Solo Torrenex", Assert.Single(vm.ExcepcionesVentas).Estado);
        Assert.Equal(1900.0, vm.Resumen[0].IvaGescom);
    }

    [Fact]
    public async Task ConfiguracionSii_DiceElEstadoDelPuenteYDeLaSesion()
    {
        BaseNueva();
        using (var cn = Db.Open()) Db.Execute(cn, "UPDATE config_empresa SET rut = '76123456-0', ciudad_sii = 'Santiago' WHERE id = 1");
        async Task<AccesoSiiViewModel> Comprobado()
        {
            var vm = new AccesoSiiViewModel();
            for (int i = 0; i < 150 && (vm.Ocupado || vm.Estado.StartsWith("Comprobando")); i++) await Task.Delay(100);
            return vm;
        }
        var sin = await Comprobado();
        Assert.False(sin.PuenteDisponible);
        Assert.True(sin.EstadoEsError);

        using var puente = new Stub("puente_sii.py", SiiBridge.Puerto);
        using (var http = new HttpClient())
            (await http.PostAsync($"http://127.0.0.1:{SiiBridge.Puerto}/stub/empresas", new StringContent(
                "{\"rut\":\"76123456-0\",\"razonSocial\":\"Mi Empresa SpA\"}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        await SiiBridge.GuardarEIniciarSesionAsync("11111111-1", "clave-sii");
        var con = await Comprobado();
        Assert.True(con.SesionActiva);
        Assert.StartsWith("Todo correcto: la sesión está vigente y la persona autorizada puede facturar por Mi Empresa SpA", con.Estado);
    }

    [Fact]
    public async Task RepararPuente_DiceSiElPuenteResponde()
    {
        BaseNueva();
        async Task<RepararPuenteViewModel> Revisado()
        {
            var vm = new RepararPuenteViewModel();
            for (int i = 0; i < 100 && vm.Estado == "Revisando el puente…"; i++) await Task.Delay(100);
            return vm;
        }
        var sin = await Revisado();
        Assert.False(sin.Responde);
        Assert.Equal("El puente no responde en este computador.", sin.Estado);

        using var puente = new Stub("puente_sii.py", SiiBridge.Puerto);
        var con = await Revisado();
        Assert.True(con.Responde);
        Assert.Equal("El puente responde (versión 0.9.1).", con.Estado);
    }

    [Fact]
    public void VentasDeProductos_VendidoCostoYGananciaNetos()
    {
        BaseNueva();
        long queso = Producto("Queso", 1190, 595);
        Venta(Hoy, 2380, producto: queso, cantidad: 2, costo: 595);
        Venta(Hoy.AddHours(1), 1190, producto: queso, cantidad: 1, costo: 595);
        var vm = new ReporteVentasProductosViewModel();
        vm.Refrescar();
        Assert.Equal("$3.000", vm.KVendido);
        Assert.Equal("$1.500", vm.KCosto);
        Assert.Equal("$1.500", vm.KGanancia);
    }

    [Fact]
    public void VentasPorProveedor_AtribuyeLoVendidoALaCompraQueLoRespalda()
    {
        BaseNueva();
        long queso = Producto("Queso", 1190, 500);
        Factura(Dia1, 595, producto: queso, cantidad: 10);   // 10 unidades a $500 netos
        Venta(Hoy, 2380, producto: queso, cantidad: 2);      // $2.000 netos
        var vm = new ReporteVentasProveedorViewModel();
        vm.ConsultarCommand.Execute(null);
        var fila = Assert.Single(vm.Resumen);
        Assert.Equal("Proveedor Uno (11111111-1)", fila.Proveedor);
        Assert.Equal("2", fila.Unidades);
        Assert.Equal("$2.000", fila.Venta);
        Assert.Equal("$1.000", fila.Costo);
        Assert.Equal("$1.000", fila.Margen);
    }

    [Fact]
    public void ComprasPorProveedorYProducto_SumaNetoIvaYTotal()
    {
        BaseNueva();
        long queso = Producto("Queso", 1190, 500);
        Factura(Dia1, 11900, "Proveedor Uno", "11111111-1", queso, 10);
        Factura(Hoy, 5950, "Proveedor Dos", "22222222-2", queso, 5);
        var vm = new ReporteComprasProveedorProductoViewModel();
        Assert.Equal("$15.000", vm.KNeto);
        Assert.Equal("$2.850", vm.KIva);
        Assert.Equal("$17.850", vm.KTotal);
        Assert.Equal("2", vm.KProveedores);
        Assert.Equal("Proveedor Uno", vm.Filas[1].Nombre);
        Assert.Equal(10000.0, vm.Filas[1].Neto);
    }
}
