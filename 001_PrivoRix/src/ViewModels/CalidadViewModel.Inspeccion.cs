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

/// <summary>Calidad: la pieza/lote pasa por una etapa y alguien anota lo que ve — una medida contra sus límites,
/// o si está bien o mal, más la observación, el operario y el instrumento. Si está mal, no conformidades con
/// acciones y análisis de causa raíz (cinco porqués e Ishikawa). Trae también las cartas de control del proceso
/// (SPC), los instrumentos con su calibración y el AMFE de proceso.</summary>
public partial class CalidadViewModel : ViewModelBase
{
    // La misma pantalla con dos caras: "Controles de calidad" para la inspección, y "¿Mi proceso va bien?"
    // para las cartas.
    public string TituloPantalla { get; init; } = "Controles de calidad";              // init: no cambia tras crear
    public string TecnicoPantalla { get; init; } = "INSPECCIÓN, CONTROL DEL PROCESO (SPC) Y NO CONFORMIDADES";

    /// <summary>
    /// Both headings depend on the exact title text, so a screen built with another title string
    /// shows the quality wording.
    /// </summary>
    public string DescripcionEncabezado =>
        TituloPantalla == "¿Mi proceso va bien?"
        ? "Las medidas que ya se anotan, en un gráfico que avisa cuando el proceso se empieza a correr, antes de que salgan piezas malas."
        : "Puntos de control en cada etapa, inspecciones de cada orden, no conformidades con su acción correctiva, y su análisis.";
    public string ClaveEncabezado => TituloPantalla == "¿Mi proceso va bien?" ? "¿Mi proceso va bien?" : "Calidad";

    public List<ComboItem> Ordenes { get; private set; } = new();
    public List<ComboItem> Operarios { get; private set; } = new();
    public List<ComboItem> Etapas { get; private set; } = new();
    public List<ComboItem> Productos { get; private set; } = new();

    public IReadOnlyList<string> Motivos { get; } = CalidadService.MotivosTipicos;
    public IReadOnlyList<ComboItemTexto> Acciones { get; } = CalidadService.Acciones
        .Select(a => new ComboItemTexto(a.Codigo, a.Nombre)).ToList();

    public ObservableCollection<PuntoInspeccionRow> PuntosOrden { get; } = new();
    public ObservableCollection<InspeccionRow> InspeccionesOrden { get; } = new();
    public ObservableCollection<PuntoRow> Puntos { get; } = new();
    [ObservableProperty] private string _puntoNombre = "", _puntoUnidad = "", _puntoMinTxt = "", _puntoMaxTxt = "";
    [ObservableProperty] private bool _puntoActivo = true;
    [ObservableProperty] private string _puntoError = "";
    public ObservableCollection<NoConformidadRow> NoConformidades { get; } = new();
    public ObservableCollection<InspeccionRow> Inspecciones { get; } = new();
    [ObservableProperty] private string _porque1 = "", _porque2 = "", _porque3 = "", _porque4 = "", _porque5 = "";
    [ObservableProperty] private string _ncCausaRaiz = "";
    // Análisis de Ishikawa: las seis categorías (6M), una por una, con su detalle.
    public string[] TitulosIsh { get; } = CalidadService.Categorias6M
        .Select(c => c.Nombre + " (" + c.Ejemplos + ")").ToArray();
    [ObservableProperty] private string _ish0 = "", _ish1 = "", _ish2 = "", _ish3 = "", _ish4 = "", _ish5 = "";
    public ObservableCollection<AccionNcRow> AccionesNc { get; } = new();
    [ObservableProperty] private string _nuevaAccion = "";
    [ObservableProperty] private string _nuevaAccionResponsable = "";
    [ObservableProperty] private string _ncPaso = "Planificar";                     // el "paso en curso" del método
    [ObservableProperty] private string _reincidenciasTxt = "";                     // dos o más veces el mismo motivo
    [ObservableProperty] private string _verificacionTxt = "";
    [ObservableProperty] private string _verificacionGuardada = "";
    [ObservableProperty] private string _estandarTxt = "";
    [ObservableProperty] private string _ncMotivo = "", _ncDescripcion = "", _ncCantidadTxt = "", _ncCierre = "", _ncError = "";
    private bool _ncEstaAbierta = true;
    public List<ComboItem> PuntosMedida { get; private set; } = new();

    [ObservableProperty] private string _kpiAprobadas = "—", _kpiInspecciones = "0", _kpiAbiertas = "0", _kpiRechazado = "0";
    [ObservableProperty] private string _cartaLectura = "";
    [ObservableProperty] private string _kpiFpy = "—";
    [ObservableProperty] private string _fpyLectura = "";

