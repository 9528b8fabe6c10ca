/*
 * Drives the warehouse page: it loads, for the current branch (Session.SucursalId), each product's
 * stock by location, the list of locations, and, when the production module is active, the
 * production pickup list for a chosen day. Cargar refreshes all three, while changes to the search
 * text or filter reload only products and a date change reloads only the pickup list. The move and
 * location-generation dialogs keep their state in observable fields. BodegaService calls return an
 * error string or null for success; on success the page reloads and reports through Aviso.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Bodega en dos partes: las ubicaciones del local (vendedor, cocina, frío…
// las lista producción) y dónde está cada producto — el físico, lo ubicado
// y lo que salió de ahí sin que nadie tachara. Ubicando se acaba el
// faltante que antes desaparecía sin nombre.
public partial class BodegaViewModel : ViewModelBase
{
    // El módulo de producción es opcional (Plantilla). Sin él la página muestra
    // solo el inventario: el retiro de producción, los formatos y la clavería
    // por producto solo tienen sentido cuando alguien cocina/embala.
    public bool ConProduccion { get; } = Session.ModuloActivo("produccion");

    [ObservableProperty] private int _pestania;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private bool _soloPendientes;

    public ObservableCollection<ProductoBodegaRow> Productos { get; } = new();
    public ObservableCollection<UbicacionRow> Ubicaciones { get; } = new();
    public ObservableCollection<RetiroRow> Retiro { get; } = new();
    [ObservableProperty] private DateTime? _diaRetiro = DateTime.Today;
    // KPIs de la bodega (los de arriba): se recalculan en cada Cargar.
    [ObservableProperty] private string _kpiUbicaciones = "0";
    [ObservableProperty] private string _kpiUbicado = "—";     // % del stock que está en alguna ubicación
    [ObservableProperty] private string _kpiSinUbicar = "0";   // productos con cantidad sin ubicar
    [ObservableProperty] private string _kpiDeMas = "0";       // productos ubicados por encima de lo físico
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public BodegaViewModel()
    {
        // ConProduccion is a field initializer, so it is already set when this first load reaches
        // CargarRetiro.
        Cargar();
    }

    /// <summary>
    /// Sets the status text and its error flag together so the view never shows a message with the
    /// previous message's colour.
    /// </summary>
    void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    [RelayCommand]
    private void Cargar()
    {
        CargarProductos();

        Ubicaciones.Clear();
        foreach (var u in BodegaService.Ubicaciones(Session.SucursalId, soloActivas: false))
            Ubicaciones.Add(new() { U = u });
        // The list includes inactive locations (soloActivas: false), but the KPI counts only the
        // active ones.
        KpiUbicaciones = Ubicaciones.Count(u => u.U.Activo).ToString();

        CargarRetiro();
    }

    private void CargarProductos()
    {
        var todos = BodegaService.Productos(Session.SucursalId, Buscar);
        Productos.Clear();
        // With SoloPendientes on, only rows with something unplaced or placed in excess are kept;
        // display stops at 1500 rows, but the KPIs below use the full list.
        foreach (var p in todos
                 .Where(p => !SoloPendientes || p.SinUbicar > 0 || p.DeMas > 0).Take(1500))
            Productos.Add(new() { P = p });

        // Negative physical stock counts as zero so it cannot shrink the total.
        var fisico = todos.Sum(p => Math.Max(0, p.Fisico));
        // Each product adds at most its physical stock, so excess placement does not inflate the
        // ratio: physical 10 and 5 with 12 and 0 placed gives (10+0)/15 = 67 %. With no physical
        // stock it shows "—", and the result is capped at 100.
        KpiUbicado = !(fisico > 0) ? "—"
            : $"{Math.Min(100.0, todos.Sum(p => Math.Min(p.Ubicado, Math.Max(0, p.Fisico))) / fisico * 100):0} %";
        KpiSinUbicar = todos.Count(p => p.SinUbicar > 0).ToString();
        KpiDeMas = todos.Count(p => p.DeMas > 0).ToString();
    }

    private void CargarRetiro()
    {
        Retiro.Clear();
        // Cleared before the check, so without production the list stays empty.
        if (!ConProduccion) return;
        // A cleared date falls back to today, and .Date drops any time part before the query.
        foreach (var l in BodegaService.ListaRetiro(Session.SucursalId, (DiaRetiro ?? DateTime.Today).Date))
            Retiro.Add(new() { L = l });
    }

    /// <summary>
    /// Toolkit-generated change hooks: each reloads only the part that depends on the changed
    /// value.
    /// </summary>
    partial void OnBuscarChanged(string value) => CargarProductos();
    partial void OnSoloPendientesChanged(bool value) => CargarProductos();
    partial void OnDiaRetiroChanged(DateTime? value) => CargarRetiro();

    // ── Productos ────────────────────────────────────────────────
    [RelayCommand]
    private void ConciliarTodo()
    {
        int n = BodegaService.ConciliarTodo(Session.SucursalId);
        CargarProductos();
        // The service's return value is the number of products it adjusted, so zero gets its own
        // message.
        Aviso(n == 0 ? "Todo cuadra: no había nada ubicado de más."
            : $"Se descontó de sus ubicaciones lo que ya salió de {n} producto(s).", false);
    }

    public void Conciliar(ProductoBodegaRow r)
    {
        var d = BodegaService.Conciliar(Session.SucursalId, r.P.ProductoId);
        CargarProductos();
        Aviso($"{r.Nombre}: se descontaron {d.ToString("#,##0.###", InvComun.Cl)} de sus ubicaciones.", false);
    }

    // Retira de sus ubicaciones lo que producción necesita para una línea.
    public void RetirarLinea(RetiroRow r)
    {
        // Withdraws each (location, quantity) pair in order and stops at the first error without
        // reloading, so withdrawals made before it remain.
        foreach (var (u, cantidad) in r.L.Desde)
        {
            var err = BodegaService.Retirar(r.L.ProductoId, u.UbicacionId, cantidad);
            if (err != null) { Aviso(err, true); return; }
        }
        Cargar();
        Aviso($"{r.Nombre}: retirado de {string.Join(", ", r.L.Desde.Select(d => d.Donde.Codigo))}.", false);
    }

    // ── Mover / ubicar ───────────────────────────────────────────
    [ObservableProperty] private bool _movAbierto;
    [ObservableProperty] private ProductoBodegaRow? _movProducto;
    public ObservableCollection<ComboItem> Origenes { get; } = new();
    public ObservableCollection<ComboItem> Destinos { get; } = new();
    [ObservableProperty] private ComboItem? _origen;
    [ObservableProperty] private ComboItem? _destino;
    [ObservableProperty] private string _movCantidadTxt = "";
    [ObservableProperty] private string _movError = "";

    public void AbrirMovimiento(ProductoBodegaRow r)
    {
        MovProducto = r;
        Origenes.Clear();
        // Id 0 stands for the unplaced quantity and is offered only when there is some.
        if (r.P.SinUbicar > 0)
            Origenes.Add(new ComboItem(0, $"Sin ubicar ({r.P.SinUbicar.ToString("#,##0.###", InvComun.Cl)})"));
        foreach (var u in r.P.Ubicaciones)
            Origenes.Add(new ComboItem(u.UbicacionId, $"{u.Codigo} ({u.Cantidad.ToString("#,##0.###", InvComun.Cl)})"));
        Destinos.Clear();
        foreach (var u in BodegaService.Ubicaciones(Session.SucursalId, soloActivas: true))
            Destinos.Add(new ComboItem(u.Id, u.Codigo + (u.Productos == 0 ? " (vacía)" : "")));
        Origen = Origenes.FirstOrDefault();
        // Default destination: an active location that already holds this product and is not the
        // origin, else the first empty one (found by the " (vacía)" suffix added above), else the
        // first.
        Destino = Destinos.FirstOrDefault(d =>
                      r.P.Ubicaciones.Any(u => u.UbicacionId == d.Id) && d.Id != Origen?.Id)
                  ?? Destinos.FirstOrDefault(d => d.Nombre.EndsWith("(vacía)")) ?? Destinos.FirstOrDefault();
        // When the origin is the unplaced quantity, the amount is prefilled with all of it; for a
        // location it starts blank.
        MovCantidadTxt = Origen?.Id == 0 ? r.P.SinUbicar.ToString("0.###", InvComun.Cl) : "";
        // With no active locations, the dialog opens already showing the error.
        MovError = Destinos.Count == 0 ? "Primero crea las ubicaciones (pestaña Ubicaciones)." : "";
        MovAbierto = true;
    }

    [RelayCommand] private void CerrarMovimiento() => MovAbierto = false;

    [RelayCommand]
    private void ConfirmarMovimiento()
    {
        if (MovProducto == null || Origen == null || Destino == null)
        { MovError = "Elige de dónde y hacia dónde."; return; }
        if (!InvComun.LeerNumero(MovCantidadTxt, out var cantidad))
        { MovError = "La cantidad debe ser un número."; return; }
        // Id 0 means placing unplaced stock (Ubicar); any other origin is a move between locations
        // (Mover).
        var err = Origen.Id == 0
            ? BodegaService.Ubicar(Session.SucursalId, MovProducto.P.ProductoId, Destino.Id, cantidad)
            : BodegaService.Mover(Session.SucursalId, MovProducto.P.ProductoId, Origen.Id, Destino.Id, cantidad);
        // On error the dialog stays open with the message; it closes only after the service
        // accepts.
        if (err != null) { MovError = err; return; }
        MovAbierto = false;
        Cargar();
        // The suffix added when filling Destinos is removed so the message shows just the location
        // code.
        Aviso($"{MovProducto.Nombre}: {cantidad.ToString("#,##0.###", InvComun.Cl)} {(Origen.Id == 0 ? "ubicado en" : "movido a")} {Destino.Nombre.Replace(" (vacía)", "")}.", false);
    }

    // ── Generar ubicaciones por bodega ───────────────────────────
    [ObservableProperty] private string _genPasillos = "A, B, C";
    [ObservableProperty] private string _genEstantesTxt = "10";
    [ObservableProperty] private string _genNivelesTxt = "4";
    [ObservableProperty] private string _genZona = "";
    [ObservableProperty] private bool _genAbierto;
    [ObservableProperty] private string _genError = "";

    [RelayCommand] private void AbrirGenerar() { GenError = ""; GenAbierto = true; }
    [RelayCommand] private void CerrarGenerar() => GenAbierto = false;

    [RelayCommand]
    private void Generar()
    {
        // Only shelves and levels are parsed here; the aisle text and zone go to the service as
        // typed, and it may reject them with its own error.
        if (!int.TryParse(GenEstantesTxt.Trim(), out int e) || !int.TryParse(GenNivelesTxt.Trim(), out int n))
        { GenError = "Estantes y niveles deben ser números enteros."; return; }
        var (cuantas, err) = BodegaService.Generar(Session.SucursalId, GenPasillos, e, n, GenZona);
        if (err != null) { GenError = err; return; }
        GenAbierto = false;
        Cargar();
        Aviso($"Se crearon {cuantas} ubicaciones.", false);
    }

    // ── Ubicación suelta (zona, vitrina, muelle) ─────────────────
    [ObservableProperty] private string _nuevaUbicacion = "";

    [RelayCommand]
    private void AgregarUbicacion()
    {
        // A null id with empty extra fields and true creates a new location from the typed name;
        // the box is cleared only on success, so a rejected name stays for correction.
        var err = BodegaService.GuardarUbicacion(null, Session.SucursalId, NuevaUbicacion, "", "", true);
        if (err != null) { Aviso(err, true); return; }
        NuevaUbicacion = "";
        Cargar();
    }
}
