/*
 * Lists the audits of a chosen year with summary indicators, and drives one audit's sheet through
 * planning, answering its checklist, finishing, closing, report and deletion. The field _a holds
 * the audit on the sheet; null means a new plan, and the computed flags derive from it. Each
 * command calls a static AuditoriasService method and on success reloads the list with Cargar and
 * rebuilds the sheet with AbrirId, which repopulates the rows and calls Refrescar. Answers edited
 * on screen live only in ChequeoRow objects until GuardarRespuestas sends them, so commands that
 * rebuild the sheet save them first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class AuditoriasViewModel : ViewModelBase
{
    [ObservableProperty] private int _anio;
    [ObservableProperty] private bool _sinAuditorias;
    [ObservableProperty] private bool _estadoEsError;

    public List<int> Anios { get; }
    public ObservableCollection<AuditoriaRow> Auditorias { get; } = [];
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    public AuditoriasViewModel()
    {
        // Range(year - 3, 5) reversed gives the next year first, then the current year, down to
        // three years back.
        Anios = Enumerable.Range(DateTime.Today.Year - 3, 5).Reverse().ToList();
        // Sets the backing field directly so OnAnioChanged does not fire; the list is loaded once
        // by the explicit Cargar call.
        _anio = DateTime.Today.Year;
        Cargar();
    }

    /// <summary>
    /// Every year change rebuilds the list and all indicators.
    /// </summary>
    partial void OnAnioChanged(int value) => Cargar();

    [RelayCommand]
    private void Cargar()
    {
        var l = AuditoriasService.Lista(Anio);
        Auditorias.Clear();
        foreach (var a in l) Auditorias.Add(new AuditoriaRow { A = a });
        SinAuditorias = Auditorias.Count == 0;
        KpiProgramadas = l.Count.ToString();
        // Both REALIZADA and CERRADA count as done.
        int realizadas = l.Count(a => a.Estado == "REALIZADA" || a.Estado == "CERRADA");
        // Integer percentage, truncated: 2 done of 3 gives "2 (66 %)". The zero-count guard avoids
        // dividing by zero.
        KpiRealizadas = l.Count == 0 ? "0" : $"{realizadas} ({realizadas * 100 / l.Count} %)";
        KpiAtrasadas = l.Count(a => a.Atrasada(DateTime.Today)).ToString();
        KpiHallazgos = l.Sum(a => a.HallazgosAbiertos).ToString();
        var con = l.Where(a => a.Pct.HasValue).ToList();
        // The average covers only audits with a Pct value; if none have one, the dash stays.
        KpiCumplimiento = con.Count == 0 ? "—" : con.Average(a => a.Pct!.Value).ToString("0", InvComun.Cl) + " %";
    }

    // ── Ficha (null = planificación nueva) ────────────────────────────────
    [ObservableProperty] private string _kpiProgramadas = "0";
    [ObservableProperty] private string _kpiRealizadas = "0";
    [ObservableProperty] private string _kpiAtrasadas = "0";
    [ObservableProperty] private string _kpiHallazgos = "0";
    [ObservableProperty] private string _kpiCumplimiento = "—";
    [ObservableProperty] private string _estado = "";

    /// <summary>
    /// Built once from the service's types. Planificar takes TiposL[0], so this list must not be
    /// empty.
    /// </summary>
    public List<ComboItemTexto> TiposL { get; } = AuditoriasService.Tipos.Select(t => new ComboItemTexto(t.Clave, t.Nombre)).ToList();

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private int _fichaPestania; // 0 planif, 1 ejecución, 2 resultado
    [ObservableProperty] private ComboItemTexto? _fTipo;
    [ObservableProperty] private string _fTitulo = "";
    [ObservableProperty] private string _fArea = "";
    [ObservableProperty] private DateTime? _fFecha = DateTime.Today.AddDays(14);
    [ObservableProperty] private string _fAuditor = "";
    [ObservableProperty] private string _fAuditados = "";
    [ObservableProperty] private string _fConclusion = "";
    [ObservableProperty] private string _fError = "";
    [ObservableProperty] private string _fResumen = "";
    [ObservableProperty] private string _nuevoRequisito = "";
    [ObservableProperty] private string _nuevaPregunta = "";
    /// <summary>
    /// The audit on the sheet, or null for a new plan. After each change, Refrescar must run so the
    /// flags below update.
    /// </summary>
    private AuditoriasService.Auditoria? _a;

    public bool Existe => _a != null;
    /// <summary>
    /// A new plan counts as editable; a stored audit is editable only while PLANIFICADA or
    /// EN_CURSO.
    /// </summary>
    public bool Editable => _a == null || _a.Estado is "PLANIFICADA" or "EN_CURSO";
    public bool PuedeCerrar => _a?.Estado == "REALIZADA";
    public bool Terminada => _a?.Estado is "REALIZADA" or "CERRADA";
    public bool PuedeTerminar => _a != null && Editable;
    /// <summary>
    /// Deletion is allowed only while the audit is planned and none of its items has been answered.
    /// </summary>
    public bool PuedeEliminar => _a?.Estado == "PLANIFICADA" && _a.Items.All(i => !i.Respondido);
    public string FichaTitulo => _a == null ? "Planificar auditoría" : $"Auditoría N° {_a.Numero} · {_a.Titulo}";
    public ObservableCollection<ChequeoRow> Chequeo { get; } = [];
    public ObservableCollection<HallazgoRow> Hallazgos { get; } = [];

    [RelayCommand]
    private void Planificar()
    {
        _a = null;
        FTipo = TiposL[0];
        FTitulo = ""; FArea = ""; FFecha = DateTime.Today.AddDays(14);
        FAuditor = ""; FAuditados = ""; FConclusion = ""; FError = "";
        FResumen = "";
        Chequeo.Clear(); Hallazgos.Clear();
        FichaPestania = 0;
        Refrescar();
        FichaAbierta = true;
    }

    /// <summary>
    /// Planned audits open on the planning tab (0); all others open on the execution tab (1).
    /// </summary>
    public void Abrir(AuditoriaRow r) => AbrirId(r.A.Id, r.A.Estado == "PLANIFICADA" ? 0 : 1);

    private void AbrirId(long id, int pestania)
    {
        _a = AuditoriasService.PorId(id);
        // If the id is not found, _a is now null but the fields and rows keep their old values,
        // and Refrescar is not called.
        if (_a == null) return;
        // Falls back to the first type when the stored type is not in the list.
        FTipo = TiposL.FirstOrDefault(t => t.Valor == _a.Tipo) ?? TiposL[0];
        FTitulo = _a.Titulo; FArea = _a.Area; FFecha = _a.FechaPlan;
        FAuditor = _a.Auditor; FAuditados = _a.Auditados; FConclusion = _a.Conclusion;
        FError = "";
        FResumen = $"{AuditoriasService.NombreEstado(_a.Estado)} · {_a.Items.Count} pregunta(s), {_a.Pendientes} sin responder"
            + (_a.Pct is { } p ? " · cumplimiento " + p.ToString("0", InvComun.Cl) + " %" : "")
            + (_a.NoCumplen > 0 ? $" · {_a.NoCumplen} no cumple(n)" : "");
        Chequeo.Clear();
        // Same rule as Editable, applied to each row, so rows become read-only once results are
        // validated.
        bool editable = _a.Estado is "PLANIFICADA" or "EN_CURSO";
        foreach (var i in _a.Items)
            Chequeo.Add(new ChequeoRow
            {
                I = i, Resultado = i.Resultado, Evidencia = i.Evidencia, Mayor = i.Gravedad == "MAYOR",
                Editable = editable,
                // Apoyo sugerido: solo antes de validar resultados.
                Sugerencia = editable && i.Clave.Length > 0 ? AuditoriasService.Sugerencia(i.Clave) : ""
            });
        Hallazgos.Clear();
        // Only items with an NcId appear as findings.
        foreach (var i in _a.Items.Where(i => i.NcId != null)) Hallazgos.Add(new HallazgoRow { I = i });
        FichaPestania = pestania;
        Refrescar();
        FichaAbierta = true;
    }

    private void Refrescar()
    {
        // These properties have no setters, so their change notifications are raised here by hand.
        foreach (var p in new[] { nameof(Existe), nameof(Editable), nameof(PuedeCerrar), nameof(Terminada), nameof(FichaTitulo), nameof(PuedeTerminar), nameof(PuedeEliminar) })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    private void GuardarDatos()
    {
        // A null id asks the service to create the audit. A missing type defaults to "ISO9001" and
        // a missing date to today.
        var (id, err) = AuditoriasService.Planificar(_a?.Id, FTipo?.Valor ?? "ISO9001", FTitulo, FArea,
            FFecha ?? DateTime.Today, FAuditor, FAuditados);
        if (err != null) { FError = err; return; }
        bool nueva = _a == null;
        Cargar();
        // A new audit moves on to the execution tab; an edited one stays on planning.
        AbrirId(id, nueva ? 1 : 0);
        Aviso(nueva ? "Auditoría planificada con su lista de chequeo. Respóndela el día de la auditoría." : "Datos guardados.", false);
    }

    /// <summary>Guarda las respuestas marcadas en pantalla.</summary>
    private bool GuardarRespuestas(ChequeoRow? salvo = null)
    {
        // Sends only changed rows, skipping salvo. It stops at the first error and names the
        // requirement and question; rows sent before that error stay saved.
        foreach (var c in Chequeo.Where(c => c.Cambiado && c != salvo))
        {
            string? err = AuditoriasService.Responder(c.I.Id, c.Resultado, c.Evidencia,
                c.EsNoCumple ? (c.Mayor ? "MAYOR" : "MENOR") : "");
            if (err != null) { FError = $"{c.Requisito} · {c.Pregunta}: {err}"; return false; }
        }
        FError = "";
        return true;
    }

    [RelayCommand]
    private void Guardar()
    {
        // With no audit loaded, saving means storing the planning data.
        if (_a == null) { GuardarDatos(); return; }
        if (!GuardarRespuestas()) return;
        // Reopening rebuilds the rows from the service, so the edited state of the screen rows is
        // discarded after the save.
        AbrirId(_a.Id, FichaPestania);
        Cargar();
        Aviso("Respuestas guardadas.", false);
    }

    [RelayCommand]
    private void AgregarPregunta()
    {
        if (_a == null) return;
        // Pending answers are saved first because AbrirId rebuilds the rows and would drop them.
        if (!GuardarRespuestas()) return;
        var err = AuditoriasService.AgregarPregunta(_a.Id, NuevoRequisito, NuevaPregunta);
        if (err != null) { FError = err; return; }
        NuevoRequisito = ""; NuevaPregunta = "";
        AbrirId(_a.Id, 1);
    }

    public void QuitarPregunta(ChequeoRow r)
    {
        if (_a == null) return;
        // The row being removed is passed as salvo, so its answer is not sent before it is
        // deleted.
        if (!GuardarRespuestas(r)) return;
        var err = AuditoriasService.QuitarPregunta(r.I.Id);
        if (err != null) { FError = err; return; }
        AbrirId(_a.Id, 1);
    }

    [RelayCommand]
    private void Terminar()
    {
        if (_a == null) return;
        if (!GuardarRespuestas()) return;
        var (nh, err) = AuditoriasService.Terminar(_a.Id, FConclusion);
        // The error tab is chosen by the message text: a message mentioning "conclusión" goes to
        // the result tab (2), any other to execution (1).
        if (err != null) { FError = err; FichaPestania = err.Contains("conclusión") ? 2 : 1; return; }
        Cargar();
        AbrirId(_a.Id, 2);
        // nh is the number of findings the service reports as passed on.
        Aviso(nh > 0
            ? $"Auditoría terminada: {nh} hallazgo(s) pasaron a Calidad → No conformidades para su causa raíz y plan de acción. Se cierra cuando estén todas cerradas."
            : "Auditoría terminada sin hallazgos: quedó cerrada.", false);
    }

    [RelayCommand]
    private void Cerrar()
    {
        if (_a == null) return;
        var err = AuditoriasService.Cerrar(_a.Id);
        if (err != null) { FError = err; return; }
        Cargar();
        AbrirId(_a.Id, 2);
        Aviso("Auditoría cerrada: todos sus hallazgos se resolvieron.", false);
    }

    [RelayCommand]
    private void Informe()
    {
        if (_a == null) return;
        // Any exception from generating or opening the file is shown in FError, and the notice is
        // not set.
        try { var f = AuditoriasService.Informe(_a.Id, Carpetas.Descargas); Plataforma.AbrirEnSistema(f); Aviso("Informe de la auditoría en Descargas.", false); }
        catch (Exception ex) { FError = "No se pudo generar el informe: " + ex.Message; }
    }

    [RelayCommand]
    private void Eliminar()
    {
        if (_a == null) return;
        var err = AuditoriasService.Eliminar(_a.Id);
        if (err != null) { FError = err; return; }
        // The sheet is hidden before reloading; _a still refers to the deleted audit.
        FichaAbierta = false;
        Cargar();
    }
    /// <summary>
    /// Only hides the sheet; _a and the form fields keep their values until the next Planificar or
    /// AbrirId.
    /// </summary>
    [RelayCommand] private void CerrarFicha() => FichaAbierta = false;
}
