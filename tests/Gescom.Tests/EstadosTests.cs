using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Una fila nueva nace en el estado que el código lee (el INSERT deja el estado al valor de partida
/// del esquema): la merma vigente, el PPAP, la OT y el incidente abiertos, la unidad en bodega.
/// </summary>
public partial class IndustriaTests
{
    /// <summary>Los textos que la pantalla del view model muestra, ya dibujada.</summary>
    private static List<string?> Pantalla(object vm)
    {
        var ventana = new Window { Content = vm, Width = 1280, Height = 800 };
        ventana.Show();
        Assert.NotNull(ventana.CaptureRenderedFrame());
        var textos = ventana.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        ventana.Close();
        return textos;
    }

    [AvaloniaFact] // J045 Mermas y J046 Informe de producción
    public void Estados_LasMermasNuevasCuentanEnLosTotalesYEnElInforme()
    {
        BaseNueva();
        var vm = new MermasViewModel();
        foreach (var (id, cantidad) in new[] { (Producto("HAR", "Harina", 900, 800), "3"), (Producto("TOR", "Torta", 2000, 950), "1") })
        {
            vm.AbrirNuevaCommand.Execute(null);
            vm.ElegirSugerencia(new SugerenciaMov { Id = id });
            vm.NCantidadTxt = cantidad;
            vm.GuardarNuevaCommand.Execute(null);
            Assert.False(vm.NuevaAbierta, vm.NError);
        }
        Assert.Equal("2", vm.RegistrosTxt);
        Assert.NotEqual("—", vm.MotivoPrincipalTxt);
        Assert.NotEqual("$0", vm.CostoTxt);
        Assert.Contains(vm.CostoTxt, Pantalla(vm));
        Assert.Equal(vm.CostoTxt, new InformeProduccionViewModel().MermaTxt);
    }

    [AvaloniaFact] // J080 Calidad regulada (PPAP) y J072 Números de serie
    public void Estados_ElPpapNuevoSeEditaYSeFirma_YLasUnidadesNumeradasQuedanEnBodega()
    {
        BaseNueva();
        var pieza = Producto("PIEZA", "Pieza estampada");
        var cal = new CalidadReguladaViewModel();
        cal.NuevoPpapCommand.Execute(null);
        cal.ProductoPpap = cal.ProductosPpap.First();
        cal.CrearPpapCommand.Execute(null);
        Assert.True(cal.PuedeFirmar);
        var editables = cal.Elementos.Where(e => e.Editable).Select(e => e.E.N).ToList();
        Assert.Equal(17, editables.Count);
        foreach (var n in editables)
        {
            var fila = cal.Elementos.First(e => e.E.N == n);
            fila.NoAplica = true;
            cal.GuardarElemento(fila);
        }
        cal.AbrirFirmaCommand.Execute(null);
        cal.ClaveFirma = "admin";
        cal.FirmarCommand.Execute(null);
        Assert.False(cal.ModalFirma, cal.ErrorFirma);
        Assert.Equal("ENVIADO", cal.PpapSel!.P.Estado);

        var series = new SeriesViewModel();
        series.AbrirConSerieCommand.Execute(null);
        series.ProductoSerie = series.Productos.First(p => p.Id == pieza);
        series.PrefijoSerie = "MS";
        series.GuardarConSerieCommand.Execute(null);
        Orden(Cliente("Metalúrgica Sur"), pieza, 5);
        series.AbrirNumerarCommand.Execute(null);
        series.NumerarCommand.Execute(null);
        Assert.False(series.NumerarAbierto, series.AvisoNumerar);
        series = new SeriesViewModel();                 // la pantalla vuelve a abrir
        series.FiltrarCommand.Execute("EN_STOCK");
        Assert.Equal(5, series.Series.Count);
        Assert.Equal(5, Pantalla(series).Count(t => t?.StartsWith("MS-") == true));
    }

    [Fact] // J081 Mantenimiento y J084 Energía y seguridad
    public void Estados_LaOtNuevaEmpiezaYTermina_YElIncidenteNuevoSeCierra()
    {
        BaseNueva();
        IndustriaService.GuardarCentro(null, "Prensa", "MAQUINA", 8, 5, 10000, "#2E86C1");
        var ot = new MantenimientoViewModel();
        ot.NuevaOtCommand.Execute(null);
        ot.OtDescripcion = "Fuga de aceite";
        ot.GuardarOtCommand.Execute(null);
        Assert.StartsWith("Solicitada", ot.OtEstado);
        ot.EmpezarOtCommand.Execute(null);
        Assert.Equal("", ot.OtError);
        ot.TerminarOtCommand.Execute(null);
        ot.RegDescripcion = "Cambio de retén";
        ot.RegMinTxt = "30";
        ot.GuardarRegistroCommand.Execute(null);
        Assert.False(ot.RegAbierto, ot.RegError);
        Assert.StartsWith("Terminada", ot.OtEstado);
        ot.NuevaOtCommand.Execute(null);                // otra, asignada sin fecha
        ot.OtDescripcion = "Ruido en el motor";
        ot.OtResponsable = "Juan Pérez";
        ot.GuardarOtCommand.Execute(null);
        Assert.StartsWith("Asignada", ot.OtEstado);

        var seg = new EnergiaSeguridadViewModel();
        seg.NuevoIncidenteCommand.Execute(null);
        seg.IDescripcion = "Piso mojado junto a la prensa";
        seg.GuardarIncidenteCommand.Execute(null);
        Assert.Equal("Abierto", Assert.Single(seg.Incidentes).Estado);
        seg.AbrirIncidente(seg.Incidentes[0]);
        seg.ICausa = "Fuga de aceite";
        seg.IAccion = "Bandeja bajo la prensa";
        seg.CerrarIncidenteCommand.Execute(null);
        Assert.False(seg.IncAbierto, seg.IError);
        Assert.Equal("Cerrado", Assert.Single(seg.Incidentes).Estado);
    }
}

/// <summary>En terreno: la tarea nace pendiente, el gasto por revisar y la orden de maestranza abierta.</summary>
public partial class TerrenoTests
{
    [Fact] // J111 Tareas del personal y Rendición de gastos, J100 Mi jornada › Tareas, J112 Maestranza
    public void Estados_TareasGastosYOrdenDeMaestranzaNuevosQuedanAbiertos()
    {
        BaseNueva();
        var obra = Obra();
        var trab = Trabajador();
        foreach (var titulo in new[] { "Moldaje losa piso 3", "Descimbre losa piso 2" })
            Assert.Null(TerrenoService.GuardarTarea(null, obra, trab, titulo, null, DateTime.Today, 8).Error);
        Assert.Equal("2", new GestionTerrenoViewModel { Pestania = 1, Modo = "tareas" }.KTareasAbiertas);
        var jornada = new MiJornadaViewModel();
        jornada.ElegirTrabajador(jornada.OpcionesTrabajador.First(o => o.Id == trab));
        jornada.IrATareasCommand.Execute(null);
        Assert.Equal(2, jornada.MisTareas.Count);

        var gastos = new GestionTerrenoViewModel { Pestania = 3, Modo = "gastos" };
        foreach (var total in new[] { "11900", "23800" })
        {
            gastos.NuevaRendicionCommand.Execute(null);
            gastos.RTrabajador = gastos.TrabajadoresActivos.First(t => t.Id == trab);
            gastos.RTotal = total;
            gastos.GuardarRendCommand.Execute(null);
            Assert.False(gastos.RendAbierta, gastos.RError);
        }
        Assert.Equal("2", gastos.KPorRevisar);
        gastos.Aprobar(gastos.Rendiciones[0]);
        Assert.Equal("1", gastos.KPorRevisar);

        Assert.Null(TerrenoService.CrearMaestranza(obra, DateTime.Today, null, "Escalera metálica", "",
            new[] { ("Peldaño", 12.0, "un") }).Item3);
        var mz = new MaestranzaViewModel();
        Assert.Equal("1", mz.KMzAbiertas);
        var etapa = mz.Maestranza[0].EtapaTxt;
        mz.PedirAvanzarMaestranza(mz.Maestranza[0]);
        mz.AceptarConfirmarCommand.Execute(null);
        Assert.NotEqual(etapa, mz.Maestranza[0].EtapaTxt);
    }
}
