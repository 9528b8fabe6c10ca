using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las vistas de Cilindros (J038), Prefactura de producción (J043), Impuestos (J123), Cobranzas
/// (J128), los reportes J130–J158, Clientes y Programa de clientes cargan su XAML con su view model real y se muestran en una ventana.
/// </summary>
[Collection("Db")]
public class ReportesVistasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-repv-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static readonly Dictionary<string, Func<(Control Vista, object Vm)>> Pantallas = new()
    {
        ["Cilindros"] = () => (new CilindrosView(), new CilindrosViewModel()),
        ["Prefactura"] = () => (new PrefacturaProduccionView(), new PrefacturaProduccionViewModel()),
        ["RegistroCompraVenta"] = () => (new RegistroCompraVentaSiiView(), new RegistroCompraVentaSiiViewModel()),
        ["Cobranzas"] = () => (new CobranzaView(), new CobranzaViewModel()),
        ["VentasDiarias"] = () => (new ReporteVentasDiariasView(), new ReporteVentasDiariasViewModel()),
        ["VentasMensuales"] = () => (new ReporteVentasMensualesView(), new ReporteVentasMensualesViewModel()),
        ["VentasListaPrecio"] = () => (new ReporteVentasListaPrecioView(), new ReporteVentasListaPrecioViewModel()),
        ["RankingVendedor"] = () => (new ReporteRankingVendedorView(), new ReporteRankingVendedorViewModel()),
        ["EvolucionVentas"] = () => (new ReporteEvolucionVentasView(), new ReporteEvolucionVentasViewModel()),
        ["AnalisisCostos"] = () => (new ReporteAnalisisCostosView(), new ReporteAnalisisCostosViewModel()),
        ["ProveedoresPorPagar"] = () => (new ReporteProveedoresPorPagarView(), new ReporteProveedoresPorPagarViewModel()),
        ["RankingProductos"] = () => (new ReporteRankingProductosView(), new ReporteRankingProductosViewModel()),
        ["RankingProveedores"] = () => (new ReporteRankingProveedoresView(), new ReporteRankingProveedoresViewModel()),
        ["PredictorReposicion"] = () => (new ReportePredictorReposicionView(), new ReportePredictorReposicionViewModel()),
        ["ClientesCaida"] = () => (new ReporteClientesCaidaView(), new ReporteClientesCaidaViewModel()),
        ["TendenciasPuntos"] = () => (new ReporteTendenciasPuntosView(), new ReporteTendenciasPuntosViewModel()),
        ["ResultadosPuntos"] = () => (new ReporteResultadosPuntosView(), new ReporteResultadosPuntosViewModel()),
        ["ProductosSinRotacion"] = () => (new ReporteProductosSinRotacionView(), new ReporteProductosSinRotacionViewModel()),
        ["MargenProductos"] = () => (new ReporteMargenProductosView(), new ReporteMargenProductosViewModel()),
        ["PestanasVenta"] = () => (new PestanasVentaView(), new VentasViewModel()),
        ["UbicacionesCliente"] = () => (new UbicacionesClienteView(), new UbicacionesClienteEditor()),
        ["Clientes"] = () => (new ClientesView(), new ClientesViewModel()),
        ["PuntosClientes"] = () => (new PuntosClientesView(), new PuntosClientesViewModel()),
    };

    [AvaloniaTheory]
    [InlineData("Cilindros")]
    [InlineData("Prefactura")]
    [InlineData("RegistroCompraVenta")]
    [InlineData("Cobranzas")]
    [InlineData("VentasDiarias")]
    [InlineData("VentasMensuales")]
    [InlineData("VentasListaPrecio")]
    [InlineData("RankingVendedor")]
    [InlineData("EvolucionVentas")]
    [InlineData("AnalisisCostos")]
    [InlineData("ProveedoresPorPagar")]
    [InlineData("RankingProductos")]
    [InlineData("RankingProveedores")]
    [InlineData("PredictorReposicion")]
    [InlineData("ClientesCaida")]
    [InlineData("TendenciasPuntos")]
    [InlineData("ResultadosPuntos")]
    [InlineData("ProductosSinRotacion")]
    [InlineData("MargenProductos")]
    [InlineData("PestanasVenta")]
    [InlineData("UbicacionesCliente")]
    [InlineData("Clientes")]
    [InlineData("PuntosClientes")]
    public void LaVistaCargaConSuViewModel(string pantalla)
    {
        BaseNueva();
        var (vista, vm) = Pantallas[pantalla]();
        vista.DataContext = vm;
        var ventana = new Window { Content = vista, Width = 1280, Height = 800 };
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.True(vista.IsVisible);
        Assert.True(vista.Bounds.Width > 0, pantalla + " no se dibujó");
        ventana.Close();
    }

    /// <summary>Cuadratura SII (J124): la vista hecha en código muestra lo que el view model calculó.</summary>
    [AvaloniaFact]
    public void CuadraturaSii_LaVistaMuestraElDebitoYQueNoHayDiferencias()
    {
        BaseNueva();
        var vm = new CuadraturaSiiViewModel();
        var boleta = new DocCuadratura("39", "5", "", "Cliente", "2026-12-01", 1000, 190, 0, 1190);
        vm.Pintar(new CuadraturaSiiViewModel.DatosLocales("2026-12", [boleta], [], [], []),
            new SiiBridge.RegistroRcv("76123456-0", "2026-12", true,
                [new SiiBridge.DocumentoRcv("39", "5", "", "Cliente", "2026-12-01", 1000, 190, 0, 1190, "", "")], false, []),
            new SiiBridge.RegistroRcv("76123456-0", "2026-12", false, [], false, []));
        var vista = new CuadraturaSiiView { DataContext = vm };
        var ventana = new Window { Content = vista, Width = 1280, Height = 800 };
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        var textos = vista.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("$190", textos);
        Assert.Contains("IVA estimado por pagar", textos);
        Assert.Contains("✓ No hay diferencias documentales en ventas para este período.", textos);
        ventana.Close();
    }
}
