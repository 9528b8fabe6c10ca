using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El menú Clientes (J002–J007), a través de los view models reales: la lista y su ficha, el
/// programa de puntos, Geo Clientes, las tareas, las actividades y las solicitudes web.
/// </summary>
[Collection("Db")]
public class ClientesTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-clientes-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static long Cliente(string nombre, string rut = "")
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO clientes (razon_social, rut, estado) VALUES ($n, $r, 'Activo')", ("$n", nombre), ("$r", rut));
        return Db.LastInsertId(cn);
    }

    [Fact]
    public void Clientes_ElClienteNuevoSeGuarda_YQuedaEnLaLista()
    {
        BaseNueva();
        var vm = new ClientesViewModel();

        vm.NuevoCommand.Execute(null);
        Assert.True(vm.ModalAbierto);
        vm.EditNombre = "Ferretería El Roble";
        vm.EditRut = "11.111.111-1";
        vm.EditCategoria = vm.CategoriasCombo.First(c => c.Id > 0);
        vm.GuardarCommand.Execute(null);

        Assert.False(vm.ModalAbierto, vm.ErrorFicha);
        Assert.Contains(vm.Clientes, c => c.Nombre == "Ferretería El Roble");
    }

    [Fact]
    public void PuntosClientes_SinSociosLaListaQuedaVacia_YLosResultadosVanEmbebidos()
    {
        BaseNueva();
        var vm = new PuntosClientesViewModel();

        vm.EsteAnioCommand.Execute(null);

        Assert.False(vm.HayFilas);
        Assert.True(vm.Resultados.Embebido);
        Assert.False(vm.EstadoEsError, vm.Estado);
    }

    [Fact]
    public void GeoClientes_AbreElMapaConSusCapas_YSinFiltroDeEstado()
    {
        BaseNueva();
        Cliente("Comercial Sur");
        var vm = new GeoClientesViewModel();

        Assert.NotEmpty(vm.Capas);
        Assert.False(vm.HayFiltroEstado);
        Assert.False(vm.VerTarjeta);
    }

    [AvaloniaFact]
    public void GeoClientes_SinRedElMapaAbre_YMuestraElPinDelCliente()
    {
        BaseNueva();
        long id = Cliente("Ferretería Sur");
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE clientes SET ubicacion_mapas = $u WHERE id = $id", ("$u", "-41.4693, -72.9424"), ("$id", id));
        var ventana = new Window { Width = 1200, Height = 800, Content = new GeoClientesView { DataContext = new GeoClientesViewModel() } };
        ventana.Show();

        // Sin red las teselas fallan en segundo plano: el mapa se dibuja con su rejilla y los pines.
        Assert.NotNull(ventana.CaptureRenderedFrame());
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(ventana.CaptureRenderedFrame());

        var mapa = ventana.GetVisualDescendants().OfType<MapaTeselas>().Single();
        Assert.Equal("Ferretería Sur", Assert.Single(mapa.Pines!).Titulo);
        Assert.Contains(ventana.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "1 cliente");
        ventana.Close();
    }

    [Fact]
    public void Tareas_LaTareaNuevaDelClienteQuedaEnLaLista()
    {
        BaseNueva();
        long id = Cliente("Distribuidora Norte");
        var vm = new TareasViewModel();

        vm.NuevaTareaCommand.Execute(null);
        Assert.True(vm.ModalTareaAbierto);
        vm.TareaCliente = vm.Clientes.Single(c => c.Id == id);
        vm.TareaTitulo = "Llamar por la cotización";
        vm.TareaFecha = DateTime.Today;
        vm.TareaHora = "10:00";
        vm.GuardarTareaCommand.Execute(null);

        Assert.False(vm.ModalTareaAbierto, vm.TareaError);
        Assert.Equal("periodo:todas", vm.CarpetaActiva);
        Assert.Contains(vm.Tareas, t => t.Titulo == "Llamar por la cotización");
    }

    [Fact]
    public void Actividades_LaActividadRegistradaApareceEnElHistorial()
    {
        BaseNueva();
        long id = Cliente("Maderas del Valle");
        var vm = new ActividadesViewModel();

        vm.NuevaActividadCommand.Execute(null);
        vm.ActCliente = vm.Clientes.Single(c => c.Id == id);
        vm.ActDescripcion = "Visita para mostrar el catálogo";
        vm.ActSeguimiento = false;
        vm.GuardarActividadCommand.Execute(null);

        Assert.False(vm.ModalAbierto, vm.ActError);
        var fila = Assert.Single(vm.Grupos.SelectMany(g => g.Items));
        Assert.Equal(id, fila.ClienteId);
    }

    [Fact]
    public void SolicitudesWeb_SinSolicitudesLaListaQuedaVacia()
    {
        BaseNueva();
        var vm = new SolicitudesWebViewModel();

        vm.CargarCommand.Execute(null);

        Assert.Empty(vm.Filas);
        Assert.False(vm.PuedeAprobar);
        Assert.False(vm.FichaAbierta);
    }
}
