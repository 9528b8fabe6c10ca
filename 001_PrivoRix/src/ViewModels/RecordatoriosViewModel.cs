using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// La pestaña Recordatorios, al estilo de Microsoft To Do. A la izquierda, las listas
/// (Hoy, Programados, Todos, Con prioridad, Terminados, las listas propias, las obras y el plan);
/// a la derecha, las tareas, agrupadas por día cuando toca. Cada tarea puede tener subtareas
/// (se abren con la flecha) y su propio plazo.
/// </summary>
public partial class RecordatoriosViewModel : ObservableObject
{
    /// <summary>Tipo de lista del plan: las tareas sin asignar.</summary>
    public const string SinAsignar = "SIN";
    /// <summary>Tipo de lista del plan: las tareas privadas de uno.</summary>
    public const string SoloMias = "MIA";

    /// <summary>Lo que cargué, para no volver a la base de datos al cambiar de lista.</summary>
    private List<RecordatoriosService.Recordatorio> _todos = new();
    private List<RecordatoriosService.Lista> _listas = new();
    private Dictionary<long, string> _obras = new();
    /// <summary>Las obras para el filtro, ya ordenadas.</summary>
    public List<ComboItem> ObrasFiltro { get; private set; } = new();

    /// <summary>El filtro por obra: con una elegida, solo se ven sus tareas.</summary>
    [ObservableProperty]
    private ComboItem _obraFiltro;

    partial void OnObraFiltroChanged(ComboItem value)
    {
        // While the obra filter's choices are being rebuilt, a change here must not rebuild the
        // screen. Otherwise every intermediate value would trigger a full Armar.
        if (!_armandoFiltro) Armar();
    }

    /// <summary>Mientras se rearma la lista de obras del filtro, cambiarlo no rearma la pantalla.</summary>
    private bool _armandoFiltro;

    /// <summary>
    /// Las listas fijas de la izquierda; cada ficha sabe qué mostrar con la clave <see cref="FichaRecordatorio.Clave"/>.
    /// <c>terminados</c> no es un día: son los cerrados.
    /// </summary>
    public ObservableCollection<FichaRecordatorio> Fichas { get; } = new()
    {
        new FichaRecordatorio { Clave = "hoy",        Nombre = "Hoy",            Icono = "IconCalendarioDia", Color = ColorWidget.Buscar("azul") },
        new FichaRecordatorio { Clave = "programados", Nombre = "Programados",    Icono = "IconCalendario",    Color = ColorWidget.Buscar("rojo") },
        new FichaRecordatorio { Clave = "todos",       Nombre = "Todos",          Icono = "IconListaVinetas",  Color = ColorWidget.Buscar("gris") },
        new FichaRecordatorio { Clave = "prioridad",   Nombre = "Con prioridad",  Icono = "IconAlerta",        Color = ColorWidget.Buscar("ambar") },
        new FichaRecordatorio { Clave = "terminados",  Nombre = "Terminados",     Icono = "IconOk",            Color = ColorWidget.Buscar("verde") },
    };

    /// <summary>Las listas que uno creó: las que se editan.</summary>
    public ObservableCollection<FilaLista> MisListas { get; } = new();
    /// <summary>Las obras: una lista por obra, con sus partidas.</summary>
    public ObservableCollection<FilaLista> ListasObras { get; } = new();
    public ObservableCollection<FilaLista> ListasPlan { get; } = new();

    /// <summary>Hay listas del plan.</summary>
    public bool HayPlan => ListasPlan.Count > 0;

    /// <summary>Todas las listas de la izquierda: las propias, las obras y el plan.</summary>
    private IEnumerable<FilaLista> TodasLasListas => MisListas.Concat(ListasObras).Concat(ListasPlan);

    /// <summary>Lo que abre el detalle de una tarea; lo pone la vista.</summary>
    public Action<long>? AbrirDetalle { get; set; }

