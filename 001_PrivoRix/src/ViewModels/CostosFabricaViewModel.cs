/*
 * Builds a report of the real cost of production orders over a date range: it lists each order,
 * adds up footer totals and margins, and opens a detail view for one order. Changes to the dates
 * or the state filter, the refresh button and outside refreshes all run Buscar, which clears the
 * rows and rebuilds them from FabricaService.CostosPeriodo. Abrir stores the order id in _ordenId,
 * and every detail action uses it. Each add or remove of a time or other cost writes through
 * FabricaService and then reloads the detail with CargarDetalle. Closing the detail runs Buscar
 * again so the list shows those edits.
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
/// Costeo real de órdenes: tiempo cronometrado × operario, materiales consumidos y otros costos, con el valor
/// neto de la orden debajo. Historial por período y detalle de una orden con su línea de tiempo y el agregado por etapa. No descuenta stock: es un
/// informe. Se refresca solo (TablasQueMira) y con el botón.
/// </summary>
public partial class CostosFabricaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private bool _cargando = true; // true durante la construcción, para que fijar las fechas no busque

    /// <summary>Tablas cuyas escrituras refrescan la vista: órdenes, tiempos y otros costos.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "produccion_ordenes", "fabrica_tiempos", "fabrica_otros_costos" };
    /// <summary>No refrescar solo con el detalle de una orden abierto, para no pisar lo que se está cargando.</summary>
    public bool PuedeRefrescarSolo => !DetalleAbierto;
    /// <summary>
    /// Outside refreshes run the same full rebuild as the button.
    /// </summary>
    public void Refrescar() => Buscar();

    /// <summary>
    /// These labels are what the user sees; Buscar turns them into the state value the service
    /// expects.
    /// </summary>
    public List<string> EstadosFiltro { get; } = new() { "(Todas)", "EN PRODUCCIÓN", "TERMINADO" };
    [ObservableProperty] private string _estadoFiltro = "(Todas)";
    [ObservableProperty] private DateTime? _desde, _hasta;

    public ObservableCollection<CostoOrdenRow> Filas { get; } = new();
    [ObservableProperty] private string _mensaje = "", _totalCostoTxt = "", _totalManoObraTxt = "", _totalValorTxt = "", _totalGananciaTxt = "", _margenTxt = "", _comparacionTxt = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // ── Detalle de una orden ──
    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private string _detalleTitulo = "", _detalleResumen = "", _detalleError = "";
    public ObservableCollection<EtapaCostoRow> DetalleEtapas { get; } = new();
    public ObservableCollection<TiempoRow> DetalleTiempos { get; } = new();
    public ObservableCollection<OtroCostoRow> DetalleOtros { get; } = new();
    public ObservableCollection<EventoOrdenRow> DetalleHistorial { get; } = new();
    public List<ComboItem> EtapasCombo { get; private set; } = new();
    public List<ComboItem> OperariosCombo { get; private set; } = new();
    [ObservableProperty] private ComboItem? _nuevoTiempoEtapa;
    [ObservableProperty] private ComboItem? _nuevoTiempoOperario;
    [ObservableProperty] private string _nuevoTiempoMinutos = "";
    [ObservableProperty] private string _nuevoConcepto = "", _nuevoMonto = "";
    /// <summary>
    /// Set only by Abrir; every detail command and reload works on this order.
    /// </summary>
    private long _ordenId;

    public CostosFabricaViewModel()
    {
        var hoy = DateTime.Today;
        // Setting both dates raises their change handlers, but _cargando is still true, so no
        // search runs until the single explicit call below.
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        _cargando = false;
        Buscar();
    }

    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Buscar(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Buscar(); }
    partial void OnEstadoFiltroChanged(string value) { if (!_cargando) Buscar(); }

    [RelayCommand]
    private void Buscar()
    {
        Filas.Clear();
        try
        {
            // "EN PRODUCCIÓN" is sent as PENDIENTE; "(Todas)" and any other label fall to the
            // empty-string arm.
            var estado = EstadoFiltro switch { "EN PRODUCCIÓN" => "PENDIENTE", "TERMINADO" => "TERMINADO", _ => "" };
            // If a date is cleared (null), today's date is used for that end of the range.
            var lista = FabricaService.CostosPeriodo(Desde ?? DateTime.Today, Hasta ?? DateTime.Today, estado);
            foreach (var c in lista) Filas.Add(new CostoOrdenRow { C = c });
            Mensaje = lista.Count == 0 ? "No hay órdenes en el período." : "";
            // El pie cuenta solo lo que TIENE valor: las órdenes para stock no entran en ingreso ni ganancia (costo de stock, una línea aparte).
            var costoConValor = lista.Where(c => c.Valor > 0).ToList();
            var costo = costoConValor.Sum(c => c.Total);
            var materiales = costoConValor.Sum(c => c.Materiales);
            // The valor total sums every order, but the cost in the footer sums only orders with a
            // positive value; the labour total and its duration include all orders.
            var valor = lista.Sum(c => c.Valor); TotalCostoTxt = $"${InvComun.N0(lista.Where(c => c.Valor > 0).Sum(c => c.Total))}"; TotalManoObraTxt = $"${InvComun.N0(lista.Sum(c => c.ManoObra))} en {FabricaService.Duracion(lista.Sum(c => c.Minutos))}"; TotalValorTxt = $"${InvComun.N0(valor)}";
            TotalGananciaTxt = $"${InvComun.N0(valor - costo)}";
            // Cómo se compara el margen real con el de la receta sola (solo si hay valor con qué medir; evita un 100 % fantasma si
            // se cierran órdenes a valor cero).
            var margenTotal = valor > 0 ? (valor - costo) / valor * 100 : (double?)null;
            MargenTxt = margenTotal.HasValue ? $"{margenTotal.Value.ToString("0.0", InvComun.Cl)} %" : "—";
            // Orders whose value is zero or negative count here as stock orders. Their cost is the
            // total of all orders minus the footer cost.
            var incluidasStock = lista.Count - costoConValor.Count;
            // Example: valor 1000, materiales 400, costo 700 gives a recipe margin of 60.0 %, and
            // labour plus other costs take 30.0 points.
            ComparacionTxt = (valor > 0
                ? $"Según la receta sola el margen sería {((valor - materiales) / valor * 100).ToString("0.0", InvComun.Cl)} %: la mano de obra y los otros costos se llevan {((costo - materiales) / valor * 100).ToString("0.0", InvComun.Cl)} puntos."
                : "")
                  + (incluidasStock > 0 ? $" {incluidasStock} orden(es) para stock sin precio de venta (costo ${InvComun.N0(lista.Sum(c => c.Total) - costo)}) no entran en el costo ni en la ganancia: su costo va en el producto que las usa." : "");
        }
        catch (Exception ex) { Mensaje = "Error al calcular: " + ex.Message; }
    }

    [RelayCommand]
    private void Exportar()
    {
        // Exports the rows currently in Filas, so the active filter applies. The 13 headers and
        // the 13 widths line up by position. Margins are rounded to one decimal, and a missing
        // margin stays null.
        var (okE, msg) = InvComun.Exportar("costo_real_ordenes", "Costo real",
            ["N°", "Fecha", "Cliente", "Estado", "Materiales", "Mano de obra", "Otros", "Costo real", "Valor neto", "Ganancia", "Margen %", "Margen receta %", "Minutos"],
            Filas.Select(f => (IReadOnlyList<object?>)[f.Numero, f.Fecha, f.Cliente, f.Estado, f.C.Materiales, f.C.ManoObra, f.C.Otros, f.C.Total, f.C.Valor, f.C.Ganancia,
                f.C.Margen is { } m ? Math.Round(m, 1) : null, f.C.MargenReceta is { } r ? Math.Round(r, 1) : null, Math.Round(f.C.Minutos)]),
            [8, 12, 30, 14, 13, 13, 12, 13, 13, 13, 10, 12, 10]);
        // The result message goes to the status line; a failed export also marks it as an error.
        Estado = msg; EstadoEsError = !okE;
    }

    // ── Detalle ──
    public void Abrir(CostoOrdenRow fila)
    {
        _ordenId = fila.C.OrdenId;
        // The lists are rebuilt on each open. They are plain properties, so the next line raises
        // the change notices by hand.
        EtapasCombo = FabricaService.Etapas(true).Select(e => new ComboItem(e.Id, e.Nombre)).ToList();
        OperariosCombo = FabricaService.Operarios(true).Select(o => new ComboItem(o.Id, o.Nombre)).ToList();
        OnPropertyChanged(nameof(EtapasCombo)); OnPropertyChanged(nameof(OperariosCombo));
        // The first stage and first operator are preselected; with an empty list the selection is
        // null, and adding then sends id 0.
        NuevoTiempoEtapa = EtapasCombo.FirstOrDefault();
        NuevoTiempoOperario = OperariosCombo.FirstOrDefault();
        NuevoTiempoMinutos = ""; NuevoConcepto = ""; NuevoMonto = "";
        CargarDetalle();
        DetalleError = "";
        DetalleAbierto = true;
    }

    private void CargarDetalle()
    {
        var c = FabricaService.Costo(_ordenId);
        // If the service finds no cost for the order, the detail keeps whatever it showed before.
        if (c == null) return;
        DetalleTitulo = $"Orden N° {c.Numero} · {c.Cliente}";
        DetalleResumen = $"Materiales ${InvComun.N0(c.Materiales)} + mano de obra ${InvComun.N0(c.ManoObra)} + otros ${InvComun.N0(c.Otros)} = costo real ${InvComun.N0(c.Total)} · valor neto ${InvComun.N0(c.Valor)} · ganancia ${InvComun.N0(c.Ganancia)}{(c.Margen is {} m ? $" ({m.ToString("0.0", InvComun.Cl)} %)" : "")}";
        var (diseñado, cronometrado) = RendimientoService.DeOrden(_ordenId); // para comparar el tiempo estándar contra el registrado
        // Efficiency is standard time divided by recorded time: 60 standard minutes against 80
        // recorded gives 75. It is shown only when both are positive.
        if (diseñado > 0 && cronometrado > 0) DetalleResumen += $"\nTiempo estándar {FabricaService.Duracion(diseñado)} contra {FabricaService.Duracion(cronometrado)} registrados (etapas terminadas): eficiencia {ColorEficiencia.Txt(diseñado / cronometrado * 100)}";
        DetalleEtapas.Clear(); foreach (var e in c.Etapas) DetalleEtapas.Add(new EtapaCostoRow { E = e });
        DetalleTiempos.Clear(); foreach (var t in c.Tiempos) DetalleTiempos.Add(new TiempoRow { T = t });
        DetalleOtros.Clear(); foreach (var o in c.OtrosCostos) DetalleOtros.Add(new OtroCostoRow { O = o });
        DetalleHistorial.Clear(); foreach (var h in EventoOrdenRow.De(_ordenId)) DetalleHistorial.Add(h); // quién/cuándo
    }

    [RelayCommand]
    private void CerrarDetalle() { DetalleAbierto = false; Buscar(); }

    [RelayCommand]
    private void AgregarTiempo()
    {
        // Bad input leaves the typed text in place and shows a hint. The service returns an error
        // text, or null on success.
        if (!InvComun.LeerNumero(NuevoTiempoMinutos, out var minutos)) { DetalleError = "Escribe los minutos (ej.: 90)."; return; }
        var e = FabricaService.AgregarTiempo(_ordenId, NuevoTiempoEtapa?.Id ?? 0, NuevoTiempoOperario?.Id ?? 0, minutos, DateTime.Now);
        if (e != null) { DetalleError = e; return; }
        NuevoTiempoMinutos = ""; DetalleError = ""; CargarDetalle();
    }

    /// <summary>
    /// Removes the time right away and reloads the detail; the list totals update when the detail
    /// is closed.
    /// </summary>
    public void QuitarTiempo(TiempoRow t) { FabricaService.QuitarTiempo(t.T.Id); CargarDetalle(); }

    [RelayCommand]
    private void AgregarOtro()
    {
        // The amount is entered as a net figure; the concept text is passed to the service as
        // typed.
        if (!InvComun.LeerNumero(NuevoMonto, out var monto)) { DetalleError = "Escribe el monto (neto)."; return; }
        var e = FabricaService.AgregarOtroCosto(_ordenId, NuevoConcepto, monto);
        if (e != null) { DetalleError = e; return; }
        NuevoConcepto = ""; NuevoMonto = ""; DetalleError = ""; CargarDetalle();
    }

    /// <summary>
    /// Same flow as QuitarTiempo, for an other-cost line.
    /// </summary>
    public void QuitarOtro(OtroCostoRow o) { FabricaService.QuitarOtroCosto(o.O.Id); CargarDetalle(); }
}
