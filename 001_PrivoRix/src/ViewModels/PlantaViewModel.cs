/*
 * Runs the plant board: it loads the open orders with Cargar, shows them as stage columns or
 * production-line lanes, and turns drags, scans and detail-sheet buttons into service calls.
 * Nearly every action calls a service, then reloads the board with Cargar even when the call
 * fails, then reports through Aviso. Several modals share state between opening and confirming:
 * _moviendo holds a pending drag, and _tarjeta holds the card for the Empezar or Terminar modal.
 * The open-modal flags and Arrastrando feed PuedeRefrescarSolo, so the automatic refresh waits
 * while any of them is set.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.FabricaService;
using static PrivoRix.Services.SubcontratosService;

namespace PrivoRix.ViewModels;

/// <summary>
/// El tablero de la planta: las órdenes en curso, por etapa o por línea. Las tarjetas se
/// arrastran de una columna a otra para avanzarlas de etapa; la ficha de la tarjeta muestra
/// quién trabaja y el avance de cada etapa.
/// Se refresca solo mientras no hay nada abierto ni arrastrándose.
/// </summary>
public partial class PlantaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Navigation callback that receives a screen name. When it is null, IrAConfigurar does
    /// nothing.
    /// </summary>
    private readonly System.Action<string>? _irA;

    /// <summary>
    /// True only when no modal is open, no send or receive form is open and no card is being
    /// dragged. A single open dialog or drag holds back every automatic refresh.
    /// </summary>
    public bool PuedeRefrescarSolo => !EmpezarAbierto && !TerminarAbierto && !FichaAbierta && !MoverAbierto
                                      && !Arrastrando && !InstruccionAbierta && !Envio.Abierto;
    /// <summary>
    /// Set from outside while a card is dragged. In the code shown it is only read by
    /// PuedeRefrescarSolo.
    /// </summary>
    public bool Arrastrando { get; set; }
    public void Refrescar() => Cargar();
    /// <summary>
    /// The tables this board depends on, exposed through the live-update interface.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "produccion_ordenes", "fabrica_avance", "fabrica_tiempos", "fabrica_etapas", "fabrica_operarios", "fabrica_subcontratos"
    };

    /// <summary>
    /// The send form's save callback is wired before the first load, so a save can reload the board
    /// from the start.
    /// </summary>
    public PlantaViewModel(System.Action<string>? irA = null)
    {
        _irA = irA;
        Envio.AlGuardar = aviso =>
        {
            Cargar();                  // al guardar el envío o la recepción, el tablero se recarga
            Aviso(aviso, false);
        };
        Cargar();
    }

    /// <summary>
    /// Filter keys are plain strings and start at "hoy". Any change to the value, including the one
    /// made by AbrirEscaneada, reloads the board through OnFiltroChanged.
    /// </summary>
    [ObservableProperty] private string _filtro = "hoy";    // las que importan en el día
    partial void OnFiltroChanged(string value) => Cargar();
    /// <summary>
    /// A null argument is ignored. Choosing the value already set raises no change, so it does not
    /// reload.
    /// </summary>
    [RelayCommand] private void Elegir(string? f) { if (f != null) Filtro = f; }
    /// <summary>
    /// Empty text means every line has orders; HayLineasSinOrdenes hides the notice in that case.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayLineasSinOrdenes))] private string _lineasSinOrdenes = "";

    /// <summary>Novedades: solo lo último, y el brillo dura 6 segundos.</summary>
    private readonly Novedades<long> _novedades = new() { SoloLoUltimo = true, DuraBrillo = System.TimeSpan.FromSeconds(6) };

    public ObservableCollection<ColumnaPlantaRow> Columnas { get; } = new();
    public ObservableCollection<CarrilPlantaRow> Carriles { get; } = new();
    public bool HayLineasSinOrdenes => !string.IsNullOrEmpty(LineasSinOrdenes);

    /// <summary>El tablero tiene dos miradas: "lineas" —un carril por línea de producción—
    ///  o "etapas" —una columna por etapa, por donde pasan todas las órdenes—.
    ///  En una empresa sin industria manda la etapa. Recordada en Prefs.</summary>
    public const string PrefVista = "planta_vista";
    /// <summary>
    /// Starts from the stored preference. A change updates the four derived view flags and is
    /// written back in OnVistaChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PorLinea), nameof(PorEtapa),
        nameof(MostrarPorEtapa), nameof(MostrarPorLinea))]
    private string _vista = LeerVista();
    partial void OnVistaChanged(string value)
    {
        // If saving the preference fails, the error is swallowed and the new view stays in memory
        // only.
        try { Prefs.SetTexto(PrefVista, value); }
        catch { }
    }
    /// <summary>No hay etapas: el tablero no muestra columnas ni carriles.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MostrarPorEtapa), nameof(MostrarPorLinea))]
    private bool _sinEtapas;
    [ObservableProperty] private bool _sinOperarios;
    /// <summary>
    /// Lane view needs both the "lineas" value and the industry feature. For example, with Vista
    /// "lineas" and ConIndustria false, PorLinea is false and the stage columns show.
    /// </summary>
    public bool PorLinea => Vista == "lineas" && ConIndustria;
    public bool PorEtapa => !PorLinea;
    /// <summary>
    /// SinEtapas hides both layouts, whichever view is chosen.
    /// </summary>
    public bool MostrarPorEtapa => PorEtapa && !SinEtapas;
    public bool MostrarPorLinea => PorLinea && !SinEtapas;
    private static string LeerVista()
    {
        // An empty stored value or a read error falls back to "lineas". Any other non-empty value
        // is returned as stored and acts as the stage view.
        try { var v = Prefs.GetTexto(PrefVista, ""); return v is { Length: > 0 } ? v : "lineas"; }
        catch { return "lineas"; }
    }
    /// <summary>
    /// Only "etapas" selects the stage view; null or any other argument selects "lineas".
    /// </summary>
    [RelayCommand] private void ElegirVista(string? v) => Vista = v == "etapas" ? "etapas" : "lineas";

    /// <summary>Si la empresa tiene la industria activa: habilita la vista por línea y el
    ///  filtro por perfil.</summary>
    public bool ConIndustria { get; } = Session.IndustriaActiva();
    public bool PuedeConfigurar => Session.HasPerm("fab_config");
    /// <summary>
    /// The detail sheet is wider when the industry feature adds its profile, operator and Gantt
    /// sections.
    /// </summary>
    public double AnchoFicha => ConIndustria ? 820 : 660;
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// Sets the status line; the second argument marks it as an error.
    /// </summary>
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }
    /// <summary>
    /// The rubro names of the service's stage templates, taken once at construction.
    /// </summary>
    public IReadOnlyList<string> Plantillas { get; } =
        Services.FabricaService.Plantillas.Select(p => p.Rubro).ToList();
    [RelayCommand]
    private void UsarPlantilla(string? rubro)
    {
        if (rubro == null) return;
        // The permission check comes before anything is applied, so an unauthorised click changes
        // no stages.
        if (!PuedeConfigurar) { Aviso("Configurar las etapas pide el permiso «Configurar etapas y operarios».", true); return; }
        // The returned count is the number of stages added, and it is shown in the message.
        var n = Services.FabricaService.AplicarPlantilla(rubro);
        Cargar();
        Aviso($"Etapas de «{rubro}» listas ({n} agregadas). Puedes cambiarlas en Configurar fábrica.", false);
    }
    [RelayCommand] private void IrAConfigurar() => _irA?.Invoke("Configurar fábrica");

    public List<ComboItem> PerfilesFiltro { get; private set; } = new();
    [ObservableProperty] private ComboItem? _perfilFiltroSel;
    /// <summary>
    /// Set while PerfilFiltroSel is changed in code, so that change does not trigger its own
    /// reload.
    /// </summary>
    private bool _cargandoFiltro;
    /// <summary>
    /// A reload runs only for user selections; programmatic resets during _cargandoFiltro are
    /// skipped.
    /// </summary>
    partial void OnPerfilFiltroSelChanged(ComboItem? value) { if (!_cargandoFiltro) Cargar(); }
    // El filtro por proceso solo se ve cuando hay más de uno (con un solo camino no sirve).
    public bool HayFiltroPerfil => ConIndustria && PerfilesFiltro.Count > 1;
    [ObservableProperty] private bool _moverAbierto;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MoverBotonTexto))] private bool _moverPuedeSaltar;
    [ObservableProperty] private string _moverTitulo = "";
    [ObservableProperty] private string _moverTexto = "";

    /// <summary>
    /// The board's full stage list, used by CaminoDe when an order's own path resolves to nothing.
    /// </summary>
    private List<Etapa> _etapas = new();
    // Los operarios de la última vez que se empezó algo — vienen marcados de entrada. No persiste.
    private static readonly HashSet<long> UltimosElegidos = new();

    /// <summary>
    /// Filled by SoltarEn when a move needs confirmation, then read and cleared by CancelarMover,
    /// MoverTerminando and MoverSaltando.
    /// </summary>
    private (TarjetaPlantaRow t, ColumnaPlantaRow destino)? _moviendo;  // el movimiento que espera confirmación
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private TarjetaPlantaRow? _fichaTarjeta;
    /// <summary>
    /// Changing the detail raises change notifications for all the sheet texts derived from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FichaTitulo), nameof(FichaCuando), nameof(FichaProductos), nameof(FichaObs), nameof(FichaHayObs))]
    private DetalleOrden? _fichaDetalle;

    public ObservableCollection<EtapaFichaRow> FichaEtapas { get; } = new();
    public ObservableCollection<EventoOrdenRow> FichaHistorial { get; } = new();
    [ObservableProperty] private int _fichaPestania;
    [ObservableProperty] private string _fichaError = "";
    [ObservableProperty] private Controls.GanttOrdenDatos? _fichaGantt;
    [ObservableProperty] private ComboItem? _fichaPerfilSel;
    public List<ComboItem> FichaPerfiles { get; private set; } = new();
    [ObservableProperty] private string _fichaPerfilInfo = "";
    /// <summary>
    /// Id 0 stands for the signed-in user; MarcarTarea sends null for that entry.
    /// </summary>
    [ObservableProperty] private ComboItem? _quienMarca;            // a nombre de quién van los ítems
    public List<ComboItem> FichaOperarios { get; private set; } = new();
    [ObservableProperty] private string _escaneo = "";
    [ObservableProperty] private bool _instruccionAbierta;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InstruccionHayFoto))] private Avalonia.Media.Imaging.Bitmap? _instruccionFoto;
    [ObservableProperty] private string _instruccionTitulo = "";
    [ObservableProperty] private string _instruccionTexto = "";
    public EnvioSubcontratoForm Envio { get; } = new();
    /// <summary>Los operarios activos para elegir, con su foto y su costo por hora.</summary>
    public ObservableCollection<OperarioCheckRow> OperariosElegibles { get; } = new();
    [ObservableProperty] private bool _empezarAbierto;
    [ObservableProperty] private string _empezarTitulo = "";
    [ObservableProperty] private string _empezarError = "";
    /// <summary>
    /// Set when the Empezar or Terminar modal opens and read when it is confirmed, so both modals
    /// work on the same card field.
    /// </summary>
    private TarjetaPlantaRow? _tarjeta;            // la orden de la modal de Empezar o de Terminar
    public ObservableCollection<LineaTerminarRow> LineasTerminar { get; } = new();
    [ObservableProperty] private bool _terminarAbierto;
    [ObservableProperty] private string _terminarTitulo = "";
    [ObservableProperty] private string _terminarError = "";
    public string MoverBotonTexto => MoverPuedeSaltar ? "Se hicieron" : "Sí, volver";
    /// <summary>
    /// A null or zero stage maps to _etapas.Count, one past the last stage; an id not in the list
    /// gives -1.
    /// </summary>
    private int Indice(long? etapaId) { var id = etapaId ?? 0; return id > 0 ? _etapas.FindIndex(e => e.Id == id) : _etapas.Count; }

    /// <summary>El camino de esta orden: solo las etapas que le tocan, en orden. Si el perfil
    ///  no resuelve ninguna, son todas las etapas del tablero.</summary>
    private List<Etapa> CaminoDe(TarjetaPlantaRow t)
    {
        // Stages are keyed by Id here. A duplicate Id would make ToDictionary throw.
        var todas = Services.FabricaService.Etapas(true).ToDictionary(e => e.Id);
        // The path keeps the card's own order of stage ids and drops any id that has no matching
        // stage.
        var camino = t.T.Camino.Where(todas.ContainsKey).Select(i => todas[i]).ToList();
        return camino.Count > 0 ? camino : _etapas;
    }

    public void SoltarEn(TarjetaPlantaRow t, ColumnaPlantaRow destino)
    {
        var camino = CaminoDe(t);
        // Position in this order's path: no stage (null or 0) counts as past the end, and a stage
        // outside the path gives -1.
        int En(long? id) { var x = id ?? 0; return x > 0 ? camino.FindIndex(e => e.Id == x) : camino.Count; }
        var de = En(t.T.EtapaId);
        var hasta = En(destino.EtapaId);
        // A drop on a column outside the order's path is refused, and the message names the
        // profile when the order has one.
        if (hasta < 0) { Aviso($"La orden {t.Titulo} no pasa por «{destino.Nombre}» (no está en el camino de su perfil{(t.T.Perfil.Length > 0 ? " «" + t.T.Perfil + "»" : "")}).", true); return; }
        if (de == hasta) return;
        // Con un envío afuera, soltarla hacia adelante abre la recepción.
        if (t.Envio != null && hasta > de) { Recibir(t); return; }
        // One step forward needs no question and moves the card as finished. If the card's stage
        // is outside the path (de = -1), a drop on the first stage (hasta = 0) also counts as one
        // step.
        if (hasta == de + 1) { Mover(t, destino, false); return; }
        // Any other move waits for the user's answer in the Mover modal.
        _moviendo = (t, destino);
        if (hasta > de)
        {
            // Hacia adelante: lo que queda atrás se puede haber terminado o saltado.
            var atras = camino.Skip(de).Take(hasta - de).Select(e => e.Nombre).ToList();
            MoverTitulo = $"Pasar la orden {t.Titulo} a «{destino.Nombre}»";
            MoverTexto = $"Quedan atrás {atras.Count} etapas: {string.Join(", ", atras)}. ¿Se hicieron (terminadas) o la orden no pasa por ellas (saltadas)?";
            MoverPuedeSaltar = true;
        }
        else
        {
            // Hacia atrás: es retrabajo — se vuelve a trabajar y el reloj de ahora se detiene.
            MoverTitulo = $"Volver la orden {t.Titulo} a «{destino.Nombre}»";
            MoverTexto = $"La etapa «{destino.Nombre}» se vuelve a abrir para trabajarla otra vez"
                         + (t.HayTrabajando ? "; el reloj de quien trabaja ahora se detiene." : ".");
            MoverPuedeSaltar = false;
        }
        MoverAbierto = true;
    }
    private void Mover(TarjetaPlantaRow t, ColumnaPlantaRow destino, bool saltar)
    {
        // The path is recomputed because this runs later, from a confirm command, as well as
        // straight from SoltarEn.
        var camino = CaminoDe(t);
        int En(long? id) { var x = id ?? 0; return x > 0 ? camino.FindIndex(e => e.Id == x) : camino.Count; }
        // The direction is taken from the card's old stage. The list of stages left behind is only
        // added to the message for forward moves.
        bool avanza = En(destino.EtapaId) > En(t.T.EtapaId);
        var (atras, err) = MoverOrdenA(t.OrdenId, destino.EtapaId, saltar);
        // The board reloads even when the service returns an error.
        Cargar();
        Aviso(err ?? $"Orden {t.Titulo} → «{destino.Nombre}»"
              + (atras.Count > 0 && avanza ? $" ({string.Join(", ", atras)} {(saltar ? "saltada(s)" : "terminada(s)")})." : "."), err != null);
    }
    [RelayCommand] private void CancelarMover() { MoverAbierto = false; _moviendo = null; }
    [RelayCommand] private void MoverTerminando()
    {
        MoverAbierto = false;
        // The pattern captures the pending move only when one exists; the field is cleared
        // afterwards either way.
        if (_moviendo is var m and not null) Mover(m.Value.t, m.Value.destino, false);
        _moviendo = null;
    }
    [RelayCommand] private void MoverSaltando()
    {
        MoverAbierto = false;
        if (_moviendo is var m and not null) Mover(m.Value.t, m.Value.destino, true);
        _moviendo = null;
    }

    public string FichaTitulo => FichaDetalle == null ? "" : $"Orden N° {FichaDetalle.Numero} · {FichaDetalle.Cliente}";
    public string FichaCuando => FichaDetalle == null ? ""
        : $"Para el {FichaDetalle.Fecha:dd-MM-yyyy}"
          + (FichaDetalle.Hora.Length > 0 ? " a las " + FichaDetalle.Hora : "")
          + (FichaDetalle.Minutos > 0 ? " · tiempo trabajado " + Services.FabricaService.Duracion(FichaDetalle.Minutos) : "");
    public string FichaProductos => FichaDetalle == null ? ""
        : string.Join("\n", FichaDetalle.Lineas.Select(l => $"• {l.Producto}: {l.Cantidad.ToString("#,##0.###", InvComun.Cl)} {l.Unidad}"));
    public string FichaObs => FichaDetalle?.Observaciones ?? "";
    public bool FichaHayObs => FichaObs.Length > 0;

    public void AbrirFicha(TarjetaPlantaRow t)
    {
        FichaPestania = 0;
        FichaError = "";
        // The sheet opens only when PintarFicha returns true; the tab and error are reset first
        // either way.
        if (PintarFicha(t)) FichaAbierta = true;
    }
    /// <summary>
    /// Not raised automatically when FichaEtapas changes; PintarIndustria raises it after it draws.
    /// </summary>
    public bool FichaHayChecklist => FichaEtapas.Any(e => e.HayItems);

    /// <summary>Lo que la ficha suma con la industria activa: el perfil que sigue la orden,
    ///  a nombre de quién se marcan los ítems y el gantt de los tiempos y las tareas hechas.</summary>
    private void PintarIndustria(TarjetaPlantaRow t, DetalleOrden d, Dictionary<long, List<PerfilesFabricaService.ItemCheck>> check)
    {
        using (var cn = Db.Open())
        {
            var perfil = PerfilesFabricaService.DeOrden(cn, t.OrdenId);
            // El perfil que le darían sus productos: el del primero que tenga uno.
            string segunProductos;
            // A second connection, opened while the first is still open, is used only to find the
            // profile suggested by the products.
            using (var cn2 = Db.Open())
            {
                // Goes through the order's detail lines in id order. Because LINQ is lazy,
                // PerfilDeProducto is only called until the first line with a profile.
                var perfilProducto = Db.Query(cn2, "SELECT producto_id FROM produccion_ordenes_detalle WHERE orden_id = $o ORDER BY id", ("$o", t.OrdenId))
                    .Select(r => PerfilesFabricaService.PerfilDeProducto(cn2, Convert.ToInt64(r["producto_id"])))
                    .FirstOrDefault(x => x.HasValue);
                // Looks up that profile's name; with no match or a null name the label reads as
                // all stages.
                segunProductos = perfilProducto is { } pp
                    ? Db.Scalar<string>(cn2, "SELECT nombre FROM fabrica_perfiles WHERE id = $p", ("$p", pp)) ?? ""
                    : "";
            }
            // Entry 0, with Id 0, means "follow its products"; the named profiles come after it.
            FichaPerfiles = new List<ComboItem>
            {
                new ComboItem(0, segunProductos.Length > 0 ? "Según sus productos (" + segunProductos + ")" : "Según sus productos (todas las etapas)")
            };
            FichaPerfiles.AddRange(PerfilesFabricaService.Perfiles(cn, true).Select(x => new ComboItem(x.Id, x.Nombre)));
            OnPropertyChanged(nameof(FichaPerfiles));
            // A profile is preselected only when one was explicitly chosen for the order. If its
            // id is no longer listed, the selection falls back to entry 0.
            FichaPerfilSel = perfil.Elegido && perfil.PerfilId is { } pid
                ? FichaPerfiles.FirstOrDefault(x => x.Id == pid) ?? FichaPerfiles[0]
                : FichaPerfiles[0];
            // The order's stage names are listed when it has a profile. A note is added when its
            // products have different profiles.
            FichaPerfilInfo = (perfil.PerfilId == null
                                  ? "Sin perfil: pasa por todas las etapas activas."
                                  : "Camino: " + string.Join(" → ", d.Etapas.Select(e => e.Nombre)) + ".")
                              + (perfil.Mezcla ? " Ojo: sus productos tienen perfiles distintos; se sigue el del primero." : "");

            FichaOperarios = new List<ComboItem> { new ComboItem(0, "Yo (el usuario)") };
            FichaOperarios.AddRange(Services.FabricaService.Operarios(cn, true).Select(o => new ComboItem(o.Id, o.Nombre)));
            OnPropertyChanged(nameof(FichaOperarios));
            // The previous choice is kept if that operator is still listed. Otherwise the first
            // listed operator working on the order is chosen, and failing that the user.
            if (QuienMarca == null || FichaOperarios.All(o => o.Id != QuienMarca.Id))
                QuienMarca = FichaOperarios.FirstOrDefault(o => t.T.Trabajando.Any(w => w.OperarioId == o.Id)) ?? FichaOperarios[0];

            // Time records in start order; the LEFT JOIN gives an empty name for records with no
            // operator.
            var tiempos = Db.Query(cn, @"SELECT t.etapa_id, t.inicio, t.fin, IFNULL(op.nombre,'') AS op FROM fabrica_tiempos t
                                       LEFT JOIN fabrica_operarios op ON op.id = t.operario_id WHERE t.orden_id = $o ORDER BY t.inicio",
                                   ("$o", t.OrdenId));
            var creada = Db.Scalar<string>(cn, "SELECT created_at FROM produccion_ordenes WHERE id = $o", ("$o", t.OrdenId));
            // The chart starts at the order's creation time, or now when that value is missing.
            var desde = creada != null ? LeerFecha(creada) : DateTime.Now;
            // One Gantt row per stage of the order. It holds its time bars (an open bar runs until
            // now), its finished checklist items that have no subtasks and a timestamp, and its
            // state text.
            var filas = d.Etapas.Select(e => new Controls.GanttOrdenFila(e.Nombre, e.Color,
                tiempos.Where(r => Convert.ToInt64(r["etapa_id"]) == e.EtapaId)
                       .Select(r => (LeerFecha(r["inicio"]), r["fin"] == null ? DateTime.Now : LeerFecha(r["fin"]), Convert.ToString(r["op"]) ?? ""))
                       .ToList(),
                (check.TryGetValue(e.EtapaId, out var items) ? items : new List<PerfilesFabricaService.ItemCheck>())
                       .Where(i => !i.TieneSubtareas && i.Hecha && i.HechaEn.HasValue)
                       .Select(i => (i.HechaEn.Value, i.Nombre + (i.Quien.Length > 0 ? " · " + i.Quien : "")))
                       .ToList(),
                new EtapaFichaRow { E = e }.EstadoTxt)).ToList();
            FichaGantt = new Controls.GanttOrdenDatos(desde, DateTime.Now, filas);
            OnPropertyChanged(nameof(FichaHayChecklist));
        }
    }

    private void MarcarTarea(ChecklistItemRow r)
    {
        var t = FichaTarjeta; if (t == null) return;
        // A marker Id of 0 or no marker sends null, meaning the item is marked under the user.
        var err = PerfilesFabricaService.Marcar(t.OrdenId, r.I.TareaId, r.Hecha, QuienMarca is { Id: > 0 } q ? q.Id : null);
        FichaError = err ?? "";
        // The current tab is saved so it can be restored after the sheet is redrawn.
        var pestania = FichaPestania;
        // Queued on the UI thread, so the reload and redraw run after the current handler returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Cargar();
            // The refreshed card is looked up in Columnas only. If it is not found, the old card
            // object is redrawn.
            var fresca = Columnas.SelectMany(c => c.Tarjetas).FirstOrDefault(x => x.OrdenId == t.OrdenId) ?? t;
            PintarFicha(fresca);
            FichaPestania = pestania;
        });
    }

    [RelayCommand]
    private void AbrirEscaneada()
    {
        // Only digits are kept, so "OP-00125" gives 125. Empty input or a number too large for
        // long fails the parse.
        var digitos = new string((Escaneo ?? "").Where(char.IsDigit).ToArray());
        Escaneo = "";
        if (!long.TryParse(digitos, out var numero))
        { Aviso("Escanea el código de la hoja de la orden (o escribe su número).", true); return; }
        var t = FilasHoy().FirstOrDefault(t => t.T.Numero == numero);
        // When the order is not found and a status or profile filter is narrowing the board, both
        // are widened and the search runs again. The profile reset is done under _cargandoFiltro
        // so that only the Filtro change reloads.
        if (t == null && (Filtro != "todas" || PerfilFiltroSel is { Id: > 0 }))
        { _cargandoFiltro = true; PerfilFiltroSel = PerfilesFiltro.FirstOrDefault(); _cargandoFiltro = false;
          Filtro = "todas"; t = FilasHoy().FirstOrDefault(t => t.T.Numero == numero); }
        if (t == null) { Aviso($"La orden N° {numero} no está en la planta (ya se terminó, se anuló o no existe).", true); return; }
        AbrirFicha(t);
    }

    public bool InstruccionHayFoto => InstruccionFoto != null;
    public void VerInstruccion(ChecklistItemRow r)
    {
        var ins = PerfilesFabricaService.InstruccionDe(r.I.TareaId);
        InstruccionTitulo = r.Nombre;
        InstruccionTexto = ins.Texto.Length > 0 ? ins.Texto : "Sin instrucción escrita.";
        // Photo bytes are decoded into a bitmap. Empty bytes or a decode failure leave the
        // instruction without a photo.
        try { InstruccionFoto = ins.Foto is { Length: > 0 } f ? new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(f)) : null; }
        catch { InstruccionFoto = null; }
        InstruccionAbierta = true;
    }
    [RelayCommand] private void CerrarInstruccion() => InstruccionAbierta = false;
    [RelayCommand] private void CambiarPerfilFicha()
    {
        var t = FichaTarjeta; if (t == null) return;
        // Entry 0 or no selection sends null, which puts the order back on the path given by its
        // products.
        var err = PerfilesFabricaService.CambiarPerfilOrden(t.OrdenId, FichaPerfilSel?.Id is { } p && p > 0 ? p : null);
        // On error the sheet stays as it is and only shows the error.
        if (err != null) { FichaError = err; return; }
        Cargar();                              // las columnas cambian con el camino
        // The card is looked up again after the reload because its stage and path may have
        // changed.
        var fresca = Columnas.SelectMany(c => c.Tarjetas).FirstOrDefault(x => x.OrdenId == t.OrdenId) ?? t;
        PintarFicha(fresca);                   // y la ficha se redibuja con los ítems del camino nuevo
        FichaError = "";
        Aviso($"Orden {t.Titulo}: ahora sigue el camino «{FichaPerfilSel?.Nombre}».", false);
    }
    [RelayCommand] private void CerrarFicha() => FichaAbierta = false;
    public void AccionFicha(string accion)
    {
        var t = FichaTarjeta; if (t == null) return;
        // The sheet closes before the action runs. An unknown action string just closes it.
        FichaAbierta = false;
        switch (accion)
        {
            case "empezar": Empezar(t); break;
            case "pausar": Pausar(t); break;
            case "terminar": TerminarEtapa(t); break;
            case "saltar": TerminarEtapa(t, saltar: true); break;
            case "orden": TerminarOrden(t); break;
            case "enviar": Enviar(t); break;
            case "recibir": Recibir(t); break;
        }
    }

    /// <summary>Manda la orden a la etapa externa donde está (el costo real y quién la hace).</summary>
    public void Enviar(TarjetaPlantaRow t)
    {
        // Does nothing unless the card allows sending.
        if (!t.PuedeEnviar) return;
        Envio.AbrirEnvio(t.OrdenId, t.T.Numero, t.Cliente, t.EtapaId, t.EtapaNombre);
    }

    /// <summary>Recibe de vuelta lo enviado: abre la recepción del envío.</summary>
    public void Recibir(TarjetaPlantaRow t)
    {
        // Only a card with a shipment out opens the receipt form.
        if (t.Envio is { } s) Envio.AbrirRecepcion(s);
    }

    public void Empezar(TarjetaPlantaRow t)
    {
        // Set before the checks that can return early, so _tarjeta may point at a card whose modal
        // never opened.
        _tarjeta = t;
        OperariosElegibles.Clear();
        Dictionary<long, string> fotos;
        // Photos are loaded once for all operators, then matched by id for each operator.
        using (var cn = Db.Open())
            fotos = Services.PersonalPlanta.FotosDeOperarios(cn);
        foreach (var o in Services.FabricaService.Operarios(true))
            OperariosElegibles.Add(new OperarioCheckRow
            {
                Id = o.Id, Nombre = o.Nombre,
                Elegido = UltimosElegidos.Contains(o.Id),
                Foto = Services.PersonalPlanta.BitmapDe(o.Id, fotos.GetValueOrDefault(o.Id)),
                Detalle = o.CostoHora > 0 ? "$" + InvComun.N0(o.CostoHora) + " la hora" : "sin costo por hora",
            });
        if (OperariosElegibles.Count == 0)
        { Aviso("Primero agrega a los operarios (quién trabaja en la planta) en Configurar fábrica.", true); return; }
        // Ya trabajando: solo entran los que no están; si no queda nadie, simplemente ya está.
        foreach (var w in t.T.Trabajando)
        {
            // Operators already working on this stage are removed from the choices.
            var o = OperariosElegibles.FirstOrDefault(o => o.Id == w.OperarioId);
            if (o != null) OperariosElegibles.Remove(o);
        }
        if (OperariosElegibles.Count == 0)
        { Aviso("Todos los operarios activos ya están trabajando en esta etapa.", false); return; }
        // When someone is already working, the modal adds people, so no one is preticked. For
        // example, if A and B were chosen last time and A is working now, only B is listed, and B
        // is not ticked.
        foreach (var o in OperariosElegibles) if (t.HayTrabajando) o.Elegido = false;   // sumar: a elegir
        EmpezarTitulo = (t.HayTrabajando ? "Sumar a " : "Empezar ") + $"{t.EtapaNombre} · Orden {t.Titulo} · {t.Cliente}";
        EmpezarError = "";
        EmpezarAbierto = true;
    }
    [RelayCommand] private void CerrarEmpezar() => EmpezarAbierto = false;
    [RelayCommand]
    private void ConfirmarEmpezar()
    {
        if (_tarjeta == null) return;
        // At least one ticked operator is required before the service is called.
        var ids = OperariosElegibles.Where(o => o.Elegido).Select(o => o.Id).ToList();
        if (ids.Count == 0) { EmpezarError = "Marca quién trabaja en esta etapa."; return; }
        var (err, vacias) = Services.FabricaService.Empezar(_tarjeta.OrdenId, _tarjeta.EtapaId, ids);
        if (err != null) { EmpezarError = err; return; }
        // The remembered selection is replaced only after the service accepts the start.
        UltimosElegidos.Clear();
        foreach (var i in ids) UltimosElegidos.Add(i);
        EmpezarAbierto = false;
        Cargar();
        // Any extra messages returned by the service are appended after the main notice.
        Aviso($"{_tarjeta.EtapaNombre} de la orden {_tarjeta.Titulo} en curso."
              + (vacias.Count > 0 ? " " + string.Join(" ", vacias) : ""), false);
    }
    public void Pausar(TarjetaPlantaRow t)
    {
        // The board reloads and the message shows either the error or the pause.
        var err = Services.FabricaService.Pausar(t.OrdenId, t.EtapaId);
        Cargar();
        Aviso(err ?? $"Orden {t.Titulo}: {t.EtapaNombre} en pausa (el tiempo quedó registrado).", err != null);
    }
    public void TerminarEtapa(TarjetaPlantaRow t, bool saltar = false)
    {
        var err = Services.FabricaService.TerminarEtapa(t.OrdenId, t.EtapaId, saltar);
        Cargar();
        Aviso(err ?? $"Orden {t.Titulo}: {t.EtapaNombre} {(saltar ? "saltada" : "terminada")}.", err != null);
    }

    /// <summary>Terminar la orden: ingresa lo producido —puede diferir de lo pedido, y puede
    ///  ser menos por una falla— y sale lo que cada producto consume según su receta.</summary>
    public void TerminarOrden(TarjetaPlantaRow t)
    {
        // Terminar needs the production-orders permission, which is checked before the modal is
        // filled.
        if (!Session.HasPerm("prod_ordenes")) { Aviso("Terminar la orden pide el permiso «Órdenes de producción».", true); return; }
        _tarjeta = t;
        LineasTerminar.Clear();
        using (var cn = Db.Open())
            foreach (var r in Db.Query(cn, @"SELECT d.id, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, d.cantidad_pedida
                                               FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id
                                               LEFT JOIN unidades u ON u.id = p.unidad_id WHERE d.orden_id = $o ORDER BY d.id",
                                          ("$o", t.OrdenId)))
            {
                var pedida = Convert.ToDouble(r["cantidad_pedida"]);
                // The produced quantity starts filled in with the ordered one, so by default the
                // order finishes as requested.
                LineasTerminar.Add(new LineaTerminarRow { Id = Convert.ToInt64(r["id"]), Producto = Convert.ToString(r["nombre"])!,
                    Unidad = Convert.ToString(r["unidad"])!, Pedida = pedida, ProducidaTxt = pedida.ToString("0.###", InvComun.Cl) });
            }
        TerminarTitulo = $"Terminar la orden {t.Titulo} · {t.Cliente}";
        TerminarError = "";
        TerminarAbierto = true;
    }
    [RelayCommand] private void CerrarTerminar() => TerminarAbierto = false;
    [RelayCommand]
    private void ConfirmarTerminar()
    {
        if (_tarjeta == null) return;
        // Every line must pass its own check before anything is saved; the first bad line is named
        // in the error.
        var mala = LineasTerminar.FirstOrDefault(l => !l.Valida);
        if (mala != null) { TerminarError = $"Revisa la cantidad de {mala.Producto}: debe ser un número mayor o igual a 0."; return; }
        // Produced quantities are sent keyed by order-detail id.
        var (err, vacias) = Services.ProduccionService.Terminar(_tarjeta.OrdenId,
            LineasTerminar.ToDictionary(l => l.Id, l => l.Producida));
        if (err != null) { TerminarError = err; return; }
        TerminarAbierto = false;
        Cargar();
        Aviso($"Orden {_tarjeta.Titulo} TERMINADA: entró lo producido y salieron los insumos."
              + (vacias.Count > 0 ? " " + string.Join(" ", vacias) : ""), false);
    }

    /// <summary>Una fecha guardada como texto; si no se entiende, ahora.</summary>
    internal static DateTime LeerFecha(object v) =>
        DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
            ? f
            : DateTime.Now;
}