    /// <summary>Abre el detalle de una tarea; las partidas y las subtareas no tienen.</summary>
    public void Abrir(ItemRecordatorio it)
    {
        // Partidas and subtasks have no detail, so nothing opens for them.
        if (!it.EsPartida && !it.EsSubtarea) AbrirDetalle?.Invoke(it.Id);
    }

    /// <summary>Si la tarea va en la lista del plan de ese tipo.</summary>
    private static bool EsDeLista(RecordatoriosService.Recordatorio r, string tipoPlan) => tipoPlan switch
    {
        SinAsignar => !TerrenoService.EsTipoDelPlan(r.Tipo) && !r.Privada,
        SoloMias => !TerrenoService.EsTipoDelPlan(r.Tipo) && r.Privada,
        _ => r.Tipo == tipoPlan,
    };

    /// <summary>Hay listas de obra.</summary>
    public bool HayObras => ListasObras.Count > 0;

    /// <summary>Lo que se ve en pantalla: un día, una lista, o «terminados» (lo cerrado de todo).</summary>
    public ObservableCollection<GrupoRecordatorios> Grupos { get; } = new();

    [ObservableProperty]
    private string _elegida = "hoy";

    partial void OnElegidaChanged(string value)
    {
        // These depend on Elegida, so they are raised by hand. Switching lists also clears the
        // notice.
        OnPropertyChanged(nameof(PuedeAgregar));
        OnPropertyChanged(nameof(EsListaPropia));
        OnPropertyChanged(nameof(EsListaPlan));
        Aviso = "";
    }

    [ObservableProperty]
    private string _tituloLista = "Hoy";

    [ObservableProperty]
    private ColorWidget _colorLista = ColorWidget.Buscar("azul");

    /// <summary>Cuántas cosas sin hacer hay en la lista: el número del lado del nombre, como en Microsoft To Do.</summary>
    [ObservableProperty]
    private int _cuentaLista;

    /// <summary>
    /// Las terminadas se quedan: se les pone un visto y se dejan en su lugar, como en Microsoft To Do.
    /// Este interruptor es para ver u ocultar acá; en la base de datos siempre quedan.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarTerminados;

    partial void OnMostrarTerminadosChanged(bool value)
    {
        OnPropertyChanged(nameof(BotonTerminados));
        Armar();
    }

    /// <summary>Para el botón: cuántas hay ocultas, así uno sabe si vale la pena mostrarlas.</summary>
    public string BotonTerminados => MostrarTerminados ? "Ocultar terminados" : $"Mostrar terminados ({TerminadosEnLista})";

    /// <summary>El mensaje cuando no hay nada, porque no es lo mismo "nada para hoy" que "está vacío lo que pedí".</summary>
    [ObservableProperty]
    private string _vacio = "";

    /// <summary>Está el encabezado con el avance (barra y porcentaje).</summary>
    [ObservableProperty]
    private bool _verAvance;

    [ObservableProperty]
    private double _avancePct;

    [ObservableProperty]
    private string _avanceTxt = "";

    /// <summary>Para saber cuántas hay cerradas sin tener que recorrer otra vez.</summary>
    [ObservableProperty]
    private int _terminadosEnLista;

    partial void OnTerminadosEnListaChanged(int value)
    {
        OnPropertyChanged(nameof(BotonTerminados));
    }

    public bool PuedeAgregar => Elegida.StartsWith('L') || Elegida.StartsWith('O')
        || Elegida is "hoy" or "programados" or "todos" or "PLAN-N" or "PLAN-M";

    /// <summary>
    /// These two plan keys are the ones that can't take a new task.
    /// </summary>
    public bool EsListaPlan => Elegida is "PLAN-P" or "PLAN-T";

    /// <summary>Las listas que uno creó: las que se pueden editar. Las de obra no se tocan acá.</summary>
    public bool EsListaPropia => Elegida.StartsWith('L');

    // El panel para crear o editar una lista.

    /// <summary>El panel de la lista está abierto.</summary>
    [ObservableProperty]
    private bool _listaAbierta;

