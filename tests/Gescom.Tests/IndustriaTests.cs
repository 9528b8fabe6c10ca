using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El menú Industria (J052–J098): cada pantalla a través de su view model real, sobre una base
/// nueva con el admin conectado. Una prueba por pantalla, cada una por un camino distinto.
/// </summary>
[Collection("Db")]
public partial class IndustriaTests
{
    // ───────────────────────────── ayudas ─────────────────────────────

    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-ind-");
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

    /// <summary>Una etapa activa con su nombre; devuelve su id.</summary>
    private static long Etapa(string nombre)
    {
        Assert.Null(FabricaService.GuardarEtapa(null, nombre, "#2E86C1", true));
        return FabricaService.Etapas().First(e => e.Nombre == nombre).Id;
    }

    /// <summary>Un operario activo; devuelve su id.</summary>
    private static long Operario(string nombre)
    {
        Assert.Null(FabricaService.GuardarOperario(null, nombre, 5000, true));
        using var cn = Db.Open();
        return FabricaService.Operarios(cn).First(o => o.Nombre == nombre).Id;
    }

    /// <summary>Una orden pendiente de un cliente, con un producto.</summary>
    private static long Orden(long cliente, long producto, double cantidad = 3)
    {
        var (id, _, err) = ProduccionService.CrearOrden(cliente, DateTime.Today, new[] { (producto, cantidad) }, "");
        Assert.Null(err);
        return id;
    }

    private static long Scalar(string sql)
    {
        using var cn = Db.Open();
        return Db.Scalar<long>(cn, sql);
    }

    // ───────────────────────────── Planificar ─────────────────────────────

    [Fact]
    public void TuPlantaHoy_CuentaUnaOrdenAtrasada()
    {
        BaseNueva();
        Etapa("Corte");
        var (_, _, err) = ProduccionService.CrearOrden(Cliente("Ferretería Sur"), DateTime.Today.AddDays(-2),
            new[] { (Producto("MESA", "Mesa"), 1.0) }, "");
        Assert.Null(err);
        var vm = new TuPlantaHoyViewModel();
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal(("1", "fabricándose"), (vm.Numeros[0].Valor, vm.Numeros[0].Texto));
        Assert.Equal(("1", "atrasada"), (vm.Numeros[1].Valor, vm.Numeros[1].Texto));
    }

    [Fact]
    public void ProgramacionPlanta_CalculaElProgramaDeUnaOrden()
    {
        BaseNueva();
        Etapa("Corte");
        Orden(Cliente("Ferretería Sur"), Producto("MESA", "Mesa"));
        var vm = new ProgramacionPlantaViewModel();
        vm.CalcularCommand.Execute(null);
        Assert.NotEmpty(vm.Resumen);
    }

