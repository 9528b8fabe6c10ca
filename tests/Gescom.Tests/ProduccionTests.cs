using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El menú Producción (J039–J051): cada pantalla a través de su view model real, sobre una base
/// nueva con el admin conectado.
/// </summary>
[Collection("Db")]
public class ProduccionTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-prod-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static long Producto(string codigo, string nombre, double precio = 1190, double costo = 500)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, costo, manejainventario) VALUES ($c, $n, 1, $p, $k, 1)",
            ("$c", codigo), ("$n", nombre), ("$p", precio), ("$k", costo));
        return Db.LastInsertId(cn);
    }

    private static long Cliente(string nombre)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO clientes (razon_social, rut, estado) VALUES ($n, '11.111.111-1', 'Activo')", ("$n", nombre));
        return Db.LastInsertId(cn);
    }

    private static SugerenciaMov Sug(long id, string codigo, string nombre) => new() { Id = id, Codigo = codigo, Nombre = nombre };

    /// <summary>Una orden de un cliente ya terminada (y, si se pide, entregada).</summary>
    private static long OrdenTerminada(long cliente, long producto, bool entregada)
    {
        var (id, _, err) = ProduccionService.CrearOrden(cliente, DateTime.Today, new[] { (producto, 3.0) }, "");
        Assert.Null(err);
        Assert.Null(ProduccionService.Terminar(id, null).Error);
        if (entregada) Assert.Null(ProduccionService.RegistrarEntrega(id, "Juan Pérez", "", true));
        return id;
    }

    [Fact]
    public void Recetas_GuardaUnaReceta()
    {
        BaseNueva();
        long pan = Producto("PAN", "Pan amasado"), harina = Producto("HAR", "Harina", 900, 800);
        var vm = new RecetasViewModel();
        vm.NuevaCommand.Execute(null);
        vm.ElegirElaborado(Sug(pan, "PAN", "Pan amasado"));
        vm.ElegirInsumo(Sug(harina, "HAR", "Harina"));
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.EstadoModal);
        Assert.Contains(vm.Filas, f => f.ProductoId == pan && f.NumInsumos == 1);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact] // RecetasView: el botón Editar de una fila abre esa receta
    public void Recetas_ElBotonEditarDeLaFilaAbreLaReceta()
    {
        BaseNueva();
        long pan = Producto("PAN", "Pan amasado"), harina = Producto("HAR", "Harina", 900, 800);
        var vm = new RecetasViewModel();
        vm.NuevaCommand.Execute(null);
        vm.ElegirElaborado(Sug(pan, "PAN", "Pan amasado"));
        vm.ElegirInsumo(Sug(harina, "HAR", "Harina"));
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.EstadoModal);
        var ventana = new Avalonia.Controls.Window { Content = new PrivoRix.Views.RecetasView { DataContext = vm }, Width = 1280, Height = 800 };
        ventana.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        ventana.UpdateLayout();
        var editar = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(ventana).OfType<Avalonia.Controls.Button>()
            .First(b => b.Classes.Contains("accion-editar"));
        editar.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Assert.True(vm.ModalAbierto);
        Assert.Equal("Receta de Pan amasado", vm.ModalTitulo);
        ventana.Close();
    }

    [Fact]
    public void Produccion_CreaUnaOrdenPendiente()
    {
        BaseNueva();
        long pan = Producto("PAN", "Pan amasado");
        var vm = new ProduccionViewModel();
        vm.ElegirSugerencia(Sug(pan, "PAN", "Pan amasado"));
        vm.GuardarCommand.Execute(null);
        Assert.True(vm.ConfirmAbierto, vm.Estado);
        vm.ConfirmarGuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        using var cn = Db.Open();
        Assert.Equal(1, Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE estado = 'PENDIENTE'"));
    }

    [Fact]
    public void Ordenes_ListaYAbreLaOrden()
    {
        BaseNueva();
        long pan = Producto("PAN", "Pan amasado");
        var (id, _, err) = ProduccionService.CrearOrden(Cliente("Almacén Don Pepe"), DateTime.Today, new[] { (pan, 5.0) }, "");
        Assert.Null(err);
        var vm = new OrdenesProduccionViewModel();
        var fila = Assert.Single(vm.Ordenes);
        Assert.Equal(id, fila.Id);
        vm.Ver(fila);
        Assert.True(vm.ModalAbierto);
        Assert.Equal("5", Assert.Single(vm.ModalLineas).ProducidaTxt);
    }

    [Fact]
    public void Entregas_RegistraLaEntrega()
    {
        BaseNueva();
        long id = OrdenTerminada(Cliente("Almacén Don Pepe"), Producto("PAN", "Pan amasado"), entregada: false);
        var vm = new EntregasProduccionViewModel();
        Assert.True(vm.HayPorEntregar, vm.Mensaje);
        vm.AbrirEntregasCommand.Execute(null);
        var e = Assert.Single(vm.EntregasPendientes);
        vm.RegistrarEntregasCommand.Execute(null);
        Assert.True(vm.EntregasAbierto);                       // falta quién recibió: no se registra
        e.RecibidoPor = "Juan Pérez"; e.Firmado = true;
        vm.RegistrarEntregasCommand.Execute(null);
        Assert.False(vm.EntregasAbierto, vm.EntregasError);
        using var cn = Db.Open();
        Assert.Equal("Juan Pérez", Db.Scalar<string>(cn, "SELECT recibido_por FROM produccion_ordenes WHERE id = $o", ("$o", id)));
    }

    [Fact]
    public void Prefactura_PideElNumeroDeFactura()
    {
        BaseNueva();
        long cli = Cliente("Almacén Don Pepe");
        OrdenTerminada(cli, Producto("PAN", "Pan amasado"), entregada: true);
        var vm = new PrefacturaProduccionViewModel();
        vm.ClienteSel = vm.Clientes.First(c => c.Id == cli);
        Assert.True(Assert.Single(vm.Filas).Marcada);
        vm.FacturarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);
        Assert.False(vm.ConfirmAbierto);
    }

    [Fact]
    public void PreciosCliente_GuardaUnPrecioEspecial()
    {
        BaseNueva();
        long cli = Cliente("Almacén Don Pepe");
        long pan = Producto("PAN", "Pan amasado");
        var vm = new PreciosClienteViewModel { VerTodos = true };
        vm.ClienteSel = vm.Clientes.First(c => c.Id == cli);
        vm.Filas.First(f => f.ProductoId == pan).PrecioTxt = "abc";
        vm.GuardarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);                         // un precio que no es número no se guarda
        vm.Filas.First(f => f.ProductoId == pan).PrecioTxt = "1000";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal(1000, vm.Filas.First(f => f.ProductoId == pan).Original);
    }

    [Fact]
    public void Mermas_RegistraUnaMerma()
    {
        BaseNueva();
        long pan = Producto("PAN", "Pan amasado");
        var vm = new MermasViewModel();
        vm.AbrirNuevaCommand.Execute(null);
        vm.ElegirSugerencia(Sug(pan, "PAN", "Pan amasado"));
        vm.NCantidadTxt = "2";
        vm.GuardarNuevaCommand.Execute(null);
        Assert.False(vm.NuevaAbierta, vm.NError);
        Assert.Single(vm.Filas);
    }

    [Fact]
    public void InformeProduccion_CuentaLoTerminado()
    {
        BaseNueva();
        OrdenTerminada(Cliente("Almacén Don Pepe"), Producto("PAN", "Pan amasado"), entregada: false);
        var vm = new InformeProduccionViewModel();
        Assert.Single(vm.Productos);
        Assert.Equal("", vm.Mensaje);
    }

    [Fact]
    public void Planta_ArmaUnaColumnaPorEtapa()
    {
        BaseNueva();
        int n = FabricaService.AplicarPlantilla(FabricaService.Plantillas[0].Rubro);
        var (_, _, err) = ProduccionService.CrearOrden(Cliente("Almacén Don Pepe"), DateTime.Today,
            new[] { (Producto("PAN", "Pan amasado"), 1.0) }, "");
        Assert.Null(err);
        var vm = new PlantaViewModel();
        Assert.Equal(n + 1, vm.Columnas.Count);                // una por etapa, más «Lista»
        Assert.Single(vm.Columnas[0].Tarjetas);
    }

    [Fact]
    public void CostoReal_ListaLasOrdenesDelPeriodo()
    {
        BaseNueva();
        OrdenTerminada(Cliente("Almacén Don Pepe"), Producto("PAN", "Pan amasado"), entregada: false);
        var vm = new CostosFabricaViewModel();
        Assert.Single(vm.Filas);
    }

    [Fact]
    public void RendimientoOperarios_SumaLasHorasDeUnOperario()
    {
        BaseNueva();
        Assert.Null(FabricaService.GuardarEtapa(null, "Horneado", "#2E86C1", true));
        Assert.Null(FabricaService.GuardarOperario(null, "Ana Pérez", 6000, true));
        long etapa = FabricaService.Etapas().First(e => e.Nombre == "Horneado").Id;
        long op;
        using (var cn = Db.Open()) op = FabricaService.Operarios(cn).First(o => o.Nombre == "Ana Pérez").Id;
        var (orden, _, err) = ProduccionService.CrearOrden(Cliente("Almacén Don Pepe"), DateTime.Today, new[] { (Producto("PAN", "Pan amasado"), 3.0) }, "");
        Assert.Null(err);
        var inicio = DateTime.Today.AddHours(8);
        Assert.Null(FabricaService.Empezar(orden, etapa, new[] { op }, inicio).Error);
        Assert.Null(FabricaService.TerminarEtapa(orden, etapa, ahora: inicio.AddMinutes(90)));
        var vm = new RendimientoOperariosViewModel();
        var fila = Assert.Single(vm.Filas);
        Assert.Equal("Ana Pérez", fila.Nombre);
        Assert.Equal("1 h 30 min", fila.HorasTxt);
        Assert.Equal("$9.000", fila.CostoTxt);                 // 1,5 h a $6.000 la hora
        Assert.Equal("", vm.Mensaje);
    }

    [Fact]
    public void ConfigurarFabrica_CreaUnaEtapa()
    {
        BaseNueva();
        var vm = new ConfigFabricaViewModel();
        vm.NuevaEtapaCommand.Execute(null);
        vm.EtapaNombre = "Corte";
        vm.GuardarEtapaCommand.Execute(null);
        Assert.False(vm.EtapaAbierta, vm.EtapaError);
        Assert.Equal("Corte", Assert.Single(vm.Etapas).Nombre);
    }

    [Fact]
    public void OptimizadorCorte_CortaLasPiezasEnBarrasDelLargoDelMaterial()
    {
        BaseNueva();
        long perfil = Producto("PERF", "Perfil 20x20");
        var vm = new OptimizadorCorteViewModel();
        vm.NuevoMaterialCommand.Execute(null);                 // barra de 6000 mm, corte de 3 mm
        vm.ElegirProducto(Sug(perfil, "PERF", "Perfil 20x20"));
        vm.GuardarMaterialCommand.Execute(null);
        Assert.False(vm.MaterialAbierto, vm.MaterialError);
        vm.Piezas[0].LargoTxt = "1900";
        vm.Piezas[0].CantidadTxt = "4";
        vm.OptimizarCommand.Execute(null);
        Assert.True(vm.HayPlan, vm.Estado);
        Assert.Equal(2, vm.Plan!.BarrasNuevas);                // caben 3 piezas por barra
        Assert.Equal(4, vm.Plan.TotalPiezas);
        Assert.StartsWith("2 barra(s) nueva(s) de", vm.ResumenPlan);
    }
}
