/*
 * View model for a screen with two parts: the changeover steps (SMED) of a production stage, and
 * 5S audits by area. The constructor builds the stage list, picks a stage, and loads both parts.
 * Each edit goes to MejoraContinuaService and is followed by a reload: CargarSmed for steps and
 * Cargar5s for areas. Those reloads rebuild the row collections, KPI texts, summaries and charts
 * from the service. Step and audit editors keep their own fields plus a private id (_pasoId,
 * _audId) that is null until a saved record is opened or stored. Screen-level messages go through
 * Aviso; editor errors go to PasoError or AudError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Mejora continua (SMED y 5S).
/// </summary>
public partial class MejoraContinuaViewModel : ViewModelBase
{
    [ObservableProperty] private int _pestania;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Sets the message and its error flag together, so the view never pairs a new message with the
    /// previous flag.
    /// </summary>
    private void Aviso(string t, bool e)
    {
        Estado = t;
        EstadoEsError = e;
    }

    // ============================================================
    // SMED
    // ============================================================
    [ObservableProperty] private ComboItem? _etapa;
    /// <summary>
    /// Cleared and refilled by every CargarSmed call, so rows always reflect the service's current
    /// order.
    /// </summary>
    public ObservableCollection<SmedPasoRow> Pasos { get; } = new();

    /// <summary>
    /// The KPI texts show a dash when no stage is chosen or the stage has no steps yet.
    /// </summary>
    [ObservableProperty] private string _kpiHoy = "—";
    [ObservableProperty] private string _kpiSeparando = "—";
    [ObservableProperty] private string _kpiMeta = "—";
    [ObservableProperty] private string _kpiReal = "—";
    [ObservableProperty] private string _resumenSmed = "";
    [ObservableProperty] private string _configuradoSmed = "";
    [ObservableProperty] private bool _hayPasos;
    [ObservableProperty] private Grafico? _graficoSmed;

    // El editor de un paso
    [ObservableProperty] private bool _pasoAbierto;
    [ObservableProperty] private string _pasoDescripcion = "";
    [ObservableProperty] private string _pasoMinTxt = "";
    [ObservableProperty] private ComboItemTexto? _pasoTipo;
    /// <summary>
    /// EditarPaso looks up the stored type here by Valor, so every type value saved for a step must
    /// be one of these two entries.
    /// </summary>
    public List<ComboItemTexto> TiposPaso { get; } = new()
    {
        new("INTERNA", "Interna: solo con la máquina detenida"),
        new("EXTERNA", "Externa: se puede hacer con la máquina andando"),
    };
    [ObservableProperty] private string _pasoMetaTxt = "";
    [ObservableProperty] private string _pasoMejora = "";
    [ObservableProperty] private string _pasoError = "";
    /// <summary>
    /// Null while the editor holds a new step, otherwise the id of the step being edited;
    /// PasoExiste and QuitarPaso depend on it.
    /// </summary>
    private long? _pasoId;

    /// <summary>
    /// Las etapas para elegir.
    /// </summary>
    public List<ComboItem> Etapas { get; }

    /// <summary>
    /// Chooses which hint CargarSmed shows when no stage is selected.
    /// </summary>
    public bool SinEtapas => Etapas.Count == 0;

    public MejoraContinuaViewModel()
    {
        Etapas = FabricaService.Etapas(true).Select(e => new ComboItem(e.Id, e.Nombre)).ToList();
        // Si el cambio ya está bien apuntado, se abre el de ese cambio; si no, el primero.
        var conEstudio = MejoraContinuaService.Resumenes().FirstOrDefault(r => r.Pasos > 0);
        // Assigns the backing field, not Etapa, so OnEtapaChanged does not fire; CargarSmed then
        // runs once, below. If no summary has steps, conEstudio is null, no id matches, and the
        // first stage is used.
        _etapa = Etapas.FirstOrDefault(e => e.Id == conEstudio?.EtapaId) ?? Etapas.FirstOrDefault();
        CargarSmed();
        Cargar5s();
    }

    /// <summary>
    /// Every change of stage rebuilds the step rows, KPIs and chart for the new stage.
    /// </summary>
    partial void OnEtapaChanged(ComboItem? value) => CargarSmed();

    /// <summary>Ver o tocar los pasos y el tiempo del cambio pide el permiso de configurar. Leer, no: eso lo ve todo el que abre la pantalla.</summary>
    public bool PuedeConfigurar => Session.HasPerm("fab_config");

    /// <summary>
    /// Not raised automatically, so NuevoPaso and EditarPaso notify it by hand after changing
    /// _pasoId.
    /// </summary>
    public bool PasoExiste => _pasoId.HasValue;

    [RelayCommand]
    private void NuevoPaso()
    {
        // The stage is checked before the permission, and both failures go to the screen status,
        // not to the editor.
        if (Etapa is null)
        {
            Aviso("Primero elige la etapa.", true);
            return;
        }
        if (!PuedeConfigurar)
        {
            Aviso("Anotar los pasos del cambio pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        _pasoId = null;
        PasoDescripcion = "";
        PasoMinTxt = "";
        // A new step defaults to the first type, INTERNA.
        PasoTipo = TiposPaso[0];
        PasoMetaTxt = "";
        PasoMejora = "";
        PasoError = "";
        OnPropertyChanged(nameof(PasoExiste));
        PasoAbierto = true;
    }

    public void EditarPaso(SmedPasoRow r)
    {
        // Only the permission is checked here; the stage is implied by the row, which came from
        // the loaded list.
        if (!PuedeConfigurar)
        {
            Aviso("Editar los pasos del cambio pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        _pasoId = r.P.Id;
        PasoDescripcion = r.P.Descripcion;
        // One optional decimal in the InvComun.Cl format: 7.5 shows as "7.5", 8 as "8".
        PasoMinTxt = r.P.Minutos.ToString("0.#", InvComun.Cl);
        PasoTipo = TiposPaso.First(t => t.Valor == r.P.Tipo);
        // With no target the box stays empty, which GuardarPaso reads back as no target.
        PasoMetaTxt = r.P.MinutosMeta is double m ? m.ToString("0.#", InvComun.Cl) : "";
        PasoMejora = r.P.Mejora;
        PasoError = "";
        OnPropertyChanged(nameof(PasoExiste));
        PasoAbierto = true;
    }

    [RelayCommand]
    private void GuardarPaso()
    {
        // Saving relies on the editor having been opened through NuevoPaso or EditarPaso, which
        // check stage and permission.
        if (Etapa is null) return;
        // Minutes are required: empty or non-numeric text stops the save with an editor error.
        if (!InvComun.LeerNumero(PasoMinTxt, out var min))
        {
            PasoError = "Los minutos deben ser un número.";
            return;
        }
        double? meta = null;
        // Blank or whitespace-only target text means no target (null); any other text must parse.
        if (PasoMetaTxt.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(PasoMetaTxt, out var mt))
            {
                PasoError = "La meta debe ser un número.";
                return;
            }
            meta = mt;
        }
        // The returned id is discarded because the editor closes and the list reloads; with no
        // type selected INTERNA is sent.
        var (_, err) = MejoraContinuaService.GuardarPaso(_pasoId, Etapa.Id, PasoDescripcion, min, PasoTipo?.Valor ?? "INTERNA", meta, PasoMejora);
        // On error the editor stays open and shows the service's message.
        if (err != null)
        {
            PasoError = err;
            return;
        }
        PasoAbierto = false;
        CargarSmed();
    }

    [RelayCommand]
    private void QuitarPaso()
    {
        // Does nothing while the editor holds a new, unsaved step.
        if (_pasoId is not long id) return;
        MejoraContinuaService.QuitarPaso(id);
        PasoAbierto = false;
        CargarSmed();
    }

    [RelayCommand]
    private void CerrarPaso() => PasoAbierto = false;

    public void MoverPaso(SmedPasoRow r, int dir)
    {
        // The direction value is passed through unchanged; the reload shows the new order.
        MejoraContinuaService.MoverPaso(r.P.Id, dir);
        CargarSmed();
    }

    /// <summary>Pone el tiempo de preparación del catálogo de esta etapa en lo que marca el KPI: el real, o el real con la mejora de los pasos ya descontada.</summary>
    [RelayCommand]
    private void Aplicar(string? conMeta)
    {
        if (Etapa is null) return;
        if (!PuedeConfigurar)
        {
            Aviso("Cambiar el tiempo de preparación pide el permiso «Configurar etapas y operarios».", true);
            return;
        }
        // The command parameter arrives as text from the view: only "1" selects the target-based
        // time; anything else, null included, uses the time with external steps separated.
        var err = MejoraContinuaService.Aplicar(Etapa.Id, conMeta == "1");
        if (err != null)
        {
            Aviso(err, true);
            return;
        }
        CargarSmed();
        // Reads KpiMeta or KpiSeparando after CargarSmed has refreshed them, so the message shows
        // the value just applied.
        Aviso($"Listo: {Etapa.Nombre} queda con {(conMeta == "1" ? KpiMeta : KpiSeparando)} de preparación por orden.", false);
    }

    // ============================================================
    // 5S
    // ============================================================
    public ObservableCollection<Area5sRow> Areas { get; } = new();

    [ObservableProperty] private string _resumen5s = "";
    [ObservableProperty] private Grafico? _grafico5s;
    [ObservableProperty] private bool _audAbierta;
    [ObservableProperty] private int _audPestania;

    // La auditoría que se está mirando: el área, la fecha, lo que se le vio a cada S, y lo que se ha apuntado para mejorarla.
    [ObservableProperty] private string _audArea = "";
    [ObservableProperty] private DateTime? _audFecha;
    [ObservableProperty] private string _audObs = "";
    [ObservableProperty] private string _audError = "";
    [ObservableProperty] private string _audTotal = "";
    public ObservableCollection<NotaSRow> AudNotas { get; } = new();
    public ObservableCollection<Accion5sRow> AudAcciones { get; } = new();
    public ObservableCollection<Historial5sRow> AudHistorial { get; } = new();

    // Lo que se va a hacer: qué, quién lo hace y para cuándo.
    [ObservableProperty] private string _accQue = "";
    [ObservableProperty] private string _accResp = "";
    [ObservableProperty] private DateTime? _accFecha;
    /// <summary>
    /// Null for an audit not yet stored; GuardarAud fills it, and AudExiste and AudTitulo are
    /// notified by hand whenever it changes.
    /// </summary>
    private long? _audId;

    public bool AudExiste => _audId.HasValue;
    public string AudTitulo => _audId.HasValue ? "Auditoría 5S" : "Nueva auditoría 5S";

    /// <summary>
    /// Replaced with a new list by Cargar5s, which raises the change notification itself.
    /// </summary>
    public List<string> NombresArea { get; private set; } = new();

    /// <summary>
    /// Only a new audit follows the area being typed; an opened audit keeps the history of its own
    /// area.
    /// </summary>
    partial void OnAudAreaChanged(string value)
    {
        if (!_audId.HasValue) CargarHistorial();
    }

    /// <summary>
    /// Builds one row per S from the first five Eses entries. With null every score starts at 3 (15
    /// of 25); otherwise notas needs at least five values, in the same order.
    /// </summary>
    private void PrepararNotas(IReadOnlyList<int>? notas)
    {
        AudNotas.Clear();
        for (int i = 0; i < 5; i++)
        {
            var e = MejoraContinuaService.Eses[i];
            AudNotas.Add(new NotaSRow
            {
                Nombre = $"{i + 1}. {e.Ese}",
                Pregunta = e.Pregunta,
                Nota = notas != null ? notas[i] : 3,
                Cambio = ActualizarTotal,
            });
        }
        // Each row's Cambio callback calls ActualizarTotal again, so the total follows every score
        // change.
        ActualizarTotal();
    }

    private void ActualizarTotal()
    {
        int suma = AudNotas.Sum(n => n.Nota);
        // Scores 4, 3, 5, 2, 4 give "18 de 25 (72 %)".
        AudTotal = $"{suma} de 25 ({suma / 25.0 * 100:0} %)";
    }

    [RelayCommand]
    private void NuevaAuditoria()
    {
        _audId = null;
        AudArea = "";
        AudFecha = DateTime.Today;
        AudObs = "";
        AudError = "";
        AudPestania = 0;
        PrepararNotas(null);
        AudAcciones.Clear();
        // History stays empty until an area name is entered, which triggers OnAudAreaChanged.
        AudHistorial.Clear();
        LimpiarAccion();
        OnPropertyChanged(nameof(AudExiste));
        OnPropertyChanged(nameof(AudTitulo));
        AudAbierta = true;
    }

    public void NuevaDelArea(Area5sRow r)
    {
        NuevaAuditoria();
        // Prefills the area so the new audit starts with that area's earlier audits in its
        // history.
        AudArea = r.A.Nombre;
        CargarHistorial();
    }

    /// <summary>La última del área, para leerla o cambiarla.</summary>
    public void AbrirArea(Area5sRow r) => AbrirAuditoria(r.A.Ultima);

    private void AbrirAuditoria(MejoraContinuaService.Auditoria a)
    {
        // _audId is set before AudArea, so OnAudAreaChanged skips its reload and the
        // CargarHistorial call below loads the history once.
        _audId = a.Id;
        AudArea = a.Area;
        AudFecha = a.Fecha;
        AudObs = a.Observacion;
        AudError = "";
        AudPestania = 0;
        PrepararNotas(a.Notas);
        CargarAcciones();
        CargarHistorial();
        LimpiarAccion();
        OnPropertyChanged(nameof(AudExiste));
        OnPropertyChanged(nameof(AudTitulo));
        AudAbierta = true;
    }

    public void AbrirDelHistorial(Historial5sRow h) => AbrirAuditoria(h.A);

    private void CargarAcciones()
    {
        AudAcciones.Clear();
        // An unsaved audit has no actions to show.
        if (_audId is not long id) return;
        foreach (var a in MejoraContinuaService.Acciones(id)) AudAcciones.Add(new Accion5sRow { A = a });
    }

    private void CargarHistorial()
    {
        AudHistorial.Clear();
        // The trimmed name is what is looked up, so surrounding spaces do not hide an area's
        // history.
        if (AudArea.Trim().Length == 0) return;
        foreach (var a in MejoraContinuaService.Auditorias(AudArea.Trim())) AudHistorial.Add(new Historial5sRow { A = a });
    }

    private void LimpiarAccion()
    {
        AccQue = "";
        AccResp = "";
        // New actions default to a due date one week from today.
        AccFecha = DateTime.Today.AddDays(7);
    }

    /// <summary>Guarda la auditoría y deja _audId dentro. Las acciones van sobre ella.</summary>
    private bool GuardarAud()
    {
        // Scores go in the order of AudNotas, which follows Eses; a missing date falls back to
        // today, and the time part is dropped.
        var (id, err) = MejoraContinuaService.GuardarAuditoria(_audId, AudArea, (AudFecha ?? DateTime.Today).Date, AudNotas.Select(n => n.Nota).ToList(), AudObs);
        if (err != null)
        {
            AudError = err;
            return false;
        }
        // Later calls pass this id back to the service, and actions are attached to it.
        _audId = id;
        AudError = "";
        OnPropertyChanged(nameof(AudExiste));
        OnPropertyChanged(nameof(AudTitulo));
        return true;
    }

    [RelayCommand]
    private void GuardarAuditoria()
    {
        if (!GuardarAud()) return;
        AudAbierta = false;
        Cargar5s();
        Aviso("Auditoría guardada.", false);
    }

    [RelayCommand]
    private void AgregarAccion()
    {
        // An action needs a stored audit, so an unsaved one is saved first; if that fails the
        // editor returns to its first tab, where the audit fields and AudError are.
        if (!_audId.HasValue && !GuardarAud())
        {
            AudPestania = 0;
            return;
        }
        // _audId is set here: either it already was, or GuardarAud just stored it.
        var err = MejoraContinuaService.AgregarAccion(_audId!.Value, AccQue, AccResp, AccFecha);
        if (err != null)
        {
            AudError = err;
            return;
        }
        LimpiarAccion();
        CargarAcciones();
        // If the audit was stored just above, the history is reloaded so it now includes it.
        CargarHistorial();
        AudError = "";
    }

    public void MarcarAccion(Accion5sRow r, bool hecha)
    {
        MejoraContinuaService.MarcarAccion(r.A.Id, hecha);
        // Only the actions are reloaded here; the area list catches up when the editor is closed.
        CargarAcciones();
    }

    public void QuitarAccion(Accion5sRow r)
    {
        MejoraContinuaService.QuitarAccion(r.A.Id);
        CargarAcciones();
    }

    [RelayCommand]
    private void QuitarAuditoria()
    {
        // Does nothing for an audit that was never stored.
        if (_audId is not long id) return;
        MejoraContinuaService.QuitarAuditoria(id);
        AudAbierta = false;
        Cargar5s();
        Aviso("Auditoría quitada.", false);
    }

    [RelayCommand]
    private void CerrarAuditoria()
    {
        AudAbierta = false;
        // The area list is reloaded even without a final save, because AgregarAccion may already
        // have stored the audit or its actions.
        Cargar5s();
    }

    internal static string Duracion(double m) => FabricaService.Duracion(m);

    /// <summary>
    /// The steps of the chosen stage's changeover with its KPIs: the whole change today, what is
    /// left with the machine stopped once the external steps are separated, the target, and the
    /// real average of the last 90 days; plus a chart of each step now against its target.
    /// </summary>
    private void CargarSmed()
    {
        Pasos.Clear();
        if (Etapa is null)
        {
            HayPasos = false;
            // Without a stage every KPI reverts to the dash and no chart is shown.
            KpiHoy = KpiSeparando = KpiMeta = KpiReal = "—";
            ResumenSmed = SinEtapas ? "Primero crea las etapas en Producción → Configurar fábrica." : "Elige la etapa.";
            ConfiguradoSmed = "";
            GraficoSmed = null;
            return;
        }
        var pasos = MejoraContinuaService.Pasos(Etapa.Id);
        foreach (var p in pasos) Pasos.Add(new SmedPasoRow { P = p });
        HayPasos = Pasos.Count > 0;
        var r = MejoraContinuaService.Resumen(Etapa.Id);
        // These three KPIs need at least one step; the real average below is shown whenever
        // changeovers were measured, even with no steps.
        KpiHoy = r.Pasos > 0 ? Duracion(r.Hoy) : "—";
        KpiSeparando = r.Pasos > 0 ? Duracion(r.Separando) : "—";
        KpiMeta = r.Pasos > 0 ? Duracion(r.Meta) : "—";
        KpiReal = r.RealPromedio is double rp ? $"{Duracion(rp)} ({r.RealVeces} cambios)" : "sin cambios medidos";
        ConfiguradoSmed = r.Configurado > 0
            ? $"El catálogo dice hoy {Duracion(r.Configurado)} de preparación por orden."
            : "La etapa todavía no tiene tiempo de preparación en el catálogo.";
        // With an Ahorro of 10 minutes and AhorroPct 0.25 the text starts "Con la meta se ahorran
        // …" followed by "(25 %)"; the monthly part and the amount appear only when positive.
        ResumenSmed = r.Pasos == 0
            ? "Anota los pasos del cambio, uno por uno, con lo que toma cada uno."
            : $"Con la meta se ahorran {Duracion(r.Ahorro)} por cambio"
              + (r.AhorroPct is double ap ? $" ({ap * 100:0} %)" : "")
              + (r.CambiosMes > 0 ? $" · {r.CambiosMes} cambios el último mes: {r.HorasMes:0.#} horas de máquina al mes" : "")
              + (r.PesosMes > 0 ? $" (${InvComun.N0(r.PesosMes)})" : "") + ".";
        // Labels and both series come from the same pasos list, so each bar pair lines up with its
        // step number and description.
        GraficoSmed = pasos.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasAgrupadas,
            Titulo = "Cada paso: ahora y la meta",
            EsMoneda = false, Sufijo = " min", DecimalesCortos = 1,
            Etiquetas = pasos.Select(p => $"{p.Orden}. {p.Descripcion}").ToList(),
            LeyendaAbajo = true,
            Series =
            {
                new SerieGrafico { Nombre = "Ahora", Color = "#D13438", Valores = pasos.Select(p => p.Minutos).ToList() },
                new SerieGrafico { Nombre = "Meta", Color = "#107C10", Valores = pasos.Select(p => p.Meta).ToList() },
            },
        };
    }

    /// <summary>
    /// Every audited area with its last audit (lowest score first), the area names for the new
    /// audit box and a chart of the areas' scores.
    /// </summary>
    private void Cargar5s()
    {
        var areas = MejoraContinuaService.Areas();
        Areas.Clear();
        foreach (var a in areas) Areas.Add(new Area5sRow { A = a });
        NombresArea = areas.Select(a => a.Nombre).ToList();
        OnPropertyChanged(nameof(NombresArea));
        // vencidas counts areas with that flag; atrasadas adds up every area's overdue actions.
        int vencidas = areas.Count(a => a.Vencida), atrasadas = areas.Sum(a => a.Atrasadas);
        Resumen5s = areas.Count == 0
            ? "Todavía no hay auditorías 5S: elige un área y anota cómo está cada S, de 0 a 5."
            : $"{areas.Count} área(s) · {areas.Count(a => a.Ultima.Nivel == "Bien")} bien, {areas.Count(a => a.Ultima.Nivel == "Regular")} regular, {areas.Count(a => a.Ultima.Nivel == "Mal")} mal"
              + (vencidas > 0 ? $" · {vencidas} con la auditoría vencida" : "")
              + (atrasadas > 0 ? $" · {atrasadas} acción(es) atrasada(s)" : "");
        // Each bar is the last audit's score as a whole percentage (0.784 shows as 78), colored
        // green for Bien, orange for Regular and red for any other level.
        Grafico5s = areas.Count == 0 ? null : Grafico.Simple(TipoGrafico.BarrasHorizontales, "Las 5S por área (última auditoría)",
            areas.Select(a => a.Nombre), areas.Select(a => Math.Round(a.Ultima.Pct * 100, 0)), "#2E86C1", false,
            "Bien sobre 80 %, regular entre 60 y 80 %, mal bajo 60 %",
            areas.Select(a => a.Ultima.Nivel switch { "Bien" => "#107C10", "Regular" => "#B25E00", _ => "#D13438" }).ToList());
    }
}