    [Fact]
    public void MrpII_CalculaElPlanMaestro()
    {
        BaseNueva();
        Orden(Cliente("Cliente MRP"), Producto("SILLA", "Silla"), 10);
        var vm = new MrpIIViewModel();
        vm.CalcularCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void Sop_FijaLaDemandaDeUnMesDeLaFamilia()
    {
        BaseNueva();
        long banca = Producto("BANCA", "Banca"), tabla = Producto("TABLA", "Tabla");
        Assert.Null(ProduccionService.GuardarReceta(null, banca, "", true, new[] { (tabla, 2.0, (string?)null) }).Error);
        var vm = new SopViewModel();
        Assert.NotNull(vm.Familia);
        var mes = vm.Meses.First(m => m.Editable);
        vm.EditarMes(mes);
        vm.MesDemandaTxt = "120";
        vm.GuardarMesCommand.Execute(null);
        Assert.False(vm.MesAbierto, vm.MesError);
        var fila = vm.Meses.First(m => m.M.Mes == mes.M.Mes);
        Assert.True(fila.M.DemandaFijada);
        Assert.Equal(120, fila.M.Demanda);
    }

    [Fact]
    public void Simulacion_SimulaMasDemanda()
    {
        BaseNueva();
        var vm = new SimulacionViewModel();
        vm.DemandaTxt = "20";
        vm.SimularCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void MaterialesMrp_FaltaElInsumoDeUnaOrden()
    {
        BaseNueva();
        long mesa = Producto("MESA", "Mesa"), tabla = Producto("TABLA", "Tabla");
        Assert.Null(ProduccionService.GuardarReceta(null, mesa, "", true, new[] { (tabla, 4.0, (string?)null) }).Error);
        Orden(Cliente("Ferretería Sur"), mesa, 3);
        var vm = new MaterialesMrpViewModel();
        Assert.True(vm.HayFaltantes, vm.Estado);
        var f = Assert.Single(vm.Faltantes);
        Assert.Equal(tabla, f.L.InsumoId);
        Assert.Equal(12, f.L.Necesario);                       // 3 mesas × 4 tablas, sin stock
        Assert.Equal(12, f.L.Faltante);
    }

    [Fact]
    public void Kanban_GuardaUnLazoYVaciaUnaTarjeta()
    {
        BaseNueva();
        long tapa = Producto("TAPA", "Tapa plástica");
        var vm = new KanbanViewModel();
        vm.NuevoCommand.Execute(null);
        vm.ElegirProducto(new SugerenciaMov { Id = tapa, Codigo = "TAPA", Nombre = "Tapa plástica" });
        vm.CantidadTxt = "50";
        vm.GuardarFichaCommand.Execute(null);
        Assert.False(vm.FichaAbierta, vm.FichaError);
        Assert.Equal("1", vm.KpiLazos);
        vm.Vaciar(Assert.Single(vm.Lazos));
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal("1", vm.KpiVacias);
        Assert.Equal("2 llenas · 1 vacías · 0 reponiéndose", vm.Lazos[0].Resumen);
    }

    [Fact]
    public void Subcontratos_ListaUnTrabajoEnviadoAfuera()
    {
        BaseNueva();
        var etapa = Etapa("Galvanizado");
        var (centro, errC) = IndustriaService.GuardarCentro(null, "Galvanizados Sur", "EXTERNO", 8, 5, 0, "#2E86C1");
        Assert.Null(errC);
        Assert.Null(IndustriaService.AsignarCentro(etapa, centro));
        var orden = Orden(Cliente("Ferretería Sur"), Producto("REJA", "Reja"));
        Assert.Null(SubcontratosService.Enviar(orden, etapa, "Galvanizados Sur", 25000, DateTime.Today.AddDays(3)).Error);
        var vm = new SubcontratosViewModel();
        var fila = Assert.Single(vm.Filas);
        Assert.Equal("Galvanizados Sur", fila.Proveedor);
        Assert.Equal(("1", "0", "$25.000"), (vm.KpiAfuera, vm.KpiAtrasados, vm.KpiCosto));
    }

    // ───────────────────────────── Producir ─────────────────────────────

    [Fact]
    public void TableroIndustria_ArmaSusIndicadores()
    {
        BaseNueva();
        var vm = new TableroIndustriaViewModel();
        vm.CargarCommand.Execute(null);
        Assert.NotEmpty(vm.Kpis);
    }

    [Fact]
    public void TerminalPlanta_UnaPersonaEmpiezaUnaOrdenYLaPausa()
    {
        BaseNueva();
        var etapa = Etapa("Armado");
        var op = Operario("Ana Pérez");
        Orden(Cliente("Cliente Terminal"), Producto("CAJA", "Caja"));
        var vm = new TerminalPlantaViewModel();
        vm.Elegir(vm.Personas.First(p => p.P.OperarioId == op));
        var fila = vm.Cola.First(c => c.C.EtapaId == etapa);
        vm.Empezar(fila);
        Assert.True(vm.HayTrabajo, vm.Estado);
        vm.PausarCommand.Execute(null);
        Assert.False(vm.HayTrabajo, vm.Estado);
        vm.Detener();
    }

    [Fact]
    public void TabletPlanta_CambiaLaClaveDeLaTablet()
    {
        BaseNueva();
        var vm = new TabletPlantaViewModel();
        vm.CambiarClaveCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void Andon_MuestraTrabajandoLaMaquinaConUnaPersona()
    {
        BaseNueva();
        var etapa = Etapa("Prensado");
        var (centro, errC) = IndustriaService.GuardarCentro(null, "Prensa", "MAQUINA", 8, 5, 10000, "#2E86C1");
        Assert.Null(errC);
        Assert.Null(IndustriaService.AsignarCentro(etapa, centro));
        var orden = Orden(Cliente("Ferretería Sur"), Producto("TAPA", "Tapa"));
        Assert.Null(FabricaService.Empezar(orden, etapa, new[] { Operario("Luis Soto") }).Error);
        var vm = new AndonViewModel();
        vm.Detener();
        var m = Assert.Single(vm.Maquinas);
        Assert.Equal("TRABAJANDO", m.EstadoTxt);
        Assert.Contains("Prensado", m.M.Detalle);
        Assert.False(vm.SinMaquinas);
    }

    [Fact]
    public void PerfilesFabrica_CreaUnCaminoConUnaEtapa()
    {
        BaseNueva();
        Etapa("Pintura");
        var vm = new PerfilesFabricaViewModel();
        vm.NuevoCommand.Execute(null);
        vm.Nombre = "Línea de pintura";
        vm.EtapaParaAgregar = vm.EtapasDisponibles.First();
        vm.AgregarEtapaCommand.Execute(null);
        vm.GuardarCommand.Execute(null);
        // Un perfil nuevo deja la ficha abierta en la pestaña de sus productos.
        Assert.True(string.IsNullOrEmpty(vm.Error), vm.Error);
        Assert.Equal(1, vm.Pestania);
        Assert.Contains(PerfilesFabricaService.Perfiles(), p => p.Nombre == "Línea de pintura");
    }

    [Fact]
    public void TareasFabrica_AgregaUnaTareaALaEtapa()
    {
        BaseNueva();
        var etapa = Etapa("Soldadura");
        var vm = new TareasFabricaViewModel();
        vm.NuevaTareaCommand.Execute(null);
        vm.Nombre = "Revisar el cordón";
        vm.GuardarCommand.Execute(null);
        using var cn = Db.Open();
        Assert.Contains(PerfilesFabricaService.Tareas(cn, etapa), t => t.Nombre == "Revisar el cordón");
    }

    [Fact]
    public void CentrosTrabajo_CreaUnCentro()
    {
        BaseNueva();
        var vm = new CentrosTrabajoViewModel();
        vm.NuevoCommand.Execute(null);
        vm.Nombre = "Torno CNC";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.Error);
        Assert.Contains(IndustriaService.Centros(false), c => c.Nombre == "Torno CNC");
    }

    [Fact]
    public void Balanceo_CalculaElTaktDeUnProducto()
    {
        BaseNueva();
        Producto("RUEDA", "Rueda");
        var vm = new BalanceoViewModel();
        vm.ProductoSel = vm.Productos.FirstOrDefault();
        vm.DemandaTxt = "100";
        vm.MinDiaTxt = "480";
        vm.CalcularCommand.Execute(null);
        Assert.NotEmpty(vm.KpiTakt);
    }

    [Fact]
    public void Ingenieria_GuardaUnCambioDeIngenieria()
    {
        BaseNueva();
        Producto("BIS", "Bisagra");
        var vm = new IngenieriaViewModel();
        vm.NuevoCambioCommand.Execute(null);
        vm.CProducto = vm.Productos.First(p => p.Nombre == "Bisagra");
        vm.CTitulo = "Cambiar el tornillo M6 por M8";
        vm.CMotivo = vm.MotivosCombo.First();
        vm.CDescripcion = "El M6 se corta con el torque de armado.";
        vm.GuardarCambioCommand.Execute(null);
        Assert.True(string.IsNullOrEmpty(vm.CError), vm.CError);
        Assert.Contains(vm.Cambios, c => c.Titulo.Contains("M8"));
    }

    [Fact]
    public void Diagramas_CreaUnCaminoNuevoConSuPrimeraEtapa()
    {
        BaseNueva();
        var vm = new ProcesoViewModel(_ => { });
        vm.NuevoCaminoCommand.Execute(null);
        vm.CaminoNombre = "Camino de prueba";
        vm.EtapaNueva = "Cortar";
        vm.ConfirmarInsertarCommand.Execute(null);
        Assert.False(vm.ModalInsertar, vm.ErrorModal);
        Assert.Contains(PerfilesFabricaService.Perfiles(), p => p.Nombre == "Camino de prueba");
    }

    [Fact]
    public void ProductosMedida_CreaUnModelo()
    {
        BaseNueva();
        Producto("CORT", "Cortina roller");
        Producto("TELA", "Tela");
        var vm = new ProductosMedidaViewModel();
        vm.NuevoCommand.Execute(null);
        vm.NombreModelo = "Cortina a medida";
        vm.ProductoBase = vm.Productos.First(p => p.Nombre == "Cortina roller");
        vm.LineasEdicion[0].Insumo = vm.Productos.First(p => p.Nombre == "Tela");
        vm.LineasEdicion[0].Formula = "ancho*alto";
        vm.FormulaPrecio = "1000";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.ErrorModal);
        Assert.NotEmpty(vm.Modelos);
    }

    [Fact]
    public void Lotes_CreaUnLoteDeInsumo()
    {
        BaseNueva();
        Producto("HAR", "Harina");
        var vm = new LotesViewModel();
        vm.NuevoInsumoCommand.Execute(null);
        vm.ProductoSel = vm.Productos.First();
        vm.CantidadTxt = "25";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.Error);
        Assert.Single(vm.Lotes);
    }

