/*
 * Backs the recipe screen: a filtered list of production recipes, plus a modal editor for one
 * recipe's product, yield, ingredient lines and, when industry mode is on, by-products and
 * versions. Product searches fill suggestion lists, and picking an item adds a row whose changes
 * are wired to RecalcularCosto. RecalcularCosto rebuilds the per-unit cost, net price and margin
 * texts from the current rows. Nueva or Editar fill the shared modal state and record the edited
 * id in _editId. Guardar saves the recipe, then writes hand-edited costs and a changed sale price
 * in a second step, then reloads the list through Cargar.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;

namespace PrivoRix.ViewModels;

/// <summary>Recetas de producción: costo por unidad del elaborado = suma(insumos × cantidad) / rinde − crédito
/// por subproductos, comparado con el precio de venta neto.</summary>
public partial class RecetasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Unattended refresh is only allowed while the modal is closed.
    /// </summary>
    public bool PuedeRefrescarSolo => !ModalAbierto;
    public void Refrescar() => Cargar();

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "produccion_recetas", "productos" };
    /// <summary>Semielaborados: un insumo con receta activa se costea por su propia receta.</summary>
    public bool ConDespiece { get; } = Session.DespieceActivo();

    /// <summary>C.1: con industria activa la receta lleva subproductos y versiones.</summary>
    public bool ConIndustria { get; } = Session.IndustriaActiva();

    /// <summary>C.1: subproductos que rinden — co-productos con valor monetario. Restan del costo por unidad (crédito).</summary>
    public ObservableCollection<SubproductoRow> Subproductos { get; } = new();
    /// <summary>
    /// Filled from the by-product search box and capped at six entries.
    /// </summary>
    public ObservableCollection<SugerenciaMov> SugerenciasSub { get; } = new();
    [ObservableProperty] private string _buscarSubproducto = "";
    [ObservableProperty] private string _creditoTxt = "";

    public RecetasViewModel()
    {
        Cargar();
    }

    partial void OnBuscarSubproductoChanged(string value)
    {
        SugerenciasSub.Clear();
        // Sugerir returns nothing for blank text, so clearing the box also empties this list.
        foreach (var s in Sugerir(value, false).Take(6)) SugerenciasSub.Add(s);
    }

    public void ElegirSubproducto(SugerenciaMov s)
    {
        BuscarSubproducto = ""; SugerenciasSub.Clear();
        // Picking the recipe's own product is rejected with a modal error. Picking a product that
        // is already listed is ignored without a message.
        if (Elaborado is not null && s.Id == Elaborado.Id) { AvisoModal("El producto principal no puede ser su propio subproducto.", true); return; }
        if (Subproductos.Any(x => x.ProductoId == s.Id)) return;
        double valor;
        using (var cn = Db.Open())
            valor = RecetaIndustriaService.ValorNeto(cn, s.Id);
        var row = new SubproductoRow { ProductoId = s.Id, Nombre = s.Nombre, Unidad = s.Unidad, ValorUnit = valor, CantidadTxt = "1" };
        // Any edit on the row, such as its quantity text, triggers a fresh cost and margin
        // calculation.
        row.PropertyChanged += (_, _) => RecalcularCosto();
        Subproductos.Add(row);
        RecalcularCosto();
    }

    public void QuitarSubproducto(SubproductoRow s) { Subproductos.Remove(s); RecalcularCosto(); }

    // ---------- C.3: versiones / cambios de una receta ----------

    public ObservableCollection<VersionRecetaRow> Versiones { get; } = new();
    /// <summary>
    /// Sent with the save when industry mode is on; if it is blank, Guardar uses a default text.
    /// </summary>
    [ObservableProperty] private string _motivoCambio = "";

    // ---------- lista ----------

    public ObservableCollection<RecetaRow> Filas { get; } = new();
    public List<string> EstadosFiltro { get; } = new() { "Todas", "Activas", "Inactivas" };
    [ObservableProperty] private string _filtro = "";
    /// <summary>
    /// Guardar maps "Activas" to 1 and "Inactivas" to 2, and any other value to 0, which means no
    /// state filter.
    /// </summary>
    [ObservableProperty] private string _estadoFiltro = "Todas";
    [ObservableProperty] private string _mensajeLista = "";
    [ObservableProperty] private string _totalLista = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Each change to either filter reloads the list from the database.
    /// </summary>
    partial void OnFiltroChanged(string value) => Cargar();
    partial void OnEstadoFiltroChanged(string value) => Cargar();

    // ---------- modal ----------

    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private string _modalTitulo = "Nueva receta";
    [ObservableProperty] private string _estadoModal = "";
    [ObservableProperty] private bool _estadoModalEsError;
    /// <summary>
    /// Null while creating a recipe; holds the recipe id while editing. It decides between insert
    /// and update on save and whether versions are shown.
    /// </summary>
    private long? _editId;

    public ObservableCollection<SugerenciaMov> SugerenciasElaborado { get; } = new();
    [ObservableProperty]
    private SugerenciaMov? _elaborado;
    [ObservableProperty] private string _buscarElaborado = "";
    [ObservableProperty] private string _rindeTxt = "1";
    [ObservableProperty] private string _precioVentaTxt = "0";
    private double _precioOriginal; // precio de la ficha al abrir — si no cambia, no se toca al guardar
    /// <summary>
    /// Both are set by CargarPrecio. The 0.19 rate is only used until the company's configured rate
    /// has been read.
    /// </summary>
    private bool _exento; private double _iva = 0.19;
    [ObservableProperty] private string _costoRecetaTxt = "$0";
    [ObservableProperty] private string _costoUnidadTxt = "$0";
    [ObservableProperty] private string _precioNetoTxt = "$0";
    [ObservableProperty] private string _margenTxt = "";
    [ObservableProperty] private IBrush _margenFg = Paleta.Gris;
    [ObservableProperty] private string _notas = "";
    [ObservableProperty] private bool _activa = true;

    public ObservableCollection<LineaRecetaRow> Lineas { get; } = new();
    public ObservableCollection<SugerenciaMov> Sugerencias { get; } = new();
    [ObservableProperty] private string _buscarInsumo = "";
    /// <summary>
    /// -1 means no suggestion is highlighted yet.
    /// </summary>
    [ObservableProperty] private int _sugerenciaIndice = -1;
    [ObservableProperty] private string _costoEstimadoTxt = "$0";
    /// <summary>
    /// Incremented rather than set, so every request for focus on the ingredient search box raises
    /// a change even if the value was already used.
    /// </summary>
    [ObservableProperty] private int _pedirFocoBuscador;

    partial void OnBuscarElaboradoChanged(string value)
    {
        SugerenciasElaborado.Clear();
        foreach (var s in Sugerir(value, false)) SugerenciasElaborado.Add(s);
    }

    partial void OnElaboradoChanged(SugerenciaMov? value)
    {
        // These computed properties depend on Elaborado, so they are re-announced by hand.
        OnPropertyChanged(nameof(ElaboradoTexto));
        OnPropertyChanged(nameof(UnidadElaborado));
        OnPropertyChanged(nameof(UnidadUno));
        // Loading the price rewrites PrecioVentaTxt, which recalculates costs.
        CargarPrecio();
    }

    partial void OnRindeTxtChanged(string value) => RecalcularCosto();
    partial void OnPrecioVentaTxtChanged(string value) => RecalcularCosto();

    partial void OnBuscarInsumoChanged(string value)
    {
        Sugerencias.Clear();
        SugerenciaIndice = -1;
        foreach (var s in Sugerir(value, false)) Sugerencias.Add(s);
    }

    /// <summary>
    /// Elaborado.Texto may be null, which shows as empty text.
    /// </summary>
    public string ElaboradoTexto => Elaborado is null ? "(sin elegir)" : Elaborado.Texto ?? "";
    public string UnidadElaborado => Elaborado?.Unidad is { Length: > 0 } u ? u : "unidad(es)";
    /// <summary>«1 UNIDAD» — unidad singular para la etiqueta uniforme de precio/margen (no «1 UNIDADES»).</summary>
    public string UnidadUno => Elaborado?.Unidad is { Length: > 0 } u ? $"1 {u}" : "1 unidad";
    /// <summary>
    /// Text that cannot be read, zero, or a negative value all give 0. That makes the per-unit cost
    /// 0 and blocks Guardar.
    /// </summary>
    private double Rinde => InvComun.LeerNumero(RindeTxt, out var r) && r > 0 ? r : 0;
    /// <summary>
    /// Negative or unreadable prices count as 0, which shows "Sin precio de venta".
    /// </summary>
    private double PrecioVenta => InvComun.LeerNumero(PrecioVentaTxt, out var p) && p >= 0 ? p : 0;

    /// <summary>Precio y exención del producto en archivo, más el IVA de la empresa.</summary>
    private void CargarPrecio()
    {
        // Reset first, so choosing no product, or a product id with no row, leaves price 0 and not
        // exempt.
        _precioOriginal = 0; _exento = false;
        if (Elaborado is { } el)
            using (var cn = Db.Open())
            {
                var row = Db.Query(cn, "SELECT precio_venta, iva_exento FROM productos WHERE id = $p",
                        ("$p", el.Id)).FirstOrDefault();
                // The company rate is only read when a product is chosen.
                _iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
                if (row is not null)
                {
                    _precioOriginal = Convert.ToDouble(row["precio_venta"]);
                    _exento = Convert.ToInt64(row["iva_exento"]) == 1;
                }
            }
        // Formats with up to two decimals in InvComun.Cl, the same culture used to read the field
        // back.
        PrecioVentaTxt = _precioOriginal.ToString("0.##", InvComun.Cl);
        RecalcularCosto();
    }

    // ---------- buscador + filas editables ----------

    private static List<SugerenciaMov> Sugerir(string texto, bool soloInventariables)
    {
        // Matches the text against the id as text, the code, or the name, with at most ten active
        // products. An exact code match sorts first, then by name.
        var res = new List<SugerenciaMov>();
        var t = texto.Trim();
        // Blank or whitespace-only text returns an empty list without opening a connection.
        if (t.Length == 0) return res;
        using var cn = Db.Open();
        foreach (var r in Db.Query(cn, @"
            SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
              FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.activo = 1 AND ($inv = 0 OR p.manejainventario = 1)
               AND (CAST(p.id AS TEXT) LIKE '%' || $t || '%' OR p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
             ORDER BY (p.codigo = $t) DESC, p.nombre LIMIT 10",
            ("$t", t), ("$inv", soloInventariables ? 1 : 0)))
            res.Add(new SugerenciaMov { Id = Convert.ToInt64(r["id"]), Codigo = Convert.ToString(r["codigo"]) ?? "",
                Nombre = Convert.ToString(r["nombre"]) ?? "", Unidad = Convert.ToString(r["unidad"]) ?? "" });
        return res;
    }

    /// <summary>
    /// Setting Elaborado fires OnElaboradoChanged, which loads the product's price.
    /// </summary>
    public void ElegirElaborado(SugerenciaMov s) { Elaborado = s; BuscarElaborado = ""; SugerenciasElaborado.Clear(); }

    /// <summary>↑/↓ en la lista de sugerencias del buscador (opinión papá #2).</summary>
    public void MoverSugerencia(int paso)
    {
        if (Sugerencias.Count == 0) return;
        // From -1, a step of +1 or -1 both land on 0; the index never leaves the list bounds.
        SugerenciaIndice = Math.Clamp(SugerenciaIndice + paso, 0, Sugerencias.Count - 1);
    }

    /// <summary>Enter en el buscador: elige la sugerencia marcada (la primera si no se movió).</summary>
    public void ElegirConEnter()
    {
        if (Sugerencias.Count == 0) return;
        // If no suggestion is highlighted, the first one is chosen.
        ElegirInsumo(Sugerencias[SugerenciaIndice >= 0 ? SugerenciaIndice : 0]);
    }

    /// <summary>Esc en el buscador: cierra la lista sin tocar nada (opinión papá #29).</summary>
    public void CerrarSugerencias() { Sugerencias.Clear(); SugerenciaIndice = -1; }

    public void ElegirInsumo(SugerenciaMov s)
    {
        // A product cannot be an ingredient of itself.
        if (Elaborado is not null && s.Id == Elaborado.Id) { AvisoModal("Un producto no puede ser insumo de sí mismo.", true); return; }
        // A product already on a line is not added again, but the search box is still cleared.
        if (Lineas.All(l => l.InsumoId != s.Id))
            using (var cn = Db.Open())
            {
                // The master net cost is passed in as the fallback that CostoInsumo uses when no
                // recipe cost applies.
                var (semi, costo) = CostoInsumo(cn, s.Id, ProduccionService.CostoNeto(cn, s.Id));
                // un semielaborado entra marcado para fabricar
                AgregarLinea(NuevaLinea(s.Id, s.Codigo, s.Nombre, s.Unidad, costo, 1, s.Unidad, semi, fabricar: semi));
            }
        // Resets the search and asks for focus again, so ingredients can be entered one after
        // another.
        BuscarInsumo = ""; CerrarSugerencias(); PedirFocoBuscador++;
    }

    private (bool semielaborado, double costo) CostoInsumo(SqliteConnection cn, long insumoId, double costoMaestro)
    {
        // Without despiece, every ingredient is costed at its master cost and none counts as
        // semi-finished.
        if (!ConDespiece) return (false, costoMaestro);
        var rid = ProduccionService.RecetaActiva(cn, insumoId);
        if (rid is null) return (false, costoMaestro);
        var cu = ProduccionService.CostoUnidad(cn, rid.Value);
        // Any product with an active recipe is treated as semi-finished. Its recipe's unit cost is
        // used when positive, otherwise the master cost.
        return (true, cu > 0 ? cu : costoMaestro);
    }

    private static LineaRecetaRow NuevaLinea(long id, string codigo, string nombre, string unidadProducto,
        double costo, double cantidad, string unidadReceta, bool semi = false, bool fabricar = false)
    {
        // The allowed recipe units come from the product's own unit. A saved unit that is missing
        // from them is appended, with case ignored, so an existing line still shows its unit.
        var opciones = UnidadesReceta.Opciones(unidadProducto);
        if (unidadReceta.Length > 0 && !opciones.Contains(unidadReceta, StringComparer.OrdinalIgnoreCase)) opciones.Add(unidadReceta);
        // Fabricar can only be true for a semi-finished line. The cost is rounded to two decimals
        // for both CostoOriginal and the text, so the two match on load.
        return new LineaRecetaRow
        {
            InsumoId = id, Codigo = codigo, Nombre = nombre, Unidad = unidadProducto,
            UnidadesPosibles = opciones, EsSemielaborado = semi, Fabricar = semi && fabricar,
            CostoOriginal = Math.Round(costo, 2), CostoTxt = Math.Round(costo, 2).ToString("0.##", InvComun.Cl),
            CantidadTxt = cantidad.ToString("0.####", InvComun.Cl),
            UnidadReceta = opciones.FirstOrDefault(o => string.Equals(o, unidadReceta, StringComparison.OrdinalIgnoreCase)) ?? opciones[0],
        };
    }

    /// <summary>
    /// Subscribing before the add means later edits on the row are also picked up.
    /// </summary>
    private void AgregarLinea(LineaRecetaRow l)
    {
        l.PropertyChanged += (_, _) => RecalcularCosto();
        Lineas.Add(l); RecalcularCosto();
    }
    public void QuitarLinea(LineaRecetaRow l) { Lineas.Remove(l); RecalcularCosto(); }

    /// <summary>
    /// Example: lines total 12000 and rinde 4 give 3000 per unit. A by-product credit of 500 leaves
    /// 2500. A price of 5950 with IVA 0.19 nets to 5000, so the margin is 2500 (50%) and shown in
    /// green.
    /// </summary>
    private void RecalcularCosto()
    {
        var total = Lineas.Sum(l => l.CostoLinea);
        var porUnidad = Rinde > 0 ? total / Rinde : 0;
        // C.1: subproductos que rinden = crédito al principal (no se reparte el 100%)
        var credito = Subproductos.Sum(s => s.Cantidad * s.ValorUnit);
        CreditoTxt = credito > 0 ? $"Crédito por subproductos: −${InvComun.N0(credito)} por unidad" : "";
        // Clamped, so a credit larger than the per-unit cost shows 0 and not a negative cost.
        var costo = Math.Max(0, porUnidad - credito);
        // An exempt product keeps its price as entered. Otherwise IVA is taken out of the price.
        var unit = _exento ? PrecioVenta : PrecioVenta / (1 + _iva);
        CostoRecetaTxt = $"${InvComun.N0(total)}";
        CostoUnidadTxt = $"${InvComun.N0(costo)}";
        CostoEstimadoTxt = CostoUnidadTxt;
        PrecioNetoTxt = $"${InvComun.N0(unit)}";
        // A price of zero stops here, before the percentage divides by it.
        if (unit <= 0) { MargenTxt = "Sin precio de venta"; MargenFg = Paleta.Gris; return; }
        var m = unit - costo;
        MargenTxt = $"${InvComun.N0(m)} ({m / unit * 100:0.#}%)";
        // Red for a loss; a margin of exactly zero is shown in green.
        MargenFg = m < 0 ? Paleta.Rojo : Paleta.Verde;
    }

    // ---------- CRUD ----------

    [RelayCommand]
    private void Cargar()
    {
        // Cleared before the try, so a failed query leaves an empty list with the error message.
        Filas.Clear();
        try
        {
            using var cn = Db.Open();                      // UNA conexión para toda la lista
            // Excludes recipes marked as deleted. $f matches code or name, and the list is cut at
            // 500 rows.
            var datos = Db.Query(cn, @"
                SELECT r.id, r.producto_id, r.notas, r.activo, COALESCE(r.rinde, 1) AS rinde, p.codigo, p.nombre,
                       COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                       (SELECT COUNT(*) FROM produccion_recetas_detalle d WHERE d.receta_id = r.id) AS insumos
                  FROM produccion_recetas r
                  JOIN productos p ON p.id = r.producto_id
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                 WHERE COALESCE(r.borrado,0) = 0
                   AND ($f = '' OR p.codigo LIKE '%' || $f || '%' OR p.nombre LIKE '%' || $f || '%')
                   AND ($e = 0 OR ($e = 1 AND r.activo = 1) OR ($e = 2 AND r.activo = 0))
                 ORDER BY p.nombre, r.activo DESC, r.id DESC LIMIT 500",
                ("$f", Filtro.Trim()), ("$e", EstadoFiltro == "Activas" ? 1 : EstadoFiltro == "Inactivas" ? 2 : 0));
            foreach (var r in datos)
            {
                var recetaId = Convert.ToInt64(r["id"]); var productoId = Convert.ToInt64(r["producto_id"]);
                // The cost per unit comes from the recipe; Economia pairs it with the product's
                // net price for the row.
                var eco = ProduccionService.Economia(cn, productoId, ProduccionService.CostoUnidad(cn, recetaId));
                Filas.Add(new RecetaRow
                {
                    Id = recetaId, ProductoId = productoId,
                    Codigo = Convert.ToString(r["codigo"]) ?? "", Producto = Convert.ToString(r["nombre"]) ?? "",
                    Unidad = Convert.ToString(r["unidad"]) ?? "", NumInsumos = Convert.ToInt32(r["insumos"]),
                    Rinde = Convert.ToDouble(r["rinde"]), CostoUnidad = eco.Costo, PrecioNeto = eco.PrecioNeto,
                    Activa = Convert.ToInt64(r["activo"]) == 1, Notas = Convert.ToString(r["notas"]) ?? "", ConArbol = ConDespiece,
                });
            }
            MensajeLista = Filas.Count == 0 ? "No hay recetas. Crea la primera con «Nueva receta»." : "";
            TotalLista = $"Recetas: {Filas.Count}";
        }
        catch (Exception ex) { MensajeLista = "Error al cargar recetas: " + ex.Message; }
    }

    public void AlternarActiva(RecetaRow fila)
    {
        var err = ProduccionService.ActivarReceta(fila.Id, !fila.Activa);
        // A null error means success. The text is based on the row's previous state, since the row
        // object is not updated before the reload.
        Aviso(err ?? (fila.Activa ? $"Receta de {fila.Producto} desactivada." : $"Receta de {fila.Producto} activada."), err != null);
        Cargar();
    }

    /// <summary>C.3: versiones de la receta (V1, V2…) para la solapa «Versiones y cambios».</summary>
    public bool ConVersiones => ConIndustria && _editId.HasValue;
    /// <summary>
    /// Versions arrive newest first: index 0 is the current one, and each entry is compared with
    /// the next, older one. The oldest entry is compared against null.
    /// </summary>
    private void CargarVersiones()
    {
        Versiones.Clear();
        // ConVersiones depends on _editId, which is not observable, so it is announced here on
        // every load.
        OnPropertyChanged(nameof(ConVersiones));
        if (!ConIndustria || _editId is not { } id) return;
        var lista = RecetaIndustriaService.Versiones(id);
        for (var i = 0; i < lista.Count; i++)
            Versiones.Add(new VersionRecetaRow
            {
                V = lista[i], EsActual = i == 0,
                // cada versión contra la anterior = qué se tocó
                Cambios = RecetaIndustriaService.Cambios(i + 1 < lista.Count ? lista[i + 1] : null, lista[i]),
            });
    }

    /// <summary>C.3: vuelve a una versión anterior (queda como versión nueva — no se borra nada).</summary>
    public void VolverAVersion(VersionRecetaRow v)
    {
        // Any message aborts with a modal error. Otherwise the list is reloaded and the editor
        // reopened on that recipe.
        var (_, msg) = RecetaIndustriaService.VolverA(v.V.Id);
        if (msg != null) { AvisoModal(msg, true); return; }
        var id = _editId;
        // Found before Cargar, because Cargar clears and rebuilds Filas. If the reloaded list no
        // longer contains the recipe, for example because of the filter, the old row is used.
        var fila = Filas.FirstOrDefault(f => f.Id == id);   // antes del Cargar (que refresca Filas)
        Cargar();                                          // el cuadro de atrás refleja la vuelta
        fila = Filas.FirstOrDefault(f => f.Id == id) ?? fila;
        if (fila != null) Editar(fila);                    // reabre en la lupa: ya es la versión actual
        AvisoModal($"La receta volvió a la versión {v.V.Numero} (quedó como una versión nueva).", false);
    }

    [RelayCommand]
    private void Nueva()
    {
        // Clearing Elaborado triggers CargarPrecio, which resets the price to 0.
        _editId = null;
        ModalTitulo = "Nueva receta";
        Elaborado = null;
        BuscarElaborado = ""; Notas = ""; Activa = true;
        RindeTxt = "1";
        Lineas.Clear();
        Subproductos.Clear();
        MotivoCambio = "";
        RecalcularCosto();
        CargarVersiones();
        BuscarInsumo = ""; CerrarSugerencias(); EstadoModal = ""; ModalAbierto = true;
        PedirFocoBuscador++;
    }

    /// <summary>
    /// Each line is re-costed on opening; a semi-finished ingredient takes its current recipe cost
    /// in place of the stored unit cost.
    /// </summary>
    public void Editar(RecetaRow fila)
    {
        _editId = fila.Id;
        ModalTitulo = $"Receta de {fila.Producto}";
        // Assigning Elaborado loads the product's current price, exemption and IVA.
        Elaborado = new SugerenciaMov { Id = fila.ProductoId, Codigo = fila.Codigo, Nombre = fila.Producto, Unidad = fila.Unidad };
        BuscarElaborado = ""; Notas = fila.Notas; Activa = fila.Activa;
        RindeTxt = fila.Rinde.ToString("0.###", InvComun.Cl);
        Lineas.Clear();
        using (var cn = Db.Open())
            foreach (var i in ProduccionService.Insumos(cn, fila.Id))
            {
                var (semi, costo) = CostoInsumo(cn, i.InsumoId, i.CostoUnit);
                AgregarLinea(NuevaLinea(i.InsumoId, i.Codigo, i.Nombre, i.Unidad, costo, i.CantidadReceta, i.UnidadReceta, semi, i.Explotar));
            }
        // C.1: subproductos (solo con industria)
        Subproductos.Clear();
        MotivoCambio = "";
        // By-products are only loaded in industry mode; otherwise the list stays empty.
        if (ConIndustria)
            using (var cn = Db.Open())
                foreach (var s in RecetaIndustriaService.Subproductos(cn, fila.Id))
                {
                    var row = new SubproductoRow { ProductoId = s.ProductoId, Nombre = s.Nombre, Unidad = s.Unidad, ValorUnit = s.ValorUnit, CantidadTxt = s.Cantidad.ToString("0.####", InvComun.Cl) };
                    row.PropertyChanged += (_, _) => RecalcularCosto();
                    Subproductos.Add(row);
                }
        // Called after _editId is set, so the versions tab reflects the edited recipe.
        CargarVersiones();   // C.3
        // Runs after both lines and by-products are in place, so the first figures include the
        // credit.
        RecalcularCosto();
        BuscarInsumo = ""; CerrarSugerencias(); EstadoModal = ""; ModalAbierto = true;
    }

    [RelayCommand] private void CerrarModal() => ModalAbierto = false;

    [RelayCommand]
    private void Guardar()
    {
        // Checks run in order and stop at the first failure: product, at least one line, then a
        // positive yield.
        if (Elaborado is null) { AvisoModal("Elige el producto elaborado.", true); return; }
        if (Lineas.Count == 0) { AvisoModal("Agrega al menos un insumo.", true); return; }
        if (Rinde <= 0) { AvisoModal("Indica cuánto rinde la receta (mayor a 0).", true); return; }
        // Only semi-finished lines marked Fabricar go in the list of ingredients to produce.
        // By-products and the change note are sent only in industry mode.
        var (id, err) = ProduccionService.GuardarReceta(_editId, Elaborado.Id, Notas, Activa,
            Lineas.Select(l => (l.InsumoId, l.Cantidad, l.UnidadReceta)).ToList(), Rinde,
            Lineas.Where(l => l.EsSemielaborado && l.Fabricar).Select(l => l.InsumoId).ToList(),   // B.2
            // C.1: subproductos que rinden (solo con industria)
            ConIndustria ? Subproductos.Select(s => (s.ProductoId, s.Cantidad)).ToList() : null,
            // C.3: con industria cada guardado registra el cambio (sin motivo = texto por defecto)
            ConIndustria ? (MotivoCambio.Trim().Length > 0 ? MotivoCambio.Trim()
                : (_editId is null ? "Receta nueva" : "Cambio de receta")) : null);
        // On a save error the modal stays open and nothing else is written.
        if (err != null) { AvisoModal(err, true); return; }
        // Costos por unidad editados a mano (los semielaborados no se tocan)
        var aCosto = Lineas.Where(l => l.CostoEditado && !l.EsSemielaborado).Select(l => (l.InsumoId, l.CostoUnit)).ToList();
        (long id, double precio)? precio = Math.Abs(PrecioVenta - _precioOriginal) > 0.0049
            ? (Elaborado.Id, PrecioVenta) : null; // si el precio no cambió, no se toca
        // Hand-edited costs of ordinary lines are sent here, plus the price only when it moved by
        // more than 0.0049. For example, 1000 edited to 1000.004 leaves the stored price
        // untouched. If this step fails, the recipe stays saved, the modal stays open and the list
        // is reloaded.
        var err2 = ProduccionService.ActualizarCostosYPrecio(aCosto, precio);
        if (err2 != null) { AvisoModal("La receta se guardó, pero no los costos/precio: " + err2, true); Cargar(); return; }  // B.7
        ModalAbierto = false;
        Aviso($"Receta de {Elaborado.Nombre} guardada (N° {id}).", false);
        Cargar();
    }

    // ---------- B.3: árbol del producto ----------

    public ObservableCollection<NodoArbolRow> Arbol { get; } = new();
    [ObservableProperty] private bool _arbolAbierto;
    [ObservableProperty] private string _arbolTitulo = "";
    [ObservableProperty] private string _arbolTotal = "";

    public void VerArbol(RecetaRow fila)
    {
        Arbol.Clear();
        using var cn = Db.Open();
        // The tree is built from the product id, not the recipe id.
        foreach (var nodo in ProduccionService.Arbol(cn, fila.ProductoId)) Arbol.Add(new NodoArbolRow { N = nodo });
        // Strips the "por " prefix from the row's unit text, because the title already says "por".
        ArbolTitulo = $"Árbol de {fila.Producto} · por {fila.UnidadTexto.Replace("por ", "")}";
        ArbolTotal = $"Costo por unidad: {fila.CostoTxt} (materias primas de todos los niveles)";
        ArbolAbierto = true;
    }

    [RelayCommand] private void CerrarArbol() => ArbolAbierto = false;

    // ---------- helpers ----------

    private void Aviso(string texto, bool error) { Estado = texto; EstadoEsError = error; }
    /// <summary>
    /// Messages shown inside the modal; Aviso writes to the list screen's status instead.
    /// </summary>
    private void AvisoModal(string texto, bool error) { EstadoModal = texto; EstadoModalEsError = error; }
}
