using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    void Add(string titulo, string icono, string flag, Func<ViewModelBase> factory)
    {
        // Opción que el área oculta: no entra en el menú.
        if (Session.AreaOculta(titulo, _modulosDelMenu)) return;

        // La app de cilindros NO lleva POS, inventario, contabilidad, cobranza ni
        // otros pendientes (socios, comisiones, remonte, vendedores, PP): no se muestran.
        if (Session.EsAppCilindros) return;

        // El "permiso" de una opción es su bandera del rol (POS, Clientes…).
        // Lo que el rol no tiene, no sale en el menú.
        if (flag == "\0") return;
        if (Session.HasPerm(flag)) Items.Add(new(titulo, icono, factory));
    }

    /// <summary>In the cylinder app the window itself says "Gescom Cilindros",
    /// so nobody mistakes what plan they are paying.</summary>
    public string NombreApp => Session.EsAppCilindros ? "Gescom Cilindros" : "Gescom";

    void Plegar(NavItem seccion, bool abrir)
    {
        if (!seccion.TieneHijos) return;
        seccion.Expandido = abrir;
        // Children are inserted and removed as a block, so checking the first child tells whether
        // the whole submenu is on screen. Requires at least one child, which TieneHijos guards.
        bool mostrados = Items.Contains(seccion.Hijos[0]);

        if (abrir)
        {
            foreach (NavItem h in seccion.Hijos) h.Saliendo = false;
            if (mostrados) return;
            int i = Items.IndexOf(seccion) + 1;
            foreach (NavItem h in seccion.Hijos)
            {
                h.EntraAnimado = true;   // baja deslizándose, no de un golpe
                Items.Insert(i++, h);
            }
        }
        else if (mostrados)
        {
            // El padre siempre se pliega al instante (cero latencia). El submenú
            // se anima SIN quitárselo al panel: aquí solo se marca la salida y
            // se quitan los hijos cuando termina.
            foreach (NavItem h in seccion.Hijos) h.Saliendo = true;
            // Removal is deferred by DuracionSubmenu so the exit animation can play while the
            // children are still in Items; the parent's state flips at once.
            DispatcherTimer.RunOnce(() =>
            {
                // If the section was reopened before the timer fired, the children must stay,
                // because the reopen path only cleared Saliendo and did not insert them again.
                if (seccion.Expandido) return;   // se reabrió a medio camino
                foreach (NavItem h in seccion.Hijos) { Items.Remove(h); h.Saliendo = false; }
            }, DuracionSubmenu);
        }
    }

    public void AlternarSeccion(NavItem seccion)
    {
        if (!seccion.TieneHijos) return;
        // When a click on a section has just navigated, that same click must not also toggle it;
        // the flag is consumed once.
        if (_navegoEnEsteClic) { _navegoEnEsteClic = false; return; }
        Plegar(seccion, !seccion.Expandido);
    }

    void DespuesDeAbrir(NavItem value)
    {
        // La página que implementa IRefrescable se refresca CADA vez que se
        // abre: así al cambiar de sucursal las páginas ya abiertas (ventas,
        // consultas) nunca muestran datos de otra sucursal.
        if (CurrentPage is IRefrescable frescable) frescable.Refrescar();

        if (value?.ClaveInforme is not null && CurrentPage is InformesViewModel inf)
            inf.Seleccionar(value.ClaveInforme);

        if (CurrentPage is CilindrosViewModel cil &&
            value?.ClaveInforme is string clave && clave.StartsWith("cil:") &&
            int.TryParse(clave[4..], out int idx))
        {
            cil.Pestania = idx;
            cil.CargarDisenos();   // la pestaña puede ser de un cliente del diseñador
        }
        if (CurrentPage is UsuariosViewModel usu && value is not null)
            usu.ElegirPestania(value.Titulo);

        // Parameters always open locked, even when the page is reused.
        if (CurrentPage is ParametrosViewModel par) par.Bloquear(); // siempre arranca bloqueado
        CampanaAbierta = false;
        RefrescarCampana();
    }

    /// <summary>
    /// Menu title of the works module: "Obras" when it is active, otherwise "Obras y geocercas".
    /// Only the label changes; the module and its folder stay.
    /// </summary>
    public static string TituloObras() => Session.ObrasActivo() ? "Obras" : "Obras y geocercas";

    /// <summary>
    /// Si está encendido, las pantallas de solo consulta se arman en segundo plano.
    /// Por defecto está apagado.
    /// </summary>
    public static bool PaginasEnSegundoPlano { get; set; }

    // Lo que dijo por última vez el armado de páginas en segundo plano (nulo si no
    // falló).
    public static string? UltimoErrorSegundoPlano { get; set; }

    /// <summary>
    /// ¿Qué pantalla abre cada vez? Las de SOLO CONSULTAN (reportes) pueden abrirse en
    /// segundo plano sin riesgo: una consulta no escribe ni asienta nada. Las de
    /// REGISTRAR (cobrar, capturar, guardar…) NO.
    /// Por nombre de clase, para no llenar ViewModels de atributos solo por esto.
    /// </summary>
    static bool EsSoloConsulta(ViewModelBase? p)
    {
        // A null page gives an empty name, which matches no prefix, so it is treated as a screen
        // that writes.
        string c = p?.GetType().Name ?? "";
        return c.StartsWith("Reporte", StringComparison.Ordinal)          // incluye ReportesViewModel
            || c.StartsWith("Consulta", StringComparison.Ordinal)
            || c.StartsWith("Resumen", StringComparison.Ordinal)
            || c == nameof(InformesViewModel);                            // el catálogo de informes
    }

    /// <summary>
    /// Arma una opción en SEGUNDO PLANO y la muestra si sigue elegida. Si el armado
    /// falla, se registra y se intenta el armado normal: así siempre hay página.
    /// </summary>
    async Task ArmarEnSegundoPlano(NavItem item)
    {
        ViewModelBase? nueva = null;
        try { nueva = await Task.Run(item.CrearPagina); }
        catch (Exception ex)
        {
            Bitacora.Escribir("Pantalla en segundo plano: " + item.Titulo, ex);
            UltimoErrorSegundoPlano = $"{item.Titulo}: {ex.GetType().Name}: {ex.Message}";
        }
        // A background build may return null without throwing; if the item still holds a live page
        // that page is reused, otherwise one retry runs on the calling thread so the option always
        // ends with a page.
        if (nueva is null && !item.PaginaViva)     // sin pantalla no se puede abrir
        {
            try { nueva = item.CrearPagina(); }
            catch (Exception ex) { Bitacora.Escribir("Pantalla: " + item.Titulo, ex); }
        }
        if (nueva is not null) item.PonerPagina(nueva);
        // The build is awaited, so the user may have picked another option meanwhile; only the
        // still-selected item takes over CurrentPage, but the built page is kept on its item
        // either way.
        if (!ReferenceEquals(SelectedItem, item)) return;   // ya se eligió otra opción
        CurrentPage = item.Page;
        DespuesDeAbrir(item);
    }

    /// <summary>
    /// La poda de memoria de las pantallas de consulta: fuera de las últimas cinco
    /// abiertas y de las pilas de volver/avanzar, una pantalla de consulta suelta
    /// su página en vez de quedarse viva para siempre.
    /// </summary>
    void SoltarPaginasQueSobran(NavItem? actual)
    {
        if (actual is null || actual.EsGrupo) return;
        _recientes.Remove(actual);
        _recientes.AddFirst(actual);
        while (_recientes.Count > 5) _recientes.RemoveLast();
        // Pages in the five most recent items and in the back and forward stacks are never
        // released, so going back or forward never loses their state; only read-only screens
        // outside that set release theirs.
        var a_salvo = new HashSet<NavItem>(_recientes);
        foreach (NavItem i in _pilaVolver) a_salvo.Add(i);
        foreach (NavItem i in _pilaAvanzar) a_salvo.Add(i);
        foreach (NavItem seccion in Items)
            foreach (NavItem i in seccion.Hijos.Prepend(seccion))
                if (!a_salvo.Contains(i) && i.PaginaViva && EsSoloConsulta(i.Page))
                    i.SoltarPagina();
    }

    public bool SinAtajos => Atajos.Count == 0;

    string ClaveAtajos => "atajos:" + Session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Colores PERSONALES de cada botón, guardados APARTE y por usuario.
    /// </summary>
    string ClaveColoresAtajos => "atajos_color:" + Session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Ruta → "#RRGGBB" (vacío si el usuario no le ha puesto color).</summary>
    Dictionary<string, string> LeerColoresAtajos()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string par in (Prefs.GetTexto(ClaveColoresAtajos) ?? "")
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // LastIndexOf is used so a route containing '=' still splits at the final '=', before
            // the colour. A line with no '=' or starting with '=' is skipped.
            int igual = par.LastIndexOf('=');
            if (igual > 0) d[par[..igual]] = par[(igual + 1)..];
        }
        return d;
    }

    /// <summary>Color del BOTÓN: el que le puso el usuario, o el de rotación si no.</summary>
    public string ColorAtajo(NavItem item)
    {
        // Only values starting with '#' count as a user colour; anything else falls back to
        // rotation.
        if (LeerColoresAtajos().TryGetValue(item.Ruta, out string? hex) && hex.StartsWith('#'))
            return hex;
        // An item not in the row gets index -1, clamped to 0, so it takes the first rotation
        // colour. Example: 7 buttons and 5 colours put the sixth button (index 5) on colour 0.
        int i = Math.Max(0, Atajos.IndexOf(item));
        return ColoresAtajo[i % ColoresAtajo.Length];
    }

    /// <summary>Fija SOLO el color del botón (no cambia ni su prioridad ni su orden).</summary>
    public void FijarColorAtajo(NavItem item, string hex)
    {
        var colores = LeerColoresAtajos();
        colores[item.Ruta] = hex;
        Prefs.SetTexto(ClaveColoresAtajos, string.Join("\n", colores.Select(kv => kv.Key + "=" + kv.Value)));
    }

    /// <summary>
    /// Lo manda a una posición exacta de la fila. 0 = hasta la izquierda; el resto le
    /// sigue, empujado.
    /// </summary>
    public void MoverAtajoA(NavItem item, int nuevo)
    {
        int actual = Atajos.IndexOf(item);
        if (actual < 0) return;
        // Out-of-range targets are clamped to the ends. Requires the item to be in the row, which
        // the check above ensures, so Count - 1 is at least 0.
        nuevo = Math.Clamp(nuevo, 0, Atajos.Count - 1);
        if (nuevo == actual) return;
        Atajos.Move(actual, nuevo);
        GuardarAtajos();
    }

    /// <summary>Todas las pantallas navegables (padres y hijos), en orden de menú.</summary>
    IEnumerable<NavItem> Navegables()
    {
        foreach (NavItem it in Items)
        {
            if (it.EsHijo) continue;              // los hijos ya salen con su padre
            if (!it.EsGrupo) yield return it;
            foreach (NavItem h in it.Hijos)
                if (!h.EsEncabezado) yield return h;
        }
    }

    NavItem? PorRuta(string ruta)
        => Navegables().FirstOrDefault(n => string.Equals(n.Ruta, ruta, StringComparison.Ordinal));

    void CargarAtajos()
    {
        Atajos.Clear();
        string guardado = Prefs.GetTexto(ClaveAtajos) ?? "";
        foreach (string ruta in guardado.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            NavItem? hallado = PorRuta(ruta);
            // Unknown routes and duplicates in the stored text are skipped, which keeps a shortcut
            // list saved under another role or plan from breaking the load.
            if (hallado is not null && !Atajos.Contains(hallado)) Atajos.Add(hallado);
        }
        OnPropertyChanged(nameof(SinAtajos));
    }

    /// <summary>
    /// Guarda la barra SIN tocar los botones que no están hoy en pantallas:
    /// quitar un botón es "no va en ESTA", no "bórrame de todas".
    /// </summary>
    void GuardarAtajos()
    {
        string guardado = Prefs.GetTexto(ClaveAtajos) ?? "";
        var previa = guardado.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var visibles = new HashSet<string>(Navegables().Select(n => n.Ruta), StringComparer.Ordinal);
        // Saved routes that are not navigable in this menu are kept after the visible row, so a
        // shortcut hidden by the current role or plan comes back when it reappears. Distinct drops
        // routes that appear both in the row and in that kept tail.
        IEnumerable<string> conservar = previa.Where(g => !visibles.Contains(g));
        IEnumerable<string> fila = Atajos.Select(a => a.Ruta);
        Prefs.SetTexto(ClaveAtajos, string.Join("\n", fila.Concat(conservar).Distinct(StringComparer.Ordinal)));
        OnPropertyChanged(nameof(SinAtajos));
    }

    /// <summary>
    /// Pone un botón EN UNA POSICIÓN de la fila (-1 = al final). Si ya estaba, se mueve
    /// en lugar de duplicarse.
    /// </summary>
    public void PonerAtajo(NavItem? item, int indice = -1)
    {
        if (item is null || item.EsGrupo) return;
        int actual = Atajos.IndexOf(item);
        int destino = indice < 0 || indice > Atajos.Count ? Atajos.Count : indice;
        if (actual >= 0)      // ya estaba: se mueve, no se duplica
        {
            // Move takes the final index after the item is removed, so a target to the right
            // shifts down by one. Example: row of 4, item at 1 dropped at 3 ends at index 2.
            if (destino > actual) destino--;   // al quitarse él, lo demás se corre
            if (destino == actual) return;
            Atajos.Move(actual, destino);
        }
        else Atajos.Insert(Math.Min(destino, Atajos.Count), item);
        GuardarAtajos();
    }

    public void PonerAtajoPorRuta(string ruta, int indice = -1)
    {
        NavItem? it = PorRuta(ruta);
        if (it is not null) PonerAtajo(it, indice);
    }

    public void QuitarAtajoPorRuta(string ruta)
    {
        NavItem? it = PorRuta(ruta);
        if (it is not null) QuitarAtajo(it);
    }

    [RelayCommand]
    public void QuitarAtajo(NavItem item)
    {
        if (item is null) return;
        if (!Atajos.Remove(item)) return;
        GuardarAtajos();
    }

    [RelayCommand]
    private void AbrirAtajo(NavItem item)
    {
        if (item is null) return;
        // Despliega la sección del botón para que su opción quede a la vista.
        if (item.Padre is not null) Plegar(item.Padre, true);
        // The flag is set only while SelectedItem changes, so the selection handler can tell an
        // opening from a shortcut apart from a normal menu click.
        _abrirDiferido = true;
        SelectedItem = item;
        _abrirDiferido = false;
    }

    /// <summary>Resalta el botón cuya pantalla está abierta (como en el menú).</summary>
    void MarcarAtajoActual(NavItem actual)
    {
        foreach (NavItem a in Atajos) a.EsActual = ReferenceEquals(a, actual);
        foreach (NavItem a in Barra) a.EsActual = ReferenceEquals(a, actual);
    }

    public bool HayBarra => Barra.Count > 0;

    string ClaveBarra => "barra:" + Session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    void CargarBarra()
    {
        Barra.Clear();
        foreach (string ruta in (Prefs.GetTexto(ClaveBarra) ?? "")
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            NavItem? hallado = PorRuta(ruta);
            if (hallado is not null && !Barra.Contains(hallado)) Barra.Add(hallado);
        }
        OnPropertyChanged(nameof(HayBarra));
    }

    void GuardarBarra()
    {
        string guardado = Prefs.GetTexto(ClaveBarra) ?? "";
        var previa = guardado.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var visibles = new HashSet<string>(Navegables().Select(n => n.Ruta), StringComparer.Ordinal);
        // Routes not visible now are kept so that removing a bar button only affects screens in
        // this menu.
        IEnumerable<string> conservar = previa.Where(g => !visibles.Contains(g));
        IEnumerable<string> fila = Barra.Select(a => a.Ruta);
        Prefs.SetTexto(ClaveBarra, string.Join("\n", fila.Concat(conservar).Distinct(StringComparer.Ordinal)));
        OnPropertyChanged(nameof(HayBarra));
    }

    public void PonerEnBarra(NavItem? item, int indice = -1)
    {
        if (item is null || item.EsGrupo) return;
        int actual = Barra.IndexOf(item);
        int destino = indice < 0 || indice > Barra.Count ? Barra.Count : indice;
        if (actual >= 0)
        {
            // Same index correction as in PonerAtajo: after removal everything to the right shifts
            // left by one.
            if (destino > actual) destino--;
            if (destino == actual) return;
            Barra.Move(actual, destino);
        }
        else Barra.Insert(Math.Min(destino, Barra.Count), item);
        GuardarBarra();
    }

    public void PonerEnBarraPorRuta(string ruta, int indice = -1)
    {
        NavItem? it = PorRuta(ruta);
        if (it is not null) PonerEnBarra(it, indice);
    }

    public void QuitarDeBarraPorRuta(string ruta)
    {
        NavItem? it = PorRuta(ruta);
        if (it is not null) QuitarDeBarra(it);
    }

    [RelayCommand]
    public void QuitarDeBarra(NavItem item)
    {
        if (item is null) return;
        if (!Barra.Remove(item)) return;
        GuardarBarra();
    }

    /// <summary>Hay novedades de módulos: la franja arriba del menú avisa.</summary>
    public bool HayAvisoModulos => AvisoModulos.Length > 0;

    /// <summary>
    /// Revisa si el servicio de solicitudes web cambió de estado; si sí, rearma el
    /// menú. Después refresca el contador de solicitudes.
    /// </summary>
    async Task RevisarSolicitudesWeb()
    {
        if (Plataforma.EsTelefono) return;
        // The menu is rebuilt only when the enabled state changed, and it is posted to the UI
        // thread because this method may continue on another thread.
        if (await SolicitudesWebService.RevisarHabilitado())
            Dispatcher.UIThread.Post(RearmarMenu);
        await RefrescarSolicitudesWebAsync();
    }

    /// <summary>
    /// Pregunta si tu plan cambio y refresca el menu sin cerrar sesion. Solo arma
    /// el menu si de verdad hubo cambio.
    /// </summary>
    async Task RevisarModulos()
    {
        if (!await Licencia.RevisarModulos()) return;
        Dispatcher.UIThread.Post(RearmarMenu);
    }

    /// <summary>
    /// Rearma el menú en caliente y vuelve la pantalla visible a la misma opción:
    /// al activar/desactivar una función extra a mitad de la jornada se actualiza el catálogo
    /// sin cerrar la sesión. Las páginas ya creadas conservan su estado y se entregan; solo se
    /// arman las opciones NUEVAS. Si la opción en pantalla ya no está en el menú, se cae a la
    /// primera con aviso.
    /// </summary>
    public void RearmarMenuAhora() => RearmarMenu();

    void RearmarMenu() => RearmarMenu(null);

    void RearmarMenu(string? aviso)
    {
        try
        {
            // Old items are keyed by route before the rebuild so that pages already created can be
            // handed to the new items with the same route.
            var anteriores = Navegables().ToDictionary(n => n.Ruta, n => n, StringComparer.Ordinal);
            string ruta = SelectedItem?.Ruta ?? "";

            // The back and forward stacks hold items from the old menu; they are cleared before
            // ArmarMenu builds the new items.
            _restaurandoSeleccion = true;   // que el cambio de selección no re-entre al mismo rearme
            _pilaVolver.Clear();
            _pilaAvanzar.Clear();
            ActualizarVolver();
            ArmarMenu();
            _restaurandoSeleccion = false;

            foreach (NavItem nuevo in Navegables())
                if (anteriores.TryGetValue(nuevo.Ruta, out NavItem? viejo) && viejo.PaginaViva) nuevo.Heredar(viejo);

            NavItem? hallado = PorRuta(ruta);
            if (hallado is not null)
            {
                if (hallado.Padre is not null) Plegar(hallado.Padre, true);
                SelectedItem = hallado;          // vuelve a donde estaba: la página heredada
                AvisoModulos = aviso ?? "Tu plan cambió: el menú se actualizó.";
            }
            else
            {
                // If the shown option is no longer in the menu, the first item is selected, or
                // null when the menu is empty.
                SelectedItem = Items.FirstOrDefault();
                AvisoModulos = Plataforma.EsTelefono
                    ? "Esta función ya no está activa para tu empresa. La administra tu administrador."
                    : "Tu plan cambió y esta función ya no está incluida. Escríbenos si la necesitas.";
            }
        }
        catch (Exception ex) { Bitacora.Escribir("RearmarMenu", ex); }
    }

    [RelayCommand] private void CerrarSesion() => _onLogout();

    public bool HaySolicitudesWeb => SolicitudesWebPendientes + SolicitudesWebMensajes > 0;

    public string TextoSolicitudesWeb
    {
        get
        {
            // Pending quote requests take priority; the message count is shown only when there are
            // none.
            if (SolicitudesWebPendientes > 0)
                return SolicitudesWebPendientes == 1
                    ? "1 solicitud web"
                    : SolicitudesWebPendientes + " solicitudes web";

            return SolicitudesWebMensajes == 1
                ? "1 mensaje web"
                : SolicitudesWebMensajes + " mensajes web";
        }
    }

    public string AyudaSolicitudesWeb =>
        "Solicitudes de cotización del sitio por atender: " + SolicitudesWebPendientes +
        ". Mensajes sin leer: " + SolicitudesWebMensajes + ".";

    void AvisarSolicitudesWeb()
    {
        OnPropertyChanged(nameof(HaySolicitudesWeb));
        OnPropertyChanged(nameof(TextoSolicitudesWeb));
        OnPropertyChanged(nameof(AyudaSolicitudesWeb));
        OnPropertyChanged(nameof(BarraSuperiorVisible));
    }

    void IniciarSolicitudesWeb()
    {
        // Phones never poll and a second call does not create a second timer.
        if (Plataforma.EsTelefono || _relojSolicitudesWeb is not null) return;

        // First count after 8 seconds, then every 2 minutes. Timer callbacks run on pool threads,
        // so the counts are posted back to the UI thread.
        _relojSolicitudesWeb = new System.Threading.Timer(_ =>
        {
            _ = RefrescarSolicitudesWebAsync();
        }, null, TimeSpan.FromSeconds(8), TimeSpan.FromMinutes(2));
    }

    void DetenerSolicitudesWeb()
    {
        _relojSolicitudesWeb?.Dispose();
        _relojSolicitudesWeb = null;
    }

    public async Task RefrescarSolicitudesWebAsync()
    {
        try
        {
            // When the service is disabled the counts are reset to zero so no old badge stays
            // visible.
            if (!SolicitudesWebService.Habilitado)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    SolicitudesWebPendientes = 0;
                    SolicitudesWebMensajes = 0;
                });
                return;
            }

            var (doc, _) = await SolicitudesWebService.Llamar("contador");
            // A failed call leaves the previous counts in place rather than resetting them.
            if (doc is null) return;

            int pendientes = (int)SolicitudesWebService.Num(doc.Value, "pendientes");
            int mensajes = (int)SolicitudesWebService.Num(doc.Value, "mensajes");

            Dispatcher.UIThread.Post(() =>
            {
                SolicitudesWebPendientes = pendientes;
                SolicitudesWebMensajes = mensajes;
            });
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Solicitudes web: contador", ex);
        }
    }

    [RelayCommand]
    private void AbrirSolicitudesWeb()
        => IrA("Solicitudes de cotización Web");
}
