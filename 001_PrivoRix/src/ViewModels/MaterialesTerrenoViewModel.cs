using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// La pestaña de materiales en terreno: lo que sale de la bodega hacia las obras.
///
/// En vivo: mira las tablas de <see cref="TablasQueMira"/>. No refresca mientras hay un
/// formulario abierto ni un aviso pendiente.
/// </summary>
public partial class MaterialesTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const int PestaniaRetiros = 0, PestaniaConsumo = 1, PestaniaStock = 2, PestaniaCostos = 3, PestaniaGuias = 4;

    private readonly System.Action<string>? _irA;
    private bool _cargando;

    [ObservableProperty] private int _pestania = PestaniaRetiros;
    /// <summary>El formulario de retiro, el del gasto y el aviso de confirmación frenan el
    /// refresco en vivo: no es bonito que se cierren sus datos solos no bien se escribe.</summary>
    public bool PuedeRefrescarSolo => !RetiroAbierto && !GastoAbierto && !ConfirmarAbierto;
    public void Refrescar() => Cargar();
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    public System.Collections.Generic.List<ComboItem> Obras { get; private set; }
    public System.Collections.Generic.List<ComboItem> Trabajadores { get; private set; }
    [ObservableProperty] private System.DateTime? _desde;
    [ObservableProperty] private System.DateTime? _hasta;
    [ObservableProperty] private ComboItem? _obraFiltro;
    [ObservableProperty] private ComboItem? _trabajadorFiltro;

    partial void OnDesdeChanged(System.DateTime? value) => Cargar();
    partial void OnHastaChanged(System.DateTime? value) => Cargar();
    partial void OnObraFiltroChanged(ComboItem? value) => Cargar();
    partial void OnTrabajadorFiltroChanged(ComboItem? value) => Cargar();

    public bool PuedeEditar => Services.Session.HasPerm("terr_editar");
    public bool VerCostos => Services.Session.HasPerm("terr_costos");

    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "terr_retiros", "obra_gastos", "inventarios", "terr_marcaciones", "terr_guias" };

    /// <summary>La bodega de terreno vive en la sucursal activa. El &quot;hay&quot; del
    /// retiro es de esa bodega.</summary>
    public string BodegaNombre =>
        Services.Session.SucursalNombre.Length > 0 ? Services.Session.SucursalNombre : "la bodega";

    [RelayCommand]
    private void PeriodoSemana()
    {
        var hoy = System.DateTime.Today;
        // DayOfWeek counts Sunday as 0, so (n + 6) % 7 gives the days back to Monday. Wednesday
        // (3) goes back 2 days, and Sunday (0) goes back 6 days to the Monday before it.
        var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        // The flag keeps the two assignments from loading twice. The single Cargar runs once both
        // dates are set, so no load ever sees a new Desde with the old Hasta.
        _cargando = true; Desde = lunes; Hasta = hoy; _cargando = false; Cargar();
    }
    [RelayCommand]
    private void PeriodoMes()
    {
        var hoy = System.DateTime.Today;
        _cargando = true; Desde = new System.DateTime(hoy.Year, hoy.Month, 1); Hasta = hoy; _cargando = false; Cargar();
    }
    [RelayCommand]
    private void PeriodoTodo()
    {
        _cargando = true;
        // This range starts on January 1 of the previous year, not at the earliest record. For
        // example, if today is in 2025, it covers from 2024-01-01 to today.
        Desde = new System.DateTime(System.DateTime.Today.Year - 1, 1, 1); Hasta = System.DateTime.Today;
        _cargando = false; Cargar();
    }

    public ObservableCollection<RetiroTerrenoRow> Retiros { get; } = new();
    public ObservableCollection<ConsumoRow> Consumo { get; } = new();
    public ObservableCollection<StockCriticoRow> Stock { get; } = new();
    public ObservableCollection<CostoObraRow> Costos { get; } = new();
    public ObservableCollection<GuiaDespensaRow> GuiasDespensa { get; } = new();

    [ObservableProperty] private string _kGuias = "0";
    [ObservableProperty] private string _kGuiasMateriales = "0";
    [ObservableProperty] private string _kRetirosSinGuia = "0";
    [ObservableProperty] private string _kGuiasNeto = "—";
    [ObservableProperty] private string _kRetiros = "0";
    [ObservableProperty] private string _kCostoRetiros = "—";
    [ObservableProperty] private string _kRevisar = "0";
    [ObservableProperty] private string _kCritico = "0";
    [ObservableProperty] private string _kCostoTotal = "—";
    [ObservableProperty] private string _kMateriales = "—";
    [ObservableProperty] private string _kManoObra = "—";
    [ObservableProperty] private string _kOtros = "—";
    [ObservableProperty] private string _kMargen = "—";

    public MaterialesTerrenoViewModel(System.Action<string>? irA = null)
    {
        _irA = irA;
        // The combo lists and the filters are set while _cargando is on, so their OnChanged hooks
        // do not hit the database before everything exists. Cargar at the end does the only
        // initial load.
        _cargando = true;
        Obras = TerrenoComun.ComboObras(false, "(Todas las obras)");
        Trabajadores = TerrenoComun.ComboTrabajadores(false, "(Todos)");
        ObraFiltro = Obras[0];
        TrabajadorFiltro = Trabajadores[0];
        var hoy0 = System.DateTime.Today;
        Desde = new System.DateTime(hoy0.Year, hoy0.Month, 1); Hasta = hoy0;
        _cargando = false;
        Cargar();
    }

    private void Aviso(string t, bool err) { Estado = t; EstadoEsError = err; }

    [RelayCommand]
    private void Cargar()
    {
        // Setting Desde, Hasta or a filter fires its OnChanged hook, which calls Cargar again.
        // While _cargando is true those calls return at once, so a batch of property changes ends
        // in exactly one load, made explicitly at the end.
        if (_cargando) return;
        try
        {
            using var cn = Db.Open();
            // Without a date the range falls back to today. An id of 0 means no filter, which
            // matches the placeholder row of each combo.
            var d = Desde ?? System.DateTime.Today;
            var h = Hasta ?? System.DateTime.Today;
            long obra = ObraFiltro?.Id ?? 0;
            long trab = TrabajadorFiltro?.Id ?? 0;

            var retiros = TerrenoService.Retiros(cn, d, h, obra, trab);
            Retiros.Clear();
            foreach (var r in retiros) Retiros.Add(new RetiroTerrenoRow { R = r, PuedeEditar = PuedeEditar, VerCostos = VerCostos });
            KRetiros = retiros.Count.ToString();
            KCostoRetiros = VerCostos ? TerrenoComun.Pesos(retiros.Sum(r => r.Costo)) : "—";

            // The service only filters by obra, so the worker filter is applied here in memory.
            var consumo = TerrenoService.ConsumoPorTrabajador(cn, d, h, obra)
                .Where(c => trab == 0 || c.TrabajadorId == trab).ToList();
            Consumo.Clear();
            foreach (var c in consumo) Consumo.Add(new ConsumoRow { C = c, VerCostos = VerCostos });
            KRevisar = consumo.Count(c => c.Revisar).ToString();

            // Critical stock depends only on the active sucursal. The period, obra and worker
            // filters do not apply to it.
            var critico = TerrenoService.StockCriticoDe(cn, Services.Session.SucursalId);
            Stock.Clear();
            foreach (var s in critico) Stock.Add(new StockCriticoRow { S = s });
            KCritico = critico.Count.ToString();

            // Las guías del período: las generadas (incluye las anuladas, que se atenúan) y la cuenta de materiales / neto sin ellas.
            var nombreTrab = trab != 0 ? TrabajadorFiltro?.Nombre ?? "" : "";
            // Guides have no worker id, so the worker filter compares the transportista text with
            // the worker's name exactly.
            var guias = TerrenoService.Guias(cn, d, h)
                .Where(g => (obra == 0 || g.ObraId == obra) && (trab == 0 || g.Transportista == nombreTrab)).ToList();
            // ¿Cuántos retiros quedaron cerrados en cada guía? Una guía que no tiene
            // ninguno cerrado a ella despacharía vacía: si pasa se tiene que ver.
            var enlazados = Db.Query(cn, @"SELECT guia_id, COUNT(*) AS n FROM terr_retiros WHERE guia_id IS NOT NULL AND anulado = 0 GROUP BY guia_id")
                .ToDictionary(r => Convert.ToInt64(r["guia_id"]), r => Convert.ToInt32(r["n"]));
            GuiasDespensa.Clear();
            foreach (var g in guias)
                GuiasDespensa.Add(new GuiaDespensaRow
                {
                    G = g, VerCostos = VerCostos,
                    RetirosEnlazados = enlazados.TryGetValue(g.Id, out var n) ? n : 0,
                });
            // Annulled guides are still listed, but they count in neither the materials total nor
            // the neto.
            var guiasVigentes = guias.Where(g => !g.Anulada).ToList();
            KGuias = guiasVigentes.Count.ToString();
            KGuiasMateriales = TerrenoComun.Cant(guiasVigentes.Sum(g => g.Lineas.Sum(l => l.Cantidad)));
            // El neto es aditivo: las anuladas no descuentan.
            KGuiasNeto = VerCostos ? TerrenoComun.Pesos(guiasVigentes.Sum(g => g.Neto)) : "—";

            // Retiros del período que todavía no están dentro de ninguna guía (ni anulados, ni borrados).
            // Se cruzan también con el transportista y la misma obra/día por si el enlace directo no existe.
            KRetirosSinGuia = Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM terr_retiros r JOIN terr_trabajadores t ON t.id = r.trabajador_id
                 WHERE r.anulado = 0 AND IFNULL(r.borrado,0) = 0 AND substr(r.fecha,1,10) BETWEEN $d AND $h AND ($o = 0 OR r.obra_id = $o) AND ($t = 0 OR r.trabajador_id = $t)
                   AND r.guia_id IS NULL AND NOT EXISTS (SELECT 1 FROM terr_guias g WHERE g.obra_id = r.obra_id AND g.fecha = substr(r.fecha,1,10)
                       AND g.transportista = t.nombre AND g.estado <> 'ANULADA' AND IFNULL(g.borrado,0) = 0)",
                ("$d", d.ToString("yyyy-MM-dd")), ("$h", h.ToString("yyyy-MM-dd")), ("$o", obra), ("$t", trab)).ToString();

            // Costos is always emptied. Without terr_costos it stays empty and the KPIs show "—".
            Costos.Clear();
            if (VerCostos)
            {
                var costos = TerrenoService.CostoPorObra(cn, d, h, obra);
                foreach (var c in costos) Costos.Add(new CostoObraRow { C = c });
                KCostoTotal = TerrenoComun.Pesos(costos.Sum(c => c.Total));
                KMateriales = TerrenoComun.Pesos(costos.Sum(c => c.Materiales));
                // Labor includes Maestranza, and Otros includes Movilizacion. The four KPIs
                // therefore group the cost columns rather than mapping one to one.
                KManoObra = TerrenoComun.Pesos(costos.Sum(c => c.ManoObra + c.Maestranza));
                KOtros = TerrenoComun.Pesos(costos.Sum(c => c.OtrosGastos + c.Movilizacion));
            }
            else { KCostoTotal = KMateriales = KManoObra = KOtros = "—"; }
        }
        catch (System.Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }
    }

    [RelayCommand]
    private void IrAInventario() => _irA?.Invoke("Inventario");

    /// <summary>Abre el PDF de la guía (el de la Despensa).</summary>
    public void VerGuia(GuiaDespensaRow g)
    {
        var err = TerrenoService.AbrirGuiaPdf(g.G.Id);
        if (err != null) Aviso(err, true);
    }

    // =================================================================
    // Retiro a una obra
    // =================================================================

    [ObservableProperty] private bool _retiroAbierto;
    [ObservableProperty] private ComboItem? _rObra;
    [ObservableProperty] private ComboItem? _rTrabajador;
    [ObservableProperty] private System.DateTime? _rFecha;
    [ObservableProperty] private string _rTorre = "";
    [ObservableProperty] private string _rPiso = "";
    [ObservableProperty] private string _rError = "";

    public System.Collections.Generic.List<ComboItem> ObrasVigentes { get; private set; } = new();
    public System.Collections.Generic.List<ComboItem> TrabajadoresActivos { get; private set; } = new();

    /// <summary>Las líneas del retiro. El formulario arranca con tres filas vacías — el uso
    /// es de varios materiales a la vez.</summary>
    public ObservableCollection<LineaRetiroNueva> RLineas { get; } = new();

    public System.Collections.Generic.List<string> ProductosRetiro { get; private set; } = new();
    private System.Collections.Generic.Dictionary<string, long> _productosRetiro = new();

    private LineaRetiroNueva NuevaLinea()
    {
        var l = new LineaRetiroNueva();
        l.PropertyChanged += (_, e) =>
        {
            // El "hay" depende del producto: se pregunta con un query por cada cambio.
            if (e.PropertyName != nameof(LineaRetiroNueva.Producto)) return;
            // The lookup uses the trimmed text, and the dictionary ignores case. Text that does
            // not match a key exactly, or a query that fails, leaves Hay empty instead of showing
            // a stale amount.
            if (!_productosRetiro.TryGetValue(l.Producto.Trim(), out var id)) { l.Hay = ""; return; }
            try { using var cn1 = Db.Open(); l.Hay = "hay " + TerrenoComun.Cant(InvComun.StockEn(cn1, id, Services.Session.SucursalId)); }
            catch { l.Hay = ""; }
        };
        return l;
    }

    private void CargarCombosRetiro()
    {
        ObrasVigentes = TerrenoComun.ComboObras(true, "(Elige la obra)");
        OnPropertyChanged(nameof(ObrasVigentes));
        TrabajadoresActivos = TerrenoComun.ComboTrabajadores(true, "(Elige quién retira)");
        OnPropertyChanged(nameof(TrabajadoresActivos));
        using var cn = Db.Open();
        // La clave de cada producto es «código · nombre», sin distinguir mayúsculas.
        _productosRetiro = new(System.StringComparer.OrdinalIgnoreCase);
        // When two products produce the same «código · nombre» key, the later row in nombre order
        // overwrites the earlier one. Only one id per key remains.
        foreach (var r in Db.Query(cn, "SELECT id, codigo, nombre FROM productos WHERE IFNULL(activo,1) = 1 ORDER BY nombre"))
            _productosRetiro[$"{r["codigo"]} · {r["nombre"]}"] = System.Convert.ToInt64(r["id"]);
        ProductosRetiro = _productosRetiro.Keys.ToList();
        OnPropertyChanged(nameof(ProductosRetiro));
        // Element 0 of each combo is the placeholder, with Id <= 0. The filter's obra is
        // preselected only when it is a real id present among the vigentes.
        RObra = ObrasVigentes.FirstOrDefault(o => o.Id == (ObraFiltro?.Id ?? 0) && o.Id > 0) ?? ObrasVigentes[0];
        RTrabajador = TrabajadoresActivos.FirstOrDefault(o => o.Id == (TrabajadorFiltro?.Id ?? 0) && o.Id > 0) ?? TrabajadoresActivos[0];
    }

    [RelayCommand]
    private void AbrirRetiro()
    {
        // Only the permission is checked here. GuardarRetiro does not check it again, so the form
        // is only reached through this path.
        if (!PuedeEditar) { Aviso("Anotar un retiro desde la oficina pide el permiso «Registrar y corregir (oficina)».", true); return; }
        CargarCombosRetiro();
        RFecha = System.DateTime.Today;
        RTorre = ""; RPiso = ""; RError = "";
        RLineas.Clear();
        for (int i = 0; i < 3; i++) RLineas.Add(NuevaLinea());
        RetiroAbierto = true;
    }

    /// <summary>Agrega una fila nueva al retiro.</summary>
    [RelayCommand]
    private void AgregarLineaRetiro() => RLineas.Add(NuevaLinea());

    [RelayCommand]
    private void CerrarRetiro() => RetiroAbierto = false;

    [RelayCommand]
    private void GuardarRetiro()
    {
        if (RObra is null || RObra.Id <= 0) { RError = "Elige la obra a la que va el material."; return; }
        if (RTrabajador is null || RTrabajador.Id <= 0) { RError = "Elige quién retira."; return; }
        int piso = 0;
        // An empty zone is saved as 0. Text that is not an integer stops the save.
        if (RPiso.Trim().Length > 0 && !int.TryParse(RPiso.Trim(), out piso)) { RError = "La zona es un número."; return; }

        // Las líneas llenas: fila a fila, que un producto mal escrito nombre su fila en vez
        // de tumbar el lote entero a ciegas.
        var lineas = new System.Collections.Generic.List<(long itemId, double cantidad)>();
        // Rows with an empty product are skipped. If every row is empty, an empty list reaches
        // RetirarVarios.
        foreach (var l in RLineas.Where(x => x.Producto.Trim().Length > 0))
        {
            if (!_productosRetiro.TryGetValue(l.Producto.Trim(), out var itemId))
            { RError = "«" + l.Producto + "» no está en el maestro de productos: elígelo de la lista."; return; }
            if (!InvComun.LeerCantidad(l.CantidadTxt, out var cant) || cant <= 0)
            { RError = "Indica la cantidad de " + l.Producto + "."; return; }
            lineas.Add((itemId, cant));
        }
        var (salieron, err) = TerrenoService.RetirarVarios(RObra.Id, RTrabajador.Id, lineas, RFecha,
            RTorre, piso, null);
        // A failure can come after some lines already left the bodega. When salieron > 0 those
        // lines leave the form and the lists are reloaded so they show up. The form stays open
        // with the error.
        if (err != null)
        {
            RError = err;
            if (salieron > 0)
            {
                // RetirarVarios joins lines of the same material and counts materials in order of
                // first appearance, so the rows of the first «salieron» materials leave the form.
                var hechos = lineas.Select(x => x.itemId).Distinct().Take(salieron).ToHashSet();
                foreach (var x in RLineas.Where(x => _productosRetiro.TryGetValue(x.Producto.Trim(), out var id) && hechos.Contains(id)).ToList()) RLineas.Remove(x);
                Cargar();
            }
            return;
        }
        RetiroAbierto = false;
        Cargar();
        Aviso(salieron == 1
                ? "Retiro anotado: salió de la bodega y quedó cargado a la obra."
                : $"Retiro anotado: {salieron} materiales salieron de la bodega y quedaron cargados a la obra.", false);
        // Ahí mismo se ofrece la guía por todo lo retirado ese día para esa obra,
        // y si se emite se abre su PDF.
        long obra = RObra.Id, trab = RTrabajador.Id;
        var dia = RFecha ?? System.DateTime.Today;
        var quien = RTrabajador.Nombre;
        Confirmar("¿Generar la guía de despacho de lo que lleva a la obra? Incluye todo lo que retiró ese día para esa obra.", "Generar guía", () =>
        {
            using var cg = Db.Open();
            // The guide takes every retiro of that day, obra and worker, not just this batch.
            // Lines of the same product are added together, and the unit cost comes from the first
            // retiro in each group.
            var items = TerrenoService.Retiros(cg, dia, dia, obra, trab)
                .GroupBy(r => r.ProductoId)
                .Select(g => ((long?)g.Key, "", g.Sum(x => x.Cantidad), g.First().CostoUnit)).ToList();
            var (gid, num, gerr) = TerrenoService.CrearGuia(dia, "Traslado a obra", obra, "", "", "",
                quien, null, "", items);
            if (gerr == null)
            {
                // The retiros are linked to the guide only when it was created without error. If
                // the guide fails, they keep guia_id NULL and still count as retiros without a
                // guide.
                TerrenoService.VincularGuiaRetiros(gid, obra, dia, trab);
                gerr = TerrenoService.AbrirGuiaPdf(gid);
            }
            Aviso(gerr ?? $"Guía de despacho N° {num} emitida (queda en Despensa → pestaña «Guías»).", gerr != null);
        });
    }

    /// <summary>Anular un retiro — el material vuelve a la bodega.</summary>
    public void PedirAnular(RetiroTerrenoRow r)
    {
        if (!r.PuedeAnular) return;
        Confirmar($"¿Anular el retiro de {r.CantidadTxt} de «{r.Producto}» ({r.Trabajador})? " +
                  "El material vuelve a la bodega y sale del costo de la obra.", "Anular", () =>
        {
            var err = TerrenoService.AnularRetiro(r.R.Id);
            Cargar();
            Aviso(err ?? "Retiro anulado.", err != null);
        });
    }

    // =================================================================
    // Gasto en una obra + aviso de confirmación
    // =================================================================

    [ObservableProperty] private bool _gastoAbierto;
    [ObservableProperty] private ComboItem? _gObra;
    [ObservableProperty] private System.DateTime? _gFecha;
    [ObservableProperty] private string _gDescripcion = "";
    [ObservableProperty] private string _gDocumento = "";
    [ObservableProperty] private string _gMonto = "";
    [ObservableProperty] private string _gError = "";

    [RelayCommand]
    private void AbrirGasto()
    {
        if (!PuedeEditar) { Aviso("Anotar un gasto pide el permiso «Registrar y corregir (oficina)».", true); return; }
        ObrasVigentes = TerrenoComun.ComboObras(true, "(Elige la obra)");
        OnPropertyChanged(nameof(ObrasVigentes));
        GObra = ObrasVigentes.FirstOrDefault(o => o.Id == (ObraFiltro?.Id ?? 0) && o.Id > 0) ?? ObrasVigentes[0];
        GFecha = System.DateTime.Today;
        GDescripcion = ""; GDocumento = ""; GMonto = ""; GError = "";
        GastoAbierto = true;
    }

    [RelayCommand]
    private void CerrarGasto() => GastoAbierto = false;

    [RelayCommand]
    private void GuardarGasto()
    {
        if (GObra is null || GObra.Id <= 0) { GError = "Elige la obra."; return; }
        if (!InvComun.LeerNumero(GMonto, out var monto) || monto <= 0) { GError = "Escribe el monto neto."; return; }
        var err = TerrenoService.AnotarGasto(GObra.Id, GFecha ?? System.DateTime.Today, GDescripcion, GDocumento, monto);
        if (err != null) { GError = err; return; }
        GastoAbierto = false;
        Cargar();
        // After a gasto is saved, the view moves to the Costos tab, where the new amount shows up.
        Pestania = PestaniaCostos;
        Aviso("Gasto anotado en la obra.", false);
    }

    /// <summary>El aviso de confirmación: su texto, el rótulo del botón y la acción que
    /// corre al aceptar.</summary>
    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Aceptar";
    private System.Action? _alConfirmar;

    private void Confirmar(string texto, string boton, System.Action accion)
    { ConfirmarTexto = texto; ConfirmarBoton = boton; _alConfirmar = accion; ConfirmarAbierto = true; }

    [RelayCommand]
    private void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }

    [RelayCommand]
    private void AceptarConfirmar()
    {
        ConfirmarAbierto = false;
        // The action is taken and cleared before it runs. That way, an action that opens a new
        // confirmation through Confirmar keeps its own _alConfirmar instead of having it wiped
        // afterwards.
        var accion = _alConfirmar; _alConfirmar = null;
        accion?.Invoke();
    }

    /// <summary>ESC con la pestaña abierta: primero el aviso, después el formulario abierto.
    /// Devuelve si cerró algo.</summary>
    public bool CerrarLoDeArriba()
    {
        // Order matters: the confirmation sits on top of the forms, so ESC closes it first. Only
        // one thing closes per press.
        if (ConfirmarAbierto) { CancelarConfirmar(); return true; }
        if (GastoAbierto) { GastoAbierto = false; return true; }
        if (RetiroAbierto) { RetiroAbierto = false; return true; }
        return false;
    }
}
