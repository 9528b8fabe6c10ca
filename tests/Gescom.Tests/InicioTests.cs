using Avalonia;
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

/// <summary>El arranque: sin licencia se queda en la activación; detrás de ella, el ingreso y la
/// ventana principal con su menú.</summary>
[Collection("Db")]
public class InicioTests
{
    /// <summary>Base nueva en una carpeta propia (sin licencia en ella).</summary>
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-inicio-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Session.Clear();
    }

    /// <summary>Entra como admin/admin por la pantalla de ingreso (la instalación nueva pide
    /// clave propia) y devuelve la vista principal que arma RootViewModel al entrar.</summary>
    private static MainViewModel Entrar(Action alSalir)
    {
        var login = new LoginViewModel { Usuario = "admin", Password = "admin" };
        MainViewModel? principal = null;
        login.OnSuccess = () => principal = new MainViewModel(alSalir);
        login.IngresarCommand.Execute(null);
        Assert.True(login.PideCambioClave);
        login.ClaveNueva = login.ClaveNueva2 = "clave-propia-1";
        login.ConfirmarClaveNuevaCommand.Execute(null);
        Assert.Equal("", login.Error);
        return Assert.IsType<MainViewModel>(principal);
    }

    [AvaloniaFact]
    public async Task SinLicencia_QuedaEnLaActivacion_YElCodigoVacioLoContestaLaPantalla()
    {
        BaseNueva();
        var raiz = new RootViewModel();
        var act = Assert.IsType<ActivacionViewModel>(raiz.CurrentView);
        bool entro = false;
        act.OnSuccess = () => entro = true;

        await act.ActivarCommand.ExecuteAsync(null);

        Assert.Equal("Escribe el código de instalación.", act.Error);
        Assert.False(entro);
        Assert.IsType<ActivacionViewModel>(raiz.CurrentView);

        // La ventana principal muestra la activación (vista hallada por el ViewLocator).
        var ventana = new MainWindow { DataContext = raiz };
        ventana.Show();
        Assert.NotNull(ventana.GetVisualDescendants().OfType<ActivacionView>().FirstOrDefault());
        ventana.Close();
    }

    [AvaloniaFact]
    public async Task UnCodigo_LlegaAlServidorDeLicencias_QueLoRehusa_YLaPantallaLoMuestra()
    {
        BaseNueva();
        // El stand-in del servidor de licencias (siempre rehúsa), donde Stub apunta el programa.
        using var licencia = new Stub("licencia.py", 47121);
        var act = Assert.IsType<ActivacionViewModel>(new RootViewModel().CurrentView);
        bool entro = false;
        act.OnSuccess = () => entro = true;
        act.InstallCode = "K7PQ-M3XR";

        await act.ActivarCommand.ExecuteAsync(null);

        // La respuesta es la del stand-in (no un error de red ni la revisión de la pantalla).
        Assert.Contains("no está habilitado", act.Error);
        Assert.False(entro);
        Assert.False(Licencia.Verificar().Valida);
        var vista = new ActivacionView { DataContext = act };
        var ventana = new Window { Content = vista };
        ventana.Show();
        Assert.Contains(vista.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == act.Error);
        ventana.Close();
    }

    [AvaloniaFact]
    public void AdminAdmin_AbreLaPrincipal_ConElMenuDeSusPermisos()
    {
        BaseNueva();
        var principal = Entrar(() => { });
        var titulos = principal.Items.Select(i => i.Titulo).ToList();

        Assert.Equal("Inicio", titulos[0]);
        Assert.Equal("Ayuda", titulos[^1]);
        Assert.Contains("Ventas", titulos);
        // «Permisos» es solo del administrador, y admin lo es.
        var config = principal.Items.Single(i => i.Titulo == "Configuración");
        Assert.Contains(config.Hijos, h => h.Titulo == "Permisos");
        // Sin los módulos de producción no hay grupo de Producción.
        Assert.DoesNotContain("Producción", titulos);

        // La vista principal se arma con ese menú.
        var ventana = new Window { Content = new MainView { DataContext = principal } };
        ventana.Show();
        var menu = ventana.GetVisualDescendants().OfType<ListBox>().First(l => l.Name == "navegacion");
        Assert.Equal(principal.Items.Count, menu.ItemCount);
        ventana.Close();
        principal.Detener();
    }

    /// <summary>Inicio (J001): una venta de hoy marcada como borrada no suma en las cifras del día
    /// ni en lo por cobrar.</summary>
    [AvaloniaFact]
    public void LasCifras_NoCuentanLaVentaBorrada()
    {
        BaseNueva();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
        using (var cn = Db.Open())
            Db.Execute(cn, @"INSERT INTO ventas (fecha, total, adeudado, estado_pago, tipo_documento, es_venta, borrado, sucursal_id, usuario_id)
                VALUES ($f, 5000, 5000, 'DEBE', 'BOLETA', 1, 1, 1, 1)", ("$f", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

        var vm = new InicioViewModel(_ => { });
        Assert.Equal(("$0", "0", "$0"), (vm.VentasHoy, vm.DocsHoy, vm.PorCobrar));
        Assert.Empty(vm.UltimasVentas);
    }

    /// <summary>Inicio (J001): tras una venta de hoy, los widgets clásicos muestran sus cifras
    /// (KPI, caja, últimas ventas, accesos) y pintan sus gráficos; el vendedor ve lo más vendido del mes
    /// y un acceso lleva a su pantalla.</summary>
    [AvaloniaFact]
    public void LosWidgetsClasicos_MuestranSusCifras_YSusGraficosPintan()
    {
        BaseNueva();
        long sucursal = Auth.SucursalesActivas()[0].Id;
        Assert.Null(Auth.Login("admin", "admin", sucursal));
        long producto;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo) VALUES ('P-1', 'Pan amasado', 11900, 0, 1)");
            producto = Db.LastInsertId(cn);
            Db.Execute(cn, "INSERT INTO usuarios (usuario, role_id, password, nombre_completo) SELECT 'vero', 2, password, 'Vero' FROM usuarios WHERE usuario = 'admin'");
        }
        Assert.Null(VentaService.Finalizar([new LineaVenta { ProductoId = producto, Nombre = "Pan amasado", Cantidad = 1, PrecioUnitario = 11900 }],
            "BOLETA", "", 1, "EFECTIVO", 0, "", "", exigirCaja: false).Error);

        var vm = new InicioViewModel(_ => { });
        var ventana = new Window { Content = vm, Width = 1400, Height = 1800 };
        ventana.Show();
        var cuadro = ventana.CaptureRenderedFrame()!;
        var textos = ventana.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("$11.900", textos);
        Assert.Contains("Últimos 14 días", textos);
        Assert.Contains("SIN CAJA", textos);
        Assert.Contains(vm.UltimasVentas[0].Documento, textos);
        Assert.Contains("Vender", textos);
        // El gráfico de la evolución del mes pinta su área verde.
        var lienzo = ventana.GetVisualDescendants().OfType<PrivoRix.Controls.LienzoGrafico>().Single(l => l.Fuente == vm.VentasDelMes);
        var o = lienzo.TranslatePoint(default, ventana)!.Value;
        using (var fb = cuadro.Lock())
        {
            var px = new byte[fb.RowBytes * fb.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(fb.Address, px, 0, px.Length);
            int verdes = 0;
            for (var y = (int)o.Y; y < (int)(o.Y + lienzo.Bounds.Height); y++)
                for (var x = (int)o.X; x < (int)(o.X + lienzo.Bounds.Width); x++)
                {
                    var i = y * fb.RowBytes + x * 4;
                    if (px[i + 1] - px[i + 2] > 40 && px[i + 1] - px[i] > 40) verdes++;
                }
            Assert.True(verdes > 500, $"{verdes} puntos verdes");
        }
        ventana.Close();

        // El vendedor tiene en su inicio los productos más vendidos del mes.
        Assert.Null(Auth.Login("vero", "admin", sucursal));
        string? destino = null;
        ventana = new Window { Content = new InicioViewModel(d => destino = d), Width = 1400, Height = 1000 };
        ventana.Show();
        Assert.Contains(ventana.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Pan amasado" && t.IsEffectivelyVisible);
        // Y un acceso directo lleva a su pantalla.
        var vender = ventana.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is AccesoItem { Titulo: "Vender" });
        vender.Command!.Execute(vender.CommandParameter);
        Assert.Equal("Nueva Venta", destino);
        ventana.Close();
    }

    [Fact]
    public void ClaveEquivocada_SeRechaza()
    {
        BaseNueva();
        bool entro = false;
        var login = new LoginViewModel { Usuario = "admin", Password = "otra", OnSuccess = () => entro = true };

        login.IngresarCommand.Execute(null);

        Assert.Equal("Usuario o clave incorrectos.", login.Error);
        Assert.False(entro);
        Assert.False(login.PideCambioClave);
    }

    [AvaloniaFact]
    public void UnaEntradaDelMenu_AbreSuPantalla()
    {
        BaseNueva();
        var principal = Entrar(() => { });

        principal.IrA("Parámetros");

        Assert.IsType<ParametrosViewModel>(principal.CurrentPage);
        Assert.Equal("Configuración", principal.SelectedItem?.Padre?.Titulo);
        // La vista principal muestra esa página con la vista que halla el ViewLocator.
        var ventana = new Window { Content = new MainView { DataContext = principal } };
        ventana.Show();
        Assert.NotNull(ventana.GetVisualDescendants().OfType<ParametrosView>().FirstOrDefault());
        ventana.Close();
        principal.Detener();
    }

    [AvaloniaFact]
    public void LaPlantaEnPantalla_SeRepintaSola_CuandoAlguienEmpiezaUnaEtapa()
    {
        BaseNueva();
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "UPDATE config_empresa SET modulos = 'produccion,fabrica' WHERE id = 1");
            Db.Execute(cn, "INSERT INTO clientes (razon_social, rut, estado) VALUES ('Almacén Don Pepe', '11.111.111-1', 'Activo')");
            long cliente = Db.LastInsertId(cn);
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, manejainventario) VALUES ('PAN', 'Pan amasado', 1, 1190, 0)");
            Assert.Null(ProduccionService.CrearOrden(cliente, DateTime.Today, new[] { (Db.LastInsertId(cn), 1.0) }, "").Error);
        }
        FabricaService.AplicarPlantilla(FabricaService.Plantillas[0].Rubro);
        Assert.Null(FabricaService.GuardarOperario(null, "Ana Soto", 5000, true));
        var principal = Entrar(() => { });
        principal.IrA("Planta");
        var planta = Assert.IsType<PlantaViewModel>(principal.CurrentPage);
        var tarjeta = Assert.Single(planta.Columnas[0].Tarjetas);
        Assert.Empty(tarjeta.T.Trabajando);

        // Otra persona (la tablet, la terminal) empieza la etapa: la pantalla abierta se repinta
        // sola, sin volver a entrar.
        Assert.Null(FabricaService.Empezar(tarjeta.T.OrdenId, tarjeta.EtapaId, new[] { FabricaService.Operarios()[0].Id }).Error);
        var hasta = DateTime.Now.AddSeconds(5);
        while (planta.Columnas[0].Tarjetas.Single().T.Trabajando.Count == 0 && DateTime.Now < hasta)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
        }

        Assert.Equal("Ana Soto", Assert.Single(planta.Columnas[0].Tarjetas.Single().T.Trabajando).Operario);
        principal.Detener();
    }

    [AvaloniaFact]
    public void ConTodosLosModulos_CadaEntradaDelMenu_AbreSuVista()
    {
        BaseNueva();
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE config_empresa SET modulos = @m WHERE id = 1", ("@m",
                "produccion,fabrica,industria,cilindros,obras,terreno,ot,crm,despiece,etiquetas,disenador_etiquetas,bodega_ubicaciones,inventario_avanzado,tienda"));
        var principal = Entrar(() => { });
        var ventana = new Window { Content = new MainView { DataContext = principal }, Width = 1400, Height = 900 };
        ventana.Show();
        var sinVista = new List<string>();
        // Lo que una vista enlaza y su view model no tiene (Avalonia lo anota y sigue de largo).
        var anterior = Avalonia.Logging.Logger.Sink;
        var sinMiembro = new Faltantes();
        Avalonia.Logging.Logger.Sink = sinMiembro;
        foreach (var entrada in principal.Items.ToList()
                     .SelectMany(i => i.Hijos.Count > 0 ? i.Hijos.Where(h => !h.EsEncabezado) : new[] { i }))
        {
            principal.IrA(entrada.Titulo);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // La vista que halla el ViewLocator para la página (PrivoRix.ViewModels.X → PrivoRix.Views.X).
            string vista = principal.CurrentPage?.GetType().FullName?.Replace("ViewModel", "View") ?? "(sin página)";
            if (!ventana.GetVisualDescendants().Any(c => c.GetType().FullName == vista))
                sinVista.Add(entrada.Titulo + ": " + vista);
        }
        Avalonia.Logging.Logger.Sink = anterior;
        ventana.Close();
        principal.Detener();
        Assert.Empty(sinVista);
        Assert.Empty(sinMiembro.Mensajes);
    }

    private sealed class Faltantes : Avalonia.Logging.ILogSink
    {
        public readonly HashSet<string> Mensajes = new();
        public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area) => area == "Binding";
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate) { }
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (propertyValues.LastOrDefault() is string m && m.StartsWith("Could not find a matching property accessor")) Mensajes.Add(m);
        }
    }

    [AvaloniaFact]
    public void CerrarSesion_VuelveAlIngreso()
    {
        BaseNueva();
        ViewModelBase? vista = null;
        // Lo mismo que hace RootViewModel al cerrar la sesión.
        var principal = Entrar(() => { Session.Clear(); vista = new LoginViewModel(); });

        principal.CerrarSesionCommand.Execute(null);

        Assert.IsType<LoginViewModel>(vista);
        principal.Detener();
    }
    [Fact]
    public void SegundoArranque_ConLaMismaClave_DejaSuArchivoEnElBuzon_YSale()
    {
        // La copia que ya corre tiene la clave de su perfil; la segunda deja su .etiqueta y sale sin ventana.
        string perfil = "prueba" + Guid.NewGuid().ToString("N")[..8];
        string clave = "PrivoRixLite-Instancia-" + perfil;
        string archivo = Path.Combine(Directory.CreateTempSubdirectory("gescom-etq-").FullName, "Caja.etiqueta");
        File.WriteAllText(archivo, "{}");
        using var primera = new Mutex(true, clave, out bool creada);
        Assert.True(creada);
        var inicio = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Gescom.dll"), "--perfil=" + perfil, archivo },
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var segunda = System.Diagnostics.Process.Start(inicio)!;
        bool salio = segunda.WaitForExit(30000);
        if (!salio) segunda.Kill(true);

        Assert.True(salio);
        Assert.Equal(0, segunda.ExitCode);
        // Lo que la copia abierta recoge del buzón (su reloj llama a RevisarBuzon).
        ArchivoAbierto.FijarBuzon(clave);
        ArchivoAbierto.RevisarBuzon();
        Assert.Equal(archivo, ArchivoAbierto.Tomar());
    }

    [AvaloniaFact]
    public void Cilindros_LaVentanaLlevaSuNombre()
    {
        BaseNueva();
        Session.EsAppCilindros = true;
        try
        {
            var ventana = new MainWindow { DataContext = new RootViewModel() };
            Assert.StartsWith("Gescom Cilindros", ventana.Title);
        }
        finally { Session.EsAppCilindros = false; }
    }

    [AvaloniaFact]
    public void AltaRapidaDeCliente_GuardaElCliente()
    {
        BaseNueva();
        var ventana = new ClienteWindow();
        ventana.Show();
        ventana.FindControl<TextBox>("TxtNombre")!.Text = "Ferretería La Rápida";
        ventana.FindControl<TextBox>("TxtRut")!.Text = "11.111.111-1";

        ventana.FindControl<Button>("BtnGuardar")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        using var cn = Db.Open();
        Assert.Equal(1L, Db.Scalar<long>(cn, "SELECT COUNT(*) FROM clientes WHERE razon_social = $n AND rut = $r",
            ("$n", "Ferretería La Rápida"), ("$r", "11.111.111-1")));
        Assert.False(ventana.IsVisible);
    }
    [AvaloniaFact]
    public void PuestaEnMarcha_SeOfreceAlAdmin_YGuardaLaEmpresa()
    {
        BaseNueva();
        var principal = Entrar(() => { });
        Assert.True(principal.HayPuestaEnMarcha);
        var pem = principal.PuestaEnMarcha!;

        pem.GuardarCommand.Execute(null);
        Assert.Equal("Escribe el nombre de tu empresa.", pem.Error);
        pem.Nombre = "Comercial Los Aromos";
        pem.GuardarCommand.Execute(null);

        Assert.False(principal.HayPuestaEnMarcha);
        Assert.False(PuestaEnMarchaViewModel.Pendiente);
        using var cn = Db.Open();
        Assert.Equal("Comercial Los Aromos", Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa WHERE borrado = 0 ORDER BY id LIMIT 1"));
        principal.Detener();
    }

    [AvaloniaFact]
    public void BuscarEnElMenu_HallaLaPantalla()
    {
        BaseNueva();
        var principal = Entrar(() => { });

        principal.BuscarMenu = "parametros";

        Assert.Equal("Parámetros", principal.ResultadosMenu[0].Item.Titulo);
        Assert.True(principal.ResultadosMenu[0].Elegido);
        principal.Detener();
    }

    [AvaloniaFact]
    public void AltaRapidaDeProveedor_GuardaElProveedor()
    {
        BaseNueva();
        var ventana = new ProveedorWindow();
        ventana.Show();
        ventana.FindControl<TextBox>("TxtRut")!.Text = "76.086.428-5";
        ventana.FindControl<TextBox>("TxtRazon")!.Text = "Distribuidora El Roble";

        ventana.FindControl<Button>("BtnGuardar")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        using var cn = Db.Open();
        Assert.Equal(1L, Db.Scalar<long>(cn, "SELECT COUNT(*) FROM proveedores WHERE razon_social = $n", ("$n", "Distribuidora El Roble")));
        Assert.False(ventana.IsVisible);
    }

    [AvaloniaFact]
    public void LosWidgetsDeObras_MuestranSusFilas_YLasTareasSeTerminanAhiMismo()
    {
        BaseNueva();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
        long cliente;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "UPDATE config_empresa SET modulos = 'terreno,obras,crm' WHERE id = 1");
            Db.Execute(cn, "INSERT INTO clientes (razon_social, rut, estado) VALUES ('Ferretería Sur', '', 'Activo')");
            cliente = Db.LastInsertId(cn);
        }
        long Obra(string nombre)
        {
            var (id, err) = TerrenoService.GuardarObra(null, "", nombre, null, "Av. Central 100", -33.45, -70.66, 120, "A", 10, null, 50_000_000);
            Assert.Null(err);
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE obras SET estado = 'EN_EJECUCION' WHERE id = $i", ("$i", id));
            return id;
        }
        var casa = Obra("Casa Sur");
        Obra("Bodega Norte");
        var pedro = TerrenoService.GuardarTrabajador(null, "12.345.678-5", "Pedro Soto", "Maestro", 9000, null, true).Id;
        Assert.Null(TerrenoService.GuardarTrabajador(null, "11.111.111-1", "Juan Díaz", "Ayudante", 8000, null, true).Error);
        Assert.Null(TerrenoService.FijarUsaGeo(pedro, true) ?? TerrenoService.FirmarConsentimiento(pedro, "Pedro Soto"));
        Assert.Null(TerrenoService.Marcar(pedro, casa, -33.45, -70.66, 5, new byte[] { 0xFF, 0xD8, 0xFF }).Error);
        Assert.Null(TerrenoService.RegistrarInconveniente(casa, null, "", 0, "Falta moldaje en losa", null, null).error);
        Assert.Null(TerrenoService.GuardarVehiculo(null, "AB-CD-12", "Camioneta", null, 0, DateTime.Today.AddDays(-2), null, null, true).error);
        var ayer = CrmTareas.Crear(cliente, "Llamada", "Llamar a Ferretería Sur", "", DateTime.Today.AddDays(-1), "admin", "").Id;
        CrmTareas.Crear(cliente, "Llamada", "Enviar cotización", "", DateTime.Today, "admin", "");
        RecordatoriosService.Crear(RecordatoriosService.CrearLista("Compras obra", "azul").Id, null, null, "Pedir moldajes", DateTime.Today.AddDays(3));

        var vm = new InicioViewModel(_ => { });
        vm.AbrirCatalogoCommand.Execute(null);
        foreach (var clave in new[] { "kanban", "avance_obras", "inconvenientes", "personal_hoy", "costo_obras", "flota", "tareas" })
            vm.AgregarWidget(vm.Catalogo.SelectMany(g => g.Opciones).Single(o => o.Tipo.Clave == clave));
        var ventana = new Window { Content = vm, Width = 1400, Height = 2400 };
        ventana.Show();
        ventana.CaptureRenderedFrame();
        List<string?> Textos() => ventana.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        var textos = Textos();
        Assert.Contains("En revisión", textos);                 // las columnas del kanban
        Assert.Contains("Bodega Norte", textos);                // una fila del avance de las obras
        Assert.Contains("Falta moldaje en losa", textos);       // un inconveniente abierto
        Assert.Contains("1 de 2", textos);                      // el personal hoy
        Assert.Contains("Sin marcar: Juan Díaz", textos);
        Assert.Contains(textos, x => x?.EndsWith(" de $50.000.000 · avance 0 %") == true);   // el costo de una obra
        Assert.Contains(textos, x => x?.EndsWith("Revisión técnica vencida") == true);        // la flota

        // Las tareas: las tres, la vencida primero; «Vencidas» deja solo esa.
        var tareas = vm.Widgets.OfType<WTareas>().Single();
        Assert.Equal(new[] { "Llamar a Ferretería Sur", "Enviar cotización", "Pedir moldajes" }, tareas.Filas.Select(f => f.Titulo));
        Assert.Contains("Ayer", textos);
        ventana.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().Single(b => b.Content as string == "Vencidas · 1").Command!.Execute("vencidas");
        ventana.CaptureRenderedFrame();
        Assert.Equal("Llamar a Ferretería Sur", Assert.Single(tareas.Filas).Titulo);
        // Terminarla desde el widget la saca de la lista y queda completada.
        var boton = ventana.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext is WTareas.FilaTarea);
        boton.Command!.Execute(boton.CommandParameter);
        ventana.CaptureRenderedFrame();
        Assert.Contains("No hay tareas vencidas.", Textos());
        using (var cn = Db.Open()) Assert.Equal("completada", CrmTareas.Buscar(cn, ayer)!.Estado);

        // El color elegido en el selector de una columna del kanban sigue ahí al volver a Inicio.
        var muestra = ventana.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is ColumnaKanban { Indice: 0 } && b.Flyout != null);
        muestra.Flyout!.ShowAt(muestra);
        var rojo = ((Control)((Flyout)muestra.Flyout).Content!).GetVisualDescendants().OfType<Button>().Single(b => b.CommandParameter as string == "rojo");
        rojo.Command!.Execute(rojo.CommandParameter);
        ventana.Close();
        var otra = new InicioViewModel(_ => { });
        Assert.Equal("rojo", otra.Widgets.OfType<WKanban>().Single().Columnas[0].Color.Clave);
    }
    [AvaloniaFact]
    public void Personalizar_ElAnchoDeUnWidgetFijaSusColumnas_YSuColorSeGuarda()
    {
        BaseNueva();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
        var vm = new InicioViewModel(_ => { });
        var ventana = new Window { Content = vm, Width = 1500, Height = 1400 };
        ventana.Show();
        vm.PersonalizarCommand.Execute(null);
        ventana.CaptureRenderedFrame();
        var caja = vm.Widgets.First(w => w.Titulo == "Estado de la caja");
        Panel Ficha() => ventana.GetVisualDescendants().OfType<Panel>().Single(p => p.Classes.Contains("widget") && p.DataContext == caja);
        Button Boton(string clase) => ventana.GetVisualDescendants().OfType<Button>().Single(b => b.Tag == caja && b.Classes.Contains(clase));
        // Completo: todo el tablero (1100 cuando todo es clásico); luego una, dos y tres columnas de 340.
        Assert.Equal(1100, Ficha().Bounds.Width);
        foreach (var ancho in new[] { 340, 692, 1044 })
        {
            Boton("ancho-widget").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            ventana.CaptureRenderedFrame();
            Assert.Equal(ancho, Ficha().Bounds.Width);
        }
        // El color se elige desde la barra de edición y tiñe la tarjeta.
        var color = ventana.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == caja && ToolTip.GetTip(b) as string == "Color del widget");
        color.Flyout!.ShowAt(color);
        var azul = ((Control)((Flyout)color.Flyout).Content!).GetVisualDescendants().OfType<Button>().Single(b => b.CommandParameter as string == "azul");
        azul.Command!.Execute(azul.CommandParameter);
        Assert.True(caja.TieneColor);
        ventana.Close();
        var otra = new InicioViewModel(_ => { }).Widgets.First(w => w.Titulo == "Estado de la caja");
        Assert.Equal(("azul", 3), (otra.Color, otra.Ancho));
    }
}