    [Fact]
    public void Series_ActivaUnProductoConNumeroDeSerie()
    {
        BaseNueva();
        var bomba = Producto("BOMBA", "Bomba de agua");
        var vm = new SeriesViewModel();
        vm.AbrirConSerieCommand.Execute(null);
        vm.ProductoSerie = vm.Productos.First(p => p.Id == bomba);
        vm.PrefijoSerie = "BOM";
        vm.GarantiaMeses = "24";
        vm.GuardarConSerieCommand.Execute(null);
        Assert.True(string.IsNullOrEmpty(vm.MensajeConSerie), vm.MensajeConSerie);
        Assert.Contains(vm.ProductosConSerie, c => c.C.ProductoId == bomba && c.C.GarantiaMeses == 24);
    }

    // ───────────────────────────── Calidad ─────────────────────────────

    [Fact]
    public void Calidad_CreaUnPuntoDeControl()
    {
        BaseNueva();
        Etapa("Horneado");
        var vm = new CalidadViewModel();
        vm.NuevoPuntoCommand.Execute(null);
        vm.PuntoEtapa = vm.Etapas.First();
        vm.PuntoNombre = "Temperatura del horno";
        vm.PuntoEsMedida = true;
        vm.PuntoMinTxt = "180";
        vm.PuntoMaxTxt = "220";
        vm.GuardarPuntoCommand.Execute(null);
        Assert.False(vm.PuntoAbierto, vm.PuntoError);
        Assert.Contains(vm.Puntos, p => p.Nombre == "Temperatura del horno");
    }

