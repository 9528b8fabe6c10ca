/*
 * Runs a machine maintenance screen with preventive plans, logged maintenance, reliability
 * figures, work orders, spare parts needed by upcoming preventives, and weekly machine
 * availability. Cargar is the central refresh: it reads the date range, refills the plan, record
 * and reliability lists, builds two charts, and then reloads work orders, part needs and
 * availability. Three dialogs keep their own state: the plan editor (Plan* fields with _planId),
 * the record dialog (Reg* fields with _regPlanId) and the work order sheet (Ot* fields with
 * _otId). The record dialog and the work order sheet are linked through _otTerminando. TerminarOt
 * fills the record dialog and sets that field, and GuardarRegistro then finishes the order instead
 * of saving a standalone maintenance. Spare-part lines for plans and records are built by
 * NuevaLinea from the products table.
 */
using System.Collections.ObjectModel;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Plan de mantenciones preventivas: cada máquina con su intervalo (cada X días o cada X horas)
/// y su última mantención.
/// </summary>
public partial class MantenimientoViewModel : ViewModelBase
{
    /// <summary>
    /// Selected tab index; OtDesdePlan sets it to 5 before opening the order it creates.
    /// </summary>
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Start of the period for records and reliability; when null, Cargar falls back to 90 days
    /// before today.
    /// </summary>
    [ObservableProperty] private DateTime? _desde;
    /// <summary>
    /// End of the period; when null, Cargar uses today.
    /// </summary>
    [ObservableProperty] private DateTime? _hasta;
    /// <summary>
    /// Holds only machines whose reliability result reports HayDatos.
    /// </summary>
    public ObservableCollection<ConfiabilidadRow> Confiabilidad { get; } = new();
    [ObservableProperty] private Grafico? _grafico;
    [ObservableProperty] private Grafico? _graficoConfiabilidad; // MTBF / MTTR por máquina
    [ObservableProperty] private bool _sinFallas;
    /// <summary>
    /// The KPI values are kept as preformatted strings, ready for display.
    /// </summary>
    [ObservableProperty] private string _kpiVencidos = "0";
    [ObservableProperty] private string _kpiPronto = "0";
    [ObservableProperty] private string _kpiCosto = "$0";
    [ObservableProperty] private string _kpiCorrectivas = "0";
    /// <summary>
    /// Estado and EstadoEsError are always written as a pair through Aviso.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public ObservableCollection<PlanMantRow> Planes { get; } = new();
    public ObservableCollection<RegistroMantRow> Registros { get; } = new();
    /// <summary>
    /// Loaded once in the constructor; no method in this class reassigns it afterwards.
    /// </summary>
    public List<ComboItem> Centros { get; private set; } = new();

    /// <summary>
    /// Starts true so the Desde/Hasta change hooks do nothing while the constructor sets default
    /// dates, before Centros is loaded.
    /// </summary>
    bool _cargando = true;
    public MantenimientoViewModel()
    {
        _cargando = true;
        // Setting these fires OnDesdeChanged/OnHastaChanged, but _cargando is still true, so no
        // load runs yet.
        Desde = DateTime.Today.AddDays(-90);
        Hasta = DateTime.Today;
        Centros = IndustriaService.Centros(true)
            .Select(c => new ComboItem(c.Id, c.Nombre)).ToList();
        _cargando = false;
        // The single initial load runs only after Centros is ready and the guard is off.
        Cargar();
    }

    /// <summary>
    /// Any date change reloads the whole screen, including work orders, part needs and
    /// availability, which do not use the dates.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Cargar(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Cargar(); }

