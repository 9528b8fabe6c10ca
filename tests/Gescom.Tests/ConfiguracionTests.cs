using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Inicio, Configuración (J159–J174), Ayuda y Módulo no contratado, a través del view model real.
/// </summary>
[Collection("Db")]
public partial class ConfiguracionTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-cfg-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    [Fact] // J001
    public void Inicio_ArmaTablero()
    {
        BaseNueva();
        var vm = new InicioViewModel(_ => { });
        Assert.NotEmpty(vm.Widgets);
    }

    [Fact] // J159
    public void ConfigTienda_PaletaDeSerieConModoOscuro()
    {
        BaseNueva();
        var vm = new ConfigTiendaViewModel(_ => { });
        Assert.Contains(vm.Paletas, p => p.Id == "nordavan");
        var claro = vm.ColoresPaletaElegida(false);
        var oscuro = vm.ColoresPaletaElegida(true);
        Assert.Equal("#f5f7fa", claro["bg"]);
        Assert.NotEqual(claro["bg"], oscuro["bg"]);
        Assert.Empty(TemasTienda.AvisosContraste(claro, "claro"));
    }

    [Fact] // J160
    public void PedidosOnline_BaseNuevaSinPedidos()
    {
        BaseNueva();
        var vm = new PedidosOnlineViewModel();
        Assert.Empty(vm.Pedidos);
    }

    [Fact] // J161
    public void Productos_SinNombreNoGuarda()
    {
        BaseNueva();
        var vm = new ProductosViewModel();
        vm.NuevoCommand.Execute(null);
        vm.EditNombre = "";
        vm.GuardarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);
    }

    [Fact] // J162
    public void ListasPrecio_CreaLista()
    {
        BaseNueva();
        var vm = new ListasPrecioViewModel();
        vm.NuevaCommand.Execute(null);
        vm.EditNombre = "Mayorista";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Contains(vm.Listas, l => l.Nombre == "Mayorista");
    }

    [Fact] // J163
    public void MediosDePago_CreaMedio()
    {
        BaseNueva();
        var vm = new MediosDePagoViewModel();
        vm.NuevoCommand.Execute(null);
        vm.EditTipo = "Cheque a 30 días";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Contains(vm.Medios, m => m.Tipo.Equals("Cheque a 30 días", StringComparison.OrdinalIgnoreCase));
    }

    [Fact] // J164
    public void PuntosConfig_GuardaYRelee()
    {
        BaseNueva();
        var vm = new PuntosConfigViewModel();
        vm.Tope = "50";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Equal("50", new PuntosConfigViewModel().Tope);
    }

    [Fact] // J165
    public void Proveedores_RutMaloSeRechazaYBuenoSeGuarda()
    {
        BaseNueva();
        var vm = new ProveedoresViewModel();
        vm.NuevoCommand.Execute(null);
        vm.EditRut = "11.111.111-2"; vm.EditRazon = "Aceros del Sur";
        vm.GuardarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);
        vm.EditRut = "11.111.111-1";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Contains(vm.Proveedores, p => p.RazonSocial == "Aceros del Sur");
    }

    [Fact] // J166
    public void Sucursales_CreaSucursal()
    {
        BaseNueva();
        var vm = new SucursalesViewModel();
        vm.NuevaCommand.Execute(null);
        vm.EditNombre = "Sucursal Norte"; vm.EditAbreviatura = "NOR";
        vm.EditComuna = vm.ComunasCombo.Skip(1).FirstOrDefault() ?? vm.EditComuna;
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        Assert.Contains(vm.Sucursales, s => s.Nombre.Equals("Sucursal Norte", StringComparison.OrdinalIgnoreCase));
    }

    [Fact] // J167 (Recursos Humanos abre Usuarios en la pestaña 0)
    public void RecursosHumanos_AbreLaPestaniaDePersonal()
    {
        BaseNueva();
        var vm = new UsuariosViewModel();
        vm.ElegirPestania("Usuarios");
        vm.ElegirPestania("Recursos Humanos");
        Assert.Equal(0, vm.Pestania);
    }

    [AvaloniaFact] // J167: el botón «Contrato» de la ficha de personal abre el contrato del trabajador
    public void RecursosHumanos_ElContratoDelTrabajadorSeVeYSeGuarda()
    {
        BaseNueva();
        var vm = new UsuariosViewModel();
        vm.PersonalNuevoCommand.Execute(null);
        vm.PerRut = "12.345.678-5"; vm.PerNombres = "Ana"; vm.PerApellidos = "Rojas";
        vm.PersonalGuardarCommand.Execute(null);
        var ventana = new Window { Width = 1280, Height = 800, Content = new UsuariosView { DataContext = vm } };
        ventana.Show();

        vm.VerContratoCommand.Execute(null);
        ventana.UpdateLayout();
        Assert.Contains(ventana.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Contrato de Ana Rojas" && t.IsEffectivelyVisible);
        vm.Contratos.ContratoContenido = "Contrato de trabajo de Ana Rojas.";
        vm.Contratos.GuardarContratoCommand.Execute(null);

        Assert.False(vm.Contratos.ContratoEsError, vm.Contratos.ContratoMsg);
        Assert.True(vm.Contratos.ContratoId > 0);
        ventana.Close();
    }

    [AvaloniaFact] // J167: pestaña «Contratos» de Recursos Humanos
    public void RecursosHumanos_PlantillaDeContratoSeCreaYSeLista()
    {
        BaseNueva();
        var vm = new UsuariosViewModel { PestaniaRrhh = 2 };
        var ventana = new Window { Width = 1280, Height = 800, Content = new UsuariosView { DataContext = vm } };
        ventana.Show();

        vm.Contratos.NuevaPlantillaCommand.Execute(null);
        vm.Contratos.PlantillaNombre = "Plazo fijo";
        vm.Contratos.PlantillaContenido = "Contrato a plazo fijo de {{NOMBRE}}.";
        vm.Contratos.GuardarPlantillaCommand.Execute(null);
        ventana.UpdateLayout();

        Assert.False(vm.Contratos.PlantillasEsError, vm.Contratos.PlantillasMsg);
        Assert.Contains(ventana.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Plazo fijo" && t.IsEffectivelyVisible);
        ventana.Close();
    }

    [AvaloniaFact] // J167: pestaña «Postulantes» de Recursos Humanos
    public void RecursosHumanos_PostulanteSeGuardaYSeLista()
    {
        BaseNueva();
        var vm = new UsuariosViewModel { PestaniaRrhh = 1 };
        var ventana = new Window { Width = 1280, Height = 800, Content = new UsuariosView { DataContext = vm } };
        ventana.Show();

        vm.Postulantes.NuevoCommand.Execute(null);
        vm.Postulantes.Edicion.Rut = "11.111.111-1";
        vm.Postulantes.Edicion.Nombres = "Luis";
        vm.Postulantes.Edicion.Apellidos = "Soto";
        vm.Postulantes.GuardarCommand.Execute(null);
        Assert.False(vm.Postulantes.FichaEsError, vm.Postulantes.FichaMsg);
        vm.Postulantes.CerrarModalCommand.Execute(null);
        ventana.UpdateLayout();

        Assert.Contains(ventana.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Soto Luis" && t.IsEffectivelyVisible);
        ventana.Close();
    }

    [Fact] // J168
    public void Comunas_CreaYRechazaRepetida()
    {
        BaseNueva();
        var vm = new ComunasViewModel();
        vm.NuevaCommand.Execute(null);
        vm.EditComuna = "Villa Prueba";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        vm.NuevaCommand.Execute(null);
        vm.EditComuna = "villa prueba";
        vm.GuardarCommand.Execute(null);
        Assert.True(vm.EstadoEsError);
    }

    [Fact] // J169
    public void Usuarios_ClavesDistintasNoGuardan()
    {
        BaseNueva();
        var vm = new UsuariosViewModel();
        vm.UsuarioNuevoCommand.Execute(null);
        vm.UsuUsuario = "cajero1"; vm.UsuRut = "11.111.111-1";
        vm.UsuClave = "secreta1"; vm.UsuClave2 = "secreta2";
        vm.UsuarioGuardarCommand.Execute(null);
        Assert.True(vm.UsuEsError);
        Assert.DoesNotContain(vm.Usuarios, u => u.Usuario == "cajero1");
    }

    [Fact] // J170 (Permisos abre Usuarios en la pestaña 2)
    public void Permisos_AbreLaPestaniaDePermisos()
    {
        BaseNueva();
        var vm = new UsuariosViewModel();
        vm.ElegirPestania("Permisos");
        Assert.Equal(2, vm.Pestania);
    }

    [Fact] // J171
    public void Parametros_AbreBloqueadaYPrefijosDeBalanza()
    {
        BaseNueva();
        var vm = new ParametrosViewModel();
        Assert.True(vm.Bloqueado);
        Assert.Equal("20,25,26", CodigoBalanza.Normalizar(vm.BalanzaPrefijos));
    }

    [Fact] // J172
    public void ConfigOt_CreaParrafo()
    {
        BaseNueva();
        var vm = new ConfigOtViewModel();
        vm.NuevoCommand.Execute(null);
        vm.ParNombre = "Formateo con respaldo"; vm.ParTexto = "Se respaldan los datos antes de formatear.";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EsError, vm.EstadoMsg);
        Assert.Contains(vm.Parrafos, p => p.Nombre == "Formateo con respaldo");
    }

    [Fact] // J173
    public void ConfigImpresion_MargenFueraDeRangoSeRechaza()
    {
        BaseNueva();
        var vm = new ConfigImpresionViewModel();
        vm.MargenIzqTxt = "40";
        vm.GuardarTermicaCommand.Execute(null);
        Assert.True(vm.EstadoTermicaEsError);
    }

    [Fact] // J174 (el servidor de licencias de prueba rechaza: la pantalla lo dice)
    public async Task MiSuscripcion_ServidorRechazaYSeAvisa()
    {
        BaseNueva();
        var vm = new MiSuscripcionViewModel(cargar: false);
        await vm.Cargar();
        Assert.False(vm.HayDatos);
        Assert.True(vm.HayError);
    }

    [Fact] // J175
    public void Ayuda_IrLlevaALaPantallaDelTutorial()
    {
        BaseNueva();
        string? destino = null;
        var vm = new AyudaViewModel(d => destino = d);
        vm.Seleccionado = vm.Tutoriales[0];
        Assert.NotNull(vm.PasoActivo);
        vm.IrCommand.Execute(null);
        Assert.Equal(vm.Tutoriales[0].Destino, destino);
    }

    [Fact] // J176
    public void ModuloBloqueado_MuestraLoQueIncluye()
    {
        BaseNueva();
        var vm = new ModuloBloqueadoViewModel("puntos", "Puntos");
        Assert.Equal(5, vm.Puntos.Count);
        Assert.Contains("«Puntos»", vm.Titulo);
    }
}
