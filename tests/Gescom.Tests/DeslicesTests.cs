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
/// Los cinco trabajos que rompían deslices del código: la boleta electrónica de la venta
/// (J008), las facturas de compra (J020), el cliente de la tarea (J005), la prefacturación (J012) y
/// la aprobación de la bandeja de facturas (J019), cada uno con la misma entrada.
/// </summary>
[Collection("Db")]
public class DeslicesTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-desliz-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static Window Mostrar(Control vista, object vm)
    {
        vista.DataContext = vm;
        var ventana = new Window { Content = vista, Width = 1280, Height = 800 };
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        return ventana;
    }

    private static async Task Enviar(string url, object datos)
    {
        using var http = new HttpClient();
        (await http.PostAsync(url, new StringContent(System.Text.Json.JsonSerializer.Serialize(datos), System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    private static bool SeVe(Window ventana, string texto) =>
        ventana.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && (t.Text ?? "").Contains(texto));

    [AvaloniaFact] // J008: 1 Tornillo + 2 Tuercas, efectivo 10.000, con la boleta electrónica automática
    public async Task NuevaVenta_LaBoletaSaleDelPuenteConFolioYSeImprime()
    {
        using var puente = new Stub("puente_sii.py", SiiBridge.Puerto);
        BaseNueva();
        BoletaSii.ModoPruebas = false;
        Environment.SetEnvironmentVariable("GESCOM_STUBS_DATOS", puente.Datos);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(puente.Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "UPDATE config_empresa SET rut = '76123456-0' WHERE id = 1");
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo) VALUES ('TOR', 'Tornillo', 1190, 0, 1), ('TUE', 'Tuerca', 2380, 0, 1)");
        }
        Prefs.SetTexto(BoletaSii.PrefActiva, "1");
        ImpresionAjustes.VistaPrevia = false;
        await SiiBridge.GuardarEIniciarSesionAsync("11111111-1", "clave-sii");
        var vm = new VentasViewModel();
        var ventana = Mostrar(new VentasView(), vm);

        foreach (var codigo in new[] { "TOR", "TUE", "TUE" }) { vm.Buscar = codigo; vm.AgregarPorTexto(); }
        vm.AbrirCobrarCommand.Execute(null);
        vm.ConfirmarCajaCommand.Execute(null);
        vm.AbrirCobrarCommand.Execute(null);
        vm.ElegirMedioCobroCommand.Execute(vm.MediosCobro.First(m => m.Nombre.Contains("fectivo", StringComparison.OrdinalIgnoreCase)));
        vm.VrRecibido = "10000";
        vm.ConfirmarEfectivoRapidoCommand.Execute(null);
        Assert.Contains("$ 4.050", vm.VrResultadoDetalle);
        for (int i = 0; i < 300 && !vm.EstadoBoletaSii.Contains("emitida"); i++) await Task.Delay(100);

        Assert.Matches(@"Boleta SII N° \d+ emitida por \$ 5\.950", vm.EstadoBoletaSii);
        Assert.Matches(@"Boleta N° \d+ emitida e impresa", AvanceBoleta.Instancia.Mensaje);
        Dispatcher.UIThread.RunJobs();
        Assert.True(SeVe(ventana, vm.EstadoBoletaSii));
        Assert.Single(Directory.GetFiles(Path.Combine(puente.Datos, "impresiones"), "*boleta_*.pdf"));
        ventana.Close();
    }

    [AvaloniaFact] // J020: las facturas 1001 y 555, «Buscar»
    public void Facturas_BuscarListaLasDosFacturas()
    {
        BaseNueva();
        var vm = new ComprasViewModel();
        var ventana = Mostrar(new ComprasView(), vm);
        foreach (var folio in new[] { "1001", "555" })
        {
            vm.IngresarFacturaManualCommand.Execute(null);
            vm.RazonProveedor = "Ferretería Uno";
            vm.Folio = folio;
            vm.LibreDescripcion = "Flete";
            vm.AgregarLibreCommand.Execute(null);
            vm.Lineas[0].NetoUnitario = 10000;
            vm.GuardarCommand.Execute(null);
            Assert.False(vm.EstadoEsError, vm.Estado);
        }

        vm.PestanaSel = 0;
        vm.BuscarFacturasCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.False(vm.FacEstadoEsError, vm.FacEstado);
        Assert.True(SeVe(ventana, "1001") && SeVe(ventana, "555"));
        ventana.Close();
    }

    [AvaloniaFact] // J005: tarea para Comercial Uno a las 15:30
    public void Tareas_LaTarjetaYLaTareaAbiertaMuestranSuCliente()
    {
        BaseNueva();
        long id;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO clientes (razon_social, rut, estado) VALUES ('Comercial Uno', '', 'Activo')");
            id = Db.LastInsertId(cn);
        }
        var vm = new TareasViewModel();
        var ventana = Mostrar(new TareasView(), vm);
        vm.NuevaTareaCommand.Execute(null);
        vm.TareaCliente = vm.Clientes.Single(c => c.Id == id);
        vm.TareaTitulo = "Visitar";
        vm.TareaFecha = DateTime.Today;
        vm.TareaHora = "15:30";
        vm.GuardarTareaCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(SeVe(ventana, "Comercial Uno"));
        vm.AbrirTareaCommand.Execute(vm.Tareas.Single());
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(id, vm.TareaCliente?.Id);
        Assert.Contains(ventana.GetVisualDescendants().OfType<ComboBox>(), c => c.IsEffectivelyVisible && c.SelectedItem == vm.TareaCliente);
        ventana.Close();
    }

    [AvaloniaFact] // J012: dos contratos de $45.000 y $30.000 en la nube
    public async Task Prefacturacion_ListaLosDosContratosDelMes()
    {
        using var nube = new Stub("nube.py", 47123, ("GESCOM_STUB_NUBE_EMPRESAS", "K7PQM3XR=Empresa de prueba"));
        BaseNueva();
        Assert.Null(NubeService.Enrolar("K7PQ-M3XR", "Caja 1").error);
        foreach (var (codigo, precio) in new[] { ("C-1", 45000), ("C-2", 30000) })
            await Enviar("http://127.0.0.1:47123/privorix/prefacturacion.php?a=contrato", new
            { token = NubeService.Token, codigo, nombre = "Cliente " + codigo, inicio = DateTime.Today.ToString("yyyy-MM"), precio });
        var vm = new PrefacturacionServiciosViewModel();
        var ventana = Mostrar(new PrefacturacionServiciosView(), vm);

        await vm.EsteMesCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal(2, vm.Filas.Count);
        Assert.True(SeVe(ventana, "Cliente C-1") && SeVe(ventana, "Cliente C-2"));
        ventana.Close();
    }

    [AvaloniaFact] // J019: dos facturas del proveedor en el SII, «Traer del SII» y «Aprobar»
    public async Task BandejaFacturas_AprobarNoTocaElNombreNiLaCategoriaDelProducto()
    {
        using var puente = new Stub("puente_sii.py", SiiBridge.Puerto);
        BaseNueva();
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "UPDATE config_empresa SET rut = '76123456-0' WHERE id = 1");
            Db.Execute(cn, "INSERT OR REPLACE INTO config (clave, valor) VALUES ('compras_modo_directo', '1')");
            Db.Execute(cn, "INSERT INTO categorias (nombre) VALUES ('Ferretería')");
            Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, categoria_id, precio_venta, costo, manejainventario, activo)
                             VALUES ('TZ6', 'Tornillo zincado 6mm', $c, 100, 40, 1, 1)", ("$c", Db.LastInsertId(cn)));
        }
        await SiiBridge.GuardarEIniciarSesionAsync("11111111-1", "clave-sii");
        foreach (var folio in new[] { "71", "72" })
            await Enviar($"http://127.0.0.1:{SiiBridge.Puerto}/stub/recibido", new
            {
                empresa = "76123456-0", rutEmisor = "96555555-2", razonSocial = "Pernos del Sur", folio,
                detalle = new[] { new { codigo = "TZ6", descripcion = "TORNILLO ZINCADO 6MM", cantidad = 100, precio = 40 } },
            });
        var vm = new BandejaFacturasViewModel();
        var ventana = Mostrar(new BandejaFacturasView(), vm);

        await vm.TraerDelSiiCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.Listas.Count);
        await vm.AprobarListasCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(SeVe(ventana, "Hoy entraron 2 facturas"), vm.Estado);
        using var c2 = Db.Open();
        var p = Db.Query(c2, "SELECT p.nombre, c.nombre AS cat FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id WHERE p.codigo = 'TZ6'").Single();
        Assert.Equal(("Tornillo zincado 6mm", "Ferretería"), (p["nombre"] as string, p["cat"] as string));
        ventana.Close();
    }
}