    /// <summary>
    /// Gates NuevoPlan, NuevaReparacion and NuevaOt; it follows Centros, which stays fixed after
    /// construction.
    /// </summary>
    public bool SinCentros => Centros.Count == 0;
    /// <summary>
    /// Creating or editing a plan requires the "fab_config" permission.
    /// </summary>
    public bool PuedeConfigurar => Session.HasPerm("fab_config");
    /// <summary>
    /// Sets the status line; e marks it as an error.
    /// </summary>
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    /// Todo lo de la pantalla: los planes preventivos y su estado, lo que se hizo en el período,
    /// la confiabilidad de cada máquina (MTBF / MTTR), las órdenes de trabajo, los repuestos que
    /// piden los próximos preventivos y la disponibilidad por semana.
    [RelayCommand]
    private void Cargar()
    {
        // One try covers every step. A failure midway leaves the collections filled before it
        // updated and the later ones stale, and shows the message.
        try
        {
            // Both ends are cut to whole days, so a time of day in Desde or Hasta is ignored.
            var d = (Desde ?? DateTime.Today.AddDays(-90)).Date;
            var h = (Hasta ?? DateTime.Today).Date;
            var planes = IndustriaService.Planes();
            Planes.Clear();
            foreach (var p in planes) Planes.Add(new PlanMantRow { P = p });
            // Only active plans count, and only when the service reports exactly "Vencido" or
            // "Pronto" as the state.
            KpiVencidos = planes.Count(p => p.Activo && p.Estado == "Vencido").ToString();
            KpiPronto = planes.Count(p => p.Activo && p.Estado == "Pronto").ToString();

            var regs = IndustriaService.Registros(d, h);
            Registros.Clear();
            foreach (var r in regs) Registros.Add(new RegistroMantRow { R = r });
            // Total cost of the records in the period, formatted through InvComun.N0 with a
            // leading "$".
            KpiCosto = "$" + InvComun.N0(regs.Sum(r => r.Costo));
            // Every type other than exactly "PREVENTIVO" counts as corrective.
            KpiCorrectivas = regs.Count(r => r.Tipo != "PREVENTIVO").ToString();

            // Reliability gets the day after Hasta as its end (Hasta 31-03 passes 01-04), while
            // Registros receives h itself.
            var conf = IndustriaService.CalcularConfiabilidad(d, h.AddDays(1)).Where(c => c.HayDatos).ToList();
            Confiabilidad.Clear();
            foreach (var c in conf) Confiabilidad.Add(new ConfiabilidadRow { C = c });
            // On an empty list All returns true, so SinFallas is also true when no machine has
            // data.
            SinFallas = conf.All(c => c.Fallas == 0);
            // Only machines with an MTBF value enter the chart; with none, the chart is null.
            var conMtbf = conf.Where(c => c.MtbfHoras is not null).ToList();
            GraficoConfiabilidad = conMtbf.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = "Horas de trabajo entre fallas (MTBF)",
                Subtitulo = "Más es mejor: cuánto trabaja cada máquina antes de fallar",
                EsMoneda = false, Sufijo = " h", DecimalesCortos = 0,
                Etiquetas = conMtbf.Select(c => c.Centro).ToList(),
                Series = { new SerieGrafico { Nombre = "MTBF", Valores = conMtbf.Select(c => Math.Round(c.MtbfHoras!.Value, 1)).ToList(),
                    Colores = conMtbf.Select(c => c.Color).ToList() } },
            };
            // Costo por mes de lo hecho, preventivo contra correctivo.
            var meses = regs.GroupBy(r => new DateTime(r.Fecha.Year, r.Fecha.Month, 1)).OrderBy(g => g.Key).ToList();
            // Months come only from existing records, so a month with no records gets no column.
            // Records in January and March give two columns, with no empty February. Labels use
            // "MMM yy" with InvComun.Cl. Costs are split with the same "PREVENTIVO" rule as
            // KpiCorrectivas.
            Grafico = meses.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.ColumnasApiladas,
                Titulo = "Costo de mantención por mes",
                Subtitulo = "Preventivo contra correctivo",
                LeyendaAbajo = true,
                Etiquetas = meses.Select(g => g.Key.ToString("MMM yy", InvComun.Cl)).ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Preventivo", Color = "#107C10", Valores = meses.Select(g => g.Where(r => r.Tipo == "PREVENTIVO").Sum(r => r.Costo)).ToList() },
                    new SerieGrafico { Nombre = "Correctivo", Color = "#D13438", Valores = meses.Select(g => g.Where(r => r.Tipo != "PREVENTIVO").Sum(r => r.Costo)).ToList() },
                },
            };

            // These run inside the same try, so their failures also end in the error message.
            CargarOts();
            CargarNecesidades();
            CargarDisponibilidad();
        }
        catch (Exception ex)
        {
            // The user sees the exception text, and the full exception goes to Bitacora under
            // "Mantenimiento".
            Aviso("No se pudo leer la mantención: " + ex.Message, true);
            Bitacora.Escribir("Mantenimiento", ex);
        }
    }

    // ---------- plan ----------
    [ObservableProperty] private bool _planAbierto;
    /// <summary>
    /// Plan editor fields; the day and hour texts are parsed only in GuardarPlan.
    /// </summary>
    [ObservableProperty] private ComboItem? _planCentro;
    [ObservableProperty] private string _planTarea = "";
    [ObservableProperty] private string _planDiasTxt = "";
    [ObservableProperty] private string _planHorasTxt = "";
    [ObservableProperty] private DateTime? _planDesde;
    [ObservableProperty] private bool _planActivo = true;
    [ObservableProperty] private string _planError = "";
    /// <summary>
    /// Null means the plan is not saved yet. GuardarPlan sets it after the first successful save,
    /// so later saves update that same plan.
    /// </summary>
    long? _planId;
    /// <summary>
    /// _planId is a plain field, so every change to it is followed by manual OnPropertyChanged
    /// calls for PlanTitulo and PlanExiste.
    /// </summary>
    public string PlanTitulo => _planId == null ? "Nuevo plan preventivo" : "Plan preventivo";
    public bool PlanExiste => _planId != null;

    [RelayCommand]
    private void NuevoPlan()
    {
        // The machine check runs before the permission check, so a user with no machines never
        // sees the permission message.
        if (SinCentros) { Aviso("Primero crea tus máquinas en Industria → Centros de trabajo.", true); return; }
        if (!PuedeConfigurar) { Aviso("Configurar planes pide el permiso «Configurar etapas y operarios».", true); return; }
        _planId = null;
        PlanCentro = Centros.FirstOrDefault();
        PlanTarea = "";
        // A new plan defaults to every 30 days with no hour interval.
        PlanDiasTxt = "30";
        PlanHorasTxt = "";
        PlanDesde = DateTime.Today;
        PlanActivo = true;
        // Passing null only clears the part lines and the part picker.
        CargarRepuestosPlan(null);
        AbrirPlan();
    }

    public void EditarPlan(PlanMantRow r)
    {
        if (!PuedeConfigurar) { Aviso("Configurar planes pide el permiso «Configurar etapas y operarios».", true); return; }
        _planId = r.P.Id;
        // If the plan's machine is not in Centros, PlanCentro stays null and GuardarPlan asks for
        // a machine.
        PlanCentro = Centros.FirstOrDefault(c => c.Id == r.P.CentroId);
        PlanTarea = r.P.Tarea;
        // A zero interval shows as an empty field, and GuardarPlan turns an empty field back into
        // 0.
        PlanDiasTxt = r.P.CadaDias > 0 ? r.P.CadaDias.ToString() : "";
        // Shows at most one decimal, so saving without touching the field stores the rounded
        // value.
        PlanHorasTxt = r.P.CadaHoras > 0 ? r.P.CadaHoras.ToString("0.#", InvComun.Cl) : "";
        PlanDesde = r.P.Desde;
        PlanActivo = r.P.Activo;
        CargarRepuestosPlan(r.P.Id);
        AbrirPlan();
    }

    /// <summary>
    /// Clears any previous error and refreshes the computed title and flag before showing the
    /// dialog.
    /// </summary>
    void AbrirPlan() { PlanError = ""; OnPropertyChanged(nameof(PlanTitulo)); OnPropertyChanged(nameof(PlanExiste)); PlanAbierto = true; }

    [RelayCommand]
    private void GuardarPlan()
    {
        // Validation order: machine, days, hours, part quantities. The first failure sets
        // PlanError and stops.
        if (PlanCentro == null) { PlanError = "Elige la máquina."; return; }
        // An empty days field stays 0. A non-integer such as "7.5" is rejected.
        int dias = 0;
        if (PlanDiasTxt.Trim().Length > 0 && !int.TryParse(PlanDiasTxt.Trim(), out dias))
        { PlanError = "Los días deben ser un número entero."; return; }
        double horas = 0;
        if (PlanHorasTxt.Trim().Length > 0 && !InvComun.LeerNumero(PlanHorasTxt, out horas))
        { PlanError = "Las horas deben ser un número."; return; }
        // Quantities are checked before anything is written, because the parts are saved only
        // after the plan itself.
        if (PlanRepuestos.Any(r => r.Cantidad <= 0))
        { PlanError = "Revisa las cantidades de los repuestos (deben ser mayores que cero)."; return; }
        // The date is cut to a day. Any other rule (for example, a plan with both intervals at
        // zero) comes back from the service as an error string.
        var err = IndustriaService.GuardarPlan(_planId, PlanCentro.Id, PlanTarea, dias, horas,
                                               (PlanDesde ?? DateTime.Today).Date, PlanActivo);
        if (err != null) { PlanError = err; return; }
        long planId;
        // GuardarPlan returns only an error, so a new plan's id is recovered as the highest id
        // with the same machine and trimmed task. When several plans match, the newest is taken.
        using (var cn = Db.Open())
            planId = _planId ?? Db.Scalar<long>(cn,
                "SELECT MAX(id) FROM fabrica_mant_planes WHERE centro_id = $c AND tarea = $t",
                ("$c", PlanCentro.Id), ("$t", PlanTarea.Trim()));
        // The id is kept before the parts are saved. If saving the parts fails, the dialog stays
        // open and a retry updates the same plan rather than creating a second one.
        _planId = planId; OnPropertyChanged(nameof(PlanTitulo)); OnPropertyChanged(nameof(PlanExiste));
        var errR = GuardarRepuestosPlan(planId);
        if (errR != null) { PlanError = errR; return; }
        // Aviso runs after Cargar, so the success text replaces any error message Cargar may have
        // set.
        PlanAbierto = false;
        Cargar();
        Aviso("Plan guardado.", false);
    }

    [RelayCommand]
    private void EliminarPlan()
    {
        // Does nothing for a plan that was never saved.
        if (_planId is not { } id) return;
        IndustriaService.EliminarPlan(id);
        PlanAbierto = false;
        Cargar();
        Aviso("Plan quitado (si ya tenía mantenciones registradas, quedó inactivo).", false);
    }

    [RelayCommand]
    private void CerrarPlan() => PlanAbierto = false;

    // ---------- registrar mantención ----------
    [ObservableProperty] private bool _regAbierto;
    /// <summary>
    /// Record dialog fields; minutes and cost stay as text until GuardarRegistro parses them.
    /// </summary>
    [ObservableProperty] private ComboItem? _regCentro;
    [ObservableProperty] private DateTime? _regFecha;
    [ObservableProperty] private string _regDescripcion = "";
    [ObservableProperty] private string _regMinTxt = "";
    [ObservableProperty] private string _regCostoTxt = "";
    [ObservableProperty] private string _regError = "";
    [ObservableProperty] private string _regTitulo = "";
    /// <summary>
    /// Plan the record belongs to; null for a corrective repair.
    /// </summary>
    long? _regPlanId;

    /// <summary>
    /// Marks a plan's task as done. Clearing _otTerminando makes the save register a standalone
    /// maintenance, and the parts come prefilled from the plan.
    /// </summary>
    public void RegistrarHecho(PlanMantRow r)
    {
        _otTerminando = null;
        _regPlanId = r.P.Id;
        RegCentro = Centros.FirstOrDefault(c => c.Id == r.P.CentroId);
        RegTitulo = "Hecho: " + r.P.Tarea + " · " + r.P.Centro;
        RegFecha = DateTime.Today;
        RegDescripcion = "";
        RegMinTxt = "";
        RegCostoTxt = "";
        RegError = "";
        CargarRepuestosRegistro(r.P.Id);
        RegAbierto = true;
    }

    [RelayCommand]
    private void NuevaReparacion()
    {
        // Same as RegistrarHecho, but with no plan, so the record counts as corrective and starts
        // with no parts.
        if (SinCentros) { Aviso("Primero crea tus máquinas en Industria → Centros de trabajo.", true); return; }
        _otTerminando = null;
        _regPlanId = null;
        RegCentro = Centros.FirstOrDefault();
        RegTitulo = "Registrar una reparación (correctivo)";
        RegFecha = DateTime.Today;
        RegDescripcion = "";
        RegMinTxt = "";
        RegCostoTxt = "";
        RegError = "";
        CargarRepuestosRegistro(null);
        RegAbierto = true;
    }

    /// <summary>
    /// True when the record dialog is tied to a plan.
    /// </summary>
    public bool RegEsPlan => _regPlanId != null;

    [RelayCommand]
    private void GuardarRegistro()
    {
        // Minutes and cost are optional; empty fields stay 0, and text that can't be read as a
        // number is rejected.
        if (RegCentro == null) { RegError = "Elige la máquina."; return; }
        double min = 0, costo = 0;
        if (RegMinTxt.Trim().Length > 0 && !InvComun.LeerNumero(RegMinTxt, out min)) { RegError = "Los minutos deben ser un número."; return; }
        if (RegCostoTxt.Trim().Length > 0 && !InvComun.LeerNumero(RegCostoTxt, out costo)) { RegError = "El costo debe ser un número."; return; }
        if (RegRepuestos.Any(r => r.Cantidad <= 0))
        { RegError = "Revisa las cantidades de los repuestos (deben ser mayores que cero)."; return; }
        // When an order is being finished, TerminarOtDesdeRegistro handles the save and the
        // standalone record below is skipped.
        if (TerminarOtDesdeRegistro(min, costo)) return;
        // The chosen day gets the current hour and minute. Picking 10-03 at 14:37 stores 10-03
        // 14:37 with seconds dropped.
        var err = IndustriaService.RegistrarMantencion(RegCentro.Id, _regPlanId, (RegFecha ?? DateTime.Today).Date
            .AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute), RegDescripcion,
            min, costo, RegRepuestos.Select(r => (r.ProductoId, r.Cantidad)).ToList(), out var avisos);
        if (err != null) { RegError = err; return; }
        RegAbierto = false;
        Cargar();
        // Without warnings, the message mentions parts leaving inventory only when there were part
        // lines. With warnings, they are joined by spaces and the message is flagged as an error.
        Aviso(avisos.Count == 0
            ? (RegRepuestos.Count > 0 ? "Mantención registrada; los repuestos salieron del inventario." : "Mantención registrada.")
            : "Mantención registrada. " + string.Join(" ", avisos), avisos.Count > 0);
    }

    /// <summary>
    /// Removes the record by id with no confirmation step here, then reloads the screen.
    /// </summary>
    public void QuitarRegistro(RegistroMantRow r)
    {
        IndustriaService.QuitarRegistro(r.R.Id);
        Cargar();
        Aviso("Mantención quitada; si llevaba repuestos, volvieron al inventario.", false);
    }

    [RelayCommand]
    private void CerrarRegistro() { RegAbierto = false; _otTerminando = null; }

    // =====================================================================
    // Órdenes de trabajo
    // =====================================================================
    public ObservableCollection<OtRow> Ots { get; } = new();
    /// <summary>
    /// Filters the list to open orders; a change reloads the list through OnOtSoloAbiertasChanged.
    /// </summary>
    [ObservableProperty] private bool _otSoloAbiertas = true;
    [ObservableProperty] private string _kpiOtAbiertas = "0";
    [ObservableProperty] private string _resumenOts = "";

    // Ficha de una orden (vacía = nueva OT no planificada)
    [ObservableProperty] private bool _otAbierta;
    [ObservableProperty] private int _otPestania;                 // 0 Datos · 1 Lista de chequeo · 2 Indicadores
    [ObservableProperty] private string _otTitulo = "";
    [ObservableProperty] private string _otEstado = "";
    [ObservableProperty] private string _otError = "";
    [ObservableProperty] private ComboItem? _otCentro;
    [ObservableProperty] private ComboItemTexto? _otTipo;
    /// <summary>
    /// New orders default to priority "MEDIA".
    /// </summary>
    [ObservableProperty] private string _otPrioridad = "MEDIA";
    [ObservableProperty] private string _otDescripcion = "";
    [ObservableProperty] private string _otSolicitante = "";
    [ObservableProperty] private bool _otDetenida;
    [ObservableProperty] private string _otResponsable = "";
    [ObservableProperty] private DateTime? _otProgramada;
    [ObservableProperty] private string _otTrabajo = "";
    [ObservableProperty] private string _otRecibe = "";
    [ObservableProperty] private string _otAnular = "";
    [ObservableProperty] private string _otNuevoChequeo = "";
    /// <summary>
    /// OtEsNueva through OtEsAbierta are set by NuevaOt and AbrirOt from the order's state and
    /// drive which actions are allowed.
    /// </summary>
    [ObservableProperty] private bool _otEsNueva;
    [ObservableProperty] private bool _otPuedeEmpezar;
    [ObservableProperty] private bool _otPuedeTerminar;
    [ObservableProperty] private bool _otPuedeCerrar;
    [ObservableProperty] private bool _otEsAbierta;
    /// <summary>
    /// Null while a new order is unsaved; set by GuardarOt and AbrirOt.
    /// </summary>
    long? _otId;
    /// <summary>
    /// Order being finished through the record dialog. TerminarOt sets it. A successful finish,
    /// CerrarRegistro, RegistrarHecho and NuevaReparacion clear it.
    /// </summary>
    long? _otTerminando;

    public ObservableCollection<ChequeoOtRow> OtChequeos { get; } = new();
    public IReadOnlyList<string> PrioridadesOt { get; } = OtMantencionService.Prioridades;
    /// <summary>
    /// The first entry is the default for new orders and the fallback for an unknown stored type.
    /// </summary>
    public List<ComboItemTexto> TiposOt { get; } = new()
    {
        new ComboItemTexto("CORRECTIVA", "Correctiva (reparar)"),
        new ComboItemTexto("PREVENTIVA", "Preventiva"),
        new ComboItemTexto("MEJORA", "Mejora"),
    };

    partial void OnOtSoloAbiertasChanged(bool value) => CargarOts();

    /// <summary>
    /// Refills the order list and builds the summary, with singular and plural forms and optional
    /// parts dropped when a metric is null. With 3 open, 1 urgent, 0 to receive, 4 hours to start
    /// and the other metrics null, it reads «3 abiertas (1 urgente) · 0 terminadas por recibir · se
    /// empiezan en 4 h en promedio.». PctPreventivas is a fraction, so 0.25 shows as 25 %.
    /// </summary>
    private void CargarOts()
    {
        Ots.Clear();
        foreach (var o in OtMantencionService.Lista(OtSoloAbiertas)) Ots.Add(new OtRow { O = o });
        var m = OtMantencionService.Medir();
        KpiOtAbiertas = m.Abiertas.ToString();
        ResumenOts = $"{(m.Abiertas == 1 ? "1 abierta" : $"{m.Abiertas} abiertas")}"
                   + (m.Urgentes == 0 ? "" : m.Urgentes == 1 ? " (1 urgente)" : $" ({m.Urgentes} urgentes)")
                   + $" · {(m.PorRecibir == 1 ? "1 terminada" : $"{m.PorRecibir} terminadas")} por recibir"
                   + (m.HorasRespuesta is double hr ? $" · se empiezan en {hr:0.#} h en promedio" : "")
                   + (m.MinReparacion is double mr ? " · se reparan en " + FabricaService.Duracion(mr) : "")
                   + (m.PctPreventivas is double pp ? $" · {pp * 100:0} % preventivas (90 días)" : "") + ".";
    }

    [RelayCommand]
    private void NuevaOt()
    {
        // Resets every sheet field. All action flags are false because nothing exists yet to
        // start, finish or close.
        if (SinCentros) { Aviso("Primero crea tus máquinas en Industria → Centros de trabajo.", true); return; }
        _otId = null;
        OtTitulo = "Nueva orden de trabajo";
        OtEstado = "Se crea como solicitada.";
        OtCentro = Centros.FirstOrDefault();
        OtTipo = TiposOt[0];
        OtPrioridad = "MEDIA";
        OtDescripcion = "";
        OtSolicitante = "";
        OtDetenida = false;
        OtResponsable = "";
        OtProgramada = null;
        OtTrabajo = "";
        OtRecibe = "";
        OtAnular = "";
        OtNuevoChequeo = "";
        OtError = "";
        OtPestania = 0;
        OtEsNueva = true;
        OtEsAbierta = true;
        OtPuedeEmpezar = OtPuedeTerminar = OtPuedeCerrar = false;
        OtChequeos.Clear();
        OtAbierta = true;
    }

    /// <summary>
    /// Row entry point; the private overload is reused after each action to re-read the order.
    /// </summary>
    public void AbrirOt(OtRow r) => AbrirOt(r.O.Id);

    private void AbrirOt(long id)
    {
        // If the order no longer exists, only the list is refreshed and the sheet is left as it
        // was.
        var o = OtMantencionService.PorId(id);
        if (o == null) { CargarOts(); return; }
        _otId = o.Id;
        OtTitulo = $"OT {o.Numero} · {o.Centro}";
        OtCentro = Centros.FirstOrDefault(c => c.Id == o.CentroId);
        OtTipo = TiposOt.FirstOrDefault(t => t.Valor == o.Tipo) ?? TiposOt[0];
        OtPrioridad = o.Prioridad;
        OtDescripcion = o.Descripcion;
        OtSolicitante = o.Solicitante;
        // The machine counts as stopped when the order is linked to a stop (ParadaId).
        OtDetenida = o.ParadaId != null;
        OtResponsable = o.Responsable;
        OtProgramada = o.Programada;
        OtTrabajo = o.Trabajo;
        OtRecibe = o.RecibeConforme;
        OtAnular = "";
        OtNuevoChequeo = "";
        OtError = "";
        OtEsNueva = false;
        OtEsAbierta = o.Abierta;
        // An order can be started only from SOLICITADA or ASIGNADA, finished while open, and
        // closed as received only once TERMINADA.
        OtPuedeEmpezar = o.Estado is "SOLICITADA" or "ASIGNADA";
        OtPuedeTerminar = o.Abierta;
        OtPuedeCerrar = o.Estado == "TERMINADA";
        // Builds one status line and appends only the dates, cost and receiver that exist.
        OtEstado = $"{o.EstadoTxt} · pedida el {o.Fecha:dd-MM HH:mm}" + (o.Solicitante.Length > 0 ? " por " + o.Solicitante : "")
                 + (o.Inicio is DateTime i ? $" · empezó {i:dd-MM HH:mm}" : "")
                 + (o.Fin is DateTime f ? $" · terminó {f:dd-MM HH:mm}" : "")
                 + (o.Costo > 0 ? " · costo $" + InvComun.N0(o.Costo) : "")
                 + (o.CerradaEn is DateTime cerrada ? $" · recibió conforme {o.RecibeConforme} el {cerrada:dd-MM}" : "");
        OtChequeos.Clear();
        foreach (var c in o.Chequeos) OtChequeos.Add(new ChequeoOtRow { C = c });
        OtAbierta = true;
    }

    [RelayCommand]
    private void GuardarOt()
    {
        // A new order is created through Solicitar and gets an assignment only when a responsible
        // person was typed.
        if (OtEsNueva)
        {
            if (OtCentro == null) { OtError = "Elige la máquina."; return; }
            var (id, e) = OtMantencionService.Solicitar(OtCentro.Id, OtDescripcion, OtPrioridad, OtSolicitante,
                                                        OtDetenida, OtTipo?.Valor ?? "CORRECTIVA");
            if (e != null) { OtError = e; return; }
            _otId = id;
            if (OtResponsable.Trim().Length > 0)
                OtMantencionService.Asignar(id, OtResponsable, OtProgramada, OtPrioridad);
        }
        else if (_otId is { } id2 && OtEsAbierta && OtResponsable.Trim().Length > 0)
        {
            var err = OtMantencionService.Asignar(id2, OtResponsable, OtProgramada, OtPrioridad);
            if (err != null) { OtError = err; return; }
        }
        // Both branches leave _otId set: either from Solicitar or from the order AbrirOt loaded.
        // The sheet is re-read, then the list and the whole screen.
        AbrirOt(_otId!.Value);
        CargarOts();
        Cargar();
        Aviso("Orden de trabajo guardada.", false);
    }

    [RelayCommand]
    private void EmpezarOt()
    {
        if (_otId is not { } id) return;
        // Service errors stay in the sheet, and the order is not reloaded.
        var err = OtMantencionService.Empezar(id);
        if (err != null) { OtError = err; return; }
        AbrirOt(id);
        CargarOts();
    }

    [RelayCommand]
    private void TerminarOt()
    {
        if (_otId is not { } id) return;
        var o = OtMantencionService.PorId(id);
        if (o == null) return;
        // Every checklist item must be marked first. Missing items are listed by name, and the
        // sheet switches to the checklist tab.
        if (o.Chequeos.Any(c => !c.Hecho))
        {
            OtError = "Falta marcar en la lista de chequeo: "
                    + string.Join(", ", o.Chequeos.Where(c => !c.Hecho).Select(c => c.Que)) + ".";
            OtPestania = 1;
            return;
        }
        // Terminar pasa la orden a la ventana «Terminar mantención», que pide los datos
        // (fecha, descripción, minutos, repuestos, costo) y termina la orden al guardar.
        // Si decides no terminar, la orden sigue abierta y no deja nada creado.
        _otTerminando = id;
        // Uses the order's plan, so the record is linked to it and the part lines come prefilled
        // from that plan.
        _regPlanId = o.PlanId;
        RegCentro = Centros.FirstOrDefault(c => c.Id == o.CentroId);
        RegTitulo = $"Terminar OT {o.Numero} · {o.Centro}";
        RegFecha = DateTime.Today;
        RegDescripcion = o.Trabajo;
        // Minutes are prefilled from the time since the order started: started 09:00, now 10:30
        // gives "90". With no start time, the field is left empty.
        RegMinTxt = o.Inicio is DateTime t0 ? Math.Round((DateTime.Now - t0).TotalMinutes).ToString("0") : "";
        RegCostoTxt = "";
        RegError = "";
        CargarRepuestosRegistro(o.PlanId);
        OtAbierta = false;
        RegAbierto = true;
    }

    /// <summary>Guarda la terminación de la OT desde la ventana «Terminar mantención».
    /// Devuelve false si no se está terminando una OT; si hay error, la ventana sigue
    /// abierta con el mensaje.</summary>
    private bool TerminarOtDesdeRegistro(double minutos, double costo)
    {
        // Returns false when no order is being finished, so GuardarRegistro goes on with a
        // standalone record.
        if (_otTerminando is not { } id) return false;
        // Zero or empty minutes are sent as null rather than 0.
        var (avisos, err) = OtMantencionService.Terminar(id, RegDescripcion, costo,
            RegRepuestos.Select(r => (r.ProductoId, r.Cantidad)).ToList(),
            null, minutos > 0 ? minutos : null);
        // Returning true with an error stops GuardarRegistro and keeps the dialog open with the
        // message.
        if (err != null) { RegError = err; return true; }
        // Cleared before the reload so a later save of the dialog cannot finish the same order
        // again.
        _otTerminando = null;
        RegAbierto = false;
        Cargar();
        Aviso("Orden de trabajo terminada: quedó en el historial"
              + (avisos.Count > 0 ? ". " + string.Join(" ", avisos) : ".")
              + " Falta que la reciban conforme.", false);
        // The finished order is reopened on tab 2, per the tab legend on _otPestania.
        AbrirOt(id);
        OtPestania = 2;
        return true;
    }

    [RelayCommand]
    private void CerrarOtConforme()
    {
        if (_otId is not { } id) return;
        // OtRecibe is the name of the person receiving the work; the service validates it.
        var err = OtMantencionService.Cerrar(id, OtRecibe);
        if (err != null) { OtError = err; return; }
        OtAbierta = false;
        CargarOts();
        Aviso("Orden de trabajo cerrada.", false);
    }

    [RelayCommand]
    private void AnularOt()
    {
        if (_otId is not { } id) return;
        // OtAnular is the reason text passed to the service when voiding the order.
        var err = OtMantencionService.Anular(id, OtAnular);
        if (err != null) { OtError = err; return; }
        OtAbierta = false;
        CargarOts();
    }

    [RelayCommand]
    private void AgregarChequeo()
    {
        // Checklist items need a saved order id.
        if (_otId is not { } id) { OtError = "Guarda primero la orden."; return; }
        var err = OtMantencionService.AgregarChequeo(id, OtNuevoChequeo);
        if (err != null) { OtError = err; return; }
        // Re-reading the order shows the new item, and the sheet stays on the checklist tab.
        AbrirOt(id);
        OtPestania = 1;
    }

    public void MarcarChequeo(ChequeoOtRow c, bool hecho)
    {
        // The mark is stored at once. The sheet is then re-read, which assumes an order is open
        // (_otId set).
        OtMantencionService.MarcarChequeo(c.C.Id, hecho);
        AbrirOt(_otId!.Value);
        OtPestania = 1;
    }

    /// <summary>Orden programada por el plan preventivo, con la lista de chequeo lista.</summary>
    public void OtDesdePlan(PlanMantRow r)
    {
        // A non-positive id means failure. A positive id with a message is a warning, and it is
        // shown only after AbrirOt, because AbrirOt clears OtError.
        var (id, e) = OtMantencionService.DesdePlan(r.P.Id);
        if (id <= 0) { Aviso(e ?? "No se pudo crear la orden.", true); return; }
        CargarOts();
        Pestania = 5;
        AbrirOt(id);
        if (e != null) OtError = e;
    }

    [RelayCommand]
    private void CerrarOtFicha() { OtAbierta = false; CargarOts(); }

    // =====================================================================
    // Repuestos del plan / de la reparación
    // =====================================================================
    public ObservableCollection<RepuestoLineaRow> PlanRepuestos { get; } = new();
    /// <summary>
    /// Picker and quantity text for adding plan parts; after each add they reset to no selection
    /// and "1".
    /// </summary>
    [ObservableProperty] private ComboItem? _planRepuestoSel;
    [ObservableProperty] private string _planRepuestoCantTxt = "1";
    public ObservableCollection<RepuestoLineaRow> RegRepuestos { get; } = new();
    [ObservableProperty] private ComboItem? _regRepuestoSel;
    [ObservableProperty] private string _regRepuestoCantTxt = "1";

    /// <summary>
    /// The product list is read on first use and cached for the life of the view model.
    /// </summary>
    List<ComboItem>? _productos;
    public List<ComboItem> Productos => _productos ??= CargarProductos();

    /// <summary>
    /// Active products ordered by name, at most 5000 of them. The label is "name · code" when a
    /// code exists, otherwise just the name.
    /// </summary>
    private static List<ComboItem> CargarProductos()
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                "SELECT id, CASE WHEN IFNULL(codigo,'') <> '' THEN nombre || ' · ' || codigo ELSE nombre END AS n "
                + "FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["n"]) ?? ""))
            .ToList();
    }

    /// <summary>
    /// Reads one product for a part line; First throws if the product id is not found.
    /// </summary>
    private RepuestoLineaRow NuevaLinea(long productoId, double cantidad)
    {
        using var cn = Db.Open();
        // The unit is the abbreviation when it is non-empty, else the unit name, else "". The cost
        // is costo_promedio with VAT removed unless the product is exempt, using the company rate
        // or 0.19 when none is stored: 1190 at 0.19 gives 1000. When costo_promedio is not above
        // zero, p.costo is used as is.
        var f = Db.Query(cn,
            "SELECT p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, "
            + "CASE WHEN p.costo_promedio > 0 "
            + "THEN p.costo_promedio / (CASE WHEN p.iva_exento = 1 THEN 1 "
            + "ELSE 1 + IFNULL((SELECT iva FROM config_empresa WHERE id = 1), 0.19) END) "
            + "ELSE p.costo END AS costo "
            + "FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p",
            ("$p", productoId)).First();
        // Negative costs are clamped to 0. Cambio raises a change for RegCostoRepuestos whenever
        // the line invokes it.
        return new RepuestoLineaRow
        {
            ProductoId = productoId,
            Nombre = Convert.ToString(f["nombre"]) ?? "",
            Unidad = Convert.ToString(f["unidad"]) ?? "",
            CostoUnit = Math.Max(0, Convert.ToDouble(f["costo"] ?? 0)),
            CantidadTxt = cantidad.ToString("0.####", InvComun.Cl),
            Cambio = () => OnPropertyChanged(nameof(RegCostoRepuestos))
        };
    }

    /// <summary>
    /// Resets the picker and loads the parts saved for the plan; null leaves the list empty.
    /// </summary>
    private void CargarRepuestosPlan(long? planId)
    {
        PlanRepuestos.Clear();
        PlanRepuestoSel = null;
        PlanRepuestoCantTxt = "1";
        if (planId is { } id)
            foreach (var r in RepuestosService.DelPlan(id))
                PlanRepuestos.Add(NuevaLinea(r.ProductoId, r.Cantidad));
    }

    [RelayCommand]
    private void AgregarRepuestoPlan()
    {
        if (PlanRepuestoSel == null) { PlanError = "Busca y elige el repuesto."; return; }
        if (!InvComun.LeerNumero(PlanRepuestoCantTxt, out var cant) || cant <= 0)
        { PlanError = "La cantidad debe ser mayor que cero."; return; }
        // Adding a product already in the list merges the quantities: 2 plus 3 gives 5. A negative
        // existing quantity counts as 0.
        var linea = PlanRepuestos.FirstOrDefault(x => x.ProductoId == PlanRepuestoSel.Id);
        if (linea != null)
            linea.CantidadTxt = (Math.Max(0, linea.Cantidad) + cant).ToString("0.####", InvComun.Cl);
        else
            PlanRepuestos.Add(NuevaLinea(PlanRepuestoSel.Id, cant));
        PlanRepuestoSel = null;
        PlanRepuestoCantTxt = "1";
        PlanError = "";
    }

    /// <summary>
    /// Removal stays in memory until GuardarPlan saves the list.
    /// </summary>
    public void QuitarRepuestoPlan(RepuestoLineaRow r) => PlanRepuestos.Remove(r);

    /// <summary>
    /// Replaces the plan's part list through the service and returns its error message, or null.
    /// </summary>
    private string? GuardarRepuestosPlan(long planId)
    {
        if (PlanRepuestos.Any(r => r.Cantidad <= 0))
            return "Revisa las cantidades de los repuestos (deben ser mayores que cero).";
        return RepuestosService.GuardarDelPlan(planId,
            PlanRepuestos.Select(r => (r.ProductoId, r.Cantidad)).ToList());
    }

    /// <summary>
    /// Sums quantity times unit cost, with negative quantities counted as 0: 2 × 1000 plus 1 × 500
    /// shows $2500 formatted by N0.
    /// </summary>
    public string RegCostoRepuestos => RegRepuestos.Count == 0
        ? ""
        : "Repuestos del inventario: $" + InvComun.N0(RegRepuestos.Sum(r => Math.Max(0, r.Cantidad) * r.CostoUnit))
          + " (salen del stock y se suman al costo)";

    /// <summary>
    /// Same as CargarRepuestosPlan, and also refreshes the cost line, which the collection change
    /// does not notify.
    /// </summary>
    private void CargarRepuestosRegistro(long? planId)
    {
        RegRepuestos.Clear();
        RegRepuestoSel = null;
        RegRepuestoCantTxt = "1";
        if (planId is { } id)
            foreach (var r in RepuestosService.DelPlan(id))
                RegRepuestos.Add(NuevaLinea(r.ProductoId, r.Cantidad));
        OnPropertyChanged(nameof(RegCostoRepuestos));
    }

    [RelayCommand]
    private void AgregarRepuestoRegistro()
    {
        if (RegRepuestoSel == null) { RegError = "Busca y elige el repuesto."; return; }
        if (!InvComun.LeerNumero(RegRepuestoCantTxt, out var cant) || cant <= 0)
        { RegError = "La cantidad debe ser mayor que cero."; return; }
        var linea = RegRepuestos.FirstOrDefault(x => x.ProductoId == RegRepuestoSel.Id);
        if (linea != null)
            linea.CantidadTxt = (Math.Max(0, linea.Cantidad) + cant).ToString("0.####", InvComun.Cl);
        else
            RegRepuestos.Add(NuevaLinea(RegRepuestoSel.Id, cant));
        RegRepuestoSel = null;
        RegRepuestoCantTxt = "1";
        RegError = "";
        // The collection change does not update the computed cost text, so it is raised here.
        OnPropertyChanged(nameof(RegCostoRepuestos));
    }

    public void QuitarRepuestoRegistro(RepuestoLineaRow r)
    {
        RegRepuestos.Remove(r);
        OnPropertyChanged(nameof(RegCostoRepuestos));
    }

    // =====================================================================
    // Necesidades de repuestos (pestaña «Necesidades»)
    // =====================================================================
    public ObservableCollection<NecesidadRepuestoRow> Necesidades { get; } = new();
    [ObservableProperty] private string _resumenNecesidades = "";
    /// <summary>
    /// True when at least one needed part has Falta above zero.
    /// </summary>
    [ObservableProperty] private bool _hayFaltantes;

    /// <summary>
    /// Creating purchase orders for missing parts requires "fab_costos".
    /// </summary>
    public bool PuedePedir => Session.HasPerm("fab_costos");

    // =====================================================================
    // Disponibilidad de máquinas (pestaña «Disponibilidad»)
    // =====================================================================
    public ObservableCollection<DisponibilidadRow> Disponibilidad { get; } = new();
    [ObservableProperty] private string _kpiDisponibilidad = "—";
    [ObservableProperty] private Grafico? _graficoDisponibilidad;
    [ObservableProperty] private string _resumenDisponibilidad = "";

    /// <summary>
    /// Six colours. At most six series are drawn, so every line gets a distinct colour.
    /// </summary>
    private static readonly string[] ColoresSerie =
    {
        "#0F6CBD", "#107C10", "#C239B3", "#CA5010", "#038387", "#8764B8"
    };

    /// <summary>
    /// Turns weekly fractions into percentages with one decimal. A week without data repeats the
    /// last known value, and weeks before the first known value show 100. The sequence null, 0.9,
    /// null, 0.955 becomes 100, 90, 90, 95.5.
    /// </summary>
    private static List<double> Seguidos(IEnumerable<RepuestosService.SemanaDisp> semanas)
    {
        var lista = new List<double>();
        double? ultima = null;
        foreach (var s in semanas)
        {
            var valor = s.Disponibilidad is double d
                ? ultima = Math.Round(d * 100, 1)
                : ultima;
            lista.Add(valor ?? 100);
        }
        return lista;
    }

    /// <summary>Repuestos que piden los preventivos de los próximos 30 días, comparados
    /// con el stock disponible.</summary>
    private void CargarNecesidades()
    {
        // Looks 30 days ahead for the current branch; the text below repeats that window.
        var lista = RepuestosService.ParaProximos(Session.SucursalId, 30);
        Necesidades.Clear();
        foreach (var n in lista) Necesidades.Add(new NecesidadRepuestoRow { N = n });
        // The summary has three cases: no parts assigned, all in stock (singular or plural), or
        // how many of the total are short.
        var faltan = lista.Count(n => n.Falta > 0);
        HayFaltantes = faltan > 0;
        ResumenNecesidades = lista.Count == 0
            ? "Ningún preventivo de los próximos 30 días tiene repuestos asignados "
              + "(se asignan al editar cada plan)."
            : faltan == 0
              ? (lista.Count == 1
                    ? "Hay stock del repuesto que piden los preventivos de los próximos 30 días."
                    : $"Hay stock de los {lista.Count} repuestos que piden los preventivos de los próximos 30 días.")
              : $"Faltan {faltan} de {lista.Count} repuestos para los preventivos de los próximos 30 días.";
    }

    /// <summary>Disponibilidad = tiempo trabajado ÷ (trabajado + detenida por fallas) en las
    /// últimas 4 semanas; la meta es 95 %.</summary>
    private void CargarDisponibilidad()
    {
        // Asks for 12 weeks per machine; the KPI and summary use only the last 4.
        var maquinas = RepuestosService.Disponibilidad(12);
        Disponibilidad.Clear();
        foreach (var d in maquinas) Disponibilidad.Add(new DisponibilidadRow { D = d });
        // Minutes of the last four weeks are summed over all machines together. When both sums are
        // zero, the KPI shows a dash instead of dividing by zero.
        var ultimas = maquinas.Sum(d => d.Semanas.TakeLast(4).Sum(s => s.MinTrabajados));
        var detenidas = maquinas.Sum(d => d.Semanas.TakeLast(4).Sum(s => s.MinFallas));
        KpiDisponibilidad = ultimas + detenidas > 0
            ? $"{ultimas / (ultimas + detenidas) * 100:0.#} %"
            : "—";
        // BajoMeta comes from the service. The summary only counts machines and states the 95 %
        // goal.
        var bajo = maquinas.Count(d => d.BajoMeta);
        ResumenDisponibilidad = maquinas.Count == 0
            ? "Aún no hay horas trabajadas ni fallas registradas en las máquinas."
            : bajo == 0
              ? $"Todas las máquinas están sobre la meta de {95:0} % en las últimas 4 semanas."
              : $"{bajo} {(bajo == 1 ? "máquina está" : "máquinas están")} bajo la meta de "
                + $"{95:0} % en las últimas 4 semanas.";
        // Línea por máquina que tenga horas o fallas (hasta 6).
        var conDatos = maquinas
            .Where(d => d.Semanas.Any(s => s.MinTrabajados + s.MinFallas > 0))
            .Take(6).ToList();
        if (conDatos.Count == 0) { GraficoDisponibilidad = null; return; }
        // Labels come from the first machine's weeks, and the index below reads every machine's
        // Semanas at the same position. This assumes all machines share the same list of weeks.
        var etiquetasSem = conDatos[0].Semanas;
        // Finds the first week where any machine has data and drops the empty weeks before it. If
        // data starts in week 4 of 12, the chart shows 8 points. conDatos is non-empty here, so a
        // match always exists.
        var desde = Enumerable.Range(0, etiquetasSem.Count)
            .FirstOrDefault(i => conDatos.Any(d => d.Semanas[i].MinTrabajados + d.Semanas[i].MinFallas > 0));
        // Draws the 95 % goal as a reference line.
        GraficoDisponibilidad = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Titulo = "Disponibilidad por semana",
            Subtitulo = "Trabajado ÷ (trabajado + detenida por fallas); la línea es la meta",
            EsMoneda = false,
            Sufijo = " %",
            DecimalesCortos = 0,
            LineaReferencia = 95,
            RotuloReferencia = "Meta",
            Etiquetas = etiquetasSem.Skip(desde).Select(s => s.Lunes.ToString("dd-MM")).ToList(),
            LeyendaAbajo = true,
            Series = conDatos.Select((d, i) => new SerieGrafico
            {
                Nombre = d.Centro,
                Color = ColoresSerie[i % ColoresSerie.Length],
                Valores = Seguidos(d.Semanas.Skip(desde))
            }).ToList()
        };
    }

    /// <summary>Crea borradores de orden de compra con los repuestos que faltan,
    /// agrupados por proveedor, para revisarlos por separado antes de enviarlos.</summary>
    [RelayCommand]
    private void PedirFaltantes()
    {
        // Creating purchase-order drafts requires PuedePedir; without it, only a message is shown.
        if (!PuedePedir)
        {
            Aviso("Crear órdenes de compra pide el permiso de costos de fábrica.", true);
            return;
        }
        var (borradores, err) = RepuestosService.PedirLoQueFalta(Session.SucursalId, 30);
        // An error is shown as plain information only when no drafts were made and nothing is
        // short. Otherwise, it is flagged as an error.
        if (err != null) { Aviso(err, borradores == 0 && !HayFaltantes ? false : true); return; }
        // The message changes between singular and plural; with several drafts it notes there is
        // one per supplier.
        Aviso(borradores == 1
                ? "Se creó 1 orden de compra en borrador con lo que falta (Industria → Órdenes de compra)."
                : $"Se crearon {borradores} órdenes de compra en borrador, "
                  + "una por proveedor (Industria → Órdenes de compra).",
              false);
    }
}
