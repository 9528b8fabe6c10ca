/*
 * Drives a three-tab screen for moving stock from the session's branch to other branches and for
 * issuing transport guides. On the transfer tab, a search fills Origen with this branch's stock.
 * Mover shifts the marked quantities into DestinoFilas and lowers each source row's visible stock,
 * and Guardar sends those lines to TraspasoService, which returns a voucher number. The query tab
 * groups recorded transfer lines by voucher, loads a voucher's lines when a row is selected, and
 * can print or annul a voucher. The guides tab builds a guide either from a transfer just saved
 * (voucher fixed, stock already moved) or by hand from DestinoFilas and product searches,
 * validates it, and emits it through TerrenoService. The tabs share Destinos, DestinoSel,
 * DestinoFilas and the _guiaComprobante field, so resetting one tab can change what another shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class TraspasosViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Every notice and confirmation goes through this object; the follow-up work is passed to
    /// Avisar and Confirmar as callbacks, so code after those calls does not wait for the user's
    /// answer.
    /// </summary>
    public DialogoInv Dialogo { get; } = new();

    /// <summary>0 = «Traspaso» · 1 = «Consulta de traspasos» · 2 = «Guías de despacho».</summary>
    [ObservableProperty] private int pestania;

    // Pestaña «Traspaso» (coord_traspaso): entrega con un documento por destino.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SinDestinosActivos))]
    private List<TraspasoSucursalItem> destinos = new();     // fila 0 = «Sucursal Destino …»
    /// <summary>
    /// Item 0 of Destinos is the «Sucursal Destino …» placeholder with Id 0, which Mover and
    /// Guardar treat as "no destination chosen".
    /// </summary>
    [ObservableProperty]
    private TraspasoSucursalItem? destinoSel;

    /// <summary>La sucursal de origen es siempre la de la sesión.</summary>
    public string SucursalOrigen => Session.SucursalNombre;

    /// <summary>true si no hay ninguna sucursal destino activa.</summary>
    public bool SinDestinosActivos => !Destinos.Any(d => d.Id != 0 && d.Activo);

    /// <summary>
    /// Any text is accepted; an empty string makes both LIKE patterns '%%', so the search then
    /// returns every product with stock, up to the 50-row limit.
    /// </summary>
    [ObservableProperty] private string buscar = "";
    [ObservableProperty] private List<TraspasoOrigenRow> origen = new();        // stock de esta sucursal
    /// <summary>
    /// Checked only when every enabled row is marked; the user setting it is routed through
    /// OnMarcaGlobalChanged to mark or unmark the rows.
    /// </summary>
    [ObservableProperty] private bool marcaGlobal;
    /// <summary>
    /// Each row keeps a reference to the Origen row it came from, so QuitarDestino can give the
    /// quantity back; one product may appear in several rows.
    /// </summary>
    public ObservableCollection<TraspasoDestinoRow> DestinoFilas { get; } = new();

    // Pestaña «Consulta de traspasos»: traspasos ya hechos por comprobante.
    // Por defecto el día de hoy.
    [ObservableProperty] private DateTime? desde = DateTime.Today;
    /// <summary>
    /// Both dates can be cleared to null; BuscarConsulta then uses today for the missing end.
    /// </summary>
    [ObservableProperty] private DateTime? hasta = DateTime.Today;
    [ObservableProperty] private TraspasoSucursalItem? sucursalFiltroSel;           // fila 0 = «Todas …»
    /// <summary>
    /// Parsed as a whole number in BuscarConsulta; empty or non-numeric text becomes 0, which turns
    /// the voucher filter off.
    /// </summary>
    [ObservableProperty] private string compFiltro = "";
    [ObservableProperty] private List<TraspasoSucursalItem> sucursalesFiltro = new();
    /// <summary>
    /// Replaced as a whole list by each search, so bindings refresh through the property change
    /// rather than through collection events.
    /// </summary>
    [ObservableProperty] private List<TraspasoComprobanteRow> comprobantes = new();
    /// <summary>
    /// Setting this loads the voucher's lines through OnComprobanteSelChanged, unless
    /// _cargandoConsulta is set.
    /// </summary>
    [ObservableProperty] private TraspasoComprobanteRow? comprobanteSel;
    [ObservableProperty] private List<TraspasoDetalleRow> detalle = new();
    /// <summary>
    /// Reset to this text with a dash whenever a new query clears the selection.
    /// </summary>
    [ObservableProperty] private string tituloDetalle = "Detalle del comprobante N° -";
    [ObservableProperty] private string mensajeConsulta = "";
    [ObservableProperty] private string mensajeDetalle = "";

    /// <summary>
    /// Entering the guides tab (index 2) reloads the issued-guide list so it includes guides
    /// emitted since the last load.
    /// </summary>
    partial void OnPestaniaChanged(int value) { if (value == 2) CargarGuias(); }

    /// <summary>
    /// CargarSucursales always puts a placeholder at index 0 of both lists, so indexing [0] here
    /// cannot fail even when no other branches exist.
    /// </summary>
    public TraspasosViewModel()
    {
        CargarSucursales();
        DestinoSel = Destinos[0];
        SucursalFiltroSel = SucursalesFiltro[0];
    }

    /// <summary>
    /// Reloads the branch lists and keeps the user's selections by Id; if the selected branch has
    /// disappeared from the query, the selection falls back to the placeholder. For example,
    /// destination Id 7 is reselected by matching Id 7 in the new list.
    /// </summary>
    public void Refrescar()
    {
        // The Ids are captured first because CargarSucursales builds new item instances, so the
        // old references would no longer match anything in the new lists.
        long dest = DestinoSel?.Id ?? 0, filtro = SucursalFiltroSel?.Id ?? 0;
        CargarSucursales();
        DestinoSel = Destinos.FirstOrDefault(d => d.Id == dest) ?? Destinos[0];
        SucursalFiltroSel = SucursalesFiltro.FirstOrDefault(d => d.Id == filtro) ?? SucursalesFiltro[0];
    }

    /// <summary>
    /// Builds the destination list and the query-filter list from one query that leaves out the
    /// session branch and deleted branches, ordered by name.
    /// </summary>
    private void CargarSucursales()
    {
        // «Sucursal Destino …» y «Todas …», y todas las sucursales salvo la de origen.
        var d = new List<TraspasoSucursalItem> { new(0, "Sucursal Destino …", false) };
        // The filter list marks every branch as active because it only narrows the history, and
        // past transfers to a now-inactive branch must still be findable.
        var f = new List<TraspasoSucursalItem> { new(0, "Todas …", true) };
        // The connection is disposed when the method returns, after both lists are built.
        using var c = Db.Open();
        // Las inactivas figuran en el destino marcadas «(INACTIVA)»; el activo viaja en el
        // ítem para que no se pueda mover ni guardar hacia ellas.
        foreach (var r in Db.Query(c,
            "SELECT id, nombre, activo FROM sucursales WHERE id <> $o AND IFNULL(borrado, 0) = 0 ORDER BY nombre",
            ("$o", Session.SucursalId)))
        {
            long id = Convert.ToInt64(r["id"]);
            string nombre = Convert.ToString(r["nombre"]) ?? "";
            // Only the stored value 1 counts as active; 0 or any other value makes the branch
            // inactive.
            bool activo = Convert.ToInt64(r["activo"]) == 1;
            d.Add(new TraspasoSucursalItem(id, activo ? nombre : nombre + " (INACTIVA)", activo));
            f.Add(new TraspasoSucursalItem(id, nombre, true));
        }

        // Assigning new lists raises the change notifications, and Destinos also notifies
        // SinDestinosActivos.
        Destinos = d;
        SucursalesFiltro = f;
    }

    // ——— Pestaña «Traspaso» —————————————————————————————

    /// <summary>Marca o desmarca todas las filas habilitadas de la grilla.</summary>
    public void MarcarTodas(bool marcar)
    {
        // Disabled rows (those with no stock left) are never marked, so they cannot be moved.
        foreach (var f in Origen.Where(f => f.Habilitado))
            f.Marcado = marcar;
        // Recomputed afterwards so the header checkbox matches the rows, for example staying
        // unchecked when no row is enabled.
        RevisarMarcaGlobal();
    }

    /// <summary>
    /// Recomputes the header checkbox: it is true only when at least one row is enabled and every
    /// enabled row is marked. With 3 enabled rows and 2 marked it is false; with 0 enabled rows it
    /// is also false.
    /// </summary>
    public void RevisarMarcaGlobal()
    {
        // The flag stops OnMarcaGlobalChanged from marking the rows again while this value is
        // being set; the finally block clears it even if the count throws.
        _marcandoTodas = true;
        try
        {
            int habilitadas = Origen.Count(f => f.Habilitado);
            MarcaGlobal = habilitadas > 0 && Origen.Count(f => f.Habilitado && f.Marcado) == habilitadas;
        }
        finally { _marcandoTodas = false; }
    }

    // Evita que el cambio de MarcaGlobal hecho en RevisarMarcaGlobal vuelva a marcar las filas.
    private bool _marcandoTodas;

    /// <summary>
    /// Runs when MarcaGlobal changes; a change made by the user's click is applied to all rows,
    /// while a change made inside RevisarMarcaGlobal is ignored, which prevents a loop.
    /// </summary>
    partial void OnMarcaGlobalChanged(bool value)
    {
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }

    /// <summary>
    /// Replaces the grid with up to 50 products that have positive stock in this branch and match
    /// the text by name or code. Quantities already prepared for moving are subtracted.
    /// </summary>
    [RelayCommand]
    private void BuscarProductos()
    {
        string texto = Buscar.Trim();
        var lista = new List<TraspasoOrigenRow>();
        try
        {
            // The connection covers the whole read loop; a failure anywhere jumps to the catch,
            // which leaves the old grid and search text in place.
            using var c = Db.Open();
            // Existencia contable: el stock real menos lo ya preparado para enviar.
            foreach (var r in Db.Query(c, @"
                SELECT p.id, p.codigo, p.nombre, i.stock
                  FROM inventarios i
                  JOIN productos p ON p.id = i.producto_id
                 WHERE i.sucursal_id = $o AND i.stock > 0
                   AND (p.nombre LIKE '%' || $t || '%' OR p.codigo LIKE '%' || $t || '%')
                 ORDER BY p.nombre
                 LIMIT 50",
                ("$o", Session.SucursalId), ("$t", texto)))
            {
                var f = new TraspasoOrigenRow
                {
                    ProductoId = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Stock = Convert.ToDouble(r["stock"]),
                };
                // Each row gets RevisarMarcaGlobal as its AlMarcar callback so the header checkbox
                // can be recomputed from the row side.
                f.AlMarcar = RevisarMarcaGlobal;
                // Al volver a buscar se descuenta lo ya movido a destino, para no
                // prepararlo de nuevo.
                double reservado = DestinoFilas.Where(d => d.ProductoId == f.ProductoId).Sum(d => d.Cantidad);
                if (reservado > 0)
                {
                    f.Stock = InvComun.RedCantidad(f.Stock - reservado);
                    f.Habilitado = f.Stock > 0;
                    // Las filas destino de este producto pasan a apuntar a la nueva fila de origen.
                    foreach (var d in DestinoFilas.Where(d => d.ProductoId == f.ProductoId).ToList())
                    {
                        // The row is replaced in place rather than edited, so the collection
                        // raises a change and the new row points at the fresh source row. The
                        // ToList above is needed because the indexer changes the collection during
                        // the loop.
                        int i = DestinoFilas.IndexOf(d);
                        DestinoFilas[i] = new TraspasoDestinoRow { Origen = f, Cantidad = d.Cantidad };
                    }
                }
                // Products whose whole stock is already prepared are still listed, but disabled.
                lista.Add(f);
            }
        }
        catch (Exception e) { Dialogo.Avisar(e.Message); return; }
        // Applied only after the loop succeeds, then the header checkbox is recomputed and the
        // search box is cleared for the next entry.
        Origen = lista;
        RevisarMarcaGlobal();
        Buscar = "";
    }

    /// <summary>
    /// Validates the destination, then moves each marked, enabled row's typed quantity into
    /// DestinoFilas and lowers that row's stock. For example, stock 10 with quantity 4 leaves 6 and
    /// adds a destination row of 4; quantity 10 leaves 0 and disables the row.
    /// </summary>
    [RelayCommand]
    private void Mover()
    {
        // Chequear que la sucursal destino esté activa antes de preparar el traslado.
        if (DestinoSel is null || (DestinoSel.Id != 0 && !DestinoSel.Activo))
        {
            // A null selection also lands here and gets the inactive-branch message.
            Dialogo.Avisar("La sucursal destino está inactiva. Seleccione una sucursal activa.");
            return;
        }
        // Id 0 is the placeholder row, so no real branch has been chosen.
        if (DestinoSel!.Id == 0) { Dialogo.Avisar("Seleccione sucursal destino"); return; }
        // A snapshot is taken because the loop clears Marcado on the rows it processes.
        var marcados = Origen.Where(f => f.Marcado && f.Habilitado).ToList();
        if (marcados.Count == 0) { Dialogo.Avisar("Seleccione al menos un producto"); return; }

        var problemas = new List<string>();
        foreach (var f in marcados)
        {
            // Text that cannot be read, or that rounds to 0 or less, unmarks the row without any
            // message.
            double qty = InvComun.LeerCantidad(f.CantidadTexto, out double c) ? InvComun.RedCantidad(c) : 0;
            if (qty <= 0) { f.Marcado = false; continue; }
            // The check uses the stock left after earlier moves, so repeated moves cannot exceed
            // the original stock.
            if (f.Stock < qty)
            {
                problemas.Add($"Stock insuficiente para “{f.Nombre}” (disp. {f.StockTexto})");
                f.Marcado = false;
                continue;
            }
            // Cada pasada agrega una fila nueva en destino, aunque el producto ya esté allí.
            DestinoFilas.Add(new TraspasoDestinoRow { Origen = f, Cantidad = qty });
            // Rounding after each subtraction keeps repeated moves from leaving tiny leftover
            // amounts.
            f.Stock = InvComun.RedCantidad(f.Stock - qty);
            if (f.Stock <= 0) f.Habilitado = false;
            f.Marcado = false;
        }
        RevisarMarcaGlobal();
        // Insufficient-stock rows are reported together in one notice, one per line, after the
        // rows that could move have moved.
        if (problemas.Count > 0) Dialogo.Avisar(string.Join("\n", problemas));
    }

    /// <summary>
    /// Undoes one prepared line: the quantity goes back to its source row, which is enabled again.
    /// For example, a disabled row at 0 with a 4-unit line becomes 4 and selectable.
    /// </summary>
    public void QuitarDestino(TraspasoDestinoRow fila)
    {
        fila.Origen.Stock = InvComun.RedCantidad(fila.Origen.Stock + fila.Cantidad);
        fila.Origen.Habilitado = true;
        DestinoFilas.Remove(fila);
        RevisarMarcaGlobal();
    }

    /// <summary>
    /// Validates the destination and that something is prepared, asks for confirmation, and then
    /// records the transfer through TraspasoService. Success resets the tab, prints the voucher,
    /// and may offer a transport guide.
    /// </summary>
    [RelayCommand]
    private void Guardar()
    {
        // La sucursal destino debe existir y estar activa.
        if (DestinoSel is null || (DestinoSel.Id != 0 && !DestinoSel.Activo))
        {
            Dialogo.Avisar("La sucursal destino está inactiva. Seleccione una sucursal activa.");
            return;
        }
        if (DestinoSel!.Id == 0) { Dialogo.Avisar("Seleccione sucursal destino"); return; }
        if (DestinoFilas.Count == 0) { Dialogo.Avisar("No hay productos para traspasar"); return; }

        // The Id and the lines are copied before the confirmation because the callbacks run later,
        // and LimpiarPestanaTraspaso clears DestinoFilas before the guide offer uses the lines.
        long destinoId = DestinoSel.Id;
        // Several rows for the same product are sent as separate lines, not merged.
        var lineas = DestinoFilas.Select(d => (d.ProductoId, d.Cantidad)).ToList();
        Dialogo.Confirmar("Traspaso", "¿Está seguro de comenzar el traspaso?", () =>
        {
            // El servicio registra el traspaso y devuelve el comprobante, o el error.
            var (comp, e) = TraspasoService.Ejecutar(destinoId, lineas);
            // A non-null error means the transfer was not recorded; an empty or blank message is
            // replaced with a generic one, and the prepared lines stay on screen.
            if (e is not null)
            {
                Dialogo.Avisar(string.IsNullOrWhiteSpace(e) ? "Error en servidor" : e);
                return;
            }

            var destinoGuia = DestinoSel;   // se pierde al limpiar el formulario
            // Resetting the tab sets DestinoSel back to the placeholder, which is why destinoGuia
            // was captured just above.
            LimpiarPestanaTraspaso();
            // The voucher printing and the guide offer are passed as the notice's callback, not
            // run straight away.
            Dialogo.Avisar($"Traspaso registrado\nComprobante N° {comp}", () =>
            {
                // The guide offer depends on Session.TerrenoActivo(); otherwise only the voucher
                // is printed.
                Imprimir(comp);
                // Con terreno activo se ofrece emitir la guía de traslado con las mismas líneas.
                if (Session.TerrenoActivo() && destinoGuia is not null)
                    Dialogo.Confirmar("Guía de traslado", "¿Generar la guía de traslado de este traspaso?",
                        () => AbrirGuiaDeTraspaso(comp, destinoGuia,
                            lineas.Select(l => (l.Item1, l.Item2)).ToList()), "Generar guía", "Ahora no");
            });
        }, "Aceptar", "Cancelar");
    }

    /// <summary>
    /// Returns the transfer tab to its starting state: empty grid and search, no prepared lines,
    /// and the placeholder destination.
    /// </summary>
    private void LimpiarPestanaTraspaso()
    {
        Buscar = "";
        Origen = new List<TraspasoOrigenRow>();
        DestinoFilas.Clear();
        DestinoSel = Destinos[0];
        RevisarMarcaGlobal();
    }

    /// <summary>
    /// Shared by Guardar and the query tab; a null voucher text means the service found nothing for
    /// that number.
    /// </summary>
    private void Imprimir(long comprobante)
    {
        // El voucher lo dibuja el servicio; esta ventana solo lo entrega para imprimir.
        string? voucher = TraspasoService.GenerarComprobante(comprobante);
        if (voucher is null) { Dialogo.Avisar("Sin datos."); return; }
        Plataforma.MostrarVoucherTexto(voucher);
    }

    // ——— Pestaña «Consulta de traspasos» ——————————————

    private bool _cargandoConsulta;

    /// <summary>
    /// Loads the product lines of the selected voucher into Detalle. It is skipped while
    /// BuscarConsulta clears the selection and when the selection becomes null.
    /// </summary>
    partial void OnComprobanteSelChanged(TraspasoComprobanteRow? value)
    {
        // Without the flag, clearing the selection in BuscarConsulta would trigger a detail load
        // for nothing.
        if (_cargandoConsulta || value is null) return;
        TituloDetalle = $"Detalle del comprobante N° {value.Comprobante}";
        var filas = new List<TraspasoDetalleRow>();
        try
        {
            using var c = Db.Open();
            foreach (var r in Db.Query(c, @"
                SELECT p.codigo, p.nombre, td.cantidad
                  FROM traslados_detalle td
                  JOIN productos p ON p.id = td.producto_id
                 WHERE td.comprobante_id = $c
                 ORDER BY p.nombre",
                ("$c", value.Comprobante)))
            {
                filas.Add(new TraspasoDetalleRow
                {
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Cantidad = Convert.ToDouble(r["cantidad"]),
                });
            }
        }
        catch (Exception e) { Detalle = new List<TraspasoDetalleRow>(); Dialogo.Avisar(e.Message); return; }

        // Same pattern as the other loaders: a new list is assigned on success, and an empty
        // result shows «Sin datos.».
        Detalle = filas;
        MensajeDetalle = filas.Count == 0 ? "Sin datos." : "";
    }

    /// <summary>
    /// Opens the detail panel for a row. Selection is assigned only when the row differs, since the
    /// same instance would not trigger a reload and its lines are already loaded.
    /// </summary>
    public void VerComprobante(TraspasoComprobanteRow fila)
    {
        if (!ReferenceEquals(ComprobanteSel, fila)) ComprobanteSel = fila;
        if (ComprobanteSel is not null) DetalleTraspasoAbierto = true;
    }

    /// <summary>
    /// Controls the detail panel; it is closed by CerrarDetalleTraspaso and by every new query.
    /// </summary>
    [ObservableProperty] private bool detalleTraspasoAbierto;

    [RelayCommand] private void CerrarDetalleTraspaso() => DetalleTraspasoAbierto = false;

    [RelayCommand]
    private void EliminarSeleccionado()
    {
        // Does nothing when no voucher is selected; Eliminar handles the confirmation itself.
        if (ComprobanteSel is not null) Eliminar(ComprobanteSel);
    }

    /// <summary>
    /// Runs the voucher query. It first clears the selection, the detail and the panel so no lines
    /// from an earlier voucher remain visible.
    /// </summary>
    [RelayCommand]
    private void BuscarConsulta()
    {
        // The flag is held only around the null assignment so OnComprobanteSelChanged skips that
        // one change.
        _cargandoConsulta = true;
        ComprobanteSel = null;
        _cargandoConsulta = false;
        DetalleTraspasoAbierto = false;
        Detalle = new List<TraspasoDetalleRow>();
        TituloDetalle = "Detalle del comprobante N° -";
        MensajeDetalle = "";

        // Dates are sent as yyyy-MM-dd so they compare as text with SQLite's date(td.fecha); a
        // start after the end simply returns no rows.
        string fd = (Desde ?? DateTime.Today).ToString("yyyy-MM-dd");
        string fh = (Hasta ?? DateTime.Today).ToString("yyyy-MM-dd");
        // The TryParse result is ignored because a failed parse already leaves comp at 0, the "no
        // filter" value.
        long.TryParse(CompFiltro.Trim(), out long comp);

        // Agrupa por comprobante —un traspaso genera una fila de «traslado» por producto,
        // todas con el mismo comprobante_id. Se excluyen anuladas.
        var filas = new List<TraspasoComprobanteRow>();
        try
        {
            using var c = Db.Open();
            // $dest 0 (the «Todas …» row) and $comp 0 each disable their filter; vouchers with Id
            // 0 and annulled lines are excluded, MIN(fecha) dates each voucher, and SUM(cantidad)
            // is its total in units.
            foreach (var r in Db.Query(c, @"
                SELECT td.comprobante_id, MIN(td.fecha) AS fecha, so.nombre AS origen, sd.nombre AS destino,
                       SUM(td.cantidad) AS total
                  FROM traslados_detalle td
                  JOIN sucursales so ON so.id = td.sucursal_origen_id
                  JOIN sucursales sd ON sd.id = td.sucursal_destino_id
                 WHERE date(td.fecha) BETWEEN $fd AND $fh
                   AND td.comprobante_id <> 0
                   AND td.estado <> 'ANULADO'
                   AND ($dest = 0 OR td.sucursal_destino_id = $dest)
                   AND ($comp = 0 OR td.comprobante_id = $comp)
                 GROUP BY td.comprobante_id
                 ORDER BY fecha DESC, td.comprobante_id DESC",
                ("$fd", fd), ("$fh", fh), ("$dest", SucursalFiltroSel?.Id ?? 0), ("$comp", comp)))
            {
                filas.Add(new TraspasoComprobanteRow
                {
                    Comprobante = Convert.ToInt64(r["comprobante_id"]),
                    Fecha = InvComun.Fecha(r["fecha"]),
                    Origen = Convert.ToString(r["origen"]) ?? "",
                    Destino = Convert.ToString(r["destino"]) ?? "",
                    Total = Convert.ToDouble(r["total"]),
                });
            }
        }
        catch (Exception e) { Comprobantes = new List<TraspasoComprobanteRow>(); Dialogo.Avisar(e.Message); return; }

        // An empty result shows «Sin resultados.»; a failure empties the table and shows the
        // exception message instead.
        Comprobantes = filas;
        MensajeConsulta = filas.Count == 0 ? "Sin resultados." : "";
    }

    [RelayCommand]
    private void ImprimirSeleccionado()
    {
        // Printing needs a selected voucher; a missing one gets a notice instead of an empty
        // print.
        if (ComprobanteSel is null) { Dialogo.Avisar("Seleccione un comprobante en la tabla"); return; }
        Imprimir(ComprobanteSel.Comprobante);
    }

    /// <summary>
    /// Asks before annulling the voucher through TraspasoService. On success it reruns the query,
    /// and because the query leaves out annulled lines, the voucher drops out of the table.
    /// </summary>
    public void Eliminar(TraspasoComprobanteRow fila)
    {
        long comp = fila.Comprobante;
        Dialogo.Confirmar("Eliminar", $"¿Eliminar el comprobante N° {comp}?", () =>
        {
            // Anula el comprobante en el servicio.
            string? e = TraspasoService.Anular(comp);
            // Any non-null string is an error; blank ones are replaced with a generic message and
            // the table is left as it was.
            if (e is not null) { Dialogo.Avisar(string.IsNullOrWhiteSpace(e) ? "Error al eliminar" : e); return; }
            Dialogo.Avisar("Comprobante eliminado");
            BuscarConsulta();
        }, "Eliminar", "Cancelar", true);
    }

    // ------------------------------------------------------------------
    // PESTAÑA «GUÍAS DE DESPACHO»: guías de traslado y de despacho (terreno).
    // ------------------------------------------------------------------

    [ObservableProperty] private bool guiaAbierta;
    /// <summary>
    /// An ObservableCollection, but GuiaHayLineas and GuiaSinLineas are computed properties, so
    /// every add or remove is followed by AvisarLineas.
    /// </summary>
    public ObservableCollection<GuiaLineaRow> GuiaLineas { get; } = new();
    [ObservableProperty] private string guiaBuscar = "";
    [ObservableProperty] private List<GuiaProductoItem> guiaResultados = new();
    [ObservableProperty] private string guiaBuscarAviso = "";
    /// <summary>
    /// Driver name, driver RUT and plate are filled from saved preferences when a guide opens and
    /// saved again after each successful guide.
    /// </summary>
    [ObservableProperty] private string guiaChofer = "";
    [ObservableProperty] private string guiaChoferRut = "";
    [ObservableProperty] private string guiaPatente = "";
    /// <summary>
    /// The observation is cleared on every opening and sent trimmed with the guide.
    /// </summary>
    [ObservableProperty] private string guiaObservacion = "";

    /// <summary>true: traslado a otra sucursal del terreno · false: despacho a cliente.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(GuiaEsDespacho), nameof(GuiaBoton), nameof(GuiaAyudaTipo))]
    private bool guiaEsTraslado = true;
    /// <summary>
    /// Suited to a radio-button pair: setting true switches to dispatch, while setting false does
    /// nothing because selecting the other option sets GuiaEsTraslado itself.
    /// </summary>
    public bool GuiaEsDespacho { get => !GuiaEsTraslado; set { if (value) GuiaEsTraslado = false; } }

    /// <summary>
    /// Used only for transfer guides; it must be a real, active branch when validated.
    /// </summary>
    [ObservableProperty] private TraspasoSucursalItem? guiaDestinoSel;

    [ObservableProperty] private string guiaClienteBuscar = "";
    [ObservableProperty] private List<GuiaClienteItem> guiaClientes = new();
    [ObservableProperty][NotifyPropertyChangedFor(nameof(GuiaHayCliente), nameof(GuiaSinCliente))]
    private GuiaClienteItem? guiaCliente;
    /// <summary>
    /// Both raised through GuiaCliente's change notification, so the view can switch between the
    /// client search and the chosen client.
    /// </summary>
    public bool GuiaHayCliente => GuiaCliente != null;
    public bool GuiaSinCliente => GuiaCliente == null;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(GuiaHayError))] private string guiaError = "";
    /// <summary>
    /// Any non-empty GuiaError shows the error area; most edits clear it again.
    /// </summary>
    public bool GuiaHayError => GuiaError.Length > 0;

    /// <summary>
    /// Not raised automatically; AvisarLineas raises both after GuiaLineas changes.
    /// </summary>
    public bool GuiaHayLineas => GuiaLineas.Count > 0;
    public bool GuiaSinLineas => GuiaLineas.Count == 0;
    /// <summary>
    /// Button text and help text follow the guide type and are notified by GuiaEsTraslado.
    /// </summary>
    public string GuiaBoton => GuiaEsTraslado ? "Generar guía de traslado" : "Generar guía de despacho";
    public string GuiaAyudaTipo => GuiaEsTraslado
        ? "Mueve el stock a la bodega de destino ahora (queda su comprobante de traspaso) y emite la guía."
        : "Va a un cliente y se factura después. No descuenta stock: se descuenta al facturar.";

    /// <summary>Aviso a las pantallas de las listas que muestra la guía.</summary>
    private void AvisarLineas()
    {
        // Needed because a collection change does not raise property changes for these computed
        // flags.
        OnPropertyChanged(nameof(GuiaHayLineas));
        OnPropertyChanged(nameof(GuiaSinLineas));
    }

    // — la guía que se emite al guardar el traspaso —
    //
    // Al guardar el traspaso se ofrece emitir su guía de traslado con el comprobante y
    // las mismas líneas con las que se movió el stock.

    /// <summary>0 si el documento se está armando a mano desde Guías.</summary>
    private long _guiaComprobante;
    /// <summary>
    /// These three follow the plain _guiaComprobante field, so they are refreshed only through
    /// FijarComprobante.
    /// </summary>
    public bool GuiaLibre => _guiaComprobante == 0;
    public bool GuiaDeComprobante => _guiaComprobante > 0;
    public string GuiaComprobanteTexto => _guiaComprobante > 0
        ? $"Guía del traspaso comprobante N° {_guiaComprobante}: el stock ya se movió; solo faltan los datos del transporte."
        : "";

    /// <summary>
    /// Sets the voucher the guide belongs to (0 for a guide built by hand) and notifies every
    /// property derived from it.
    /// </summary>
    private void FijarComprobante(long comp)
    {
        _guiaComprobante = comp;
        OnPropertyChanged(nameof(GuiaLibre));
        OnPropertyChanged(nameof(GuiaDeComprobante));
        OnPropertyChanged(nameof(GuiaComprobanteTexto));
    }

    /// <summary>La guía del traspaso recién guardado: un traslado a la bodega de destino,
    /// con las líneas que se movieron.</summary>
    public void AbrirGuiaDeTraspaso(long comprobante, TraspasoSucursalItem destino,
                                    IReadOnlyList<(long ProductoId, double Cantidad)> lineas)
    {
        // AbrirGuia runs first to reset the form and restore the transport data, then its prepared
        // lines are replaced with the saved transfer's lines. The voucher is fixed last because
        // AbrirGuia sets it to 0.
        AbrirGuia();
        GuiaLineas.Clear();
        try
        {
            using var c = Db.Open();
            foreach (var (prod, qty) in lineas)
            {
                // One lookup per line; a product that is not found leaves empty code and name but
                // keeps its quantity.
                var p = Db.Query(c, "SELECT codigo, nombre FROM productos WHERE id = $p", ("$p", prod))
                    .FirstOrDefault();
                // Stock is set to the moved quantity; the stock check in ValidarGuia only applies
                // to guides built by hand, so it does not block these lines.
                GuiaLineas.Add(new GuiaLineaRow
                {
                    ProductoId = prod,
                    Codigo = Convert.ToString(p?["codigo"]) ?? "",
                    Nombre = Convert.ToString(p?["nombre"]) ?? "",
                    Stock = qty,
                    CantidadTexto = Cant(qty),
                });
            }
        }
        catch (Exception e) { GuiaError = e.Message; }
        // El tipo se fija antes que el destino.
        GuiaEsTraslado = true;
        // The instance from Destinos is preferred so the selector matches one of its own items;
        // the passed item is used if no Id matches.
        GuiaDestinoSel = Destinos.FirstOrDefault(d => d.Id == destino.Id) ?? destino;
        FijarComprobante(comprobante);
        // Raised after all lines are added, since GuiaLineas changes do not notify the line-count
        // flags.
        AvisarLineas();
    }

    /// <summary>El documento armado a mano: las líneas salen de lo preparado en destino;
    /// el chofer y la patente, de la última guía emitida.</summary>
    [RelayCommand]
    private void AbrirGuia()
    {
        // Putting the guide in manual mode means emitting it will also record a new transfer.
        FijarComprobante(0);
        // La guía toma lo preparado en «Traspaso» con «Mover a destino»; si no hay nada
        // preparado, arranca en blanco.
        GuiaLineas.Clear();
        // Lines for the same product in DestinoFilas are merged, so prepared rows of 3 and 2 units
        // of one product become a single line of 5.
        foreach (var d in DestinoFilas)
        {
            var existente = GuiaLineas.FirstOrDefault(l => l.ProductoId == d.ProductoId);
            if (existente != null)
            {
                // Mismo producto en varias filas: se suman las cantidades.
                InvComun.LeerCantidad(existente.CantidadTexto, out double antes);
                existente.CantidadTexto = Cant(antes + d.Cantidad);
            }
            else
            {
                // Stock is the source amount before preparation: a source row now at 5 with
                // prepared rows of 3 and 2 gives 10, the most the manual transfer can carry.
                GuiaLineas.Add(new GuiaLineaRow
                {
                    ProductoId = d.ProductoId,
                    Codigo = d.Codigo,
                    Nombre = d.Nombre,
                    // Stock de origen antes de mover: el traslado no puede superarlo.
                    Stock = InvComun.RedCantidad(d.Origen.Stock + DestinoFilas
                        .Where(x => x.ProductoId == d.ProductoId).Sum(x => x.Cantidad)),
                    CantidadTexto = Cant(d.Cantidad),
                    PrecioTexto = Precio(PrecioNeto(d.ProductoId)),
                });
            }
        }
        GuiaBuscar = "";
        GuiaResultados = new List<GuiaProductoItem>();
        GuiaBuscarAviso = "";
        // These preferences are written only by RecordarTransporte after a successful guide, so
        // the last used driver and vehicle come back.
        GuiaChofer = Prefs.GetTexto("guia_chofer", "");
        GuiaChoferRut = Prefs.GetTexto("guia_chofer_rut", "");
        GuiaPatente = Prefs.GetTexto("guia_patente", "");
        GuiaObservacion = "";
        GuiaEsTraslado = true;
        // The destination is the selected transfer destination if it is real and active. Otherwise
        // it is the single active branch when exactly one exists, and the placeholder in every
        // other case.
        var unicoActivo = Destinos.FirstOrDefault(d => d.Id != 0 && d.Activo);
        var destino = DestinoSel is { Id: > 0, Activo: true }
            ? DestinoSel
            : unicoActivo != null && Destinos.Count(d => d.Id != 0 && d.Activo) == 1
                ? unicoActivo
                : Destinos[0];
        GuiaDestinoSel = destino;
        GuiaClienteBuscar = "";
        GuiaClientes = new List<GuiaClienteItem>();
        GuiaCliente = null;
        GuiaError = "";
        AvisarLineas();
        // The guide panel is shown only after every field has been reset.
        GuiaAbierta = true;
    }

    [RelayCommand]
    private void CerrarGuia() => GuiaAbierta = false;

    /// <summary>
    /// Switching the type clears any pending validation message, since it may not apply to the new
    /// type.
    /// </summary>
    [RelayCommand]
    private void GuiaTraslado() { GuiaEsTraslado = true; GuiaError = ""; }

    [RelayCommand]
    private void GuiaDespacho() { GuiaEsTraslado = false; GuiaError = ""; }

    /// <summary>
    /// Rounds with RedCantidad and formats with at most three decimals, dropping trailing zeros, so
    /// a whole 4 shows as "4".
    /// </summary>
    private static string Cant(double c) => InvComun.RedCantidad(c).ToString("0.###", InvComun.Cl);
    /// <summary>
    /// Zero or negative prices become empty text, leaving the field blank for the user to fill in.
    /// </summary>
    private static string Precio(double p) => p > 0 ? InvComun.N0(p) : "";

    /// <summary>Precio de venta neto del producto (el precio de venta guardado lleva IVA).</summary>
    private static double PrecioNeto(long productoId)
    {
        // Divides the stored price by the 1.19 factor and rounds to whole units: 11900 gives
        // 10000. Any error returns 0, which Precio turns into a blank field.
        try
        {
            using var c = Db.Open();
            double bruto = Db.Scalar<double>(c,
                "SELECT IFNULL(precio_venta, 0) FROM productos WHERE id = $p", ("$p", productoId));
            return Math.Round(bruto / 1.19);
        }
        catch { return 0; }
    }

    /// <summary>El mismo buscador de los documentos de venta: nombre o código, no borrados;
    /// el stock se toma de la sucursal de la sesión.</summary>
    [RelayCommand]
    private void GuiaBuscarProductos()
    {
        // Shows up to 8 non-deleted products matching name or code, with an exact code match
        // first. Exactly one result is added to the guide straight away.
        string texto = GuiaBuscar.Trim();
        if (texto.Length == 0)
        {
            GuiaResultados = new List<GuiaProductoItem>();
            GuiaBuscarAviso = "";
            return;
        }
        try
        {
            using var c = Db.Open();
            // The LEFT JOIN keeps products with no inventory row in this branch, showing them with
            // stock 0, and the same 1.19 division as PrecioNeto turns the price into a net price.
            GuiaResultados = Db.Query(c, @"
                SELECT p.id, p.codigo, p.nombre, IFNULL(i.stock, 0) AS stock, IFNULL(p.precio_venta, 0) AS precio
                  FROM productos p LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $o
                 WHERE IFNULL(p.borrado, 0) = 0 AND (p.nombre LIKE '%' || $t || '%' OR p.codigo LIKE '%' || $t || '%')
                 ORDER BY (p.codigo = $t) DESC, p.nombre LIMIT 8",
                ("$o", Session.SucursalId), ("$t", texto))
                .Select(r => new GuiaProductoItem(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "",
                    Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["stock"]),
                    Math.Round(Convert.ToDouble(r["precio"]) / 1.19)))
                .ToList();
            GuiaBuscarAviso = GuiaResultados.Count == 0 ? "No hay productos con «" + texto + "»." : "";
            // A single match is added at once; GuiaAgregar then clears the search box and results.
            if (GuiaResultados.Count == 1) GuiaAgregar(GuiaResultados[0]);
        }
        catch (Exception e) { GuiaResultados = new List<GuiaProductoItem>(); GuiaBuscarAviso = e.Message; }
    }

    /// <summary>
    /// Adds a product to the guide. A product already on it gets one more unit instead of a second
    /// line, for example 2 becomes 3; the search is then cleared.
    /// </summary>
    public void GuiaAgregar(GuiaProductoItem p)
    {
        var existente = GuiaLineas.FirstOrDefault(l => l.ProductoId == p.Id);
        if (existente != null)
        {
            InvComun.LeerCantidad(existente.CantidadTexto, out double c);
            existente.CantidadTexto = Cant(c + 1);
        }
        else GuiaLineas.Add(new GuiaLineaRow
        {
            ProductoId = p.Id, Codigo = p.Codigo, Nombre = p.Nombre, Stock = p.Stock,
            PrecioTexto = Precio(p.PrecioNeto),
        });
        GuiaBuscar = "";
        GuiaResultados = new List<GuiaProductoItem>();
        GuiaBuscarAviso = "";
        GuiaError = "";
        AvisarLineas();
    }

    /// <summary>
    /// Removes the line and refreshes the line-count flags.
    /// </summary>
    public void GuiaQuitar(GuiaLineaRow l)
    {
        GuiaLineas.Remove(l);
        AvisarLineas();
    }

    /// <summary>Busqueda del cliente: no los dados de baja ni los «Inactivo».</summary>
    [RelayCommand]
    private void GuiaBuscarCliente()
    {
        // Fewer than two characters clears the list without querying.
        string texto = GuiaClienteBuscar.Trim();
        if (texto.Length < 2) { GuiaClientes = new List<GuiaClienteItem>(); return; }
        // Keeps only letters and digits for matching against the RUT with dots and hyphens
        // removed, so "1.234-5" is compared as "12345". Text with no digit sends '' and disables
        // the RUT branch.
        string soloRut = new string(texto.Where(char.IsLetterOrDigit).ToArray());
        try
        {
            using var c = Db.Open();
            GuiaClientes = Db.Query(c, @"
                SELECT id, razon_social, rut, direccion, comuna FROM clientes
                 WHERE IFNULL(borrado, 0) = 0 AND estado <> 'Inactivo'
                   AND (razon_social LIKE '%' || $t || '%' OR ($r <> '' AND REPLACE(REPLACE(rut, '.', ''), '-', '') LIKE '%' || $r || '%'))
                 ORDER BY razon_social LIMIT 8",
                ("$t", texto), ("$r", soloRut.Any(char.IsDigit) ? soloRut : ""))
                .Select(r => new GuiaClienteItem(Convert.ToInt64(r["id"]), Convert.ToString(r["razon_social"]) ?? "",
                    Convert.ToString(r["rut"]) ?? "", Convert.ToString(r["direccion"]) ?? "",
                    Convert.ToString(r["comuna"]) ?? ""))
                .ToList();
            // No match is reported in GuiaError with a hint to create the client first.
            GuiaError = GuiaClientes.Count == 0
                ? "No hay clientes con «" + texto + "». Créalo en Clientes y vuelve a buscarlo." : "";
        }
        catch (Exception e) { GuiaClientes = new List<GuiaClienteItem>(); GuiaError = e.Message; }
    }

    /// <summary>
    /// Chooses the client and clears the search box, its results and any error.
    /// </summary>
    public void GuiaElegirCliente(GuiaClienteItem c)
    {
        GuiaCliente = c;
        GuiaClientes = new List<GuiaClienteItem>();
        GuiaClienteBuscar = "";
        GuiaError = "";
    }

    /// <summary>
    /// Clearing the client brings the search back, through GuiaHayCliente and GuiaSinCliente.
    /// </summary>
    [RelayCommand]
    private void GuiaCambiarCliente() => GuiaCliente = null;

    // Cambiar chofer, RUT, patente o destino limpia el error de la guía.
    partial void OnGuiaChoferChanged(string value) => GuiaError = "";
    /// <summary>
    /// Each of these edits clears the guide's error so a stale message does not stay on screen.
    /// </summary>
    partial void OnGuiaChoferRutChanged(string value) => GuiaError = "";
    partial void OnGuiaPatenteChanged(string value) => GuiaError = "";
    partial void OnGuiaDestinoSelChanged(TraspasoSucursalItem? value) => GuiaError = "";

    /// <summary>Patente normalizada: sin guiones ni espacios, en mayúsculas.</summary>
    public static string LimpiarPatente(string? t)
        => new(((t ?? "").ToUpperInvariant()).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Valida la guía: chofer con RUT válido, patente de 5 a 8 caracteres y, según
    /// el tipo, destino (otra sucursal del terreno) o cliente con RUT válido. En el traslado
    /// armado a mano la cantidad no puede superar el stock de origen; en el despacho se exige
    /// el precio neto. Devuelve el mensaje, o "" si la guía puede emitirse.</summary>
    private string ValidarGuia(out List<(long ProductoId, double Cantidad, double Precio)> lineas)
    {
        // Builds the validated lines while checking and stops at the first problem, in the order
        // shown. The caller uses the lines only when the returned message is empty.
        lineas = new();
        if (GuiaLineas.Count == 0) return "Agrega al menos un producto a la guía.";
        foreach (var l in GuiaLineas)
        {
            // Quantities must read as numbers and round to more than 0; the rounded value is what
            // goes into the lines.
            if (!InvComun.LeerCantidad(l.CantidadTexto, out double c) || InvComun.RedCantidad(c) <= 0)
                return "Escribe la cantidad de «" + l.Nombre + "» (un número mayor que 0).";
            c = InvComun.RedCantidad(c);
            double p = 0;
            // Stock is checked only for transfer guides built by hand, since a voucher's stock has
            // already moved. Transfer lines keep a price of 0; dispatch lines need a net price
            // above 0.
            if (GuiaEsTraslado)
            { if (GuiaLibre && c > l.Stock)
                return "De «" + l.Nombre + "» hay " + l.StockTexto + " en " + SucursalOrigen
                    + ": no se pueden trasladar " + Cant(c) + "."; }
            else if (!InvComun.LeerNumero(l.PrecioTexto, out p) || p <= 0)
                return "Escribe el precio neto de «" + l.Nombre + "»: con él se factura después.";
            lineas.Add((l.ProductoId, c, p));
        }
        // Driver name must have at least 3 characters after trimming; the RUT check is delegated
        // to ClienteSii.RutValido.
        if (GuiaChofer.Trim().Length < 3) return "Escribe el nombre del chofer.";
        if (!ClienteSii.RutValido(GuiaChoferRut)) return "El RUT del chofer no es válido (revisa el dígito verificador).";
        // La patente es obligatoria (5 a 8 caracteres).
        int largo = LimpiarPatente(GuiaPatente).Length;
        // The length is counted after normalising, so "AB-CD 12" becomes "ABCD12", 6 characters,
        // and passes.
        if (largo < 5 || largo > 8) return "Escribe la patente del vehículo (por ejemplo ABCD12).";
        if (GuiaEsTraslado)
        {
            // Id 0 or less is the placeholder, so a real branch is required; an inactive one is
            // rejected separately.
            if (GuiaDestinoSel == null || GuiaDestinoSel.Id <= 0) return "Elige la bodega de destino.";
            if (!GuiaDestinoSel.Activo) return "La bodega de destino está inactiva: elige una activa.";
        }
        else
        {
            // Dispatch needs a chosen client whose stored RUT is valid.
            if (GuiaCliente == null) return "Busca y elige el cliente al que va la carga.";
            if (!ClienteSii.RutValido(GuiaCliente.Rut))
                return "«" + GuiaCliente.RazonSocial + "» no tiene un RUT válido en su ficha: corrígelo en Clientes para poder facturarle después.";
        }
        return "";
    }

    [RelayCommand]
    private void GenerarGuia()
    {
        // The validation message is stored in GuiaError, which is what the view shows; the user
        // only gets a confirmation when it is empty.
        GuiaError = ValidarGuia(out var lineas);
        if (GuiaError.Length > 0) return;
        // Values are trimmed and the plate is normalised now, so what is confirmed is exactly what
        // gets emitted and remembered.
        string chofer = GuiaChofer.Trim(), rutChofer = GuiaChoferRut.Trim(), patente = LimpiarPatente(GuiaPatente);
        // The total is the sum of quantities across lines, shown in the confirmation.
        string total = Cant(lineas.Sum(l => l.Cantidad));
        if (GuiaEsTraslado)
        {
            // Destination and lines are captured for the confirmation callback, so later edits to
            // the form do not change what gets emitted.
            var destino = GuiaDestinoSel!;
            Dialogo.Confirmar("Guía de traslado",
                GuiaDeComprobante
                    ? $"Se emite la guía de traslado del comprobante N° {_guiaComprobante} a {destino.Nombre} "
                      + $"({lineas.Count} producto(s), {total} unidades). El stock ya se movió al guardar el traspaso."
                    : $"Se traspasan {lineas.Count} producto(s) ({total} unidades) de {SucursalOrigen} a {destino.Nombre}: "
                      + $"el stock se mueve ahora y se emite la guía de traslado.",
                () => EmitirTraslado(destino, lineas, chofer, rutChofer, patente), "Generar guía", "Volver");
        }
        else
        {
            var cliente = GuiaCliente!;
            Dialogo.Confirmar("Guía de despacho",
                $"Se emite la guía de despacho a {cliente.RazonSocial} por {lineas.Count} producto(s) "
                + $"({total} unidades). Queda por facturar y no descuenta stock.",
                () => EmitirDespacho(cliente, lineas, chofer, rutChofer, patente), "Generar guía", "Volver");
        }
    }

    /// <summary>
    /// Saves the transport data for the next guide; it is called only after a guide has been
    /// created.
    /// </summary>
    private void RecordarTransporte(string chofer, string rut, string patente)
    {
        Prefs.SetTexto("guia_chofer", chofer);
        Prefs.SetTexto("guia_chofer_rut", rut);
        Prefs.SetTexto("guia_patente", patente);
    }

    /// <summary>
    /// Creates a sale-type guide addressed to the client; it does not call TraspasoService, so no
    /// stock moves here. An error stays in the open guide panel.
    /// </summary>
    private void EmitirDespacho(GuiaClienteItem cliente, List<(long ProductoId, double Cantidad, double Precio)> lineas,
                                string chofer, string rutChofer, string patente)
    {
        // Each line goes to the service as a nullable product Id, an empty text field, the
        // quantity and the net price.
        var id = (from l in lineas select ((long?)l.ProductoId, "", l.Cantidad, l.Precio)).ToList();
        var (guiaId, numero, e) = TerrenoService.CrearGuia(DateTime.Today, "Entrega a cliente", null,
            cliente.RazonSocial, cliente.Rut, cliente.Direccion, chofer, null, GuiaObservacion.Trim(), id,
            new TerrenoService.DatosGuia("", "", "", "", null, cliente.Comuna, "")
            { ChoferRut = rutChofer, Patente = patente, Tipo = "VENTA", ClienteId = cliente.Id });
        if (e is not null) { GuiaError = e; return; }
        RecordarTransporte(chofer, rutChofer, patente);
        GuiaAbierta = false;
        Terminar(guiaId, $"Guía de despacho N° {numero} emitida a {cliente.RazonSocial}. Queda por facturar.");
    }

    /// <summary>
    /// Emits a transfer guide. For a guide built by hand it first records the transfer through
    /// TraspasoService to get a voucher; a guide for a saved voucher reuses it.
    /// </summary>
    private void EmitirTraslado(TraspasoSucursalItem destino, List<(long ProductoId, double Cantidad, double Precio)> lineas,
                                string chofer, string rutChofer, string patente)
    {
        // La guía de un traspaso ya guardado no vuelve a mover el stock; la armada a mano lo
        // traspasa ahora, con su comprobante.
        long comp = _guiaComprobante;
        bool movidoAhora = comp == 0;
        if (movidoAhora)
        {
            // If the transfer fails, nothing is recorded and no guide is attempted.
            var (c, err) = TraspasoService.Ejecutar(destino.Id, lineas.Select(l => (l.ProductoId, l.Cantidad)).ToList());
            if (err is not null) { GuiaError = string.IsNullOrWhiteSpace(err) ? "Error en servidor" : err; return; }
            comp = c;
        }
        var id = (from l in lineas select ((long?)l.ProductoId, "", l.Cantidad, l.Precio)).ToList();
        var (guiaId, numero, e) = TerrenoService.CrearGuia(DateTime.Today, "Traslado entre bodegas", null,
            destino.Nombre, "", "", chofer, null, GuiaObservacion.Trim(), id,
            new TerrenoService.DatosGuia()
            { ChoferRut = rutChofer, Patente = patente, Tipo = TerrenoService.TipoTraslado, SucursalDestinoId = destino.Id, Comprobante = comp });
        if (e is not null)
        {
            GuiaError = movidoAhora ? $"El traspaso quedó registrado (comprobante N° {comp}), pero la guía no: {e}" : e;
            // When the transfer went through but the guide failed, fixing the voucher means a
            // retry only emits the guide and does not move the stock a second time; the prepared
            // lines are cleared because they have already moved.
            if (movidoAhora) { FijarComprobante(comp); LimpiarPestanaTraspaso(); }
            return;
        }
        RecordarTransporte(chofer, rutChofer, patente);
        // Lo preparado en «Traspaso» ya se movió con la guía.
        if (movidoAhora) LimpiarPestanaTraspaso();
        GuiaAbierta = false;
        Terminar(guiaId, $"Guía de traslado N° {numero} emitida a {destino.Nombre} (comprobante N° {comp}).");
    }

    /// <summary>
    /// Reloads the issued-guide list, then shows the result; the PDF is opened from the notice's
    /// callback, and a non-null return from AbrirGuiaPdf is shown as a message.
    /// </summary>
    private void Terminar(long guiaId, string texto)
    {
        CargarGuias();
        Dialogo.Avisar(texto, () =>
        {
            string? ab = TerrenoService.AbrirGuiaPdf(guiaId);
            if (ab is not null) Dialogo.Avisar(ab);
        });
    }

    // — la lista de guías emitidas —

    [ObservableProperty] private DateTime? guiasDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// The guide list range starts on the first day of the current month and ends today.
    /// </summary>
    [ObservableProperty] private DateTime? guiasHasta = DateTime.Today;
    [ObservableProperty] private List<GuiaEmitidaRow> guias = new();
    [ObservableProperty] private string guiasResumen = "";

    /// <summary>
    /// Each date change reloads the list immediately.
    /// </summary>
    partial void OnGuiasDesdeChanged(DateTime? value) => CargarGuias();
    partial void OnGuiasHastaChanged(DateTime? value) => CargarGuias();

    /// <summary>
    /// Maps the service's guides into rows: type «Traslado», «Despacho (por facturar)» for sales,
    /// or the guide's own reason otherwise. Driver and driver RUT are joined, skipping empty parts,
    /// and the vehicle is shown when there is no plate.
    /// </summary>
    public void CargarGuias()
    {
        try
        {
            using var c = Db.Open();
            Guias = TerrenoService.Guias(c, GuiasDesde, GuiasHasta, 0)
                .Select(g => new GuiaEmitidaRow
                {
                    Id = g.Id,
                    Numero = g.Numero,
                    Fecha = g.Fecha.ToString("dd-MM-yyyy"),
                    Tipo = g.EsTraslado ? "Traslado" : g.EsVenta ? "Despacho (por facturar)" : g.Motivo,
                    Destino = g.Destinatario,
                    Chofer = string.Join(" · ", new[] { g.Transportista, g.ChoferRut }.Where(x => x.Length > 0)),
                    // Si la guía no tiene patente, se muestra el vehículo.
                    Patente = g.Patente.Length > 0 ? g.Patente : g.Vehiculo,
                    Lineas = g.Lineas.Count,
                    Estado = g.Anulada ? "ANULADA" : "EMITIDA",
                    Anulada = g.Anulada,
                })
                .ToList();
            // The summary counts by the Tipo text. With 5 guides, 1 annulled, 3 transfers and 1
            // dispatch, it reads 4 issued, 3 transfer and 1 dispatch, plus 1 annulled; guides
            // typed by another reason count only in the issued total.
            int vigentes = Guias.Count(g => !g.Anulada);
            GuiasResumen = Guias.Count == 0 ? "No hay guías en estas fechas."
                : $"{vigentes} guía(s) emitida(s): {Guias.Count(g => !g.Anulada && g.Tipo == "Traslado")} de traslado y "
                  + $"{Guias.Count(g => !g.Anulada && g.Tipo.StartsWith("Despacho"))} de despacho por facturar"
                  + (Guias.Count > vigentes ? $" · {Guias.Count - vigentes} anulada(s)" : "");
        }
        catch (Exception e) { Guias = new List<GuiaEmitidaRow>(); GuiasResumen = e.Message; }
    }

    /// <summary>
    /// Opens the guide's PDF; a non-null return is shown as an error.
    /// </summary>
    public void AbrirGuiaEmitida(GuiaEmitidaRow g)
    {
        string? e = TerrenoService.AbrirGuiaPdf(g.Id);
        if (e is not null) Dialogo.Avisar(e);
    }

    /// <summary>
    /// Asks before annulling; the list is reloaded after the attempt whether or not the service
    /// reports an error.
    /// </summary>
    public void AnularGuiaEmitida(GuiaEmitidaRow g)
    {
        Dialogo.Confirmar("Anular guía",
            $"¿Anular la guía N° {g.Numero}? El documento queda anulado; si era un traslado, "
            + "el stock no vuelve solo (se elimina su comprobante en «Consulta de traspasos»).",
            () => { string? e = TerrenoService.AnularGuia(g.Id); if (e is not null) Dialogo.Avisar(e); CargarGuias(); },
            "Anular", "Cancelar", true);
    }
}
