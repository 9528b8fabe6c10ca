/*
 * Backs the quality screen's sampling settings for a control point, the instrument and calibration
 * editor, the failure-mode (AMFE) editor and the period analysis. Each list is reloaded from its
 * service into an observable collection. Editing copies a row into bound fields, and each save
 * command parses the text fields, calls the service, then closes the editor, reloads the list and
 * shows a notice. The nullable ids _instId and _amfeId tell whether an editor holds an existing
 * record (set) or a new one (null). Calibrations and re-evaluations depend on those ids, so they
 * do nothing until a record has been opened through its edit method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class CalidadViewModel : ViewModelBase
{
    // ---------- Muestreo del punto (de qué tamaño es el plan y con qué instrumento) ----------
    [ObservableProperty] private ComboItem? _puntoInstrumento;

    /// <summary>
    /// Id 0 is a placeholder meaning "no instrument", and only active instruments follow it. The
    /// change is raised after AddRange so that bindings see the filled list rather than only the
    /// placeholder.
    /// </summary>
    private void CargarInstrumentosCombo()
    {
        InstrumentosCombo = new List<ComboItem> { new(0, "— no se mide con instrumento —") };
        InstrumentosCombo.AddRange(InstrumentosService.Lista(soloActivos: true).Select(i => new ComboItem(i.Id, i.Codigo + " · " + i.Nombre)));
        OnPropertyChanged(nameof(InstrumentosCombo));
    }

    /// <summary>Carga el muestreo del punto abierto: por defecto cada orden, sin piezas fijas y sin
    /// instrumento.</summary>
    private void CargarMuestreo(CalidadService.Punto? p)
    {
        // The combo is rebuilt before the selection is looked up. If the point's instrument is not
        // among the active ones, the placeholder is chosen. With p null the fields become "1", "0"
        // and the placeholder.
        CargarInstrumentosCombo();
        PuntoCadaNTxt = (p?.CadaNOrdenes ?? 1).ToString();
        PuntoPiezasTxt = (p?.PiezasMuestra ?? 0).ToString();
        PuntoInstrumento = InstrumentosCombo.FirstOrDefault(i => i.Id == (p?.InstrumentoId ?? 0)) ?? InstrumentosCombo[0];
    }

    /// <summary>
    /// Returns a message when either text is not an integer, for example "2.5" or an empty box.
    /// Otherwise it returns whatever CalidadService.GuardarMuestreo returns. The placeholder id 0
    /// is sent as a null instrument.
    /// </summary>
    private string? GuardarMuestreoDe(long puntoId)
    {
        if (!int.TryParse(PuntoCadaNTxt!.Trim(), out var cada) || !int.TryParse(PuntoPiezasTxt!.Trim(), out var piezas))
            return "Muestreo: escribe números enteros.";
        return CalidadService.GuardarMuestreo(puntoId, cada, piezas, PuntoInstrumento?.Id > 0 ? PuntoInstrumento.Id : null, true);
    }

    // ---------- Instrumentos ----------
    private void CargarInstrumentos()
    {
        // The three counts can overlap or leave gaps. Vencido and Pronto are counted over every
        // instrument, active or not, while "al día" only counts active instruments that are
        // neither.
        Instrumentos.Clear();
        var lista = InstrumentosService.Lista(soloActivos: false);
        foreach (var i in lista) Instrumentos.Add(new InstrumentoRow { I = i });
        KpiInstrumentos = lista.Count == 0 ? "Aún no hay instrumentos."
            : $"{lista.Count(i => i.Vencido)} por calibrar · {lista.Count(i => i.Pronto)} vencen en 15 días · {lista.Count(i => i.Activo && !i.Vencido && !i.Pronto)} al día";
    }

    [ObservableProperty] private bool _instAbierto;
    private long? _instId;
    public bool InstExiste => _instId.HasValue;

    [RelayCommand]
    private void NuevoInstrumento()
    {
        // A new instrument starts active, with a calibration frequency of 365 days, and with no
        // history or usage text.
        _instId = null; InstCodigo = ""; InstNombre = ""; InstTipo = ""; InstUbicacion = "";
        InstCadaTxt = "365"; InstActivo = true; InstError = "";
        HistorialCal.Clear(); InstUsos = "";
        OnPropertyChanged(nameof(InstExiste));
        InstAbierto = true;
    }

    public void EditarInstrumento(InstrumentoRow r)
    {
        var i = r.I;
        _instId = i.Id; InstCodigo = i.Codigo; InstNombre = i.Nombre; InstTipo = i.Tipo;
        InstUbicacion = i.Ubicacion; InstCadaTxt = i.CadaDias.ToString(); InstActivo = i.Activo; InstError = "";
        CalFecha = DateTime.Today; CalResultado = ResultadosCal[0]; CalCertificado = ""; CalCostoTxt = ""; CalObs = "";
        HistorialCal.Clear();
        foreach (var c in InstrumentosService.Historial(i.Id)) HistorialCal.Add(new CalibracionRow { C = c });
        var usos = InstrumentosService.PuntosQueLoUsan(i.Id);
        InstUsos = usos.Count == 0 ? "Ningún punto de control lo usa aún (se asigna en cada punto)."
            : "Se usa en: " + string.Join(", ", usos);
        OnPropertyChanged(nameof(InstExiste));
        InstAbierto = true;
    }

    [RelayCommand]
    private void CerrarInstrumento() => InstAbierto = false;

    [RelayCommand]
    private void GuardarInstrumento()
    {
        // The frequency must parse as an integer before the service is called. All other
        // validation errors come back from InstrumentosService.Guardar in err.
        if (!int.TryParse(InstCadaTxt!.Trim(), out var cada)) { InstError = "La frecuencia debe ser un número de días."; return; }
        var (ok, err) = InstrumentosService.Guardar(_instId, InstCodigo!, InstNombre!, InstTipo!, InstUbicacion!, cada, InstActivo);
        if (err != null) { InstError = err; return; }
        InstAbierto = false; CargarInstrumentos();
        // _instId is still null here for a new instrument, which is how the extra hint to record
        // its last calibration is chosen. The code is shown trimmed and upper-cased.
        Aviso($"Instrumento {InstCodigo!.Trim().ToUpperInvariant()} guardado."
            + (!_instId.HasValue ? " Registra su última calibración para que quede al día." : ""));
    }

    // ----- Calibraciones -----
    [ObservableProperty] private ComboItemTexto? _calResultado;

    [RelayCommand]
    private void RegistrarCalibracion()
    {
        // Only works on an instrument opened with EditarInstrumento. A blank cost is stored as 0,
        // a missing date becomes today, and a missing result becomes "OK".
        if (_instId is not { } id) return;
        double costo = 0;
        if (CalCostoTxt!.Trim().Length > 0 && !InvComun.LeerNumero(CalCostoTxt, out costo))
        { InstError = "El costo debe ser un número."; return; }
        var err = InstrumentosService.Registrar(id, (CalFecha ?? DateTime.Today).Date, CalResultado?.Valor ?? "OK",
            CalCertificado!, costo, CalObs!);
        if (err != null) { InstError = err; return; }
        InstAbierto = false; CargarInstrumentos();
        Aviso("Calibración registrada.");
    }

    // ---------- AMFE ----------
    private void CargarAmfe()
    {
        Amfe.Clear();
        var lista = AmfeService.Lista(soloAbiertos: false);
        foreach (var f in lista) Amfe.Add(new AmfeRow { F = f });
        // The three figures are counted independently, so a prioritized failure mode is also
        // counted as open or closed.
        KpiAmfe = lista.Count == 0 ? "Aún no hay modos de falla analizados."
            : $"{lista.Count(f => f.Prioritario)} para actuar (NPR ≥ 100 o severidad 9-10) · {lista.Count(f => f.Abierto)} abiertos · {lista.Count(f => !f.Abierto)} cerrados";
    }

    [ObservableProperty] private bool _amfeAbierto;
    private long? _amfeId;
    public bool AmfeExiste => _amfeId.HasValue;
    [ObservableProperty] private ComboItem? _amfeProducto;
    [ObservableProperty] private ComboItem? _amfeEtapa;
    [ObservableProperty] private DateTime? _amfeCompromiso;
    /// <summary>
    /// Risk priority number as the product of severity, occurrence and detection. The defaults
    /// 5·5·5 give 125. AmfeNpr2 is the same product for the re-evaluated values.
    /// </summary>
    public int AmfeNpr => AmfeS * AmfeO * AmfeD;
    public int AmfeNpr2 => AmfeS2 * AmfeO2 * AmfeD2;

    /// <summary>Etapas del AMFE, con una opción vacía al inicio.</summary>
    public List<ComboItem> EtapasAmfe => new List<ComboItem> { new(0, "—") }.Concat(Etapas).ToList();

    [RelayCommand]
    private void NuevoAmfe()
    {
        _amfeId = null;
        // The first product is the default. Both the original and the re-evaluated scores start at
        // 5.
        AmfeProducto = Productos.FirstOrDefault();
        AmfeEtapa = EtapasAmfe[0];
        AmfeModo = ""; AmfeEfecto = ""; AmfeCausa = ""; AmfeControl = "";
        AmfeS = 5; AmfeO = 5; AmfeD = 5;
        AmfeAccion = ""; AmfeResponsable = ""; AmfeCompromiso = null;
        AmfeS2 = 5; AmfeO2 = 5; AmfeD2 = 5;
        AmfeSugerencia = ""; AmfeError = "";
        OnPropertyChanged(nameof(AmfeExiste)); OnPropertyChanged(nameof(EtapasAmfe));
        AmfeAbierto = true;
    }

    public void EditarAmfe(AmfeRow r)
    {
        var f = r.F;
        _amfeId = f.Id;
        AmfeProducto = Productos.FirstOrDefault(p => p.Id == (f.ProductoId ?? 0)) ?? Productos.FirstOrDefault();
        AmfeEtapa = EtapasAmfe.FirstOrDefault(e => e.Id == (f.EtapaId ?? 0)) ?? EtapasAmfe[0];
        AmfeModo = f.Modo; AmfeEfecto = f.Efecto; AmfeCausa = f.Causa; AmfeControl = f.Control;
        AmfeS = f.S; AmfeO = f.O; AmfeD = f.D;
        AmfeAccion = f.Accion; AmfeResponsable = f.Responsable; AmfeCompromiso = f.Compromiso;
        // When the failure mode has not been re-evaluated yet, the second scores start from the
        // original ones, so AmfeNpr2 equals AmfeNpr until they are changed.
        AmfeS2 = f.S2 ?? f.S; AmfeO2 = f.O2 ?? f.O; AmfeD2 = f.D2 ?? f.D;
        AmfeSugerencia = ""; AmfeError = "";
        OnPropertyChanged(nameof(AmfeExiste)); OnPropertyChanged(nameof(EtapasAmfe));
        AmfeAbierto = true;
    }

    [RelayCommand]
    private void CerrarAmfe() => AmfeAbierto = false;

    [RelayCommand]
    private void SugerirOcurrencia()
    {
        // Only the chosen stage and product narrow the calculation, and a placeholder (id 0) sends
        // null. The suggested value overwrites AmfeO directly, and ordenes = 0 means there was no
        // data in the window.
        var (o, n, ordenes) = AmfeService.OcurrenciaSugerida(AmfeEtapa?.Id > 0 ? AmfeEtapa.Id : null,
            AmfeProducto?.Id > 0 ? AmfeProducto.Id : null, null);
        AmfeO = o;
        AmfeSugerencia = ordenes > 0
            ? $"En los últimos 180 días: {n} no conformidad(es) en {ordenes} órdenes → ocurrencia {o}."
            : "No hay órdenes en los últimos 180 días para calcularla.";
    }

    [RelayCommand]
    private void GuardarAmfe()
    {
        // Only the original S/O/D are stored here. The re-evaluated S2/O2/D2 go through
        // ReevaluarAmfe.
        var (_, err) = AmfeService.Guardar(_amfeId,
            AmfeProducto?.Id > 0 ? AmfeProducto.Id : null, AmfeEtapa?.Id > 0 ? AmfeEtapa.Id : null,
            AmfeModo!, AmfeEfecto!, AmfeCausa!, AmfeControl!, AmfeS, AmfeO, AmfeD, AmfeAccion!, AmfeResponsable!, AmfeCompromiso);
        if (err != null) { AmfeError = err; return; }
        AmfeAbierto = false; CargarAmfe();
        Aviso($"Modo de falla guardado (NPR {AmfeNpr}).");
    }

    [RelayCommand]
    private void ReevaluarAmfe(string? cerrar)
    {
        if (_amfeId is not { } id) return;
        // GuardarAmfe runs first so edits to the original S/O/D and the action are stored before
        // re-evaluating; if it fails it sets AmfeError and the re-evaluation does not run.
        AmfeError = "";
        GuardarAmfe();
        if (!string.IsNullOrEmpty(AmfeError)) return;
        // The command parameter "1" also closes the failure mode, and any other value or null
        // leaves it open. A service error is shown as an error notice, because the editor is
        // already closed by GuardarAmfe.
        var err = AmfeService.Reevaluar(id, AmfeS2, AmfeO2, AmfeD2, cerrar == "1");
        if (err != null) { Aviso(err, true); return; }
        CargarAmfe();
        Aviso($"Reevaluado: NPR {AmfeNpr} → {AmfeNpr2}" + (cerrar == "1" ? " y cerrado." : "."));
    }

    [RelayCommand]
    private void EliminarAmfe()
    {
        // Deletes immediately by id and reloads the list. Without an opened record nothing
        // happens.
        if (_amfeId is not { } id) return;
        AmfeService.Eliminar(id);
        AmfeAbierto = false; CargarAmfe();
    }

    private bool _iniciando;
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Index of the process-control tab within Pestania.
    /// </summary>
    public const int PestaniaControlProceso = 6;
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _observacion = "";
    [ObservableProperty] private ComboItem? _ordenSel;
    [ObservableProperty] private ComboItem? _operarioSel;
    [ObservableProperty] private bool _puntoAbierto;
    [ObservableProperty] private ComboItem? _puntoEtapa;
    [ObservableProperty] private bool _puntoEsMedida;
    private long? _puntoId;
    [ObservableProperty] private bool _soloAbiertas;
    [ObservableProperty] private bool _ncAbierta;
    [ObservableProperty] private int _ncPestania;
    [ObservableProperty] private Categoria6M _ncCategoria;
    [ObservableProperty] private DateTime? _nuevaAccionFecha;
    [ObservableProperty] private ComboItem? _ncOrdenSel;
    [ObservableProperty] private ComboItem? _ncEtapaSel;
    [ObservableProperty] private ComboItem? _ncProductoSel;
    [ObservableProperty] private ComboItemTexto? _ncAccion;
    private long? _ncId;
    [ObservableProperty] private IReadOnlyList<CalidadService.BarraPareto>? _pareto;
    [ObservableProperty] private bool _paretoPorCantidad;
    [ObservableProperty] private CalidadService.CartaControl _carta;
    [ObservableProperty] private ComboItem? _puntoCartaSel;
    [ObservableProperty] private Grafico? _graficoFpy;
    [ObservableProperty] private Grafico? _graficoCausas;
    [ObservableProperty] private bool _sinCapacidades;
    [ObservableProperty] private CartaSpcRow? _cartaSpcSel;
    [ObservableProperty] private SpcService.Carta? _cartaSpc;
    [ObservableProperty] private bool _verSenalesAtendidas;
    [ObservableProperty] private bool _sinCartasSpc;
    [ObservableProperty] private bool _sinSenalesSpc;
    [ObservableProperty] private bool _senalAbierta;
    [ObservableProperty] private int _senalOtras;

    private SenalSpcRow? _senal;
    private long? _senalParaNc;

    /// <summary>A notice that is not an error (the same as Aviso with false).</summary>
    private void Aviso(string t) => Aviso(t, false);

    /// <summary>
    /// The analysis of the period: inspection and non-conformity KPIs, the Pareto of causes, the
    /// control chart of the chosen measured point, process capability of every measured point
    /// with tolerance, first pass yield by stage and the root causes by 6M category.
    /// </summary>
    private void Analizar()
    {
        var (total, aprobadas) = CalidadService.Resumen(D, H);
        KpiInspecciones = total.ToString();
        // Percentage of approved inspections, rounded to a whole number. For example, 30 approved
        // out of 40 gives "75 %", and no inspections gives "—".
        KpiAprobadas = total == 0 ? "—" : (aprobadas * 100.0 / total).ToString("0", InvComun.Cl) + " %";
        var ncs = CalidadService.NoConformidades(D, H);
        KpiAbiertas = ncs.Count(n => n.Abierta).ToString();
        KpiRechazado = ncs.Sum(n => n.Cantidad).ToString("#,##0.##", InvComun.Cl);

        Pareto = CalidadService.Pareto(D, H, ParetoPorCantidad);

        // Without a selected point with id > 0 the chart is not fetched, and Carta keeps its
        // previous value. Only the reading text changes to ask for a point.
        var carta = PuntoCartaSel is { Id: > 0 } pc ? CalidadService.Carta(pc.Id, D, H) : null;
        if (carta is not null) Carta = carta;
        CartaLectura = carta is null ? "Elige un punto con medida para ver su carta."
            : carta.Valores.Count == 0 ? "Ese punto no tiene medidas en el período."
            : $"{carta.Valores.Count} medida(s) · promedio {carta.Promedio.ToString("0.###", InvComun.Cl)} {carta.Unidad}".TrimEnd()
              + (carta.FueraDeControl > 0 ? $" · {carta.FueraDeControl} fuera de los límites de control" : " · todas dentro de los límites de control")
              + (carta.FueraDeRango > 0 ? $" · {carta.FueraDeRango} fuera de la tolerancia" : "");

        Capacidades.Clear();
        foreach (var c in CalidadService.Capacidades(D, H)) Capacidades.Add(new CapacidadProcesoRow { C = c });
        SinCapacidades = Capacidades.Count == 0;

        var fpy = CalidadService.Fpy(D, H);
        // Fpy is a fraction, so 0.953 shows as "95.3 %". A null Fpy, which means no data, shows
        // "—".
        KpiFpy = fpy.Fpy is double f ? (f * 100).ToString("0.#", InvComun.Cl) + " %" : "—";
        FpyLectura = fpy.Producido <= 0 ? "No hay órdenes terminadas en el período."
            : $"De {fpy.Producido.ToString("#,##0.##", InvComun.Cl)} unidades producidas, {fpy.ConProblema.ToString("#,##0.##", InvComun.Cl)} tuvieron merma, reproceso o devolución"
              + (fpy.Encadenado is double e ? $" · encadenando las etapas, {(e * 100).ToString("0.#", InvComun.Cl)} % sale bien a la primera." : ".");
        // A stage whose Fpy is null is drawn at 100 %, and each bar takes its stage's colour. With
        // no stages the chart is null.
        GraficoFpy = fpy.Etapas.Count == 0 ? null : Grafico.Simple(TipoGrafico.BarrasHorizontales, "Bien a la primera, por etapa",
            fpy.Etapas.Select(x => x.Etapa), fpy.Etapas.Select(x => Math.Round((x.Fpy ?? 1) * 100, 1)), "#107C10", false,
            "Lo que pasó por la etapa sin merma, reproceso ni devolución", fpy.Etapas.Select(x => x.Color).ToList());

        var causas = CalidadService.CausasPorCategoria(D, H);
        // The chart is null when no non-conformity has a classified cause. Each bar is the count
        // for its 6M group.
        GraficoCausas = causas.Count == 0 ? null : Grafico.Simple(TipoGrafico.Barras, "Causas raíz por categoría (6M)",
            causas.Select(x => x.Grupo), causas.Select(x => (double)x.N), "#6B5B95", false, "No conformidades con su causa clasificada");
    }
}
