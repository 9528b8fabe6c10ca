/*
 * Drives an inventory screen with two tabs: building and saving a batch of stock entries and
 * exits, and querying saved ones. Products found by the search box are collected in Origen. They
 * are then passed into Movimiento as ENTRADA or SALIDA lines, where they can be checked, flipped
 * or removed. On confirmation, Grabar validates each line and writes the valid ones under one
 * shared movement number, inside a single SQLite transaction. It reports per-product rejections,
 * which stay in Movimiento for review. The query tab builds a filtered SQL search over
 * movimientos_inventario, and the same rows feed the export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Entradas y Salidas de productos en la sucursal actual.
/// Pestaña 1 (pasar de Origen a Movimiento y guardar) y pestaña 2 (consulta con
/// filtros y exportación).
/// </summary>
public partial class MovimientosInventarioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ---------- Control de pestañas ----------

    [ObservableProperty] private int _pestania;        // 0 = Nueva carga, 1 = Consultar
    /// <summary>
    /// Table names this view watches; Refrescar re-runs the query when live refresh applies.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "movimientos_inventario" };

    /// <summary>
    /// Bound to the "select all" checkbox; true only when Movimiento is non-empty and every row is
    /// checked.
    /// </summary>
    [ObservableProperty] private bool _marcaGlobal;
    /// <summary>
    /// Guard set while RevisarMarcaGlobal writes MarcaGlobal, so that write is not taken as a user
    /// click that would re-mark every row.
    /// </summary>
    private bool _marcandoTodas;

    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// Opened by Guardar and closed by CancelarGuardar or ConfirmarGuardar; while open,
    /// PuedeRefrescarSolo is false.
    /// </summary>
    [ObservableProperty] private bool _confirmAbierto;
    /// <summary>
    /// A counter rather than a flag: each increment is a new value, so the change notification
    /// fires every time focus must return to the search box.
    /// </summary>
    [ObservableProperty] private int _pedirFocoBuscador;

    public MovimientosInventarioViewModel()
    {
        // The first entry of this list is the default selection, both here and in LimpiarFiltros.
        SucursalesFiltro = InvComun.Sucursales("Todas");
        SucursalFiltroSel = SucursalesFiltro[0];
    }

    // ========== Pestaña 1: Nueva carga ==========

    public ObservableCollection<SugerenciaMov> Sugerencias { get; } = new();

    [ObservableProperty] private string _buscarProducto = "";
    [ObservableProperty] private int _sugerenciaIndice = -1;
    [ObservableProperty] private string _detalle = "";

    [ObservableProperty] private string _estado = "";

    public ObservableCollection<OrigenMovRow> Origen { get; } = new();
    public ObservableCollection<LineaMovRow> Movimiento { get; } = new();

    /// <summary>
    /// Reruns the product search on every keystroke. Setting BuscarProducto to "" (as
    /// ElegirSugerencia does) lands here and just empties the list.
    /// </summary>
    partial void OnBuscarProductoChanged(string value)
    {
        Sugerencias.Clear();
        SugerenciaIndice = -1;
        string q = value.Trim();
        if (q.Length == 0) return;

        using var conn = Db.Open();
        // Matches the text anywhere in id, code or name, only for active products that track
        // inventory. An exact code match sorts first, then by name, capped at 10 rows.
        foreach (var r in Db.Query(conn, @"
            SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
              FROM productos p
              LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.manejainventario = 1 AND p.activo = 1
               AND (CAST(p.id AS TEXT) LIKE '%' || $t || '%' OR p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
             ORDER BY (p.codigo = $t) DESC, p.nombre
             LIMIT 10", ("$t", q)))
        {
            Sugerencias.Add(new SugerenciaMov
            {
                Id = Convert.ToInt64(r["id"]),
                Codigo = Convert.ToString(r["codigo"]) ?? "",
                Nombre = Convert.ToString(r["nombre"]) ?? "",
                Unidad = Convert.ToString(r["unidad"]) ?? ""
            });
        }
    }

    partial void OnMarcaGlobalChanged(bool value)
    {
        // Ignore changes made by RevisarMarcaGlobal itself; only a real toggle of the header
        // checkbox marks or unmarks all rows.
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }

    /// <summary>Agrega al carrito Origen y limpia el buscador.</summary>
    public void ElegirSugerencia(SugerenciaMov s)
    {
        // A product appears at most once in Origen; picking it again only clears the search box.
        if (!Origen.Any(o => o.Id == s.Id))
            Origen.Add(new OrigenMovRow { Id = s.Id, Codigo = s.Codigo, Nombre = s.Nombre, Unidad = s.Unidad });
        BuscarProducto = "";
        CerrarSugerencias();
        PedirFocoBuscador++;
    }

    public void MoverSugerencia(int paso)
    {
        if (Sugerencias.Count == 0) return;
        // Starting from -1 (nothing highlighted), +1 gives 0 and -1 also clamps to 0. With 3
        // suggestions, index 2 plus 1 stays at 2.
        SugerenciaIndice = Math.Clamp(SugerenciaIndice + paso, 0, Sugerencias.Count - 1);
    }

    public void ElegirConEnter()
    {
        if (Sugerencias.Count == 0) return;
        // With nothing highlighted, Enter picks the first suggestion.
        ElegirSugerencia(Sugerencias[SugerenciaIndice >= 0 ? SugerenciaIndice : 0]);
    }

    public void CerrarSugerencias()
    {
        Sugerencias.Clear();
        SugerenciaIndice = -1;
    }

    public void QuitarOrigen(OrigenMovRow fila)
    {
        Origen.Remove(fila);
        PedirFocoBuscador++;
    }

    [RelayCommand]
    private void PasarSalida()
    {
        if (Origen.Count == 0) { Aviso("No hay productos en Origen.", true); return; }
        foreach (var o in Origen)
        {
            // Products already in Movimiento are left unchanged, keeping their operation and
            // quantity. PasarEntrada instead overwrites them.
            if (Movimiento.Any(m => m.Id == o.Id)) continue;
            Movimiento.Add(new LineaMovRow
            {
                Id = o.Id, Codigo = o.Codigo, Nombre = o.Nombre, Unidad = o.Unidad,
                Cantidad = o.Cantidad, Operacion = "SALIDA",
                AlMarcar = RevisarMarcaGlobal
            });
        }
        TrasPasar();
    }

    [RelayCommand]
    private void PasarEntrada()
    {
        if (Origen.Count == 0) { Aviso("No hay productos en Origen.", true); return; }
        foreach (var o in Origen)
        {
            var ya = Movimiento.FirstOrDefault(m => m.Id == o.Id);
            if (ya is not null)
            {
                // An existing line becomes ENTRADA with the Origen quantity, and its previous
                // rejection note is cleared.
                ya.Operacion = "ENTRADA";
                ya.Cantidad = o.Cantidad;
                ya.Rechazo = "";
            }
            else
            {
                Movimiento.Add(new LineaMovRow
                {
                    Id = o.Id, Codigo = o.Codigo, Nombre = o.Nombre, Unidad = o.Unidad,
                    Cantidad = o.Cantidad, Operacion = "ENTRADA",
                    AlMarcar = RevisarMarcaGlobal
                });
            }
        }
        TrasPasar();
    }

    /// <summary>
    /// Shared tail of both Pasar commands. It must run before Origen is cleared, since it looks up
    /// each Origen product in Movimiento.
    /// </summary>
    private void TrasPasar()
    {
        // lo que fue a Movimiento ya no está observado en Origen: limpio el aviso
        foreach (var o in Origen)
        {
            var m = Movimiento.FirstOrDefault(x => x.Id == o.Id);
            if (m is not null) m.Rechazo = "";
        }
        Origen.Clear();
        Estado = "";
        // New rows arrive unchecked, so the header checkbox has to be recomputed.
        RevisarMarcaGlobal();
        PedirFocoBuscador++;
    }

    public void MarcarTodas(bool marcar)
    {
        // Each row's Marcada setter may call back into RevisarMarcaGlobal through AlMarcar. The
        // final call here settles the header state once all rows are set.
        foreach (var m in Movimiento) m.Marcada = marcar;
        RevisarMarcaGlobal();
    }

    public void RevisarMarcaGlobal()
    {
        _marcandoTodas = true;
        try
        {
            int n = Movimiento.Count;
            // An empty list yields false, so the header checkbox is never checked with no rows.
            MarcaGlobal = n > 0 && Movimiento.Count(m => m.Marcada) == n;
        }
        finally { _marcandoTodas = false; }
    }

    [RelayCommand]
    private void BorrarSeleccion()
    {
        // Copied to a list first because rows are removed from the collection being filtered.
        var marcadas = Movimiento.Where(m => m.Marcada).ToList();
        if (marcadas.Count == 0) { Aviso("No hay filas seleccionadas en Movimiento.", true); return; }
        foreach (var m in marcadas) Movimiento.Remove(m);
        RevisarMarcaGlobal();
        PedirFocoBuscador++;
    }

    [RelayCommand]
    private void CambiarOperacion()
    {
        var marcadas = Movimiento.Where(m => m.Marcada).ToList();
        if (marcadas.Count == 0) { Aviso("No hay filas seleccionadas.", true); return; }
        foreach (var m in marcadas)
        {
            // Toggles each checked row, and clears the rejection since the earlier reason may no
            // longer apply.
            m.Operacion = m.EsSalida ? "ENTRADA" : "SALIDA";
            m.Rechazo = "";
        }
    }

    [RelayCommand]
    private void Guardar() => ConfirmAbierto = true;

    [RelayCommand]
    private void CancelarGuardar() => ConfirmAbierto = false;

    [RelayCommand]
    private void ConfirmarGuardar()
    {
        ConfirmAbierto = false;
        if (Movimiento.Count == 0) { Aviso("No hay movimientos para guardar.", true); return; }

        // The batch sent to Grabar is a snapshot of the rows, not the row objects, so Grabar never
        // touches the UI collections.
        var (numero, guardados, rechazos, error) = Grabar(
            Movimiento.Select(m => (m.Id, m.Nombre, m.Codigo, m.Cantidad, m.Operacion)).ToList(),
            Detalle.Trim());

        // On an exception Grabar returns empty sets, so Movimiento is left exactly as it was.
        if (error is not null)
        {
            Aviso($"Error guardando movimiento: {error}", true);
            return;
        }

        // Full success resets the whole tab, including the search text and detail.
        if (rechazos.Count == 0)
        {
            Movimiento.Clear();
            Origen.Clear();
            Detalle = "";
            BuscarProducto = "";
            RevisarMarcaGlobal();
            Aviso($"Movimiento guardado correctamente. N°: {numero}", false);
            PedirFocoBuscador++;
            return;
        }

        // Quitar los que sí se guardaron y dejar observados los que rechazó.
        foreach (var m in Movimiento.Where(m => guardados.Contains(m.Id)).ToList())
            Movimiento.Remove(m);
        // Remaining rows get the reason Grabar gave for their product, or an empty string
        // otherwise.
        foreach (var m in Movimiento)
            m.Rechazo = rechazos.TryGetValue(m.Id, out var r) ? r : "";

        RevisarMarcaGlobal();

        var sb = new List<string>();
        // When every line was rejected, Grabar returned a null number and nothing was saved, so
        // only the pending list is shown.
        if (guardados.Count > 0) sb.Add($"Se guardaron {guardados.Count} producto(s) en movimiento N° {numero}.");
        sb.Add("Pendientes por revisar:");
        foreach (var m in Movimiento.Where(m => m.TieneRechazo))
            sb.Add($"- {(m.Nombre.Length > 0 ? m.Nombre : m.CodigoVisible)}: {m.Rechazo}");
        Aviso(string.Join("\n", sb), true);
    }

    /// <summary>
    /// Graba un lote de entradas / salidas bajo un nuevo número de movimiento
    /// en la sucursal de la sesión. Toda línea exige cantidad > 0; las salidas
    /// además exigen stock disponible.
    /// Con rechazos parciales se guarda lo que sí validó.
    /// </summary>
    public static (long? Numero, HashSet<long> Guardados, Dictionary<long, string> Rechazos, string? Error)
        Grabar(IReadOnlyList<(long Id, string Nombre, string Codigo, double Cantidad, string Operacion)> items, string detalle)
    {
        var guardados = new HashSet<long>();
        var rechazos = new Dictionary<long, string>();

        // Checked before opening the database, so these two cases return an error message with no
        // rejections.
        if (Session.UserId <= 0)
            return (null, guardados, rechazos, "No hay ningún usuario logeado en el sistema.");
        if (items.Count == 0)
            return (null, guardados, rechazos, "No hay movimientos para guardar.");

        long sucursal = Session.SucursalId;
        try
        {
            using var conn = Db.Open();
            using var tx = conn.BeginTransaction();

            // Computed inside the transaction; every line of this batch shares this number. When
            // the batch is rolled back, no row uses it.
            long numero = Db.Scalar<long>(conn, "SELECT COALESCE(MAX(id_movimiento),0) + 1 FROM movimientos_inventario");

            foreach (var i in items)
            {
                // The rounded quantity is the one that is validated, stored and added to stock.
                double cant = InvComun.RedCantidad(i.Cantidad);
                if (i.Id <= 0) { rechazos[i.Id] = "Producto inválido"; continue; }
                if (cant <= 0) { rechazos[i.Id] = "Cantidad inválida: debe ser mayor a 0"; continue; }
                if (i.Operacion is not ("ENTRADA" or "SALIDA")) { rechazos[i.Id] = "Operación inválida"; continue; }

                // TopeCantidad returns a rejection message, or null when the quantity is
                // acceptable.
                string? tope = InvComun.TopeCantidad(cant);
                if (tope is not null) { rechazos[i.Id] = tope; continue; }

                double existencia = InvComun.StockEn(conn, i.Id, sucursal);
                // The small tolerance absorbs floating-point noise so an exit equal to the stock
                // passes. With stock 2 and quantity 3, 2 - 3 = -1 is rejected. Entries skip this
                // check.
                if (i.Operacion == "SALIDA" && existencia - cant < -0.00001)
                {
                    rechazos[i.Id] = $"Stock insuficiente. Disponible: {InvComun.TxtCantidad(existencia)}, " +
                                     $"solicitado: {InvComun.TxtCantidad(cant)}";
                    continue;
                }

                Db.Execute(conn, @"
                    INSERT INTO movimientos_inventario (id_movimiento, producto_id, cantidad, operacion,
                        sucursal_origen_id, detalle, usuario_id)
                    VALUES ($n, $p, $c, $o, $s, $d, $u)",
                    ("$n", numero), ("$p", i.Id), ("$c", cant), ("$o", i.Operacion),
                    ("$s", sucursal), ("$d", detalle), ("$u", Session.UserId));

                // Exits subtract from stock and entries add to it. The kardex call below records
                // the quantity in the in or out slot matching the operation.
                InvComun.SumarStock(conn, i.Id, sucursal, i.Operacion == "SALIDA" ? -cant : cant);
                InvComun.Kardex(conn, i.Id, sucursal, "MOVIMIENTO INVENTARIO", "MOV. INVENTARIO", numero, i.Operacion == "ENTRADA" ? cant : 0, i.Operacion == "SALIDA" ? cant : 0, 0);
                guardados.Add(i.Id);
            }

            // Nothing valid was written, so the transaction is rolled back and a null number is
            // returned with no error, leaving only the rejections.
            if (guardados.Count == 0)
            {
                tx.Rollback();
                return (null, guardados, rechazos, null);
            }
            tx.Commit();
            return (numero, guardados, rechazos, null);
        }
        catch (Exception ex)
        {
            // Any database failure discards partial results. Disposing the uncommitted transaction
            // rolls back the writes already made.
            return (null, new HashSet<long>(), new Dictionary<long, string>(), ex.Message);
        }
    }

    /// <summary>
    /// One status line is shared by all tab 1 messages; the flag lets the view tell errors from
    /// success.
    /// </summary>
    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    // ========== Pestaña 2: Consultar ==========

    public List<ComboItem> SucursalesFiltro { get; }
    public List<string> OperacionesFiltro { get; } = new() { "Todos", "Entrada", "Salida" };

    public ObservableCollection<ConsultaMovRow> Consulta { get; } = new();

    [ObservableProperty] private string _numMovFiltro = "";
    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private string _operacionFiltro = "Todos";
    [ObservableProperty] private ComboItem? _sucursalFiltroSel;
    [ObservableProperty] private string _detalleFiltro = "";

    [ObservableProperty] private string _totalConsulta = "";
    [ObservableProperty] private string _mensajeConsulta = "";
    [ObservableProperty] private string _estadoConsulta = "";
    [ObservableProperty] private bool _estadoConsultaEsError;

    private bool _consultado;
    /// <summary>
    /// Live refresh is allowed only on the query tab and while no save confirmation is showing.
    /// </summary>
    public bool PuedeRefrescarSolo => Pestania == 1 && !ConfirmAbierto;

    public void Refrescar()
    {
        // Re-runs only a query the user already made; after LimpiarFiltros this does nothing until
        // Filtrar runs again.
        if (_consultado && Pestania == 1) Filtrar();
    }

    [RelayCommand]
    private void Filtrar()
    {
        // LimpiarFiltros leaves the dates null, so the next query falls back to today.
        Desde ??= DateTime.Today;
        Hasta ??= DateTime.Today;
        var (d1, d2) = InvComun.Rango(Desde, Hasta);
        // Blank or non-numeric text leaves 0, which the SQL below treats as "any movement number".
        long.TryParse(NumMovFiltro.Trim(), out var numFiltro);

        _consultado = true;
        Consulta.Clear();
        try
        {
            using var conn = Db.Open();
            string op = OperacionFiltro switch { "Entrada" => "ENTRADA", "Salida" => "SALIDA", _ => "" };
            // Each optional filter uses the "param = '' or 0 OR condition" pattern, so an empty
            // value turns that condition off. Results are newest first, limited to 200 rows.
            foreach (var r in Db.Query(conn, @"
                SELECT m.id_movimiento, m.fecha, m.operacion, p.codigo, p.nombre AS producto, m.detalle,
                       m.cantidad, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                       IFNULL(us.usuario, '') AS usuario
                  FROM movimientos_inventario m
                  JOIN productos p ON p.id = m.producto_id
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                  LEFT JOIN usuarios us ON us.id = m.usuario_id
                 WHERE m.fecha >= $d AND m.fecha <= $h
                   AND ($det = '' OR m.detalle LIKE '%' || $det || '%')
                   AND ($op = '' OR m.operacion = $op)
                   AND ($suc = 0 OR m.sucursal_origen_id = $suc)
                   AND ($num = 0 OR m.id_movimiento = $num)
                 ORDER BY m.fecha DESC, m.id DESC
                 LIMIT 200",
                ("$d", d1), ("$h", d2), ("$det", DetalleFiltro.Trim()), ("$op", op),
                ("$suc", SucursalFiltroSel?.Id ?? 0), ("$num", numFiltro)))
            {
                // Keeps a real DateTime for sorting next to the formatted text. If parsing fails,
                // orden stays DateTime.MinValue.
                _ = DateTime.TryParse(Convert.ToString(r["fecha"]), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var orden);
                Consulta.Add(new ConsultaMovRow
                {
                    NumMov = Convert.ToInt64(r["id_movimiento"]),
                    FechaOrden = orden,
                    Fecha = InvComun.Fecha(r["fecha"]),
                    Operacion = Convert.ToString(r["operacion"]) ?? "",
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Producto = Convert.ToString(r["producto"]) ?? "",
                    Detalle = Convert.ToString(r["detalle"]) ?? "",
                    CantidadNum = Convert.ToDouble(r["cantidad"]),
                    Unidad = Convert.ToString(r["unidad"]) ?? "",
                    Usuario = Convert.ToString(r["usuario"]) ?? ""
                });
            }
            // TotalConsulta counts loaded rows, which never exceed the 200-row limit.
            MensajeConsulta = Consulta.Count == 0 ? "Sin resultados" : "";
            TotalConsulta = $"Total movimientos: {Consulta.Count}";
            EstadoConsulta = "";
        }
        catch (Exception)
        {
            MensajeConsulta = "Error al consultar movimientos";
            TotalConsulta = "";
        }
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        NumMovFiltro = "";
        Desde = null; Hasta = null;
        OperacionFiltro = "Todos";
        SucursalFiltroSel = SucursalesFiltro[0];
        DetalleFiltro = "";
        Consulta.Clear();
        MensajeConsulta = "";
        TotalConsulta = "";
        EstadoConsulta = "";
        _consultado = false;
    }

    [RelayCommand]
    private void Exportar()
    {
        // Only a branch with Id above 0 adds its name; otherwise "Todas" goes into the file name.
        string sucNombre = SucursalFiltroSel is { Id: > 0 } s ? s.Nombre : "Todas";
        // Spaces become underscores, so a branch named "Centro Norte" appears as "Centro_Norte".
        // Null dates format as empty text in the name.
        var (ok, msg) = InvComun.Exportar(
            $"movimientos_inventario_{Desde:yyyy-MM-dd}_{Hasta:yyyy-MM-dd}_{sucNombre}".Replace(' ', '_'),
            "Movimientos",
            new[] { "N° Mov", "Fecha", "Operación", "Código", "Producto", "Detalle", "Cantidad", "Unidad", "Usuario" },
            Consulta.Select(c => (IReadOnlyList<object>)new object[]
            {
                c.NumMov, c.Fecha, c.Operacion, c.Codigo, c.Producto, c.Detalle,
                c.CantidadNum, c.Unidad, c.Usuario
            }),
            new double[] { 8, 10, 14, 12, 28, 28, 12, 10, 16 });

        // Export results go to the query tab's own status, separate from tab 1's Estado.
        EstadoConsulta = msg;
        EstadoConsultaEsError = !ok;
    }

    /// <summary>Sucursal en la que está operando la sesión actual.</summary>
    public string SucursalActual => Session.SucursalNombre;
}