    // ---- Capacidad del proceso (Cpk) ----
    public ObservableCollection<CapacidadProcesoRow> Capacidades { get; } = new();

    // ---- Cartas de control del proceso — SPC ----

    public ObservableCollection<CartaSpcRow> CartasSpc { get; } = new();
    public ObservableCollection<SenalSpcRow> SenalesSpc { get; } = new();
    [ObservableProperty] private string _cartaSpcLectura = "";
    [ObservableProperty] private string _reaccionSpc = "";
    [ObservableProperty] private string _kpiSpcEnControl = "0", _kpiSpcConSenales = "0", _kpiSpcAprendiendo = "0", _kpiSpcAbiertas = "0";
    public string ReglasTexto { get; } = string.Join("\n", SpcService.Reglas.Select(r => $"• {r.Nombre}: {r.Detalle}"));
    [ObservableProperty] private string _senalTitulo = "", _senalDetalle = "", _senalReaccion = "", _senalAccion = "", _senalQuien = "";
    [ObservableProperty] private bool _senalTodasDelPunto = true;
    [ObservableProperty] private string _senalError = "";

    [ObservableProperty] private string _puntoCadaNTxt = "1";
    [ObservableProperty] private string _puntoPiezasTxt = "0";

    // ---------------------------------------------------------------------
    // Instrumentos y calibración: la inspección avisa si el instrumento está vencido.
    // ---------------------------------------------------------------------
    public List<ComboItem> InstrumentosCombo { get; private set; } = new();
    public ObservableCollection<InstrumentoRow> Instrumentos { get; } = new();
    [ObservableProperty] private string _kpiInstrumentos = "";
    [ObservableProperty] private string _instCodigo = "", _instNombre = "", _instTipo = "", _instUbicacion = "", _instCadaTxt = "365";
    [ObservableProperty] private bool _instActivo = true;
    [ObservableProperty] private string _instError = "";
    [ObservableProperty] private DateTime? _calFecha = DateTime.Today;
    public List<ComboItemTexto> ResultadosCal { get; } = InstrumentosService.Resultados
        .Select(r => new ComboItemTexto(r.Codigo, r.Texto)).ToList();
    [ObservableProperty] private string _calCertificado = "";
    [ObservableProperty] private string _calCostoTxt = "";
    [ObservableProperty] private string _calObs = "";
    public ObservableCollection<CalibracionRow> HistorialCal { get; } = new();

    [ObservableProperty] private string _instUsos = "";

    // ---------------------------------------------------------------------
    // AMFE (FMEA) de proceso.
    // ---------------------------------------------------------------------
    public ObservableCollection<AmfeRow> Amfe { get; } = new();
    [ObservableProperty] private string _kpiAmfe = "";
    /// <summary>
    /// Severity, occurrence and detection ratings run from 1 to 10; the defaults of 5 sit
    /// mid-scale.
    /// </summary>
    public IReadOnlyList<int> Calificaciones { get; } = Enumerable.Range(1, 10).ToList();
    [ObservableProperty] private string _amfeModo = "", _amfeEfecto = "", _amfeCausa = "", _amfeControl = "";
    [ObservableProperty] private int _amfeS = 5, _amfeO = 5, _amfeD = 5;
    [ObservableProperty] private string _amfeAccion = "", _amfeResponsable = "";
    [ObservableProperty] private int _amfeS2 = 5, _amfeO2 = 5, _amfeD2 = 5;
    [ObservableProperty] private string _amfeSugerencia = "", _amfeError = "";


    /// <summary>
    /// With no start date the range covers the last 30 days; times are dropped so the whole end day
    /// is included by date comparison.
    /// </summary>
    private DateTime D => (Desde ?? DateTime.Today.AddDays(-30)).Date;
    private DateTime H => (Hasta ?? DateTime.Today).Date;
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    public CalidadViewModel()
    {
        // _iniciando stays true while combos load, so selection changes made by CargarCombos do
        // not trigger reloads before Buscar runs once at the end.
        _iniciando = true;
        Desde = DateTime.Today.AddDays(-30);
        Hasta = DateTime.Today;
        CargarCombos();
        _iniciando = false;
        Buscar();
    }

    public bool PuedeConfigurar => Session.HasPerm("fab_config");

