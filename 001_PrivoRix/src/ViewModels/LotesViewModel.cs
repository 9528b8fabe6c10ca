/*
 * Backs the desktop lot-traceability screen, with tabs for searching lots, tracing a lot's chain
 * of custody and listing lots near expiry, plus a modal to create or edit a lot and a dialog to
 * hold one. Buscar is the central refresh: it reloads the lot list through LotesService, then the
 * expiry list, then rebuilds the summary tiles, and most data-changing actions call it afterwards.
 * The edit modal keeps the open lot's id in _id, null while creating; Nuevo and Editar fill the
 * form, then Abrir raises notices for the computed properties and shows it. Consumptions and
 * suggestions load only for saved product lots, and choosing an order on a new product lot
 * prefills product and quantity from the database.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>La trazabilidad por lote, vista escritorio.</summary>
public partial class LotesViewModel : ViewModelBase
{
    /// <summary>
    /// Selected tab index; RastrearLote sets it to 1 to jump to the trace tab.
    /// </summary>
    [ObservableProperty] private int _pestania;

    // ---------------- pestaña 1: buscar ----------------
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private string _buscarTxt = "";
    /// <summary>
    /// Changing this runs Buscar at once through OnTipoFiltroChanged; CargarCombos sets the first
    /// entry as the default.
    /// </summary>
    [ObservableProperty] private ComboItemTexto? _tipoFiltro;
    public IReadOnlyList<ComboItemTexto> TiposFiltro { get; } = new[]
    {
        new ComboItemTexto("",         "Todos"),
        new ComboItemTexto("INSUMO",   "Insumos"),
        new ComboItemTexto("PRODUCTO", "Producto terminado"),
    };
    [ObservableProperty] private string _estado = "";
    /// <summary>
    /// Set together with Estado by Aviso so the status line can show errors differently.
    /// </summary>
    [ObservableProperty] private bool _estadoEsError;
    public ObservableCollection<LoteRow> Lotes { get; } = new();
    public ObservableCollection<NumeroPlantaRow> Resumen { get; } = new();

    [ObservableProperty] private bool _retenerAbierto;
    [ObservableProperty] private string _retenerTitulo = "";
    [ObservableProperty] private string _retenerMotivo = "";
    [ObservableProperty] private string _retenerError = "";
    /// <summary>
    /// Lot waiting in the hold dialog; written by PedirRetener and read by ConfirmarRetener.
    /// </summary>
    private long _retenerId;

    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private int _pestaniaLote;
    [ObservableProperty] private bool _esProducto;
    [ObservableProperty] private string _codigo = "";
    [ObservableProperty] private ComboItem? _productoSel;
    [ObservableProperty] private ComboItem? _ordenSel;
    [ObservableProperty] private DateTime? _fecha;
    [ObservableProperty] private DateTime? _vencimiento;
    [ObservableProperty] private string _cantidadTxt = "";
    [ObservableProperty] private string _proveedor = "";
    [ObservableProperty] private string _observacion = "";
    [ObservableProperty] private string _error = "";
    /// <summary>
    /// Null means the modal is creating a lot; Guardar stores the returned id, so later saves in
    /// the same modal update that lot. Titulo, Existe and PuedeConsumos derive from it without
    /// notifying, so code that changes it must raise their change notices itself.
    /// </summary>
    private long? _id;

    /// <summary>
    /// These lists are replaced rather than modified, so each replacement is followed by an
    /// explicit OnPropertyChanged.
    /// </summary>
    public List<ComboItem> Productos { get; private set; } = new();
    public List<ComboItem> Ordenes { get; private set; } = new();
    public ObservableCollection<ConsumoLoteRow> Consumos { get; } = new();
    public ObservableCollection<SugerenciaLoteRow> Sugerencias { get; } = new();

    // ---------------- cadena de custodia ----------------
    [ObservableProperty] private string _codigoRastreo = "";
    [ObservableProperty] private string _rastreoMensaje = "";
    public ObservableCollection<PasoRastreoRow> Rastreo { get; } = new();

    // ---------------- pestaña 3: vencimientos ----------------
    [ObservableProperty] private int _diasVence = 15;
    public ObservableCollection<LoteRow> PorVencer { get; } = new();

    /// <summary>
    /// Placeholder with Id 0 for "no order"; Guardar sends null for it, and CargarConsumos and
    /// OnOrdenSelChanged ignore ids not above 0.
    /// </summary>
    private static readonly ComboItem Ninguna = new(0, "—");

    public LotesViewModel()
    {
        // Same 60-day window that Buscar falls back to when a date is cleared.
        Desde = DateTime.Today.AddDays(-60);
        Hasta = DateTime.Today;
        CargarCombos();
        Buscar();
    }

    /// <summary>Pide el motivo para retener un lote: lo abre la vista.</summary>
    public void PedirRetener(LoteRow l)
    {
        _retenerId = l.L.Id;
        RetenerTitulo = $"Retener el lote {l.Codigo} ({l.Producto})";
        RetenerMotivo = "";
        RetenerError = "";
        RetenerAbierto = true;
    }

    [RelayCommand]
    private void ConfirmarRetener()
    {
        // The service returns null on success or an error text; on error the dialog stays open
        // showing it.
        string? err = LotesService.Retener(_retenerId, RetenerMotivo);
        if (err != null) { RetenerError = err; return; }
        RetenerAbierto = false;
        // Refreshes so the lot's state and the held-lots tile reflect the change.
        Buscar();
        Aviso("Lote retenido: su saldo ya no cuenta como disponible hasta liberarlo.", false);
    }

    [RelayCommand]
    private void CerrarRetener() => RetenerAbierto = false;

    /// <summary>Libera un lote retenido: vuelve a estar disponible.</summary>
    public void Liberar(LoteRow l)
    {
        // No dialog is involved here, so errors go to the status line.
        string? err = LotesService.Liberar(l.L.Id);
        if (err != null) { Aviso(err, true); return; }
        Buscar();
        Aviso("Lote " + l.Codigo + " liberado: vuelve a estar disponible.", false);
    }

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    private void CargarCombos()
    {
        using var c = Db.Open();
        // Only active products, up to 5000; a lot whose product is missing from this list opens in
        // Editar with no product selected, and Guardar then asks for one.
        Productos = Db.Query(c,
                "SELECT id, nombre FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        // The placeholder comes first, followed by up to 300 non-deleted, non-cancelled orders,
        // highest number first.
        Ordenes = new List<ComboItem> { Ninguna };
        Ordenes.AddRange(Db.Query(c, @"SELECT o.id, o.numero, IFNULL(c.razon_social,'') AS cliente, o.estado FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                              WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO' ORDER BY o.numero DESC LIMIT 300")
            .Select(r =>
            {
                long id = Convert.ToInt64(r["id"]);
                // The LEFT JOIN plus IFNULL yields an empty client for orders without one, labeled
                // "Local (stock propio)", e.g. "N° 120 · Local (stock propio) · terminado".
                string? cliente = Convert.ToString(r["cliente"]);
                return new ComboItem(id,
                    $"N° {r["numero"]} · {(cliente != null && cliente.Length > 0 ? cliente : "Local (stock propio)")} · {Convert.ToString(r["estado"])?.ToLowerInvariant()}");
            }));
        OnPropertyChanged(nameof(Productos));
        OnPropertyChanged(nameof(Ordenes));
        // Only fills the default on first load; because the change handler calls Buscar, this
        // assignment itself triggers a search.
        TipoFiltro ??= TiposFiltro[0];
    }

    [RelayCommand]
    private void Buscar()
    {
        Lotes.Clear();
        // Dates are cut to the day; a cleared date falls back to today or 60 days ago.
        foreach (var l in LotesService.Lotes(
                     Desde?.Date ?? DateTime.Today.AddDays(-60), Hasta?.Date ?? DateTime.Today,
                     TipoFiltro?.Valor ?? "", BuscarTxt))
            Lotes.Add(new LoteRow { L = l });
        // The expiry tab reloads on every search, so edits and holds also show there.
        CargarVencimientos();

        Resumen.Clear();
        int porVencer = 0, retenidos = 0;
        // These two counts use a fixed 7-day window and no search filters; a failure is logged and
        // leaves both tiles at 0 instead of aborting the search.
        try { porVencer = LotesService.Vencimientos(7).Count; retenidos = LotesService.Retenidos().Count; }
        catch (Exception ex) { Bitacora.Escribir("Lotes: resumen", ex); }
        void R(string v, string t, string ic, IBrush col, IBrush fondo) => Resumen.Add(new NumeroPlantaRow
            { Valor = v, Texto = t, IconoKey = ic, Color = col, Fondo = fondo });
        // Product and input counts come from the loaded list, so they follow the current filters.
        R(Lotes.Count(x => !x.L.EsInsumo).ToString(), "lotes de producto en el período", "IconProduccion", Paleta.Verde, Paleta.FondoVerde);
        R(Lotes.Count(x => x.L.EsInsumo).ToString(), "lotes de insumo en el período", "IconCarrito", Paleta.Azul, Paleta.FondoAzul);
        // Tiles turn amber or red only when the count is above 0, and the wording is singular for
        // exactly 1.
        R(porVencer.ToString(), porVencer == 1 ? "vence en 7 días o ya venció" : "vencen en 7 días o ya vencieron",
            "IconReloj", porVencer > 0 ? Paleta.Ambar : Paleta.Verde, porVencer > 0 ? Paleta.FondoAmbar : Paleta.FondoVerde);
        R(retenidos.ToString(), retenidos == 1 ? "lote retenido (no se puede usar)" : "lotes retenidos (no se pueden usar)",
            "IconAlerta", retenidos > 0 ? Paleta.Rojo : Paleta.Verde, retenidos > 0 ? Paleta.FondoRojo : Paleta.FondoVerde);
    }

    // ---------------- lote: nuevo / editar ----------------
    public string Titulo => _id.HasValue ? "Lote " + Codigo
        : (!EsProducto ? "Nuevo lote de insumo" : "Nuevo lote de producto terminado");
    public bool Existe => _id.HasValue;
    /// <summary>
    /// Consumptions attach to an existing product lot, so they need a saved id.
    /// </summary>
    public bool PuedeConsumos => _id.HasValue && EsProducto;

    [RelayCommand]
    private void NuevoInsumo() => Nuevo(false);
    [RelayCommand]
    private void NuevoProducto() => Nuevo(true);
    /// <summary>
    /// Clears every form field; the order starts at the placeholder, so OnOrdenSelChanged prefills
    /// nothing yet.
    /// </summary>
    private void Nuevo(bool producto)
    {
        _id = null;
        EsProducto = producto;
        Codigo = ""; ProductoSel = null; OrdenSel = Ninguna;
        Fecha = DateTime.Today; Vencimiento = null;
        CantidadTxt = ""; Proveedor = ""; Observacion = "";
        Abrir();
    }

    public void Editar(LoteRow r)
    {
        // Set first so that assigning OrdenSel below hits the early return in OnOrdenSelChanged
        // and keeps the saved product and quantity.
        _id = r.L.Id;
        EsProducto = !r.L.EsInsumo;
        Codigo = r.L.Codigo;
        ProductoSel = Productos.FirstOrDefault(p => p.Id == r.L.ProductoId);
        // A lot with no order shows "—". An order not among the 300 loaded (for example cancelled
        // or deleted ones) is added to the list, so saving keeps it.
        long oid = r.L.OrdenId ?? 0;
        var orden = Ordenes.FirstOrDefault(o => o.Id == oid);
        if (orden == null && oid > 0)
        {
            using var c = Db.Open();
            // If the order row cannot be read, the label falls back to the id, e.g. order 42 shows
            // as "N° 42".
            var num = Db.Query(c, "SELECT numero FROM produccion_ordenes WHERE id = $o", ("$o", oid)).FirstOrDefault()?["numero"];
            orden = new ComboItem(oid, $"N° {num ?? oid}");
            // A new list instance, so the combo rebinds after the notice.
            Ordenes = new List<ComboItem>(Ordenes) { orden };
            OnPropertyChanged(nameof(Ordenes));
        }
        OrdenSel = orden ?? Ninguna;
        Fecha = r.L.Fecha; Vencimiento = r.L.Vencimiento;
        // Up to three decimals, e.g. 2.0 shows as "2".
        CantidadTxt = r.L.Cantidad.ToString("0.###", InvComun.Cl);
        Proveedor = r.L.Proveedor; Observacion = r.L.Observacion;
        Abrir();
    }

    private void Abrir()
    {
        Error = "";
        PestaniaLote = 0;
        CargarConsumos();
        // The computed properties depend on _id and EsProducto, which were just set.
        foreach (var p in new[] { nameof(Titulo), nameof(Existe), nameof(PuedeConsumos), nameof(PuedeCertificado) }) OnPropertyChanged(p);
        ModalAbierto = true;
    }

    private void CargarConsumos()
    {
        Consumos.Clear();
        Sugerencias.Clear();
        // New lots and input lots have no consumption lists, so both stay empty.
        if (_id == null || !EsProducto) return;
        foreach (var c in LotesService.ConsumosDe(_id.Value))
            Consumos.Add(new ConsumoLoteRow { C = c });
        // Suggestions need a real order, since they come from what that order requires.
        if (OrdenSel != null && OrdenSel.Id > 0)
        {
            // Lo ya consumido de cada insumo se descuenta de lo necesario.
            foreach (var s in LotesService.SugerirConsumos(OrdenSel.Id))
            {
                // Each option shows the input lot's code, its balance and, when present, its
                // expiry as day-month.
                var opciones = s.Disponibles.Select(l => new ComboItem(l.Id, l.Codigo
                    + " · saldo " + l.Saldo.ToString("#,##0.###", InvComun.Cl)
                    + (l.Vencimiento is { } v ? $" · vence {v:dd-MM}" : ""))).ToList();
                // Sums what is already recorded from any of this suggestion's available lots; with
                // 10 needed and 4 recorded it suggests 6, and with 12 recorded Math.Max clamps it
                // to 0.
                double ya = Consumos.Where(c => s.Disponibles.Any(d => d.Id == c.C.LoteInsumoId)).Sum(c => c.C.Cantidad);
                Sugerencias.Add(new SugerenciaLoteRow
                {
                    S = s,
                    Lotes = opciones,
                    LoteSel = opciones.FirstOrDefault(),
                    CantidadTxt = Math.Max(0, Math.Round(s.Necesario - ya, 3)).ToString("0.###", InvComun.Cl),
                });
            }
        }
    }

    [RelayCommand]
    private void Guardar()
    {
        if (ProductoSel == null) { Error = "Elige el producto."; return; }
        // The product is checked first, then the quantity text; either failure keeps the modal
        // open.
        if (!InvComun.LeerNumero(CantidadTxt, out double cant)) { Error = "La cantidad debe ser un número."; return; }
        var (id, err) = LotesService.GuardarLote(_id, EsProducto ? "PRODUCTO" : "INSUMO",
            ProductoSel.Id, OrdenSel is { Id: > 0 } o ? o.Id : null, Codigo,
            (Fecha ?? DateTime.Today).Date, Vencimiento?.Date, cant, Proveedor, Observacion);
        // On error _id is unchanged, so a retry of a new lot still creates it.
        if (err != null) { Error = err; return; }
        // Captured before _id is overwritten with the saved id.
        bool nuevo = !_id.HasValue;
        _id = id;
        // Refreshes before reading the code, which is taken from the refreshed list; if the new
        // lot falls outside the current filters, the typed code stays.
        Buscar();
        if (nuevo && EsProducto)
        {
            // El código lo asigna el programa: se muestra para que se anote en el producto.
            Codigo = Lotes.FirstOrDefault(l => l.L.Id == id)?.Codigo ?? Codigo;
            foreach (var p in new[] { nameof(Titulo), nameof(Existe), nameof(PuedeConsumos), nameof(PuedeCertificado) }) OnPropertyChanged(p);
            CargarConsumos();
            // Keeps the modal open on its second tab instead of closing it.
            PestaniaLote = 1;
            Error = "";
            Aviso("Lote " + Codigo + " creado: anota qué lotes de insumo se usaron.", false);
        }
        else { ModalAbierto = false; Aviso("Lote guardado.", false); }
    }

    /// <summary>Registra como consumos las sugerencias de la orden que tienen un lote elegido
    /// y una cantidad mayor que cero.</summary>
    [RelayCommand]
    private void UsarSugerencias()
    {
        // Consumptions need a saved lot id.
        if (_id == null) return;
        int n = 0;
        foreach (var s in Sugerencias.Where(s => s.LoteSel != null))
        {
            // Blank, non-numeric, zero or negative quantities are skipped.
            if (!InvComun.LeerNumero(s.CantidadTxt, out double cant) || cant <= 0) continue;
            string? err = LotesService.AgregarConsumo(_id.Value, s.LoteSel!.Id, cant);
            // Stops at the first service error; consumptions saved before it stay recorded, and
            // the reload shows them.
            if (err != null)
            {
                Error = s.Insumo + ": " + err;
                CargarConsumos();
                return;
            }
            n++;
        }
        // n counts successful registrations, so "nothing to register" appears only when none were
        // saved.
        Error = n == 0 ? "No hay cantidades para registrar." : "";
        CargarConsumos();
        // Consumptions change input balances, so the search list is refreshed too.
        Buscar();
    }

    public void QuitarConsumo(ConsumoLoteRow c)
    {
        // Reloads both the modal's lists and the search so balances update.
        LotesService.QuitarConsumo(c.C.Id);
        CargarConsumos();
        Buscar();
    }

    [RelayCommand]
    private void Eliminar()
    {
        if (_id == null) return;
        string? err = LotesService.EliminarLote(_id.Value);
        // On error the modal stays open with the message.
        if (err != null) { Error = err; return; }
        ModalAbierto = false;
        Buscar();
        Aviso("Lote eliminado.", false);
    }

    /// <summary>El certificado de calidad se imprime de un lote de producto terminado.</summary>
    public bool PuedeCertificado => Existe && EsProducto;

    [RelayCommand]
    private void Certificado()
    {
        if (_id == null) return;
        // A null path means no certificate was written; the message shown attributes it to the lot
        // not being a product lot.
        string? ruta = CertificadoCalidadPdf.Guardar(_id.Value, Carpetas.Descargas);
        if (ruta == null) { Error = "Solo los lotes de producto tienen certificado de calidad."; return; }
        // Opens the generated file with the system's default application.
        Plataforma.AbrirEnSistema.Invoke(ruta);
        Aviso("Certificado de calidad del lote en Descargas.", false);
    }

    [RelayCommand]
    private void Etiqueta()
    {
        if (_id == null) return;
        string? ruta = LotesService.Etiqueta(_id.Value, Carpetas.Descargas);
        if (ruta == null) { Error = "No se pudo generar la etiqueta."; return; }
        Plataforma.AbrirEnSistema.Invoke(ruta);
        Aviso("Etiquetas del lote en Descargas (4 por hoja carta, para recortar).", false);
    }

    [RelayCommand]
    private void Cerrar() => ModalAbierto = false;

    // ---------------- cadena de custodia ----------------
    [RelayCommand]
    private void Rastrear()
    {
        Rastreo.Clear();
        var pasos = LotesService.Rastrear(CodigoRastreo);
        // Steps with a negative Nivel go first, then the rest, each group keeping the service's
        // order.
        foreach (var p in pasos.Where(p => p.Nivel < 0)) Rastreo.Add(new PasoRastreoRow { P = p });
        foreach (var p in pasos.Where(p => p.Nivel >= 0)) Rastreo.Add(new PasoRastreoRow { P = p });
        // An empty message means steps were found; otherwise it tells an empty input apart from an
        // unknown code.
        RastreoMensaje = pasos.Count == 0
            ? (CodigoRastreo.Trim().Length == 0 ? "Escribe o escanea el código del lote."
                : "No existe el lote «" + CodigoRastreo.Trim() + "».")
            : "";
    }

    public void RastrearLote(LoteRow l)
    {
        CodigoRastreo = l.Codigo;
        // Switches to the trace tab before filling it.
        Pestania = 1;
        Rastrear();
    }

    // ---------------- pestaña 3: vencimientos ----------------
    [RelayCommand]
    private void ElegirDias(string d) { if (int.TryParse(d, out int n)) DiasVence = n; }

    private void CargarVencimientos()
    {
        PorVencer.Clear();
        foreach (var l in LotesService.Vencimientos(DiasVence))
            PorVencer.Add(new LoteRow { L = l });
    }

    /// <summary>
    /// Only the type filter searches automatically; dates and text wait for the Buscar command.
    /// </summary>
    partial void OnTipoFiltroChanged(ComboItemTexto? value) => Buscar();

    /// <summary>
    /// These computed properties depend on EsProducto but don't notify on their own.
    /// </summary>
    partial void OnEsProductoChanged(bool value)
    {
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(PuedeConsumos));
        OnPropertyChanged(nameof(PuedeCertificado));
    }

    partial void OnOrdenSelChanged(ComboItem? value)
    {
        // Al elegir la orden se sugiere el producto y su cantidad como producción esperada.
        if (_id != null || value == null || value.Id <= 0 || !EsProducto) return;
        using var c = Db.Open();
        // Takes the order's first detail row by id: the produced quantity if the order is
        // TERMINADO, otherwise the ordered quantity, e.g. 500 ordered and 480 produced gives 480
        // once finished.
        var r = Db.Query(c, @"SELECT d.producto_id, CASE WHEN o.estado = 'TERMINADO' THEN d.cantidad_producida ELSE d.cantidad_pedida END AS q
                                      FROM produccion_ordenes_detalle d JOIN produccion_ordenes o ON o.id = d.orden_id WHERE d.orden_id = $o ORDER BY d.id LIMIT 1",
            ("$o", value.Id)).FirstOrDefault();
        if (r == null) return;
        // A product not in the loaded list leaves the selection empty.
        ProductoSel = Productos.FirstOrDefault(p => p.Id == Convert.ToInt64(r["producto_id"]));
        CantidadTxt = Convert.ToDouble(r["q"]).ToString("0.###", InvComun.Cl);
    }

    /// <summary>
    /// Fires only when the value actually changes, so picking the current days again doesn't
    /// reload.
    /// </summary>
    partial void OnDiasVenceChanged(int value) => CargarVencimientos();
}
