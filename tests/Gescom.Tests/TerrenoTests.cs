using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Terreno, Obras, Personal en terreno, Maestranza, Despensa, Flota y Reportes de producción
/// (J099–J120): cada pantalla a través de su view model real, sobre una base nueva con el admin
/// conectado. Donde el menú nombra una clase que no existe, se prueba la que tiene esa pantalla.
/// </summary>
[Collection("Db")]
public partial class TerrenoTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-terr-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    /// <summary>Una obra de terreno en ejecución, con geocerca.</summary>
    private static long Obra(string nombre = "Edificio Los Aromos")
    {
        var (id, err) = TerrenoService.GuardarObra(null, "", nombre, null, "Av. Central 100",
            -33.45, -70.66, 120, "A", 10, null, 50_000_000);
        Assert.Null(err);
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE obras SET estado = 'EN_EJECUCION' WHERE id = $i", ("$i", id));
        return id;
    }

    private static long Trabajador(string nombre = "Pedro Soto")
    {
        var (id, err) = TerrenoService.GuardarTrabajador(null, "12.345.678-5", nombre, "Maestro", 9000, null, true);
        Assert.Null(err);
        return id;
    }

    [Fact] // J103 Obras y geocercas / Cuadrillas / Trabajadores
    public void ConfigTerreno_ListaObrasYTrabajadores()
    {
        BaseNueva();
        Obra();
        Trabajador();
        var vm = new ConfigTerrenoViewModel { Pestania = 1 };
        Assert.Equal("Edificio Los Aromos", Assert.Single(vm.Obras).Nombre);
        Assert.Equal("Pedro Soto", Assert.Single(vm.Trabajadores).Nombre);
    }

    [Fact] // J106 Hoy en terreno (TerrenoViewModel, pestaña Hoy)
    public void HoyEnTerreno_SinMarcasNadieEstaEnObra()
    {
        BaseNueva();
        Obra();
        Trabajador();
        var vm = new TerrenoViewModel();
        Assert.Equal(TerrenoViewModel.PestaniaHoy, vm.Pestania);
        Assert.Empty(vm.EnObra);
    }

    [Fact] // J107 Ejecutado de la obra
    public void Ejecutado_OfreceLasObrasVigentes()
    {
        BaseNueva();
        Obra();
        var vm = new EjecutadoObraViewModel(0);
        Assert.Contains(vm.Obras, o => o.Nombre.Contains("Edificio Los Aromos"));
    }

    [Fact] // J108 Inconvenientes (TerrenoViewModel, pestaña Inconvenientes)
    public void Inconvenientes_ListaLoAnotadoEnObra()
    {
        BaseNueva();
        var obra = Obra();
        var (_, err) = TerrenoService.RegistrarInconveniente(obra, null, "A", 3, "Falta material", null, null);
        Assert.Null(err);
        var vm = new TerrenoViewModel { Pestania = TerrenoViewModel.PestaniaInconvenientes };
        Assert.Single(vm.Inconvenientes);
    }

    [Fact] // J109 Dónde está el personal / Visor / Movimientos / Bitácora
    public void PersonalEnTerreno_SinMarcasMuestraAusentes()
    {
        BaseNueva();
        Obra();
        Trabajador();
        var vm = new PersonalTerrenoViewModel { Pestania = PersonalTerrenoViewModel.PestaniaVisor };
        Assert.Single(vm.Situaciones);
        Assert.Empty(vm.Movimientos);
    }

    [Fact] // J110 Asistencia (TerrenoViewModel, pestaña Asistencia)
    public void Asistencia_SinMarcacionesNoHayJornadas()
    {
        BaseNueva();
        Trabajador();
        var vm = new TerrenoViewModel { Pestania = TerrenoViewModel.PestaniaAsistencia };
        Assert.Empty(vm.Jornadas);
        Assert.Empty(vm.Marcaciones);
    }

    [Fact] // J111 Gestión de terreno (tareas, peticiones, guías, gastos, costos, horas, ranking)
    public void GestionTerreno_TareaGuardadaApareceEnTareas()
    {
        BaseNueva();
        var obra = Obra();
        var trab = Trabajador();
        var (_, err) = TerrenoService.GuardarTarea(null, obra, trab, "Moldaje losa piso 3", null, DateTime.Today, 8);
        Assert.Null(err);
        var vm = new GestionTerrenoViewModel { Pestania = 1, Modo = "tareas" };
        Assert.Contains(vm.Tareas, t => t.Titulo == "Moldaje losa piso 3");
    }

    [Fact] // J112 Maestranza
    public void Maestranza_OrdenCreadaApareceEnOrdenes()
    {
        BaseNueva();
        var obra = Obra();
        var (_, _, err) = TerrenoService.CrearMaestranza(obra, DateTime.Today, null, "Escalera metálica", "",
            new[] { ("Peldaño", 12.0, "un") });
        Assert.Null(err);
        var vm = new MaestranzaViewModel();
        Assert.Single(vm.Maestranza);
    }

    [Fact] // J113 Entregar material (MaterialesTerrenoViewModel, retiros)
    public void Despensa_AbreEnRetiros()
    {
        BaseNueva();
        var vm = new MaterialesTerrenoViewModel();
        Assert.Equal(MaterialesTerrenoViewModel.PestaniaRetiros, vm.Pestania);
        Assert.Empty(vm.Retiros);
    }

    [Fact] // J114 Stock crítico (MaterialesTerrenoViewModel, pestaña Stock)
    public void StockCritico_ProductoBajoElMinimoAparece()
    {
        BaseNueva();
        using (var cn = Db.Open())
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, costo, manejainventario, stock_minimo) VALUES ('CEM', 'Cemento 25 kg', 1, 5990, 4000, 1, 10)");
        var vm = new MaterialesTerrenoViewModel { Pestania = MaterialesTerrenoViewModel.PestaniaStock };
        Assert.Contains(vm.Stock, s => s.Producto == "Cemento 25 kg");
    }

    [Fact] // J115 Tablero de flota (FlotaTableroViewModel)
    public void TableroDeFlota_MuestraElVehiculo()
    {
        BaseNueva();
        var (_, err) = TerrenoService.GuardarVehiculo(null, "ABCD12", "Camioneta", null, 10_000, null, null, null, true);
        Assert.Null(err);
        var vm = new FlotaTableroViewModel();
        Assert.Single(vm.Vehiculos);
    }

    [Fact] // J116 Vehículos y maquinaria / Kilometraje / Mantenciones
    public void FlotaTerreno_KilometrajeRegistradoApareceEnKms()
    {
        BaseNueva();
        var (veh, err) = TerrenoService.GuardarVehiculo(null, "ABCD12", "Camioneta", null, 10_000, null, null, null, true);
        Assert.Null(err);
        Assert.Null(TerrenoService.RegistrarKm(veh, DateTime.Today, 10_250, 20, 25_000, null, null, "", 0).error);
        var vm = new FlotaTerrenoViewModel { Pestania = 1 };
        Assert.Single(vm.Vehiculos);
        Assert.Single(vm.Kms);
    }

    [Fact] // J117 Panel de rendimiento (RendimientoViewModel)
    public void PanelDeRendimiento_ArmaSusTarjetas()
    {
        BaseNueva();
        Obra();
        var vm = new RendimientoViewModel();
        Assert.NotEmpty(vm.Tarjetas);
    }

    [Fact] // J118 Costo por obra (MaterialesTerrenoViewModel, pestaña Costos)
    public void CostoPorObra_SinConsumoNoHayCostos()
    {
        BaseNueva();
        Obra();
        var vm = new MaterialesTerrenoViewModel { Pestania = MaterialesTerrenoViewModel.PestaniaCostos };
        Assert.Equal(MaterialesTerrenoViewModel.PestaniaCostos, vm.Pestania);
        Assert.All(vm.Costos, c => Assert.Equal(0, c.C.Materiales));
    }

    [Fact] // J119 Horas hombre: programado y real
    public void HorasProgramadoReal_SinProgramaNoHayHoras()
    {
        BaseNueva();
        Obra();
        var vm = new HorasProgramadoRealViewModel();
        Assert.Empty(vm.PorObra);
        Assert.Empty(vm.PorPersona);
    }

    [Fact] // J120 Consumo de materiales por trabajador (MaterialesTerrenoViewModel, pestaña Consumo)
    public void ConsumoPorTrabajador_SinRetirosEstaVacio()
    {
        BaseNueva();
        Trabajador();
        var vm = new MaterialesTerrenoViewModel { Pestania = MaterialesTerrenoViewModel.PestaniaConsumo };
        Assert.Empty(vm.Consumo);
    }

    [Fact] // Ranking: quien rinde más que su cuadrilla suma más puntaje
    public void RankingEficiencia_IndiceSobreUnoSubeElPuntaje()
    {
        BaseNueva();
        long obra = Obra(), a = Trabajador(), b = Trabajador("Juan Rojas"), pid;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, manejainventario) VALUES ('YESO', 'Yeso', 1, 0)");
            pid = Db.LastInsertId(cn);
        }
        foreach (var (t, cant) in new[] { (a, 10.0), (b, 5.0) })
        {
            Assert.Null(TerrenoService.RetirarMaterial(obra, t, pid, cant).Error);
            var (tid, _) = TerrenoService.GuardarTarea(null, obra, t, "Enlucido muro", null, DateTime.Today, 8);
            Assert.Null(TerrenoService.TerminarTarea(tid, 8, null));
        }
        using var c2 = Db.Open();
        var r = TerrenoService.RankingEficiencia(c2, DateTime.Today, DateTime.Today);
        Assert.True(r.Single(e => e.TrabajadorId == a).Puntaje > r.Single(e => e.TrabajadorId == b).Puntaje);
    }

    [Fact] // Guía con precios: las líneas dejan lugar a los totales y las firmas quedan sobre el pie
    public void GuiaPdf_ConPreciosLasFirmasNoPasanDelPie()
    {
        BaseNueva();
        var lineas = Enumerable.Range(1, 20).Select(i => new TerrenoService.LineaGuia(null, "", "Material " + i, "un", 1, 1000)).ToList();
        var g = new TerrenoService.Guia(1, 1, DateTime.Today, "Venta", null, "", "Cliente", "", "", "", "", "", "EMITIDA", lineas)
            { Tipo = TerrenoService.TipoVenta };
        using var doc = UglyToad.PdfPig.PdfDocument.Open(TerrenoService.GuiaPdf(g).Generar());
        var palabras = doc.GetPage(1).GetWords().ToList();
        Assert.True(palabras.Where(w => w.Text == "Fecha:").Min(w => w.BoundingBox.Bottom) > palabras.First(w => w.Text == "Documento").BoundingBox.Top);
    }

    [Fact] // Requisición: el mismo material pedido para dos obras queda en dos líneas
    public void Requisicion_MismoMaterialParaDosObras_QuedaUnaLineaPorObra()
    {
        BaseNueva();
        long a = Obra(), b = Obra("Casa Las Lilas");
        long pid;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo) VALUES ('CEM-25', 'Cemento 25 kg', 1)");
            pid = Db.LastInsertId(cn);
        }
        var (id, _, err) = TerrenoService.CrearRequisicion(DateTime.Today, null, a, null, "",
            new List<(long?, string, double, string)> { (pid, "", 2, ""), (pid, "", 3, "") },
            false, new Dictionary<int, long> { [1] = b });
        Assert.Null(err);

        using var c2 = Db.Open();
        var filas = Db.Query(c2, "SELECT obra_id, cantidad FROM terr_requisicion_detalle WHERE requisicion_id = $r ORDER BY id", ("$r", id));
        Assert.Equal(2, filas.Count);
        Assert.Equal(3d, Convert.ToDouble(Assert.Single(filas, f => f["obra_id"] is long o && o == b)["cantidad"]));
    }
}
