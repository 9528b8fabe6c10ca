using PrivoRix.Data;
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
}
