/*
 * Runs the main window's background work and its page navigation. The constructor hooks up files
 * opened from outside, cloud sync runs and plant changes, and starts a timer that first fires
 * after one second and then every three. Its callback posts cloud status, pending refreshes and
 * periodic checks to the UI thread. It also builds the menu and looks for updates, news and the
 * setup wizard. Navigation keeps a back stack and a forward stack, and ActualizarVolver copies
 * both into the bindable history properties after every move. Detener must be called on exit to
 * dispose the timer and detach the sync handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>Una página que se repinta sola solo si la corrida tocó alguna de sus tablas.</summary>
    private static bool LeIncumbe(NubeService.Resultado r, IEnVivo vista) =>
        r.Tablas.Count > 0 && vista.TablasQueMira.Any(t => r.Tablas.Contains(t));

    /// <summary>Aplica un refresco que quedó esperando a que la página pudiera pintarse sola.</summary>
    private void RefrescarSiQuedoPendiente()
    {
        // The flag is set by the sync handler when the page could not repaint itself. The timer
        // calls this on every tick, so the refresh waits until the page allows it and then runs
        // once.
        if (!_refrescoPendiente) return;
        if (CurrentPage is not IEnVivo vista || !vista.PuedeRefrescarSolo) return;
        _refrescoPendiente = false;
        vista.Refrescar();
    }

    public Avalonia.Media.Geometry? IconoTema
    {
        get
        {
            // Returns null when no application is running, and also when the resource is missing
            // or is not a Geometry.
            if (Avalonia.Application.Current is not { } app) return null;
            // Only light mode shows the sun icon; every other mode shows the moon.
            var clave = ModoTema == Services.Tema.Modo.Claro ? "IconSol" : "IconLuna";
            return app.TryGetResource(clave, null, out var recurso)
                ? recurso as Avalonia.Media.Geometry
                : null;
        }
    }

    /// <summary>
    /// Names the current mode and, in lowercase, the mode a click switches to.
    /// </summary>
    public string AyudaTema =>
        $"Tema: {Services.Tema.Nombre(ModoTema)}. Clic para pasar a {Services.Tema.Nombre(Services.Tema.Siguiente(ModoTema)).ToLowerInvariant()}.";

    [RelayCommand]
    private void AlternarMenu() => MenuOculto = !MenuOculto;

    [RelayCommand]
    private void AlternarTema()
    {
        // Changing ModoTema also raises change notices for IconoTema and AyudaTema through the
        // attribute on _modoTema. The true argument is the guardar flag, so this choice is saved,
        // unlike the startup call.
        ModoTema = Services.Tema.Siguiente(ModoTema);
        Services.Tema.Aplicar(ModoTema, true);
    }

    [ObservableProperty] private string _buscarMenu = "";
    public ObservableCollection<ResultadoMenu> ResultadosMenu { get; } = new();

    private string _firmaCampana = "";
    private DateTime _ultimaCampana = DateTime.MinValue;

    [ObservableProperty] private IReadOnlyList<AlertaStockFila> _alertasCriticas = Array.Empty<AlertaStockFila>();
    [ObservableProperty] private IReadOnlyList<AlertaStockFila> _alertasBajoMinimo = Array.Empty<AlertaStockFila>();
    [ObservableProperty] private IReadOnlyList<AlertaStockFila> _alertasSobreMaximo = Array.Empty<AlertaStockFila>();
    [ObservableProperty] private IReadOnlyList<AvisoPlantaFila> _avisosPlanta = Array.Empty<AvisoPlantaFila>();
    private DateTime _ultimaPlanta = DateTime.MinValue;

    public ObservableCollection<NavItem> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IconoTema), nameof(AyudaTema))]
    private Services.Tema.Modo _modoTema = Services.Tema.Actual;

    [ObservableProperty] private string _tituloNovedades = "";
    [ObservableProperty] private string _lineasNovedades = "";

    [ObservableProperty] private string _textoActualizacion = "";
    [ObservableProperty] private string _notasActualizacion = "";
    [ObservableProperty] private string _textoDescargar = "Descargar e instalar";
    [ObservableProperty] private string _errorActualizacion = "";

    [ObservableProperty] private string _autoTitulo = "Gescom encontró una actualización";
    [ObservableProperty] private string _autoTexto = "Una vez lista se instalará automáticamente.";
    [ObservableProperty] private string _autoPorcentaje = "0 %";
    [ObservableProperty] private string _autoError = "";

    // Historial de navegación: lo visitado antes y lo que se dejó al volver
    private readonly Stack<NavItem> _pilaVolver = new();
    /// <summary>
    /// Every new navigation clears this stack in Recordar.
    /// </summary>
    private readonly Stack<NavItem> _pilaAvanzar = new();
    [ObservableProperty] private string _textoVolver = "";
    [ObservableProperty] private string _textoAvanzar = "";
    public ObservableCollection<NavItem> HistorialAtras { get; } = new();
    public ObservableCollection<NavItem> HistorialAdelante { get; } = new();

    /// <summary>
    /// Module names match without regard to case.
    /// </summary>
    private HashSet<string> _modulosDelMenu = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<NavItem> _recientes = new();
    public ObservableCollection<NavItem> Atajos { get; } = new();
    public ObservableCollection<NavItem> Barra { get; } = new();
    [ObservableProperty] private string _avisoModulos = "";

    public MainViewModel(Action onLogout)
    {
        _onLogout = onLogout;
        // Un archivo que llega con la ventana ya abierta: el aviso puede venir
        // de cualquier hilo, así que se resuelve en el de la ventana
        ArchivoAbierto.AlLlegar = () => Avalonia.Threading.Dispatcher.UIThread.Post(AbrirArchivoPendiente);
        // El buzón de la segunda copia se revisa en Windows y Linux; en macOS el archivo llega por la activación.
        if (!OperatingSystem.IsMacOS())
        {
            // Polls the mailbox every 1.5 seconds. DispatcherTimer raises Tick on the UI thread.
            _buzonArchivos = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _buzonArchivos.Tick += (_, _) => ArchivoAbierto.RevisarBuzon();
            _buzonArchivos.Start();
        }
        // Y lo que llegó antes de que existiera esta ventana
        Avalonia.Threading.Dispatcher.UIThread.Post(AbrirArchivoPendiente, Avalonia.Threading.DispatcherPriority.Background);
        // Applies the theme read from Tema.Actual without saving it.
        Services.Tema.Aplicar(_modoTema, guardar: false);  // arranca con el de la máquina
        // En modo práctica no se revisan los módulos de la licencia
        if (!PlantaPractica.Activa)
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The license check runs off the UI thread. The menu is rebuilt on the UI thread
                // only when the check returns true, and failures are only logged.
                try { if (await Licencia.RevisarModulos()) Dispatcher.UIThread.Post(RearmarMenu); }
                catch (Exception ex) { Bitacora.Escribir("MainViewModel.ConsolaAlEntrar", ex); }
            });
        // Al entrar también se mira el estado de la nube: parte al primer
        // segundo y se repite cada tres.
        _relojNube = new System.Threading.Timer(_ =>
        {
            // System.Threading.Timer calls back on a thread-pool thread, so all the work is posted
            // to the UI thread. The catch logs errors, so one failing step does not end later
            // ticks.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    RefrescarEstadoNube();
                    RefrescarSiQuedoPendiente();
                    // These two checks are started on the thread pool and are not awaited.
                    _ = System.Threading.Tasks.Task.Run(PuntosService.ReconciliarSiToca);
                    _ = System.Threading.Tasks.Task.Run(OfertasVigentes.VencerSiToca);
                    _ = RevisarModulos();
                }
                catch (Exception ex) { Bitacora.Escribir("MainViewModel.relojNube", ex); }
            });
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));
        // Cuando llega una corrida y la pantalla se pinta sola, se le
        // muestran los datos nuevos — no hay que volver a entrar
        _alSincronizar = r => Dispatcher.UIThread.Post(() =>
        {
            // Cloud status is refreshed for every run, even when the current page is not affected.
            RefrescarEstadoNube();
            // If the page cannot repaint itself right now, the refresh is kept as pending and
            // applied on a later timer tick.
            if (CurrentPage is not IEnVivo vista || !LeIncumbe(r, vista)) return;
            if (vista.PuedeRefrescarSolo) vista.Refrescar();
            else _refrescoPendiente = true;
        });
        // The handler is kept in a field so Detener can remove the same delegate.
        NubeService.AlSincronizar += _alSincronizar;
        // Un cambio en la planta repinta la pantalla sola
        TabletPlanta.CambioEnPlanta += () =>
            Dispatcher.UIThread.Post(PedirRefrescoPlanta);
        // The first menu entry is the starting page, unless the phone rule below moves elsewhere.
        ArmarMenu();
        if (Items.Count > 0) SelectedItem = Items[0];
        // En el teléfono, quien tiene ficha de trabajador (y no es
        // administrador) entra directo a su jornada.
        try
        {
            // Goes to "Mi jornada" only on a phone, for a role other than 1, when that entry
            // exists and the session has a worker record.
            if (Plataforma.EsTelefono && Session.RoleId != 1 && TieneEntrada("Mi jornada")
                && TerrenoService.TrabajadorDeLaSesion() != null)
                IrA("Mi jornada");
        }
        catch { /* si no alcanza, queda en la primera entrada del menú */ }
        IniciarCampana();
        IniciarSolicitudesWeb();
        // Both checks run in the background and are not awaited, so startup continues right away.
        _ = RevisarActualizacion();  // corre aparte: no demora el arranque
        _ = RevisarSolicitudesWeb();
        // Reconciles payments only when that service reports itself available.
        if (PrefacturacionServicios.Disponible)
            PrefacturacionServicios.ReconciliarPagos();

        var nov = Novedades.AlAbrir();
        if (nov is { } n)
        {
            TituloNovedades = n.Titulo;
            // Each line gets a bullet prefix and the lines are joined with newlines: ["A","B"]
            // becomes "·  A\n·  B".
            LineasNovedades = string.Join("\n", n.Lineas.Select(l => "·  " + l));
            HayNovedades = true;
        }

        // The setup wizard opens only when it is pending, the role is 1 and the device is not a
        // phone. Closing it clears both the flag and the reference.
        if (PuestaEnMarchaViewModel.Pendiente && Session.RoleId == 1 && !Plataforma.EsTelefono)
        {
            var pem = new PuestaEnMarchaViewModel();
            pem.AlCerrar = () => { HayPuestaEnMarcha = false; PuestaEnMarcha = null; };
            pem.AbrirSii = AbrirConfiguracionSii;
            PuestaEnMarcha = pem;
            HayPuestaEnMarcha = true;
        }
    }

    public AvanceBoleta Avance => AvanceBoleta.Instancia;

    public void AbrirConfiguracionSii() => IrA("Configuración SII");

    [RelayCommand]
    private void CerrarNovedades() => HayNovedades = false;

    [ObservableProperty] private string _estadoNube = "";
    [ObservableProperty] private string _detalleNube = "";

    // --- Actualizaciones ---

    private async Task RevisarActualizacion()
    {
        try
        {
            var info = await Actualizador.Chequear();
            // A null result means there is nothing to show.
            if (info is null) return;
            _actualizacion = info;
            TextoActualizacion = $"Se detectó una actualización: Gescom {info.Version} " +
                                 $"(tienes la {Licencia.VersionApp()}).";
            NotasActualizacion = info.Notas;
            // When installing on its own is possible, the update banner is never shown and the
            // automatic path takes over.
            if (Actualizador.PuedeAutoInstalar())
            {
                _ = ActualizarAutomatico();
                return;
            }
            HayActualizacion = true;
        }
        catch { }
    }

    /// <summary>
    /// True whenever the automatic install left an error message.
    /// </summary>
    public bool AutoConError => AutoError.Length > 0;

    /// <summary>Descarga e instala sin preguntar; al terminar la aplicación se cierra para reabrirse.</summary>
    private async Task ActualizarAutomatico()
    {
        // Descargando stops a second download from starting; the finally block resets it, so a
        // retry can run after an error.
        if (_actualizacion is null || Descargando) return;
        Descargando = true;
        AutoError = "";
        AutoProgreso = 0;
        AutoPorcentaje = "0 %";
        AutoTexto = $"Gescom {_actualizacion.Version} (tienes la {Licencia.VersionApp()}). Una vez lista se instalará automáticamente.";
        ActualizacionAuto = true;
        try
        {
            var error = await Actualizador.DescargarEInstalar(_actualizacion, avance =>
                Dispatcher.UIThread.Post(() =>
                {
                    // avance is a fraction. For example, 0.42 gives a bar value of 42 and a label
                    // with the percentage rounded to a whole number.
                    AutoProgreso = avance * 100;
                    AutoPorcentaje = $"{avance:P0}";
                }), true, default);
            // A non-null string reports failure. It is shown as-is, and the application stays
            // open.
            if (error != null)
            {
                AutoError = error;
                return;
            }
            AutoProgreso = 100;
            AutoPorcentaje = "100 %";
            AutoTexto = "Descarga lista: instalando… Gescom se vuelve a abrir solo.";
            // Reached only after a successful install; the application closes.
            Plataforma.CerrarAplicacion();
        }
        finally
        {
            Descargando = false;
        }
    }

    [RelayCommand]
    private Task ReintentarActualizacionAuto() => ActualizarAutomatico();

    [RelayCommand]
    private void PosponerActualizacionAuto() => ActualizacionAuto = false;

    [RelayCommand]
    private async Task InstalarActualizacion()
    {
        if (_actualizacion is null || Descargando) return;
        Descargando = true;
        ErrorActualizacion = "";
        try
        {
            // For the manual path, progress appears in the download button's text.
            var error = await Actualizador.DescargarEInstalar(_actualizacion, avance =>
                Dispatcher.UIThread.Post(() => TextoDescargar = $"Descargando… {avance:P0}"),
                false, default);
            if (error != null)
            {
                ErrorActualizacion = error;
                // After a failure the same button offers to retry.
                TextoDescargar = "Reintentar descarga";
                return;
            }
            Plataforma.CerrarAplicacion();
        }
        finally
        {
            Descargando = false;
        }
    }

    [RelayCommand]
    private void OcultarActualizacion() => HayActualizacion = false;

    // --- Archivos abiertos desde fuera ---

    /// <summary>Lleva el archivo pendiente al diseñador de etiquetas; sin diseñador en el menú se descarta.</summary>
    private void AbrirArchivoPendiente()
    {
        if (!ArchivoAbierto.HayPendiente) return;
        // With no label designer in the menu, Tomar still takes the pending file, so it is dropped
        // rather than kept for later.
        if (Buscar("Diseñador de etiquetas") is null)
        {
            ArchivoAbierto.Tomar();
            return;
        }
        IrA("Diseñador de etiquetas");
        // The file is opened only if the navigation actually landed on the label designer.
        if (CurrentPage is EtiquetadorViewModel etiquetador && ArchivoAbierto.Tomar() is { } ruta)
            etiquetador.AbrirEtiqueta(ruta);
    }

    // --- Navegación ---

    public void IrA(string titulo)
    {
        var destino = Buscar(titulo);
        // A title that is not in the menu is ignored, and the history stays unchanged.
        if (destino is null) return;
        // The origin recorded is the last item that had a page, not the raw selection.
        Recordar(_ultimaConPagina, destino);
        Navegar(destino);
        ActualizarVolver();
    }

    public void IrDesdeMenu(string titulo)
    {
        // Menu navigation goes through AbrirAtajo instead of IrA.
        if (Buscar(titulo) is { } item) AbrirAtajo(item);
    }

    /// <summary>Busca primero entre las entradas de los grupos y luego entre las de primer nivel.</summary>
    private NavItem? Buscar(string titulo)
    {
        // Children are searched first, so a child wins over a top-level item with the same title,
        // and headers are skipped. ToList works on a snapshot of the menu.
        foreach (var grupo in Items.ToList())
            foreach (var hijo in grupo.Hijos)
                if (hijo.Titulo == titulo && !hijo.EsEncabezado) return hijo;

        foreach (var item in Items.ToList())
        {
            if (item.Titulo != titulo) continue;
            // A matching group resolves to its first child. A group with no children is skipped
            // and the search goes on.
            if (!item.EsGrupo) return item;
            if (item.Hijos.Count > 0) return item.Hijos[0];
        }
        return null;
    }

    private void Navegar(NavItem destino)
    {
        // The flag is true only while the selection changes, and the finally block resets it even
        // if the change throws.
        _navegandoPorEnlace = true;
        try
        {
            // The target's parent group is passed to Plegar with true before selecting the target.
            if (destino.Padre is not null) Plegar(destino.Padre, true);
            SelectedItem = destino;
        }
        finally
        {
            _navegandoPorEnlace = false;
        }
    }

    /// <summary>
    /// Anota el paso en el historial: ir a Inicio lo vacía, volver a una
    /// página ya visitada recorta hasta ella, y se guardan a lo sumo 30.
    /// </summary>
    private void Recordar(NavItem? origen, NavItem destino)
    {
        _pilaAvanzar.Clear();
        if (destino.Titulo == "Inicio" && destino.Padre is null)
        {
            _pilaVolver.Clear();
            return;
        }
        // Going back to a page already in the stack trims it. For example, with back stack [C, B,
        // A] (top first) and destination B, both C and B are popped, leaving [A], and the origin
        // is not pushed.
        if (_pilaVolver.Contains(destino))
        {
            while (_pilaVolver.Count > 0 && !ReferenceEquals(_pilaVolver.Pop(), destino)) { }
            return;
        }
        // A null origin, or a move to the same page, records nothing.
        if (origen is null || ReferenceEquals(origen, destino)) return;
        _pilaVolver.Push(origen);
        // With 31 entries, Take(30) keeps the 30 newest from top to bottom. Reversing them lets
        // the oldest be pushed first, so the order stays the same and only the oldest entry is
        // dropped.
        if (_pilaVolver.Count > 30)
        {
            var conservar = _pilaVolver.Take(30).Reverse().ToList();
            _pilaVolver.Clear();
            foreach (var item in conservar) _pilaVolver.Push(item);
        }
    }

    public NavItem? Anterior => _pilaVolver.Count > 0 ? _pilaVolver.Peek() : null;

    private void ActualizarVolver()
    {
        // Stacks enumerate from the top, so the first item in each history list is the nearest
        // page.
        PuedeVolver = _pilaVolver.Count > 0;
        TextoVolver = PuedeVolver ? "Volver a " + _pilaVolver.Peek().Nombre : "";
        PuedeAvanzar = _pilaAvanzar.Count > 0;
        TextoAvanzar = PuedeAvanzar ? "Ir a " + _pilaAvanzar.Peek().Nombre : "";
        HayVariasAtras = _pilaVolver.Count > 1;
        HayVariasAdelante = _pilaAvanzar.Count > 1;

        HistorialAtras.Clear();
        foreach (var item in _pilaVolver) HistorialAtras.Add(item);
        HistorialAdelante.Clear();
        foreach (var item in _pilaAvanzar) HistorialAdelante.Add(item);
    }

    [RelayCommand]
    private void Volver()
    {
        if (_pilaVolver.Count == 0) return;
        // The current page moves to the forward stack before the back stack's top is opened.
        if (_ultimaConPagina is { } actual) _pilaAvanzar.Push(actual);
        Navegar(_pilaVolver.Pop());
        ActualizarVolver();
    }

    [RelayCommand]
    private void Avanzar()
    {
        if (_pilaAvanzar.Count == 0) return;
        if (_ultimaConPagina is { } actual) _pilaVolver.Push(actual);
        Navegar(_pilaAvanzar.Pop());
        ActualizarVolver();
    }

    [RelayCommand]
    private void VolverA(NavItem? destino)
    {
        // Jumps several steps back. For example, with current page D, back stack [C, B, A] and
        // target B, D and then C go onto the forward stack, giving [C, D], and [A] remains behind.
        if (destino is null || !_pilaVolver.Contains(destino)) return;
        if (_ultimaConPagina is { } actual) _pilaAvanzar.Push(actual);
        NavItem sacado;
        while (!ReferenceEquals(sacado = _pilaVolver.Pop(), destino))
            _pilaAvanzar.Push(sacado);
        Navegar(destino);
        ActualizarVolver();
    }

    [RelayCommand]
    private void AvanzarA(NavItem? destino)
    {
        // Mirrors VolverA: pages skipped on the forward stack are pushed onto the back stack in
        // order.
        if (destino is null || !_pilaAvanzar.Contains(destino)) return;
        if (_ultimaConPagina is { } actual) _pilaVolver.Push(actual);
        NavItem sacado;
        while (!ReferenceEquals(sacado = _pilaAvanzar.Pop(), destino))
            _pilaVolver.Push(sacado);
        Navegar(destino);
        ActualizarVolver();
    }

    /// <summary>
    /// Unlike Buscar, this matches group titles and headers as well.
    /// </summary>
    public bool TieneEntrada(string titulo) =>
        Items.Any(i => i.Titulo == titulo || i.Hijos.Any(h => h.Titulo == titulo));

    public void Detener()
    {
        // Disposing stops the timer. Setting it to null makes a second call to Detener skip it.
        _relojNube?.Dispose();
        _relojNube = null;
        DetenerCampana();
        DetenerSolicitudesWeb();
        // Removes the same delegate that was attached, so sync runs stop reaching this window.
        NubeService.AlSincronizar -= _alSincronizar;
    }
}