    private long? _listaEditando;

    [ObservableProperty]
    private bool _listaEsEdicion;

    [ObservableProperty]
    private string _listaNombre = "";

    [ObservableProperty]
    private ColorWidget _listaColor = ColorWidget.Buscar("azul");

    public IReadOnlyList<ColorWidget> ColoresListas { get; } = ColorWidget.Todos.Where(c => !c.SinColor).ToList();

    [ObservableProperty]
    private string _listaError = "";

    [ObservableProperty]
    private string _listaTitulo = "Nueva lista";

    [ObservableProperty]
    private bool _listaBorrable;

    [ObservableProperty]
    private string _aviso = "";

    /// <summary>Verde si anduvo, rojo si el aviso es un error. No todo lo que informa es bueno.</summary>
    [ObservableProperty]
    private bool _avisoEsError;

    // La confirmación antes de borrar una lista.

    [ObservableProperty]
    private bool _borrarAbierto;

    [ObservableProperty]
    private string _borrarTexto = "";

    private FilaLista? _aBorrar;

    public RecordatoriosViewModel()
    {
        // Creating the initial lists may fail; the screen still loads with whatever exists.
        try { RecordatoriosService.ListasIniciales(); } catch { }
        Cargar();
    }

    /// <summary>El color de la barra de avance: de rojo a ámbar hasta la mitad, y de ámbar a verde.</summary>
    public static IBrush ColorAvance(double pct)
    {
        // The input is clamped to 0–100 and turned into 0–1. Worked example: 25 gives t = 0.5,
        // halfway from red to amber; 75 gives t = 0.5, halfway from amber to green; exactly 50 is
        // pure amber.
        pct = Math.Clamp(pct, 0, 100) / 100;
        var rojo = Color.Parse("#D13438");
        var ambar = Color.Parse("#D48A00");
        var verde = Color.Parse("#2E9E44");
        Color desde, hasta;
        double t;
        if (pct < 0.5)
        {
            desde = rojo;
            hasta = ambar;
            t = pct / 0.5;
        }
        else
        {
            desde = ambar;
            hasta = verde;
            t = (pct - 0.5) / 0.5;
        }
        // Each channel is interpolated separately and rounded, so the result stays within the two
        // end colors' byte range.
        byte Mezcla(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return new SolidColorBrush(Color.FromRgb(Mezcla(desde.R, hasta.R), Mezcla(desde.G, hasta.G), Mezcla(desde.B, hasta.B)));
    }

    /// <summary>El color del signo de prioridad.</summary>
    public static ColorWidget ColorPrioridad(int p) => p switch
    {
        3 => ColorWidget.Buscar("rojo"),
        2 => ColorWidget.Buscar("ambar"),
        1 => ColorWidget.Buscar("azul"),
        _ => ColorWidget.Buscar("gris"),
    };

    /// <summary>De dónde viene la tarea: la cuadrilla con su zona, o quien la anotó.</summary>
    private static string OrigenDe(RecordatoriosService.Recordatorio r)
        => r.Tipo == "PROGRAMA" ? "Cuadrilla " + r.Responsable + (r.ZonaRecinto.Length > 0 ? " · " + r.ZonaRecinto : "")
            : r.Tipo == "TAREA_PERSONAL" ? r.Responsable
            : r.Responsable;


    private FichaRecordatorio Ficha(string clave) => Fichas.First(f => f.Clave == clave);

    public void Elegir(string clave)
    {
        Elegida = clave;
        // Terminados shows closed items, so they are turned on there and off everywhere else.
        MostrarTerminados = clave == "terminados";
        Armar();
    }

    public void Armar()
    {
        // Marks which entry on the left is selected, across both the fixed views and the lists.
        foreach (var ed in Fichas) ed.Elegida = ed.Clave == Elegida;
        foreach (var ee in TodasLasListas) ee.Elegida = ee.Clave == Elegida;
        Grupos.Clear();
        VerAvance = false;

        var lista = TodasLasListas.FirstOrDefault(l => l.Clave == Elegida);
        var ficha = Fichas.FirstOrDefault(l => l.Clave == Elegida);
        TituloLista = lista?.Nombre ?? ficha?.Nombre ?? "";
        ColorLista = lista?.Color ?? ficha?.Color ?? ColorWidget.Todos[1];

        // El filtro por obra: solo las tareas de esa obra.
        long obraF = ObraFiltro?.Id ?? 0;
        // Only top-level tasks are listed; subtasks hang under their parent item. The obra filter
        // is ignored while an obra list is open, because that list already limits by its own obra
        // further down.
        IEnumerable<RecordatoriosService.Recordatorio> visibles = _todos.Where(r =>
            r.PadreId is null &&
            (obraF == 0 || r.ObraId == obraF || (lista?.EsObra ?? false)));

        bool verTerm = MostrarTerminados;

        // In plan lists, tasks are grouped by responsible person, with groups sorted by name.
        if (lista is not null && lista.EsPlan)
        {
            // Por responsable: lo de cada cuadrilla en su grupo.
            var doy = visibles.Where(r => EsDeLista(r, lista.TipoPlan)).ToList();
            TerminadosEnLista = doy.Count(r => r.Terminado);
            // verTerm decides whether finished tasks are drawn; the count above includes them
            // either way.
            foreach (var grupo in doy.Where(r => verTerm || !r.Terminado).GroupBy(r => r.Responsable).OrderBy(x => x.Key))
            {
                var grupoItem = new GrupoRecordatorios { Titulo = grupo.Key, Color = ColorLista };
                // Ordering by a nullable date puts tasks without a date first.
                foreach (var r in grupo.OrderBy(r => r.Fecha)) grupoItem.Items.Add(Item(r, ColorLista, r.ZonaRecinto));
                Grupos.Add(grupoItem);
            }
        }
        else if (lista is not null && !lista.EsObra)
        {
            var droys = new GrupoRecordatorios { Color = ColorLista };
            var droi = visibles.Where(r => r.ListaId == lista.Id).ToList();
            TerminadosEnLista = droi.Count(r => r.Terminado);
            foreach (var r in droi.Where(r => verTerm || !r.Terminado)) droys.Items.Add(Item(r, ColorLista, ""));
            Grupos.Add(droys);
        }
        else if (lista is not null && lista.EsObra)
        {
            var drol = new GrupoRecordatorios { Titulo = "Partidas", Color = ColorLista };
            try
            {
                using var c = Db.Open();
                var parts = RecordatoriosService.PartidasDeObra(c, lista.Id);
                int hechas = parts.Count(p => p.Terminada);
                VerAvance = parts.Count > 0;
                // Worked example: 3 of 8 partidas done gives 37.5, shown as "38 %" with the es-CL
                // format. With no partidas, the percentage stays 0 and the header is hidden.
                AvancePct = parts.Count > 0 ? hechas * 100.0 / parts.Count : 0;
                AvanceTxt = $"{hechas} de {parts.Count} partidas terminadas · " + AvancePct.ToString("0", CultureInfo.GetCultureInfo("es-CL")) + " %";
                TerminadosEnLista = hechas;
                foreach (var p in parts.Where(p => verTerm || !p.Terminada))
                {
                    drol.Items.Add(new ItemRecordatorio
                    {
                        Vm = this, EsPartida = true, Color = ColorLista, Titulo = p.Nombre,
                        AvanceTxt = $"{p.Hechos} de {p.Total} · " + p.Pct.ToString("0", CultureInfo.GetCultureInfo("es-CL"))
                            + " %" + (p.ComoSeRegistra.Length > 0 ? " · " + p.ComoSeRegistra.ToLowerInvariant() : ""),
                        Terminado = p.Terminada, Pct = p.Pct, Notas = p.Grupo,
                        Armando = false,
                    });
                }
            }
            catch { }
            Grupos.Add(drol);

            var tambien = visibles.Where(r => r.ObraId == lista.Id).ToList();
            // This adds on top of the finished partidas counted above, so the button's count
            // covers both groups of the obra.
            TerminadosEnLista += tambien.Count(r => r.Terminado);
            var droie = new GrupoRecordatorios { Titulo = "Tareas de la obra", Color = ColorLista };
            foreach (var r in tambien.Where(r => verTerm || !r.Terminado)) droie.Items.Add(Item(r, ColorLista, ""));
            Grupos.Add(droie);
        }
        else
        {
            switch (Elegida)
            {
                case "hoy":
                {
                    // Lo que vence hoy o antes.
                    var drol = new GrupoRecordatorios();
                    var hasta = visibles.Where(r => r.Fecha.HasValue && r.Fecha.Value.Date <= DateTime.Today).ToList();
                    TerminadosEnLista = hasta.Count(r => r.Terminado);
                    foreach (var r in hasta.Where(r => verTerm || !r.Terminado).OrderBy(r => r.Fecha))
                        drol.Items.Add(Item(r, ColorDe(r), OrigenDe(r)));
                    Grupos.Add(drol);
                    break;
                }
                case "programados":
                {
                    // Por día, cada uno con su título.
                    var tid = visibles.Where(r => r.Fecha is not null).ToList();
                    TerminadosEnLista = tid.Count(r => r.Terminado);
                    foreach (var gd in tid.Where(r => verTerm || !r.Terminado)
                        .GroupBy(r => r.Fecha!.Value.Date).OrderBy(x => x.Key))
                    {
                        // Days before today get a red header; today and later get gray.
                        var drolk = new GrupoRecordatorios { Titulo = Dia(gd.Key), Color = gd.Key < DateTime.Today ? ColorWidget.Buscar("rojo") : ColorWidget.Buscar("gris") };
                        foreach (var r in gd) drolk.Items.Add(Item(r, ColorDe(r), OrigenDe(r)));
                        Grupos.Add(drolk);
                    }
                    break;
                }
                case "todos":
                {
                    // Todo, agrupado por obra y por lista del plan.
                    var toduu = visibles.ToList();
                    TerminadosEnLista = toduu.Count(r => r.Terminado);
                    foreach (var l in ListasObras)
                    {
                        var drolm = new GrupoRecordatorios { Titulo = l.Nombre, Color = l.Color };
                        foreach (var r in toduu.Where(r => r.ObraId == l.Id && (verTerm || !r.Terminado)))
                            drolm.Items.Add(Item(r, TerrenoService.EsTipoDelPlan(r.Tipo) ? ColorDe(r) : l.Color, TerrenoService.EsTipoDelPlan(r.Tipo) ? OrigenDe(r) : ""));
                        if (drolm.Items.Count > 0) Grupos.Add(drolm);
                    }
                    foreach (var l in ListasPlan)
                    {
                        var drolm = new GrupoRecordatorios { Titulo = l.Nombre, Color = l.Color };
                        // Tasks tied to an obra are left out here because they already appeared
                        // under their obra above, so nothing shows twice.
                        foreach (var r in toduu.Where(r => EsDeLista(r, l.TipoPlan) && r.ObraId is null && (verTerm || !r.Terminado)))
                            drolm.Items.Add(Item(r, l.Color, TerrenoService.EsTipoDelPlan(r.Tipo) ? OrigenDe(r) : ""));
                        if (drolm.Items.Count > 0) Grupos.Add(drolm);
                    }
                    break;
                }
                case "prioridad":
                {
                    var drol = new GrupoRecordatorios();
                    var dpri = visibles.Where(r => r.Prioridad > 0 || r.Marcado).ToList();
                    TerminadosEnLista = dpri.Count(r => r.Terminado);
                    // Ordered from priority 3 down; flagged tasks with priority 0 come last.
                    foreach (var r in dpri.Where(r => verTerm || !r.Terminado).OrderByDescending(r => r.Prioridad))
                        drol.Items.Add(Item(r, ColorDe(r), OrigenDe(r)));
                    Grupos.Add(drol);
                    break;
                }
                case "terminados":
                {
                    var drol = new GrupoRecordatorios();
                    // The most recently closed come first.
                    var dter = visibles.Where(r => r.Terminado).OrderByDescending(r => r.TerminadoEn).ToList();
                    TerminadosEnLista = dter.Count;
                    foreach (var r in dter) drol.Items.Add(Item(r, ColorDe(r), OrigenDe(r)));
                    Grupos.Add(drol);
                    break;
                }
            }
        }

        // El número de la lista: lo que falta por hacer.
        CuentaLista = Grupos.Sum(g => g.Items.Count(i => !i.Terminado));
        // The empty message is chosen per view; lists and the rest share the generic one.
        Vacio = Grupos.Sum(g => g.Items.Count) > 0 ? "" : Elegida switch
        {
            "hoy" => "Nada para hoy.",
            "programados" => "Ninguna tarea con fecha.",
            "prioridad" => "Nada con prioridad ni bandera.",
            "terminados" => "Todavía no terminas ninguno.",
            _ => "Sin tareas. Agrega una con «Nueva tarea».",
        };
        // Raised here too because MostrarTerminados may have changed even when the count stayed
        // the same.
        OnPropertyChanged(nameof(BotonTerminados));
    }

    /// <summary>El título de un día en «Programados».</summary>
    private static string Dia(DateTime d)
    {
        // Dates are compared as whole days; the callers group by .Date, so the times are zero.
        if (d == DateTime.Today) return "Hoy";
        if (d == DateTime.Today.AddDays(1)) return "Mañana";
        if (d == DateTime.Today.AddDays(-1)) return "Ayer";
        if (d < DateTime.Today) return "Atrasados · " + d.ToString("dd-MM-yyyy");
        return Mayus(d.ToString("dddd d 'de' MMMM", CultureInfo.GetCultureInfo("es-CL")));
    }

    /// <summary>
    /// An empty string is returned as is; otherwise only the first letter is upper-cased, as the
    /// es-CL day names come lowercase.
    /// </summary>
    private static string Mayus(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>La tarea recién creada, para empezar a escribirla.</summary>
    public ItemRecordatorio? Nuevo { get; private set; }

    [RelayCommand]
    public void NuevoRecordatorio()
    {
        long? lsta = null, obr = null;
        DateTime? fec = null;

        // El planificador: las propias y las de la lista del plan.
        if (Elegida is "PLAN-N" or "PLAN-M")
        {
            var propia = MisListas.FirstOrDefault()?.Id;
            var rx = RecordatoriosService.Crear(
                propia,
                ObraFiltro is { Id: > 0 } o ? o.Id : null,
                null, "", null, 0, "TAREA", "", 0, Elegida == "PLAN-M");
            Cargar();
            // Cargar rebuilds every item, so the new one is looked up again by id. It stays null
            // if the current view or filter doesn't show it.
            Nuevo = Grupos.SelectMany(g => g.Items).FirstOrDefault(i => i.Id == rx);
            return;
        }

        // List keys are "L" plus the list id and "O" plus the obra id; anything else is a fixed
        // view.
        if (Elegida.StartsWith('L')) lsta = long.Parse(Elegida[1..]);
        else if (Elegida.StartsWith('O')) obr = long.Parse(Elegida[1..]);
        else
        {
            lsta = MisListas.FirstOrDefault()?.Id;
            // In Hoy and Programados a new task gets today's date, so it shows up in the view
            // where it was created.
            if (Elegida is "hoy" or "programados") fec = DateTime.Today;
            // Without any list of one's own, the fixed views have nowhere to put a task, so
            // nothing is created.
            if (lsta is null) return;
        }

        // If the key didn't give an obra, a chosen obra filter supplies it so the new task stays
        // visible under that filter.
        obr ??= ObraFiltro is { Id: > 0 } ? ObraFiltro.Id : null;
        long id = RecordatoriosService.Crear(lsta, obr, null, "", fec, 0, "TAREA", "", 0, false);
        Cargar();
        Nuevo = Grupos.SelectMany(g => g.Items).FirstOrDefault(i => i.Id == id);
        OnPropertyChanged(nameof(Nuevo));
    }

    /// <summary>La flecha: una tarea dentro de otra, debajo y con sangría.</summary>
    public void NuevaSubtarea(ItemRecordatorio padre)
    {
        if (!padre.PuedeSubtarea) return;
        var rec = _todos.FirstOrDefault(x => x.Id == padre.Id);
        // The subtask inherits the parent's list and obra. If the parent isn't loaded, both are
        // null.
        long id = RecordatoriosService.Crear(rec?.ListaId, rec?.ObraId, padre.Id, "", null, 0, "TAREA", "", 0, false);
        Cargar();
        Nuevo = Grupos.SelectMany(g => g.Items).SelectMany(i => i.Subtareas).FirstOrDefault(i => i.Id == id);
        OnPropertyChanged(nameof(Nuevo));
    }

    /// <summary>Cambió el avance de una partida: recarga al rato para que el porcentaje se actualice.</summary>
    public void AvanceCambio()
        => DispatcherTimer.RunOnce(Cargar, TimeSpan.FromMilliseconds(900));

    /// <summary>Marca o desmarca la tarea; las partidas no se marcan acá.</summary>
    public void AlternarTerminado(ItemRecordatorio it)
    {
        if (it.EsPartida) return;
        // The service does the closing or reopening. dio says whether the obra's progress was
        // marked, and fallo carries the error text.
        var (dio, fallo) = TerrenoService.CerrarEnPlan(it.Id, !it.Terminado);
        if (fallo is not null)
        {
            AvisoEsError = true;
            Aviso = fallo;
            return;
        }

        if (it.EsDelPlan)
        {
            AvisoEsError = false;
            Aviso = it.Terminado ? "Volvió a pendiente."
                : dio ? "Hecha: el avance de la obra quedó marcado."
                : "Hecha.";
        }

        // The flag is flipped only after the service call, so the notice above reads the old
        // state: Terminado true means the task is being reopened. On failure the row keeps its
        // state.
        it.Terminado = !it.Terminado;
        // The reload is delayed so the check mark is seen in place before the row moves or hides.
        DispatcherTimer.RunOnce(Cargar, TimeSpan.FromMilliseconds(700));
    }

    /// <summary>Prioridad: cada clic sube un nivel, de 0 a 3, y vuelve a 0.</summary>
    public void CambiarPrioridad(ItemRecordatorio it)
    {
        // Example: 3 becomes (3 + 1) % 4 = 0.
        if (it.Editable) it.Prioridad = (it.Prioridad + 1) % 4;
    }

    /// <summary>Pone o saca la bandera de la tarea.</summary>
    public void AlternarBandera(ItemRecordatorio it)
    {
        if (it.Editable) it.Marcado = !it.Marcado;
    }

    /// <summary>El ✕ de la fila: borra la tarea.</summary>
    public void Quitar(ItemRecordatorio it)
    {
        if (!it.Editable) return;
        RecordatoriosService.Quitar(it.Id);
        Cargar();
    }

    /// <summary>Escribe y pasa de largo: sin nada, se va y no deja un recordatorio vacío metido en medio del día.</summary>
    public void SalioDe(ItemRecordatorio it)
    {
        // Leaving a row that is blank in title and notes, with no subtasks, deletes it. A row with
        // subtasks is kept even when empty.
        if (it.Editable && it.Id > 0 && it.Titulo.Trim().Length == 0 && it.Notas.Trim().Length == 0 && it.Subtareas.Count == 0)
        {
            RecordatoriosService.Quitar(it.Id);
            Cargar();
        }
    }

    [RelayCommand]
    private void AlternarTerminados()
    {
        MostrarTerminados = !MostrarTerminados;
    }

    /// <summary>Abre el panel para una lista nueva.</summary>
    [RelayCommand]
    private void NuevaLista()
    {
        _listaEditando = null;
        ListaEsEdicion = false;
        ListaBorrable = false;
        ListaTitulo = "Nueva lista";
        ListaNombre = "";
        ListaColor = ColorWidget.Buscar("azul");
        ListaError = "";
        ListaAbierta = true;
    }

    [RelayCommand]
    private void EditarLista()
    {
        var l = MisListas.FirstOrDefault(x => x.Clave == Elegida);
        if (l is not null) EditarListaFila(l);
    }

    public void EditarListaFila(FilaLista l)
    {
        // Obra lists are not edited here.
        if (l.EsObra) return;
        _listaEditando = l.Id;
        ListaEsEdicion = true;
        ListaTitulo = "Editar lista";
        ListaNombre = l.Nombre;
        ListaColor = l.Color;
        ListaError = "";
        ListaBorrable = l.Borrable;
        ListaAbierta = true;
    }

    /// <summary>
    /// Borrar una lista: el ✕ de la fila y el de editar llegan acá. Las tareas no se pierden:
    /// pasan a la lista General.
    /// </summary>
    public void PedirBorrarLista(FilaLista l)
    {
        // Lists that can't be deleted are ignored here, whatever button called this.
        if (!l.Borrable) return;
        _aBorrar = l;
        var n = RecordatoriosService.TareasDeLista(l.Id);
        // The text is chosen for zero, one or several tasks.
        BorrarTexto = n == 0
            ? $"Se borrará la lista «{l.Nombre}». No tiene tareas."
            : $"Se borrará la lista «{l.Nombre}». " + (n == 1 ? "Su tarea pasa" : $"Sus {n} tareas pasan")
              + " a la lista «General»; no se pierde nada.";
        // The edit panel is closed so only the confirmation is showing.
        ListaAbierta = false;
        BorrarAbierto = true;
    }

    [RelayCommand]
    private void CancelarBorrar()
    {
        BorrarAbierto = false;
        _aBorrar = null;
    }

    [RelayCommand]
    private void ConfirmarBorrar()
    {
        var l = _aBorrar;
        // With nothing pending, this only closes the confirmation.
        if (l is null) { BorrarAbierto = false; return; }
        var (movidas, id, fallo) = RecordatoriosService.QuitarLista(l.Id);
        BorrarAbierto = false;
        _aBorrar = null;
        if (fallo is not null) { ListaError = fallo; return; }
        // Si tenía tareas, se ve la lista a la que pasaron; si no, Hoy.
        Elegida = movidas > 0 ? "L" + id : "hoy";
        Cargar();
    }

    public void ElegirColorLista(ColorWidget c) => ListaColor = c;

    [RelayCommand]
    private void CerrarLista()
    {
        ListaAbierta = false;
    }

    [RelayCommand]
    private void GuardarLista()
    {
        // A list id being edited means an edit; none means a new list.
        if (_listaEditando is long cual)
        {
            string? fallo = RecordatoriosService.EditarLista(cual, ListaNombre, ListaColor.Clave);
            if (fallo is not null) { ListaError = fallo; return; }
        }
        else
        {
            var (id, fallo) = RecordatoriosService.CrearLista(ListaNombre, ListaColor.Clave);
            if (fallo is not null) { ListaError = fallo; return; }
            // A new list becomes the selected one once created.
            Elegida = "L" + id;
        }
        ListaAbierta = false;
        Cargar();
    }

    [RelayCommand]
    private void QuitarLista()
    {
        if (_listaEditando is long id)
        {
            var l = MisListas.FirstOrDefault(x => x.Id == id);
            if (l is not null) PedirBorrarLista(l);
        }
    }
}
