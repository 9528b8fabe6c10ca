/*
 * Drives a desktop inbox of web quote requests: it asks a remote service for a filtered list,
 * shows it with state chips and row marks, and opens one request in a detail panel with its quote
 * draft, email thread and activity log. Every action goes through SolicitudesWebService.Llamar
 * with an action name and a parameter dictionary, and the JSON reply is repainted rather than
 * patched locally. Bulk and single actions share one confirmation dialog: Preguntar stores a
 * callback that AceptarConfirmar runs once. The flags _iniciando, _marcandoTodas and _pintando
 * mute change handlers while code sets values, so reloads, selection updates and the unsaved mark
 * fire only for user edits.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Levanta correos y cotizaciones desde la web y arma, aprueba y envía las cotizaciones sin
/// entrar al correo. El servidor es el único dueño del estado: acá solo se muestra, se le
/// pregunta y se avisa con claridad el resultado.
/// </summary>
public partial class SolicitudesWebViewModel : ViewModelBase
{
    public const string Titulo = "Solicitudes de cotización Web";

    // tema del estado del servidor → clase del chip
    public static TonoEstado TonoDe(string estado) => new(estado switch
    {
        "NUEVA" => "ambar",
        "COTIZADA" => "azul",
        "APROBADA" => "azul",
        "ACEPTADA" => "verde",
        "RECHAZADA" => "rojo",
        // llegó con una señal de spam: se guarda, pero se marca rojo para verla y decidir
        "REVISAR" => "rojo",
        _ => "gris",
    });

    // ── lista ───────────────────────────────────────────────────────────────

    // con «Todas» se ven todas menos las descartadas
    public List<ComboItemTexto> EstadosFiltro { get; } =
    [
        new ComboItemTexto("", "Todas (sin descartadas)"),
        new ComboItemTexto("abiertas", "Abiertas"),
        ..SolicitudesWebService.Estados.Select(e => new ComboItemTexto(e.Clave, e.Texto)),
    ];

    /// <summary>
    /// Values go to the server unchanged as the tipo parameter in Cargar; the first entry, the
    /// constructor's default, sends an empty string.
    /// </summary>
    public List<ComboItemTexto> Tipos { get; } =
    [
        new ComboItemTexto("", "Todas"),
        new ComboItemTexto("equipos", "Cotizar equipos"),
        new ComboItemTexto("licencia", "Licencia Gescom"),
    ];

    /// <summary>
    /// Sent as the cliente parameter in Cargar, with the same shape as Tipos: the empty first entry
    /// is the default selection.
    /// </summary>
    public List<ComboItemTexto> FiltrosCliente { get; } =
    [
        new ComboItemTexto("", "Nuevos y existentes"),
        new ComboItemTexto("nuevo", "Solo nuevos"),
        new ComboItemTexto("existente", "Ya son clientes"),
    ];

    /// <summary>
    /// One chip per server state except DESCARTADA, built in the constructor; PintarLista refreshes
    /// every chip's Cuenta and Activo after each load.
    /// </summary>
    public ObservableCollection<ChipEstadoWeb> Chips { get; } = [];

    /// <summary>
    /// Runs with _iniciando still true, because field initializers run before the constructor body,
    /// so assigning the three default selections does not start three loads; the flag is lowered
    /// afterwards and a single Cargar is started.
    /// </summary>
    public SolicitudesWebViewModel()
    {
        EstadoSel = EstadosFiltro[0];
        TipoSel = Tipos[0];
        ClienteSel = FiltrosCliente[0];
        // Chip keys come from the same SolicitudesWebService.Estados list that feeds
        // EstadosFiltro, which is what lets ElegirChip find a matching filter entry with First.
        foreach (var (clave, nombre) in SolicitudesWebService.Estados.Where(e => e.Clave != "DESCARTADA"))
        {
            var c = clave;
            Chips.Add(new ChipEstadoWeb
            {
                Clave = c,
                Nombre = nombre,
                Elegir = new RelayCommand(() => ElegirChip(c)),
            });
        }
        _iniciando = false;
        // Not awaited because a constructor cannot await; Cargar reports its own failures through
        // MensajeLista.
        _ = Cargar();
    }

    /// <summary>
    /// Mientras se arma la vista, los cambios de filtro no recargan la lista.
    /// </summary>
    private bool _iniciando = true;
    /// <summary>
    /// Used by the combo, date and checkbox handlers, which reload at once; typed fields go through
    /// RecargarAlTeclear instead.
    /// </summary>
    private void Recargar()
    {
        if (!_iniciando)
            _ = Cargar();
    }

    /// <summary>
    /// Created on the first typed change and reused for all later ones.
    /// </summary>
    private DispatcherTimer? _teclado;

    /// <summary>Los campos de escribir consultan solos al dar una pausa: no hace falta apretar «Aplicar».</summary>
    private void RecargarAlTeclear()
    {
        if (_iniciando)
            return;
        // Debounce: the timer is restarted on every keystroke, so only a 350 ms pause lets
        // AlTerminarDeTeclear run; typing three letters quickly produces one Cargar, not three.
        _teclado ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _teclado.Stop();
        // se desengancha antes de enganchar para no sumar el mismo manejador dos veces
        _teclado.Tick -= AlTerminarDeTeclear;
        _teclado.Tick += AlTerminarDeTeclear;
        _teclado.Start();
    }

    /// <summary>
    /// Stops the timer so each pause yields exactly one reload; a DispatcherTimer left running
    /// would tick again every 350 ms.
    /// </summary>
    private void AlTerminarDeTeclear(object? sender, EventArgs e)
    {
        _teclado?.Stop();
        _ = Cargar();
    }

    /// <summary>Marca el chip; pulsarlo de nuevo lo desmarca y vuelve a todas.</summary>
    private void ElegirChip(string clave)
    {
        // Example: with NUEVA already chosen, clicking the NUEVA chip selects the empty «Todas»
        // entry, while clicking COTIZADA selects COTIZADA; the EstadoSel change then reloads
        // through OnEstadoSelChanged.
        var actual = EstadoSel?.Valor ?? "";
        EstadoSel = EstadosFiltro.First(e => e.Valor == (actual == clave ? "" : clave));
    }

    /// <summary>
    /// The default window is the last 60 days; Cargar applies the same fallback if the user clears
    /// either date.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = DateTime.Today.AddDays(-60);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private ComboItemTexto? _estadoSel;
    [ObservableProperty] private ComboItemTexto? _tipoSel;
    [ObservableProperty] private ComboItemTexto? _clienteSel;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _producto = "";
    [ObservableProperty] private string _comuna = "";
    [ObservableProperty] private bool _soloSinLeer;

    /// <summary>
    /// Every filter reaches the server only through Recargar or RecargarAlTeclear, so the
    /// _iniciando guard covers all of them.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) => Recargar();
    partial void OnHastaChanged(DateTime? value) => Recargar();
    partial void OnEstadoSelChanged(ComboItemTexto? value) => Recargar();
    partial void OnTipoSelChanged(ComboItemTexto? value) => Recargar();
    partial void OnClienteSelChanged(ComboItemTexto? value) => Recargar();
    partial void OnBuscarChanged(string value) => RecargarAlTeclear();
    partial void OnProductoChanged(string value) => RecargarAlTeclear();
    partial void OnComunaChanged(string value) => RecargarAlTeclear();
    partial void OnSoloSinLeerChanged(bool value) => Recargar();

    /// <summary>
    /// Rebuilt whole by PintarLista on every load; the only in-place change is the NoLeidos reset
    /// in CargarFicha.
    /// </summary>
    public ObservableCollection<SolicitudWebRow> Filas { get; } = [];

    [ObservableProperty] private bool _cargando;
    // "mensajeListaEsError": el color del aviso cambia de rojo a gris según corresponda
    [ObservableProperty] private string _mensajeLista = "";
    /// <summary>
    /// Picks the colour of MensajeLista: set true only when Cargar fails, and reset to false
    /// whenever a list is painted.
    /// </summary>
    [ObservableProperty] private bool _mensajeListaEsError;
    /// <summary>
    /// Filled by PintarLista from correo_listo and imap_error; an empty value means the mailbox is
    /// connected and was read without error.
    /// </summary>
    [ObservableProperty] private string _avisoCorreo = "";

    /// <summary>
    /// Sends every filter as a string: dates as yyyy-MM-dd, text fields trimmed, sin_leer as «1» or
    /// empty. Runs as a command, from filter changes and after every action. A failed call empties
    /// Filas and recomputes the selection so action buttons do not stay enabled for rows that are
    /// no longer shown.
    /// </summary>
    [RelayCommand]
    public async Task Cargar()
    {
        // Cancels a pending debounced reload, since this call already carries the latest typed
        // text.
        _teclado?.Stop();
        Cargando = true;
        // «Cargando…» appears only when the list is empty, so a refresh keeps the old rows visible
        // until the new ones arrive.
        if (Filas.Count == 0)
        {
            MensajeLista = "Cargando…";
            MensajeListaEsError = false;
        }
        var (doc, err) = await SolicitudesWebService.Llamar("lista", new()
        {
            ["desde"] = (Desde ?? DateTime.Today.AddDays(-60)).ToString("yyyy-MM-dd"),
            ["hasta"] = (Hasta ?? DateTime.Today).ToString("yyyy-MM-dd"),
            ["estado"] = EstadoSel?.Valor ?? "",
            ["tipo"] = TipoSel?.Valor ?? "",
            ["cliente"] = ClienteSel?.Valor ?? "",
            ["q"] = Buscar.Trim(),
            ["producto"] = Producto.Trim(),
            ["comuna"] = Comuna.Trim(),
            ["sin_leer"] = SoloSinLeer ? "1" : "",
        });
        Cargando = false;
        if (doc is null)
        {
            Filas.Clear();
            MensajeLista = err ?? "No se pudo cargar.";
            MensajeListaEsError = true;
            ActualizarSeleccion();
            return;
        }
        PintarLista(doc.Value);
    }

    /// <summary>
    /// Public so a caller holding a lista reply can paint it without another request. Builds the
    /// rows, drops remembered marks for ids no longer returned, restores marks on surviving rows,
    /// then recomputes chip counts and the selection summary.
    /// </summary>
    public void PintarLista(JsonElement j)
    {
        if (SolicitudesWebService.Bool(j, "correo_listo"))
        {
            var error = SolicitudesWebService.Txt(j, "imap_error");
            // correo_listo true with an empty imap_error clears the banner, true with an error
            // explains the read failure, and false shows the not-connected notice.
            AvisoCorreo = error is { Length: > 0 } ? "No se pudo leer la casilla ventas@evrera.example: " + error : "";
        }
        else
            AvisoCorreo = "Falta conectar la casilla ventas@evrera.example: puedes revisar y aprobar, pero todavía no salen correos ni se leen respuestas.";

        // Numeric fields arrive as numbers: cliente_existente counts as true above zero, and
        // sin_precio and no_leidos are cast to int.
        var filas = SolicitudesWebService.Lista(j, "solicitudes").Select(s => new SolicitudWebRow
        {
            Id = SolicitudesWebService.Ent(s, "id"),
            Tipo = SolicitudesWebService.Txt(s, "tipo"),
            Estado = SolicitudesWebService.Txt(s, "estado"),
            Creado = SolicitudesWebService.Fecha(s, "creado_en"),
            RazonSocial = SolicitudesWebService.Txt(s, "razon_social"),
            Rut = SolicitudesWebService.Txt(s, "rut"),
            Contacto = SolicitudesWebService.Txt(s, "contacto"),
            Email = SolicitudesWebService.Txt(s, "email"),
            Productos = SolicitudesWebService.Txt(s, "productos"),
            Comuna = SolicitudesWebService.Txt(s, "comuna"),
            Total = SolicitudesWebService.Num(s, "total"),
            SinPrecio = (int)SolicitudesWebService.Num(s, "sin_precio"),
            ClienteExistente = SolicitudesWebService.Num(s, "cliente_existente") > 0,
            NoLeidos = (int)SolicitudesWebService.Num(s, "no_leidos"),
            VentaId = SolicitudesWebService.Ent(s, "venta_id"),
        }).ToList();

        // las marcadas que ya no están en la lista se olvidan
        var vivos = filas.Select(f => f.Id).ToHashSet();
        // Keeps _sel limited to ids in this reply, so a row filtered out now does not come back
        // marked later. Example: marks {4, 7} and a reply with ids {7, 9} leave _sel as {7}.
        _sel.RemoveWhere(id => !vivos.Contains(id));

        // While true, AlMarcarFila still updates _sel but skips ActualizarSeleccion, so restoring
        // marks on many rows does not recompute the summary once per row; the single call at the
        // end does it.
        _marcandoTodas = true;
        Filas.Clear();
        foreach (var fila in filas)
        {
            fila.Marcada = _sel.Contains(fila.Id);
            // Each row gets a callback into this view model; the row type decides when to invoke
            // it.
            fila.AlMarcar = () => AlMarcarFila(fila);
            Filas.Add(fila);
        }
        _marcandoTodas = false;

        var elegido = EstadoSel?.Valor ?? "";
        foreach (var chip in Chips)
        {
            // Counts cover only rows in this reply, so they follow the active filters rather than
            // showing server-wide totals.
            chip.Cuenta = filas.Count(f => f.Estado == chip.Clave);
            chip.Activo = elegido == chip.Clave;
        }

        // Clears any earlier load error; the empty-list wording is informational, so it is not
        // flagged as an error.
        MensajeLista = Filas.Count == 0 ? "No hay solicitudes con estos filtros." : "";
        MensajeListaEsError = false;
        ActualizarSeleccion();
    }

    // ── estado general + selección ──────────────────────────────────────────

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _resumenSeleccion = "Marca solicitudes para actuar sobre varias a la vez.";
    [ObservableProperty] private bool _puedeAprobar;
    [ObservableProperty] private bool _puedeEnviar;
    [ObservableProperty] private bool _puedeDescartar;
    [ObservableProperty] private bool _marcaGlobal;

    /// <summary>
    /// Ids of marked rows, kept across reloads so a refresh remembers the marks; every bulk action
    /// clears it after running.
    /// </summary>
    private readonly HashSet<long> _sel = [];
    /// <summary>
    /// Reentrancy flag shared by three paths: PintarLista refilling rows, ActualizarSeleccion
    /// writing MarcaGlobal, and OnMarcaGlobalChanged marking every row.
    /// </summary>
    private bool _marcandoTodas;

    [ObservableProperty] private bool _puedeBorrar;

    /// <summary>
    /// Status line for list-level actions; detail-panel actions write EstadoFicha instead, and
    /// AvisoDonde chooses between the two.
    /// </summary>
    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    /// <summary>
    /// State of the single confirmation dialog used by bulk and detail actions; only one question
    /// can be pending, because Preguntar overwrites _alConfirmar.
    /// </summary>
    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTitulo = "";
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "";
    [ObservableProperty] private string _confirmarTono = "verde";

    /// <summary>
    /// The three bools below are computed from ConfirmarTono, so they must be raised by hand when
    /// it changes; a tono other than the three names leaves all three false.
    /// </summary>
    partial void OnConfirmarTonoChanged(string value)
    {
        OnPropertyChanged(nameof(ConfirmarVerde));
        OnPropertyChanged(nameof(ConfirmarAzul));
        OnPropertyChanged(nameof(ConfirmarRojo));
    }

    public bool ConfirmarVerde => ConfirmarTono == "verde";
    public bool ConfirmarAzul => ConfirmarTono == "azul";
    public bool ConfirmarRojo => ConfirmarTono == "rojo";
    /// <summary>
    /// True while the confirmed action runs; it blocks a second accept and any cancel until the
    /// action ends.
    /// </summary>
    [ObservableProperty] private bool _confirmarTrabajando;

    // lo que hay que hacer al aplicar: un lote o una sola solicitud, según cómo se pidió
    private Func<Task>? _alConfirmar;

    /// <summary>
    /// Fills the dialog and stores the action; nothing reaches the server until AceptarConfirmar
    /// runs it.
    /// </summary>
    private void Preguntar(string titulo, string texto, string boton, string tono, Func<Task> accion)
    {
        ConfirmarTitulo = titulo;
        ConfirmarTexto = texto;
        ConfirmarBoton = boton;
        ConfirmarTono = tono;
        _alConfirmar = accion;
        ConfirmarAbierto = true;
    }

    /// <summary>
    /// Runs the stored action at most once. The finally block closes the dialog and clears the
    /// action even when it throws, so the dialog cannot stay stuck in the working state; each
    /// action reports its own result through Aviso or EstadoFicha.
    /// </summary>
    [RelayCommand]
    private async Task AceptarConfirmar()
    {
        if (_alConfirmar is null || ConfirmarTrabajando)
            return;
        ConfirmarTrabajando = true;
        try
        {
            await _alConfirmar();
        }
        finally
        {
            ConfirmarTrabajando = false;
            ConfirmarAbierto = false;
            _alConfirmar = null;
        }
    }

    /// <summary>
    /// Ignored while an action runs, so a request in flight keeps its dialog open until it
    /// finishes.
    /// </summary>
    [RelayCommand]
    public void CancelarConfirmar()
    {
        if (ConfirmarTrabajando)
            return;
        ConfirmarAbierto = false;
        _alConfirmar = null;
    }

    /// <summary>
    /// Only marked rows whose Aprobable is true are sent, and with none the question is not shown.
    /// The ids are captured now, so mark changes made while the dialog is open do not alter the
    /// batch.
    /// </summary>
    [RelayCommand]
    private void AprobarMarcadas()
    {
        var ids = Elegidas.Where(f => f.Aprobable).Select(f => f.Id).ToList();
        if (ids.Count == 0)
            return;
        Preguntar($"¿Aprobar {ids.Count} solicitud(es)?",
            "Se crea el cliente si no existe y una cotización normal de Gescom con los precios del borrador. Todavía no se envía nada.",
            "Aprobar", "verde", async () =>
            {
                // Lote reports the outcome; clearing _sel before Cargar keeps the reloaded rows
                // from coming back marked.
                await Lote("aprobar", ids, "aprobada(s)");
                _sel.Clear();
                await Cargar();
            });
    }

    [RelayCommand]
    private void EnviarMarcadas()
    {
        // Same flow as approval but filtered on Enviable; the dialog text says the server approves
        // any unapproved ones before sending.
        var ids = Elegidas.Where(f => f.Enviable).Select(f => f.Id).ToList();
        if (ids.Count == 0)
            return;
        Preguntar($"¿Enviar {ids.Count} cotización(es) por correo?",
            "Las que aún no están aprobadas se aprueban primero. Cada cliente recibe su cotización en PDF desde ventas@evrera.example.",
            "Enviar", "azul", async () =>
            {
                await Lote("enviar", ids, "enviada(s)");
                _sel.Clear();
                await Cargar();
            });
    }

    [RelayCommand]
    private void DescartarMarcadas()
    {
        // Every marked row is included with no per-row filter, matching PuedeDescartar, which
        // needs only one mark.
        var ids = Elegidas.Select(f => f.Id).ToList();
        if (ids.Count == 0)
            return;
        Preguntar($"¿Descartar {ids.Count} solicitud(es)?",
            "Quedan fuera de la lista (filtro «Descartada» para verlas). No se borra nada.",
            "Descartar", "rojo", async () =>
            {
                // Discarding is a state change through the estado action, not a deletion.
                var (doc, err) = await SolicitudesWebService.Llamar("estado", new()
                {
                    ["ids"] = ids,
                    ["estado"] = "DESCARTADA",
                });
                // Example: a reply with cambiadas 3 shows «3 descartada(s).»; a failed call shows
                // err or the fallback text, flagged as an error.
                Aviso(doc is { } d ? $"{SolicitudesWebService.Num(d, "cambiadas")} descartada(s)."
                    : err ?? "No se pudo descartar.", doc is null);
                _sel.Clear();
                await Cargar();
            });
    }

    [RelayCommand]
    private void BorrarMarcadas()
    {
        // Only Borrable rows are sent, although PuedeBorrar already requires every marked row to
        // be Borrable before the button is enabled.
        var ids = Elegidas.Where(f => f.Borrable).Select(f => f.Id).ToList();
        if (ids.Count == 0)
            return;
        Preguntar($"¿Borrar {ids.Count} solicitud(es) para siempre?",
            "Se eliminan de la base con sus mensajes. Úsalo solo con spam: no se puede deshacer. Las que ya tienen cliente o cotización en Gescom no se borran (descártalas). La IP del que las mandó queda bloqueada 30 días.",
            "Borrar", "rojo", async () =>
            {
                var (doc, err) = await SolicitudesWebService.Llamar("borrar", new()
                {
                    ["ids"] = ids,
                });
                if (doc is null)
                    Aviso(err ?? "No se pudo borrar.", true);
                else
                {
                    var borradas = SolicitudesWebService.Num(doc.Value, "borradas");
                    // The server can refuse single ids; each refusal becomes «N° id: msg».
                    // Example: 2 deleted and id 12 refused gives «2 borrada(s). No se borró: N°
                    // 12: …», shown as an error.
                    var nobo = SolicitudesWebService.Lista(doc.Value, "no_borradas")
                        .Select(r => $"N° {SolicitudesWebService.Ent(r, "id")}: {SolicitudesWebService.Txt(r, "msg")}")
                        .ToList();
                    Aviso($"{borradas} borrada(s)." + (nobo.Count > 0 ? " No se borró: " + string.Join(" · ", nobo) : ""),
                          nobo.Count > 0);
                }
                _sel.Clear();
                await Cargar();
            });
    }

    /// <summary>
    /// Shared by bulk and single-request approve and send. Posts the ids under the given action and
    /// reads a resultados array with ok, id and msg per entry. Example: 3 ids with id 15 failing
    /// gives «2 aprobada(s). No se pudo: N° 15: msg», flagged as an error, and returns false.
    /// enFicha sends the text to the detail panel instead of the list status.
    /// </summary>
    private async Task<bool> Lote(string accion, List<long> ids, string verbo, bool enFicha = false)
    {
        var (doc, err) = await SolicitudesWebService.Llamar(accion, new() { ["ids"] = ids });
        if (doc is null)
        {
            AvisoDonde(err ?? "No se pudo completar.", true, enFicha);
            return false;
        }
        var resultados = SolicitudesWebService.Lista(doc.Value, "resultados").ToList();
        var hechas = resultados.Count(r => SolicitudesWebService.Bool(r, "ok"));
        var fallidas = resultados.Where(r => !SolicitudesWebService.Bool(r, "ok"))
            .Select(r => $"N° {SolicitudesWebService.Ent(r, "id")}: {SolicitudesWebService.Txt(r, "msg")}").ToList();
        AvisoDonde(fallidas.Count == 0
            ? $"{hechas} {verbo}."
            : $"{hechas} {verbo}. No se pudo: " + string.Join(" · ", fallidas), fallidas.Count > 0, enFicha);
        return fallidas.Count == 0;
    }

    private void AvisoDonde(string texto, bool error, bool enFicha)
    {
        if (enFicha)
        {
            EstadoFicha = texto;
            EstadoFichaEsError = error;
        }
        else
            Aviso(texto, error);
    }

    /// <summary>
    /// Only flips Marcada; updating _sel and the summary is left to the row's AlMarcar callback set
    /// in PintarLista.
    /// </summary>
    public void Alternar(SolicitudWebRow fila) => fila.Marcada = !fila.Marcada;

    /// <summary>Las filas marcadas.</summary>
    private List<SolicitudWebRow> Elegidas => Filas.Where(f => f.Marcada).ToList();

    /// <summary>
    /// Mirrors the row's mark into _sel; the summary is refreshed only for a single click, not
    /// during a list refill or select-all.
    /// </summary>
    private void AlMarcarFila(SolicitudWebRow fila)
    {
        if (fila.Marcada)
            _sel.Add(fila.Id);
        else
            _sel.Remove(fila.Id);
        if (!_marcandoTodas)
            ActualizarSeleccion();
    }

    /// <summary>
    /// Derives the select-all box, the four action flags and the summary from the marked rows.
    /// Approve and send need at least one eligible row; delete needs every marked row to be
    /// Borrable. Example: marked rows with totals 100000 and 50000 give «2 marcada(s) · $» followed
    /// by InvComun.N0(150000).
    /// </summary>
    private void ActualizarSeleccion()
    {
        var marcadas = Elegidas;
        // MarcaGlobal is written under _marcandoTodas so OnMarcaGlobalChanged does not take it as
        // a user click; unmarking one of three rows turns the box off without clearing the other
        // two.
        _marcandoTodas = true;
        // An empty list never shows the box as checked.
        MarcaGlobal = Filas.Count > 0 && marcadas.Count == Filas.Count;
        _marcandoTodas = false;
        PuedeAprobar = marcadas.Any(f => f.Aprobable);
        PuedeEnviar = marcadas.Any(f => f.Enviable);
        PuedeDescartar = marcadas.Count > 0;
        PuedeBorrar = marcadas.Count > 0 && marcadas.All(f => f.Borrable);
        ResumenSeleccion = marcadas.Count == 0
            ? "Marca solicitudes para actuar sobre varias a la vez."
            : $"{marcadas.Count} marcada(s) · ${InvComun.N0(marcadas.Sum(f => f.Total))}";
    }

    /// <summary>
    /// A user toggle of select-all: every row takes the new value with per-row summary updates
    /// muted, then one recalculation runs.
    /// </summary>
    partial void OnMarcaGlobalChanged(bool value)
    {
        if (_marcandoTodas)
            return;
        _marcandoTodas = true;
        foreach (var fila in Filas)
            fila.Marcada = value;
        _marcandoTodas = false;
        ActualizarSeleccion();
    }

    /// <summary>
    /// Each change is copied into the static _ultimaPestania, so the next request opened through
    /// CargarFicha starts on the same tab, even in another instance of this view model.
    /// </summary>
    [ObservableProperty] private int _fichaPestania;
    private static int _ultimaPestania;

    partial void OnFichaPestaniaChanged(int value) => _ultimaPestania = value;

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private bool _fichaCargando;
    [ObservableProperty] private string _fichaTitulo = "";
    [ObservableProperty] private string _fichaSub = "";
    // clave del estado, para mostrar el color y decidir qué se puede hacer en cada momento
    [ObservableProperty] private string _fichaEstadoClave = "";
    [ObservableProperty] private string _estadoFicha = "";
    [ObservableProperty] private bool _estadoFichaEsError;
    [ObservableProperty] private string _clienteFicha = "";
    [ObservableProperty] private bool _clienteFichaExiste;

    /// <summary>
    /// Id of the request in the panel; every detail action and reload uses it, and CargarFicha and
    /// MostrarFicha set it before anything else.
    /// </summary>
    private long _fichaId;
    /// <summary>
    /// Plain fields, not observable: DestinatarioTxt and the send prompt read them, so PintarFicha
    /// raises DestinatarioTxt after setting them.
    /// </summary>
    private string _fichaEmail = "";
    private string _fichaContacto = "";

    [ObservableProperty] private long _fichaVentaId;

    // "TieneCotizacionFicha" y "VerCotizacionTxt" los deciden estos dos, cambien por el motivo que cambien
    partial void OnFichaEstadoClaveChanged(string value)
    {
        // All of these are computed from FichaEstadoClave, so each must be raised here or bound
        // buttons would keep the previous state's enablement.
        OnPropertyChanged(nameof(FichaEstadoTxt));
        OnPropertyChanged(nameof(FichaTono));
        OnPropertyChanged(nameof(PuedeAprobarFicha));
        OnPropertyChanged(nameof(PuedeEnviarFicha));
        OnPropertyChanged(nameof(PuedeMarcarResultado));
        OnPropertyChanged(nameof(PuedeReabrir));
        OnPropertyChanged(nameof(PuedeDescartarFicha));
        OnPropertyChanged(nameof(PuedeBorrarFicha));
    }

    /// <summary>
    /// PuedeBorrarFicha is raised in both handlers because it depends on the state key and on
    /// whether a quote id exists.
    /// </summary>
    partial void OnFichaVentaIdChanged(long value)
    {
        OnPropertyChanged(nameof(TieneCotizacionFicha));
        OnPropertyChanged(nameof(VerCotizacionTxt));
        OnPropertyChanged(nameof(PuedeBorrarFicha));
    }

    public string FichaEstadoTxt => SolicitudesWebService.EstadoTexto(FichaEstadoClave);
    public TonoEstado FichaTono => TonoDe(FichaEstadoClave);

    /// <summary>
    /// A venta_id above zero means a quote already exists; zero is the no-quote value used
    /// throughout this code.
    /// </summary>
    public bool TieneCotizacionFicha => FichaVentaId > 0;
    public string VerCotizacionTxt => $"Ver cotización N° {FichaVentaId}";

    /// <summary>
    /// NUEVA and COTIZADA can be approved; sending also accepts APROBADA but is blocked whenever
    /// Baja is set.
    /// </summary>
    public bool PuedeAprobarFicha => FichaEstadoClave is "NUEVA" or "COTIZADA";
    public bool PuedeEnviarFicha => FichaEstadoClave is "COTIZADA" or "APROBADA" && !Baja;
    /// <summary>
    /// Only a sent quote can be marked accepted or rejected; reopening is offered from the closed
    /// or flagged states and moves the request to COTIZADA through ReabrirFicha.
    /// </summary>
    public bool PuedeMarcarResultado => FichaEstadoClave == "ENVIADA";
    public bool PuedeReabrir => FichaEstadoClave is "DESCARTADA" or "RECHAZADA" or "REVISAR";
    /// <summary>
    /// Discard is offered from every state except the three final ones, so ENVIADA and REVISAR can
    /// be discarded.
    /// </summary>
    public bool PuedeDescartarFicha => FichaEstadoClave is not ("ACEPTADA" or "DESCARTADA" or "RECHAZADA");
    /// <summary>Sin cotización todavía se puede sacar de la base (spam, o algo que se mandó por error).</summary>
    public bool PuedeBorrarFicha => FichaVentaId == 0 && FichaEstadoClave is "REVISAR" or "DESCARTADA" or "NUEVA" or "COTIZADA";

    public ObservableCollection<DatoWeb> DatosSolicitud { get; } = [];
    public ObservableCollection<DatoWeb> DatosContacto { get; } = [];
    public ObservableCollection<DatoWeb> DatosPedido { get; } = [];

    /// <summary>Vuelve a llenar la lista de datos, saltando los que vienen vacíos.</summary>
    internal static void Llenar(ObservableCollection<DatoWeb> destino, IEnumerable<(string Etiqueta, string Valor)> pares)
    {
        // Example: the pairs («RUT», "") and («Comuna», " ") are dropped, so the panel shows no
        // empty labels; the order of the remaining pairs is kept.
        destino.Clear();
        foreach (var (etiqueta, valor) in pares)
        {
            if (!string.IsNullOrWhiteSpace(valor))
                destino.Add(new DatoWeb(etiqueta, valor));
        }
    }

    // ── cotización ──────────────────────────────────────────────────────────

    [ObservableProperty] private string _mensajeCliente = "";
    [ObservableProperty] private string _consentimiento = "";

    public ObservableCollection<ItemCotWebRow> Items { get; } = [];

    /// <summary>
    /// Decides whether item rows, the header fields and the product search accept edits; only
    /// PintarFicha sets it.
    /// </summary>
    [ObservableProperty] private bool _cotEditable;
    /// <summary>
    /// Validity in days is kept as text; PintarFicha restores 15 when the server sends none.
    /// </summary>
    [ObservableProperty] private string _validez = "15";
    [ObservableProperty] private string _plazo = "";
    [ObservableProperty] private string _intro = "";
    [ObservableProperty] private string _condiciones = "";

    /// <summary>
    /// Header edits mark the draft dirty, except while PintarFicha fills them, when MarcarSucio
    /// ignores the change.
    /// </summary>
    partial void OnValidezChanged(string value) => MarcarSucio();
    partial void OnPlazoChanged(string value) => MarcarSucio();
    partial void OnIntroChanged(string value) => MarcarSucio();
    partial void OnCondicionesChanged(string value) => MarcarSucio();

    /// <summary>Hay cambios sin guardar: el botón Guardar se enciende y se avisa antes de cerrar.</summary>
    [ObservableProperty] private bool _sucio;

    [ObservableProperty] private string _buscarProducto = "";
    public ObservableCollection<ProductoSugeridoWeb> Sugerencias { get; } = [];
    /// <summary>
    /// Computed from Sugerencias, so code that changes the collection raises it by hand.
    /// </summary>
    public bool HaySugerencias => Sugerencias.Count > 0;

    [ObservableProperty] private string _netoTxt = "$0";
    [ObservableProperty] private string _ivaTxt = "$0";
    [ObservableProperty] private string _totalTxt = "$0";

    [ObservableProperty] private string _avisoCot = "";
    [ObservableProperty] private bool _avisoCotEsAlerta;

    /// <summary>
    /// True while code fills fields; stops those writes from marking the draft dirty or starting a
    /// product search.
    /// </summary>
    private bool _pintando;

    private void MarcarSucio()
    {
        if (!_pintando)
            Sucio = true;
    }

    /// <summary>
    /// Builds a row from a server item. PrecioTxt stays empty when precio_unitario is missing or
    /// not positive, so the user sees a blank price to fill rather than a zero. The AlCambiar hook
    /// keeps the dirty flag and totals current on every row edit.
    /// </summary>
    private void AgregarItem(JsonElement i, bool editable)
    {
        var precio = SolicitudesWebService.Txt(i, "precio_unitario");
        var fila = new ItemCotWebRow
        {
            Id = SolicitudesWebService.Ent(i, "id"),
            ProductoId = SolicitudesWebService.Ent(i, "producto_id"),
            Codigo = SolicitudesWebService.Txt(i, "codigo"),
            PrecioLista = SolicitudesWebService.Num(i, "precio_lista"),
            Editable = editable,
            Nombre = SolicitudesWebService.Txt(i, "nombre"),
            CantidadTxt = ItemCotWebRow.Dec(SolicitudesWebService.Num(i, "cantidad")),
            PrecioTxt = precio.Length > 0 && SolicitudesWebService.Num(i, "precio_unitario") > 0
                ? InvComun.N0(SolicitudesWebService.Num(i, "precio_unitario")) : "",
            DescuentoTxt = ItemCotWebRow.Dec(SolicitudesWebService.Num(i, "descuento")),
        };
        fila.AlCambiar = () => { MarcarSucio(); RecalcularTotales(); };
        Items.Add(fila);
    }

    /// <summary>
    /// Prices include 19% VAT, so net is total divided by 1.19 and rounded to a whole amount, and
    /// VAT is the remainder, which keeps net plus VAT equal to the total. Example: 119000 gives net
    /// 100000 and VAT 19000; 1000 gives 840.34, so net 840 and VAT 160.
    /// </summary>
    private void RecalcularTotales()
    {
        var total = Items.Sum(i => i.Subtotal);
        // IVA incluido: el neto es el total sin el impuesto
        var neto = Math.Round(total / 1.19);
        NetoTxt = "$" + InvComun.N0(neto);
        IvaTxt = "$" + InvComun.N0(total - neto);
        TotalTxt = "$" + InvComun.N0(total);

        // The warning turns to alert for missing prices only while the draft is editable, and
        // always for REVISAR.
        var sinPrecio = Items.Count(i => i.SinPrecio);
        AvisoCotEsAlerta = (CotEditable && sinPrecio > 0) || FichaEstadoClave == "REVISAR";
        // Message priority: REVISAR first, then a non-editable draft (worded by whether a quote id
        // exists), then missing prices, then APROBADA, then the default draft text.
        AvisoCot = FichaEstadoClave == "REVISAR"
            ? "Llegó con una señal de spam (el motivo está en la bitácora) y se guardó para no perderla. Si es real, «Reabrir»; si no, «Descartar»."
            : !CotEditable
                ? FichaVentaId > 0
                    ? $"Esta solicitud ya tiene la cotización N° {FichaVentaId} en Gescom: el borrador ya no se edita aquí."
                    : "Esta solicitud ya no se puede editar."
                : sinPrecio > 0
                    ? $"{sinPrecio} producto(s) sin precio: complétalos antes de aprobar."
                    : FichaEstadoClave == "APROBADA"
                        ? $"Aprobada como cotización N° {FichaVentaId}. Revisa y envíala por correo."
                        : "Borrador armado con los precios vigentes de Gescom. Revísalo, ajústalo y apruébalo.";
    }

    /// <summary>
    /// Ignored when the draft is read-only; otherwise updates the dirty flag and totals here, since
    /// a removed row no longer raises AlCambiar.
    /// </summary>
    public void QuitarItem(ItemCotWebRow fila)
    {
        if (!CotEditable)
            return;
        Items.Remove(fila);
        MarcarSucio();
        RecalcularTotales();
    }

    private DispatcherTimer? _tecladoProd;

    /// <summary>Búsqueda de productos del catálogo: consulta sola al dar una pausa.</summary>
    partial void OnBuscarProductoChanged(string value)
    {
        // Skipped while code resets the box, as in AgregarProducto and PintarFicha, so clearing it
        // does not schedule a search.
        if (_pintando)
            return;
        // 300 ms debounce, restarted on every keystroke like the list filters.
        _tecladoProd ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _tecladoProd.Stop();
        _tecladoProd.Tick -= AlBuscarProducto;
        _tecladoProd.Tick += AlBuscarProducto;
        _tecladoProd.Start();
    }

    /// <summary>
    /// async void because it is a timer event handler. Under two characters it clears suggestions
    /// without a request. The query captured before the await is compared with the current text
    /// afterwards, so a late reply cannot overwrite results for newer text. Example: a request for
    /// «mo» returning after the box reads «mon» is dropped.
    /// </summary>
    private async void AlBuscarProducto(object? sender, EventArgs e)
    {
        _tecladoProd?.Stop();
        var q = BuscarProducto.Trim();
        Sugerencias.Clear();
        if (q.Length < 2)
        {
            OnPropertyChanged(nameof(HaySugerencias));
            return;
        }
        var (doc, _) = await SolicitudesWebService.Llamar("buscar_producto", new() { ["q"] = q });
        // A failed search is dropped silently and the suggestions stay empty.
        if (doc is null || BuscarProducto.Trim() != q)
            return;
        foreach (var p in SolicitudesWebService.Lista(doc.Value, "productos"))
            Sugerencias.Add(new ProductoSugeridoWeb
            {
                Id = SolicitudesWebService.Ent(p, "id"),
                Codigo = SolicitudesWebService.Txt(p, "codigo"),
                Nombre = SolicitudesWebService.Txt(p, "nombre"),
                Precio = SolicitudesWebService.Num(p, "precio_venta"),
            });
        OnPropertyChanged(nameof(HaySugerencias));
    }

    /// <summary>
    /// Adds a catalogue product as a new line: Id 0 marks a line not yet saved, quantity 1,
    /// discount 0, and a blank price when the catalogue price is not positive.
    /// </summary>
    public void AgregarProducto(ProductoSugeridoWeb p)
    {
        var fila = new ItemCotWebRow
        {
            Id = 0,
            ProductoId = p.Id,
            Codigo = p.Codigo,
            PrecioLista = p.Precio,
            Editable = true,
            Nombre = p.Nombre,
            CantidadTxt = "1",
            PrecioTxt = p.Precio > 0 ? InvComun.N0(p.Precio) : "",
            DescuentoTxt = "0",
        };
        fila.AlCambiar = () => { MarcarSucio(); RecalcularTotales(); };
        Items.Add(fila);

        // Clears the search under _pintando so OnBuscarProductoChanged does not schedule a search
        // for the empty text.
        _pintando = true;
        BuscarProducto = "";
        _pintando = false;
        Sugerencias.Clear();
        OnPropertyChanged(nameof(HaySugerencias));
        // Runs after _pintando is lowered; otherwise the new line would not count as unsaved.
        MarcarSucio();
        RecalcularTotales();
    }

    /// <summary>
    /// The status text is set before the reload, and CargarFicha with nueva false does not clear
    /// EstadoFicha, so the message stays visible over the refreshed panel.
    /// </summary>
    [RelayCommand]
    private async Task GuardarBorrador()
    {
        if (await GuardarBorradorInterno())
        {
            EstadoFicha = "Borrador guardado · total " + TotalTxt;
            EstadoFichaEsError = false;
            await CargarFicha(_fichaId, nueva: false);
        }
    }

    /// <summary>
    /// Refuses to call the server when there are no lines. Each line goes out with its Id, 0 for
    /// new lines, and with precio_unitario as an empty string when the row has no price value.
    /// Success clears Sucio; reloading is left to the caller.
    /// </summary>
    private async Task<bool> GuardarBorradorInterno()
    {
        if (Items.Count == 0)
        {
            EstadoFicha = "La cotización debe tener al menos un producto.";
            EstadoFichaEsError = true;
            return false;
        }
        var items = Items.Select(i => new Dictionary<string, object?>
        {
            ["id"] = i.Id,
            ["producto_id"] = i.ProductoId,
            ["codigo"] = i.Codigo,
            ["nombre"] = i.Nombre,
            ["cantidad"] = i.Cantidad,
            ["precio_unitario"] = i.Precio is { } p ? p : "",
            ["descuento"] = i.Descuento,
        }).ToList();
        // Header values are sent as typed text; validez_dias carries the raw Validez string.
        var (doc, err) = await SolicitudesWebService.Llamar("guardar", new()
        {
            ["id"] = _fichaId,
            ["items"] = items,
            ["validez_dias"] = Validez,
            ["plazo_entrega"] = Plazo,
            ["condiciones"] = Condiciones,
            ["intro"] = Intro,
        });
        if (doc is null)
        {
            EstadoFicha = err ?? "No se pudo guardar.";
            EstadoFichaEsError = true;
            return false;
        }
        Sucio = false;
        return true;
    }

    // ── conversación ────────────────────────────────────────────────────────

    public ObservableCollection<MensajeWebRow> Mensajes { get; } = [];
    /// <summary>
    /// Raised by hand from several places because Mensajes is refilled during PintarFicha.
    /// </summary>
    public bool HayMensajes => Mensajes.Count > 0;

    [ObservableProperty]
    private MensajeWebRow? _mensajeSel;

    /// <summary>
    /// Selecting an unread incoming message clears NoLeido on the row only; this handler sends no
    /// request.
    /// </summary>
    partial void OnMensajeSelChanged(MensajeWebRow? value)
    {
        if (value is { NoLeido: true })
            value.NoLeido = false;
        OnPropertyChanged(nameof(HayMensajeSel));
        OnPropertyChanged(nameof(SinMensajeSel));
        OnPropertyChanged(nameof(DestinatarioTxt));
        OnPropertyChanged(nameof(HayMensajes));
    }
    public bool HayMensajeSel => MensajeSel is not null;
    public bool SinMensajeSel => MensajeSel is null;

    [ObservableProperty]
    private bool _redactando;

    partial void OnRedactandoChanged(bool value) => OnPropertyChanged(nameof(PuedeResponder));

    /// <summary>
    /// Baja blocks both replying and writing; Responder and Escribir check it as well, so running
    /// those commands does nothing while it is set.
    /// </summary>
    public bool PuedeResponder => !Baja && !Redactando;
    public bool PuedeEscribir => !Baja;

    [ObservableProperty] private string _respuestaTexto = "";
    [ObservableProperty] private bool _enviandoRespuesta;

    [ObservableProperty]
    private bool _baja;

    partial void OnBajaChanged(bool value)
    {
        OnPropertyChanged(nameof(PuedeResponder));
        OnPropertyChanged(nameof(PuedeEscribir));
        OnPropertyChanged(nameof(PuedeEnviarFicha));
    }

    /// <summary>
    /// With a message selected it reads «Responder a», otherwise «Escribir a», followed by the
    /// contact name, or the request's email when the contact is empty.
    /// </summary>
    public string DestinatarioTxt => (MensajeSel is not null ? "Responder a " : "Escribir a ")
        + (_fichaContacto.Length > 0 ? _fichaContacto : _fichaEmail);

    [RelayCommand]
    private void Responder()
    {
        if (!Baja) Redactando = true;
    }

    [RelayCommand]
    private void Escribir()
    {
        // DestinatarioTxt is raised here because changing Redactando does not raise it.
        if (Baja) return;
        Redactando = true;
        OnPropertyChanged(nameof(DestinatarioTxt));
    }

    [RelayCommand]
    private void CancelarRespuesta()
    {
        RespuestaTexto = "";
        Redactando = false;
    }

    /// <summary>
    /// Whitespace-only text is ignored, and EnviandoRespuesta blocks a second send while one is in
    /// flight. On success the composer is reset and the panel reloaded, which brings in the sent
    /// message; on failure the text stays, so nothing typed is lost.
    /// </summary>
    [RelayCommand]
    private async Task EnviarRespuesta()
    {
        var texto = RespuestaTexto.Trim();
        if (texto.Length == 0 || EnviandoRespuesta)
            return;
        EnviandoRespuesta = true;
        var (doc, err) = await SolicitudesWebService.Llamar("responder", new()
        {
            ["id"] = _fichaId,
            ["texto"] = texto,
        });
        EnviandoRespuesta = false;
        if (doc is null)
        {
            EstadoFicha = err ?? "No se pudo enviar.";
            EstadoFichaEsError = true;
            return;
        }
        RespuestaTexto = "";
        Redactando = false;
        MensajeSel = null;
        EstadoFicha = "Mensaje enviado.";
        EstadoFichaEsError = false;
        await CargarFicha(_fichaId, nueva: false);
    }

    [RelayCommand]
    private async Task AbrirConFormato()
    {
        if (MensajeSel is not { } m)
            return;
        // The detail is loaded with sin_html, so the formatted body is fetched here by message id,
        // saved to a file and opened in the system viewer.
        var (path, err) = await SolicitudesWebService.GuardarHtml(m.Id);
        if (path is null)
        {
            EstadoFicha = err ?? "No se pudo abrir el correo.";
            EstadoFichaEsError = true;
            return;
        }
        PrivoRix.Services.Plataforma.AbrirEnSistema(path);
    }

    public ObservableCollection<BitacoraWebRow> Bitacora { get; } = [];

    [ObservableProperty] private string _conversacionTitulo = "Conversación";

    [ObservableProperty] private string _cuentaCorreos = "Correos";

    /// <summary>
    /// Saves the attachment through the service and opens it; the status names the downloads folder
    /// and the saved file name.
    /// </summary>
    public async Task DescargarAdjunto(AdjuntoWebRow a)
    {
        EstadoFicha = "Descargando " + a.Nombre + "…";
        EstadoFichaEsError = false;
        var (path, err) = await SolicitudesWebService.Descargar("adjunto", a.Id, a.Nombre);
        if (path is null)
        {
            EstadoFicha = err ?? "No se pudo descargar.";
            EstadoFichaEsError = true;
            return;
        }
        PrivoRix.Services.Plataforma.AbrirEnSistema(path);
        EstadoFicha = "Adjunto guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(path);
    }

    /// <summary>
    /// Deja solo el texto nuevo de un correo: corta en la primera cita de un mensaje anterior,
    /// quita las líneas citadas, el saludo y la firma, y lo junta en una línea de hasta 160 caracteres.
    /// </summary>
    public static string Extracto(string texto)
    {
        // Keeps only the text before the first reply header that starts a new line: a Spanish or
        // English «wrote» header, «-----Original» or «De: ». Example: «Hola equipo,\nNecesito 3
        // equipos.\nAtentamente,\nVentas\n\nEl lunes X escribió:\n> antes» keeps the part before
        // «El lunes», and the next steps reduce it to «Necesito 3 equipos.».
        var arriba = Regex.Split(texto, @"\n\s*(?:El .{3,80} escribió:|On .{3,80} wrote:|-----Original|De: )",
            RegexOptions.IgnoreCase)[0];
        // Lines starting with > after leading spaces are inline quotes; the rest are joined with
        // spaces, which turns the text into a single line.
        arriba = string.Join(" ", arriba.Split('\n').Where(l => !l.TrimStart().StartsWith('>')));
        // The greeting is removed only at the very start of the text, with up to 40 characters
        // between «Hola» and its comma.
        arriba = Regex.Replace(arriba, @"^\s*Hola[^,\n]{0,40},", "", RegexOptions.IgnoreCase);
        // Everything from «Atentamente,» to the end is treated as the signature and cut.
        arriba = Regex.Replace(arriba, @"Atentamente,[\s\S]*$", "", RegexOptions.IgnoreCase);
        arriba = Regex.Replace(arriba, @"\s+", " ").Trim();
        // Cut to 160 characters after collapsing whitespace; the first character is then
        // upper-cased, and an empty result is returned as is instead of being indexed.
        if (arriba.Length > 160)
            arriba = arriba[..160];
        return arriba.Length == 0 ? "" : char.ToUpper(arriba[0]) + arriba[1..];
    }

    /// <summary>
    /// Unsaved draft changes are checked before an unsent reply; each asks for confirmation and, if
    /// confirmed, closes without reloading the list. Only a close with nothing pending reloads the
    /// list, picking up changes made in the panel.
    /// </summary>
    [RelayCommand]
    private void CerrarFicha()
    {
        if (Sucio)
        {
            Preguntar("¿Cerrar sin guardar?", "Tienes cambios sin guardar en la cotización.",
                "Cerrar igual", "rojo", () =>
                {
                    Sucio = false;
                    FichaAbierta = false;
                    return Task.CompletedTask;
                });
            return;
        }
        if (Redactando && RespuestaTexto.Trim().Length > 0)
        {
            Preguntar("¿Descartar la respuesta?", "Tienes un mensaje escrito sin enviar.",
                "Descartar", "rojo", () =>
                {
                    RespuestaTexto = "";
                    Redactando = false;
                    FichaAbierta = false;
                    return Task.CompletedTask;
                });
            return;
        }
        FichaAbierta = false;
        _ = Cargar();
    }

    /// <summary>
    /// Opens from a list row: nueva true resets the header and restores the last used tab before
    /// the detail arrives.
    /// </summary>
    public void AbrirFicha(SolicitudWebRow fila) => _ = CargarFicha(fila.Id, nueva: true);

    /// <summary>Abre la ficha con los datos que el llamador ya tiene en la mano.</summary>
    public void MostrarFicha(long id, JsonElement detalle, int pestania = 0)
    {
        // Sets _fichaId before painting, because PintarFicha uses it in titles and labels; the
        // given tab also becomes _ultimaPestania through its change handler.
        _fichaId = id;
        FichaPestania = pestania;
        EstadoFicha = "";
        MensajeSel = null;
        FichaAbierta = true;
        PintarFicha(detalle);
    }

    /// <summary>
    /// Llena la ficha con el detalle que mandó el servidor: cabecera, datos, borrador de la
    /// cotización, conversación y bitácora. Mientras se pinta, los cambios no cuentan como sin guardar.
    /// </summary>
    private void PintarFicha(JsonElement d)
    {
        // Raised before painting and lowered in finally, so an exception while reading the JSON
        // cannot leave later edits unable to mark the draft dirty.
        _pintando = true;
        try
        {
            string T(JsonElement e, string k) => SolicitudesWebService.Txt(e, k);
            // State and venta_id are set first because the editability rule and RecalcularTotales
            // read them.
            FichaEstadoClave = T(d, "estado");
            FichaVentaId = SolicitudesWebService.Ent(d, "venta_id");
            var razon = T(d, "razon_social");
            _fichaContacto = T(d, "contacto");
            _fichaEmail = T(d, "email");
            var creado = SolicitudesWebService.Fecha(d, "creado_en");
            var tipo = T(d, "tipo") == "licencia" ? "Licencia" : "Equipos";
            // The title falls back from razón social to contact to «Solicitud N° id».
            FichaTitulo = razon.Length > 0 ? razon : _fichaContacto.Length > 0 ? _fichaContacto : $"Solicitud N° {_fichaId}";
            FichaSub = $"Solicitud N° {_fichaId} · {tipo}" + (creado is { } c ? " · " + c.ToString("dd-MM-yyyy HH:mm") : "");
            ClienteFichaExiste = SolicitudesWebService.Num(d, "cliente_existente") > 0;
            ClienteFicha = ClienteFichaExiste ? "Ya es cliente" : "Cliente nuevo";
            Baja = SolicitudesWebService.Bool(d, "baja");

            Llenar(DatosSolicitud, new[]
            {
                ("N°", _fichaId.ToString()), ("Tipo", tipo),
                ("Recibida", creado?.ToString("dd-MM-yyyy HH:mm") ?? ""),
                ("Estado", SolicitudesWebService.EstadoTexto(FichaEstadoClave)),
            });
            Llenar(DatosContacto, new[]
            {
                ("Razón social", razon), ("RUT", T(d, "rut")), ("Contacto", _fichaContacto),
                ("Correo", _fichaEmail), ("Teléfono", T(d, "telefono")), ("Comuna", T(d, "comuna")),
            });
            Llenar(DatosPedido, new[] { ("Productos", T(d, "productos")) });
            MensajeCliente = T(d, "mensaje");
            Consentimiento = T(d, "consentimiento");

            // El borrador se edita solo mientras no hay cotización en Gescom.
            CotEditable = FichaVentaId == 0 && FichaEstadoClave is "NUEVA" or "COTIZADA" or "REVISAR";
            // Items are rebuilt from scratch with the editable flag just computed, so every row's
            // Editable matches CotEditable.
            Items.Clear();
            foreach (var i in SolicitudesWebService.Lista(d, "items"))
                AgregarItem(i, CotEditable);
            var validez = T(d, "validez_dias");
            Validez = validez.Length > 0 ? validez : "15";
            Plazo = T(d, "plazo_entrega");
            Intro = T(d, "intro");
            Condiciones = T(d, "condiciones");

            Mensajes.Clear();
            foreach (var m in SolicitudesWebService.Lista(d, "mensajes"))
            {
                bool entrante = SolicitudesWebService.Bool(m, "entrante");
                var de = T(m, "de");
                var deNombre = T(m, "de_nombre");
                var texto = T(m, "texto");
                // Display fallbacks per message: name from de_nombre, else the request contact,
                // else the raw sender; address from de_correo, else de; recipient from para, else
                // the request email; date from en, else fecha. NoLeido can be true only for
                // incoming messages.
                Mensajes.Add(new MensajeWebRow
                {
                    Id = SolicitudesWebService.Ent(m, "id"),
                    Entrante = entrante,
                    NoLeido = entrante && !SolicitudesWebService.Bool(m, "leido"),
                    De = de,
                    DeNombre = deNombre.Length > 0 ? deNombre : _fichaContacto.Length > 0 ? _fichaContacto : de,
                    DeCorreo = T(m, "de_correo") is { Length: > 0 } dc ? dc : de,
                    Para = T(m, "para") is { Length: > 0 } pa ? pa : _fichaEmail,
                    Fecha = SolicitudesWebService.Fecha(m, "en") ?? SolicitudesWebService.Fecha(m, "fecha"),
                    Asunto = T(m, "asunto"),
                    Texto = texto,
                    Error = SolicitudesWebService.Bool(m, "error"),
                    ErrorTxt = T(m, "error_txt"),
                    TieneHtml = T(m, "html").Length > 0 || SolicitudesWebService.Bool(m, "tiene_html"),
                    Adjuntos = SolicitudesWebService.Lista(m, "adjuntos").Select(a => new AdjuntoWebRow
                    {
                        Id = SolicitudesWebService.Ent(a, "id"),
                        Nombre = T(a, "nombre"),
                        Mime = T(a, "tipo"),
                        Tamano = SolicitudesWebService.Ent(a, "tamano"),
                    }).ToList(),
                    Quien = entrante ? (deNombre.Length > 0 ? deNombre : de) : T(m, "usuario"),
                    Extracto = Extracto(texto),
                });
            }
            // Both labels count the messages just painted.
            ConversacionTitulo = Mensajes.Count > 0 ? $"Conversación ({Mensajes.Count})" : "Conversación";
            CuentaCorreos = Mensajes.Count == 1 ? "1 correo" : $"{Mensajes.Count} correos";

            Bitacora.Clear();
            // Log dates are reformatted when they parse; otherwise the raw en text is shown as
            // received.
            foreach (var b in SolicitudesWebService.Lista(d, "bitacora"))
                Bitacora.Add(new BitacoraWebRow
                {
                    Fecha = SolicitudesWebService.Fecha(b, "en")?.ToString("dd-MM-yyyy HH:mm") ?? T(b, "en"),
                    Accion = T(b, "texto"),
                    Usuario = T(b, "usuario"),
                    Detalle = T(b, "detalle"),
                });

            // Cleared explicitly because the painted draft is the saved one; the setters above did
            // not mark it dirty, thanks to _pintando.
            Sucio = false;
            // Runs last so it sees the new items, state, editability and quote id.
            RecalcularTotales();
            OnPropertyChanged(nameof(HayMensajes));
            OnPropertyChanged(nameof(DestinatarioTxt));
        }
        finally
        {
            _pintando = false;
        }
    }

    /// <summary>
    /// A dirty editable draft is saved first so the approval uses what is on screen; if that save
    /// fails the approval is skipped and the save error stays in EstadoFicha. The panel is reloaded
    /// afterwards whatever Lote reports.
    /// </summary>
    [RelayCommand]
    private void AprobarFicha()
    {
        Preguntar("¿Aprobar esta solicitud?",
            "Se crea el cliente si no existe y una cotización normal de Gescom con los precios del borrador. Todavía no se envía nada.",
            "Aprobar", "verde", async () =>
            {
                if (CotEditable && Sucio && !await GuardarBorradorInterno())
                    return;
                // A one-id batch; enFicha puts the outcome in the panel status instead of the
                // list.
                await Lote("aprobar", [_fichaId], "aprobada(s)", enFicha: true);
                await CargarFicha(_fichaId, nueva: false);
            });
    }

    /// <summary>
    /// Same save-then-act flow as AprobarFicha; the prompt text uses the contact and email read
    /// when the dialog opens.
    /// </summary>
    [RelayCommand]
    private void EnviarFicha()
    {
        Preguntar("¿Enviar la cotización por correo?",
            $"Si aún no está aprobada, se aprueba primero. {_fichaContacto} la recibe en PDF en {_fichaEmail}, desde ventas@evrera.example.",
            "Enviar", "azul", async () =>
            {
                if (CotEditable && Sucio && !await GuardarBorradorInterno())
                    return;
                await Lote("enviar", [_fichaId], "enviada(s)", enFicha: true);
                await CargarFicha(_fichaId, nueva: false);
            });
    }

    /// <summary>
    /// Accept, reject and discard share CambiarEstado; only the target state and the dialog wording
    /// differ.
    /// </summary>
    [RelayCommand]
    private void MarcarAceptada() => CambiarEstado("ACEPTADA", "¿El cliente aceptó la cotización?",
        "Queda como aceptada.", "Sí, aceptada", "verde");

    [RelayCommand]
    private void MarcarRechazada() => CambiarEstado("RECHAZADA", "¿El cliente rechazó la cotización?",
        "Queda como rechazada; se puede reabrir.", "Sí, rechazada", "rojo");

    [RelayCommand]
    private void DescartarFicha() => CambiarEstado("DESCARTADA", "¿Descartar esta solicitud?",
        "Queda fuera de la lista. No se borra nada.", "Descartar", "rojo");

    [RelayCommand]
    private void BorrarFicha()
    {
        Preguntar("¿Borrar esta solicitud para siempre?",
            "Se elimina de la base con sus mensajes. Úsalo solo con spam: no se puede deshacer. La IP del que la mandó queda bloqueada 30 días.",
            "Borrar", "rojo", async () =>
            {
                var (doc, err) = await SolicitudesWebService.Llamar("borrar", new()
                {
                    ["ids"] = new[] { _fichaId },
                });
                // Success needs borradas of at least one. Otherwise the status shows the call
                // error, else the first no_borradas message for this id, else a fallback text.
                if (doc is null || SolicitudesWebService.Num(doc.Value, "borradas") < 1)
                {
                    var msgNo = doc is null ? null : SolicitudesWebService.Lista(doc.Value, "no_borradas")
                        .Select(r => SolicitudesWebService.Txt(r, "msg")).FirstOrDefault();
                    EstadoFicha = err ?? msgNo ?? "No se pudo borrar.";
                    EstadoFichaEsError = true;
                    return;
                }
                // Closes the panel, then reports on the list status line and reloads the list.
                CerrarFicha();
                Aviso("Solicitud borrada.", false);
                await Cargar();
            });
    }

    /// <summary>
    /// Reopening sets COTIZADA, which makes the draft editable again when no quote id exists.
    /// </summary>
    [RelayCommand]
    private void ReabrirFicha() => CambiarEstado("COTIZADA", "¿Reabrir esta solicitud?",
        "Vuelve a «Cotización lista» para revisarla de nuevo.", "Reabrir", "verde");

    /// <summary>
    /// One-request state change behind accept, reject, discard and reopen; the target state is
    /// fixed when the dialog opens, while _fichaId is read when the action runs.
    /// </summary>
    private void CambiarEstado(string estado, string titulo, string texto, string boton, string tono)
    {
        Preguntar(titulo, texto, boton, tono, async () =>
        {
            var (doc, err) = await SolicitudesWebService.Llamar("estado",
                new() { ["ids"] = new[] { _fichaId }, ["estado"] = estado });
            if (doc is null)
            {
                EstadoFicha = err ?? "No se pudo cambiar el estado.";
                EstadoFichaEsError = true;
                return;
            }
            EstadoFicha = "Estado actualizado.";
            EstadoFichaEsError = false;
            await CargarFicha(_fichaId, nueva: false);
        });
    }

    /// <summary>
    /// Downloads the quote PDF by request id, names the file after the quote number and opens it.
    /// </summary>
    [RelayCommand]
    private async Task VerCotizacion()
    {
        EstadoFicha = "Descargando la cotización…";
        EstadoFichaEsError = false;
        var (path, err) = await SolicitudesWebService.Descargar("pdf", _fichaId,
            $"Cotizacion-{FichaVentaId}-Evrera.pdf");
        if (path is null)
        {
            EstadoFicha = err ?? "No se pudo descargar.";
            EstadoFichaEsError = true;
            return;
        }
        PrivoRix.Services.Plataforma.AbrirEnSistema(path);
        EstadoFicha = "Cotización guardada en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(path);
    }

    /// <summary>
    /// nueva true prepares a fresh panel with a placeholder title, cleared status, the last used
    /// tab and no selected message; false keeps tab, status and selection for a refresh after an
    /// action. The panel opens before the request so the loading state shows. On failure the
    /// earlier content is not cleared and only the error is shown.
    /// </summary>
    private async Task CargarFicha(long id, bool nueva)
    {
        _fichaId = id;
        if (nueva)
        {
            FichaTitulo = $"Solicitud N° {id}";
            FichaSub = "";
            EstadoFicha = "";
            FichaPestania = _ultimaPestania;
            MensajeSel = null;
        }
        FichaCargando = true;
        FichaAbierta = true;
        // sin_html 1 keeps message bodies out of this reply; AbrirConFormato fetches the HTML on
        // demand.
        var (doc, err) = await SolicitudesWebService.Llamar("detalle",
            new() { ["id"] = id, ["sin_html"] = 1 });
        FichaCargando = false;
        if (doc is null)
        {
            EstadoFicha = err ?? "No se pudo abrir la solicitud.";
            EstadoFichaEsError = true;
            return;
        }
        PintarFicha(doc.Value);
        // la fila se apaga al abrirla para no esperar a refrescar la lista
        var fila = Filas.FirstOrDefault(f => f.Id == id);
        // Clears the row's unread count locally so the list reflects the opening without a reload.
        if (fila is not null && fila.NoLeidos > 0)
            fila.NoLeidos = 0;
    }
}
