using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// «Costos OT»: para cada repuesto o servicio de un trabajo, el programa trae cuánto se cobró;
/// el técnico anota cuánto costó la pieza y cuánto el flete, y el programa calcula el margen.
///
/// Una fila = una línea de un trabajo + sus columnas editables. Al apretar «Guardar cambios»
/// se guardan las filas con cambios (OrdenTrabajoService.GuardarCostos) y, si algo falla,
/// se muestra el motivo.
/// </summary>
public partial class CostosOtViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;

    [ObservableProperty] private OpcionOt _mostrar;
    [ObservableProperty] private bool _haySucias;
    [ObservableProperty] private bool _confirmAbierto;
    [ObservableProperty] private bool _estadoEsError;

    private (DateTime?, DateTime?, string, OpcionOt) _aplicado;
    private bool _suprimir;
    private readonly DispatcherTimer _esperaTexto;

    public List<OpcionOt> OpcionesMostrar { get; } = new()
    {
        new OpcionOt("pendientes", "Solo las que faltan por costear"),
        new OpcionOt("todas", "Todas (para corregir)"),
    };

    public ObservableCollection<CostoFilaVm> Filas { get; } = new();

    [ObservableProperty] private DateTime? _desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _avisoPendientes = "";
    [ObservableProperty] private string _pie = "";
    [ObservableProperty] private string _contSucias = "";
    [ObservableProperty] private string _textoGuardar = "Guardar cambios";
    [ObservableProperty] private string _estado = "";

    public bool SinFilas => Filas.Count == 0;
    public bool HayPendientes => AvisoPendientes.Length > 0;

    public CostosOtViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        _mostrar = OpcionesMostrar[0];
        _esperaTexto = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(450) };
        _esperaTexto.Tick += (_, _) => { _esperaTexto.Stop(); PedirFiltro(); };
        Cargar();
    }

    partial void OnDesdeChanged(DateTime? value) => PedirFiltro();
    partial void OnHastaChanged(DateTime? value) => PedirFiltro();
    partial void OnMostrarChanged(OpcionOt value) => PedirFiltro();

    partial void OnBuscarChanged(string value)
    {
        // Programmatic changes to Buscar skip the timer; otherwise a restore would schedule a
        // reload 450 ms later.
        if (_suprimir) return;
        // Espero a que se deje de escribir antes de filtrar.
        _esperaTexto.Stop();
        _esperaTexto.Start();
    }

    partial void OnAvisoPendientesChanged(string value) => OnPropertyChanged(nameof(HayPendientes));
    partial void OnObservacionesDetalleChanged(string value) => OnPropertyChanged(nameof(HayObservacionesDetalle));

    /// <summary>Abro con el rango pedido y con la primera opción de «Mostrar». Si hay cambios
    /// sin guardar aquí, no los tiro: la pestaña se queda como está y ahí termina el trámite.</summary>
    public void FijarRango(System.DateTime desde, System.DateTime hasta)
    {
        // With unsaved rows the external range request is ignored entirely, so no edits are lost
        // and no confirmation is shown.
        if (HaySucias) return;
        // _suprimir blocks PedirFiltro while the three filters are set, so the range, the option
        // and the reload happen as one Cargar call instead of three.
        _suprimir = true;
        Desde = desde;
        Hasta = hasta;
        Mostrar = OpcionesMostrar[0];
        _suprimir = false;
        Cargar();
    }

    private void PedirFiltro()
    {
        if (_suprimir) return;
        // Si hay filas con datos sin guardar, NO recargo de entrada: lo pregunto antes.
        if (HaySucias) { ConfirmAbierto = true; return; }
        Cargar();
    }

    [RelayCommand]
    private void ContinuarFiltro()
    {
        ConfirmAbierto = false;
        Cargar();
    }

    [RelayCommand]
    private void CancelarFiltro()
    {
        ConfirmAbierto = false;
        // Restoring _aplicado fires the Changed handlers; _suprimir keeps them from reopening the
        // confirmation or reloading, so the rows and filters return to the last applied state.
        _suprimir = true;
        (Desde, Hasta, Buscar, Mostrar) = _aplicado; // dejo los filtros como estaban y las filas también
        _suprimir = false;
    }

    public bool PuedeRefrescarSolo => !HaySucias && !ConfirmAbierto && !DetalleAbierto;

    public void Refrescar()
    {
        // An automatic refresh never reloads over unsaved edits or while the confirmation is open.
        if (HaySucias || ConfirmAbierto) return;
        Cargar();
    }

    private void Cargar()
    {
        // An empty "from" date falls back to the first day of the current month and an empty "to"
        // date to today, only for this query.
        var desde = Desde ?? new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1);
        var hasta = Hasta ?? System.DateTime.Today;
        // The raw values, nulls included, are stored so that cancelling restores exactly what the
        // user had, not the substituted defaults.
        _aplicado = (Desde, Hasta, Buscar, Mostrar);

        var (lineas, pendientes) = OrdenTrabajoService.LineasCostos(
            desde, hasta, Buscar, Mostrar.Valor == "pendientes");

        Filas.Clear();
        foreach (var l in lineas)
        {
            var f = new CostoFilaVm
            {
                L = l,
                PiezaTxt = l.CostoPieza != 0 ? l.CostoPieza.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "",
                FleteTxt = l.CostoFlete != 0 ? l.CostoFlete.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "",
                SinMateriales = l.CostoOk && l.CostoPieza == 0 && l.CostoFlete == 0,
            };
            // Listo() runs before AlEnsuciar is attached, so setting the initial texts and flags
            // does not count the row as unsaved; attaching the callback first would mark every
            // loaded row dirty.
            f.Listo(); // primero los números, DESPUÉS el «avisar» (no al revés)
            f.AlEnsuciar = ContarSucias;
            Filas.Add(f);
        }
        // Si se eligió un orden con la cabecera, lo mantengo al recargar.
        if (_ordenCol.Length > 0) AplicarOrden();

        AvisoPendientes = pendientes > 0
            ? $"Quedan {pendientes} línea(s) sin revisar en este rango de fechas. Si un trabajo es solo mano de obra " +
              "(una revisión, un formateo), marca «sin materiales»: cuenta como revisado y su margen pasa a ser todo lo cobrado."
            : "";
        // 400 is used as the display cap: at 400 or more rows the footer asks the user to narrow
        // the dates.
        Pie = $"Mostrando {Filas.Count} línea(s)" + (Filas.Count >= 400 ? " (máximo por pantalla: acota las fechas para ver el resto)" : "") + ".";
        OnPropertyChanged(nameof(SinFilas));
        ContarSucias();
    }

    private void ContarSucias()
    {
        var s = Filas.Count(f => f.Sucia);
        HaySucias = s > 0;
        ContSucias = s > 0 ? $"· {s} sin guardar" : "";
    }

    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; }
        = new[] { "ot_ingreso", "ot_items" };

    /// <summary>
    /// Ventana emergente con TODOS los repuestos y servicios del trabajo, con sus costos.
    /// </summary>
    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private string _tituloDetalle = "";
    [ObservableProperty] private string _subtituloDetalle = "";
    [ObservableProperty] private string _observacionesDetalle = "";
    public bool HayObservacionesDetalle => ObservacionesDetalle.Length > 0;
    public ObservableCollection<CostoFilaVm> LineasDetalle { get; } = new();

    public void AlternarDetalle(CostoFilaVm f) => f.Abierto = !f.Abierto;

    public void AbrirDetalle(CostoFilaVm f)
    {
        LineasDetalle.Clear();
        // The detail only sees lines already loaded in Filas, so lines of that job outside the
        // filter are not listed.
        foreach (var x in Filas.Where(x => x.OtId == f.OtId)) LineasDetalle.Add(x);
        if (LineasDetalle.Count == 0) LineasDetalle.Add(f); // de respaldo: siempre está su propia línea
        TituloDetalle = $"Detalle del trabajo · OT {f.OtId}";
        SubtituloDetalle = f.Fecha + " · " + f.Cliente;
        // Una observación vale para todo el trabajo: la tomo de la primera línea que la tenga.
        ObservacionesDetalle = LineasDetalle.Select(x => x.Observaciones).FirstOrDefault(o => o.Length > 0) ?? "";
        Estado = "";
        DetalleAbierto = true;
    }

    [RelayCommand]
    private void CerrarDetalle() { DetalleAbierto = false; LineasDetalle.Clear(); }

    // ---------- orden de la lista (clic en la cabecera) ----------
    // Clic en una columna la ordena por ella.
    private string _ordenCol = "";
    private bool _ordenAsc = true;

    [RelayCommand]
    private void Ordenar(string col)
    {
        // Clicking the same column toggles the direction; a new column always starts ascending.
        _ordenAsc = _ordenCol == col ? !_ordenAsc : true;
        _ordenCol = col;
        AplicarOrden();
    }

    private void AplicarOrden()
    {
        // Descriptions and clients are compared lowercased, so case does not split the order; an
        // unknown column sorts by OtId.
        Func<CostoFilaVm, IComparable> clave = _ordenCol switch
        {
            "ot" => f => f.OtId,
            "fecha" => f => f.L.Fecha,
            "desc" => f => f.Descripcion.ToLowerInvariant(),
            "cliente" => f => f.Cliente.ToLowerInvariant(),
            "cant" => f => f.L.Cantidad,
            "venta" => f => f.L.Subtotal,
            "margen" => f => f.MargenOrden,
            _ => f => f.OtId,
        };
        var ordenado = (_ordenAsc ? Filas.OrderBy(clave) : Filas.OrderByDescending(clave)).ToList();
        Filas.Clear();
        foreach (var f in ordenado) Filas.Add(f);
        // The header texts depend on _ordenCol and _ordenAsc, so all of them are notified to move
        // the arrow.
        foreach (var p in new[] { nameof(HOt), nameof(HFecha), nameof(HDesc), nameof(HCliente),
                                  nameof(HCant), nameof(HVenta), nameof(HMargen) })
            OnPropertyChanged(p);
    }

    private string H(string col, string texto) => _ordenCol == col ? texto + " " + (_ordenAsc ? "▲" : "▼") : texto;
    public string HOt => H("ot", "OT");
    public string HFecha => H("fecha", "Fecha");
    public string HDesc => H("desc", "Repuesto / Servicio");
    public string HCliente => H("cliente", "Cliente");
    public string HCant => H("cant", "Cant.");
    public string HVenta => H("venta", "Se cobró");
    public string HMargen => H("margen", "Margen");

    [RelayCommand]
    private void Guardar()
    {
        var sucias = Filas.Where(f => f.Sucia).ToList();
        if (sucias.Count == 0) return;
        var fallo = OrdenTrabajoService.GuardarCostos(
            sucias.Select(f => (f.L.Id, f.Pieza, f.Flete, f.SinMateriales))).Item1;
        // On failure no row is cleared, so every edit stays dirty and can be saved again.
        if (fallo is not null)
        {
            EstadoEsError = true;
            Estado = "No se guardó: " + fallo;
            return;
        }
        // Rows are marked clean only after the save succeeds; ContarSucias then refreshes the
        // counter and HaySucias.
        foreach (var f in sucias) { f.Sucia = false; f.Guardada = true; }
        Estado = "";
        TextoGuardar = "Guardado";
        // The button shows "Guardado" for 1.6 seconds and then goes back to its normal text.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => TextoGuardar = "Guardar cambios",
            System.TimeSpan.FromMilliseconds(1600));
        ContarSucias();
    }

    [RelayCommand]
    private void VerRentabilidad() => _irA?.Invoke("Rentabilidad Servicio Técnico");
}
