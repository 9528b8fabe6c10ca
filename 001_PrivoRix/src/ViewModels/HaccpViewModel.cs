/*
 * Backs the four-tab HACCP screen. The constructor fills the stage and product pick lists, then
 * calls Cargar, which rebuilds the control-point list and reloads every tab in turn. Each tab
 * follows the same cycle: a loader fills an observable collection and its empty flag from
 * HaccpService, and a form opens either from a row or blank. A save command then passes the form
 * values to the service; a returned error stays in the form, otherwise the form closes, the tab
 * reloads and Aviso reports the outcome. Loaders also set the KPI strings, and the day review is
 * refreshed whenever the deviations reload.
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

namespace PrivoRix.ViewModels;

/// <summary>
/// Plan HACCP de la fábrica. Cuatro pestañas:
/// • Peligros (ISO 22000 §8.5.2 / 8.5.4): el peligro significativo, su etapa, su origen y la secuencia
///   de las 4 preguntas que decide si la etapa es PCC.
/// • Puntos críticos (PCC): los límites, la vigilancia, la acción correctiva; y el cierre de día del
///   encargado (un PCC fuera de límite crea una DESVIACIÓN con la retención del producto).
/// • Buenas prácticas (BPM): el programa de prerrequisitos.
/// • Simulacro de retiro: arranca con un lote de producto terminado; la meta es ubicarlo entero en
///   cuatro horas.
/// </summary>
public partial class HaccpViewModel : ViewModelBase
{
    /// <summary>
    /// Name recorded when signing a day review, recording checklist answers and starting a recall,
    /// and the default closer of a deviation. The full name is preferred, falling back to the login
    /// when the full name is empty.
    /// </summary>
    private readonly string _quien;

    public HaccpViewModel()
    {
        Etapas = FabricaService.Etapas().Select(e => new ComboItem(e.Id, e.Nombre)).ToList();
        using var cn = Db.Open();
        // The first entry, id 0, stands for all products; GuardarPeligro turns id 0 into a null
        // product. The rest are active products with an active, non-deleted recipe, made distinct
        // because a product can have several recipes, sorted by name and capped at 3000 rows.
        Productos = new List<ComboItem>(new[] { new ComboItem(0, "Todos los productos") })
            .Concat(Db.Query(cn, @"SELECT DISTINCT p.id, p.nombre FROM productos p
                JOIN produccion_recetas r ON r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0 WHERE p.activo = 1 ORDER BY p.nombre LIMIT 3000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? ""))).ToList();

        _quien = PrivoRix.Services.Session.NombreCompleto.Length > 0
            ? PrivoRix.Services.Session.NombreCompleto
            : PrivoRix.Services.Session.Usuario;
        // Runs last, after the pick lists and _quien are set, so the forms opened later can rely
        // on Productos[0] existing.
        Cargar();
    }

    public List<ComboItem> Etapas { get; }
    public List<ComboItem> Productos { get; }
    public IReadOnlyList<string> Preguntas => HaccpService.Preguntas;

    /// <summary>
    /// Single place for the status banner: the text and whether it is shown as an error.
    /// </summary>
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private int _pestania;
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _sinPeligros, _pelAbierto;
    [ObservableProperty] private bool _sinPccs, _pccAbierto, _verCerradas, _sinDesviaciones;
    [ObservableProperty] private bool _diaFirmado, _puedeFirmar, _desvAbierta;
    [ObservableProperty] private bool _sinBpm;
    [ObservableProperty] private bool _sinRetiros;

    /// <summary>Puntos armados (0 en la lista = sin punto, para peligros que todavía no son PCC).</summary>
    public List<ComboItem> PuntosControl { get; private set; } = new();

    [RelayCommand]
    private void Cargar()
    {
        // Rebuilt on each Cargar as a new list, so the explicit notification is needed for bound
        // combos to pick it up. Entry 0 "—" lets a hazard be saved without a point.
        PuntosControl = new List<ComboItem>(new[] { new ComboItem(0, "—") })
            .Concat(CalidadService.Puntos(null, true).Select(p => new ComboItem(p.Id, p.Etapa + " · " + p.Nombre))).ToList();
        OnPropertyChanged(nameof(PuntosControl));
        CargarPeligros();
        CargarPccs();
        CargarDesviaciones();
        CargarBpm();
        CargarRetiros();
    }

    // ================================ PELIGROS ================================

    public ObservableCollection<PeligroRow> PeligrosL { get; } = new();
    /// <summary>
    /// Same points without the "—" entry, built anew on every read. The PCC form notifies it before
    /// choosing a point so the combo re-reads the current list.
    /// </summary>
    public List<ComboItem> PuntosSinVacio => PuntosControl.Where(p => p.Id > 0).ToList();

    public List<ComboItemTexto> TiposPeligro { get; } = HaccpService.TiposPeligro.Select(t => new ComboItemTexto(t.Code, t.Nombre)).ToList();

    /// <summary>
    /// Loads a stored hazard into the form. Lookups that find no match fall back to the first entry
    /// of each list (all products, first type, "—"), except the stage, which stays null and is then
    /// rejected by GuardarPeligro.
    /// </summary>
    public void AbrirPeligro(PeligroRow r)
    {
        var p = r.P;
        _pelId = p.Id;
        PelEtapa = Etapas.FirstOrDefault(e => e.Id == p.EtapaId);
        PelProducto = Productos.FirstOrDefault(x => x.Id == (p.ProductoId ?? 0)) ?? Productos[0];
        PelTipo = TiposPeligro.FirstOrDefault(t => t.Valor == p.Tipo) ?? TiposPeligro[0];
        PelTexto = p.Texto;
        PelCausa = p.Causa;
        PelSeveridad = p.Severidad;
        PelProbabilidad = p.Probabilidad;
        PelMedida = p.MedidaControl;
        PelPunto = PuntosControl.FirstOrDefault(x => x.Id == (p.PuntoId ?? 0)) ?? PuntosControl[0];
        // The stored answers are padded to four characters and each one is trimmed, so a blank
        // becomes "". Example: stored "SN" becomes "SN  ", giving PelR1 = "S", PelR2 = "N", PelR3
        // = PelR4 = "".
        var rs = p.Respuestas.PadRight(4);
        PelR1 = rs[0].ToString().Trim(); PelR2 = rs[1].ToString().Trim(); PelR3 = rs[2].ToString().Trim(); PelR4 = rs[3].ToString().Trim();
        PelError = "";
        // PelExiste is computed from _pelId, which has no change notification of its own.
        OnPropertyChanged(nameof(PelExiste));
        Recalcular(); PelAbierto = true;
    }

    // ------- el formulario -------

    private long? _pelId;
    public bool PelExiste => _pelId != null;

    [ObservableProperty] private ComboItem? _pelEtapa;
    [ObservableProperty] private ComboItem? _pelProducto;
    [ObservableProperty] private ComboItemTexto? _pelTipo;
    [ObservableProperty] private string _pelTexto = "";
    [ObservableProperty] private string _pelCausa = "";
    [ObservableProperty] private int _pelSeveridad = 2;
    [ObservableProperty] private int _pelProbabilidad = 2;
    [ObservableProperty] private string _pelMedida = "";
    [ObservableProperty] private ComboItem? _pelPunto;
    [ObservableProperty] private string _pelError = "";

    /// <summary>
    /// Values offered for severity and probability.
    /// </summary>
    public IReadOnlyList<int> Escala { get; } = new[] { 1, 2, 3 };

    /// <summary>
    /// One letter per question: "S", "N", or "" while unanswered.
    /// </summary>
    [ObservableProperty] private string _pelR1 = "", _pelR2 = "", _pelR3 = "", _pelR4 = "";

    /// <summary>Las respuestas sí/no de las cuatro preguntas: viajan siempre como cuatro letras
    /// (un espacio si la pregunta no se respondió).</summary>
    private string Respuestas => string.Concat(new[] { PelR1, PelR2, PelR3, PelR4 }.Select(r => r is "S" or "N" ? r : " "));

    /// <summary>
    /// These generated hooks fire when a field changes value, and every derived property below
    /// depends on them; without them the decision text, colour and visible questions would go
    /// stale.
    /// </summary>
    partial void OnPelSeveridadChanged(int value) => Recalcular();
    partial void OnPelProbabilidadChanged(int value) => Recalcular();
    partial void OnPelR1Changed(string value) => Recalcular();
    partial void OnPelR2Changed(string value) => Recalcular();
    partial void OnPelR3Changed(string value) => Recalcular();
    partial void OnPelR4Changed(string value) => Recalcular();

    /// <summary>
    /// Significance comes from severity and probability through HaccpService; when false, the
    /// questions are hidden and the decision text points to good practices instead.
    /// </summary>
    public bool PelSignificativo => HaccpService.Significativo(PelSeveridad, PelProbabilidad);

    public string PelDecision => PelSignificativo
        ? HaccpService.Decidir(Respuestas).Mensaje
        : "No significativo (riesgo bajo): lo controlan las buenas prácticas (BPM).";

    /// <summary>
    /// Gray when not significant; otherwise the decision's EsPcc picks red for true, green for
    /// false and amber while it is still null.
    /// </summary>
    public IBrush PelDecisionFg => !PelSignificativo ? Paleta.Gris
        : HaccpService.Decidir(Respuestas).EsPcc == true ? Paleta.Rojo
        : HaccpService.Decidir(Respuestas).EsPcc == false ? Paleta.Verde : Paleta.Ambar;

    // Cada pregunta solo se muestra si ya es la que toca: P2 si P1 fue sí, P3 si P2 fue no, P4 si P3 fue sí.
    public bool VerP1 => PelSignificativo;
    /// <summary>
    /// Example: answers S, N, S show P1 to P4. Answering N to P1 hides P2 and everything after it,
    /// though later answers stay in PelR2..PelR4 and still go into Respuestas.
    /// </summary>
    public bool VerP2 => PelSignificativo && PelR1 == "S";
    public bool VerP3 => VerP2 && PelR2 == "N";
    public bool VerP4 => VerP3 && PelR3 == "S";

    /// <summary>
    /// The derived properties are plain getters, so they are notified by hand here; any new
    /// property computed from severity, probability or the answers must be added to this list.
    /// </summary>
    private void Recalcular()
    {
        foreach (var n in new[] { nameof(PelSignificativo), nameof(PelDecision), nameof(PelDecisionFg), nameof(VerP1), nameof(VerP2),
                                   nameof(VerP3), nameof(VerP4), nameof(R1S), nameof(R1N), nameof(R2S), nameof(R2N), nameof(R3S), nameof(R3N), nameof(R4S), nameof(R4N) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Takes a two-character code, question number then letter; for example "2N" sets PelR2 to "N".
    /// Any other length is ignored, as is a first character outside 1–4. Letters other than S or N
    /// are stored but become a blank in Respuestas.
    /// </summary>
    [RelayCommand]
    private void Responder(string? codigo)
    {
        if (string.IsNullOrEmpty(codigo) || codigo.Length != 2) return;
        var letra = codigo[1].ToString();
        switch (codigo[0])
        {
            case '1': PelR1 = letra; break;
            case '2': PelR2 = letra; break;
            case '3': PelR3 = letra; break;
            case '4': PelR4 = letra; break;
        }
    }
    /// <summary>
    /// Checked states of the S/N toggle buttons, notified through Recalcular.
    /// </summary>
    public bool R1S => PelR1 == "S"; public bool R1N => PelR1 == "N"; public bool R2S => PelR2 == "S";
    public bool R2N => PelR2 == "N"; public bool R3S => PelR3 == "S"; public bool R3N => PelR3 == "N"; public bool R4S => PelR4 == "S"; public bool R4N => PelR4 == "N";

    /// <summary>
    /// Clears the form for a new hazard; _pelId null makes PelExiste false and makes
    /// EliminarPeligro return early.
    /// </summary>
    [RelayCommand]
    private void NuevoPeligro()
    {
        _pelId = null;
        PelEtapa = Etapas.FirstOrDefault(); PelProducto = Productos[0]; PelTipo = TiposPeligro[0];
        PelTexto = ""; PelCausa = ""; PelSeveridad = 2; PelProbabilidad = 2; PelMedida = "";
        PelPunto = PuntosControl[0]; PelR1 = PelR2 = PelR3 = PelR4 = ""; PelError = "";
        OnPropertyChanged(nameof(PelExiste));
        Recalcular(); PelAbierto = true;
    }

    [RelayCommand]
    private void GuardarPeligro()
    {
        if (PelEtapa == null) { PelError = "Elige la etapa."; return; }
        // Id 0 in the product or point combos is sent as null, and a missing type falls back to
        // "BIOLOGICO". The returned Error is null on success.
        var err = HaccpService.GuardarPeligro(_pelId, PelEtapa.Id, PelProducto?.Id > 0 ? PelProducto.Id : null,
            PelTipo?.Valor ?? "BIOLOGICO", PelTexto, PelCausa, PelSeveridad, PelProbabilidad, PelMedida,
            Respuestas, PelPunto?.Id > 0 ? PelPunto.Id : null).Error;
        if (err != null) { PelError = err; return; }
        PelAbierto = false;
        CargarPeligros();
        // When the answers decide the stage is a PCC but no control point was linked, the message
        // tells the user to create or mark one in the PCC tab.
        Aviso(PelSignificativo && HaccpService.Decidir(Respuestas).EsPcc == true && !(PelPunto?.Id > 0)
            ? "Peligro guardado: la etapa es un PCC. Crea o elige el punto de control que lo vigila y márcalo como PCC en la pestaña «Puntos críticos (PCC)»."
            : "Peligro guardado.", false);
    }

    [RelayCommand]
    private void EliminarPeligro()
    {
        // Nothing to delete for a hazard not yet saved.
        if (_pelId is not { } id) return;
        HaccpService.EliminarPeligro(id);
        PelAbierto = false;
        CargarPeligros();
    }

    [RelayCommand]
    private void CerrarPeligro() => PelAbierto = false;

    private void CargarPeligros()
    {
        PeligrosL.Clear();
        foreach (var p in HaccpService.Peligros()) PeligrosL.Add(new PeligroRow { P = p });
        SinPeligros = PeligrosL.Count == 0;
    }

    // ================================ PUNTOS CRÍTICOS ================================

    public ObservableCollection<PccRow> PccsL { get; } = new();

    /// <summary>
    /// True keeps or makes the point a PCC; when the form is saved unticked, false is passed and
    /// the message reports it is no longer a PCC.
    /// </summary>
    [ObservableProperty] private bool _pccMarcado = true;
    [ObservableProperty] private ComboItem? _pccPunto;
    [ObservableProperty] private string _pccPeligro = "", _pccFrecuencia = "", _pccAccion = "", _pccVerificacion = "", _pccError = "";
    [ObservableProperty] private string _pccLimite = "";

    /// <summary>
    /// Choosing a point shows its current critical limit, which is edited elsewhere. When that
    /// point is already a PCC, its saved hazard, frequency, action and verification replace
    /// whatever the form held.
    /// </summary>
    partial void OnPccPuntoChanged(ComboItem? value)
    {
        var p = value == null ? null : CalidadService.Puntos(null, false).FirstOrDefault(x => x.Id == value.Id);
        PccLimite = p == null ? "" : "Límite crítico: " + p.RangoTxt + " (se cambia en Calidad → Puntos de control).";
        if (p is { EsPcc: true }) { PccPeligro = p.PccPeligro; PccFrecuencia = p.PccFrecuencia; PccAccion = p.PccAccion; PccVerificacion = p.PccVerificacion; }
    }

    [RelayCommand]
    private void NuevoPcc()
    {
        // Defaults are set before the point is chosen, so if the first point is already a PCC its
        // saved plan replaces these defaults via OnPccPuntoChanged.
        OnPropertyChanged(nameof(PuntosSinVacio));
        PccPeligro = ""; PccFrecuencia = "Cada lote"; PccAccion = "";
        PccVerificacion = "El jefe de calidad revisa y firma los registros cada día"; PccError = ""; PccMarcado = true;
        PccPunto = PuntosSinVacio.FirstOrDefault();
        PccAbierto = true;
    }

    /// <summary>
    /// Opens the plan of an existing PCC row; the fields are set after the point, so the row's
    /// values are what the form ends up showing.
    /// </summary>
    public void AbrirPcc(PccRow r)
    {
        OnPropertyChanged(nameof(PuntosSinVacio));
        PccPunto = PuntosSinVacio.FirstOrDefault(p => p.Id == r.R.P.Id);
        PccPeligro = r.R.P.PccPeligro; PccFrecuencia = r.R.P.PccFrecuencia; PccAccion = r.R.P.PccAccion; PccVerificacion = r.R.P.PccVerificacion;
        PccMarcado = true; PccError = "";
        PccAbierto = true;
    }

    [RelayCommand]
    private void GuardarPcc()
    {
        // A point must be chosen from the list; none means no control point exists yet.
        if (PccPunto == null) { PccError = "Elige el punto de control (si no existe, créalo en Calidad → Puntos de control)."; return; }
        var err = HaccpService.GuardarPcc(PccPunto.Id, PccMarcado, PccPeligro, PccFrecuencia, PccAccion, PccVerificacion);
        if (err != null) { PccError = err; return; }
        PccAbierto = false;
        CargarPccs();
        Aviso(PccMarcado ? "PCC guardado: al registrarlo fuera del límite se abre una desviación y se retiene el producto." : "Ya no es PCC.", false);
    }

    [RelayCommand]
    private void CerrarPcc() => PccAbierto = false;

    private void CargarPccs()
    {
        PccsL.Clear();
        // Rows cover the last 30 days, today included; the KPI is simply the number of rows.
        foreach (var r in HaccpService.Pccs(DateTime.Today.AddDays(-30), DateTime.Today)) PccsL.Add(new PccRow { R = r });
        SinPccs = PccsL.Count == 0;
        KpiPcc = PccsL.Count.ToString();
    }

    // ================================ LA REVISIÓN DEL DÍA ================================

    [ObservableProperty] private DateTime? _diaRevision = DateTime.Today.AddDays(-1);
    [ObservableProperty] private string _revisionTexto = "", _revisionObs = "";

    /// <summary>
    /// The initial value of yesterday set by the field initializer does not go through this hook;
    /// the first load of the review comes from CargarDesviaciones inside Cargar.
    /// </summary>
    partial void OnDiaRevisionChanged(DateTime? value) => CargarRevision();

    private void CargarRevision()
    {
        // A cleared date picker falls back to today.
        var dia = (DiaRevision ?? DateTime.Today).Date;
        (int regs, int fuera) t;
        using (var cn = Db.Open()) t = HaccpService.RegistrosDelDia(cn, dia);
        var ver = HaccpService.VerificacionDe(dia);
        DiaFirmado = ver != null;
        // Signing is offered only for an unsigned day that has at least one PCC record.
        PuedeFirmar = ver == null && t.regs > 0;
        // Example: 5 records, 1 out of limit and no signature give "5 registro(s) de PCC el
        // dd-MM-yyyy, 1 fuera de límite. Falta la firma de la revisión."
        RevisionTexto = t.regs == 0 ? $"El {dia:dd-MM-yyyy} no tiene registros de PCC."
            : $"{t.regs} registro(s) de PCC el {dia:dd-MM-yyyy}" + (t.fuera > 0 ? $", {t.fuera} fuera de límite" : ", todos dentro del límite")
                + (ver != null ? $". Revisado y firmado por {ver.Quien} el {ver.Firmada:dd-MM HH:mm}" + (ver.Observacion.Length > 0 ? " (" + ver.Observacion + ")" : "") + "." : ". Falta la firma de la revisión.");
    }

    [RelayCommand]
    private void FirmarDia()
    {
        var err = HaccpService.FirmarDia((DiaRevision ?? DateTime.Today).Date, _quien, RevisionObs);
        if (err != null) { Aviso(err, true); return; }
        RevisionObs = "";
        // Reloading the deviations also refreshes the unreviewed-days KPI and, through
        // CargarRevision, the signed state of this day.
        CargarDesviaciones();
        Aviso("Revisión del día firmada.", false);
    }

    // ================================ DESVIACIONES ================================

    public ObservableCollection<DesviacionRow> DesviacionesL { get; } = new();

    [ObservableProperty] private string _desvTitulo = "", _desvAccionPlan = "", _desvCausa = "", _desvAccion = "", _desvQuien = "", _desvError = "";
    [ObservableProperty] private ComboItemTexto? _desvDisposicion;
    /// <summary>
    /// Possible outcomes for the product when a deviation is closed; their codes are what
    /// CerrarDesviacion sends.
    /// </summary>
    public List<ComboItemTexto> Disposiciones { get; } = HaccpService.Disposiciones.Select(t => new ComboItemTexto(t.Code, t.Nombre)).ToList();

    partial void OnVerCerradasChanged(bool value) => CargarDesviaciones();

    private long? _desvId;

    /// <summary>
    /// With VerCerradas unticked, only open deviations are listed, with no date limit. Ticked, the
    /// open-only filter is dropped and the list starts 90 days back.
    /// </summary>
    private void CargarDesviaciones()
    {
        DesviacionesL.Clear();
        foreach (var d in HaccpService.Desviaciones(soloAbiertas: !VerCerradas,
            desde: VerCerradas ? DateTime.Today.AddDays(-90) : null)) DesviacionesL.Add(new DesviacionRow { D = d });
        SinDesviaciones = DesviacionesL.Count == 0;
        // These KPIs ignore the list filter: the open count is queried separately, and the
        // unreviewed count comes from DiasSinRevisar(14).
        KpiDesv = HaccpService.Desviaciones(soloAbiertas: true).Count.ToString();
        KpiSinRevisar = HaccpService.DiasSinRevisar(14).Count.ToString();
        // Ends by refreshing the day review, which keeps its signature state in step after
        // signing.
        CargarRevision();
    }

    /// <summary>
    /// The title names the retained lots, or warns that lots made while the deviation is open start
    /// retained. The PCC's planned corrective action pre-fills the action taken. The disposition
    /// starts empty, and the closer defaults to the current user but can be edited.
    /// </summary>
    public void AbrirDesviacion(DesviacionRow r)
    {
        _desvId = r.D.Id;
        DesvTitulo = r.D.Detalle + " · orden " + r.Orden + (r.D.Lotes.Length > 0 ? " · lotes retenidos " + r.D.Lotes : " · sus lotes nacerán retenidos mientras esté abierta");
        DesvAccionPlan = CalidadService.Puntos(null, false).FirstOrDefault(p => p.Id == r.D.PuntoId)?.PccAccion ?? "";
        DesvCausa = ""; DesvAccion = DesvAccionPlan; DesvDisposicion = null; DesvQuien = _quien; DesvError = "";
        DesvAbierta = true;
    }

    /// <summary>Cierra la desviación con su causa, la acción tomada y la disposición del producto
    /// (liberado o retenido hasta su destino).</summary>
    [RelayCommand]
    private void CerrarDesviacion()
    {
        if (_desvId is not { } id) return;
        // A missing disposition is sent as an empty code; the service's error, if any, stays in
        // the form.
        var err = HaccpService.CerrarDesviacion(id, DesvCausa, DesvAccion, DesvDisposicion?.Valor ?? "", DesvQuien);
        if (err != null) { DesvError = err; return; }
        DesvAbierta = false;
        CargarDesviaciones();
        // Only the "LIBERADO" code is reported as released; any other disposition is reported as
        // still retained.
        Aviso(DesvDisposicion?.Valor == "LIBERADO" ? "Desviación cerrada: el producto quedó liberado." : "Desviación cerrada: el producto sigue retenido hasta su destino (Lotes y trazabilidad).", false);
    }

    [RelayCommand]
    private void CancelarDesviacion() => DesvAbierta = false;

    // ================================ BUENAS PRÁCTICAS ================================

    public ObservableCollection<BpmRow> BpmL { get; } = new();
    public ObservableCollection<CumplimientoRow> CumplimientoL { get; } = new();

    [ObservableProperty] private DateTime? _diaBpm = DateTime.Today;
    [ObservableProperty] private string _bpmResumen = "";

    /// <summary>
    /// Changing the checklist day reloads both the checklist and the compliance table.
    /// </summary>
    partial void OnDiaBpmChanged(DateTime? value) => CargarBpm();

    [RelayCommand]
    private void CargarListaTipica()
    {
        var n = HaccpService.CargarListaTipica();
        CargarBpm();
        Aviso($"Lista típica cargada ({n} puntos). Ajústala a tu planta.", false);
    }

    /// <summary>Guarda la pasada del día: cada punto anotado queda con su respuesta y su observación.
    /// Los puntos sin marcar no se guardan (la ausencia sigue siendo pendiente).</summary>
    [RelayCommand]
    private void GuardarBpm()
    {
        var dia = (DiaBpm ?? DateTime.Today).Date;
        // Only rows answered either way are sent; unanswered rows are left pending.
        var anot = BpmL.Where(b => b.Anotado).ToList();
        if (anot.Count == 0) { Aviso("Marca «Cumple» o «No cumple» en al menos un punto.", true); return; }
        // Items are saved one by one. On the first error the loop stops with that item named, so
        // items before it have already been recorded and the list is not reloaded.
        foreach (var b in anot)
        {
            var err = HaccpService.RegistrarBpm(b.I.Id, dia, b.Cumple, b.Observacion, _quien);
            if (err != null) { Aviso("«" + b.I.Item + "»: " + err, true); return; }
        }
        CargarBpm();
        Aviso($"Lista de buenas prácticas guardada ({anot.Count} puntos).", false);
    }

    /// <summary>El «todo cumple» del día: marca como cumplidos los que todavía no se anotaron (los «No
    /// cumple» ya marcados quedan como están).</summary>
    [RelayCommand]
    private void TodoCumple()
    {
        // Ticking Cumple also clears NoCumple, keeping the two flags exclusive on these rows.
        foreach (var b in BpmL.Where(b => !b.Anotado)) { b.Cumple = true; b.NoCumple = false; }
    }

    /// <summary>
    /// The day's checklist: the items due that day (weekly ones only on Mondays), each filled with
    /// what was already recorded for the day; plus the compliance by area over the last 30 days.
    /// </summary>
    private void CargarBpm()
    {
        var dia = (DiaBpm ?? DateTime.Today).Date;
        var items = HaccpService.ItemsBpm();
        // Records for the chosen day keyed by item id; items without one start unanswered.
        var regs = HaccpService.RegistrosBpm(dia);
        BpmL.Clear();
        // Only items that HaccpService.TocaEl reports as due on the chosen day are listed.
        foreach (var i in items.Where(i => HaccpService.TocaEl(i, dia)))
        {
            regs.TryGetValue(i.Id, out var reg);
            BpmL.Add(new BpmRow
            {
                I = i,
                Cumple = reg?.Cumple == true,
                NoCumple = reg?.Cumple == false,
                Observacion = reg?.Observacion ?? "",
                Quien = reg?.Quien ?? "",
            });
        }
        // The empty flag reflects only an empty checklist, not a day with nothing due; the summary
        // text tells those two cases apart.
        SinBpm = items.Count == 0;
        var anotados = BpmL.Count(b => b.Anotado);
        // Example: 8 items due, 6 answered and 1 not compliant give "6 de 8 punto(s) anotados el
        // dd-MM-yyyy, 1 no cumple(n)."
        BpmResumen = BpmL.Count == 0
            ? (items.Count == 0 ? "La lista está vacía: carga la lista típica y ajústala." : $"El {dia:dd-MM-yyyy} no toca ningún punto.")
            : $"{anotados} de {BpmL.Count} punto(s) anotados el {dia:dd-MM-yyyy}"
              + (BpmL.Any(b => b.NoCumple) ? $", {BpmL.Count(b => b.NoCumple)} no cumple(n)." : ".");

        CumplimientoL.Clear();
        // The compliance window is always the last 30 days up to today, independent of the chosen
        // day.
        var cum = HaccpService.Cumplimiento(DateTime.Today.AddDays(-30), DateTime.Today);
        foreach (var c in cum) CumplimientoL.Add(new CumplimientoRow { C = c });
        // Example: areas with 20 and 30 records and 18 and 27 compliant give 45 * 100 / 50 = 90 %.
        // With no records the KPI shows "—".
        var regsTot = cum.Sum(c => c.Registros);
        // The KPI is the overall compliance of the last 30 days, weighted by records.
        KpiBpm = regsTot == 0 ? "—" : ((double)cum.Sum(c => c.Cumple) * 100 / regsTot).ToString("0", InvComun.Cl) + " %";
    }

    // ================================ SIMULACRO DE RETIRO ================================

    public bool HayEnCurso => RetiroEnCurso != null;
    /// <summary>
    /// Plain getters, notified from OnRetiroEnCursoChanged.
    /// </summary>
    public bool SinEnCurso => RetiroEnCurso == null;
    public ObservableCollection<RetiroHaccpRow> RetirosL { get; } = new();
    public List<ComboItem> LotesProducto { get; private set; } = new();
    /// <summary>
    /// Text lines of the trace of the lot in the current run, indented by level.
    /// </summary>
    public ObservableCollection<string> Rastreo { get; } = new();

    [ObservableProperty] private RetiroHaccpRow? _retiroEnCurso;
    [ObservableProperty] private ComboItem? _loteSimulacro;
    /// <summary>
    /// True starts a real recall instead of a drill; the start message says the lot is then
    /// retained.
    /// </summary>
    [ObservableProperty] private bool _simulacroReal;
    [ObservableProperty] private string _ubicadaTxt = "", _conclusiones = "", _retiroError = "";

    partial void OnRetiroEnCursoChanged(RetiroHaccpRow? value)
    {
        OnPropertyChanged(nameof(HayEnCurso)); OnPropertyChanged(nameof(SinEnCurso));
    }

    [RelayCommand]
    private void IniciarSimulacro()
    {
        if (LoteSimulacro == null) { Aviso("Elige un lote de producto terminado (Lotes y trazabilidad).", true); return; }
        var err = HaccpService.IniciarRetiro(LoteSimulacro.Id, SimulacroReal, _quien).Error;
        if (err != null) { Aviso(err, true); return; }
        UbicadaTxt = ""; Conclusiones = ""; RetiroError = "";
        // Reloading picks up the new run as RetiroEnCurso and builds its trace.
        CargarRetiros();
        Aviso(SimulacroReal ? "Retiro real iniciado: el lote quedó retenido. Ubica todo el producto y anota cuánto se recuperó."
            : "Simulacro iniciado: el reloj corre. Ubica el lote con el rastreo y anota cuánto encontraste.", false);
    }

    [RelayCommand]
    private void TerminarSimulacro()
    {
        // Only the run in progress can be finished.
        if (RetiroEnCurso is not { } r) return;
        // The located quantity must parse as a number; the conclusions are passed as typed.
        if (!InvComun.LeerNumero(UbicadaTxt, out var ub)) { RetiroError = "Anota cuánto se ubicó (en bodega y en clientes)."; return; }
        var err = HaccpService.TerminarRetiro(r.R.Id, ub, Conclusiones);
        if (err != null) { RetiroError = err; return; }
        RetiroError = "";
        CargarRetiros();
        // After the reload, the finished run is looked up again for its time, located amount and
        // result. The banner shows as an error only when that run is marked not approved.
        var done = RetirosL.FirstOrDefault(x => x.R.Id == r.R.Id);
        Aviso(done == null ? "Simulacro terminado."
            : $"Simulacro terminado en {done.Tiempo}, {done.Ubicado} ubicado: {done.Resultado.ToLowerInvariant()} (meta: 100 % en {angHoras:0} horas).", done?.R.Aprobado == false);
    }

    /// <summary>
    /// Target hours shown in the finishing message, formatted without decimals as "4".
    /// </summary>
    private const double angHoras = 4;

    private void CargarRetiros()
    {
        // The lots offered are product lots from the last two years.
        LotesProducto = Services.LotesService.Lotes(DateTime.Today.AddYears(-2), DateTime.Today, tipo: "PRODUCTO")
            .Select(l => new ComboItem(l.Id, $"{l.Codigo} · {l.Producto} · {l.Fecha:dd-MM-yyyy}")).ToList();
        OnPropertyChanged(nameof(LotesProducto));
        // A lot already chosen is kept across reloads; only an empty choice takes the first lot.
        LoteSimulacro ??= LotesProducto.FirstOrDefault();

        RetirosL.Clear();
        foreach (var r in HaccpService.Retiros()) RetirosL.Add(new RetiroHaccpRow { R = r });
        SinRetiros = RetirosL.Count == 0;
        // The first run flagged in progress becomes the current one; with none, RetiroEnCurso is
        // null and SinEnCurso turns true.
        RetiroEnCurso = RetirosL.FirstOrDefault(r => r.EnCurso);

        // El rastreo del lote del simulacro en curso, hacia atrás (←) y hacia adelante (→)
        Rastreo.Clear();
        // Indentation is three spaces per (level + 1), with negative results clamped to zero.
        // Example: level -1 gives no indent and "← ", level 0 gives three spaces and "● ", level 2
        // gives nine spaces and "→ ".
        if (RetiroEnCurso is { } enCurso)
            foreach (var p in Services.LotesService.Rastrear(enCurso.R.Lote))
                Rastreo.Add(new string(' ', Math.Max(0, p.Nivel + 1) * 3) + (p.Nivel < 0 ? "← " : p.Nivel > 0 ? "→ " : "● ")
                    + p.Titulo + (p.Detalle.Length > 0 ? " · " + p.Detalle : ""));

        var dias = HaccpService.DiasDesdeUltimoSimulacro();
        // Null means no drill was ever run; 0 means one ran today.
        KpiSimulacro = dias == null ? "nunca" : dias == 0 ? "hoy" : $"hace {dias} días";
    }

    // ---------- los KPIs ----------
    [ObservableProperty] private string _kpiPcc = "0", _kpiDesv = "0", _kpiSinRevisar = "0";
    /// <summary>
    /// Summary figures refreshed by the loaders of each tab: PCC count, open deviations, unreviewed
    /// days, checklist compliance and time since the last drill.
    /// </summary>
    [ObservableProperty] private string _kpiBpm = "—", _kpiSimulacro = "—";
}