    private void CargarCombos()
    {
        using var cn = Db.Open();
        // Solo órdenes en planta (PENDIENTE) o de hasta 45 días atrás: sin eso, el historial completo de
        // órdenes quedaba acumulado en este combo.
        Ordenes = Db.Query(cn, @"SELECT o.id, o.numero, IFNULL(c.razon_social, '') AS cliente, substr(o.fecha,1,10) AS fecha, o.estado
                                        FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                       WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO' AND (o.estado = 'PENDIENTE' OR substr(o.fecha,1,10) >= $d)
                                       ORDER BY o.estado <> 'PENDIENTE', o.numero DESC LIMIT 300", ("$d", DateTime.Today.AddDays(-45).ToString("yyyy-MM-dd")))
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]),
                $"N° {r["numero"]} · {(Convert.ToString(r["cliente"]) is { Length: > 0 } c ? c : "Local (stock propio)")} · {Convert.ToString(r["fecha"])}"
                + (Convert.ToString(r["estado"]) == "PENDIENTE" ? " · en planta" : ""))).ToList();
        // The "none" entry leads the list so an inspection can be saved without an operator.
        Operarios = new List<ComboItem> { Ninguno };
        Operarios.AddRange(FabricaService.Operarios(cn, true).Select(o => new ComboItem(o.Id, o.Nombre)));
        Etapas = FabricaService.Etapas(cn, true).Select(e => new ComboItem(e.Id, e.Nombre)).ToList();
        Productos = new List<ComboItem> { Ninguno };
        Productos.AddRange(Db.Query(cn, @"SELECT DISTINCT p.id, p.nombre FROM productos p JOIN produccion_recetas r ON r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0
                                               WHERE p.activo = 1 ORDER BY p.nombre LIMIT 2000").Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")));
        // The lists are replaced, not changed in place, so each property is raised by hand for the
        // bindings to pick up the new instances.
        foreach (var n in new[] { nameof(Ordenes), nameof(Operarios), nameof(Etapas), nameof(Productos) }) OnPropertyChanged(n);
        // Keeps an existing selection; only an empty one gets the first order.
        OrdenSel ??= Ordenes.FirstOrDefault();
        OperarioSel ??= Ninguno;
    }

    [RelayCommand]
    private void Buscar()
    {
        CargarPuntos();
        CargarInspecciones();
        CargarNoConformidades();
        CargarInstrumentos();
        CargarAmfe();
        // Analizar runs after inspections and nonconformities are loaded since it reads them;
        // CargarSpc comes last.
        Analizar();
        CargarSpc();
    }

    /// <summary>Hay una orden elegida pero ningún punto de control le toca.</summary>
    public bool SinPuntosOrden => OrdenSel is not null && PuntosOrden.Count == 0;

    /// <summary>Los puntos que tocan a la orden elegida, en el orden del camino de las etapas, con cuántas piezas
    /// conviene revisar de cada uno, y las inspecciones ya hechas a la orden.</summary>
    private void CargarPuntosOrden()
    {
        PuntosOrden.Clear();
        InspeccionesOrden.Clear();
        // With no order chosen both lists stay empty, and SinPuntosOrden is still raised so the
        // "no points" notice refreshes.
        if (OrdenSel is not { } o) { OnPropertyChanged(nameof(SinPuntosOrden)); return; }

        using var cn = Db.Open();
        // The stage path of this order decides both which points apply and their display order; a
        // point whose stage is not on the path is left out.
        var camino = PerfilesFabricaService.EtapasDeOrden(cn, o.Id, FabricaService.Etapas(cn, true)).Select(e => e.Id).ToList();
        var numero = Db.Scalar<long>(cn, "SELECT numero FROM produccion_ordenes WHERE id = $o", ("$o", o.Id));
        var total = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad_pedida),0) FROM produccion_ordenes_detalle WHERE orden_id = $o", ("$o", o.Id));
        // Only active points are listed, and TocaEnOrden filters them by order number, so a point
        // checked every N orders appears only on the orders it falls on.
        foreach (var p in CalidadService.Puntos(cn, null, true).Where(p => camino.Contains(p.EtapaId) && CalidadService.TocaEnOrden(p, numero))
                 .OrderBy(p => camino.IndexOf(p.EtapaId)))
        {
            // cuántas piezas conviene revisar
            var sugerida = CalidadService.PiezasAInspeccionar(p, total);
            PuntosOrden.Add(new PuntoInspeccionRow { P = p,
                Muestra = (sugerida > 1 ? $" · revisar {sugerida} piezas" : "")
                          + (CalidadService.AvisoInstrumento(p) is not null ? " · ⚠ instrumento vencido" : "") });
        }
        foreach (var i in CalidadService.Inspecciones(D, H, o.Id))
            InspeccionesOrden.Add(new InspeccionRow { I = i });
        // Raised after filling because SinPuntosOrden depends on PuntosOrden.Count, which the
        // collection change alone does not announce for this property.
        OnPropertyChanged(nameof(SinPuntosOrden));
    }

    [RelayCommand]
    private void RegistrarInspeccion()
    {
        if (OrdenSel is not { } o) { Aviso("Elige la orden.", true); return; }
        // Only points the user filled in are recorded; untouched rows are skipped rather than
        // saved as blanks.
        var anotados = PuntosOrden.Where(p => p.Anotado).ToList();
        if (anotados.Count == 0) { Aviso("Anota al menos un punto (una medida, o si está bien o mal).", true); return; }

        int aprobados = 0, rechazados = 0;
        var avisos = new List<string>();
        var descontroles = new List<string>();
        var criticos = new List<string>();
        // Todas las medidas se revisan antes de guardar ningún punto.
        foreach (var fila in anotados)
            if (fila.EsMedida && !InvComun.LeerNumero(fila.ValorTxt, out _)) { Aviso($"La medida de «{fila.Nombre}» debe ser un número.", true); return; }
        var guardados = new List<PuntoInspeccionRow>();
        foreach (var fila in anotados)
        {
            // avisar si el instrumento está vencido (el dato se guarda igual, con el aviso).
            var aviso = CalidadService.AvisoInstrumento(fila.P);
            // The same expired instrument can serve several points; its warning is kept once so
            // the message does not repeat.
            if (aviso is not null && !avisos.Contains(aviso)) avisos.Add(aviso);

            double? valor = null;
            if (fila.EsMedida)
            {
                // Every measure was already checked above, so nothing is saved when one is bad.
                if (!InvComun.LeerNumero(fila.ValorTxt, out var v)) { Aviso($"La medida de «{fila.Nombre}» debe ser un número.", true); return; }
                valor = v;
            }
            // The pass/fail value is sent only for yes/no points and the measure only for measured
            // points; operator id 0 (the "none" entry) is sent as null.
            var (ok, error, revision) = CalidadService.InspeccionarYRevisar(o.Id, fila.P.Id, valor, fila.EsSiNo ? fila.Bien : null,
                Observacion, OperarioSel is { Id: > 0 } op ? op.Id : null);
            // A service error stops at this point; the points already saved are taken off the list
            // so a retry does not record them again.
            if (error is not null) { foreach (var g in guardados) PuntosOrden.Remove(g); Aviso(error, true); return; }
            guardados.Add(fila);
            // Los puntos críticos van aparte del aviso de control del proceso.
            descontroles.AddRange(revision.Where(r => !r.StartsWith("Qué hacer:") && !r.StartsWith("PUNTO CRÍTICO")));
            criticos.AddRange(revision.Where(r => r.StartsWith("PUNTO CRÍTICO")));
            if (ok) aprobados++; else rechazados++;
        }

        // The note is cleared only after every point went through, so a failed run keeps it for
        // retrying.
        Observacion = "";
        CargarPuntosOrden();
        CargarInspecciones();
        Analizar();
        Aviso($"Inspección registrada: {aprobados} aprobado(s)" + (rechazados > 0 ? $", {rechazados} rechazado(s). Si corresponde, regístralo como no conformidad." : ".") +
              (avisos.Count > 0 ? " Ojo: " + string.Join(" ", avisos) + " Regístrala en la pestaña Instrumentos." : "") +
              (descontroles.Count > 0 ? " Control del proceso: " + string.Join(" ", descontroles) + " Atiéndela en la pestaña «Control del proceso»." : "") +
              (criticos.Count > 0 ? " " + string.Join(" ", criticos) + " Ciérrala en Industria → Inocuidad (HACCP y BPM) → Desviaciones." : ""),
            rechazados > 0 || avisos.Count > 0 || descontroles.Count > 0 || criticos.Count > 0);
        // Si hubo señales de control del proceso, se refrescan las cartas.
        if (descontroles.Count > 0) CargarSpc();
        // Si hubo rechazos, se arma la no conformidad con la orden ya elegida.
        if (rechazados > 0)
        {
            // NuevaNc runs first and the order is set after, so the order choice is not wiped by
            // the form reset.
            NuevaNc();
            // Looks up the item in Ordenes instead of reusing OrdenSel so the selection matches an
            // instance in the list; if the order fell out of the list it stays null.
            NcOrdenSel = Ordenes.FirstOrDefault(x => x.Id == o.Id);
        }
    }
}