    [Fact]
    public void Calidad_ControlDelProceso_AbreEnLaPestanaSpc()
    {
        BaseNueva();
        var vm = new CalidadViewModel { Pestania = CalidadViewModel.PestaniaControlProceso, TituloPantalla = "¿Mi proceso va bien?" };
        vm.BuscarCommand.Execute(null);
        Assert.Equal("¿Mi proceso va bien?", vm.ClaveEncabezado);
        Assert.True(vm.SinCartasSpc);
    }

    [Fact]
    public void Reclamos_AbreUnReclamoNuevo()
    {
        BaseNueva();
        Cliente("Supermercado Norte");
        var vm = new ReclamosViewModel();
        vm.NuevoCommand.Execute(null);
        Assert.True(vm.FichaAbierta);
        Assert.Equal(0, vm.FichaPestania);
    }

    [Fact]
    public void Reclamos_DatoMalEscrito_NoDuplicaElReclamoNiPierdeLoEscrito()
    {
        BaseNueva();
        Cliente("Supermercado Norte");
        Assert.Null(LotesService.GuardarLote(null, LotesService.Producto, Producto("GALL", "Galletas"), null, "", DateTime.Today, null, 10, "", "").error);
        var vm = new ReclamosViewModel();
        vm.NuevoCommand.Execute(null);
        vm.FCliente = "Supermercado Norte"; vm.FDescripcion = "Envases rotos en la entrega";
        vm.FCostoTxt = "mucho";
        vm.GuardarCommand.Execute(null);
        vm.FCostoTxt = "5000";
        vm.GuardarCommand.Execute(null);
        Assert.Single(ReclamosService.Lista(false));
        // Retener el lote o agregar una acción con la cantidad mal escrita deja lo escrito y el error.
        vm.FLote = vm.Lotes.Single(); vm.FCantidadTxt = "diez";
        vm.RetenerLoteCommand.Execute(null);
        Assert.Equal("diez", vm.FCantidadTxt);
        Assert.Equal("La cantidad debe ser un número.", vm.FichaError);
        vm.AccQue = "Revisar la selladora";
        vm.AgregarAccionCommand.Execute(null);
        Assert.Equal("diez", vm.FCantidadTxt);
        Assert.Equal("La cantidad debe ser un número.", vm.FichaError);
    }

