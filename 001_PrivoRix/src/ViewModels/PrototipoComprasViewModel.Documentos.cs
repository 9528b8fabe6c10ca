/*
 * Gathers purchase invoices into one review table from four sources: invoices Compras entered that
 * still have unreconciled lines, the SII list of received invoices, uploaded XML or PDF files, and
 * a built-in sample invoice. Every row goes into _todos. Any lines already read are cached in
 * _lineasArchivo under the document code. Duplicates are detected by comparing
 * PrototipoCompras.Clave over supplier RUT, document type and folio. Revisar opens the review for
 * one row, using the cached lines or downloading the XML from the SII. The constructor loads
 * categories, products, imports and pending Compras invoices, then may open a review on its own
 * based on static flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.ViewModels;

// Prototipo: levantar productos nuevos desde la compra.
//
// Si la factura trae un producto que no está en el inventario, alguien
// tiene que crearlo a mano. Acá se sube la factura y el sistema hace sólo
// todo lo mecánico: encuentra los productos que ya están, arma la nota de
// ingreso con precios y códigos, crea los productos nuevos y deja el resto
// sobre la mesa para resolverlo antes de aplicar.
public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Status line text, written only through Avisar together with EstadoEsError.
    /// </summary>
    [ObservableProperty] private string _estado = "";

    /// <summary>
    /// The loaders add rows to _todos, check duplicates against it and then call Pintar; the
    /// messages shown afterwards count Documentos, not _todos.
    /// </summary>
    public ObservableCollection<DocumentoPrototipoFila> Documentos { get; } = new();
    private readonly List<DocumentoPrototipoFila> _todos = new();

    /// <summary>
    /// Any stored preference other than "0" counts as true, and the default "1" also makes it true.
    /// </summary>
    [ObservableProperty] private bool _botonEsInventario = Prefs.GetTexto("prototipo_boton_inventario", "1") != "0";
    /// <summary>
    /// Defaults to the first day of the current month; TraerFacturas turns Desde and Hasta into
    /// yyyy-MM-dd strings.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;

    /// <summary>
    /// Invoice lines already read, keyed by document code: code, description, quantity, price and a
    /// fifth text field that the four-field AbrirRevision overload fills with "". If a code has an
    /// entry, Revisar skips the SII download and TraerFacturas keeps that row when it rebuilds.
    /// </summary>
    private readonly Dictionary<string, List<(string, string, double, double, string)>> _lineasArchivo = new();

    [ObservableProperty] private string _revisionTitulo = "";
    [ObservableProperty] private string _revisionError = "";
    [ObservableProperty] private string _iaEstado = "";
    [ObservableProperty] private string _preguntaProveedorTexto = "";
    [ObservableProperty] private string _categoriaTodas = "";
    [ObservableProperty] private string _subcategoriaTodas = "";

    public ObservableCollection<string> SubcategoriasTodas { get; } = new();

    /// <summary>
    /// Both flags are read once at construction; the constructor re-reads them after trying to
    /// activate real entry.
    /// </summary>
    public bool Directo { get; private set; } = PrototipoCompras.ModoDirecto();
    public bool IngresoEsReal { get; private set; } = PrototipoCompras.IngresoReal();
    public List<string> NombresCategorias { get; private set; } = new();
    public ObservableCollection<string> CategoriasLista { get; } = new();

    /// <summary>
    /// Subcategory names are looked up without regard to case.
    /// </summary>
    private readonly Dictionary<string, List<string>> _subsNuevas = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<string> SubcategoriasTodasLista { get; } = new();
    public ObservableCollection<LineaPrototipo> Lineas { get; } = new();
    public ObservableCollection<PrototipoCompras.Candidato> ProductosParaVincular { get; } = new();
    public ObservableCollection<LineaPrototipo> LineasVisibles { get; } = new();
    public ObservableCollection<string> FiltroCategorias { get; } = new();

    [ObservableProperty] private string _filtroTexto = "";
    [ObservableProperty] private string _filtroEstado = FiltrosEstado[0];
    [ObservableProperty] private string _filtroCategoria = "Todas las categorías";

    public List<PrototipoCompras.Opcion> Categorias { get; private set; } = new();

    [ObservableProperty] private string _resultadoResumen = "";

    public ObservableCollection<string> ResultadoDetalle { get; } = new();
    public ObservableCollection<PrototipoCompras.ProductoProto> Productos { get; } = new();

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _editCodigo = "";
    [ObservableProperty] private string _editNombre = "";

    public ObservableCollection<PrototipoCompras.Opcion> EditSubcategorias { get; } = new();

    [ObservableProperty] private string _editUnidad = "UN";
    [ObservableProperty] private string _editPrecio = "";

    public ObservableCollection<CodigoProveedorFila> EditCodigos { get; } = new();

    private List<PrototipoCompras.Proveedor> _provs = new();

    [ObservableProperty] private string _fichaError = "";
    [ObservableProperty] private string _fichaStock = "";

    public ObservableCollection<PrototipoCompras.Importacion> Importaciones { get; } = new();

    /// <summary>
    /// The history range uses the same default as Desde and Hasta, from the first of the month to
    /// today.
    /// </summary>
    [ObservableProperty] private DateTime? _histDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _histHasta = DateTime.Today;
    [ObservableProperty] private string _histBuscar = "";
    [ObservableProperty] private string _histEstado = EstadosHistorial[0];
    [ObservableProperty] private string _bitacoraTitulo = "";

    public ObservableCollection<PrototipoCompras.LineaBitacora> BitacoraFilas { get; } = new();

    /// <summary>
    /// The constructor replaces this "30" with the saved default margin.
    /// </summary>
    [ObservableProperty] private string _margenVenta = "30";

    public ObservableCollection<ListasProveedor.Resumen> ListasProv { get; } = new();

    private string _planillaArchivo = "";

    [ObservableProperty] private string _listaError = "";

    public ObservableCollection<PrototipoCompras.Proveedor> ListaProveedores { get; } = new();

    [ObservableProperty] private string _listaRutNuevo = "";
    [ObservableProperty] private string _listaNombreNuevo = "";

    public ObservableCollection<string> ListaColumnas { get; } = new();
    public ObservableCollection<ListasProveedor.Item> ListaVista { get; } = new();

    [ObservableProperty] private string _listaResumen = "";
    [ObservableProperty] private string _listaVerTitulo = "";

    public ObservableCollection<ListasProveedor.Item> ListaVerFilas { get; } = new();

    /// <summary>
    /// The order of steps matters: categories and products load first, then TraerDeCompras adds the
    /// Compras rows, and only after that can the requested invoice be found in _todos.
    /// </summary>
    public PrototipoComprasViewModel(Action? alCambiarMenu = null)
    {
        _alCambiarMenu = alCambiarMenu;
        // When direct mode is off and the session is not that particular company, real entry is
        // activated and both flags are re-read so the properties reflect the change. A failure is
        // logged and construction continues.
        if (!PrototipoCompras.ModoDirecto() && !Session.EsEmpresaNordavan())
        {
            try
            {
                PrototipoCompras.ActivarIngresoReal();
                Directo = PrototipoCompras.ModoDirecto();
                IngresoEsReal = PrototipoCompras.IngresoReal();
            }
            catch (Exception ex) { Bitacora.Escribir("PrototipoCompras.ActivarIngresoReal", ex); }
        }
        // The format "0.##" drops trailing zeros, so 30 shows as "30" and 32.5 keeps one decimal.
        MargenVenta = PrototipoCompras.MargenVentaPorDefecto().ToString("0.##", PrototipoCompras.Cl);
        // If loading fails, Categorias and NombresCategorias stay empty and no message is shown.
        try { Categorias = PrototipoCompras.Categorias(); NombresCategorias = Categorias.Select(c => c.Nombre).ToList(); } catch { }
        CargarProductos();
        CargarImportaciones();
        try
        {
            TraerDeCompras();
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("PrototipoCompras.TraerDeCompras", ex);
        }
        // RevisarCompraId is static, so both flags are reset before the review opens; otherwise
        // the next instance would open the same review again. For example, id 57 looks for the row
        // coded "compras:57".
        if (RevisarCompraId > 0)
        {
            string codigo = "compras:" + RevisarCompraId;
            RevisarCompraId = 0;
            RevisarAlEntrar = false;
            var fila = _todos.FirstOrDefault(d => d.D.Codigo == codigo);
            if (fila is not null)
            {
                // The view switches to non-discarded rows and to the row's group so that the
                // opened row is also visible in the table.
                VerDescartadas = false;
                GrupoVisible = fila.Clase.Grupo;
                Revisar(fila);
            }
            else Avisar("Esa factura ya no tiene líneas por conciliar.");
        }
        else if (RevisarAlEntrar)
        {
            RevisarAlEntrar = false;
            // This searches Documentos, the rows on screen, rather than every loaded row.
            var fila = Documentos.FirstOrDefault(d => d.SePuedeRevisar);
            if (fila is not null) Revisar(fila);
        }
    }

    // Señal para el constructor del siguiente PrototipoComprasViewModel:
    // abre directamente la revisión de la primera factura que se pueda revisar.
    public static bool RevisarAlEntrar { get; set; }

    /// <summary>
    /// Accepts either a comma or a dot as the decimal separator. Any value that is unparseable or
    /// outside 0–500 falls back to 30: "35,5" gives 35.5, while "600" and "abc" both give 30.
    /// </summary>
    private double MargenVentaNumero =>
        double.TryParse((MargenVenta ?? "").Replace(',', '.'),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var m)
        && m is >= 0 and <= 500 ? m : 30;

    [RelayCommand]
    private void AplicarPrecios()
    {
        double margen = MargenVentaNumero;
        // If saving the margin fails, the failure is ignored and the prices are still applied.
        try { PrototipoCompras.GuardarMargenVenta(margen); } catch { }
        int ajustados = 0;
        // Only new, non-service lines with a positive cost get a price. Existing products and
        // lines with zero cost keep whatever price they had.
        foreach (var l in Lineas.Where(l => !l.EsServicio && l.EsNuevo && l.Costo > 0))
        {
            // The price from PrecioRedondo is shown with no decimals and with thousands grouping
            // in the Cl culture.
            l.PrecioVentaTxt = PrototipoCompras.PrecioRedondo(l.Costo, margen)
                .ToString("#,##0", PrototipoCompras.Cl);
            ajustados++;
        }
        // Every line is repainted, not only the ones that were adjusted.
        foreach (var l in Lineas) l.Pintar();
        AvisarRevision();
        RevisionError = ajustados == 0 ? "No hay productos nuevos con costo a los que ponerles precio." : "";
    }

    // ── Lo que Compras ya ingresó y todavía no está en el inventario ───────
    // Trae las facturas de Compras con líneas sin conciliar y suma las nuevas
    // a la mesa de facturas, donde cada una se revisa con la lupa de siempre.
    [RelayCommand]
    private void TraerDeCompras()
    {
        var pendientes = PrototipoCompras.PendientesEnCompras();
        int traidas = 0;
        foreach (var (d, lineasParseo) in pendientes)
        {
            string clave = PrototipoCompras.Clave(d.ProveedorRut, d.Tipo, d.Folio);
            // If the invoice is already loaded under the same key, only its cached lines are
            // replaced, stored under the existing row's code, and no second row is added.
            int ya = _todos.FindIndex(x => PrototipoCompras.Clave(x.D.ProveedorRut, x.D.Tipo, x.D.Folio) == clave);
            if (ya >= 0)
            {
                _lineasArchivo[_todos[ya].D.Codigo] = lineasParseo;
                continue;
            }
            _todos.Add(new DocumentoPrototipoFila { D = d });
            _lineasArchivo[d.Codigo] = lineasParseo;
            traidas++;
        }
        // The method returns silently only when Compras has nothing pending. If all pending
        // invoices were already loaded, it still repaints and the message counts the pending
        // invoices, not the new ones.
        if (traidas == 0 && pendientes.Count == 0) return;
        VerDescartadas = false;
        Pintar();
        Avisar($"{pendientes.Count} factura(s) ya ingresadas en Compras con líneas sin conciliar. Elige una y presiona la lupa para pasarlas al inventario.", false);
    }

    // Toma TODAS las facturas que Compras ya ingresó y aún tienen líneas sin
    // conciliar, sin pasar factura por factura.
    [RelayCommand]
    private async Task IngresarAutomaticas()
    {
        // This guard prevents a second bulk run from starting while one is in progress.
        if (Cargando) return;
        Cargando = true;
        try
        {
            string usuario = Session.Usuario ?? "";
            // The user is read on the UI side before the bulk entry runs on a thread-pool thread.
            var resultado = await Task.Run(() => PrototipoCompras.IngresarAutomatico(usuario));
            // After the bulk entry, invoices, products and imports are reloaded so the screen
            // shows what was just entered.
            TraerDeCompras();
            Pintar();
            CargarProductos();
            CargarImportaciones();
            // The message is flagged as an error only when nothing was entered and some invoices
            // were left for review.
            Avisar(resultado.Texto.Length > 0
                    ? resultado.Texto.Trim()
                    : "No hay facturas pendientes en Compras para conciliar.",
                resultado.Ingresadas == 0 && resultado.PorRevisar > 0);
        }
        catch (Exception ex) { Avisar("No se pudo conciliar automáticamente: " + ex.Message, true); }
        finally { Cargando = false; }
    }

    /// <summary>
    /// Tabs are numbered 0 for invoices, 1 for products and 2 for imports.
    /// </summary>
    [RelayCommand]
    private void VerFacturas() => Pestania = 0;

    [RelayCommand]
    private void VerProductos() => Pestania = 1;

    [RelayCommand]
    private void VerImportaciones() => Pestania = 2;

    private void Avisar(string m, bool error = false) { Estado = m; EstadoEsError = error; }

    [RelayCommand]
    private async Task TraerFacturas()
    {
        // Unlike IngresarAutomaticas, this method does not check Cargando before starting.
        Cargando = true;
        Avisar("Trayendo las facturas recibidas del SII…", false);
        try
        {
            string rutEmp = CompraSiiService.RutEmpresa();
            if (rutEmp.Length == 0) throw new InvalidOperationException("Falta el RUT de la empresa en Parámetros → Empresa.");
            await SiiBridge.AsegurarSesionAsync();
            // With no end date, "9999" is used; compared as ordinal strings, every yyyy-MM-dd date
            // sorts below it.
            string desde = Desde?.ToString("yyyy-MM-dd") ?? "";
            string hasta = Hasta?.ToString("yyyy-MM-dd") ?? "9999";
            var todos = new List<SiiBridge.DocumentoRecibido>();
            // Hasta 10 páginas, o hasta ver una página ya más vieja que
            // «desde» (el SII las entrega del más reciente al más antiguo).
            for (int pag = 1; pag <= 10; pag++)
            {
                var pagina = await SiiBridge.ListarRecibidosAsync(rutEmp, pag);
                // An empty page means the list has no more pages.
                if (pagina.Count == 0) break;
                todos.AddRange(pagina);
                // A missing Fecha counts as "", which sorts before any start date, so a page
                // containing one also stops the paging.
                if (desde.Length > 0
                    && pagina.Min(d => d.Fecha ?? "").CompareTo(desde) < 0) break;
            }
            VerDescartadas = false;
            // Solo se vuelve a traer lo que no se alcanzó a cargar (sin
            // líneas ya leídas).
            _todos.RemoveAll(d => !_lineasArchivo.ContainsKey(d.D.Codigo));
            // Keeps documents whose date string falls inside the range and whose type does not
            // contain CREDITO or CRÉDITO. It also drops any document whose key matches a row
            // already loaded. GroupBy on the code keeps only the first copy when the same document
            // appears on more than one page.
            foreach (var d in todos
                .Where(d => (desde.Length == 0 || string.CompareOrdinal(d.Fecha, desde) >= 0)
                          && string.CompareOrdinal(d.Fecha, hasta) <= 0
                          // Las notas de crédito/débito llevan el mismo folio
                          // que su factura: no entran como documentos.
                          && !d.Tipo.Contains("CREDITO", StringComparison.OrdinalIgnoreCase)
                          && !d.Tipo.Contains("CRÉDITO", StringComparison.OrdinalIgnoreCase)
                          && !_todos.Any(x => PrototipoCompras.Clave(x.D.ProveedorRut, x.D.Tipo, x.D.Folio)
                                              == PrototipoCompras.Clave(d.EmisorRut, d.Tipo, d.Folio)))
                .GroupBy(d => d.Codigo)
                .Select(g => g.First()))
                _todos.Add(new DocumentoPrototipoFila
                {
                    D = new PrototipoCompras.Documento(
                        d.Codigo, d.EmisorRut, d.RazonSocial, d.Tipo, d.Folio, d.Fecha, d.Monto, "", 0, 0, "")
                });
            Pintar();
            // The empty check uses _todos, while the count in the message uses the rows Pintar
            // placed in Documentos.
            Avisar(_todos.Count == 0
                ? "No hay facturas recibidas en esas fechas."
                : $"{Documentos.Count} facturas recibidas. Elige una y presiona la lupa.", false);
        }
        catch (Exception ex) { Avisar("No se pudo traer las facturas del SII: " + ex.Message, true); }
        finally { Cargando = false; }
    }

    [RelayCommand]
    private async Task AbrirArchivos()
    {
        var rutas = await Plataforma.ElegirArchivos("Facturas de compra (XML o PDF del SII)", "xml,pdf");
        if (rutas.Count == 0) return;
        CargarArchivos(rutas);
    }

    /// <summary>
    /// One path can yield several invoices. Files that cannot be read are added to fallidos by
    /// LeerArchivo, and invoices without detail lines are added here. "Repeated" also counts
    /// invoices whose key was loaded earlier by another source. The message is an error only when
    /// nothing new was read.
    /// </summary>
    public void CargarArchivos(IReadOnlyList<string> rutas)
    {
        VerDescartadas = false;
        var fallidos = new List<string>();
        int leidos = 0, repetidos = 0;
        foreach (string ruta in rutas)
            foreach (var archivo in PrototipoCompras.LeerArchivo(ruta, fallidos))
            {
                if (archivo.Lineas.Count == 0)
                {
                    fallidos.Add(archivo.Archivo + ": la factura N° " + archivo.Doc.Folio + " no trae detalle.");
                    continue;
                }
                string clave = PrototipoCompras.Clave(archivo.Doc.ProveedorRut, archivo.Doc.Tipo, archivo.Doc.Folio);
                if (_todos.Any(d => PrototipoCompras.Clave(d.D.ProveedorRut, d.D.Tipo, d.D.Folio) == clave))
                { repetidos++; continue; }
                _todos.Add(new DocumentoPrototipoFila { D = archivo.Doc });
                _lineasArchivo[archivo.Doc.Codigo] = archivo.Lineas;
                leidos++;
            }
        Pintar();
        Avisar($"{leidos} factura(s) nuevas leídas de {rutas.Count} archivo(s)"
               + (repetidos > 0 ? $" ({repetidos} repetidas entre archivos, se cargaron una vez)" : "") + ". "
               + (fallidos.Count > 0 ? Resumir(fallidos) : "Elige una y presiona la lupa."), leidos == 0);
    }

    [RelayCommand]
    private async Task Revisar(DocumentoPrototipoFila fila)
    {
        if (fila is null) return;
        // The checks run in order: already entered, discarded, service-only supplier. Each one
        // reports the reason and returns without touching _filaRevision.
        if (fila.YaIngresada)
        {
            Avisar("La factura N° " + fila.D.Folio + " ya se ingresó al inventario de prueba (usa «Limpiar» para volver a probarla).", true);
            return;
        }
        if (fila.Descartada)
        {
            Avisar("La factura N° " + fila.D.Folio + " está descartada. Recupérala para revisarla.", true);
            return;
        }
        if (fila.SinInventario)
        {
            Avisar(fila.D.ProveedorNombre + " está marcado como proveedor de servicios (no inventario). Si sí vende productos, presiona «Es de inventario».", true);
            return;
        }
        // This is set before the lines are fetched, so it stays pointing at this row even if the
        // SII download fails.
        _filaRevision = fila;
        if (_lineasArchivo.TryGetValue(fila.D.Codigo, out var lineasArchivo))
        {
            AbrirRevision(fila.D, lineasArchivo);
            Avisar("");
            return;
        }
        Cargando = true;
        Avisar("Leyendo la factura N° " + fila.D.Folio + " del SII…", false);
        try
        {
            // The SII lines are reduced to four fields; the overload at the end of the class adds
            // the empty fifth field.
            var xml = await SiiBridge.ObtenerRecibidoAsync(CompraSiiService.RutEmpresa(), fila.D.Codigo);
            var lineas = CompraSiiService.Lineas(xml)
                .Select(l => (l.Codigo, l.Descripcion, l.Cantidad, l.Precio)).ToList();
            // An invoice with no detail lines is treated as an error and reported through the
            // catch below.
            if (lineas.Count == 0) throw new InvalidOperationException("el SII no entregó el detalle de esta factura.");
            AbrirRevision(fila.D, lineas);
            Avisar("");
        }
        catch (Exception ex) { Avisar("No se pudo leer la factura: " + ex.Message, true); }
        finally { Cargando = false; }
    }

    // ── Para no subir XMLs a cada rato ──────────────────────────────────────
    // Crea una "factura" de mentira con cosas típicas de un distribuidor
    // (cargadores, cables) para probar la revisión sin una factura real.
    [RelayCommand]
    private void FacturaDeEjemplo()
    {
        // The folio is 9000 plus the number of imports plus one: with 4 imports it is "9005", and
        // the code is "EJEMPLO9005". The sample is not added to _todos or _lineasArchivo and goes
        // straight to review.
        var folio = (9000 + PrototipoCompras.Importaciones().Count + 1).ToString();
        var doc = new PrototipoCompras.Documento(
            "EJEMPLO" + folio, "76.123.456-0", "DISTRIBUIDORA DE EJEMPLO SPA",
            "FACTURA ELECTRONICA", folio, DateTime.Today.ToString("yyyy-MM-dd"),
            0, "", 0, 0, "");
        AbrirRevision(doc, new List<(string, string, double, double)>
        {
            ("DX-1001", "CARGADOR USB-C 20W BLANCO", 10, 4200),
            ("DX-1002", "CABLE USB-C A LIGHTNING 1M", 20, 1900),
            ("DX-2040", "AUDIFONOS BLUETOOTH NEGRO", 5, 8900),
            // Sin código: para comprobar que igual lo entiende por el nombre
            // y el precio.
            ("", "PROTECTOR DE PANTALLA VIDRIO TEMPLADO", 30, 650)
        });
    }

    /// <summary>
    /// Adapts four-field lines to the five-field form by setting the last field to "".
    /// </summary>
    public void AbrirRevision(PrototipoCompras.Documento doc,
        List<(string Codigo, string Descripcion, double Cantidad, double Precio)> lineas)
        => AbrirRevision(doc, lineas.Select(l => (l.Codigo, l.Descripcion, l.Cantidad, l.Precio, "")).ToList());
}
