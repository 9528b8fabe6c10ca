/*
 * Drives the review of a purchase document before it is ingested. AbrirRevision loads categories,
 * builds the line plan through the PrototipoCompras service, wires each line's callbacks, resets
 * the filters and opens the panel, then may ask the matcher in EmparejadorCompras for proposals in
 * the background. Commands act on the marked lines in bulk, and AvisarRevision re-raises the
 * summary properties after every change. Ingresar imports the lines and shows a result card, and
 * IngresarYSeguir chains it to the next document. Other commands discard or recover documents,
 * classify the supplier, edit test products and their supplier codes, list imports, empty the
 * test, and load supplier price lists. _docRevision, _filaRevision and _desdeBandeja are shared
 * across these commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PrivoRix.Services;
using CommunityToolkit.Mvvm.Input;
using static PrivoRix.Services.PrototipoCompras;
using Documento = PrivoRix.Services.PrototipoCompras.Documento;

namespace PrivoRix.ViewModels;

public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{

    /// <summary>
    /// Categories are loaded before ArmarCategoriasLista and before the lines receive
    /// NombresCategorias. _subsNuevas is cleared so subcategories created for a previous document
    /// do not carry over. Failures while loading categories or suggestions are swallowed, so the
    /// review still opens.
    /// </summary>
    public void AbrirRevision(Documento doc, List<(string codigo, string desc, double cantidad, double neto, string ean)> lineas)
    {
        _docRevision = doc;
        // If this read throws, Categorias and NombresCategorias keep whatever values they held
        // before.
        try { Categorias = Services.PrototipoCompras.Categorias(); NombresCategorias = Categorias.Select(c => c.Nombre).ToList(); } catch { }
        _subsNuevas.Clear();
        ArmarCategoriasLista();
        // The title is chosen by comparing the text from TipoEnCompras. Only the credit-note title
        // shows FolioRef, the invoice whose stock it subtracts.
        RevisionTitulo = Services.PrototipoCompras.TipoEnCompras(doc.Tipo) == "Nota de Crédito Electrónica"
            ? $"Nota de crédito N° {doc.Folio} · {doc.ProveedorNombre} · resta stock de la factura N° {doc.FolioRef}"
            : $"Factura N° {doc.Folio} · {doc.ProveedorNombre} ({doc.ProveedorRut})";
        // The supplier question shows only while the selected row is still PorDecidir and its
        // Codigo matches this document's Codigo.
        PreguntaProveedor = _filaRevision is { PorDecidir: true } && _filaRevision.D.Codigo == doc.Codigo;
        PreguntaProveedorTexto = "Proveedor nuevo: ¿" + doc.ProveedorNombre + " vende productos inventariables?";
        RevisionError = "";
        Lineas.Clear();
        ProductosParaVincular.Clear();
        // The linkable products are refilled before the lines are wired, because each line copies
        // this list.
        foreach (var c in Services.PrototipoCompras.ParaElegir()) ProductosParaVincular.Add(c);
        var plan = Services.PrototipoCompras.Planificar(doc.ProveedorRut, lineas);
        // Category and price suggestions are optional. If either throws, the lines keep what
        // Planificar produced. MargenVentaNumero is the margin used for prices.
        try { Services.PrototipoCompras.SugerirCategorias(plan); } catch { }
        try { Services.PrototipoCompras.SugerirPrecios(plan, MargenVentaNumero); } catch { }
        // Every line shares the same NombresCategorias, CategoriasLista and _subsNuevas objects,
        // but gets its own copy of ParaVincular through ToList. AlCambiar points to
        // AvisarRevision, so edits inside a line refresh the totals.
        foreach (var l in plan) { l.AlCambiar = AvisarRevision; l.Categorias = NombresCategorias; l.ParaVincular = ProductosParaVincular.ToList(); l.CategoriasLista = CategoriasLista; l.SubcategoriasNuevas = _subsNuevas; l.AlCrearCategoria = CrearCategoria; l.AlCrearSubcategoria = CrearSubcategoria; Lineas.Add(l); }
        // The bulk-apply fields are reset so a value typed for the previous document is not
        // applied to this one.
        CategoriaTodas = ""; SubcategoriaTodas = ""; CategoriaTodasSel = null; SubcategoriaTodasSel = null; CreandoCategoriaTodas = CreandoSubcategoriaTodas = false;
        // Painting runs only after all lines are in Lineas.
        foreach (var l in Lineas) { l.Pintar(); l.PintarTexto(); }
        // Se limpian los filtros al abrir, para no revisar facturas distintas sin darse cuenta.
        FiltroTexto = "";
        // Resets the state filter to its first option.
        FiltroEstado = FiltrosEstado[0];
        ArmarFiltroCategorias();
        Filtrar();
        AvisarRevision();
        RevisionAbierta = true;
        // Runs last, after RevisionAbierta is true, because the background callback discards its
        // result when the review is not open.
        ConsultarIa(doc, plan);
    }

    /// <summary>
    /// Returns with an empty status when automatic mode is off, the feature is not enabled, the
    /// cloud is not connected, or no line is both new and not a service. Otherwise the proposals
    /// are computed on the thread pool and applied on the UI thread.
    /// </summary>
    private void ConsultarIa(Documento doc, List<LineaPrototipo> plan)
    {
        IaEstado = "";
        if (!EmparejadorCompras.IaAutomatica || EmparejadorCompras.IaNoHabilitada || !NubeService.Conectada) return;
        var sinEmparejar = plan.Count(l => l.EsNuevo && !l.EsServicio);
        if (sinEmparejar == 0) return;
        IaEstado = $"La IA está revisando {sinEmparejar} línea(s) sin producto…";
        IaConsultando = true;
        Task.Run(() =>
        {
            EmparejadorCompras.PropuestasPlan rp;
            // An exception becomes an empty PropuestasPlan that carries the message in Error, so
            // the UI callback always runs and always clears IaConsultando.
            try { rp = EmparejadorCompras.ProponerParaPlan(plan, doc.ProveedorNombre); }
            catch (Exception e) { rp = new EmparejadorCompras.PropuestasPlan(new(), 0, 0, 0, 0, "", e.Message, false); }
            // Posted back to the UI thread because it changes bound properties and the plan lines.
            Dispatcher.UIThread.Post(() =>
            {
                IaConsultando = false;
                // If the user opened another document or closed the review meanwhile, the result
                // is dropped. IaConsultando has already been cleared by this point.
                if (_docRevision?.Codigo != doc.Codigo || !RevisionAbierta) return;  // se fue a otro documento
                if (rp.Error != null) { IaEstado = "La IA no respondió: " + rp.Error; return; }
                // When nothing was sent, the status is cleared without a message.
                if (rp.NoHabilitada || rp.Enviadas == 0) { IaEstado = ""; return; }
                // AplicarPropuestasIa returns how many lines got a product and how many got a
                // category. Only lines whose category came from the proposals are repainted.
                var (conProducto, conCategoria) = PrototipoCompras.AplicarPropuestasIa(plan, rp.R);
                foreach (var l in plan) if (l.CategoriaPorIa) l.Pintar();
                Filtrar();
                AvisarRevision();
                // The label comes from a case-insensitive substring match on the model name. Any
                // other model is labelled "IA".
                var modelo = rp.Modelo.Contains("haiku", StringComparison.OrdinalIgnoreCase) ? "Haiku · económico"
                    : rp.Modelo.Contains("sonnet", StringComparison.OrdinalIgnoreCase) ? "Sonnet · 3× más caro" : "IA";
                // The cost always shows four decimals in invariant culture, for example 0.01234
                // becomes "US$0.0123".
                IaEstado = (conProducto + conCategoria == 0
                    ? $"La IA revisó {rp.Enviadas} línea(s) y no encontró el producto en tu inventario: quedan como nuevas"
                    : $"La IA propuso {conProducto} producto(s) y {conCategoria} categoría(s) de {rp.Enviadas} línea(s): revisa lo ámbar antes de ingresar")
                        + " · " + modelo + " · US$" + rp.CostoUsd.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
            });
        });
    }

    /// <summary>Aviso general, para cuando cambian los números de la revisión (sin reconstruir las filas).</summary>
    private void AvisarRevision()
    {
        // These strings must match the property names exactly. The line rows themselves are not
        // rebuilt.
        foreach (var n in new[] { "ResumenRevision", "NuevasCount", "PendientesCount", "ExistentesCount", "SugeridosCount",
            "MarcadasCount", "ListosCount", "FaltantesCount", "ResumenTabla", "EditarLoteTexto", "TodasMarcadas", "InventarioLoteTexto", "HayMarcadas" }) OnPropertyChanged(n);
    }
    // ---------------- Revisión de la factura ----------------
    [RelayCommand]
    private void AplicarATodas()
    {
        // In the isolated (non-Directo) mode the category must already exist, compared trimmed and
        // case-insensitively.
        if (CategoriaTodas.Trim().Length == 0) { RevisionError = "Escribe o elige la categoría que quieres aplicar."; return; }
        if (!Directo && Categorias.All(c => !string.Equals(c.Nombre.Trim(), CategoriaTodas.Trim(), StringComparison.OrdinalIgnoreCase)))
        { RevisionError = "En el modo aislado solo se pueden usar categorías que ya existen."; return; }
        RevisionError = "";
        // Se aplica a las marcadas; si no marcó ninguna, a las nuevas que no tienen categoría.
        var aCambiar = (Lineas.Any(l => l.Marcada) ? Lineas.Where(l => l.Marcada && l.FichaEditable)
                                                   : Lineas.Where(l => l.EsNuevo && l.CategoriaTexto.Trim().Length == 0)).ToList();
        foreach (var l in aCambiar)
        {
            l.CategoriaTexto = CategoriaTodas.Trim();
            // A blank subcategory leaves each line's current subcategory untouched.
            if (SubcategoriaTodas.Trim().Length > 0) l.SubcategoriaTexto = SubcategoriaTodas.Trim();
        }
        // The category filter is rebuilt because the new category text may not be in it yet.
        ArmarFiltroCategorias();
        AvisarRevision();
    }

    /// <summary>«Sí»/«No» sobre las marcadas: entran o no al inventario.</summary>
    [RelayCommand]
    private void LoteInventario(string? valor)
    {
        // Works only on marked lines and asks the user to mark some first.
        var marcadas = Lineas.Where(l => l.Marcada).ToList();
        if (marcadas.Count == 0) { RevisionError = "Primero marca las líneas (casilla a la izquierda de cada una) y luego elige Sí o No."; return; }
        RevisionError = "";
        // Only the exact value "si" means yes. Any other value, including null, takes the "no"
        // path through MarcarNoInventario.
        var si = valor == "si";
        foreach (var l in marcadas)
        {
            if (si) l.EsServicio = false; else l.MarcarNoInventario();
        }
        ArmarFiltroCategorias();
        AvisarRevision();
        // The wording follows the count: with 1 line it reads "La línea marcada … entra", with 3
        // lines "Las 3 líneas marcadas … entran".
        var sujeto = marcadas.Count == 1 ? "La línea marcada" : $"Las {marcadas.Count} líneas marcadas";
        Avisar(si ? $"{sujeto} entra{(marcadas.Count == 1 ? "" : "n")} al inventario: revisa su categoría y precio."
                  : $"{sujeto} no entra{(marcadas.Count == 1 ? "" : "n")} al inventario (quedan como gasto): se borraron su categoría, subcategoría, código y precio de venta.", false);
    }

    // Crear uno nuevo es solo quitarle el vínculo a mano.
    [RelayCommand] private void CrearNuevo(LineaPrototipo? l) { if (l != null) { l.Producto = null; l.Calce = Calce.Ninguno; } }

    /// <summary>
    /// Clearing _docRevision and _filaRevision makes a late proposal callback and the supplier
    /// commands find no document.
    /// </summary>
    [RelayCommand]
    private void CerrarRevision()
    {
        RevisionAbierta = false; _docRevision = null; _filaRevision = null;
        IaEstado = "";
        VolverABandeja();
    }
    [RelayCommand]
    private void Descartar(DocumentoPrototipoFila? f) { if (f != null) DescartarDocumento(f.D); }
    /// <summary>Descarta la factura que se está revisando.</summary>
    [RelayCommand]
    private void DescartarEnRevision() { if (_docRevision != null) DescartarDocumento(_docRevision); }

    /// <summary>
    /// The document is closed and repainted only after the service call succeeds. On failure the
    /// review stays open and the message is shown as an error. A null user is passed as "".
    /// </summary>
    private void DescartarDocumento(Documento d)
    {
        try
        {
            Services.PrototipoCompras.Descartar(d, Session.Usuario ?? "");
            CerrarRevision(); Pintar();
            Avisar($"Factura N° {d.Folio} descartada: no se ingresará por aquí. Si cambias de idea, está en «Descartadas».", false);
        }
        catch (Exception ex) { Avisar("No se pudo descartar: " + ex.Message, true); }
    }
    /// <summary>
    /// After recovering, the discarded view is switched off when no discarded documents remain.
    /// </summary>
    [RelayCommand]
    private void RecuperarDescartada(DocumentoPrototipoFila? f)
    {
        if (f == null) return;
        try
        {
            Services.PrototipoCompras.RecuperarDescartada(f.D);
            Pintar();
            if (!HayDescartadas) VerDescartadas = false;
            Avisar($"Factura N° {f.D.Folio} recuperada: volvió a la lista.", false);
        }
        catch (Exception ex) { Avisar("No se pudo recuperar: " + ex.Message, true); }
    }

    /// <summary>¿El proveedor con el que llegó esta factura es de inventario o de servicios?</summary>
    [RelayCommand]
    private void ProveedorSiInventario()
    {
        // Marks the supplier by RUT as an inventory supplier. The review stays open and only the
        // question is hidden.
        if (_docRevision == null) return;
        Services.PrototipoCompras.MarcarProveedor(_docRevision.ProveedorRut, _docRevision.ProveedorNombre, true);
        PreguntaProveedor = false;
        Pintar();
    }

    [RelayCommand]
    private void ProveedorNoInventario()
    {
        if (_docRevision == null) return;
        // The name is copied first because CerrarRevision sets _docRevision to null.
        var nombre = _docRevision.ProveedorNombre;
        Services.PrototipoCompras.MarcarProveedor(_docRevision.ProveedorRut, nombre, false);
        PreguntaProveedor = false;
        // When the review came from the daily tray, the same message is left in the static
        // AvisoAlVolver.
        if (_desdeBandeja) BandejaFacturasViewModel.AvisoAlVolver = nombre + " quedó como proveedor de servicios: sus facturas no entran al inventario.";
        CerrarRevision(); Pintar();
        Avisar(nombre + " quedó como proveedor de servicios: sus facturas no entran al inventario.", false);
    }

    [RelayCommand]
    private void Ingresar()
    {
        // If Importar throws, the message goes to RevisionError and the review stays open.
        if (_docRevision == null) return;
        try
        {
            // A snapshot of Lineas is passed to Importar.
            var r = Services.PrototipoCompras.Importar(_docRevision, Lineas.ToList(), Session.Usuario ?? "");
            // Se cierra la revisión y se deja el resumen a la vista.
            RevisionAbierta = false;
            // Built while _docRevision still holds the Folio. Example: 5 lines, 3 existing, 2 new
            // and 0 pending gives "…: 5 líneas · 3 sumaron stock · 2 productos nuevos.".
            ResultadoResumen = $"Documento N° {_docRevision.Folio} ingresado {(Directo ? "a Compras y al inventario" : "al inventario de prueba")}: {r.Lineas} líneas · {r.Existentes} sumaron stock · {r.Nuevos} productos nuevos"
                + (r.Pendientes > 0 ? $" · {r.Pendientes} quedan sin categoría (pestaña Productos de prueba)." : ".");
            ResultadoDetalle.Clear();
            foreach (var linea in r.Detalle) ResultadoDetalle.Add(linea);
            ResultadoAbierto = true;
            // Cleared only after the summary has been built.
            _docRevision = null;
            Pintar();
            // The product and import lists are reloaded so they reflect what was just ingested.
            CargarProductos(); CargarImportaciones();
            // Si venía de la bandeja de revisión diaria, vuelve a ella.
            if (_desdeBandeja) { BandejaFacturasViewModel.AvisoAlVolver = ResultadoResumen; VolverABandeja(); }
        }
        catch (Exception ex) { RevisionError = ex.Message; }
    }

    /// <summary>Cierra la tarjeta «recibida» sin tocar nada.</summary>
    [RelayCommand]
    private void CerrarResultado() => ResultadoAbierto = false;

    /// <summary>Desde la bandeja diaria: ingresar y volver a la bandeja para seguir con la siguiente
    /// factura; fuera de la bandeja: cerrar el aviso y pasar a la siguiente factura que se puede revisar.</summary>
    [RelayCommand]
    private async Task IngresarYSeguir()
    {
        // From the tray, the static flag is raised before Ingresar so the tray knows to open the
        // next document. The flag is cleared afterwards only when _desdeBandeja is still true once
        // Ingresar has run.
        if (_desdeBandeja)
        {
            BandejaFacturasViewModel.AbrirSiguienteAlVolver = true;
            Ingresar();
            if (_desdeBandeja) BandejaFacturasViewModel.AbrirSiguienteAlVolver = false;
            return;
        }
        Ingresar();
        // ResultadoAbierto is the success signal, because Ingresar sets it only after Importar
        // returns.
        if (!ResultadoAbierto) return;   // no ingresó (error): se queda a la vista para corregir
        ResultadoAbierto = false;
        Avisar(ResultadoResumen, false);
        // The next document is the first one in Documentos with SePuedeRevisar set.
        var proxima = Documentos.FirstOrDefault(d => d.SePuedeRevisar);
        if (proxima != null) await Revisar(proxima);
        else Avisar(ResultadoResumen + " No quedan facturas por ingresar en este grupo.", false);
    }

    /// <summary>
    /// Classifies the row's supplier as a services supplier straight from the list, without opening
    /// a review.
    /// </summary>
    [RelayCommand]
    private void MarcarServicios(DocumentoPrototipoFila? f)
    {
        if (f == null) return;
        Services.PrototipoCompras.MarcarProveedor(f.D.ProveedorRut, f.D.ProveedorNombre, false);
        Pintar(); Avisar(f.D.ProveedorNombre + " quedó como proveedor de servicios: sus facturas no entran al inventario.", false);
    }
    /// <summary>
    /// Same as MarcarServicios, but classifies the supplier as an inventory supplier.
    /// </summary>
    [RelayCommand]
    private void MarcarInventario(DocumentoPrototipoFila? f)
    {
        if (f == null) return;
        Services.PrototipoCompras.MarcarProveedor(f.D.ProveedorRut, f.D.ProveedorNombre, true);
        Pintar(); Avisar(f.D.ProveedorNombre + " quedó como proveedor de inventario.", false);
    }

    /// <summary>
    /// Closes the result card and switches to tab index 1 with the pending-only filter on.
    /// </summary>
    [RelayCommand]
    private void VerPendientes()
    {
        ResultadoAbierto = false;
        SoloPendientes = true;
        Pestania = 1;
    }

    // ---------------- Productos de prueba ----------------
    private void CargarProductos()
    {
        // Reads with the Buscar text and the SoloPendientes filter. HayProductos and
        // TotalesProductos are re-raised even when the read fails.
        Productos.Clear();
        try { foreach (var p in Services.PrototipoCompras.Productos(Buscar, SoloPendientes)) Productos.Add(p); }
        catch (Exception ex) { Avisar("No se pudo leer los productos de prueba: " + ex.Message, true); }
        OnPropertyChanged(nameof(TotalesProductos));
        OnPropertyChanged(nameof(HayProductos));
    }

    [RelayCommand]
    private void NuevoProducto()
    {
        // EditId 0 marks a new product, and the unit defaults to "UN".
        EditId = 0; EditCodigo = ""; EditNombre = ""; EditCategoria = null; EditSubcategoria = null; EditUnidad = "UN"; EditPrecio = "";
        CargarCodigos(new List<CodigoProveedor>());
        FichaStock = ""; FichaError = ""; FichaAbierta = true;
    }

    [RelayCommand]
    private void EditarProducto(ProductoProto? p)
    {
        if (p == null) return;
        // Master products cannot be edited here, only their test stock is shown.
        if (p.EsDelMaestro)
        {
            Avisar($"«{p.Nombre}» es del maestro: su ficha y sus códigos de proveedor se editan en Inventario → Productos. Aquí solo está su stock de prueba.", false);
            return;
        }
        EditId = p.Id; EditCodigo = p.Codigo; EditNombre = p.Nombre; EditUnidad = p.Unidad;
        // A price of zero or less leaves the field empty.
        EditPrecio = p.PrecioVenta > 0 ? p.PrecioVenta.ToString("#,##0", Cl) : "";
        EditCategoria = Categorias.FirstOrDefault(c => c.Id == p.CategoriaId);
        EditSubcategoria = EditSubcategorias.FirstOrDefault(s => s.Id == p.SubcategoriaId);
        CargarCodigos(CodigosDePrueba(p.Id));
        FichaStock = $"Stock de prueba: {p.StockTexto} {p.Unidad} · último costo {p.CostoTexto}";
        FichaError = ""; FichaAbierta = true;
    }

    [RelayCommand]
    private void GuardarProducto()
    {
        // Keeps only the digits of the price, so "$1.990" becomes 1990 and "12,50" becomes 1250.
        // An empty field fails TryParse and saves 0.
        var digitos = new string(EditPrecio.Where(char.IsDigit).ToArray());
        var precio = double.TryParse(digitos, out var pr) ? pr : 0;
        var codigos = EditCodigos.Select(f => f.ComoCodigo).ToList();
        // Guardar returns an error text, or null on success. On error the sheet stays open with
        // that text.
        var error = Guardar(EditId, EditCodigo, EditNombre, EditCategoria?.Id, EditSubcategoria?.Id, EditUnidad, precio, codigos);
        if (error != null) { FichaError = error; return; }
        FichaAbierta = false; CargarProductos();
        Avisar("Producto de prueba guardado.", false);
    }

    [RelayCommand]
    private void CerrarFicha() => FichaAbierta = false;

    // ---------------- Códigos de proveedor de la ficha ----------------
    /// <summary>Carga la tabla con los códigos del producto y prepara la lista de proveedores para escogerlos.</summary>
    private void CargarCodigos(List<CodigoProveedor> codigos)
    {
        // If the supplier read fails, an empty list is used.
        try { _provs = Services.PrototipoCompras.Proveedores(); }
        catch { _provs = new(); }
        // Un código puede venir de un proveedor que no está en la lista: se muestra igual.
        foreach (var c in codigos.Where(c => _provs.All(x => x.Rut != RutLimpio(c.Rut))))
            _provs.Add(new Proveedor(RutLimpio(c.Rut), c.Nombre.Length > 0 ? c.Nombre : c.Rut));
        // Every row shares the same _provs list, and its supplier is found by the cleaned RUT.
        EditCodigos.Clear();
        foreach (var c in codigos)
            EditCodigos.Add(new CodigoProveedorFila { Proveedores = _provs, Proveedor = _provs.FirstOrDefault(x => x.Rut == RutLimpio(c.Rut)), Codigo = c.Codigo });
    }

    /// <summary>
    /// A new row uses the _provs list from the last CargarCodigos call.
    /// </summary>
    [RelayCommand]
    private void AgregarCodigo() => EditCodigos.Add(new CodigoProveedorFila { Proveedores = _provs });

    [RelayCommand]
    private void QuitarCodigo(CodigoProveedorFila? f) { if (f != null) EditCodigos.Remove(f); }

    // ---------------- Importaciones ----------------
    private void CargarImportaciones()
    {
        Importaciones.Clear();
        // "Ingresadas" maps to "INGRESADA" and "Deshechas" to "DESHECHA". Any other choice passes
        // "".
        var estado = HistEstado == "Ingresadas" ? "INGRESADA" : HistEstado == "Deshechas" ? "DESHECHA" : "";
        // Read errors are swallowed and leave the list empty.
        try { foreach (var r in Services.PrototipoCompras.Importaciones(HistDesde, HistHasta, HistBuscar, estado)) Importaciones.Add(r); } catch { }
        OnPropertyChanged(nameof(HayImportaciones));
        OnPropertyChanged(nameof(HistTotales));
    }

    [RelayCommand] private void PedirVaciar() => ConfirmandoVaciar = true;
    [RelayCommand] private void NoVaciar() => ConfirmandoVaciar = false;
    /// <summary>
    /// The text follows Directo: undoing ingested purchases versus wiping the test data.
    /// </summary>
    public string TextoConfirmarVaciar => Directo
        ? "¿Deshacer todas las compras ingresadas? El stock vuelve atrás (queda en el historial de movimientos). Productos, categorías y códigos de proveedor se quedan."
        : "¿Limpiar la prueba? Se borra el stock de prueba, los productos nuevos y las importaciones, y los códigos de proveedor que la prueba agregó al maestro.";

    [RelayCommand]
    private void Vaciar()
    {
        // Vaciar returns how many supplier codes it removed, and that count is used in the
        // message.
        var codigos = Services.PrototipoCompras.Vaciar();
        ConfirmandoVaciar = false;
        // Se vuelve a leer todo.
        _todos.Clear(); _lineasArchivo.Clear();
        VerGrupo(Services.PrototipoCompras.Grupo.Inventario);
        Pintar(); CargarProductos(); CargarImportaciones();
        // Categories are reloaded, and on failure the previous ones are kept.
        try { Categorias = Services.PrototipoCompras.Categorias(); NombresCategorias = Categorias.Select(c => c.Nombre).ToList(); } catch { }
        Avisar(Directo
            ? (AvisoLimpiar ?? "Compras deshechas.") + " Productos, categorías y códigos de proveedor siguen. Abre o trae las facturas para probar de nuevo."
            : "Prueba limpia: se borraron el stock de prueba, los productos nuevos y las importaciones"
              + (codigos > 0 ? $", y {codigos} código(s) de proveedor que la prueba había agregado al maestro" : "")
              + ", y los proveedores que marcaste en la prueba volvieron a como estaban. Abre o trae las facturas para probar de nuevo.", false);
    }

    // ---------------- LISTAS: la lista de precios de un proveedor ----------------
    public bool HayListas => ListasProv.Count > 0;
    public string ListasTotales => $"{ListasProv.Count} proveedor(es) · {ListasProv.Sum(l => l.Productos).ToString("#,##0", Cl)} productos";

    /// <summary>Índice de la columna elegida para la lectura del texto, o -1 si no se usa.</summary>
    private int Col(string? sel) => sel != null && sel != SinColumna ? ListaColumnas.IndexOf(sel) - 1 : -1;

    /// <summary>
    /// With no spreadsheet loaded this returns an empty list. Col gives -1 for an unused or
    /// SinColumna choice, and otherwise the choice's position in ListaColumnas minus one, so
    /// position 3 becomes column 2.
    /// </summary>
    private List<ListasProveedor.Item> ItemsPlanilla() => _planilla == null ? new() : ListasProveedor.Items(_planilla, Col(ColCodigoSel), Col(ColDescripcionSel), Col(ColEanSel), Col(ColPrecioSel));

    private void PintarVistaLista()
    {
        if (_planilla == null) return;
        var items = ItemsPlanilla();
        // Lo que se muestra es, a propósito, lo que se grabaría.
        ListaVista.Clear(); foreach (var i in items) ListaVista.Add(i);
        // Counts rows with at least one non-blank cell. With 120 such rows and 115 items, the
        // summary reports 5 rows left out.
        var llenas = _planilla.Filas.Count(f => f.Any(c => (c ?? "").Trim().Length > 0));
        var se_fueron = llenas - items.Count;
        ListaResumen = $"{items.Count.ToString("#,##0", Cl)} productos listos" + (se_fueron > 0 ? $" · {se_fueron} fila(s) sin descripción o sin código, o repetidas, no entran" : "");
    }
    public void CargarListas()
    {
        ListasProv.Clear();
        // Read errors are swallowed and leave the list empty.
        try { foreach (var r in Services.ListasProveedor.Listas()) ListasProv.Add(r); }
        catch { }
        OnPropertyChanged(nameof(HayListas)); OnPropertyChanged(nameof(ListasTotales));
    }

    [RelayCommand]
    private async Task ElegirListaArchivo()
    {
        // Only the first chosen file is opened.
        var ruta = await Plataforma.ElegirArchivos("Lista de productos del proveedor (Excel o CSV)", "xlsx,csv,xls");
        if (ruta.Count > 0) AbrirPlanilla(ruta[0]);
    }

}
