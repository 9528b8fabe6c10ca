using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// ---------------------------------------------------------------------------
// Catálogo de productos.
//
// Lista por subcategoría los productos de la caché local, con su miniatura,
// y los imprime en un PDF que se guarda en Descargas y se abre en el sistema.
// ---------------------------------------------------------------------------

public partial class CatalogoProductosViewModel : ViewModelBase, IRefrescable
{
    // -- Formatos: cultura chilena para miles y fechas.
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Detecta una etiqueta '&lt;img&gt;' en un HTML.</summary>
    private static readonly Regex ImgEnHtml = new Regex(@"<img\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Las etiquetas que parten línea antes de quitarlas.</summary>
    private static readonly Regex Saltos = new Regex(
        @"<\s*(br\s*/?|/p|/div|/li|/h[1-6]|/tr)\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Etiquetas = new Regex(@"<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// The non-breaking space is included so that the "&amp;nbsp;" decoded above also collapses to
    /// a single space.
    /// </summary>
    private static readonly Regex Espacios = new Regex(@"[ \t\f\v\u00A0]+", RegexOptions.Compiled);

    /// <summary>Contador de la carga de imágenes: una carga nueva aborta a la anterior.</summary>
    private int _cargaImagenes;

    /// <summary>
    /// Las subcategorías tal como aparecen en los chips del filtro, con su
    /// marca. La lista se reemplaza entera al cargar: los chips son checkboxes.
    /// </summary>
    [ObservableProperty] private List<CatalogoSubcat> _subcategorias = new();

    /// <summary>
    /// Sólo con foto, con y sin foto, o sólo sin foto:
    /// 'with', 'all' o 'without'. Ver <see cref="Filtrar"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FotoTodos), nameof(FotoCon), nameof(FotoSin))]
    private string _conFoto = "with";

    /// <summary>Atajo para la casilla "Con y sin foto" de la barra de filtros.</summary>
    public bool FotoTodos
    {
        get => ConFoto == "all";
        // Setting false is ignored, so unchecking one radio button never leaves ConFoto without a
        // value. The next one checked sets it.
        set { if (value) ConFoto = "all"; }
    }

    /// <summary>Atajo para la casilla "Con foto" de la barra de filtros.</summary>
    public bool FotoCon
    {
        get => ConFoto == "with";
        set { if (value) ConFoto = "with"; }
    }

    /// <summary>Atajo para la casilla "Sin foto" de la barra de filtros.</summary>
    public bool FotoSin
    {
        get => ConFoto == "without";
        set { if (value) ConFoto = "without"; }
    }

    /// <summary>Productos resultantes tras el filtro, ya planos, antes de agrupar.</summary>
    private List<CatalogoItem> _items = new();

    /// <summary>Las secciones del listado, una por subcategoría marcada y con productos.</summary>
    [ObservableProperty]
    private List<CatalogoSeccion> _secciones = new();

    partial void OnSeccionesChanged(List<CatalogoSeccion> value)
    {
        // PuedeImprimir and HayProductos are computed from Secciones and have no backing field, so
        // they must be notified here.
        OnPropertyChanged(nameof(PuedeImprimir));
        OnPropertyChanged(nameof(HayProductos));
    }

    /// <summary>Total de productos en pantalla.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalTexto))]
    private int _total;

    /// <summary>Avance de la carga de miniaturas, para el rótulo del botón de imprimir ("Cargando imágenes… 53/320").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoImprimir))]
    private string _progresoImagenes = "";

    /// <summary>Mensaje breve bajo la barra de filtros (vacío o error corto).</summary>
    [ObservableProperty] private string _mensaje = "";

    /// <summary>Semáforo del mensaje: en rojo sólo cuando hay un error.</summary>
    [ObservableProperty] private bool _mensajeError;

    /// <summary>Columnas de la cuadrícula.</summary>
    [ObservableProperty] private int _columnas = 1;

    /// <summary>Mientras corre el filtro.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoFiltrar), nameof(PuedeFiltrar))]
    private bool _cargando;

    /// <summary>Mientras se cargan las miniaturas el botón de imprimir permanece deshabilitado y dice cuánto lleva.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeImprimir), nameof(TextoImprimir))]
    private bool _cargandoImagenes;

    /// <summary>Mientras se arma el catálogo se cambia a "Preparando…" y se desactiva el botón de imprimir.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeImprimir), nameof(TextoImprimir))]
    private bool _preparando;

    /// <summary>Texto del botón de filtrar, según si hay o no una carga en curso.</summary>
    public string TextoFiltrar => Cargando ? "Filtrando…" : "Filtrar";

    /// <summary>No se filtra mientras hay una carga en curso.</summary>
    public bool PuedeFiltrar => !Cargando;

    /// <summary>Sólo se puede imprimir con un listado pintado y sin trabajos en curso.</summary>
    public bool PuedeImprimir => Secciones.Count > 0 && !CargandoImagenes && !Preparando;

    /// <summary>Rótulo del botón de imprimir, según el momento.</summary>
    public string TextoImprimir => Preparando ? "Preparando…" : CargandoImagenes ? ProgresoImagenes : "Imprimir";

    /// <summary>Cuenta al pintar el listado.</summary>
    public string TotalTexto => Total.ToString("N0", Cl);

    /// <summary>Si hay al menos una sección en pantalla.</summary>
    public bool HayProductos => Secciones.Count > 0;

    public CatalogoProductosViewModel()
    {
        // Las subcategorías se leen ya al abrir la pestaña, para que los chips
        // estén listos antes de la primera consulta.
        Subcategorias = CargarSubcats(null);
    }

    /// <summary>
    /// F5 y el resto: vuelve a leer las subcategorías y respeta las marcas al
    /// repintar. No vuelve a pedir el catálogo: los productos siguen en
    /// pantalla hasta el próximo filtrado.
    /// </summary>
    public void Refrescar()
    {
        // Refreshing while a query or the PDF is running is skipped, because replacing
        // Subcategorias would change the sections being built.
        if (Cargando || Preparando) return;

        // Marks are kept by id, not by position, so they survive renames and reordering when the
        // list is read again.
        var marcadas = Subcategorias.Where(s => s.Marcado).Select(s => s.Id).ToHashSet();
        Subcategorias = CargarSubcats(marcadas);
    }

    /// <summary>
    /// Lee de la caché local las subcategorías no borradas, por nombre.
    /// </summary>
    private List<CatalogoSubcat> CargarSubcats(HashSet<long>? marcadas)
    {
        var lista = new List<CatalogoSubcat>();
        try
        {
            using var cn = Db.Open();
            foreach (var f in Db.Query(cn,
                "SELECT id, nombre FROM subcategorias WHERE borrado = 0 ORDER BY nombre COLLATE NOCASE"))
            {
                var id = Convert.ToInt64(f["id"]);
                lista.Add(new CatalogoSubcat
                {
                    Id = id,
                    Nombre = Convert.ToString(f["nombre"]) ?? "",
                    Marcado = marcadas?.Contains(id) == true,
                });
            }
        }
        catch (Exception ex)
        {
            // On failure the list comes back empty or partial, and the error shows under the
            // filter bar.
            Avisar("No se pudieron cargar las subcategorías: " + ex.Message, true);
        }
        return lista;
    }

    [RelayCommand]
    private void Todas() => MarcarTodas(true);

    [RelayCommand]
    private void Ninguna() => MarcarTodas(false);

    private void MarcarTodas(bool marcado)
    {
        foreach (var s in Subcategorias) s.Marcado = marcado;
        Render();
    }

    [RelayCommand]
    private void Limpiar()
    {
        foreach (var s in Subcategorias) s.Marcado = false;
        ConFoto = "all";
        Render();
    }

    // -----------------------------------------------------------------------
    // Los productos se traen planos y se agrupan por subcategoría: el orden es
    // alfabético dentro de cada sección y las secciones salen en el orden de
    // los chips.
    // -----------------------------------------------------------------------

    /// <summary>
    /// Aplica el filtro: cada Filtrar abandona la carga de miniaturas en curso,
    /// reconstruye la lista y vuelve a cargar las miniaturas.
    /// </summary>
    [RelayCommand]
    private async Task Filtrar()
    {
        if (Cargando) return;

        Mensaje = "";
        var ids = Subcategorias.Where(s => s.Marcado).Select(s => s.Id).ToList();
        // Captured before the await so the background query uses the filter value as it was when
        // Filtrar was pressed.
        var filtroFoto = ConFoto;

        // El listado anterior se borra ya.
        Secciones = new List<CatalogoSeccion>();
        Total = 0;

        // La carga de miniaturas anterior se abandona.
        _cargaImagenes++;
        CargandoImagenes = false;

        // Sin nada marcado no hay subcategoría que consultar.
        if (ids.Count == 0)
        {
            // With nothing marked, the old products are dropped so that a later chip change cannot
            // show stale results.
            _items = new List<CatalogoItem>();
            Render();
            return;
        }

        Cargando = true;
        try
        {
            _items = await Task.Run(() => CargarItems(ids, filtroFoto));
            Render();
        }
        catch (Exception ex)
        {
            _items = new List<CatalogoItem>();
            Render();
            Avisar("No se pudo filtrar: " + ex.Message, true);
        }
        finally
        {
            Cargando = false;
        }

        // Las miniaturas se cargan en segundo plano, sin bloquear la lista.
        await CargarImagenes();
    }

    /// <summary>
    /// Lee de la caché local los productos activos de las subcategorías dadas, con su precio
    /// vigente y si tienen imagen; el filtro de foto ('with', 'all', 'without') se aplica en la consulta.
    /// </summary>
    private static List<CatalogoItem> CargarItems(List<long> subcats, string filtroFoto)
    {
        var prms = subcats.Select((id, i) => ("$s" + i, (object?)id)).ToArray();
        var foto = filtroFoto switch { "with" => " AND tiene_foto = 1", "without" => " AND tiene_foto = 0", _ => "" };
        using var cn = Db.Open();
        var filas = Db.Query(cn, $@"
            SELECT * FROM (
                SELECT p.id, p.codigo, p.nombre, p.descripcion, p.precio_venta, p.precio_oferta,
                       p.subcategoria_id, COALESCE(s.nombre, '') AS subcat_nombre,
                       EXISTS (SELECT 1 FROM productos_imagenes i
                                WHERE i.producto_id = p.id AND i.imagen_base64 <> '' AND i.borrado = 0) AS tiene_foto
                  FROM productos p
                  LEFT JOIN subcategorias s ON s.id = p.subcategoria_id
                 WHERE p.borrado = 0 AND p.activo = 1
                   AND p.subcategoria_id IN ({string.Join(",", prms.Select(p => p.Item1))}))
             WHERE 1 = 1{foto}", prms);
        var items = new List<CatalogoItem>();
        foreach (var f in filas)
        {
            var normal = Convert.ToDouble(f["precio_venta"] ?? 0);
            var oferta = Convert.ToDouble(f["precio_oferta"] ?? 0);
            // Sólo es oferta un precio positivo y menor que el normal.
            bool hayOferta = oferta > 0 && oferta < normal;
            var html = Convert.ToString(f["descripcion"]) ?? "";
            bool conFoto = Convert.ToInt64(f["tiene_foto"] ?? 0) == 1;
            items.Add(new CatalogoItem
            {
                Id = Convert.ToInt64(f["id"]),
                Codigo = Convert.ToString(f["codigo"]) ?? "",
                Nombre = Convert.ToString(f["nombre"]) ?? "",
                DescripcionHtml = html,
                Descripcion = TextoDeHtml(html),
                SubcatNombre = Convert.ToString(f["subcat_nombre"]) ?? "",
                Subcat = Convert.ToInt64(f["subcategoria_id"]),
                PrecioNormal = normal,
                PrecioOferta = hayOferta ? oferta : null,
                PrecioVigente = hayOferta ? oferta : normal,
                TieneOferta = hayOferta,
                TieneFotoTabla = conFoto,
                HasPhoto = conFoto,
            });
        }
        return items;
    }

    /// <summary>
    /// Conserva el filtrado de productos (en <see cref="_items"/>) y pinta el
    /// listado a partir de los chips marcados y del filtro de foto.
    /// </summary>
    private void Render()
    {
        var marcadas = Subcategorias.Where(s => s.Marcado).ToList();

        // El orden de los chips es el orden de las secciones.
        var cmp = StringComparer.Create(Cl, ignoreCase: true);
        // The photo and subcategory conditions are applied again here over _items. Ticking chips
        // or changing the photo filter therefore repaints without a new query, but only within the
        // products the last Filtrar loaded.
        var planos = marcadas.Count == 0
            ? new List<CatalogoItem>()
            : _items
                .Where(it => (ConFoto != "with" || it.HasPhoto)
                           && (ConFoto != "without" || !it.HasPhoto)
                           && marcadas.Any(s => s.Id == it.Subcat))
                .OrderBy(it => it.Nombre, cmp).ToList();

        Total = planos.Count;

        var secciones = new List<CatalogoSeccion>();
        foreach (var s in marcadas)
        {
            var grupo = planos.Where(it => it.Subcat == s.Id).ToList();
            if (grupo.Count == 0) continue;

            // Nombre de la subcategoría tal como viene en el propio producto.
            var nombre = grupo.FirstOrDefault(it => it.SubcatNombre.Length > 0)?.SubcatNombre ?? s.Nombre;
            secciones.Add(new CatalogoSeccion { Id = s.Id, Nombre = nombre, Items = grupo });
        }

        Secciones = secciones;

        // El listado aparece ya; las miniaturas se cargan en segundo plano y, al
        // llegar, rellenan su hueco.
        _ = CargarImagenes();
    }

    /// <summary>
    /// Carga las miniaturas en segundo plano, de una en una, con un contador
    /// de cuántas llevan para el rótulo del botón de imprimir. Las que ya están
    /// cargadas no se vuelven a pedir, y una carga nueva aborta a la anterior
    /// en cuanto la alcanza.
    /// </summary>
    private async Task CargarImagenes()
    {
        // Sólo los productos que tienen imagen según la tabla.
        var conFoto = Secciones.SelectMany(s => s.Items)
            .Where(it => it.TieneFotoTabla).ToList();
        var pendientes = conFoto.Where(it => it.FotoBytes == null && it.Foto == null).ToList();

        // Render starts this without awaiting, so a call can arrive while a load is running. That
        // call returns, and the running load only covers the items it collected at its start.
        if (pendientes.Count == 0 || CargandoImagenes) return;

        var carga = ++_cargaImagenes;
        // The progress starts from the thumbnails already loaded. For example, 20 with a photo and
        // 5 pending starts at "15/20".
        var total = conFoto.Count;
        var hechas = total - pendientes.Count;
        ProgresoImagenes = $"Cargando imágenes… {hechas}/{total}";
        CargandoImagenes = true;

        try
        {
            await Task.Run(() =>
            {
                using var cn = Db.Open();
                foreach (var it in pendientes)
                {
                    // Each pending item checks the counter before reading. Any newer Filtrar or
                    // load increments _cargaImagenes, so this loop stops at the next product and
                    // leaves the rest for the newer load.
                    if (carga != _cargaImagenes) return;

                    var (bytes, bmp) = LeerFoto(cn, it.Id);
                    var hechasEnEste = ++hechas;
                    var progreso = $"Cargando imágenes… {hechasEnEste}/{total}";
                    Dispatcher.UIThread.Post(() =>
                    {
                        // A product without a readable photo gets an empty array instead of null.
                        // The pending filter only picks items whose FotoBytes and Foto are both
                        // null, so this product is not requested again on the next render.
                        it.FotoBytes = bytes ?? Array.Empty<byte>();
                        it.Foto = bmp;
                        // The bitmap is stored even for an abandoned load, because the item is the
                        // same object. Only the current load may overwrite the progress label.
                        if (carga == _cargaImagenes) ProgresoImagenes = progreso;
                    });
                }
            });
        }
        catch (Exception ex)
        {
            Avisar("No se pudieron cargar las imágenes: " + ex.Message, true);
        }
        finally
        {
            // Posted to the UI thread so it runs after the item updates posted above. Only the
            // current load clears the flag; otherwise an aborted load finishing late would
            // re-enable printing while a newer load is still running.
            Dispatcher.UIThread.Post(() => { if (carga == _cargaImagenes) CargandoImagenes = false; });
        }
    }

    /// <summary>
    /// La primera imagen del producto en bytes, con su miniatura ya escalada
    /// para pintarla sin reescalarla a cada repintado: tope de 480 píxeles de ancho.
    /// </summary>
    private static (byte[]? bytes, Bitmap? miniatura) LeerFoto(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId)
    {
        try
        {
            var b64 = Db.Scalar<string>(cn, @"
                SELECT imagen_base64 FROM productos_imagenes
                 WHERE producto_id = $id AND imagen_base64 <> '' AND borrado = 0
                 ORDER BY orden ASC, id ASC LIMIT 1", ("$id", productoId));
            var bytes = DecodificarBase64(b64);
            if (bytes == null) return (null, null);

            Bitmap? bmp = null;
            try
            {
                using var ms = new MemoryStream(bytes);
                // Sólo se escala (nítida) la que pasa de 480 de ancho.
                bmp = Pdf.MedirImagen(bytes).Item1 > 480
                    ? Bitmap.DecodeToWidth(ms, 480, BitmapInterpolationMode.HighQuality)
                    : new Bitmap(ms);
            }
            catch { }
            return (bytes, bmp);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Decodifica una imagen que puede venir como base64 pelado o dentro de una
    /// URL de datos ("data:image/jpeg;base64,...").
    /// </summary>
    public static byte[]? DecodificarBase64(string? texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return null;

        if (t.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var coma = t.IndexOf(',');
            if (coma < 0) return null;
            // For "data:image/png;base64,AAAA", only the text after the first comma, "AAAA", is
            // decoded.
            t = t[(coma + 1)..];
        }

        // Invalid base64 gives null rather than an exception, so a bad image counts as having no
        // photo.
        try { return Convert.FromBase64String(t); }
        catch { return null; }
    }

    /// <summary>
    /// Imprime el catálogo: completa las miniaturas que falten, genera el PDF
    /// con las secciones en pantalla y lo abre.
    /// </summary>
    [RelayCommand]
    private async Task Imprimir()
    {
        // The same check that disables the button, repeated for calls that arrive through the
        // command itself.
        if (!PuedeImprimir) return;

        // Fills in any thumbnails still missing before building the PDF. The sections are read
        // only after this, so the PDF uses the list as it stands at that point.
        await CargarImagenes();
        var secciones = Secciones;
        if (secciones.Count == 0) return;

        Preparando = true;
        Mensaje = "";
        try
        {
            // Generar runs off the UI thread over the captured list, so a Filtrar in the meantime
            // does not change what gets printed.
            var ruta = await Task.Run(() => CatalogoPdf.Generar(secciones));
            Plataforma.AbrirEnSistema(ruta);
            Avisar("PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex)
        {
            Avisar("No se pudo generar el catálogo: " + ex.Message, true);
        }
        finally
        {
            Preparando = false;
        }
    }

    private void Avisar(string texto, bool error)
    {
        Mensaje = texto;
        MensajeError = error;
    }

    /// <summary>
    /// Formato de precio: miles con punto, sin decimales, con el signo menos
    /// para los valores negativos.
    /// </summary>
    public static string PrecioCL(double n) =>
        (n < 0 ? "-$" : "$") + Math.Round(Math.Abs(n)).ToString("N0", Cl);

    /// <summary>
    /// Convierte el HTML simple en texto plano, conservando como saltos de
    /// línea los que marcan sus etiquetas.
    /// </summary>
    public static string TextoDeHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";

        var t = html.Replace("\r\n", "\n").Replace('\r', '\n');

        // Los saltos de línea del propio texto no cuentan: sólo parten línea
        // las etiquetas.
        t = Regex.Replace(t, @"\s*\n\s*", " ");
        // This must run before Etiquetas, which would otherwise remove these tags before they
        // become line breaks.
        t = Saltos.Replace(t, "\n");
        t = Etiquetas.Replace(t, "");
        // Entities are decoded after the tags are removed, so an encoded "&lt;p&gt;" stays as
        // literal text and is not treated as a tag.
        t = WebUtility.HtmlDecode(t);

        // Blank lines are dropped, so several breaking tags in a row leave a single line break.
        var lineas = t.Split('\n')
            .Select(l => Espacios.Replace(l, " ").Trim())
            .Where(l => l.Length > 0);
        return string.Join("\n", lineas);
    }

    /// <summary>Mes en español y año.</summary>
    public static string MesAnio(DateTime f)
    {
        var mes = f.ToString("MMMM", CultureInfo.GetCultureInfo("es-ES"));
        // Month names in es-ES are lowercase, so the first letter is capitalized: "marzo" becomes
        // "Marzo".
        return char.ToUpper(mes[0], Cl) + mes[1..] + " " + f.Year;
    }
}
