/*
 * Handles the board and calendar screen's actions: moving cards between days, the weekly Gantt
 * hours and PDF, kanban columns loaded from the database, and the event editor panel.
 * GuardarEvento validates the panel, then takes one of four paths: updating an existing plan row,
 * programming a crew over a date range, creating a personal task through TerrenoService, or saving
 * a standalone reminder through RecordatoriosService. Each of those paths ends in
 * CerrarYRefrescar. Cargar picks a column builder by the chosen board's key and applies saved
 * colors to columns and cards. It then refreshes the filters and the calendar. Avisar sets the
 * notice text and error flag that these actions share.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class TablerosViewModel : ViewModelBase
{
    public TablerosViewModel() : this(null) { }

    /// <summary>
    /// Returns without notice when the card has no reminder id or is already on that day. A
    /// non-private card first goes through PreguntarMovida, which gets this same call as its
    /// callback; _confirmandoMovida is what lets that second pass skip the question.
    /// </summary>
    public void MoverAlDia(TarjetaTablero t, DiaCalendario dia)
    {
        if (t.RecordatorioId is not long id || t.Fecha?.Date == dia.Fecha.Date) return;
        if (!PuedeEditarPlan) { Avisar("No tienes permiso para cambiar el programa.", true); return; }
        if (!_confirmandoMovida && !t.Privada)
        {
            PreguntarMovida(t, dia.Fecha, () => MoverAlDia(t, dia));
            return;
        }

        // _movidaEsCorreccion is read once so that MoverEnPlan and the final notice agree on
        // whether this is a correction or a reprogramming.
        var correccion = _movidaEsCorreccion;
        // A non-null result is an error text; the calendar is only rebuilt when the move
        // succeeded.
        var movidoAUnDiaDistinto = TerrenoService.MoverEnPlan(id, dia.Fecha, correccion);
        if (movidoAUnDiaDistinto is not null)
        {
            Avisar(movidoAUnDiaDistinto, true);
            return;
        }

        ArmarCalendario();
        _recordatorios?.Cargar();
        Avisar(correccion
            ? $"«{t.Titulo}»: día corregido al {dia.Fecha:dd-MM-yyyy} (no cuenta como reprogramación)."
            : $"«{t.Titulo}» reprogramada para el {dia.Fecha:dd-MM-yyyy}.", false);
    }

    public ObservableCollection<FilaGantt> GanttFilas { get; }

    // Horas hombre extraordinarias de la semana y el costo.
    public double GanttHhExtra { get; private set; }

    public double GanttCosto { get; private set; }

    /// <summary>
    /// Splits the total when there are extra hours, e.g. GanttHh 48 and GanttHhExtra 6 give "42
    /// ordinarias + 6 extraordinarias". With es-CL and "#,##0.#", 1234.5 shows as "1.234,5".
    /// </summary>
    private string HhSemana => GanttHhExtra > 0
        ? (GanttHh - GanttHhExtra).ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) + " ordinarias + "
          + GanttHhExtra.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) + " extraordinarias"
        : GanttHh.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL"));

    /// <summary>
    /// Empty when no hours are scheduled; the cost is appended only when it is positive.
    /// </summary>
    public string GanttHhTxt => GanttHh <= 0 ? "" :
        "Horas hombre programadas: " + HhSemana + (GanttCosto > 0 ? " · " + Plata(GanttCosto) : "");

    [RelayCommand]
    private void PdfGantt()
    {
        // All is true on an empty list, so an empty week is refused just like one that has only
        // group rows.
        if (!EsGantt || GanttFilas.All(f => f.EsGrupo)) { Avisar("No hay actividades en la semana para el PDF.", true); return; }
        try
        {
            // The rows are spread into a new collection for the PDF. The work name is included
            // only when a real work (Id above zero) is selected.
            var ruta = GanttPdf.Generar([.. GanttFilas], GanttDias, new GanttPdf.Resumen(TituloCalendario,
                (CalObra?.Id > 0 ? CalObra.Nombre : ""), KTerminadas, KNoCumplidas,
                KReprogramadas, KCumplimiento, KCumplimientoSub, HhSemana));
            Plataforma.AbrirEnSistema(ruta);
            Avisar("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex) { Avisar("No se pudo generar el PDF: " + ex.Message, true); }
    }

    public List<string> GanttDias { get; private set; } = [];

    // Nombres y etapas ya usados, para que el cuadro no obligue a tipear de cero.
    public List<string> EvResponsables { get; private set; } = [];
    public List<string> EvFases { get; private set; } = [];

    /// <summary>
    /// Worker names (real ids only) are merged with the responsables already used in every
    /// reminder. Empty names are dropped and duplicates removed ignoring case, so a worker's
    /// spelling wins over a differently cased plan entry because Distinct keeps the first one seen.
    /// </summary>
    private void SugerenciasPlan()
    {
        var planes = RecordatoriosService.Todos();
        EvResponsables = TerrenoComun.ComboTrabajadores(true)
            .Where(x => x.Id > 0).Select(x => x.Nombre)
            .Concat(planes.Select(r => r.Responsable))
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        EvFases = planes.Select(r => r.Fase).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        // The setters are private and plain, so change notification has to be raised by hand.
        OnPropertyChanged(nameof(EvResponsables));
        OnPropertyChanged(nameof(EvFases));
    }

    /// <summary>
    /// Only the first character is uppercased; an empty string is returned unchanged.
    /// </summary>
    private static string Mayus(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>
    /// Rounds to a whole amount before formatting, so 1234.6 shows as 1235 with Clp's grouping.
    /// </summary>
    private static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);
    private static string N0(double n) => n.ToString("#,##0.#", Clp);

    /// <summary>
    /// Needs both field mode active and the "terr_ver" permission.
    /// </summary>
    private static bool Terreno() => Session.TerrenoActivo() && Session.HasPerm("terr_ver");

    public List<OpcionTablero> Tableros { get; }

    // Secciones del menú, por grupo.
    public List<OpcionTablero> TablerosOperaciones => Tableros.Where(t => t.Def.Grupo == "Operaciones").ToList();
    public List<OpcionTablero> TablerosTaller => Tableros.Where(t => t.Def.Grupo == "Taller").ToList();
    public bool HayOperaciones => TablerosOperaciones.Count > 0;
    public bool HayTaller => TablerosTaller.Count > 0;

    public ObservableCollection<ColumnaTablero> Columnas { get; }

    public void Elegir(DefTablero d) => Elegido = d;

    public string Descripcion => Elegido?.Descripcion ?? "";
    public bool Movible => Elegido?.Movible ?? false;
    public bool VerObra => Elegido?.FiltroObra ?? false;
    public bool VerFechas => Elegido?.ConFechas ?? false;

    public List<OpcionFiltro> Obras { get; private set; } = [];
    public string Resumen { get; private set; } = "";

    /// <summary>
    /// Adds the empty-valued "all works" option unless the board requires a work. A work without a
    /// code gets "#" plus its id as its value, which ObraId later reverses.
    /// </summary>
    private void ArmarObras(string elegida)
    {
        var lista = new List<OpcionFiltro>();
        if (Elegido?.ObraObligatoria != true) lista.Add(new OpcionFiltro("", "Todas las obras"));
        foreach (var o in TerrenoService.Obras(true))
            lista.Add(new OpcionFiltro(o.Codigo.Length > 0 ? o.Codigo : "#" + o.Id, o.Nombre));
        Obras = lista;
        OnPropertyChanged(nameof(Obras));
        // Keeps the previous selection when its value still exists, otherwise falls back to the
        // first option, or null if the list is empty.
        Obra = lista.FirstOrDefault(o => o.Valor == elegida) ?? lista.FirstOrDefault();
    }

    /// <summary>
    /// An empty value means no filter and returns 0. "#12" returns 12 directly. Any other value,
    /// including a "#" value that does not parse, is looked up as a work code.
    /// </summary>
    private long ObraId(SqliteConnection cn)
    {
        var v = Obra?.Valor ?? "";
        if (v.Length == 0) return 0;
        if (v.StartsWith('#') && long.TryParse(v[1..], out var id)) return id;
        return Db.Scalar<long>(cn, "SELECT id FROM obras WHERE codigo = $c LIMIT 1", ("$c", v));
    }

    /// <summary>
    /// Without explicit dates the range is the last 60 days up to today, with times dropped.
    /// </summary>
    private DateTime D => (Desde ?? DateTime.Today.AddDays(-60)).Date;
    private DateTime H => (Hasta ?? DateTime.Today).Date;

    public void Avisar(string texto, bool esError = false)
    {
        Aviso = texto;
        AvisoEsError = esError;
    }

    /// <summary>
    /// Columns are cleared first so that a missing board or a failed load leaves the board empty
    /// rather than stale.
    /// </summary>
    public void Cargar()
    {
        Columnas.Clear();
        if (Elegido is null) return;
        try
        {
            using var cn = Db.Open();
            var columnas = Elegido.Clave switch
            {
                "obras" => Obras_(cn),
                "partidas" => Partidas(cn),
                "inconvenientes" => Inconvenientes(cn),
                "materiales" => Materiales(cn),
                "ep" => EstadosPago(cn),
                "fabricacion" => Fabricacion(cn),
                "carga" => Carga(cn),
                "calidad" => Calidad(cn),
                _ => new List<ColumnaTablero>()
            };
            foreach (var col in columnas)
            {
                // A color saved for this board and column overrides the builder's default and is
                // copied onto each card.
                var color = ColorGuardado(Elegido.Clave, col.Clave) ?? col.Color;
                col.Color = color;
                foreach (var tarjeta in col.Tarjetas) tarjeta.Color = color;
                Columnas.Add(col);
            }
            // For example, 1 card in 4 columns gives "1 tarjeta en 4 columnas". On an exception
            // Resumen keeps its previous text.
            var total = columnas.Sum(c => c.Tarjetas.Count);
            Resumen = total != 0
                ? $"{total} tarjeta{(total == 1 ? "" : "s")} en {columnas.Count} columnas"
                : "No hay nada en este tablero con estos filtros.";
        }
        catch (Exception ex) { Avisar("No se pudo cargar el tablero: " + ex.Message, true); }
        // Runs outside the try, so notification, filters and calendar refresh even after a load
        // error.
        OnPropertyChanged(nameof(Resumen));
        FiltrosDesdeColumnas();
        ArmarCalendario();
    }

    /// <summary>
    /// An unknown color name falls back to the second palette entry. Vm gives each column a
    /// reference back to this view model.
    /// </summary>
    private ColumnaTablero Col(string clave, string nombre, string color, string ayuda = "") => new()
    {
        Clave = clave,
        Nombre = nombre,
        Color = ColorWidget.Buscar(color) ?? ColorWidget.Todos[1],
        Ayuda = ayuda,
        Vm = this
    };

    private static DetalleWidget Ficha(string titulo, string sub, string icono, string color, List<FichaWidget> fichas,
        List<ItemDetalle> items, string destino = "", string destinoTexto = "", string resumen = "") => new()
    {
        Titulo = titulo,
        Subtitulo = sub,
        Icono = icono,
        Color = color,
        Fichas = fichas,
        Items = items,
        Destino = destino,
        DestinoTexto = destinoTexto,
        Resumen = resumen
    };

    [RelayCommand]
    private void GuardarEvento()
    {
        // A crew event tied to an item may be saved without a title.
        var soloProgramar = !EvEsPlan && EvClase == "cuadrilla" && EvItem is { Id: > 0 };
        // Field checks run in order and stop at the first error; the permission check comes only
        // after them.
        if (!HorasExtraDelPanel(out var extra)) { EvError = "Las horas extraordinarias por día van entre 0 y 15."; return; }
        // Si cambió el día y no se elige el motivo, no se sabe si reprogramó o
        // corrigió, y el dato queda mal para la cuenta.
        if (EvCambioDia && EvMotivoDia.Length == 0)
        { EvError = "Cambiaste el día: elige si se reprograma o si es una corrección (estaba mal ingresado)."; return; }
        if (EvTitulo.Trim().Length == 0 && !soloProgramar) { EvError = "Escribe qué es."; return; }
        if (EvFecha is not { } dia) { EvError = "Elige el día."; return; }
        // Sin causa, no queda dicho qué faltó.
        if (EvNcEmpresa && EvCausaEmpresa.Trim().Length == 0) { EvError = "Elige la causa del no cumplimiento de la empresa."; return; }
        if (EvNcMandante && EvCausaMandante.Trim().Length == 0) { EvError = "Elige la causa del no cumplimiento del mandante."; return; }
        // Only non-plan, non-personal events are checked for an end date before the start.
        if (!EvEsPlan && EvClase != "personal" && EvHasta is { } fin && fin.Date < dia.Date)
        { EvError = "El día de término no puede ser antes del día de inicio."; return; }
        if (!PuedeEditarPlan) { EvError = "No tienes permiso para cambiar el programa."; return; }

        // ---------- Una fila del plan ----------
        if (EvEsPlan && _evId is { } idPlan)
        {
            // The crew program is saved first. The day moves only when the stored plan date
            // differs, and the "corrige" reason marks it as a correction instead of a
            // reprogramming.
            if (EvClase == "cuadrilla" && GuardarPrograma(idPlan) is { } errP) { EvError = errP; return; }
            if (TerrenoService.PlanCompleto().FirstOrDefault(x => x.Id == idPlan)?.Fecha is { } antes
                && antes.Date != dia.Date
                && TerrenoService.MoverEnPlan(idPlan, dia, EvMotivoDia == "corrige") is { } errD)
            { EvError = errD; return; }

            if (TerrenoService.GuardarCumplimientoPlan(idPlan, EvNcEmpresa, EvCausaEmpresa, EvNcMandante, EvCausaMandante, EvNotas) is { } estado) { EvError = estado; return; }
            TerrenoService.FijarInconvenientePlan(idPlan, InconvenienteElegido());
            if (EvClase == "cuadrilla")
            {
                var sel = EvPersonal.Where(x => x.Marcado).Select(x => x.Id).ToList();
                if (sel.Count == 0) { EvError = "Marca al menos a una persona que trabaje ese día."; return; }
                if (TerrenoService.FijarPersonalPlan(idPlan, sel) is { } err) { EvError = err; return; }
                TerrenoService.FijarHorasExtraPlan(idPlan, extra);
            }
            CerrarYRefrescar(); return;
        }

        // ---------- Un evento personal o de cuadrilla en el calendario ----------
        var esEventoDelCalendario = _evId is { } && !EvEsPlan && EvClase is "cuadrilla" or "personal";
        // Programs a crew as one plan row per day of the range.
        if (!EvEsPlan && EvClase == "cuadrilla")
        {
            if (EvObra is null || EvObra.Id <= 0) { EvError = "Elige la obra."; return; }
            if (EvCuadrilla is null || EvCuadrilla.Id <= 0) { EvError = "Elige la cuadrilla."; return; }
            // Programa el rango de fechas: todos los días entre inicio y fin del evento.
            var fin2 = EvHasta is { } f && f.Date > dia.Date ? f.Date : dia.Date;
            // The span is capped at 61 days. For example, Monday to the Friday of the following
            // week is 12 days, or 10 when CincoDias skips weekends.
            var dias = Enumerable.Range(0, Math.Min((fin2 - dia.Date).Days, 60) + 1)
                .Select(k => ((DateTime)EvFecha).Date.AddDays(k))
                .Where(d => !CincoDias || !FinDeSemana(d)).ToList();
            int zona = 0;
            // A blank zone means 0; any other text must parse as an integer.
            if (EvZonaNum.Trim().Length > 0 && !int.TryParse(EvZonaNum.Trim(), out zona)) { EvError = "La zona es un número."; return; }
            var personas = EvPersonal.Where(x => x.Marcado).Select(x => x.Id).ToList();
            if (personas.Count == 0) { EvError = "Marca al menos a una persona que trabaje ese día."; return; }
            var (ids, error) = TerrenoService.ProgramarConPersonal(dias, EvCuadrilla.Id, EvObra.Id,
                (EvItem is { Id: > 0 } ? EvItem.Id : null), EvTitulo, EvTorre, zona, personas, extra);
            if (error is { } err) { EvError = err; return; }
            // Los textos se repiten en cada fila del plan para verlos en «Todos los días».
            if (EvNotas.Trim().Length > 0 || EvNcEmpresa || EvNcMandante)
                foreach (var pid in ids)
                {
                    TerrenoService.GuardarCumplimientoPlan(pid, EvNcEmpresa, EvCausaEmpresa, EvNcMandante, EvCausaMandante, EvNotas);
                    TerrenoService.FijarInconvenientePlan(pid, InconvenienteElegido());
                }
            // An existing calendar event being converted is removed once its plan rows exist.
            if (esEventoDelCalendario) RecordatoriosService.Quitar(_evId!.Value);
            CerrarYRefrescar(); return;
        }
        if (!EvEsPlan && EvClase == "personal")
        {
            if (EvTrabajador is null || EvTrabajador.Id <= 0) { EvError = "Elige a quién se le asigna."; return; }
            var (tareaId, err) = TerrenoService.GuardarTarea(null, EvObra is { Id: > 0 } ? EvObra.Id : null, EvTrabajador.Id, EvTitulo, EvNotas, (DateTime)EvFecha!, 0, "");
            if (err is { } errP) { EvError = errP; return; }
            // Al guardar la tarea ya quedó su fila en el plan: ahí va el cumplimiento.
            if (EvNcEmpresa || EvNcMandante)
            {
                // GuardarTarea has already created the task's plan row, so compliance is written
                // to the id that IdPlanTarea finds.
                TerrenoService.GuardarCumplimientoPlan(TerrenoService.IdPlanTarea(tareaId),
                    EvNcEmpresa, EvCausaEmpresa, EvNcMandante, EvCausaMandante, EvNotas);
                TerrenoService.FijarInconvenientePlan(TerrenoService.IdPlanTarea(tareaId), InconvenienteElegido());
            }
            if (esEventoDelCalendario) RecordatoriosService.Quitar(_evId!.Value);
            CerrarYRefrescar(); return;
        }

        // Any remaining case is saved as a standalone reminder whose type is always "TAREA".
        var tipo = "TAREA";
        long eventoId = _evId ?? 0;
        long? obraId = (EvObra is { Id: > 0 } oe ? oe.Id : null);

        if (_evId is { } idRec)
        {
            // Editing passes the "corrige" reason, so a day change there can count as a
            // correction.
            RecordatoriosService.GuardarTodo(idRec, EvLista?.Id, EvTitulo, EvNotas, EvFecha, EvPrioridad, tipo, (int)Math.Round(EvAvance), obraId,
                EvMotivoDia == "corrige");
        }
        else
        {
            eventoId = RecordatoriosService.Crear(EvLista?.Id, obraId, null, EvTitulo, EvFecha, EvPrioridad, tipo, EvNotas, (int)Math.Round(EvAvance),
                EvEsPrivada);
        }

        // Privacy is set again after both update and create.
        RecordatoriosService.FijarPrivada(eventoId, EvEsPrivada);

        // Private events never record non-compliance, and their inconvenience is cleared.
        RecordatoriosService.GuardarCumplimiento(eventoId, EvNcEmpresa && !EvEsPrivada, EvCausaEmpresa, EvNcMandante && !EvEsPrivada, EvCausaMandante);
        TerrenoService.FijarInconvenientePlan(eventoId, EvEsPrivada ? null : InconvenienteElegido());

        // People and extra hours are kept only for the "tarea" class; other classes save an empty
        // list and zero extra hours.
        var elegidas = EvClase == "tarea" ? EvPersonal.Where(x => x.Marcado).ToList() : new List<PersonaDia>();
        RecordatoriosService.GuardarPlan(eventoId, EvFase, EvZona, EvResponsable, string.Join(", ", elegidas.Select(x => x.Nombre)), EvHasta);
        RecordatoriosService.FijarPersonal(eventoId, elegidas.Select(x => x.Id).ToList(), string.Join(", ", elegidas.Select(x => x.Nombre)),
            EvClase == "tarea" ? extra : 0);
        CerrarYRefrescar();
    }

    private void CerrarYRefrescar()
    {
        EvAbierto = false;
        // Anchors the calendar on the event's day so the saved item is in view after the rebuild.
        if (EvFecha is { } ev) Ancla = ev;
        ArmarCalendario();
        _recordatorios?.Cargar();
    }

    // ----- Enlaces del evento ---------------------
    [RelayCommand]
    private void IrAlOrigenPlan()
    {
        // Un recordatorio independiente no tiene plan: ahí el nombre no abre nada.
        if (EvPlanDestino.Length == 0) return;
        // The panel closes before navigating to the plan's origin.
        EvAbierto = false;
        _navegar?.Invoke(EvPlanDestino);
    }

    [RelayCommand]
    private void QuitarEvento()
    {
        // Does nothing without an event id or when EvPuedeQuitar is false.
        if (_evId is not { } id || !EvPuedeQuitar) return;
        // Una etapa del plan se saca de la programación, no se borra el recordatorio.
        if (TerrenoService.EsDelPlan(id))
        {
            var (clase, origen) = TerrenoService.OrigenPlan(id);
            // A "PROGRAMA" origin removes the program, and any other origin cancels the task; an
            // error keeps the panel open.
            var err = clase == "PROGRAMA" ? TerrenoService.QuitarPrograma(origen) : TerrenoService.AnularTarea(origen);
            if (err is { }) { EvError = err; return; }
        }
        else RecordatoriosService.Quitar(id);
        EvAbierto = false;
        ArmarCalendario();
        _recordatorios?.Cargar();
    }
}
