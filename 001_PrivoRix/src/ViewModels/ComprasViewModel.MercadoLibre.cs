using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

/// <summary>Listado de facturas recibidas de los proveedores (compras_factura).</summary>
public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>Carga rápida de una fila, por si algo de ella cambió mientras se veía.</summary>
    public static CompraRow? CompraRowPorId(long id)
    {
        using var con = PrivoRix.Data.Db.Open();
        var rows = PrivoRix.Data.Db.Query(con, @"
            SELECT id, fecha, razon_social_prov, rut_proveedor, tipo_doc, folio, total, pago,
                   medio_pago, adeudado, monto_neto, iva, nota
              FROM compras_factura WHERE id = $id", ("$id", id));
        // Null when the row no longer exists.
        return rows.Count == 0 ? null : FilaHistorial(rows[0]);
    }

    /// <summary>IR AL PUNTO 1: primero se comprueba que la cuenta de MercadoLibre esté conectada.
    /// Si no lo está, se ofrece conectarla desde esta misma pantalla.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task AbrirMercadoLibre()
    {
        // Paso 1: ¿la cuenta de MercadoLibre está conectada?
        AvisoFac("", false);
        var (lista, aviso) = await PrivoRix.Services.MercadoLibreCompras.ObtenerTokenAsync();
        // When the token is available, the search window opens directly.
        if (lista) { AbrirBuscadorMl(); return; }

        // Sin conexión: se abre la ventana para conectar la cuenta.
        if (PrivoRix.Services.MercadoLibreCompras.UltimaFueSinConexion)
        {
            MlApareoEstado = "La cuenta de MercadoLibre de la empresa todavía no está conectada.";
            MlApareoEstadoEsError = false;
            MlApareoCodigo = "";
            MlApareoAbierto = true;
            return;
        }
        AvisoFac("No se pudo conectar con MercadoLibre: " + aviso, true);
    }

    /// <summary>IR AL PUNTO 3 — conectar la cuenta desde esta misma pantalla: se abre el navegador y se
    /// espera sola a que termine la conexión.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ConectarMercadoLibre()
    {
        if (MlApareoEsperando) return;
        // A previous wait is cancelled before a new one starts, so two waits never update the same
        // state.
        _mlApareoCts?.Cancel();
        _mlApareoCts = new System.Threading.CancellationTokenSource();
        var ct = _mlApareoCts.Token;

        MlApareoEsperando = true;
        MlApareoEstadoEsError = false;
        try
        {
            MlApareoCodigo = PrivoRix.Services.MercadoLibreCompras.IniciarApareo();
            MlApareoEstado = "Se abrió el navegador para conectar la cuenta. Cuando "
                           + "termines ahí, esta ventana sigue sola — no hace falta que "
                           + "hagas nada más aquí.";

            // A false result means the connection was not detected within the wait; cancelling by
            // closing leaves through OperationCanceledException instead.
            if (!await PrivoRix.Services.MercadoLibreCompras.EsperarApareoAsync(MlApareoCodigo, ct))
            {
                MlApareoEstadoEsError = true;
                MlApareoEstado = "No se detectó la conexión a tiempo. Puedes intentarlo de nuevo cuando quieras.";
                return;
            }

            // The token is requested again, since pairing alone does not give access.
            var (listo, msg) = await PrivoRix.Services.MercadoLibreCompras.ObtenerTokenAsync();
            if (!listo)
            {
                MlApareoEstadoEsError = true;
                MlApareoEstado = "La cuenta quedó conectada, pero no se pudo obtener el acceso: " + msg;
                return;
            }

            // Conectada: se sigue al paso normal y se abre el buscador.
            MlApareoAbierto = false;
            AbrirBuscadorMl();
        }
        catch (System.OperationCanceledException) { /* se canceló al cerrar — todo queda como estaba */ }
        catch (System.Exception ex)
        {
            MlApareoEstadoEsError = true;
            MlApareoEstado = "No se pudo completar la conexión: " + ex.Message;
        }
        finally { MlApareoEsperando = false; }
    }

    [RelayCommand]
    private void CerrarApareoMl()
    {
        // Cancelling ends ConectarMercadoLibre silently, with no error message.
        _mlApareoCts?.Cancel();   // deja de girar si todavía estaba esperando la conexión
        MlApareoAbierto = false;
    }

    /// <summary>Pinta la lista «Ver:» sobre lo que ya se buscó. NO hace falta volver a ir a MercadoLibre:
    /// las compras ya están en memoria.</summary>
    private void PintarMl()
    {
        var que = MlFiltroSel?.Valor ?? "traer";

        // «traer»: las que se pueden traer y las que siguen en revisión o con error.
        var visibles = _mlTodas.Where(o =>
        {
            // Freshly imported rows ignore the filter until the window is reopened.
            if (o.Recien) return true;   // recién traídas: se quedan visibles con su resultado
            return que switch
            {
                "traer" => o.Puede || estadoEn(o, "revisando", "error"),
                "estan" => estadoEn(o, "ya_esta", "importada", "completada"),
                "vendedor" => o.Estado == "sin_factura",
                _ => true,
            };

            bool estadoEn(OrdenMlItem item, params string[] set)
                => System.Linq.Enumerable.Contains(set, item.Estado);
        }).ToList();

        // The flag keeps the header-checkbox handling from reacting to each row being unmarked
        // here.
        _mlMarcandoTodas = true;
        // Rows that are hidden are unmarked so that an import never includes something that is not
        // visible.
        foreach (var fuera in _mlTodas.Where(o => !visibles.Contains(o)))
            fuera.Sel = false;   // lo que deja de verse no se queda marcado a escondidas
        _mlMarcandoTodas = false;

        MlOrdenes.Clear();
        foreach (var o in visibles) MlOrdenes.Add(o);
        // The header is recalculated after repainting, because the visible rows changed.
        RevisarMlMarcaGlobal();
    }

    /// <summary>Abre el buscador de MercadoLibre ya conectado.</summary>
    private void AbrirBuscadorMl()
    {
        _mlTodas.Clear();
        _mlTraidas = false;   // ventana nueva: ninguna traída todavía
        MlFiltroSel = MlFiltros[0];
        MlOrdenes.Clear();
        MlEstado = "";
        MlVacio = "Elige un rango de fechas y pulsa «Buscar».";
        MlAbierto = true;
    }

    [RelayCommand]
    private void CerrarMercadoLibre()
    {
        MlAbierto = false;
        // The purchase list is reloaded only when something was imported.
        if (_mlTraidas) CargarFacturas();   // al cerrar se actualiza la lista para ver lo traído
    }

    /// <summary>El encabezado sigue a las filas: marcado solo cuando están TODAS las que se pueden traer.</summary>
    private void RevisarMlMarcaGlobal()
    {
        _mlMarcandoTodas = true;
        try
        {
            var marcables = MlOrdenes.Count(o => o.Puede);
            // With no importable rows the header stays unmarked, even though zero marked equals
            // zero importable.
            MlMarcaGlobal = marcables > 0 && MlOrdenes.Count(o => o.Sel) == marcables;
        }
        finally { _mlMarcandoTodas = false; }
    }

    /// <summary>IR AL PUNTO 2 — consulta a MercadoLibreCompras: trae las compras del rango y las
    /// revisa en tandas de 20.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task BuscarOrdenesMl()
    {
        if (MlBuscando) return;
        if (!MlDesde.HasValue || !MlHasta.HasValue)
        {
            MlEstado = "Indica el rango de fechas."; MlEstadoEsError = true; return;
        }
        MlBuscando = true;
        MlEstadoEsError = false;
        MlEstado = "Buscando compras en MercadoLibre…";
        try
        {
            var desde = System.DateOnly.FromDateTime(MlDesde.Value);
            var hasta = System.DateOnly.FromDateTime(MlHasta.Value);
            // A reversed range is swapped instead of being rejected.
            if (desde > hasta) (desde, hasta) = (hasta, desde);

            // Las compras del rango, en una sola consulta.
            var ordenes = await PrivoRix.Services.MercadoLibreCompras.ListarOrdenesAsync(desde, hasta);

            // The list is rebuilt from zero on each search; rows from an earlier search do not
            // carry over.
            _mlTodas.Clear();
            foreach (var o in ordenes)
                _mlTodas.Add(new OrdenMlItem(o) { AlMarcar = RevisarMlMarcaGlobal });
            MlVacio = "No hay compras de MercadoLibre en ese rango de fechas.";
            PintarMl();

            // Se revisa cada tanda contra el SII y Gescom, y la lista se repinta al terminar cada una.
            for (var i = 0; i < _mlTodas.Count; i += 20)
            {
                // Progress shows the end of the batch, capped at the total: with 45 orders the
                // steps are 20, 40, 45.
                MlEstado = $"Revisando las facturas… ({System.Math.Min(i + 20, _mlTodas.Count)} de {_mlTodas.Count})";
                var tanda = _mlTodas.Skip(i).Take(20).ToList();

                var revision = await PrivoRix.Services.MercadoLibreRevision.RevisarAsync(
                    tanda.Select(o => (o.Id, o.PackId)));
                foreach (var r in revision)
                {
                    // A result is matched to its row by Id; results with an Id outside the batch
                    // are ignored.
                    var item = tanda.FirstOrDefault(x => x.Id == r.Id);
                    if (item is null) continue;
                    item.Mensaje = r.Mensaje;
                    item.Factura = r.Folio.Length > 0
                        ? r.TipoNombre + " N° " + r.Folio
                            + (r.Emisor.Length > 0 ? " · " + r.Emisor : "")
                            + (r.Origen == "vendedor" ? " · XML subido por el vendedor"
                               : r.Origen == "productos" ? " · detalle desde los productos de la compra"
                               : r.Origen == "monto" ? " · factura del vendedor (mismo monto y fecha)" : "")
                        : "";
                    item.Estado = r.Estado;
                }
                // Repainting after each batch shows progress even if a later batch fails.
                PintarMl();
            }

            var porTraer = _mlTodas.Count(o => o.Puede);
            MlEstado = ordenes.Count == 0
                ? ""
                : $"Se encontraron {ordenes.Count} compra(s) · {porTraer} por traer a Gescom.";
        }
        catch (System.Exception ex)
        {
            MlEstadoEsError = true;
            MlEstado = "No se pudo buscar en MercadoLibre: " + ex.Message;
        }
        finally { MlBuscando = false; }
    }

    /// <summary>IR AL PUNTO 4 — trae a Gescom las compras marcadas.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ImportarSeleccionadasMl()
    {
        if (MlImportando) return;
        // Only rows that are marked and importable are imported, even if the state of a marked row
        // changed.
        var marcadas = MlOrdenes.Where(o => o.Sel && o.Puede).ToList();
        if (marcadas.Count == 0) { MlEstadoEsError = true; MlEstado = "No hay compras seleccionadas."; return; }
        MlImportando = true;
        MlEstadoEsError = false;
        MlEstado = $"Trayendo {marcadas.Count} compra(s) desde MercadoLibre…";
        try
        {
            var ids = marcadas.Select(o => (o.Id, o.PackId));

            var traidas = await PrivoRix.Services.MercadoLibreRevision.TraerAsync(ids, null);

            var ok = 0; var fallos = 0;
            foreach (var t in traidas)
            {
                var item = marcadas.FirstOrDefault(o => o.Id == t.Id);
                if (item is null) continue;
                item.Sel = false;
                item.Recien = true;      // se queda visible con su resultado
                item.Mensaje = t.Mensaje;
                item.Estado = t.Accion;
                // Only "importada" or "completada" count as a success and trigger a reload on
                // close; "ya_esta" counts as neither a success nor a failure.
                if (t.Accion == "importada" || t.Accion == "completada") { ok++; _mlTraidas = true; }
                else if (t.Accion != "ya_esta") fallos++;
            }
            PintarMl();
            MlEstadoEsError = fallos > 0;
            var conc = "";
            var porRevisar = 0;
            if (ok > 0)
            {
                MlEstado = $"Traídas: {ok}. Conciliando las compras traídas con tu inventario…";
                // If reconciliation fails it is logged and the import is still reported, with no
                // reconciliation text.
                try
                {
                    (conc, porRevisar) = await System.Threading.Tasks.Task.Run(ConciliarTraidas);
                }
                catch (System.Exception ex) { PrivoRix.Services.Bitacora.Escribir("Compras.ConciliarTraidas", ex); }
            }
            MlEstado = $"Traídas: {ok}"
                     + (fallos > 0 ? $" · con problemas: {fallos} (pasa el mouse sobre el aviso para ver el motivo)" : "")
                     + "." + conc
                     + " Al cerrar esta ventana se actualiza la lista de compras.";
            MlOfreceSubida = ok > 0 && PuedeOfrecerSubida;   // lo traído pasa a la Subida masiva
            // The pending-review window opens only when there is somewhere to navigate to.
            if (porRevisar > 0 && PuedeOfrecerSubida) AbrirRevisionPendientes();
        }
        catch (System.Exception ex)
        {
            MlEstadoEsError = true;
            MlEstado = "No se pudo completar la importación: " + ex.Message;
        }
        finally { MlImportando = false; }
    }

    /// <summary>Abre la ventana «Descargar facturas»: el punto de entrada para traer las compras,
    /// desde MercadoLibre o desde el SII.</summary>
    [RelayCommand]
    private void AbrirDescargarFacturas()
    {
        AvisoFac("", false);
        DescargarAbierto = true;
    }

    /// <summary>Cierre de la ventana «Descargar facturas».</summary>
    [RelayCommand]
    private void CerrarDescargarFacturas() => DescargarAbierto = false;

    /// <summary>«Descargar facturas» desde MercadoLibre.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task DescargarDesdeMercadoLibre()
    {
        DescargarAbierto = false;
        await AbrirMercadoLibreCommand.ExecuteAsync(null);
    }

    /// <summary>«Desde SII» desde «Descargar facturas» abre la ventana del SII.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task DescargarDesdeSii()
    {
        DescargarAbierto = false;
        await AbrirSii();
    }

    /// <summary>Se puede importar con algo marcado y sin carga ni importación en curso.</summary>
    public bool SiiPuedeImportar => SiiMarcadas > 0 && !SiiCargando && !SiiImportando;

    /// <summary>Hay adónde navegar y la Subida masiva está disponible.</summary>
    public bool PuedeOfrecerSubida => _irA != null && PrivoRix.Services.PrototipoCompras.SubidaMasivaDisponible;

    /// <summary>Cierra las ventanas de descarga y lleva a la Subida masiva.</summary>
    [RelayCommand]
    private void IrASubidaMasiva()
    {
        SiiOfreceSubida = false;
        MlOfreceSubida = false;
        if (SiiAbierto) CerrarSii();
        if (MlAbierto) CerrarMercadoLibre();
        // Navigates to the invoice inbox when it is available, and to the purchases prototype
        // otherwise.
        _irA?.Invoke(BandejaFacturasViewModel.Disponible ? "Bandeja de facturas" : PrototipoComprasViewModel.Titulo);
    }

    /// <summary>Abre «Descargar facturas → Desde SII»: trae los DTE recibidos del SII.
    /// La ventana se abre al tiro y la lista se carga después.</summary>
    private async System.Threading.Tasks.Task AbrirSii()
    {
        _siiDocs.Clear(); _siiRcvMeses.Clear(); SiiVisibles.Clear();
        _siiPagina = 0; SiiSinMas = false; _siiImportadas = false;
        // Index 1 of the filters is assumed to be the "missing" option.
        SiiFiltroSel = SiiFiltros[1];        // por defecto: las que faltan
        SiiDesde = new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1);
        SiiHasta = System.DateTime.Today;
        SiiTotales = "";
        SiiEstadoEsError = false;            // una búsqueda nueva arranca limpia
        SiiEstado = "Conectando con el SII…";
        SiiAbierto = true;
        try
        {
            _siiEmpresa = PrivoRix.Services.CompraSiiService.RutEmpresa();
            // Without the company RUT nothing can be queried from the SII, so it stops before
            // opening a session.
            if (_siiEmpresa.Length == 0)
                throw new System.InvalidOperationException("Falta el RUT de la empresa en Parámetros → Empresa.");
            SiiCargando = true;
            await PrivoRix.Services.SiiBridge.AsegurarSesionAsync();
        }
        catch (System.Exception ex) { SiiEstadoEsError = true; SiiEstado = "No se pudo conectar con el SII: " + ex.Message; return; }
        finally { SiiCargando = false; }
        // The list is loaded only when the session was opened; every error path before it returns.
        await BuscarSii();
    }

    [RelayCommand]
    private void CerrarSii()
    {
        SiiAbierto = false;
        if (_siiImportadas) CargarFacturas();
    }

    /// <summary>Quita el filtro de fechas de la lista del SII.</summary>
    [RelayCommand] private void QuitarFechasSii() { SiiDesde = null; SiiHasta = null; PintarSii(); }

    private string DesdeIso => SiiDesde?.ToString("yyyy-MM-dd") ?? "";
    private string HastaIso => SiiHasta?.ToString("yyyy-MM-dd") ?? "";

    /// <summary>Más antigua de la lista (por fecha de EMISIÓN).</summary>
    private string MasAntiguo => _siiDocs.Count == 0 ? "" : _siiDocs.Min(d => d.D.Fecha) ?? "";

    /// <summary>Trae UNA página del SII y la guarda en memoria. Devuelve cuántos documentos nuevos trajo.</summary>
    private async System.Threading.Tasks.Task<int> CargarPaginaSii()
    {
        if (SiiSinMas) return 0;
        var docs = await PrivoRix.Services.SiiBridge.ListarRecibidosAsync(_siiEmpresa, _siiPagina + 1);
        // The page counter advances only after a successful fetch, so after an error the same page
        // is requested again.
        _siiPagina++;
        // Only documents whose code is not already in memory count as new; a page with none of
        // them ends the paging.
        var nuevos = docs.Where(d => !_siiDocs.Any(x => x.D.Codigo == d.Codigo))
            .Select(d => new PrivoRix.Services.CompraSiiService.DocumentoSii(
                d.Codigo, false, d.EmisorRut, d.RazonSocial, d.Tipo, d.Folio, d.Fecha,
                d.Monto, 0, 0, 0))
            .ToList();
        // SiiSinMas stops any further request, even if the SII has more pages after one that was
        // all repeats.
        if (nuevos.Count == 0) SiiSinMas = true;
        Agregar(nuevos);
        return nuevos.Count;
    }

    /// <summary>Mete documentos a la lista marcando cuáles ya están en Gescom.</summary>
    private void Agregar(System.Collections.Generic.List<PrivoRix.Services.CompraSiiService.DocumentoSii> nuevos)
    {
        if (nuevos.Count == 0) return;
        var existentes = PrivoRix.Services.CompraSiiService.Existentes(
            nuevos.Where(d => d.CodigoTipo.HasValue)
                  .Select(d => (d.CodigoTipo!.Value, d.Folio, d.EmisorRut)));
        foreach (var d in nuevos)
        {
            // State 2 means already in Gescom, 1 means missing and importable, and 0 means the
            // document type is unknown, so it cannot be checked against Gescom.
            var item = new DocSiiItem(d) { Estado = existentes.Contains(d.Clave) ? 2 : d.CodigoTipo != null ? 1 : 0 };
            // While marks are being set in bulk (_siiMarcando) the count is not redone for each
            // row.
            item.AlMarcar = () => { if (!_siiMarcando) ContarSii(); };
            _siiDocs.Add(item);
        }
    }

    /// <summary>Trae una página más del SII por clic.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task VerMasAntiguosSii()
    {
        if (SiiCargando) return;
        SiiCargando = true;
        try { await CargarPaginaSii(); SiiEstadoEsError = false; }
        catch (System.Exception ex) { SiiEstadoEsError = true; SiiEstado = "No se pudo traer la lista del SII: " + ex.Message; return; }
        finally { SiiCargando = false; }
        PintarSii();
    }

    /// <summary>Aparea el SII contra Gescom con el Registro de Compras (RCV), mes a mes desde «Desde»
    /// (o el más antiguo traído) hasta «Hasta» (o hoy), con tope de 24 meses. Cada mes se consulta
    /// una sola vez y se recuerda.</summary>
    private async System.Threading.Tasks.Task CargarRcvSii()
    {
        // The latest month is the first seven characters of "Hasta" (or today) in yyyy-MM; months
        // are compared as text, which works because the format is fixed-width and zero-padded,
        // e.g. "2024-09" < "2024-10".
        var tardeStr = (HastaIso.Length > 0 ? HastaIso : System.DateTime.Today.ToString("yyyy-MM-dd")).Substring(0, 7);
        // With no "Desde", the earliest month comes from the oldest fetched document; if that date
        // is shorter than seven characters, only the latest month is checked.
        var tempranaStr = DesdeIso.Length > 0 ? DesdeIso.Substring(0, 7)
                         : (MasAntiguo.Length >= 7 ? MasAntiguo.Substring(0, 7) : tardeStr);
        var meses = new System.Collections.Generic.List<string>();
        var anio = int.Parse(tempranaStr.Substring(0, 4));
        var mes = int.Parse(tempranaStr.Substring(5, 2));
        // The list always includes the starting month, even when it is later than the latest one,
        // and stops at 24 months; from January of one year to March of the next gives 15 months.
        while (meses.Count < 24)
        {
            var mesIso = $"{anio:0000}-{mes:00}";
            meses.Add(mesIso);
            if (string.CompareOrdinal(mesIso, tardeStr) >= 0) break;
            // Rolls December over to January of the next year, e.g. 2023-12 → 2024-01.
            if (++mes > 12) { mes = 1; anio++; }
        }
        // Months already checked are skipped, so widening the range only queries the new months.
        foreach (var periodo in meses.Where(p => !_siiRcvMeses.Contains(p)))
        {
            SiiEstado = $"Revisando el Registro de Compras (RCV) de {periodo.Substring(5)}-{periodo.Substring(0, 4)}…";
            var rcv = await PrivoRix.Services.SiiBridge.ConsultarRegistroAsync(periodo, false, _siiEmpresa);
            // The month is recorded after the query, so if it fails it is retried on the next
            // search.
            _siiRcvMeses.Add(periodo);
            var nuevos = new System.Collections.Generic.List<PrivoRix.Services.CompraSiiService.DocumentoSii>();
            foreach (var r in rcv.Documentos)
            {
                // RCV rows whose document type is not numeric are skipped, because the key pairs a
                // numeric type with folio and RUT.
                if (!int.TryParse(r.TipoDte, out var cod)) continue;
                var folio = r.Folio.Trim();
                // The RUT is trimmed and uppercased so that it matches a document already fetched
                // from the SII list regardless of spacing or a lowercase check letter.
                var rut = r.RutContraparte.Trim().ToUpperInvariant();
                // A document that is already in the list, by type, folio and issuer RUT, is not
                // added again from the RCV.
                if (_siiDocs.Any(d => d.D.CodigoTipo == cod && d.D.Folio == folio
                    && string.Equals(d.D.EmisorRut, rut, System.StringComparison.OrdinalIgnoreCase))) continue;
                // The "rcv-" code keeps these entries apart from the codes that come from the list
                // of received documents.
                nuevos.Add(new PrivoRix.Services.CompraSiiService.DocumentoSii(
                    $"rcv-{cod}-{folio}-{rut}", true, rut, r.RazonSocial,
                    PrivoRix.Services.CompraSiiService.NombreTipo.TryGetValue(cod, out var n) ? n : $"Documento tipo {cod}",
                    folio, PrivoRix.Services.SiiBridge.FechaIsoDe(r.FechaEmision),
                    r.Total, r.Neto, r.Iva, r.Exento));
            }
            Agregar(nuevos);
        }
    }

    /// <summary>Lo que muestra la lista según fechas y filtro.</summary>
    private System.Collections.Generic.IEnumerable<DocSiiItem> FiltradosSii() =>
        _siiDocs.Where(d =>
        {
            // Dates are compared as yyyy-MM-dd text; an empty bound does not filter.
            if (DesdeIso.Length > 0 && string.CompareOrdinal(d.D.Fecha, DesdeIso) < 0) return false;
            if (HastaIso.Length > 0 && string.CompareOrdinal(d.D.Fecha, HastaIso) > 0) return false;
            var f = SiiFiltroSel?.Valor ?? "todos";
            // Rows that already have a result stay visible even if the filter would hide them, so
            // the outcome of an import can still be seen.
            if (d.Resultado.Length > 0) return true;   // siempre se ve el resultado
            if (f == "faltan" && d.Estado != 1) return false;
            if (f == "estan" && d.Estado != 2) return false;
            return true;
        });
}
