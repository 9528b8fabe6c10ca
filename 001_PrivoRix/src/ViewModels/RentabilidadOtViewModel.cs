using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Rentabilidad por servicio en las órdenes de trabajo: cuánto se le está cobrando al cliente
/// contra cuánto cuesta el repuesto que se le puso.
///   - No edita nada. El costo se carga en «Costos de OT»; acá sólo se lee, se ordena y se cruza.
///   - Las líneas con el costo sin revisar cuentan como si el repuesto hubiera sido gratis:
///     el margen sale inflado. Por eso el aviso de al lado.
/// </summary>
public partial class RentabilidadOtViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;

    /// <summary>
    /// Abre la revisión de costos con estas fechas. Lo pasa quien crea la pantalla:
    /// acá no se conoce ninguna otra pantalla, a propósito.
    /// </summary>
    private readonly Action<DateTime, DateTime>? _revisarCostos;
    /// <summary>
    /// Automatic refresh is held back while a detail is open. Refrescar replaces _lineas, and the
    /// open panel was built from the old list.
    /// </summary>
    public bool PuedeRefrescarSolo
        => !DetalleAbierto;
    /// <summary>
    /// These are the tables whose changes should trigger a refresh of this screen.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ot_ingreso", "ot_items" };

    /// <summary>
    /// Alterna entre la vista general y la detallada.
    /// </summary>
    public bool VistaGeneral
    {
        // The view is a single flag, VistaDetallado; this property only mirrors it for a second
        // toggle.
        get => !VistaDetallado;
        set
        {
            // Only setting it to true acts. Going to the detailed view is done through
            // VistaDetallado.
            if (value)
            {
                VistaDetallado = false;
            }
        }
    }

    public List<OpcionOt> Estados { get; } = new()
    {
        new OpcionOt("TODAS", "Todas (menos anuladas)"),
        new OpcionOt("PENDIENTE", "Pendiente"),
        new OpcionOt("TERMINADA", "Terminada"),
        new OpcionOt("GARANTIA", "Garantia"),
    };

    public ObservableCollection<RentGrupoVm> Grupos { get; } = new();
    public ObservableCollection<RentLineaVm> Lineas { get; } = new();
    private List<OtCostoLinea> _lineas = new();
    private List<OtRentGrupo> _grupos = new();

    /// <summary>True cuando no hay líneas que mostrar.</summary>
    public bool SinDatos => _lineas.Count == 0;
    /// <summary>
    /// When there is nothing to show, both views are hidden and only the empty state remains.
    /// </summary>
    public bool VerGeneral => !SinDatos && !VistaDetallado;
    public bool VerDetallado => !SinDatos && VistaDetallado;

    [ObservableProperty] private DateTime? _desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private OpcionOt _estado;
    [ObservableProperty] private string _aviso = "";
    [ObservableProperty] private bool _soloCosteadas;
    [ObservableProperty] private bool _vistaDetallado;
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private bool _mensajeEsError;

    // Foto de arriba: lo de abajo, en pesos y en porcentaje.
    [ObservableProperty] private string _kVenta = "$0";
    [ObservableProperty] private string _kLineas = "0 línea(s)";
    [ObservableProperty] private string _kCosto = "$0";
    [ObservableProperty] private string _kSinRevisar = "0 sin revisar";
    [ObservableProperty] private string _kMargen = "$0";
    [ObservableProperty] private string _kPct = "—";
    [ObservableProperty] private IBrush _kColor = Paleta.Verde;
    [ObservableProperty] private string _tCant = "0";
    public bool HayAviso => Aviso.Length > 0;

    // Orden por encabezado. Sin columna elegida, queda el orden en que vienen las líneas.
    private string _ordenCol = "";
    private bool _ordenAsc = true;
    public RentabilidadOtViewModel(Action<string>? irA = null, Action<DateTime, DateTime>? revisarCostos = null)
    {
        _irA = irA;
        _revisarCostos = revisarCostos;
        // The field is set directly so that the generated change handler does not run a second
        // refresh before the one below.
        _estado = Estados[0];
        Refrescar();
    }

    /// <summary>
    /// An emptied date picker falls back to the first of the current month, and Hasta to today.
    /// Queries, the export file name and the cost review all use these effective dates, never null.
    /// </summary>
    private DateTime DesdeEf => Desde ?? new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime HastaEf => Hasta ?? DateTime.Today;

    partial void OnDesdeChanged(DateTime? value) => Refrescar();
    partial void OnHastaChanged(DateTime? value) => Refrescar();
    partial void OnEstadoChanged(OpcionOt value) => Refrescar();
    partial void OnSoloCosteadasChanged(bool value) => Refrescar();

    partial void OnVistaDetalladoChanged(bool value)
    {
        // Switching view drops the chosen column: the two views sort on different key sets, and a
        // key such as "fecha" has no meaning for groups.
        _ordenCol = "";
        OnPropertyChanged(nameof(VistaGeneral));
        Pintar();
    }

    partial void OnAvisoChanged(string value) => OnPropertyChanged(nameof(HayAviso));

    public void Refrescar()
    {
        // A null state is read as "TODAS", the same default the constructor sets.
        _lineas = OrdenTrabajoService.LineasRentabilidad(DesdeEf, HastaEf, Estado?.Valor ?? "TODAS", SoloCosteadas);
        _grupos = OrdenTrabajoService.Agrupar(_lineas);

        // The margin is sale minus cost over every loaded line. Unchecked lines add no cost, so
        // e.g. 100000 sold with 60000 costed and one unchecked part still reads 40000.
        double venta = _lineas.Sum(l => l.Subtotal), costo = _lineas.Sum(l => l.Costo), margen = venta - costo;
        int sinRev = _lineas.Count(l => l.SinRevisar);

        KVenta = "$" + InvComun.N0(venta);
        KLineas = $"{_lineas.Count} línea(s)";
        KCosto = "$" + InvComun.N0(costo);
        KSinRevisar = $"{sinRev} sin revisar";
        KMargen = "$" + InvComun.N0(margen);
        KPct = OrdenTrabajoService.Pct(margen, venta);
        // A loss turns the figure red; a margin of exactly zero stays green.
        KColor = margen < 0 ? Paleta.Rojo : Paleta.Verde;
        TCant = _lineas.Sum(l => l.Cantidad).ToString("#,##0.##", InvComun.Cl);

        // El aviso que más importa: sin costo cargado el margen sale inflado, y no es
        // pérdida: el repuesto no se cargó.
        Aviso = sinRev > 0 && !SoloCosteadas
            ? $"{sinRev} de {_lineas.Count} línea(s) todavía no se revisan y se están contando como si el repuesto "
              + "hubiera sido gratis: el margen de abajo está inflado."
            : "";

        Pintar();
    }

    private void Pintar()
    {
        // Both collections are emptied so that the hidden view does not keep stale rows.
        Grupos.Clear(); Lineas.Clear();

        if (VistaDetallado)
        {
            IEnumerable<RentLineaVm> lin = _lineas.Select(x => new RentLineaVm { L = x });
            // With no column chosen, rows keep the order the service returned.
            if (_ordenCol.Length > 0) lin = Ordenadas(lin);
            foreach (var x in lin) Lineas.Add(x);
        }
        else
        {
            IEnumerable<RentGrupoVm> gr = _grupos.Select(x => new RentGrupoVm { G = x });
            if (_ordenCol.Length > 0) gr = Ordenados(gr);
            foreach (var x in gr) Grupos.Add(x);
        }

        // The header texts carry the sort arrow and change with the view, so they are raised again
        // on every repaint, together with the visibility flags.
        foreach (var p in new[] { nameof(SinDatos), nameof(VerGeneral), nameof(VerDetallado),
                                   nameof(HServ), nameof(HCant), nameof(HVenta), nameof(HCosto),
                                   nameof(HMargen), nameof(HPct), nameof(HFecha), nameof(HOt), nameof(HCliente) })
            OnPropertyChanged(p);
    }

    private IEnumerable<RentLineaVm> Ordenadas(IEnumerable<RentLineaVm> l)
    {
        // Any unknown column sorts by OT number. Text keys are lowered so that case does not split
        // equal names.
        Func<RentLineaVm, IComparable> k = _ordenCol switch
        {
            "fecha" => x => x.L.Fecha,
            "ot" => x => x.OtId,
            "serv" => x => x.Servicio.ToLowerInvariant(),
            "cliente" => x => x.Cliente.ToLowerInvariant(),
            "cant" => x => x.L.Cantidad,
            "venta" => x => x.L.Subtotal,
            "costo" => x => x.L.Costo,
            "margen" => x => x.MargenOrden,
            "pct" => x => x.PctOrden,
            _ => x => x.OtId,
        };
        return _ordenAsc ? l.OrderBy(k) : l.OrderByDescending(k);
    }

    private IEnumerable<RentGrupoVm> Ordenados(IEnumerable<RentGrupoVm> g)
    {
        // Groups with no column chosen, or with a column they lack (fecha, ot, cliente), fall back
        // to margin order. Only the direction still follows _ordenAsc.
        Func<RentGrupoVm, IComparable> k = _ordenCol switch
        {
            "serv" => x => x.Servicio.ToLowerInvariant(),
            "cant" => x => x.G.Cantidad,
            "venta" => x => x.G.Venta,
            "costo" => x => x.G.Costo,
            "pct" => x => x.PctNum,
            _ => x => x.G.Margen,
        };
        return _ordenAsc ? g.OrderBy(k) : g.OrderByDescending(k);
    }

    [RelayCommand]
    private void Ordenar(string col)
    {
        // Clicking the same header again flips the direction. A new column always starts
        // ascending, e.g. Venta ▲, then Venta ▼, then Costo ▲.
        _ordenAsc = _ordenCol == col ? !_ordenAsc : true;
        _ordenCol = col;
        Pintar();
    }

    /// <summary>
    /// Only the active column gets an arrow: ▲ ascending, ▼ descending.
    /// </summary>
    private string H(string col, string texto) => _ordenCol == col ? texto + " " + (_ordenAsc ? "▲" : "▼") : texto;
    public string HServ => H("serv", "Servicio");
    public string HCant => H("cant", VistaDetallado ? "Cant." : "Cantidad");
    public string HVenta => H("venta", "Se cobró");
    public string HCosto => H("costo", "Costo");
    public string HMargen => H("margen", "Margen");
    public string HPct => H("pct", VistaDetallado ? "%" : "Rentabilidad");
    public string HFecha => H("fecha", "Fecha");
    public string HOt => H("ot", "OT");
    public string HCliente => H("cliente", "Cliente");
    /// <summary>Plegar o desplegar la OT de una línea en la vista detallada.</summary>
    public void AlternarDetalle(RentLineaVm l) => l.Abierto = !l.Abierto;

    public bool HayObservacionesDetalle => ObservacionesDetalle.Length > 0;
    public bool HayDetalleAviso => DetalleAviso.Length > 0;

    // Cuerpo de la OT que se está mirando: observaciones, totales y sus líneas.
    // Se arma una sola vez al abrir, con lo que ya está en pantalla: no golpea la base de nuevo.
    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private string _tituloDetalle = "";
    [ObservableProperty] private string _subtituloDetalle = "";
    [ObservableProperty] private string _observacionesDetalle = "";
    [ObservableProperty] private string _detalleVenta = "";
    [ObservableProperty] private string _detalleCosto = "";
    [ObservableProperty] private string _detalleMargen = "";
    [ObservableProperty] private string _detallePct = "";
    [ObservableProperty] private IBrush _detalleColor = Paleta.Verde;
    [ObservableProperty] private string _detalleAviso = "";
    public ObservableCollection<RentLineaVm> LineasDetalle { get; } = new();

    partial void OnObservacionesDetalleChanged(string value) => OnPropertyChanged(nameof(HayObservacionesDetalle));
    partial void OnDetalleAvisoChanged(string value) => OnPropertyChanged(nameof(HayDetalleAviso));

    /// <summary>
    /// Abre el detalle de una OT. Recibe la línea que el cajero marcó, pero muestra TODAS las
    /// de esa OT: el número que vale es el de la OT y el margen no se entiende si se corta por
    /// el medio. Se filtra de lo ya cargado, sin volver a consultar.
    /// </summary>
    public void AbrirDetalle(RentLineaVm l)
    {
        LineasDetalle.Clear();
        foreach (var x in _lineas.Where(x => x.OtId == l.OtId)) LineasDetalle.Add(new RentLineaVm { L = x });
        // If the marked line's OT is not in the loaded list, for example after a refresh changed
        // the range, the detail still shows that single line rather than an empty panel.
        if (LineasDetalle.Count == 0) LineasDetalle.Add(new RentLineaVm { L = l.L });

        TituloDetalle = $"Detalle del trabajo · OT {l.OtId}";
        SubtituloDetalle = l.Fecha + " · " + l.Cliente;
        // Observations come from the first line of the OT that has any; the rest are assumed to
        // repeat it or to be empty.
        ObservacionesDetalle = LineasDetalle.Select(x => x.Observaciones).FirstOrDefault(o => o.Length > 0) ?? "";

        // FOOTER · Totales de la OT abierta, sumando sólo sus líneas: no se llama a _lineas,
        // que contiene TODAS las OT del rango y sería un total equivocado.
        double venta = LineasDetalle.Sum(x => x.L.Subtotal), costos = LineasDetalle.Sum(x => x.L.Costo), margen = venta - costos;
        DetalleVenta = "$" + InvComun.N0(venta);
        DetalleCosto = "$" + InvComun.N0(costos);
        DetalleMargen = "$" + InvComun.N0(margen);
        DetallePct = OrdenTrabajoService.Pct(margen, venta);
        DetalleColor = margen < 0 ? Paleta.Rojo : Paleta.Verde;

        // This warning is shown even when SoloCosteadas is on, unlike the screen-level Aviso,
        // because it only looks at this OT's own lines.
        int sinRev = LineasDetalle.Count(x => x.SinRevisar);
        DetalleAviso = sinRev > 0
            ? $"{sinRev} línea(s) de esta OT sin revisar: el margen está inflado. Cárgalas en «Costos de OT»."
            : "";

        DetalleAbierto = true;
    }

    /// <summary>
    /// The lines are cleared on close so that a later open never shows those of a previous OT.
    /// </summary>
    [RelayCommand] private void CerrarDetalle() { DetalleAbierto = false; LineasDetalle.Clear(); }

    /// <summary>
    /// Cargar los costos faltantes: cierra el detalle y abre la revisión de costos
    /// con el mismo rango de fechas.
    /// </summary>
    [RelayCommand]
    private void CargarCostosDetalle()
    {
        // The detail is closed first, so the screen is not left holding a panel built from data
        // that the cost review is about to change.
        DetalleAbierto = false;
        RevisarAqui();
    }

    /// <summary>
    /// Salto a «Costos de OT», que es donde se cargan.
    /// </summary>
    [RelayCommand] private void CargarCostos() => _irA?.Invoke("Costos de OT");

    /// <summary>
    /// Abre la revisión de costos con el mismo rango de fechas; si nadie la pasó,
    /// salta a «Costos de OT».
    /// </summary>
    [RelayCommand]
    private void RevisarAqui()
    {
        // The dated review takes priority; the plain jump to «Costos de OT» is used only when no
        // review action was given.
        if (_revisarCostos is not null) { _revisarCostos(DesdeEf, HastaEf); return; }
        _irA?.Invoke("Costos de OT");
    }

    [RelayCommand]
    private void Exportar()
    {

        double venta = _lineas.Sum(l => l.Subtotal), costo = _lineas.Sum(l => l.Costo), margen = venta - costo;
        // The file name carries the effective range, e.g. rentabilidad_ot_2024-03-01_2024-03-15.
        string baseNombre = $"rentabilidad_ot_{DesdeEf:yyyy-MM-dd}_{HastaEf:yyyy-MM-dd}";

        // The TOTAL row is built from every loaded line, so both views export the same grand
        // total no matter which rows they list. Counts are cast to double to match the numeric
        // cells next to them.
        var total = new List<object> { "TOTAL", _lineas.Sum(l => l.Cantidad), (double)_lineas.Count,
                                       Math.Round(venta), Math.Round(costo), Math.Round(margen),
                                       OrdenTrabajoService.Pct(margen, venta),
                                       (double)_lineas.Count(l => l.SinRevisar) };
        (bool ok, string msg) r;

        if (VistaDetallado)
        {
            var filas = _lineas.Select(l => (IReadOnlyList<object>)new List<object>
            {
                InvComun.Fecha(l.Fecha), (double)l.OtId, l.Cliente, l.Descripcion, l.Codigo, l.Cantidad,
                Math.Round(l.Subtotal), Math.Round(l.Costo), Math.Round(l.Margen),
                OrdenTrabajoService.Pct(l.Margen, l.Subtotal), l.SinRevisar ? "NO" : "SI"
            }).ToList();
            // The TOTAL row is only added when there are rows, so an empty range exports just the
            // headers.
            if (filas.Count > 0) filas.Add(new List<object> { "TOTAL", "", "", "", "", _lineas.Sum(l => l.Cantidad),
                                                              Math.Round(venta), Math.Round(costo), Math.Round(margen),
                                                              OrdenTrabajoService.Pct(margen, venta), "" });

            r = InvComun.Exportar(baseNombre, "Rentabilidad OT",
                new[] { "Fecha", "OT", "Cliente", "Servicio", "Código", "Cantidad",
                        "Se cobró", "Costo", "Margen", "Margen %", "Costo cargado" }, filas);
        }
        else
        {
            var filas = _grupos.Select(g => (IReadOnlyList<object>)new List<object>
            {
                g.Servicio, g.Cantidad, (double)g.Lineas, Math.Round(g.Venta), Math.Round(g.Costo), Math.Round(g.Margen),
                OrdenTrabajoService.Pct(g.Margen, g.Venta), (double)g.SinCosto
            }).ToList();
            if (filas.Count > 0) filas.Add(total);   // TOTAL GENERAL

            r = InvComun.Exportar(baseNombre, "Rentabilidad OT",
                new[] { "Servicio", "Cantidad", "Líneas", "Se cobró", "Costo", "Margen", "Margen %", "Líneas sin costo" }, filas);
        }
        // The result text is shown either way; only the flag decides whether it reads as an error.
        MensajeEsError = !r.ok;
        Mensaje = r.msg;
    }
}
