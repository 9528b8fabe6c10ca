/*
 * Covers part of the purchases view model: switching to real entry, category and subcategory lists
 * that include names added in this session, filtering and batch-marking of review lines, history
 * totals with a per-document log, Excel/PDF export of that history, and undoing an import. Review
 * lines flow from Lineas through Filtrar into LineasVisibles, and the selection and TodasMarcadas
 * depend on that visible set. Names added in this session live only in CategoriasLista and
 * _subsNuevas until the service returns them. Undo takes two steps: PedirDeshacer stores
 * PorDeshacer, which drives the confirmation text, and Deshacer consumes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{
    [RelayCommand]
    private void ActivarReal()
    {
        try
        {
            // The service switch runs first so that a failure here leaves the view untouched and
            // only shows the error.
            PrototipoCompras.ActivarIngresoReal();
            ConfirmandoReal = false;
            Directo = PrototipoCompras.ModoDirecto();
            IngresoEsReal = PrototipoCompras.IngresoReal();
            // These properties are derived from the mode flags, so they are raised by hand after
            // Directo and IngresoEsReal change.
            foreach (var p in new[] { nameof(PuedeActivarReal), nameof(MostrarProductosPrueba), nameof(MostrarLimpiar), nameof(TextoConfirmarVaciar) })
                OnPropertyChanged(p);
            // Both caches are emptied before the tab reset and reloads, so the lists refill under
            // the real-entry mode.
            _todos.Clear();
            _lineasArchivo.Clear();
            VerGrupo(PrototipoCompras.Grupo.Inventario);
            Pestania = 0;
            Pintar();
            CargarProductos();
            CargarImportaciones();
            ArmarCategoriasLista();
            _alCambiarMenu?.Invoke();
            Avisar("Ingreso real activado. Abre o trae tus facturas para ingresarlas.", false);
        }
        catch (Exception ex) { Avisar("No se pudo activar: " + ex.Message, true); }
    }

    private void ArmarCategoriasLista()
    {
        // In direct mode the "+ Nueva categoría…" entry is appended last, and CrearCategoria
        // relies on that position.
        CategoriasLista.Clear();
        foreach (var n in NombresCategorias)
            CategoriasLista.Add(n);
        if (Directo)
            CategoriasLista.Add("+ Nueva categoría…");
    }

    /// <summary>Registra una categoría nueva (si aún no existe) y repinta las filas.</summary>
    private void CrearCategoria(string nombre)
    {
        if (!CategoriasLista.Contains(nombre, StringComparer.OrdinalIgnoreCase))
            CategoriasLista.Insert(Math.Max(0, CategoriasLista.Count - 1), nombre);
        // Each line repaints so its own category choices show the new name.
        foreach (var l in Lineas) l.Pintar();
    }

    private void CrearSubcategoria(string categoria, string nombre)
    {
        // The per-category list is created on first use and keyed by the category text exactly as
        // the caller passes it.
        if (!_subsNuevas.TryGetValue(categoria, out var l)) _subsNuevas[categoria] = l = new();
        if (!l.Contains(nombre, StringComparer.OrdinalIgnoreCase)) l.Add(nombre);
        foreach (var ln in Lineas) ln.Pintar();
        // The shared subcategory list merges _subsNuevas, so it is rebuilt too.
        PintarSubsTodas();
    }

    [RelayCommand]
    private void ConfirmarCategoriaTodas()
    {
        CreandoCategoriaTodas = false;
        var nombre = CategoriaTodas.Trim();
        // Blank input cancels: nothing is created and the selection is cleared.
        if (nombre.Length == 0) { CategoriaTodasSel = null; return; }
        CrearCategoria(nombre);
        // First cannot throw here because CrearCategoria either found a case-insensitive match or
        // inserted the name; the stored spelling is selected, so typing "bebidas" when "Bebidas"
        // exists selects "Bebidas".
        CategoriaTodasSel = CategoriasLista.First(x => string.Equals(x, nombre, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private void ConfirmarSubcategoriaTodas()
    {
        CreandoSubcategoriaTodas = false;
        var nombre = SubcategoriaTodas.Trim();
        // A subcategory needs both its own name and a category; if either is blank, the selection
        // is cleared instead.
        if (nombre.Length == 0 || CategoriaTodas.Trim().Length == 0) { SubcategoriaTodasSel = null; return; }
        CrearSubcategoria(CategoriaTodas.Trim(), nombre);
        SubcategoriaTodasSel = SubcategoriasTodasLista.FirstOrDefault(x => string.Equals(x, nombre, StringComparison.OrdinalIgnoreCase));
    }

    private void PintarSubsTodas()
    {
        // The previous selection is restored after the rebuild only if it still appears, compared
        // with exact case.
        var prev = SubcategoriaTodasSel;
        SubcategoriasTodasLista.Clear();
        // Service subcategories come first, then session-added ones not already present ignoring
        // case, then the creation entry when direct mode has a category.
        foreach (var s in PrototipoCompras.SubcategoriasDe(CategoriaTodas))
            SubcategoriasTodasLista.Add(s);
        if (_subsNuevas.TryGetValue(CategoriaTodas.Trim(), out var extra))
            foreach (var s in extra)
                if (!SubcategoriasTodasLista.Contains(s, StringComparer.OrdinalIgnoreCase))
                    SubcategoriasTodasLista.Add(s);
        if (Directo && CategoriaTodas.Trim().Length > 0)
            SubcategoriasTodasLista.Add("+ Nueva subcategoría…");
        if (prev != null && SubcategoriasTodasLista.Contains(prev)) SubcategoriaTodasSel = prev;
    }

    // ---- Todas las líneas (revisión) ----
    public bool HayLineaSel => LineaSel != null;

    // ---- Filtros (arriba de "Todas las líneas") ----
    private static bool PasaEstado(LineaPrototipo l, string filtro) => filtro switch
    {
        "Listos" => l.EstadoListo,
        "Con campos faltantes" => !l.EsServicio && l.Pendiente,
        "Sugeridos (revisa)" => !l.EsServicio && l.EsSugerido,
        "Servicios o cargos" => l.EsServicio,
        _ => true,
    };

    /// <summary>
    /// A line is shown only if it passes the state, category and text filters in turn; the first
    /// one it fails skips it.
    /// </summary>
    private void Filtrar()
    {
        var seleccionada = LineaSel;
        var texto = (FiltroTexto ?? "").Trim();
        LineasVisibles.Clear();
        foreach (var l in Lineas)
        {
            if (!PasaEstado(l, FiltroEstado)) continue;
            // The line's trimmed category is compared ignoring case; the TodasLasCategorias value
            // turns this filter off.
            if (FiltroCategoria != TodasLasCategorias &&
                !string.Equals(l.CategoriaTexto.Trim(), FiltroCategoria, StringComparison.OrdinalIgnoreCase)) continue;
            // Blank text skips this check; otherwise any of the five fields may contain it
            // ignoring case, so "ACE" matches a description "Aceite".
            if (texto.Length > 0 && !Contiene(l.Descripcion, texto) && !Contiene(l.Nombre, texto)
                && !Contiene(l.Codigo, texto) && !Contiene(l.CodigoProveedor, texto) && !Contiene(l.ProductoTexto, texto))
                continue;
            LineasVisibles.Add(l);
        }
        // Si la línea que se editaba se escondió por el filtro, el panel no queda plegado: vuelve la primera visible
        LineaSel = seleccionada != null && LineasVisibles.Contains(seleccionada) ? seleccionada : LineasVisibles.FirstOrDefault();
        // TodasMarcadas is computed from the visible set, so it is raised after every rebuild.
        OnPropertyChanged(nameof(TodasMarcadas));
    }

    /// <summary>
    /// A null field counts as empty and matches only when the search text is empty.
    /// </summary>
    private static bool Contiene(string? texto, string buscar)
        => (texto ?? "").Contains(buscar, StringComparison.OrdinalIgnoreCase);

    private void ArmarFiltroCategorias()
    {
        // A previous filter value is kept if some line still has that category; otherwise the
        // filter falls back to all categories.
        var prev = FiltroCategoria;
        FiltroCategorias.Clear();
        FiltroCategorias.Add(TodasLasCategorias);
        // Blank categories are dropped and duplicates that differ only in case collapse to the
        // first spelling met, so "Aseo", "aseo" and "Bebidas" become Aseo and Bebidas.
        foreach (var c in Lineas.Select(l => l.CategoriaTexto.Trim()).Where(c => c.Length > 0)
                                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c))
            FiltroCategorias.Add(c);
        FiltroCategoria = FiltroCategorias.Contains(prev) ? prev : TodasLasCategorias;
    }

    /// <summary>Marca/desmarca todas las VISIBLES (lo que se ve según el filtro).</summary>
    public bool TodasMarcadas
    {
        // With no visible lines this reads false, so the check box does not appear ticked over an
        // empty table.
        get => LineasVisibles.Count > 0 && LineasVisibles.All(l => l.Marcada);
        set
        {
            // Only visible lines change; hidden lines keep their mark, and MarcadasCount still
            // counts them.
            foreach (var l in LineasVisibles) l.Marcada = value;
            OnPropertyChanged(nameof(TodasMarcadas));
        }
    }

    /// <summary>
    /// These counters run over every line, not only the visible ones.
    /// </summary>
    public int MarcadasCount => Lineas.Count(l => l.Marcada);
    public int ListosCount => Lineas.Count(l => l.EstadoListo);
    public int FaltantesCount => Lineas.Count(l => !l.EsServicio && l.Pendiente);
    public string ResumenTabla => $"{Lineas.Count(l => !l.EsServicio)} productos";
    public string EditarLoteTexto => MarcadasCount > 0 ? $"Lote ({MarcadasCount} marcados):" : "Lote:";

    /// <summary>La pregunta del lote, cambia con cuántas líneas marcadas van.</summary>
    public string InventarioLoteTexto => MarcadasCount switch
    {
        0 => "Marca líneas y dime: ¿entran al inventario?",
        1 => "1 línea marcada: ¿entra al inventario?",
        _ => $"{MarcadasCount} líneas marcadas: ¿entran al inventario?",
    };
    public bool HayMarcadas => MarcadasCount > 0;

    // ---- Historial: totales del período y la bitácora de un documento ----
    public string HistTotales
    {
        get
        {
            // Undone documents are the total minus the active ones, and only active documents add
            // to the net; with 5 documents and 3 active the text reads 2 deshecho(s).
            var activos = Importaciones.Where(i => i.Activa).ToList();
            return $"{Importaciones.Count} documento(s) · {activos.Count} ingresado(s) · {Importaciones.Count - activos.Count} deshecho(s) · neto ${activos.Sum(i => i.Neto).ToString("#,##0", PrototipoCompras.Cl)}";
        }
    }

    public bool HayBitacora => BitacoraFilas.Count > 0;

    [RelayCommand]
    private void VerBitacora(PrototipoCompras.Importacion? i)
    {
        // A null command parameter is ignored, leaving the log as it was.
        if (i == null) return;
        BitacoraFilas.Clear();
        foreach (var l in PrototipoCompras.Bitacora(i.Lote)) BitacoraFilas.Add(l);
        // The file name is appended only when the import recorded one.
        BitacoraTitulo = $"{i.TipoCorto} N° {i.Folio} · {i.Proveedor} · {i.EstadoTexto}" + (i.Archivo.Length > 0 ? " · " + i.Archivo : "");
        // HayBitacora is computed, so it is raised after the rows are replaced.
        OnPropertyChanged(nameof(HayBitacora));
        BitacoraAbierta = true;
    }

    [RelayCommand]
    private void CerrarBitacora() => BitacoraAbierta = false;

    // ---- Exportar el historial (Excel y PDF) ----
    // Se arman desde lo que se ve: solo los documentos del período, y también
    // los que se deshicieron.

    [RelayCommand]
    private void ExportarHistorialExcel()
    {
        try
        {
            // An empty period produces a warning and no file.
            if (Importaciones.Count == 0) { Avisar("No hay importaciones en ese período.", true); return; }
            // The file name carries the current date and minute.
            var ruta = Carpetas.RutaLibre($"Subida masiva de facturas {DateTime.Now:dd-MM-yyyy HHmm}", ".xlsx");
            // Each import gives one row whose value order must match the first sheet's header
            // list.
            var det = Importaciones.Select(i => (IReadOnlyList<object>)new object[] { i.FechaTexto, i.Proveedor, i.TipoCorto, i.Folio, i.Lineas, i.Existentes, i.Nuevos, i.Neto, i.EstadoTexto, i.Usuario, i.Archivo }).ToList();
            // Log entries of every import are flattened into one sheet; provider and folio come
            // from the import, the other columns from each entry, in header order.
            var bit = Importaciones.SelectMany(i => PrototipoCompras.Bitacora(i.Lote).Select(l =>
                (IReadOnlyList<object>)new object[] { l.FechaTexto, i.Proveedor, i.Folio, l.AccionTexto, l.Descripcion, l.CodigoProveedor, l.Producto, l.Calce, l.Cantidad, l.Costo, l.StockAntes, l.StockDespues, l.CostoAntes, l.CostoDespues, l.Usuario, l.Archivo })).ToList();
            Xlsx.GuardarLibro(ruta,
                new HojaXlsx("Importaciones", new[] { "Ingresada", "Proveedor", "Tipo", "Folio", "Líneas", "Sumaron stock", "Nuevos", "Neto", "Estado", "Usuario", "Archivo" }, det, null),
                new HojaXlsx("Bitácora", new[] { "Fecha", "Proveedor", "Folio", "Acción", "En la factura", "Cód. proveedor", "Producto", "Cómo se reconoció", "Cantidad", "Costo", "Stock antes", "Stock después", "Costo antes", "Costo después", "Usuario", "Archivo" }, bit, null));
            Plataforma.AbrirEnSistema(ruta);
            Avisar("Excel guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex) { Avisar("No se pudo generar el Excel: " + ex.Message, true); }
    }

    [RelayCommand]
    private void ExportarHistorialPdf()
    {
        try
        {
            // The period text labels the report with the same range the list shows.
            var ruta = HistorialImportacionesPdf.Generar(Importaciones.ToList(), HistPeriodo);
            Plataforma.AbrirEnSistema(ruta);
            Avisar("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex) { Avisar("No se pudo generar el PDF: " + ex.Message, true); }
    }

    /// <summary>
    /// Open ends read "inicio" and "hoy" when no date is set.
    /// </summary>
    private string HistPeriodo =>
        $"{HistDesde?.ToString("dd-MM-yyyy") ?? "inicio"} a {HistHasta?.ToString("dd-MM-yyyy") ?? "hoy"}";

    // ---- Deshacer: volver el stock atrás sin borrar nada ----
    public bool ConfirmandoDeshacer => PorDeshacer != null;

    public string TextoDeshacer => PorDeshacer == null ? "" :
        $"¿Deshacer la factura N° {PorDeshacer.Folio} de {PorDeshacer.Proveedor}? El stock vuelve atrás; los productos y lo aprendido se quedan.";

    [RelayCommand]
    private void PedirDeshacer(PrototipoCompras.Importacion? i) => PorDeshacer = i;

    [RelayCommand]
    private void NoDeshacer() => PorDeshacer = null;

    [RelayCommand]
    private void Deshacer()
    {
        // PorDeshacer is cleared before any work, so the confirmation closes even if the undo
        // throws.
        var i = PorDeshacer;
        PorDeshacer = null;
        if (i == null) return;
        try
        {
            // The returned count is the number of lines whose stock went back; a missing user is
            // passed as an empty string.
            int n = PrototipoCompras.DeshacerImportacion(i.Id, Session.Usuario ?? "");
            CargarImportaciones();
            Pintar();
            Avisar($"Factura N° {i.Folio} deshecha: {n} línea(s) devolvieron su stock. Los productos siguen creados; ya puedes volver a importarla.", false);
        }
        catch (Exception ex) { Avisar("No se pudo deshacer: " + ex.Message, true); }
    }

    public int NuevasCount => Lineas.Count(l => l.EsNuevo);
    public int PendientesCount => Lineas.Count(l => l.Pendiente);
    /// <summary>
    /// Services are not new, so they count here as existing lines.
    /// </summary>
    public int ExistentesCount => Lineas.Count(l => !l.EsNuevo);
    public int SugeridosCount => Lineas.Count(l => l.EsSugerido);
    public int ServiciosCount => Lineas.Count(l => l.EsServicio);
    /// <summary>
    /// "Calzan" counts lines that are neither services, new nor suggested: 10 lines with 2
    /// services, 3 new and 1 suggested give 4.
    /// </summary>
    public string ResumenRevision => Lineas.Count == 0 ? "" :
        $"{Lineas.Count} líneas · {Lineas.Count(l => !l.EsServicio && !l.EsNuevo && !l.EsSugerido)} calzan" +
        $" · {Lineas.Count(l => !l.EsServicio && l.EsSugerido)} sugeridas (revísalas)" +
        $" · {Lineas.Count(l => !l.EsServicio && l.EsNuevo)} nuevas" +
        (PendientesCount > 0 ? $" ({PendientesCount} sin categoría)" : "") +
        (ServiciosCount > 0 ? $" · {ServiciosCount} servicio(s) o cargo(s)" : "");

    /// <summary>
    /// Total stock shows up to three decimals in the Cl format.
    /// </summary>
    public string TotalesProductos =>
        $"{Productos.Count} productos · {Productos.Count(p => p.Pendiente)} sin categoría · stock total {Productos.Sum(p => p.Stock).ToString("#,##0.###", PrototipoCompras.Cl)}";

    public bool HayDocumentos => Documentos.Count > 0;
    public bool HayProductos => Productos.Count > 0;
    public bool HayImportaciones => Importaciones.Count > 0;

    /// <summary>
    /// Tab index 0 is invoices, 1 products and 2 imports.
    /// </summary>
    public bool EnFacturas => Pestania == 0;
    public bool EnProductos => Pestania == 1;
    public bool EnImportaciones => Pestania == 2;
}