    [Fact]
    public void Haccp_CargaLaListaTipicaDeBuenasPracticas()
    {
        BaseNueva();
        var vm = new HaccpViewModel();
        vm.CargarListaTipicaCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.NotEmpty(vm.BpmL);
    }

    [Fact]
    public void Rotulado_FiltraLosProductos()
    {
        BaseNueva();
        Producto("GALL", "Galletas de avena");
        Producto("JUGO", "Jugo de naranja");
        var vm = new RotuladoViewModel();
        vm.Buscar = "avena";
        vm.FiltrarCommand.Execute(null);
        Assert.All(vm.Filas, f => Assert.Contains("avena", f.Nombre, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Rotulado_LiquidoSinRecetaDeclaraLoCapturadoPor100Ml()
    {
        BaseNueva();
        var id = Producto("JUGO", "Jugo de naranja");
        Assert.Null(RotuladoService.Guardar(new RotuladoService.Nutricion(id, 100, null, null, null, null, null, null, null,
            true, 1.5, null, null, null, false, false, false, "")));
        Assert.Equal(100, RotuladoService.Calcular(id).Por100.Energia, 6);
    }

    [Fact]
    public void Auditorias_PlanificaElAnio()
    {
        BaseNueva();
        var vm = new AuditoriasViewModel();
        vm.PlanificarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void CostoCalidad_AnotaUnCostoAMano()
    {
        BaseNueva();
        var vm = new CostoCalidadViewModel();
        vm.AnotarCommand.Execute(null);
        vm.ACategoria = vm.CategoriasL.First();
        vm.AConcepto = "Capacitación en inspección";
        vm.AMontoTxt = "50000";
        vm.GuardarAnotadoCommand.Execute(null);
        Assert.False(vm.AnotarAbierto, vm.AError);
        Assert.NotEmpty(vm.Partidas);
    }

    [Fact]
    public void CalidadRegulada_AbreUnPpapNuevo()
    {
        BaseNueva();
        Producto("PIEZA", "Pieza estampada");
        var vm = new CalidadReguladaViewModel();
        vm.NuevoPpapCommand.Execute(null);
        vm.ProductoPpap = vm.ProductosPpap.First();
        vm.CrearPpapCommand.Execute(null);
        Assert.False(vm.ModalPpap, vm.ErrorModal);
        Assert.Single(vm.Ppaps);
    }

    // ───────────────────────────── Mantener ─────────────────────────────

    [Fact]
    public void Mantenimiento_AbreUnaOrdenDeTrabajo()
    {
        BaseNueva();
        IndustriaService.GuardarCentro(null, "Prensa", "MAQUINA", 8, 5, 10000, "#2E86C1");
        var vm = new MantenimientoViewModel();
        vm.NuevaOtCommand.Execute(null);
        Assert.True(vm.OtAbierta);
        Assert.True(vm.OtEsNueva);
    }

    [Fact]
    public void Herramentales_CreaUnMolde()
    {
        BaseNueva();
        var vm = new HerramentalesViewModel();
        vm.NuevoCommand.Execute(null);
        vm.FCodigo = "M-01";
        vm.FNombre = "Molde tapa";
        vm.GuardarCommand.Execute(null);
        Assert.True(string.IsNullOrEmpty(vm.FError), vm.FError);
        Assert.Contains(vm.Herramentales, h => h.Codigo == "M-01");
    }

    [Fact]
    public void Oee_AnotaUnaParada()
    {
        BaseNueva();
        IndustriaService.GuardarCentro(null, "Inyectora", "MAQUINA", 8, 5, 10000, "#2E86C1");
        var vm = new OeeViewModel();
        vm.NuevaCommand.Execute(null);
        vm.CentroSel = vm.Centros.First();
        vm.Motivo = IndustriaService.MotivosParada[0];
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.Error);
        Assert.Single(vm.Paradas);
    }

    [Fact]
    public void EnergiaSeguridad_AnotaUnIncidente()
    {
        BaseNueva();
        var vm = new EnergiaSeguridadViewModel();
        vm.NuevoIncidenteCommand.Execute(null);
        vm.IDescripcion = "Piso mojado junto a la prensa";
        vm.GuardarIncidenteCommand.Execute(null);
        Assert.False(vm.IncAbierto, vm.IError);
        Assert.Single(vm.Incidentes);
    }

    [Fact]
    public void Sensores_ConectaUnSensorSimulado()
    {
        BaseNueva();
        IndustriaService.GuardarCentro(null, "Horno", "MAQUINA", 8, 5, 10000, "#2E86C1");
        var vm = new SensoresViewModel();
        vm.NuevoCommand.Execute(null);
        vm.ElegirSenal(vm.Senales.First(s => s.Clave == "ESTADO"));
        vm.SiguienteCommand.Execute(null);                      // paso 2: simulado ya elegido
        vm.Centro = vm.Centros.First(c => c.Id > 0);
        vm.SiguienteCommand.Execute(null);                      // paso 3 → 4
        vm.SiguienteCommand.Execute(null);
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.Error);
        Assert.Single(vm.Sensores);
    }

    [Fact]
    public void SensoresEnVivo_MarcaUnaMedidaFueraDeRango()
    {
        BaseNueva();
        var (_, err) = SensoresService.Guardar(null, "HORNO-T1", "Temperatura del horno", SensoresService.Medida,
            SensoresService.Simulado, "", "", 5, 1, 0, "°C", null, null, null, 180, 220, 0, false);
        Assert.Null(err);
        SensoresService.Procesar(SensoresService.Lista(true).Single(), 250);
        var vm = new SensoresEnVivoViewModel();
        vm.Detener();
        vm.Refrescar();
        var f = Assert.Single(vm.Sensores);
        Assert.True(f.ConProblema);
        Assert.Equal("Fuera de rango", f.EstadoTxt);
        Assert.Equal("Con problemas (1)", vm.TextoProblemas);
    }

    // ───────────────────────────── Personas ─────────────────────────────

    [Fact]
    public void Atrasos_MarcaAtrasadoAQuienPasoElEstandar()
    {
        BaseNueva();
        Assert.Null(FabricaService.GuardarEtapa(null, "Costura", "#2E86C1", true, minEstandar: 10));
        var etapa = FabricaService.Etapas().First(e => e.Nombre == "Costura").Id;
        var orden = Orden(Cliente("Ferretería Sur"), Producto("BOLSO", "Bolso"));   // 3 × 10 min = 30 min
        Assert.Null(FabricaService.Empezar(orden, etapa, new[] { Operario("Luis Soto") }, DateTime.Now.AddMinutes(-60)).Error);
        var vm = new AtrasosViewModel();
        vm.Detener();
        Assert.False(vm.NadieTrabajando, vm.Estado);
        Assert.Equal("Luis Soto", Assert.Single(vm.Personas).Nombre);
        Assert.Equal("1", vm.KpiAtrasados);
    }

    [Fact]
    public void Jornada_CargaElDiaDeUnaPersona()
    {
        BaseNueva();
        Operario("Marta Díaz");
        var vm = new JornadaViewModel();
        vm.PersonaSel = vm.PersonasCombo.First();
        vm.CargarCommand.Execute(null);
        Assert.True(vm.SinHechos);
    }

    [Fact]
    public void Habilidades_CreaUnTurno()
    {
        BaseNueva();
        var vm = new HabilidadesViewModel();
        vm.NuevoTurnoCommand.Execute(null);
        vm.TurnoNombre = "Mañana";
        vm.GuardarTurnoCommand.Execute(null);
        Assert.False(vm.TurnoAbierto, vm.TurnoError);
        Assert.Contains(vm.Turnos, t => t.Nombre == "Mañana");
    }

    [Fact]
    public void Indicadores_CargaLasSemanas()
    {
        BaseNueva();
        var vm = new IndicadoresViewModel();
        vm.CargarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void Tratos_CreaUnaTarifa()
    {
        BaseNueva();
        Etapa("Costura");
        var vm = new TratosViewModel();
        vm.NuevaCommand.Execute(null);
        vm.EtapaElegida = vm.Etapas.First();
        vm.MontoTxt = "350";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.ErrorModal);
        Assert.Single(vm.Tarifas);
    }

    [Fact]
    public void Tratos_EditarLaTarifaDeUnProductoInactivoLaDejaEnEseProducto()
    {
        BaseNueva();
        var etapa = Etapa("Costura");
        var prod = Producto("COJIN", "Cojín");
        Assert.Null(TratosService.Guardar(null, etapa, prod, 350));
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE productos SET activo = 0 WHERE id = $id", ("$id", prod));
        var vm = new TratosViewModel();
        vm.Abrir(Assert.Single(vm.Tarifas));
        vm.MontoTxt = "400";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.ModalAbierto, vm.ErrorModal);
        var t = Assert.Single(TratosService.Tarifas());
        Assert.Equal(prod, t.ProductoId);
        Assert.Equal(400, t.Monto);
    }

    // ───────────────────────────── Mejorar y costos ─────────────────────────────

    [Fact]
    public void MejoraContinua_GuardaUnaAuditoria5s()
    {
        BaseNueva();
        var vm = new MejoraContinuaViewModel();
        vm.NuevaAuditoriaCommand.Execute(null);
        vm.AudArea = "Bodega de insumos";
        vm.GuardarAuditoriaCommand.Execute(null);
        Assert.False(vm.AudAbierta, vm.AudError);
        Assert.Contains(vm.Areas, a => a.Area == "Bodega de insumos");
    }

    [Fact]
    public void CostoEstandar_CargaLaDemoraALaEficiencia()
    {
        BaseNueva();
        Assert.Null(FabricaService.GuardarEtapa(null, "Armado", "#2E86C1", true, minEstandar: 10));
        var etapa = FabricaService.Etapas().First(e => e.Nombre == "Armado").Id;
        var op = Operario("Ana Pérez");                                             // $5.000 la hora
        var orden = Orden(Cliente("Ferretería Sur"), Producto("SILLA", "Silla"));   // estándar 3 × 10 = 30 min
        var inicio = DateTime.Today.AddHours(8);
        Assert.Null(FabricaService.Empezar(orden, etapa, new[] { op }, inicio).Error);
        Assert.Null(FabricaService.TerminarEtapa(orden, etapa, ahora: inicio.AddMinutes(60)));
        Assert.Null(ProduccionService.Terminar(orden, null).Error);
        var vm = new CostoEstandarViewModel();
        var f = Assert.Single(vm.Filas);
        Assert.Equal(2500, f.O.PorCausa["Eficiencia de mano de obra"]);         // 30 min de más a $5.000/h
        Assert.Equal(2500, f.O.Diferencia);
    }

    [Fact]
    public void Indirectos_CreaUnGastoIndirecto()
    {
        BaseNueva();
        var vm = new IndirectosViewModel();
        vm.NuevoCommand.Execute(null);
        vm.Nombre = "Arriendo de la planta";
        vm.MontoTxt = "1500000";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.FichaAbierta, vm.FichaError);
        Assert.Single(vm.Conceptos);
    }

