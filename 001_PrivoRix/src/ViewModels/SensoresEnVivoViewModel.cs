/*
 * Builds a self-refreshing live view of the active factory sensors. A two-second timer, the
 * filter, grouping and order properties, and Refrescar all end in Cargar. Cargar reads each
 * sensor's state, context and readings, filters the rows and groups them into Grupos. A signature
 * of the visible rows lets a repeated tick skip clearing and refilling the collections when
 * nothing changed. CargarOrdenes refills the order list and restores the previous selection by id.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.ViewModels;

/// Panel en vivo para la pantalla de planta: los sensores de fábrica con sus lecturas
/// recientes y su contexto. Se actualiza solo, cada pocos segundos.
public partial class SensoresEnVivoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Sentinel with id 0. PorOrden treats it as "no order", and QuitarOrden and CargarOrdenes fall
    /// back to this same instance.
    /// </summary>
    private static readonly ComboItem TodasLasOrdenes = new(0, "Todas las órdenes");

    /// Tablas de la base que mira esta pantalla.
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "fabrica_sensores" };
    /// <summary>
    /// Created after the first load. Detener and Reanudar only stop and start it.
    /// </summary>
    private readonly DispatcherTimer _reloj;
    // Al cambiarlo, la ventana pasa a pantalla completa (o vuelve).
    [ObservableProperty] private bool _pantallaCompleta;

    public ObservableCollection<SensorVivoRow> Sensores { get; } = new();
    public ObservableCollection<GrupoSensoresRow> Grupos { get; } = new();
    public FichaSensorViewModel Ficha { get; } = new();

    [ObservableProperty] private string _filtro = "todos";
    [ObservableProperty] private string _agrupar = "linea";
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _hora = "";
    [ObservableProperty] private string _textoProblemas = "Con problemas";

    /// Órdenes pendientes con avance en fábrica. Por defecto, todas: la pantalla muestra
    /// la planta entera sin elegir orden.
    public List<ComboItem> Ordenes { get; private set; } = new() { TodasLasOrdenes };
    [ObservableProperty] private ComboItem? _ordenSel = TodasLasOrdenes;

    /// <summary>
    /// Signature of the last painted view. It starts empty, so the first Cargar always paints.
    /// </summary>
    private string _firma = "";

    public SensoresEnVivoViewModel()
    {
        // Orders load first so the restored selection is in place before Cargar reads PorOrden.
        CargarOrdenes();
        Cargar();
        _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _reloj.Tick += (_, _) => Cargar();
        _reloj.Start();
    }
    public void Detener() => _reloj.Stop();
    public void Reanudar() { if (!_reloj.IsEnabled) _reloj.Start(); }

    public bool PuedeRefrescarSolo => true;
    /// <summary>
    /// CargarOrdenes may itself trigger a Cargar if the selection changes; the second call then
    /// finds the same signature and skips the repaint.
    /// </summary>
    public void Refrescar() { CargarOrdenes(); Cargar(); }

    public void AbrirFicha(SensorVivoRow f, int pestania = 0) => Ficha.Abrir(f.R.S, pestania);
    public bool SinSensores => Sensores.Count == 0;
    /// <summary>
    /// A null selection and the sentinel both count as no order.
    /// </summary>
    public bool PorOrden => OrdenSel is { Id: > 0 };

    [RelayCommand] private void Filtrar(string? f) => Filtro = f ?? "todos";
    /// <summary>
    /// Any value other than "nada" groups by line; for example, null gives "linea".
    /// </summary>
    [RelayCommand] private void ElegirAgrupar(string? a) => Agrupar = a == "nada" ? "nada" : "linea";
    [RelayCommand] private void AlternarPantalla() => PantallaCompleta = !PantallaCompleta;
    [RelayCommand] private void QuitarOrden() => OrdenSel = TodasLasOrdenes;

    partial void OnFiltroChanged(string value) => Cargar();
    partial void OnAgruparChanged(string value) => Cargar();
    partial void OnPantallaCompletaChanged(bool value) => PrivoRix.Services.PantallaCompleta.Poner(value);
    partial void OnOrdenSelChanged(ComboItem? value)
    {
        // PorOrden is computed, so its change is raised by hand before reloading.
        OnPropertyChanged(nameof(PorOrden));
        Cargar();
    }

    /// Lee los sensores activos con su estado, su contexto y sus últimas lecturas (o, con una orden
    /// elegida, lo que midieron durante esa orden), los filtra y los agrupa por línea. Si nada cambió
    /// desde la vuelta anterior, no vuelve a pintar.
    private void Cargar()
    {
        try
        {
            var ahora = DateTime.Now;
            Hora = ahora.ToString("HH:mm:ss");
            var filas = new List<SensorVivoRow>();
            using (var cn = Open())
                foreach (var sen in PrivoRix.Services.SensoresService.Lista(true))
                {
                    var r = new SensorRow { S = sen, E = PrivoRix.Services.SensoresService.EstadoDe(cn, sen.Id) };
                    var ctx = PrivoRix.Services.SensoresService.ContextoDe(sen);
                    var lec = PorOrden
                        ? PrivoRix.Services.SensoresService.LecturasDeOrden(sen.Id, OrdenSel!.Id)
                        : PrivoRix.Services.SensoresService.LecturasConContexto(sen.Id);
                    // Con una orden elegida, solo los sensores que midieron algo durante ella.
                    if (PorOrden && lec.Count == 0) continue;
                    filas.Add(new SensorVivoRow
                    {
                        R = r, C = ctx, DeLaOrden = PorOrden,
                        Valores = lec.Select(l => l.Item2).ToList(),
                        Tramos = lec.Select(l => (l.Item4, l.Item5, l.Item3)).ToList(),
                    });
                }
            // The count covers every row before filtering. With 12 rows and 3 problems, the text
            // shows "Con problemas (3)" even under the "energia" filter.
            int problemas = filas.Count(f => f.ConProblema);
            TextoProblemas = problemas > 0 ? $"Con problemas ({problemas})" : "Con problemas";
            var vistas = filas.Where(f => Filtro switch
            {
                "problemas" => f.ConProblema,
                "medidas" => f.R.S.Senal == PrivoRix.Services.SensoresService.Medida,
                "maquinas" => f.R.S.Senal is PrivoRix.Services.SensoresService.Estado or PrivoRix.Services.SensoresService.Contador,
                "energia" => f.R.S.Senal == PrivoRix.Services.SensoresService.Energia,
                _ => true,
            }).ToList();

            // The signature combines filter, grouping, order id and, per visible sensor, its id,
            // state timestamp in round-trip format, value, state text and reading count. Any
            // difference causes a repaint.
            var firma = Filtro + "|" + Agrupar + "|" + (OrdenSel?.Id ?? 0) + "|" + string.Join(";", vistas.Select(f =>
                $"{f.R.S.Id}:{f.R.E?.En:O}:{f.R.E?.Valor}:{f.R.EstadoTxt}:{f.Valores.Count}"));
            // Resumen is set before the early return, so it stays current even when the repaint is
            // skipped.
            Resumen = filas.Count == 0 ? "" : $"{filas.Count} sensor(es) · {problemas} con problemas";
            if (firma == _firma) return;
            _firma = firma;

            Sensores.Clear();
            foreach (var f in vistas) Sensores.Add(f);
            Grupos.Clear();
            // With an order selected or grouping set to "nada", one untitled group holds every
            // visible row.
            if (Agrupar == "linea" && !PorOrden)
                foreach (var g in vistas.GroupBy(f => f.R.S.Centro.Length > 0 ? f.R.S.Centro : "Sin máquina"))
                {
                    var grupo = new GrupoSensoresRow
                    {
                        Titulo = g.Key,
                        Detalle = g.FirstOrDefault(f => f.C.HayOrden) is { } conOrden ? $"N° {conOrden.C.Numero} · {conOrden.C.Producto}" : "",
                        Color = g.Any(f => f.ConProblema) ? Paleta.Rojo : Paleta.Verde,
                    };
                    foreach (var f in g) grupo.Sensores.Add(f);
                    Grupos.Add(grupo);
                }
            else
            {
                var grupo = new GrupoSensoresRow();
                foreach (var f in vistas) grupo.Sensores.Add(f);
                Grupos.Add(grupo);
            }
            // SinSensores depends on Sensores.Count and is raised only after a repaint.
            OnPropertyChanged(nameof(SinSensores));
        }
        catch (Exception ex) { PrivoRix.Services.Bitacora.Escribir("Sensores en vivo", ex); }
    }

    private void CargarOrdenes()
    {
        // The previous id is captured before the list is replaced.
        var sel = OrdenSel?.Id ?? 0;
        var lista = new List<ComboItem> { TodasLasOrdenes };
        try
        {
            using var cn = Open();
            // Selects up to 300 pending, non-deleted orders with at least one fabrica_avance
            // record, highest number first. The product shown is the one on the lowest-id detail
            // line.
            lista.AddRange(Query(cn,
                @"SELECT o.id, o.numero, IFNULL(c.razon_social,'') AS cliente,
                                             (SELECT p.nombre FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id WHERE d.orden_id = o.id ORDER BY d.id LIMIT 1) AS producto
                                        FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                       WHERE o.estado = 'PENDIENTE' AND IFNULL(o.borrado,0) = 0
                                         AND EXISTS (SELECT 1 FROM fabrica_avance a WHERE a.orden_id = o.id)
                                       ORDER BY o.numero DESC LIMIT 300")
                    .Select(r => new ComboItem(Convert.ToInt64(r["id"]), $"N° {r["numero"]} · {Convert.ToString(r["producto"])}"
                        + (Convert.ToString(r["cliente"]) is { Length: > 0 } c ? " · " + c : ""))));
        }
        catch (Exception ex) { PrivoRix.Services.Bitacora.Escribir("Sensores en vivo: órdenes", ex); }
        // If the query fails, the list holds only the sentinel.
        Ordenes = lista;
        OnPropertyChanged(nameof(Ordenes));
        // The list is replaced and announced before the selection is set, so the combo already
        // contains the item. An order that dropped out of the list falls back to all orders, which
        // fires OnOrdenSelChanged and reloads.
        OrdenSel = Ordenes.FirstOrDefault(o => o.Id == sel) ?? TodasLasOrdenes;
    }
}
