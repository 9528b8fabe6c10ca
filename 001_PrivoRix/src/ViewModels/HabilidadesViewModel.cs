/*
 * Backs a screen for plant staff with four views: a matrix of operator skill levels per stage,
 * shift definitions and who is on each, attendance for a chosen day, and today's staffing coverage
 * per stage. Cargar rebuilds every collection from the database and services. The cell and shift
 * editors work on buffer fields and open/close flags, and saving reloads the collections that
 * depend on the change. Attendance rows call back into the view model so the summary and coverage
 * refresh as soon as a state changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class HabilidadesViewModel : ViewModelBase
{
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Always set together with EstadoEsError through Aviso.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // ── Matriz de habilidades ───────────────────────────────────────────────
    public ObservableCollection<EtapaMatrizRow> EtapasMatriz { get; } = new();
    public ObservableCollection<FilaMatrizRow> Filas { get; } = new();
    [ObservableProperty] private string _resumenMatriz = "";
    [ObservableProperty] private bool _sinDatos;

    /// <summary>
    /// Editor buffer for one matrix cell: EditarCelda fills these fields from the row, so closing
    /// without saving leaves the row untouched.
    /// </summary>
    [ObservableProperty] private bool _celdaAbierta;
    [ObservableProperty] private string _celdaTitulo = "";
    [ObservableProperty] private int _celdaNivel;
    [ObservableProperty] private DateTime? _celdaVence;
    [ObservableProperty] private string _celdaError = "";
    /// <summary>
    /// Cell being edited; GuardarCelda does nothing while this is null.
    /// </summary>
    private CeldaMatrizRow? _celda;

    /// <summary>
    /// The position of each entry matches its level number, 0 to 3, so the list index can be bound
    /// directly to CeldaNivel.
    /// </summary>
    public IReadOnlyList<string> NivelesTexto { get; } = new[]
    {
        "0 · No sabe",
        "1 · Aprendiz (con un instructor)",
        "2 · Autónomo (lo hace solo)",
        "3 · Instructor (puede enseñar)"
    };

    // ── Turnos ──────────────────────────────────────────────────────────────
    public ObservableCollection<TurnoRow> Turnos { get; } = new();
    /// <summary>
    /// Every row shares the same options list built in CargarTurnos.
    /// </summary>
    public ObservableCollection<PersonaTurnoRow> PersonasTurno { get; } = new();
    [ObservableProperty] private bool _turnoAbierto;
    [ObservableProperty] private string _turnoNombre = "";
    [ObservableProperty] private string _turnoInicio = "08:00";
    [ObservableProperty] private string _turnoFin = "17:00";
    [ObservableProperty] private string _turnoColor = "#0F6CBD";
    [ObservableProperty] private bool _turnoActivo = true;
    [ObservableProperty] private string _turnoError = "";
    /// <summary>
    /// Null means the editor is creating a new shift; TurnoExiste exposes this to the view.
    /// </summary>
    private long? _turnoId;

    /// <summary>
    /// Fixed palette; OnTurnoColorChanged marks which entry matches TurnoColor.
    /// </summary>
    public List<ColorTurnoRow> ColoresTurno { get; } = new (string Hex, string Nombre)[]
    {
        ("#0F6CBD", "Azul"), ("#107C10", "Verde"), ("#CA5010", "Naranjo"), ("#C42B1C", "Rojo"),
        ("#8764B8", "Morado"), ("#038387", "Turquesa"), ("#B58B00", "Mostaza"), ("#E3008C", "Fucsia"),
        ("#4A5459", "Gris"), ("#1F2328", "Negro")
    }.Select(c => new ColorTurnoRow { Hex = c.Hex, Nombre = c.Nombre }).ToList();

    /// <summary>
    /// Always seven entries, Monday first, rebuilt by PrepararDias.
    /// </summary>
    public ObservableCollection<DiaTurnoRow> TurnoDias { get; } = new();

    // ── Asistencia y cobertura ──────────────────────────────────────────────
    [ObservableProperty] private DateTime? _diaAsistencia;
    public ObservableCollection<AsistenciaRow> Asistencia { get; } = new();
    [ObservableProperty] private string _resumenAsistencia = "";
    public ObservableCollection<CoberturaRow> Cobertura { get; } = new();
    [ObservableProperty] private string _resumenCobertura = "";

    public HabilidadesViewModel()
    {
        // Sets the backing field directly, so OnDiaAsistenciaChanged does not fire and attendance
        // is not loaded twice before Cargar.
        _diaAsistencia = DateTime.Today;
        Cargar();
    }

    /// <summary>
    /// Shows a status message; e marks it as an error.
    /// </summary>
    private void Aviso(string t, bool e)
    {
        Estado = t;
        EstadoEsError = e;
    }

    public bool PuedeConfigurar => Session.HasPerm("fab_config");

    /// <summary>
    /// Reloads all four sections; also used after saving or deleting a shift because shift names
    /// appear in the matrix and the assignment options.
    /// </summary>
    [RelayCommand]
    private void Cargar()
    {
        CargarMatriz();
        CargarTurnos();
        CargarAsistencia();
        CargarCobertura();
    }

    private void CargarMatriz()
    {
        // One connection serves every query in this method and is disposed at the end.
        using var db = Db.Open();
        var etapas = FabricaService.Etapas(db, true);
        var operarios = FabricaService.Operarios(db, true);
        var hab = HabilidadesService.Habilidades(db);
        var nombreTurno = HabilidadesService.Turnos(db, false).ToDictionary(t => t.Id, t => t.Nombre);
        var fotos = PersonalPlanta.FotosDeOperarios(db);
        // Rows with a null turno_id are dropped, so those operators fall through to "sin turno"
        // below.
        var turnoDe = Db.Query(db, "SELECT id, turno_id FROM fabrica_operarios")
            .Where(r => r["turno_id"] != null)
            .ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToInt64(r["turno_id"]));

        EtapasMatriz.Clear();
        foreach (var e in etapas)
        {
            EtapasMatriz.Add(new EtapaMatrizRow
            {
                Id = e.Id,
                Nombre = e.Nombre,
                Pincel = IconoEtapaGeo.Pincel(e.Color, 1),
                Exige = HabilidadesService.Exige(db, e.Id),
                // Cuenta solo a quien la hace solo (autónomo o instructor) con habilitación vigente.
                Saben = operarios.Count(o => hab.TryGetValue((o.Id, e.Id), out var h) && h.Vigente(DateTime.Today) >= 2),
                Cambio = CambioExige
            });
        }

        Filas.Clear();
        foreach (var o in operarios)
        {
            Filas.Add(new FilaMatrizRow
            {
                OperarioId = o.Id,
                Nombre = o.Nombre,
                Foto = PersonalPlanta.BitmapDe(o.Id, fotos.GetValueOrDefault(o.Id)),
                Turno = turnoDe.TryGetValue(o.Id, out var tid) && nombreTurno.TryGetValue(tid, out var nt) ? nt : "sin turno",
                Celdas = etapas.Select(e => hab.TryGetValue((o.Id, e.Id), out var h)
                    ? new CeldaMatrizRow { OperarioId = o.Id, EtapaId = e.Id, Persona = o.Nombre, Etapa = e.Nombre, Nivel = h.Nivel, Vence = h.Vence }
                    : new CeldaMatrizRow { OperarioId = o.Id, EtapaId = e.Id, Persona = o.Nombre, Etapa = e.Nombre }).ToList()
            });
        }

        SinDatos = etapas.Count == 0 || operarios.Count == 0;
        // Stages known by at most one person. For example, with Saben values 2, 1 and 0, enRiesgo
        // is 2 and the summary reads "2 etapas dependen…".
        var enRiesgo = EtapasMatriz.Count(e => e.Saben <= 1);
        ResumenMatriz = SinDatos
            ? "Primero crea las etapas y los operarios en Producción → Configurar fábrica."
            : enRiesgo != 0
                ? $"{enRiesgo} {(enRiesgo == 1 ? "etapa depende" : "etapas dependen")} de una sola persona (o de nadie): conviene enseñarlas."
                : "Todas las etapas tienen al menos 2 personas que las saben hacer solas.";
    }

    /// <summary>
    /// Receives the row after the view has already flipped its Exige flag, and persists that
    /// current value.
    /// </summary>
    private void CambioExige(EtapaMatrizRow e)
    {
        if (!PuedeConfigurar)
        {
            Aviso("Cambiar qué etapas exigen habilitación pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        HabilidadesService.FijarExige(e.Id, e.Exige);
        Aviso(e.Exige
            ? e.Nombre + ": desde ahora solo empieza quien está habilitado (aprendiz o más)."
            : e.Nombre + ": cualquiera puede empezarla (la matriz solo avisa).", false);
    }

    /// <summary>
    /// Refused without the fab_config permission; otherwise copies the cell into the editor buffer
    /// and opens it.
    /// </summary>
    public void EditarCelda(CeldaMatrizRow c)
    {
        if (!PuedeConfigurar)
        {
            Aviso("Cambiar la matriz pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        _celda = c;
        CeldaTitulo = c.Persona + " · " + c.Etapa;
        CeldaNivel = c.Nivel;
        CeldaVence = c.Vence;
        CeldaError = "";
        CeldaAbierta = true;
    }

    [RelayCommand]
    private void GuardarCelda()
    {
        if (_celda == null) return;
        // Con nivel 0 no tiene sentido un vencimiento.
        var error = HabilidadesService.FijarNivel(_celda.OperarioId, _celda.EtapaId, CeldaNivel,
            CeldaNivel != 0 ? CeldaVence : null);
        // A non-null string from the service is a validation message: the editor stays open and
        // shows it.
        if (error != null)
        {
            CeldaError = error;
            return;
        }
        CeldaAbierta = false;
        // Coverage is reloaded too, because it counts qualified people per stage.
        CargarMatriz();
        CargarCobertura();
    }

    [RelayCommand]
    private void CerrarCelda() => CeldaAbierta = false;

    /// <summary>
    /// Builds the assignment list: "Sin turno" with id 0 first, then only active shifts.
    /// </summary>
    private void CargarTurnos()
    {
        var turnos = HabilidadesService.Turnos(false);
        Turnos.Clear();
        foreach (var t in turnos)
            Turnos.Add(new TurnoRow { T = t });

        var opciones = new List<ComboItem> { new ComboItem(0L, "Sin turno") }
            .Concat(turnos.Where(t => t.Activo).Select(t => new ComboItem(t.Id, t.Nombre + " (" + t.HorarioTxt + ")")))
            .ToList();

        using var db = Db.Open();
        PersonasTurno.Clear();
        foreach (var r in Db.Query(db, "SELECT id, nombre, turno_id FROM fabrica_operarios WHERE activo = 1 AND IFNULL(borrado,0) = 0 ORDER BY nombre"))
        {
            var tid = r["turno_id"] == null ? 0L : Convert.ToInt64(r["turno_id"]);
            var fila = new PersonaTurnoRow
            {
                OperarioId = Convert.ToInt64(r["id"]),
                Nombre = Convert.ToString(r["nombre"]) ?? "",
                Opciones = opciones
            };
            // An operator whose shift is inactive or missing is not among the options, so they
            // show as option 0, "Sin turno".
            fila.Turno = opciones.FirstOrDefault(o => o.Id == tid) ?? opciones[0];
            // True for users without fab_config.
            fila.Cargando = !PuedeConfigurar;
            PersonasTurno.Add(fila);
        }
    }

    public void ElegirColor(ColorTurnoRow c) => TurnoColor = c.Hex;

    /// <summary>
    /// Case-insensitive, so "#0f6cbd" still marks Azul; a hex outside the palette marks no entry.
    /// </summary>
    partial void OnTurnoColorChanged(string value)
    {
        foreach (var c in ColoresTurno)
            c.Elegido = string.Equals(c.Hex, value, StringComparison.OrdinalIgnoreCase);
    }

    public bool TurnoExiste => _turnoId.HasValue;

    /// <summary>
    /// Character i stands for day i starting Monday, and '1' marks it. "1111100" marks Monday to
    /// Friday; a string shorter than seven leaves the remaining days unmarked.
    /// </summary>
    private void PrepararDias(string dias)
    {
        TurnoDias.Clear();
        var nombres = new[] { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };
        for (var i = 0; i < 7; i++)
            TurnoDias.Add(new DiaTurnoRow { Nombre = nombres[i], Marcado = i < dias.Length && dias[i] == '1' });
    }

    [RelayCommand]
    private void NuevoTurno()
    {
        if (!PuedeConfigurar)
        {
            Aviso("Crear turnos pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        _turnoId = null;
        TurnoNombre = "";
        TurnoInicio = "08:00";
        TurnoFin = "17:00";
        TurnoColor = "#0F6CBD";
        // Called explicitly because the generated setter raises no change when TurnoColor already
        // holds this value, which would leave the palette marks stale.
        OnTurnoColorChanged(TurnoColor);
        TurnoActivo = true;
        TurnoError = "";
        PrepararDias("1111100");
        // TurnoExiste is computed, so the view must be notified by hand.
        OnPropertyChanged(nameof(TurnoExiste));
        TurnoAbierto = true;
    }

    public void EditarTurno(TurnoRow r)
    {
        if (!PuedeConfigurar)
        {
            Aviso("Cambiar turnos pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        _turnoId = r.T.Id;
        TurnoNombre = r.T.Nombre;
        // Shown as two-digit hours and minutes, for example 08:00, the same format as the
        // defaults.
        TurnoInicio = r.T.Inicio.ToString("hh\\:mm");
        TurnoFin = r.T.Fin.ToString("hh\\:mm");
        TurnoColor = r.T.Color;
        OnTurnoColorChanged(TurnoColor);
        TurnoActivo = r.T.Activo;
        TurnoError = "";
        PrepararDias(r.T.Dias);
        OnPropertyChanged(nameof(TurnoExiste));
        TurnoAbierto = true;
    }

    [RelayCommand]
    private void GuardarTurno()
    {
        // Reverses PrepararDias: one '1' or '0' per day, Monday first.
        var dias = string.Concat(TurnoDias.Select(d => d.Marcado ? '1' : '0'));
        // Item2 is the error message; null means the shift was saved.
        var error = HabilidadesService.GuardarTurno(_turnoId, TurnoNombre, TurnoInicio, TurnoFin, dias, TurnoColor, TurnoActivo).Item2;
        if (error != null)
        {
            TurnoError = error;
            return;
        }
        TurnoAbierto = false;
        Cargar();
        Aviso("Turno guardado.", false);
    }

    [RelayCommand]
    private void EliminarTurno()
    {
        // Only an existing shift can be deleted; a new, unsaved one is ignored.
        if (_turnoId is not { } id) return;
        HabilidadesService.EliminarTurno(id);
        TurnoAbierto = false;
        Cargar();
        Aviso("Turno quitado: sus personas quedaron sin turno.", false);
    }

    [RelayCommand]
    private void CerrarTurno() => TurnoAbierto = false;

    /// <summary>
    /// Picking another day reloads the attendance list.
    /// </summary>
    partial void OnDiaAsistenciaChanged(DateTime? value) => CargarAsistencia();

    private void CargarAsistencia()
    {
        // A cleared date falls back to today, and .Date drops any time part.
        var dia = (DiaAsistencia ?? DateTime.Today).Date;
        var personas = HabilidadesService.Asistencia(dia);
        Asistencia.Clear();
        foreach (var p in personas)
        {
            var fila = new AsistenciaRow
            {
                P = p,
                Dia = dia,
                Cambio = () =>
                {
                    ResumirAsistencia();
                    CargarCobertura();
                }
            };
            // A stored state with no matching option shows the first option.
            fila.Estado = fila.Opciones.FirstOrDefault(o => o.Valor == p.Estado) ?? fila.Opciones[0];
            // Set only when the user has neither fab_config nor fab_planta.
            fila.Cargando = !PuedeConfigurar && !Session.HasPerm("fab_planta");
            Asistencia.Add(fila);
        }
        ResumirAsistencia();
    }

    private void ResumirAsistencia()
    {
        // Prefers the option currently picked in the row and falls back to the stored state.
        var estados = Asistencia.Select(a => a.Estado?.Valor ?? a.P.Estado).ToList();
        int N(string e) => estados.Count(x => x == e);
        ResumenAsistencia = Asistencia.Count == 0
            ? "Aún no hay operarios."
            : $"{N("PRESENTE")} presentes · {N("AUSENTE")} ausentes · {N("LICENCIA")} con licencia · {N("VACACIONES")} de vacaciones · {N("LIBRE")} libres. Quien empieza una etapa queda presente con su hora de entrada.";
    }

    private void CargarCobertura()
    {
        var coberturas = HabilidadesService.Coberturas(null, true);
        Cobertura.Clear();
        // Descending on the booleans puts stages with nobody qualified today first, then stages at
        // risk, then the rest by name.
        foreach (var c in coberturas.OrderByDescending(c => c.SinNadieHoy).ThenByDescending(c => c.Riesgo).ThenBy(c => c.Etapa))
            Cobertura.Add(new CoberturaRow { C = c });

        // Any stage with work and nobody qualified present takes priority over the risk message.
        var sinNadie = coberturas.Count(c => c.SinNadieHoy);
        ResumenCobertura = sinNadie > 0
            ? $"⚠ {sinNadie} {(sinNadie == 1 ? "etapa tiene" : "etapas tienen")} trabajo hoy y nadie habilitado presente."
            : coberturas.Any(c => c.Riesgo)
                ? "Hoy hay alguien para cada etapa con trabajo; algunas dependen de una sola persona."
                : "Hoy hay gente habilitada para todas las etapas.";
    }
}