    [Fact]
    public void AsientosProduccion_AsientaElMaterialDeUnaOrdenTerminada()
    {
        BaseNueva();
        var orden = Orden(Cliente("Ferretería Sur"), Producto("SILLA", "Silla"));   // 3 × costo $500
        Assert.Null(ProduccionService.Terminar(orden, null).Error);
        var vm = new AsientosProduccionViewModel();
        vm.CalcularCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.False(vm.SinLineas);
        Assert.Equal(("$1.500", "$1.500"), (vm.KpiMateriales, vm.KpiTerminado));
        Assert.True(vm.Cuadra, vm.Cuadre);
        Assert.Contains(vm.Lineas, l => l.L.Glosa.StartsWith("Materiales consumidos") && l.L.Debe == 1500);
    }

    [Fact]
    public void AnalisisFabrica_CalculaElPeriodo()
    {
        BaseNueva();
        var vm = new AnalisisFabricaViewModel();
        vm.CalcularCommand.Execute(null);
        Assert.NotNull(vm.KpiHoras);
    }

    [Fact]
    public void Aprobaciones_VerificaLaBitacora()
    {
        BaseNueva();
        var vm = new AprobacionesViewModel();
        vm.VerificarCommand.Execute(null);
        Assert.True(vm.HayVerificacion);
    }

    [Fact]
    public void PlantaPractica_PideConfirmarAntesDeEmpezar()
    {
        BaseNueva();
        var vm = new PlantaPracticaViewModel();
        vm.PedirEmpezarCommand.Execute(null);
        Assert.True(vm.Confirmando);
        vm.CancelarEmpezarCommand.Execute(null);
        Assert.False(vm.Confirmando);
    }

    [Fact]
    public void Pallet_NoLlevaEntreDosLineasMasDeLoQueQuedaDelLote()
    {
        BaseNueva();
        long harina = Producto("HAR", "Harina");
        var (lote, error) = LotesService.GuardarLote(null, LotesService.Producto, harina, null, "", DateTime.Today, null, 10, "", "");
        Assert.Null(error);
        var (id, _, aviso) = EtiquetasService.ArmarPallet(null, "Bodega central",
            new (long, long?, double)[] { (harina, lote, 6), (harina, lote, 6) }, "");
        Assert.Equal(0, id);
        Assert.Contains("quedan 4", aviso);
    }
}
