/*
 * Builds a supplier-quality screen: it loads each supplier's evaluation from
 * ProveedoresCalidadService, orders the suppliers by score, counts them by class and charts the
 * best scores. It also lists the reception inspections in a date range. A modal form records a new
 * reception. Choosing a lot fills in the empty fields, and every change to the quantities or
 * checkboxes recomputes a preview of the result through ResultadoDe. Saving goes through
 * Registrar, then reloads both lists and switches to the receptions tab; changing either date
 * reloads only the receptions.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using static PrivoRix.Services.ProveedoresCalidadService;

namespace PrivoRix.ViewModels;

/// <summary>El proveedor vigilado: cómo vienen sus insumos, no sólo de qué. Se evalúa envío a envío y de ahí sale una
/// nota por proveedor y un semáforo.</summary>
public partial class ProveedoresCalidadViewModel : ViewModelBase
{
    /// <summary>
    /// Both collections are cleared and refilled in place on every reload, so bound views keep the
    /// same instance.
    /// </summary>
    public ObservableCollection<EvaluacionProveedorRow> Evaluacion { get; } = new();
    public ObservableCollection<RecepcionRow> Recepciones { get; } = new();

    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _resumenRecepciones = "";
    [ObservableProperty] private int _pestania; // 0 evaluación · 1 recepciones
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private Grafico? _grafico;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// The R-prefixed fields back the reception modal; ModalAbierto shows or hides it, and Nueva
    /// resets all of them before opening.
    /// </summary>
    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private DateTime? _rFecha;
    [ObservableProperty] private string _rProveedor = "";
    [ObservableProperty] private ComboItem? _rProducto;
    [ObservableProperty] private ComboItem? _rLote;
    [ObservableProperty] private string _rRecibidaTxt = "";
    [ObservableProperty] private string _rRechazadaTxt = "0";
    [ObservableProperty] private bool _rCertificado = true;
    [ObservableProperty] private bool _rEmbalaje = true;
    [ObservableProperty] private bool _rCantidad = true;
    [ObservableProperty] private bool _rEspecificacion = true;
    [ObservableProperty] private ComboItemTexto? _rAccion;
    [ObservableProperty] private string _rObs = "";
    [ObservableProperty] private string _rResultado = "";
    [ObservableProperty] private string _rError = "";

    /// <summary>
    /// Built once from the Acciones tuples; Nueva preselects element 0, so Acciones must not be
    /// empty.
    /// </summary>
    public List<ComboItemTexto> AccionesCombo { get; } = Acciones.Select(a => new ComboItemTexto(a.Item1, a.Item2)).ToList();

    public ProveedoresCalidadViewModel()
    {
        // The backing fields are set directly, so OnDesdeChanged and OnHastaChanged do not fire
        // before the combo lists exist; Cargar at the end loads the receptions once.
        _desde = DateTime.Today.AddMonths(-3);
        _hasta = DateTime.Today;
        using var c = Db.Open();
        // Supplier names come from both invoices and purchase orders, trimmed and non-blank. SQL
        // UNION only drops exact duplicates, so the case-insensitive Distinct also merges names
        // that differ only in case, keeping the first in sorted order.
        Proveedores = Db.Query(c, @"SELECT DISTINCT trim(razon_social_prov) AS p FROM compras_factura WHERE IFNULL(razon_social_prov,'') <> ''
                                              UNION SELECT DISTINCT trim(proveedor) FROM fabrica_oc WHERE IFNULL(proveedor,'') <> '' ORDER BY 1")
            .Select(r => Convert.ToString(r["p"]) ?? "").Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Productos = Db.Query(c, "SELECT id, nombre FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        // The LEFT JOIN keeps lots whose product row is missing; their label is just the code
        // followed by an empty name.
        LotesInsumo = Db.Query(c, @"SELECT l.id, l.codigo || ' · ' || IFNULL(p.nombre,'') AS n FROM fabrica_lotes l LEFT JOIN productos p ON p.id = l.producto_id
                                              WHERE l.tipo = 'INSUMO' ORDER BY l.fecha DESC, l.id DESC LIMIT 3000")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["n"]) ?? "")).ToList();
        Cargar();
    }

    public List<string> Proveedores { get; }
    public List<ComboItem> Productos { get; }
    public List<ComboItem> LotesInsumo { get; }

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    /// <summary>Lectura libre; registrar una recepción lo hace quien mira costos o la planta (es la inspección de la entrada).</summary>
    public bool PuedeRegistrar => Session.HasPerm("fab_planta") || Session.HasPerm("fab_costos");

    partial void OnDesdeChanged(DateTime? value) => CargarRecepciones();
    partial void OnHastaChanged(DateTime? value) => CargarRecepciones();

    /// La evaluación de los proveedores (12 meses), su resumen y gráfico, y las recepciones del período.
    [RelayCommand]
    private void Cargar()
    {
        try
        {
            var ev = ProveedoresCalidadService.Evaluar();
            Evaluacion.Clear();
            // A null score maps to -1, so suppliers without a score sort after any scored one.
            foreach (var e in ev.OrderByDescending(e => e.Nota ?? -1)) Evaluacion.Add(new EvaluacionProveedorRow { E = e });
            int a = ev.Count(e => e.Clase == "A"), b = ev.Count(e => e.Clase == "B"), c = ev.Count(e => e.Clase == "C");
            Resumen = ev.Count == 0 ? "Todavía no hay compras ni recepciones para evaluar proveedores."
                : $"{ev.Count} proveedores en 12 meses · {a} clase A · {b} clase B · {c} clase C";
            // Only scored suppliers are charted, at most 12 of the highest. With none, Grafico
            // becomes null and no chart is built. Bars are colored by class: A and B each get
            // their own color and any other class falls to the third.
            var conNota = ev.Where(e => e.Nota is not null).OrderByDescending(e => e.Nota).Take(12).ToList();
            Grafico = conNota.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = "Nota de cada proveedor",
                Subtitulo = "Calidad, puntualidad y precio (sobre 100): A desde 85, B desde 70",
                EsMoneda = false, DecimalesCortos = 0, LineaReferencia = 85,
                Etiquetas = conNota.Select(e => e.Proveedor).ToList(),
                Series = { new SerieGrafico { Nombre = "Nota", Valores = conNota.Select(e => e.Nota!.Value).ToList(),
                    Colores = conNota.Select(e => e.Clase switch { "A" => "#27AE60", "B" => "#C77700", _ => "#D13438" }).ToList() } },
            };
            // Receptions are reloaded inside the try, so a failure there is also reported through
            // Aviso.
            CargarRecepciones();
        }
        catch (Exception ex)
        {
            Aviso("No se pudo evaluar a los proveedores: " + ex.Message, true);
        }
    }

    private void CargarRecepciones()
    {
        // Null dates fall back to the same three-month window the constructor sets; .Date drops
        // any time part.
        var d = (Desde ?? DateTime.Today.AddMonths(-3)).Date;
        var h = (Hasta ?? DateTime.Today).Date;
        var tot = ProveedoresCalidadService.Recepciones(d, h);
        Recepciones.Clear();
        foreach (var r in tot) Recepciones.Add(new RecepcionRow { R = r });
        int rechazos = tot.Count(r => r.Resultado == "RECHAZADO"), obs = tot.Count(r => r.Resultado == "ACEPTADO_CON_OBS");
        // Accepted counts are whatever is neither RECHAZADO nor ACEPTADO_CON_OBS. The percentage
        // is total accepted over total received: 150 accepted of 200 received gives 75 %. When
        // nothing was received it shows 100 rather than dividing by zero.
        ResumenRecepciones = tot.Count == 0 ? "No hay inspecciones de recepción en el período."
            : $"{tot.Count} recepciones · {tot.Count - rechazos - obs} aceptadas · {obs} con observaciones · {rechazos} rechazadas · {(tot.Sum(r=>r.Recibida)>0? tot.Sum(r=>r.Aceptada)/tot.Sum(r=>r.Recibida)*100:100):0.#} % de lo recibido aceptado.";
    }

    [RelayCommand]
    private void Nueva()
    {
        // Without the plant or costs permission the modal never opens.
        if (!PuedeRegistrar) { Aviso("Registrar recepciones pide el permiso de la planta o de costos.", true); return; }
        RFecha = DateTime.Today; RProveedor = ""; RProducto = null; RLote = null; RRecibidaTxt = ""; RRechazadaTxt = "0";
        // Setting these properties fires their change handlers; with the received text blank,
        // Previsualizar leaves RResultado empty.
        RCertificado = REmbalaje = RCantidad = REspecificacion = true; RAccion = AccionesCombo[0]; RObs = ""; RError = "";
        Previsualizar(); ModalAbierto = true;
    }

    /// <summary>
    /// Only empty fields are filled from the chosen lot, so anything the user already typed is
    /// kept. The quantity is written with the InvComun.Cl culture, so LeerNumero can read it back.
    /// </summary>
    partial void OnRLoteChanged(ComboItem? value)
    {
        if (value == null) return;
        using var c = Db.Open();
        var l = LotesService.PorId(c, value.Id);
        if (l == null) return;
        if (RProducto == null) RProducto = Productos.FirstOrDefault(p => p.Id == l.ProductoId);
        if (RProveedor.Trim().Length == 0) RProveedor = l.Proveedor;
        if (RRecibidaTxt.Trim().Length == 0) RRecibidaTxt = l.Cantidad.ToString("0.###", InvComun.Cl);
    }

    partial void OnRRecibidaTxtChanged(string value) => Previsualizar();
    partial void OnRRechazadaTxtChanged(string value) => Previsualizar();
    partial void OnRCertificadoChanged(bool value) => Previsualizar();
    partial void OnREmbalajeChanged(bool value) => Previsualizar();
    partial void OnRCantidadChanged(bool value) => Previsualizar();
    partial void OnREspecificacionChanged(bool value) => Previsualizar();

    private void Previsualizar()
    {
        // The preview needs a received quantity that parses and is above zero; otherwise it clears
        // the result line.
        if (!InvComun.LeerNumero(RRecibidaTxt, out var rec) || rec <= 0) { RResultado = ""; return; }
        InvComun.LeerNumero(RRechazadaTxt, out var rej);
        // Any result other than ACEPTADO or RECHAZADO is shown as accepted with observations.
        RResultado = ResultadoDe(rec, rej, RCertificado, REmbalaje, RCantidad, REspecificacion) switch
        {
            "ACEPTADO" => "Resultado: aceptado.",
            "RECHAZADO" => "Resultado: rechazado (si eliges el lote, queda retenido).",
            _ => "Resultado: aceptado con observaciones (escribe qué estaba mal)."
        };
    }

    [RelayCommand]
    private void Guardar()
    {
        // A blank rejected field counts as 0; any further checks are left to Registrar, whose
        // error text is shown in the modal.
        if (!InvComun.LeerNumero(RRecibidaTxt, out var recibida)) { RError = "Indica cuánto se recibió (un número)."; return; }
        double rej = 0; if (RRechazadaTxt.Trim().Length > 0 && !InvComun.LeerNumero(RRechazadaTxt, out rej)) { RError = "Lo rechazado debe ser un número."; return; }
        var (_, error) = ProveedoresCalidadService.Registrar((RFecha ?? DateTime.Today).Date, RProveedor, RProducto?.Id, RLote?.Id, default, recibida, rej,
            RCertificado, REmbalaje, RCantidad, REspecificacion, RAccion?.Valor ?? "", RObs, true);
        if (error != null) { RError = error; return; }
        // The modal closes and everything reloads first, so switching to tab 1 shows the new
        // reception in the list.
        ModalAbierto = false; Cargar(); Pestania = 1; Aviso("Recepción registrada.", false);
    }

    [RelayCommand] private void CerrarModal() => ModalAbierto = false;

    /// <summary>
    /// Deletes by the row's Id and then reloads both the evaluation and the receptions, since the
    /// scores can depend on receptions.
    /// </summary>
    public void Eliminar(RecepcionRow r) { ProveedoresCalidadService.Eliminar(r.R.Id); Cargar(); }
}
