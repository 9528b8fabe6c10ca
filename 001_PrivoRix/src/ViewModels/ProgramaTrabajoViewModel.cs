/*
 * Builds a weekly work program grid from Monday to Saturday. It reads program entries, works and
 * crews through TerrenoService and lays them out as line header rows and crew rows, with one cell
 * of cards per day. Cargar is the single rebuild point: week navigation, the work filter and every
 * write (new, edit, mark, unmark, remove, copy week) call it afterwards, and it also recomputes
 * the counters. New entries come from the "new" form, one per checked day, and single cards are
 * edited in the side panel. Removals and week copies wait in a one-slot confirmation, and Esc
 * closes whichever overlay is on top.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// El programa de trabajo: la semana de cada cuadrilla, obra por obra. Lo arma la
/// oficina y la cuadrilla lo ve en su teléfono, sin papel; siempre se puede cambiar.
/// Marcar una actividad como hecha avanza la obra, igual que hoy en el teléfono.
/// </summary>
public partial class ProgramaTrabajoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // Solo refrescar: los paneles y el texto a medio escribir mandan.
    public bool PuedeRefrescarSolo => !NuevoAbierto && !ConfirmarAbierto && !PanelAbierto;
    /// <summary>
    /// A refresh is the full Cargar rebuild, so the day columns, rows, legend and counters are all
    /// recreated.
    /// </summary>
    public void Refrescar() => Cargar();

    /// <summary>
    /// Navigation callback, which may be null; IrACuadrillas then does nothing.
    /// </summary>
    private readonly Action<string>? _irA;
    /// <summary>Lunes de la semana que se ve.</summary>
    private DateTime _lunes;

    /// <summary>Programar, marcar y quitar es oficina (terr_editar); lo lee quien ve de terreno.</summary>
    public bool PuedeEditar => Session.HasPerm("terr_editar");
    /// <summary>
    /// The tables this live view reports it depends on.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "terr_programa", "terr_cuadrillas", "terr_avances" };

    /// <summary>
    /// Week caption, rewritten by each Cargar.
    /// </summary>
    [ObservableProperty] private string _semanaTxt = "";
    /// <summary>
    /// Status line; Aviso always sets it together with EstadoEsError.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Six day columns, cleared and refilled by each Cargar.
    /// </summary>
    public ObservableCollection<DiaPrograma> Dias { get; } = new();
    /// <summary>
    /// A flat list mixing line header rows (EsLinea) with crew rows that follow their header.
    /// </summary>
    public ObservableCollection<FilaPrograma> Filas { get; } = new();
    public ObservableCollection<ObraLeyenda> Leyenda { get; } = new();
    /// <summary>El filtro de obra: "Todas las obras" y después las de la leyenda.</summary>
    public List<ObraLeyenda> ObrasFiltro { get; private set; } = new();
    /// <summary>
    /// Work filter selection; Id 0 is the "all works" entry.
    /// </summary>
    [ObservableProperty] private ObraLeyenda? _obraSel;
    /// <summary>
    /// True while Cargar replaces ObrasFiltro and ObraSel, so OnObraSelChanged does not call Cargar
    /// again from inside Cargar.
    /// </summary>
    private bool _armandoObras;

    /// <summary>
    /// Counters are kept as text; KCumplimiento stays "—" when the week has no entries.
    /// </summary>
    [ObservableProperty] private string _kProgramadas = "0";
    [ObservableProperty] private string _kHechas = "0";
    [ObservableProperty] private string _kPendientes = "0";
    [ObservableProperty] private string _kAtrasadas = "0";
    [ObservableProperty] private string _kCumplimiento = "—";
    [ObservableProperty] private bool _sinCuadrillas;

    public ProgramaTrabajoViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // DayOfWeek runs Sunday=0 to Saturday=6, so (d+6)%7 is the number of days back to Monday:
        // Wednesday 3 gives 9%7=2, and Sunday 0 gives 6, which is the Monday before.
        _lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek) + 6) % 7);
        // The database is read as soon as the view model is built.
        Cargar();
    }

    public DateTime Lunes => _lunes;
    /// <summary>
    /// Sets the message and its error flag together so the two never disagree.
    /// </summary>
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    /// <summary>Un color por obra, en el orden de su Id; se repiten si hay más obras que colores.</summary>
    private static readonly string[] Colores =
        { "#0078D4", "#107C10", "#D13438", "#8764B8", "#B25E00", "#038387", "#C239B3", "#4F6BED", "#6B6B6B" };

    [RelayCommand]
    private void SemanaAnterior()
    {
        // Stepping by whole weeks keeps _lunes on a Monday.
        _lunes = _lunes.AddDays(-7);
        Cargar();
    }

    [RelayCommand]
    private void SemanaSiguiente()
    {
        _lunes = _lunes.AddDays(7);
        Cargar();
    }

    [RelayCommand]
    private void IrAHoy()
    {
        // Same Monday formula as the constructor.
        _lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek) + 6) % 7);
        Cargar();
    }

    /// <summary>Sin cuadrillas no hay programa: lleva a armarlas.</summary>
    [RelayCommand]
    private void IrACuadrillas() => _irA?.Invoke("Cuadrillas");

    /// <summary>Arma las columnas de días y las filas de cada cuadrilla con lo programado.</summary>
    [RelayCommand]
    private void Cargar()
    {
        // Any failure becomes an error status, and the collections stay as far as the rebuild got.
        try
        {
            using var conn = Db.Open();
            // Six days, Monday to Saturday; Sunday is never shown.
            var dias = Enumerable.Range(0, 6).Select(k => _lunes.AddDays(k)).ToList();
            SemanaTxt = $"Semana del {_lunes:dd-MM} al {_lunes.AddDays(5):dd-MM-yyyy}";
            Dias.Clear();
            foreach (var dia in dias) Dias.Add(new DiaPrograma { Fecha = dia });

            // Loads Monday through Saturday before any work filter is applied.
            var programa = TerrenoService.Programa(conn, _lunes, _lunes.AddDays(5));
            // Annulled works are dropped, and ordering by Id keeps each work's color position
            // stable between reloads.
            var obras = TerrenoService.Obras(conn).Where(o => o.Estado != "ANULADA").OrderBy(o => o.Id).ToList();
            // Colors cycle by position: with nine colors, the tenth work (k=9) gets the first
            // color again.
            var color = obras.Select((o, k) => (o.Id, Colores[k % Colores.Length]))
                             .ToDictionary(x => x.Id, x => x.Item2);

            // Works missing from the color map, such as annulled ones that still have entries,
            // fall back to gray.
            IBrush MkBrush(long obra, double op) =>
                new SolidColorBrush(Color.Parse(color.TryGetValue(obra, out var hex) ? hex : "#6B6B6B"), 1) { Opacity = op };

            Leyenda.Clear();
            // Finished works appear in the legend only if they have entries this week; the
            // unfiltered week decides this.
            foreach (var o in obras.Where(o => o.Estado != "TERMINADA" || programa.Any(p => p.ObraId == o.Id)))
                Leyenda.Add(new ObraLeyenda { Id = o.Id, Nombre = o.Nombre, Color = MkBrush(o.Id, 1) });

            // Remembers the selection by Id, because the filter items are new objects on each
            // load.
            var elegida = ObraSel?.Id ?? 0;
            _armandoObras = true;
            // "Todas las obras" primero; la obra elegida se conserva si sigue en la lista.
            ObrasFiltro = new[] { new ObraLeyenda { Id = 0, Nombre = "Todas las obras", Color = Brushes.Transparent } }
                .Concat(Leyenda).ToList();
            OnPropertyChanged(nameof(ObrasFiltro));
            // Restores the same work if it is still listed; otherwise falls back to "Todas las
            // obras".
            ObraSel = ObrasFiltro.FirstOrDefault(o => o.Id == elegida) ?? ObrasFiltro[0];
            _armandoObras = false;
            // Filtering happens after the legend is built, so the legend still lists every work of
            // the week.
            if (ObraSel is { Id: > 0 } os)
                programa = programa.Where(p => p.ObraId == os.Id).ToList();

            Filas.Clear();
            var cuadrillas = TerrenoService.Cuadrillas(conn);
            // Drives the empty state that offers IrACuadrillas.
            SinCuadrillas = cuadrillas.Count == 0;
            // Crews without a line are grouped under "Sin línea"; groups keep the order in which
            // their first crew appears.
            foreach (var linea in cuadrillas.GroupBy(c => c.Linea.Length > 0 ? c.Linea : "Sin línea"))
            {
                // Header row for the line, in upper case.
                Filas.Add(new FilaPrograma { EsLinea = true, Linea = linea.Key.ToUpperInvariant() });
                foreach (var c in linea)
                {
                    // Masters are joined with " · " and helpers one per line, each as name and
                    // role.
                    Filas.Add(new FilaPrograma
                    {
                        Cuadrilla = c.Nombre,
                        Maestro = string.Join(" · ", c.Miembros.Where(m => m.Maestro).Select(m => $"{m.Nombre} ({m.RolNombre})")),
                        Ayudantes = string.Join("\n", c.Miembros.Where(m => !m.Maestro).Select(m => $"{m.Nombre} ({m.RolNombre})")),
                        Celdas = dias.Select(d =>
                        {
                            // Matches on the date part only, so a time stored on the entry does
                            // not move it to another cell.
                            var items = programa
                                .Where(p => p.CuadrillaId == c.Id && p.Fecha.Date == d.Date)
                                .Select(p => new TarjetaPrograma { A = p, Color = MkBrush(p.ObraId, 1) })
                                .ToList();
                            return new CeldaPrograma { CuadrillaId = c.Id, Fecha = d, Actividades = items };
                        }).ToList()
                    });
                }
            }

            // Counters use the filtered list, so they follow the selected work.
            var hechas = programa.Count(p => p.Hecha);
            KProgramadas = programa.Count.ToString();
            KHechas = hechas.ToString();
            KPendientes = (programa.Count - hechas).ToString();
            // Overdue status is judged against today, whatever week is on screen.
            KAtrasadas = programa.Count(p => p.Atrasada(DateTime.Today)).ToString();
            // Example: 3 done of 8 is 37.5, which format "0" shows as "38 %".
            KCumplimiento = programa.Count > 0
                ? (hechas * 100.0 / programa.Count).ToString("0", InvComun.Cl) + " %" : "—";
        }
        catch (Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }
    }

    // --- Programar una actividad (oficina; el teléfono la lee en su cuadrilla) ---

    [ObservableProperty] private bool _nuevoAbierto;
    [ObservableProperty] private PrivoRix.Models.ComboItem? _nCuadrilla;
    [ObservableProperty] private PrivoRix.Models.ComboItem? _nObra;

    public List<PrivoRix.Models.ComboItem> CuadrillasCombo { get; private set; } = new();
    public List<PrivoRix.Models.ComboItem> ObrasCombo { get; private set; } = new();
    /// <summary>Las actividades del estado de avance de la obra elegida, para sugerir.</summary>
    public List<string> ActividadesProtocolo { get; private set; } = new();
    /// <summary>
    /// Maps suggested activity text to its protocol item id, with case-insensitive keys;
    /// OnNObraChanged rebuilds it.
    /// </summary>
    private Dictionary<string, long> _items = new();
    public ObservableCollection<DiaCheck> NDias { get; } = new();
    [ObservableProperty] private string _nActividad = "";
    [ObservableProperty] private string _nTorre = "";
    [ObservableProperty] private string _nPiso = "";
    [ObservableProperty] private string _nError = "";
    [ObservableProperty] private string _nProtocolo = "";

    /// <summary>Arranca en hoy: si el lunes de arriba es otra semana, arranca el lunes de esa.</summary>
    [RelayCommand]
    private void Nueva() =>
        AbrirNueva(0, DateTime.Today >= _lunes && DateTime.Today <= _lunes.AddDays(5) ? DateTime.Today : _lunes);

    /// <summary>El click en el "+" de un casillero: esa cuadrilla y ese día, ya marcado.</summary>
    public void AbrirNueva(CeldaPrograma c) => AbrirNueva(c.CuadrillaId, c.Fecha);

    /// <summary>
    /// Needs the office permission; a cuadrillaId of 0, or an unknown one, leaves the crew
    /// placeholder selected.
    /// </summary>
    private void AbrirNueva(long cuadrillaId, DateTime dia)
    {
        if (!PuedeEditar) { Aviso("Programar pide el permiso «Registrar y corregir (oficina)».", true); return; }
        // The connection is only held while the crew list is read.
        using (var conn = Db.Open())
            CuadrillasCombo = new[] { new PrivoRix.Models.ComboItem(0, "(Elige la cuadrilla)") }
                .Concat(TerrenoService.Cuadrillas(conn).Select(c => new PrivoRix.Models.ComboItem(c.Id, c.Nombre + " · " + (c.Linea.Length > 0 ? c.Linea + " · " : "") + c.Integrantes))).ToList();
        ObrasCombo = TerrenoComun.ComboObras(true, "(Elige la obra)");
        OnPropertyChanged(nameof(CuadrillasCombo));
        OnPropertyChanged(nameof(ObrasCombo));
        NCuadrilla = CuadrillasCombo.FirstOrDefault(c => c.Id == cuadrillaId) ?? CuadrillasCombo[0];
        // Clearing first ensures OnNObraChanged fires for the placeholder, which resets _items and
        // the hint even if the same item was selected before.
        NObra = null;
        NObra = ObrasCombo[0];
        // Chained assignment clears all four text fields.
        NActividad = NTorre = NPiso = NError = "";
        NDias.Clear();
        // Day checkboxes copy the visible week; only the starting day comes marked, labelled with
        // the first three letters of the day name and the date.
        foreach (var d in Dias)
            NDias.Add(new DiaCheck { Fecha = d.Fecha, Nombre = $"{d.Nombre[..3]} {d.FechaTxt}", Marcado = d.Fecha.Date == dia.Date });
        // The form becomes visible only after all its fields are ready.
        NuevoAbierto = true;
    }

    [RelayCommand] private void CerrarNuevo() => NuevoAbierto = false;

    /// <summary>Marca de lunes a viernes.</summary>
    [RelayCommand]
    private void TodaLaSemana()
    {
        // Marks Monday to Friday, leaves Saturday as it was, and never unmarks.
        foreach (var d in NDias.Take(5)) d.Marcado = true;
    }

    /// <summary>[Guardar] de Nueva: un casillero por cada día marcado.</summary>
    [RelayCommand]
    private void GuardarNuevo()
    {
        // Checks run in this order: crew, then work, then zone, and the first failure is the one
        // shown.
        if (NCuadrilla is not { Id: > 0 })
        {
            NError = "Elige la cuadrilla.";
            return;
        }

        if (NObra is not { Id: > 0 })
        {
            NError = "Elige la obra.";
            return;
        }

        // An empty zone is allowed and later sent as 0.
        if (NPiso.Trim().Length > 0 && !int.TryParse(NPiso.Trim(), out _))
        {
            NError = "La zona es un número.";
            return;
        }

        // Only an exact trimmed match to a suggestion links the protocol item; any other text is
        // sent as free text with no item.
        long? itemId = _items.TryGetValue(NActividad.Trim(), out var iid) ? iid : null;
        // Sends one date per marked day and gets back how many entries were created, or an error.
        var (n, err) = TerrenoService.Programar(
            NDias.Where(d => d.Marcado).Select(d => d.Fecha).ToList(), NCuadrilla.Id, NObra.Id,
            itemId, NActividad, NTorre, int.TryParse(NPiso.Trim(), out var zona) ? zona : 0);
        // On error the form stays open with the message and nothing is reloaded.
        if (err != null)
        {
            NError = err;
            return;
        }

        // Example: n=1 reads "Actividad programada.", and n=3 reads "Actividad programada en 3
        // días."
        NuevoAbierto = false;
        Cargar();
        Aviso($"Actividad programada{(n == 1 ? "" : $" en {n} días")}. " +
              "La cuadrilla la ve en su teléfono.", false);
    }

    /// <summary>Cambiar la obra de Nueva trae las actividades de su estado de avance.</summary>
    partial void OnNObraChanged(PrivoRix.Models.ComboItem? value)
    {
        // A new dictionary, so suggestions from the previous work never carry over.
        _items = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        NProtocolo = "";
        if (value is { Id: > 0 })
        {
            using var conn = Db.Open();
            var obra = TerrenoService.Obra(conn, value.Id);
            // A work that cannot be found is treated like one without items.
            var items = obra == null ? new List<TerrenoService.ItemProtocolo>() : TerrenoService.ItemsDeObra(conn, obra.Id);
            if (items.Count > 0)
            {
                // When the items come from more than one protocol, every key is prefixed with its
                // protocol name so the sources can be told apart.
                var varios = items.Select(i => i.ProtocoloId).Distinct().Count() > 1;
                var protocolos = varios
                    ? TerrenoService.Protocolos(conn).ToDictionary(p => p.Id, p => p.Nombre)
                    : new Dictionary<long, string>();
                // Key format is "[protocol › ][group · ]name"; when two items produce the same
                // key, the later one's id wins.
                foreach (var it in items)
                    _items[(varios && protocolos.TryGetValue(it.ProtocoloId, out var prot) ? prot + " › " : "") +
                           (it.Grupo.Length > 0 ? it.Grupo + " · " : "") + it.Nombre] = it.Id;
                NProtocolo = varios
                    ? "Actividades de los estados de avance de esta obra: elige una (o escribe otra cosa si no está)."
                    : "Actividades del estado de avance de esta obra: elige una (o escribe otra cosa si no está).";
            }
            else
                NProtocolo = "Esta obra todavía no tiene estado de avance: escribe la actividad. Asígnale uno en " + MainViewModel.TituloObras() + ".";
        }
        // With no work chosen the suggestion list ends up empty.
        ActividadesProtocolo = _items.Keys.ToList();
        OnPropertyChanged(nameof(ActividadesProtocolo));
    }

    /// <summary>Marca la actividad como hecha a nombre del primer integrante de la cuadrilla.</summary>
    public void Marcar(TarjetaPrograma t)
    {
        // Cards that cannot be marked are ignored silently.
        if (!t.PuedeMarcar)
            return;
        long maestro;
        // The marking worker is the crew's first member, or 0 if the crew is not found or has no
        // members.
        using (var c = Db.Open())
            maestro = TerrenoService.Cuadrillas(c, false).FirstOrDefault(x => x.Id == t.A.CuadrillaId)
                          ?.Miembros.FirstOrDefault()?.TrabajadorId ?? 0;
        // ok tells whether the work's advance was also marked, which picks the message; an error
        // message takes precedence.
        var (ok, err) = TerrenoService.MarcarPrograma(t.A.Id, maestro, "Marcada desde la oficina");
        // Reloads in every outcome so the card shows its real state.
        Cargar();
        Aviso(err ?? (ok ? "Actividad hecha: el avance de la obra quedó marcado." : "Actividad marcada como hecha."), err != null);
    }

    public void Desmarcar(TarjetaPrograma t)
    {
        if (!t.PuedeDesmarcar)
            return;
        // Unmarking only reverts the program entry; the message points to where the work's advance
        // is undone.
        var err = TerrenoService.DesmarcarPrograma(t.A.Id);
        Cargar();
        Aviso(err ?? "La actividad volvió a pendiente (el avance de la obra, si se marcó, se deshace en «Ejecutado de la obra»).", err != null);
    }

    public void Quitar(TarjetaPrograma t)
    {
        if (!t.PuedeQuitar)
            return;
        // Removal waits for confirmation; the lambda captures the card.
        Confirmar($"¿Quitar «{t.Actividad}» del {t.A.Fecha:dd-MM} de {t.A.Cuadrilla}?", "Quitar", () =>
        {
            var err = TerrenoService.QuitarPrograma(t.A.Id);
            Cargar();
            Aviso(err ?? "Actividad quitada del programa.", err != null);
        });
    }

    /// <summary>Copia la semana entera a la siguiente: el programa viene casi igual cada semana.</summary>
    [RelayCommand]
    private void CopiarSemana()
    {
        // Without permission it returns without any message.
        if (!PuedeEditar)
            return;
        // The target week is Monday+7 to Saturday+12.
        Confirmar($"¿Copiar el programa de esta semana a la siguiente ({_lunes.AddDays(7):dd-MM} al {_lunes.AddDays(12):dd-MM})?" +
                  " Todo queda pendiente.", "Copiar", () =>
        {
            // After copying, the view moves to the next week, which is why the message says "esta
            // semana".
            var n = TerrenoService.CopiarSemanaPrograma(_lunes);
            _lunes = _lunes.AddDays(7);
            Cargar();
            Aviso(n == 0 ? "No había nada nuevo que copiar." : $"{n} actividades copiadas a esta semana.", false);
        });
    }

    /// <summary>Cambiar la obra recarga el programa: se deja de mostrar lo que no es de esa obra.</summary>
    partial void OnObraSelChanged(ObraLeyenda? value)
    {
        // Only user changes reload; changes made inside Cargar are skipped.
        if (!_armandoObras)
            Cargar();
    }

    // --- Confirmación ---

    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Aceptar";
    /// <summary>
    /// Single pending action; a new Confirmar replaces whatever was waiting.
    /// </summary>
    private Action? _alConfirmar;

    private void Confirmar(string texto, string boton, Action accion)
    {
        ConfirmarTexto = texto;
        ConfirmarBoton = boton;
        _alConfirmar = accion;
        ConfirmarAbierto = true;
    }

    /// <summary><c>Esc</c> cierra lo que está más arriba; devuelve false si no había nada abierto.</summary>
    public bool CerrarLoDeArriba()
    {
        // Closes in priority order: confirmation first, then the new form, then the panel.
        if (ConfirmarAbierto)
            CancelarConfirmar();
        else if (NuevoAbierto)
            NuevoAbierto = false;
        else if (PanelAbierto)
            PanelAbierto = false;
        else
            return false;
        return true;
    }

    /// <summary>
    /// Cancelling drops the pending action so a later Accept cannot run it.
    /// </summary>
    [RelayCommand] private void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }
    /// <summary>
    /// The action is taken and cleared before it runs, so an action that opens a new confirmation
    /// keeps its own pending action.
    /// </summary>
    [RelayCommand] private void AceptarConfirmar() { ConfirmarAbierto = false; var a = _alConfirmar; _alConfirmar = null; a?.Invoke(); }

    // --- Panel de una actividad: día, cuadrilla, zona y quién trabaja ---

    [ObservableProperty] private bool _panelAbierto;
    [ObservableProperty] private TarjetaPrograma? _sel;
    [ObservableProperty] private DateTime? _eFecha;
    [ObservableProperty] private PrivoRix.Models.ComboItem? _eCuadrilla;
    [ObservableProperty] private string _eActividad = "";
    [ObservableProperty] private string _eTorre = "";
    [ObservableProperty] private string _ePiso = "";
    [ObservableProperty] private string _eObs = "";
    [ObservableProperty] private string _eError = "";
    [ObservableProperty] private string _avanceObraTxt = "";
    [ObservableProperty] private double _avanceObraPct;
    /// <summary>
    /// Read by OnECuadrillaChanged to skip resetting the people list.
    /// </summary>
    private bool _abriendo;

    public ObservableCollection<PersonaDia> EPersonal { get; } = new();
    public ObservableCollection<PartidaPanel> EPartidas { get; } = new();
    public List<string> EActividades { get; private set; } = new();
    private Dictionary<string, long> _eItems = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Crews by id for ArmarPersonal and GuardarPanel; an unknown id counts as a crew with no
    /// members.
    /// </summary>
    private Dictionary<long, TerrenoService.Cuadrilla> _cuadrillas = new();

    /// <summary>
    /// Panel width, 440 when open and 0 when closed; OnPanelAbiertoChanged raises its change.
    /// </summary>
    public double AnchoPanel => PanelAbierto ? 440 : 0;
    public IBrush AvanceObraColor => RecordatoriosViewModel.ColorAvance(AvanceObraPct);
    /// <summary>Lo hecho ya no se edita.</summary>
    public bool EEditable => Sel?.A is { Hecha: false } && PuedeEditar;
    public string ETitulo => Sel?.Actividad ?? "";
    public string EObra => Sel?.Obra ?? "";
    public IBrush EColor => Sel?.Color ?? Brushes.Gray;
    public string EEstado => Sel?.EstadoTxt ?? "";
    public IBrush EEstadoFg => Sel?.EstadoFg ?? Brushes.Gray;

    /// <summary>Todos los trabajadores, los de la cuadrilla primero; sin elegidos se marca la cuadrilla entera.</summary>
    private void ArmarPersonal(long cuadrillaId, IReadOnlyList<long> elegidos)
    {
        // Lists every worker with a positive Id; with no chosen people the whole crew comes
        // marked.
        EPersonal.Clear();
        var cuadrilla = _cuadrillas.TryGetValue(cuadrillaId, out var c) ? c : null;
        var deLaCuadrilla = cuadrilla?.Miembros.ToDictionary(m => m.TrabajadorId, m => m.RolNombre)
                            ?? new Dictionary<long, string>();
        var marcados = elegidos.Count > 0 ? elegidos.ToHashSet() : deLaCuadrilla.Keys.ToHashSet();
        // OrderByDescending on a bool puts crew members (true) first, then everyone by name.
        foreach (var t in TerrenoComun.ComboTrabajadores(true, "").Where(x => x.Id > 0)
                     .OrderByDescending(x => deLaCuadrilla.ContainsKey(x.Id)).ThenBy(x => x.Nombre))
            EPersonal.Add(new PersonaDia
            {
                Id = t.Id,
                Nombre = t.Nombre,
                Rol = deLaCuadrilla.TryGetValue(t.Id, out var rol) ? rol : "",
                Marcado = marcados.Contains(t.Id)
            });
    }

    [RelayCommand] private void CerrarPanel() => PanelAbierto = false;

    /// <summary>[Guardar] del panel: si trabaja la cuadrilla completa no se guarda la lista de personas.</summary>
    [RelayCommand]
    private void GuardarPanel()
    {
        // No card selected means nothing to save.
        if (Sel == null)
            return;
        if (EFecha == null)
        {
            EError = "Elige el día.";
            return;
        }

        if (ECuadrilla == null)
        {
            EError = "Elige la cuadrilla.";
            return;
        }

        // If the zone is empty, TryParse is skipped and zona stays 0.
        var zona = 0;
        if (EPiso.Trim().Length > 0 && !int.TryParse(EPiso.Trim(), out zona))
        {
            EError = "La zona es un número.";
            return;
        }

        var personal = EPersonal.Where(p => p.Marcado).Select(p => p.Id).ToList();
        // At least one person must be marked.
        if (personal.Count == 0)
        {
            EError = "Marca al menos a una persona que trabaje ese día.";
            return;
        }

        // A crew that cannot be found gives an empty set, so any marked list is kept as it is.
        var deLaCuadrilla = _cuadrillas.TryGetValue(ECuadrilla.Id, out var c)
            ? c.Miembros.Select(m => m.TrabajadorId).ToHashSet()
            : new HashSet<long>();
        // Example: crew {4,7} with {7,4} marked sends an empty list, meaning the whole crew; with
        // only {4} marked, [4] is sent.
        if (deLaCuadrilla.SetEquals(personal))
            personal.Clear();

        // Same exact-match rule as the new form: other text is sent without an item.
        long? itemId = _eItems.TryGetValue(EActividad.Trim(), out var iid) ? iid : null;
        var err = TerrenoService.EditarPrograma(Sel.A.Id, EFecha.Value, ECuadrilla.Id, itemId, EActividad, ETorre, zona, EObs, personal);
        // On error the panel stays open with the message.
        if (err != null)
        {
            EError = err;
            return;
        }

        PanelAbierto = false;
        Cargar();
        Aviso("Actividad guardada. La cuadrilla ve el cambio en su teléfono.", false);
    }

    [RelayCommand]
    private void QuitarDesdePanel()
    {
        if (Sel == null)
            return;
        // Closes the panel before the removal confirmation appears.
        PanelAbierto = false;
        Quitar(Sel);
    }

    partial void OnPanelAbiertoChanged(bool value) => OnPropertyChanged(nameof(AnchoPanel));

    /// <summary>Otra cuadrilla: se marca su gente.</summary>
    partial void OnECuadrillaChanged(PrivoRix.Models.ComboItem? value)
    {
        // Skipped while opening, on a null value or with no card; otherwise picks made for the
        // previous crew are discarded.
        if (_abriendo || value == null || Sel == null)
            return;
        // An empty selection marks every member of the new crew.
        ArmarPersonal(value.Id, Array.Empty<long>());
    }

    /// <summary>
    /// Keeps the progress color in step with the percentage.
    /// </summary>
    partial void OnAvanceObraPctChanged(double value) => OnPropertyChanged(nameof(AvanceObraColor));
}
