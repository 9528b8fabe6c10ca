/*
 * Lists the production orders due on a chosen day, optionally with overdue or already delivered
 * ones, and records their delivery in bulk through a modal. Buscar runs one query into Filas,
 * applies the state filter in memory and rebuilds the counters and messages. Any filter change,
 * Refrescar and every successful registration run Buscar again. AbrirEntregas copies pending rows
 * from Filas into EntregasPendientes. RegistrarEntregas checks every marked row before calling
 * ProduccionService once per order, then closes the modal and queries again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Entregas del día: una pantalla sólo para marcar las órdenes como entregadas,
// sin editar las partidas.
public partial class EntregasProduccionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Automatic refreshes are skipped while the delivery modal is open, so Filas, which the modal
    /// was filled from, is not rebuilt while the user is working in it.
    /// </summary>
    public bool PuedeRefrescarSolo => !EntregasAbierto;
    public void Refrescar() { Buscar(); }
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "produccion_ordenes" };

    /// <summary>
    /// While true, the change hooks below do not query; the constructor clears it and runs the
    /// single initial Buscar itself.
    /// </summary>
    private bool _cargando = true;
    [ObservableProperty] private DateTime? _fecha = DateTime.Today;
    [ObservableProperty] private bool _conAtrasadas = true;
    [ObservableProperty] private bool _conEntregadas;
    public List<string> EstadosFiltro { get; } = new() { "Todos", "Por entregar", "En producción", "Entregadas" };
    [ObservableProperty] private string _estadoFiltro = "Todos";

    /// <summary>
    /// Every filter change queries the database again at once.
    /// </summary>
    partial void OnFechaChanged(DateTime? value) { if (!_cargando) Buscar(); }
    partial void OnConAtrasadasChanged(bool value) { if (!_cargando) Buscar(); }
    partial void OnConEntregadasChanged(bool value) { if (!_cargando) Buscar(); }
    partial void OnEstadoFiltroChanged(string value) { if (!_cargando) Buscar(); }

    public ObservableCollection<EntregaDiaRow> Filas { get; } = new();
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public EntregasProduccionViewModel()
    {
        _cargando = false;
        Buscar();
    }

    // Lo que aún no se ha registrado como entregado.
    public int PorEntregar => Filas.Count(f => f.PorEntregar);
    public bool HayPorEntregar => PorEntregar > 0;
    /// <summary>
    /// For example, 3 pending rows give "Registrar las 3 entregas".
    /// </summary>
    public string TextoEntregarTodas => PorEntregar == 1 ? "Registrar la entrega" : $"Registrar las {PorEntregar} entregas";

    [RelayCommand]
    private void Hoy() => Fecha = DateTime.Today;

    [RelayCommand]
    private void Buscar()
    {
        // Cleared before the try, so a failed query leaves an empty list and only the error
        // message.
        Filas.Clear();
        var dia = (Fecha ?? DateTime.Today).Date;
        try
        {
            using var con = Db.Open();

            var todas = new List<EntregaDiaRow>();
            // Only undeleted PENDIENTE or TERMINADO orders with no sale are returned. Dates are
            // compared as the first ten characters of the stored text. Overdue orders come only
            // with $atr and only if undelivered. Delivered orders come only with $ent. Undelivered
            // orders sort first, then by date, with timed orders before untimed ones. The item
            // summary uses the ordered quantity for PENDIENTE, and otherwise the delivered
            // quantity or, failing that, the produced one; %g turns 2.50 into 2.5.
            var sql = @"
                SELECT o.id, o.numero, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora, o.estado, o.cliente_id,
                       o.entregada_en, IFNULL(o.recibido_por,'') AS recibido_por,
                       IFNULL(c.razon_social,'') AS cliente, TRIM(IFNULL(c.direccion,'')) AS direccion,
                       (SELECT GROUP_CONCAT(p.nombre || ' ' || printf('%g', CASE WHEN o.estado = 'PENDIENTE' THEN d.cantidad_pedida
                                                                                 ELSE IFNULL(d.cantidad_entregada, d.cantidad_producida) END)
                                            || CASE WHEN IFNULL(u.abreviatura,'') <> '' THEN ' ' || u.abreviatura ELSE '' END, ' · ')
                          FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id
                          LEFT JOIN unidades u ON u.id = p.unidad_id
                         WHERE d.orden_id = o.id) AS resumen
                  FROM produccion_ordenes o
                  JOIN clientes c ON c.id = o.cliente_id
                 WHERE IFNULL(o.borrado,0) = 0 AND o.estado IN ('PENDIENTE','TERMINADO') AND o.venta_id IS NULL
                   AND (substr(o.fecha,1,10) = $d
                        OR ($atr = 1 AND substr(o.fecha,1,10) < $d AND o.entregada_en IS NULL))
                   AND ($ent = 1 OR o.entregada_en IS NULL)
                 ORDER BY o.entregada_en IS NOT NULL, substr(o.fecha,1,10), IFNULL(o.hora_entrega,'') = '', o.hora_entrega, c.razon_social, o.numero
                 LIMIT 500";
            // $ent is forced to 1 under the "Entregadas" filter; otherwise the SQL would drop
            // every delivered row and that filter could never show anything.
            var filtros = new[]
            {
                ("$d", (object)dia.ToString("yyyy-MM-dd")),
                ("$atr", ConAtrasadas ? 1 : 0),
                ("$ent", ConEntregadas || EstadoFiltro == "Entregadas" ? 1 : 0),
            };
            foreach (var r in Db.Query(con, sql, filtros))
            {
                // A stored date not in yyyy-MM-dd form makes ParseExact throw, which ends the
                // whole search with the error message.
                var fec = DateTime.ParseExact(Convert.ToString(r["fecha"])!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var f = new EntregaDiaRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Numero = Convert.ToInt64(r["numero"]),
                    FechaOrden = fec,
                    Hora = Convert.ToString(r["hora"]) ?? "",
                    ClienteId = Convert.ToInt64(r["cliente_id"]),
                    Cliente = Convert.ToString(r["cliente"]) ?? "",
                    Direccion = Convert.ToString(r["direccion"]) ?? "",
                    Resumen = Convert.ToString(r["resumen"]) ?? "",
                    Estado = Convert.ToString(r["estado"]) ?? "",
                    EntregadaEn = r["entregada_en"] is null ? "" : InvComun.FechaHora(r["entregada_en"]),
                    RecibidoPor = Convert.ToString(r["recibido_por"]) ?? "",
                    Atrasada = fec < dia,
                };
                todas.Add(f);
                // The state filter runs after the query, so todas still holds every returned row
                // for the summary and the empty message.
                var pasa = EstadoFiltro switch
                {
                    "Por entregar" => f.PorEntregar,
                    "En producción" => f.EnProduccion,
                    "Entregadas" => f.Entregada,
                    _ => true,
                };
                if (pasa) Filas.Add(f);
            }
            // If the query returned rows but the state filter hid them all, the message names the
            // filter. Otherwise it reports no pending deliveries and, when overdue orders are off,
            // suggests turning them on.
            Mensaje = Filas.Count > 0
                ? ""
                : (EstadoFiltro != "Todos" && todas.Count > 0
                    ? $"No hay órdenes «{EstadoFiltro}» con estos filtros."
                    : $"No hay entregas pendientes para el {dia:dd-MM-yyyy}." + (ConAtrasadas ? "" : " Marca «Incluir las atrasadas» para ver las de días anteriores."));
            // Counts by the date in entregada_en, ignoring the order date, the state and the sale
            // link.
            var entregadasDia = Db.Scalar<long>(con, @"SELECT COUNT(*) FROM produccion_ordenes
                WHERE IFNULL(borrado,0) = 0 AND date(entregada_en) = $d", ("$d", dia.ToString("yyyy-MM-dd")));
            // These counts come from todas, so they ignore the state filter.
            Resumen = $"Por entregar: {todas.Count(x => x.PorEntregar)} · En producción: {todas.Count(x => x.EnProduccion)} · Entregadas el {dia:dd-MM-yyyy}: {entregadasDia}";
        }
        catch (Exception ex) { Mensaje = "Error al consultar: " + ex.Message; }
        // Raised after the catch too, so the counters and button text follow Filas even after an
        // error.
        OnPropertyChanged(nameof(PorEntregar));
        OnPropertyChanged(nameof(HayPorEntregar));
        OnPropertyChanged(nameof(TextoEntregarTodas));
    }

    /// <summary>
    /// Status line for the main screen; errors inside the modal go to EntregasError instead.
    /// </summary>
    private void Aviso(string texto, bool error) { Estado = texto; EstadoEsError = error; }

    // ------------------------------------------------------------------
    // Modal: registrar la entrega sin tener que abrir cada orden.
    // Una fila de la tabla = una orden de ese cliente; varias órdenes = varias filas.
    // ------------------------------------------------------------------
    [ObservableProperty] private bool _entregasAbierto;
    public ObservableCollection<EntregaPendienteRow> EntregasPendientes { get; } = new();
    [ObservableProperty] private string _entregasTitulo = "";
    [ObservableProperty] private string _entregasError = "";
    [ObservableProperty] private string _nombreParaTodas = "";

    [RelayCommand]
    private void AbrirEntregas(EntregaDiaRow? fila)
    {
        // A null row takes every visible pending order; a row limits them to that row's client.
        var pendientes = Filas.Where(f => f.PorEntregar && (fila == null || f.ClienteId == fila.ClienteId)).ToList();
        if (pendientes.Count == 0) { Aviso("No hay órdenes por entregar en esta lista.", false); return; }
        EntregasPendientes.Clear();
        foreach (var e in pendientes)
            EntregasPendientes.Add(new EntregaPendienteRow
            {
                Id = e.Id, Numero = e.Numero, Fecha = e.Fecha, Hora = e.Hora,
                Resumen = (fila == null ? e.Cliente + " · " : "") + e.Resumen,
            });
        var clientes = pendientes.Select(f => f.ClienteId).Distinct().Count();
        // For example, 3 pending orders from 2 clients give "Registrar 3 entregas · 2 clientes".
        EntregasTitulo = pendientes.Count == 1
            ? $"Registrar la entrega · {pendientes[0].Cliente} · N° {pendientes[0].Numero}"
            : clientes == 1
                ? $"Registrar {pendientes.Count} entregas · {pendientes[0].Cliente}"
                : $"Registrar {pendientes.Count} entregas · {clientes} clientes";
        NombreParaTodas = "";
        EntregasError = "";
        // Opening also pauses automatic refresh through PuedeRefrescarSolo.
        EntregasAbierto = true;
    }

    [RelayCommand]
    private void CerrarEntregas() => EntregasAbierto = false;

    [RelayCommand]
    private void UsarNombreEnTodas()
    {
        var nombre = (NombreParaTodas ?? "").Trim();
        // Uses the same three-character minimum after trimming that RegistrarEntregas enforces.
        if (nombre.Length < 3) { EntregasError = "Escribe el nombre de quien recibió para usarlo en todas."; return; }
        // Only included rows with a blank name are filled, so names already typed are kept.
        foreach (var e in EntregasPendientes.Where(e => e.Incluir && e.RecibidoPor.Trim().Length == 0))
            e.RecibidoPor = nombre;        // la fila sigue siendo editable; "para todas" es sólo una ayuda
        EntregasError = "";
    }

    [RelayCommand]
    private void MarcarTodasFirmadas()
    {
        // Only ever sets the flag; rows are never unmarked here.
        foreach (var e in EntregasPendientes.Where(e => e.Incluir)) e.Firmado = true;
        EntregasError = "";
    }

    [RelayCommand]
    private void ImprimirComprobantesEntrega()
    {
        // A failure is shown inside the modal, which stays open.
        var ids = EntregasPendientes.Where(e => e.Incluir).Select(e => e.Id).ToList();
        if (ids.Count == 0) { EntregasError = "Marca al menos una orden."; return; }
        try
        {
            // Un solo comprobante con todas las órdenes marcadas.
            OrdenesProduccionViewModel.AbrirArchivo(ComprobanteEntregaPdf.Generar(ids, false, ""));
            EntregasError = "";
        }
        catch (Exception ex) { EntregasError = "No se pudo generar el comprobante: " + ex.Message; }
    }

    [RelayCommand]
    private void RegistrarEntregas()
    {
        // Every marked row is checked before any order is registered, so a missing name or
        // signature stops the whole batch and reports the first offending order.
        var marcadas = EntregasPendientes.Where(e => e.Incluir).ToList();
        if (marcadas.Count == 0) { EntregasError = "Marca al menos una orden."; return; }
        foreach (var e in marcadas)
        {
            if (e.RecibidoPor.Trim().Length < 3) { EntregasError = $"Orden N° {e.Numero}: escribe el nombre de quien recibió."; return; }
            if (!e.Firmado) { EntregasError = $"Orden N° {e.Numero}: confirma que el cliente firmó el comprobante."; return; }
        }
        var fallados = new List<string>();
        var ok = 0;
        foreach (var e in marcadas)
        {
            // A null result means success; any other value is the reason for the failure. One
            // failed order does not stop the rest.
            var r = ProduccionService.RegistrarEntrega(e.Id, e.RecibidoPor, e.Rut, e.Firmado);
            if (r != null) fallados.Add($"N° {e.Numero}: {r}"); else ok++;
        }
        // If every order failed, the modal stays open with the reasons. Otherwise it closes, the
        // list reloads, and any failures are added to the status as an error. For example, 3
        // marked orders with 1 failure give "2 entregas registradas. No se pudo: N° …".
        if (fallados.Count > 0 && ok == 0) { EntregasError = string.Join(" ", fallados); return; }
        EntregasAbierto = false;
        Buscar();
        Aviso((ok == 1 ? "Entrega registrada." : $"{ok} entregas registradas.")
              + (fallados.Count > 0 ? " No se pudo: " + string.Join(" ", fallados) : ""), fallados.Count > 0);
    }
}
