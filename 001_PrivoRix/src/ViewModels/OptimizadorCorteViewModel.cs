/*
 * Drives a cutting-optimizer screen that keeps material definitions, a table of pieces to cut,
 * per-product breakdowns and a list of stored offcuts, reading and writing through CorteService
 * and direct SQLite queries. The constructor loads materials before combos and offcuts, because
 * CargarRetazos defaults its material from MaterialesCombo, which CargarMateriales fills. Pieces
 * reach the table by hand or through TraerDeOrden and TraerDeProducto, which keep them grouped by
 * material in _piezasPorMaterial; changing MaterialSel swaps in that material's group and drops
 * any plan. Optimizar expands the rows into single pieces and calls CorteService.Optimizar. The
 * resulting Plan feeds PDF printing and GuardarRetazos. General status goes through Aviso, while
 * the material and offcut dialogs show errors in their own fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;
using PrivoRix.Data;
using static PrivoRix.Services.CorteService;

/// <summary>Optimizador de corte y anidado: cálculo y configuración del despiece.</summary>
public partial class OptimizadorCorteViewModel : ViewModelBase
{
    /// <summary>
    /// Status text and its error flag are always set together through Aviso.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Recomputed on every CargarMateriales, so it follows the configured material count.
    /// </summary>
    [ObservableProperty] private bool _sinMateriales;

    public ObservableCollection<MaterialRow> Materiales { get; } = new();
    /// <summary>
    /// The list is replaced rather than mutated on reload, so CargarMateriales raises its change
    /// notification by hand.
    /// </summary>
    public List<ComboItem> MaterialesCombo { get; private set; } = new();

    public OptimizadorCorteViewModel()
    {
        CargarMateriales();
        CargarCombos();
        Piezas.Add(new PiezaEditRow());
        CargarRetazos();
    }

    /// <summary>
    /// Clearing the status is done with Aviso("", false), as LimpiarPiezas does.
    /// </summary>
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }
    /// <summary>
    /// Asked of Session on every read, so a permission change is seen the next time a command
    /// checks it.
    /// </summary>
    public bool PuedeConfigurar => Session.HasPerm("cor_config");

    // ---- editor de materiales ----
    [ObservableProperty] private bool _materialAbierto;
    [ObservableProperty] private string _buscarProducto = "";
    public ObservableCollection<SugerenciaMov> SugerenciasProducto { get; } = new();
    [ObservableProperty] private SugerenciaMov? _productoMaterial;
    public List<string> Tipos { get; } = new() { "Barra (perfil, tubo, fierro)", "Plancha (tablero, lámina)" };
    /// <summary>
    /// The default must equal Tipos[0] exactly, because EsPlanchaEdit decides the type by the
    /// "Plancha" prefix of this text.
    /// </summary>
    [ObservableProperty] private string _tipoSel = "Barra (perfil, tubo, fierro)";
    /// <summary>
    /// Text fields of the material dialog; NuevoMaterial resets them to these same defaults: length
    /// 6000, no width, kerf 3, minimum offcut 300.
    /// </summary>
    [ObservableProperty] private string _mLargoTxt = "6000", _mAnchoTxt = "", _mKerfTxt = "3", _mRetazoTxt = "300";
    [ObservableProperty] private bool _mRotar = true;
    [ObservableProperty] private string _materialError = "";
    [ObservableProperty] private bool _materialExiste;
    [ObservableProperty] private ComboItem? _materialSel;
    public string ProductoMaterialTxt => ProductoMaterial?.Texto ?? "(sin elegir)";
    /// <summary>
    /// Chooses between "PLANCHA" and "BARRA" when GuardarMaterial saves.
    /// </summary>
    public bool EsPlanchaEdit => TipoSel.StartsWith("Plancha");
    /// <summary>
    /// Runs on every keystroke. Blank text only clears the list. Otherwise it finds active products
    /// whose code or name contains the text, puts an exact code match first, then sorts by name,
    /// and keeps at most 10. For example, typing "12" lists products with "12" in the code or name,
    /// and a product coded exactly "12" comes first.
    /// </summary>
    partial void OnBuscarProductoChanged(string value)
    {
        SugerenciasProducto.Clear();
        string t = value.Trim();
        if (t.Length == 0) return;
        using SqliteConnection cn = Db.Open();
        foreach (var r in Db.Query(cn,
            @"SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                          FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                         WHERE p.activo = 1 AND (p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
                                         ORDER BY (p.codigo = $t) DESC, p.nombre LIMIT 10", ("$t", t)))
            SugerenciasProducto.Add(new SugerenciaMov {
                Id = Convert.ToInt64(r["id"]), Codigo = Convert.ToString(r["codigo"]) ?? "",
                Nombre = Convert.ToString(r["nombre"]) ?? "", Unidad = Convert.ToString(r["unidad"]) ?? ""
            });
    }
    partial void OnProductoMaterialChanged(SugerenciaMov? value) => OnPropertyChanged(nameof(ProductoMaterialTxt));
    partial void OnTipoSelChanged(string value) => OnPropertyChanged(nameof(EsPlanchaEdit));
    /// <summary>
    /// A new material invalidates the current plan. If pieces were imported and that import has a
    /// group for this material, the table is rebuilt from it; otherwise the typed rows stay.
    /// </summary>
    partial void OnMaterialSelChanged(ComboItem? value)
    {
        OnPropertyChanged(nameof(MaterialDetalle));
        OnPropertyChanged(nameof(EsPlancha));
        Plan = null;                                    // cambió el material: el plan anterior ya no aplica
        ResumenPlan = "";
        if (value != null && _piezasPorMaterial != null && _piezasPorMaterial.TryGetValue(value.Id, out var grupo))
            PonerPiezas(grupo);
    }

    /// <summary>
    /// Clearing BuscarProducto also runs OnBuscarProductoChanged, which empties the suggestions.
    /// </summary>
    public void ElegirProducto(SugerenciaMov s) { ProductoMaterial = s; BuscarProducto = ""; SugerenciasProducto.Clear(); }

    [RelayCommand] private void NuevoMaterial()
    {
        if (!PuedeConfigurar) { Aviso("Configurar materiales pide el permiso «Despiece y materiales».", true); return; }
        ProductoMaterial = null; BuscarProducto = ""; TipoSel = Tipos[0];
        MLargoTxt = "6000"; MAnchoTxt = ""; MKerfTxt = "3"; MRetazoTxt = "300"; MRotar = true;
        MaterialError = ""; MaterialExiste = false; MaterialAbierto = true;
    }
    public void EditarMaterial(MaterialRow r)
    {
        if (!PuedeConfigurar) { Aviso("Configurar materiales pide el permiso «Despiece y materiales».", true); return; }
        // Only Id and Nombre are copied from the material, because that is what saving and
        // deleting use.
        var m = r.M; ProductoMaterial = new SugerenciaMov { Id = m.ProductoId, Nombre = m.Nombre };
        TipoSel = m.EsBarra ? Tipos[0] : Tipos[1];
        // Numbers are shown with at most one decimal in InvComun.Cl format, and a zero width is
        // shown as blank, matching how bars are entered.
        MLargoTxt = m.Largo.ToString("0.#", InvComun.Cl); MAnchoTxt = m.Ancho > 0 ? m.Ancho.ToString("0.#", InvComun.Cl) : "";
        MKerfTxt = m.Kerf.ToString("0.#", InvComun.Cl); MRetazoTxt = m.RetazoMin.ToString("0.#", InvComun.Cl);
        MRotar = m.Rotar; MaterialError = ""; MaterialExiste = true; MaterialAbierto = true;
    }
    [RelayCommand] private void CerrarMaterial() => MaterialAbierto = false;
    [RelayCommand] private void EliminarMaterial()
    {
        // With no product chosen there is nothing to delete. A returned error keeps the dialog
        // open with the message.
        if (ProductoMaterial == null) return;
        string? e = CorteService.EliminarMaterial(ProductoMaterial.Id);
        if (e != null) { MaterialError = e; return; }
        MaterialAbierto = false; CargarMateriales(); CargarCombos();
        Aviso($"Material «{ProductoMaterial.Nombre}» quitado del optimizador (el producto sigue en el inventario).", false);
    }
    [RelayCommand] private void GuardarMaterial()
    {
        // The parse results are not checked here. Whatever CorteService.GuardarMaterial returns as
        // an error is shown in the dialog, and the dialog stays open.
        InvComun.LeerNumero(MLargoTxt, out double l); InvComun.LeerNumero(MAnchoTxt, out double a);
        InvComun.LeerNumero(MKerfTxt, out double k); InvComun.LeerNumero(MRetazoTxt, out double ret);
        string? e = CorteService.GuardarMaterial(ProductoMaterial?.Id ?? 0, EsPlanchaEdit ? "PLANCHA" : "BARRA", l, a, k, ret, MRotar);
        if (e != null) { MaterialError = e; return; }
        // The id is read after the save succeeds, so the material just saved can be reselected
        // once the lists are rebuilt.
        MaterialAbierto = false; long id = ProductoMaterial!.Id;
        CargarMateriales(); CargarCombos();
        // Falls back to the current selection if the saved material is not in the new combo list.
        MaterialSel = MaterialesCombo.FirstOrDefault(c => c.Id == id) ?? MaterialSel;
        Aviso($"Material «{ProductoMaterial.Nombre}» guardado.", false);
    }

    // ---- despiece / plan ----
    public Material? Material => MaterialSel == null ? null : CorteService.Materiales().FirstOrDefault(m => m.ProductoId == MaterialSel.Id);
    /// <summary>
    /// Bars get no rotation note. Sheets say whether pieces may be turned or must keep the grain.
    /// </summary>
    public string MaterialDetalle => Material == null ? "" : $"{Material.Medidas} · corte {Mm(Material.Kerf)} · retazo desde {Mm(Material.RetazoMin)}"
        + (Material.EsBarra ? "" : Material.Rotar ? " · las piezas se pueden girar" : " · sin girar (veta)");
    public bool EsPlancha => Material is { EsBarra: false };

    public ObservableCollection<PiezaEditRow> Piezas { get; } = new();
    [ObservableProperty] private bool _usarRetazos = true;
    [ObservableProperty] private CorteService.Plan? _plan;
    [ObservableProperty] private string _resumenPlan = "";
    /// <summary>
    /// A plan that came back with an Error is kept but does not count as a plan.
    /// </summary>
    public bool HayPlan => Plan != null && Plan.Error == null;
    /// <summary>
    /// Every new or cleared plan resets the saved flag, so offcuts from a fresh plan can be stored
    /// again.
    /// </summary>
    partial void OnPlanChanged(CorteService.Plan? value) { RetazosGuardados = false; OnPropertyChanged(nameof(HayPlan)); OnPropertyChanged(nameof(PuedeGuardarRetazos)); }
    [ObservableProperty] private bool _retazosGuardados;
    partial void OnRetazosGuardadosChanged(bool value) => OnPropertyChanged(nameof(PuedeGuardarRetazos));
    /// <summary>
    /// True only for an error-free bar plan whose offcuts have not been stored yet.
    /// </summary>
    public bool PuedeGuardarRetazos => Plan is { Error: null, Material.EsBarra: true } && !RetazosGuardados;
    /// <summary>
    /// Pieces from the last import, keyed by material product id; null when nothing has been
    /// imported or after LimpiarPiezas.
    /// </summary>
    private Dictionary<long, List<CorteService.Pieza>>? _piezasPorMaterial;
    /// <summary>
    /// _origen labels the PDF and the stored offcuts. _notaOtros reminds the user about other
    /// materials in the same import.
    /// </summary>
    private string _origen = "", _notaOtros = "";

    [RelayCommand] private void AgregarPieza() => Piezas.Add(new PiezaEditRow());
    /// <summary>
    /// The table always keeps at least one row to type into.
    /// </summary>
    public void QuitarPieza(PiezaEditRow p) { Piezas.Remove(p); if (Piezas.Count == 0) Piezas.Add(new PiezaEditRow()); }
    /// <summary>
    /// Also forgets the import, so later material changes no longer refill the table.
    /// </summary>
    [RelayCommand] private void LimpiarPiezas()
    { Piezas.Clear(); Piezas.Add(new PiezaEditRow()); Plan = null; ResumenPlan = ""; _piezasPorMaterial = null; _origen = ""; _notaOtros = ""; Aviso("", false); }

    /// <summary>
    /// Identical pieces (same label, length and width) collapse into one row with a count, longest
    /// first. For example, three "Lateral" 800 and one "Tapa" 400 become Lateral 800 ×3 and Tapa
    /// 400 ×1.
    /// </summary>
    private void PonerPiezas(IEnumerable<CorteService.Pieza> piezas)
    {
        Piezas.Clear();
        foreach (var grupo in piezas.GroupBy(p => (p.Etiqueta, p.Largo, p.Ancho)).OrderByDescending(x => x.Key.Largo))
            Piezas.Add(new PiezaEditRow {
                Etiqueta = grupo.Key.Etiqueta, LargoTxt = grupo.Key.Largo.ToString("0.#", InvComun.Cl),
                AnchoTxt = grupo.Key.Ancho > 0 ? grupo.Key.Ancho.ToString("0.#", InvComun.Cl) : "", CantidadTxt = grupo.Count().ToString()
            });
        if (Piezas.Count == 0) Piezas.Add(new PiezaEditRow());
        // The table changed, so any previous plan no longer matches it.
        Plan = null; ResumenPlan = "";
    }

    public List<ComboItem> OrdenesCombo { get; private set; } = new();
    public List<ComboItem> ProductosDespiece { get; private set; } = new();
    [ObservableProperty] private ComboItem? _ordenSel;
    [ObservableProperty] private ComboItem? _productoDespieceSel;
    [ObservableProperty] private string _cantidadProductoTxt = "1";

    public ObservableCollection<DespieceEditRow> LineasDespiece { get; } = new();
    [ObservableProperty] private ComboItem? _despieceProducto;
    /// <summary>
    /// Rebuilds the editable breakdown of the chosen product. Each line's material is looked up in
    /// MaterialesCombo by id and stays null if that material is no longer configured. An empty
    /// breakdown still gets one blank line.
    /// </summary>
    partial void OnDespieceProductoChanged(ComboItem? value)
    {
        LineasDespiece.Clear();
        if (value == null) return;
        foreach (var l in Despiece(value.Id))
            LineasDespiece.Add(new DespieceEditRow {
                Materiales = MaterialesCombo, Material = MaterialesCombo.FirstOrDefault(c => c.Id == l.MaterialId),
                Etiqueta = l.Etiqueta, LargoTxt = l.Largo.ToString("0.#", InvComun.Cl),
                AnchoTxt = l.Ancho > 0 ? l.Ancho.ToString("0.#", InvComun.Cl) : "", CantidadTxt = l.Cantidad.ToString()
            });
        if (LineasDespiece.Count == 0) AgregarLineaDespiece();
    }

    /// <summary>
    /// Orders are listed only if they are not deleted or annulled and have at least one product
    /// with a breakdown. Pending orders come first, then the newest, up to 80. Labels follow "N°
    /// number · dd-mm · client or Local · product names". Products qualify if they are active and
    /// have a breakdown or an active recipe, up to 500.
    /// </summary>
    private void CargarCombos()
    {
        using SqliteConnection cn = Db.Open();
        OrdenesCombo = Db.Query(cn,
            @"SELECT o.id, 'N° ' || o.numero || ' · ' || strftime('%d-%m', o.fecha) || ' · ' ||
                                             IFNULL(c.razon_social, 'Local') || ' · ' ||
                                             IFNULL((SELECT GROUP_CONCAT(p.nombre, ', ') FROM produccion_ordenes_detalle d
                                                       JOIN productos p ON p.id = d.producto_id WHERE d.orden_id = o.id), '') AS t
                                        FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                       WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO'
                                         AND EXISTS (SELECT 1 FROM produccion_ordenes_detalle d JOIN corte_despieces x ON x.producto_id = d.producto_id WHERE d.orden_id = o.id)
                                       ORDER BY o.estado = 'PENDIENTE' DESC, o.fecha DESC, o.numero DESC LIMIT 80")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["t"]) ?? "")).ToList();
        ProductosDespiece = Db.Query(cn,
            @"SELECT DISTINCT p.id, p.nombre FROM productos p
                                            WHERE p.activo = 1 AND (EXISTS (SELECT 1 FROM corte_despieces d WHERE d.producto_id = p.id)
                                               OR EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0))
                                            ORDER BY p.nombre LIMIT 500")
            .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        OnPropertyChanged(nameof(OrdenesCombo)); OnPropertyChanged(nameof(ProductosDespiece));
    }

    // «Traer» solo pone las piezas en la tabla editable; desde ahí se corrigen y el botón «Optimizar» calcula el plan.
    [RelayCommand] private void TraerDeOrden()
    {
        if (OrdenSel == null) { Aviso("Elige la orden (solo aparecen las que tienen productos con despiece).", true); return; }
        // The label keeps only the text before the first " · ", so "N° 15 · …" gives "Orden N°
        // 15".
        TraerPiezas(PiezasDeOrden(OrdenSel.Id), $"Orden {OrdenSel.Nombre.Split(" · ")[0]}");
    }
    [RelayCommand] private void TraerDeProducto()
    {
        if (ProductoDespieceSel == null) { Aviso("Elige el producto.", true); return; }
        // The quantity must parse and be above zero. It scales the per-unit breakdown.
        if (!InvComun.LeerNumero(CantidadProductoTxt, out double u) || u <= 0) { Aviso("Indica cuántas unidades se van a fabricar.", true); return; }
        using SqliteConnection cn = Db.Open();
        TraerPiezas(PiezasDeProducto(cn, ProductoDespieceSel.Id, u), $"{u.ToString("0.#", InvComun.Cl)} × {ProductoDespieceSel.Nombre}");
    }
    private void TraerPiezas(Dictionary<long, List<CorteService.Pieza>> porMaterial, string origen)
    {
        // An empty result switches to the Despiece tab (index 1) so the breakdown can be created.
        if (porMaterial.Count == 0) { Aviso("Ese producto (o la orden) no tiene despiece: créalo en la pestaña Despiece.", true); Pestania = 1; return; }
        _piezasPorMaterial = porMaterial; _origen = origen;
        // Keeps the current material if the import contains it, otherwise uses the first material
        // key.
        long actual = MaterialSel != null && porMaterial.ContainsKey(MaterialSel.Id) ? MaterialSel.Id : porMaterial.Keys.First();
        if (MaterialSel?.Id != actual) MaterialSel = MaterialesCombo.FirstOrDefault(c => c.Id == actual);   // dispara el armado de la tabla
        else PonerPiezas(porMaterial[actual]);
        // Materials missing from the combo show as "?". If the chosen key itself is missing,
        // MaterialSel becomes null and the table is left unchanged.
        var otros = porMaterial.Keys.Where(k => k != actual).Select(k => MaterialesCombo.FirstOrDefault(c => c.Id == k)?.Nombre ?? "?").ToList();
        _notaOtros = otros.Count > 0 ? $"{origen} también lleva {string.Join(", ", otros)}: elígelo en «Material» para optimizarlo." : "";
        Aviso($"Piezas de {origen}: {porMaterial[actual].Count} de {MaterialSel?.Nombre}." + (_notaOtros.Length > 0 ? " " + _notaOtros : ""), false);
    }

    /// <summary>
    /// Rows with no length and no label are skipped. The row counter still advances, so messages
    /// match the visible row numbers. Each row is expanded into Cantidad single pieces, and
    /// unlabeled rows get "P" plus the row number. For example, an unlabeled row 2 with length 500
    /// and quantity 3 adds three "P2" pieces of 500. Bars always get width 0.
    /// </summary>
    [RelayCommand] private void Optimizar()
    {
        var mat = Material;
        if (mat == null) { Aviso("Elige el material (o agrégalo en la pestaña Materiales).", true); return; }
        var piezas = new List<CorteService.Pieza>();
        int fila = 0;
        foreach (var r in Piezas)
        {
            fila++;
            if (r.LargoTxt.Trim().Length == 0 && r.Etiqueta.Trim().Length == 0) continue;
            if (r.Largo <= 0 || r.Cantidad <= 0) { Aviso($"Fila {fila}: indica el largo y la cantidad.", true); return; }
            if (!mat.EsBarra && r.Ancho <= 0) { Aviso($"Fila {fila}: en una plancha indica también el ancho.", true); return; }
            string et = r.Etiqueta.Trim().Length > 0 ? r.Etiqueta.Trim() : $"P{fila}";
            for (int i = 0; i < r.Cantidad; i++) piezas.Add(new CorteService.Pieza(et, r.Largo, mat.EsBarra ? 0 : r.Ancho));
        }
        // Caps the expanded count before the optimizer runs.
        if (piezas.Count > 5000) { Aviso("Son más de 5.000 piezas: divídelas en partes.", true); return; }
        // Stored offcuts are offered only for bars, and only when UsarRetazos is on.
        var p = CorteService.Optimizar(mat, piezas, UsarRetazos && mat.EsBarra);
        Plan = p;
        // A failed plan is still stored, which keeps HayPlan false and disables saving.
        if (p.Error != null) { ResumenPlan = ""; Aviso(p.Error, true); return; }
        ResumenPlan = mat.EsBarra
            ? $"{p.BarrasNuevas} barra(s) nueva(s) de {Mm(mat.Largo)}" + (p.RetazosUsados > 0 ? $" + {p.RetazosUsados} retazo(s)" : "")
              + $" para {p.TotalPiezas} piezas · aprovechamiento {p.Aprovechamiento.ToString("0.0", InvComun.Cl)} %"
              + (p.SobrantesUtiles.Count > 0 ? $" · sobran {p.SobrantesUtiles.Count} retazo(s) útiles ({Mm(p.SobrantesUtiles.Sum())})" : "") + $" · desperdicio {Mm(p.Desperdicio)}"
            : $"{p.Planchas.Count} plancha(s) de {Mm(mat.Largo)} × {Mm(mat.Ancho)} para {p.TotalPiezas} piezas · aprovechamiento {p.Aprovechamiento.ToString("0.0", InvComun.Cl)} %";
        // Replaces any earlier error with the other-materials reminder, or with an empty status
        // when there is none.
        Aviso(_notaOtros, false);
    }

    [RelayCommand] private void ImprimirPlan()
    {
        var p = Plan;
        if (p == null || p.Error != null) { Aviso("Primero optimiza.", true); return; }
        // Without an import origin the PDF title falls back to the piece count. Any failure while
        // generating or opening the file is shown as an error.
        try { OrdenesProduccionViewModel.AbrirArchivo(PlanCortePdf.Generar(p, _origen.Length > 0 ? _origen : $"{p.TotalPiezas} piezas")); Aviso($"Plan de corte guardado en {Carpetas.DescargasNombre}.", false); }
        catch (Exception ex) { Aviso($"No se pudo generar el PDF: {ex.Message}", true); }
    }

    [RelayCommand] private void GuardarRetazos()
    {
        var p = Plan;
        if (p == null || p.Error != null || !p.Material.EsBarra) return;
        // AplicarRetazos returns how many stored offcuts the plan consumed and how many new ones
        // it recorded. The list is reloaded afterwards to show them.
        var (usados, nuevos) = AplicarRetazos(p, _origen.Length > 0 ? _origen : "Plan de corte");
        RetazosGuardados = true;
        CargarRetazos();
        Aviso($"Listo: {usados} retazo(s) usado(s) y {nuevos} retazo(s) nuevo(s) guardado(s) para el próximo corte.", false);
    }

    // ---- configuración del despiece ----
    private void CargarMateriales()
    {
        // The selected id is captured before the rows are cleared, so the same material can be
        // reselected, or else the first one.
        long? sel = MaterialSel?.Id;
        Materiales.Clear();
        foreach (var m in CorteService.Materiales()) Materiales.Add(new MaterialRow { M = m });
        MaterialesCombo = Materiales.Select(m => new ComboItem(m.M.ProductoId, m.Nombre)).ToList(); OnPropertyChanged(nameof(MaterialesCombo));
        SinMateriales = Materiales.Count == 0;
        MaterialSel = MaterialesCombo.FirstOrDefault(c => c.Id == sel) ?? MaterialesCombo.FirstOrDefault();
    }
    /// <summary>
    /// A new line inherits the previous line's material, or the first material when the table is
    /// empty.
    /// </summary>
    [RelayCommand] private void AgregarLineaDespiece() => LineasDespiece.Add(new DespieceEditRow { Materiales = MaterialesCombo, Material = LineasDespiece.LastOrDefault()?.Material ?? MaterialesCombo.FirstOrDefault() });
    public void QuitarLineaDespiece(DespieceEditRow l) => LineasDespiece.Remove(l);
    [RelayCommand] private void GuardarDespiece()
    {
        if (!PuedeConfigurar) { Aviso("Editar el despiece pide el permiso «Despiece y materiales».", true); return; }
        if (DespieceProducto == null) { Aviso("Elige el producto.", true); return; }
        // Lines with neither length nor label are dropped. A line with no material is sent with id
        // 0, and any complaint comes back as the error string.
        var piezas = LineasDespiece.Where(l => l.LargoTxt.Trim().Length > 0 || l.Etiqueta.Trim().Length > 0)
            .Select(l => (l.Material?.Id ?? 0L, l.Etiqueta, l.Largo, l.Ancho, l.Cantidad)).ToList();
        string? err = CorteService.GuardarDespiece(DespieceProducto.Id, piezas);
        if (err != null) { Aviso(err, true); return; }
        // Combos are reloaded so the product, and orders that use it, appear in the import lists.
        CargarCombos(); Aviso($"Despiece de {DespieceProducto.Nombre} guardado: {piezas.Count} pieza(s) por unidad. Ya puedes traerlo en «Optimizar».", false);
    }

    // ---- retazos ----
    public ObservableCollection<RetazoRow> Retazos { get; } = new();
    [ObservableProperty] private ComboItem? _retazoMaterial;
    [ObservableProperty] private string _retazoLargoTxt = "", _retazoAnchoTxt = "";
    [ObservableProperty] private string _resumenRetazos = "";
    private void CargarRetazos()
    {
        Retazos.Clear();
        foreach (var r in CorteService.Retazos()) Retazos.Add(new RetazoRow { R = r });
        // The summary reflects only what CorteService.Retazos() returned on this reload.
        ResumenRetazos = Retazos.Count == 0 ? "No hay retazos guardados." : $"{Retazos.Count} retazo(s) disponibles: se usan primero al optimizar barras.";
        // Sets the material only when none is chosen, so a user's pick survives reloads.
        RetazoMaterial ??= MaterialesCombo.FirstOrDefault();
    }
    [RelayCommand] private void AgregarRetazo()
    {
        // The parse results are not checked here. The service's error text, if any, is shown and
        // the inputs are kept.
        InvComun.LeerNumero(RetazoLargoTxt, out double l); InvComun.LeerNumero(RetazoAnchoTxt, out double a);
        string? e = CorteService.AgregarRetazo(RetazoMaterial?.Id ?? 0, l, a, "Agregado a mano");
        if (e != null) { Aviso(e, true); return; }
        RetazoLargoTxt = ""; RetazoAnchoTxt = ""; CargarRetazos(); Aviso("Retazo agregado.", false);
    }
    public void DescartarRetazo(RetazoRow r) { CorteService.DescartarRetazo(r.R.Id); CargarRetazos(); Aviso("Retazo descartado.", false); }

    // ---- corregir un retazo (medir dio otro largo/ancho) ----
    [ObservableProperty] private bool _retazoEdAbierto;
    [ObservableProperty] private string _retazoEdTitulo = "";
    [ObservableProperty] private string _retazoEdLargoTxt = "", _retazoEdAnchoTxt = "";
    [ObservableProperty] private bool _retazoEdEsPlancha;
    [ObservableProperty] private string _retazoEdError = "";
    /// <summary>
    /// Id of the offcut the correction dialog is editing, set by EditarRetazo.
    /// </summary>
    private long _retazoEdId;
    public void EditarRetazo(RetazoRow r)
    {
        _retazoEdId = r.R.Id; RetazoEdTitulo = "Corregir retazo · " + r.Material;
        RetazoEdLargoTxt = r.R.Largo.ToString("0.#", InvComun.Cl);
        // An offcut counts as a sheet piece when it has a width, and only then does the dialog ask
        // for one.
        RetazoEdEsPlancha = r.R.Ancho > 0;
        RetazoEdAnchoTxt = r.R.Ancho > 0 ? r.R.Ancho.ToString("0.#", InvComun.Cl) : "";
        RetazoEdError = ""; RetazoEdAbierto = true;
    }
    [RelayCommand] private void CerrarRetazoEd() => RetazoEdAbierto = false;
    [RelayCommand] private void GuardarRetazoEd()
    {
        // Unlike adding, correcting rejects unparsable text before calling the service. Width is
        // parsed only for sheet pieces, and bars send 0.
        if (!InvComun.LeerNumero(RetazoEdLargoTxt, out double l)) { RetazoEdError = "El largo debe ser un número (mm)."; return; }
        double a = 0;
        if (RetazoEdEsPlancha && !InvComun.LeerNumero(RetazoEdAnchoTxt, out a)) { RetazoEdError = "El ancho debe ser un número (mm)."; return; }
        string? e = CorteService.EditarRetazo(_retazoEdId, l, a);
        if (e != null) { RetazoEdError = e; return; }
        RetazoEdAbierto = false; CargarRetazos(); Aviso("Retazo corregido.", false);
    }
}
