/*
 * Holds the collections editor of the online store settings and much of the state the other parts
 * of the view model share: observable lists, editor fields, list definitions, the constructor and
 * the refresh path. The constructor takes the cached site document and calls ArmarCampos and
 * ConectarVistaPrevia before the first Refrescar. It may also start a background download that
 * refreshes again later. Refrescar fills every field from either the config dictionary or the web
 * content, with fallbacks read from the site's "defecto" object. The collection commands work on a
 * modal editor, and saving or deleting reloads Colecciones from TiendaWeb and reports through
 * Aviso.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Personalización de la tienda en línea: empresa, portada, textos, páginas, diseño,
/// banners, envíos, productos, categorías y colecciones se editan desde aquí, con vista previa.
/// </summary>
public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Carga la colección en el editor.
    /// </summary>
    [RelayCommand]
    private void EditarColeccion(ColeccionWeb? c)
    {
        // The command can arrive with no selected item, and in that case nothing in the editor
        // changes.
        if (c == null)
            return;
        // Values are copied into the editor properties, so the ColeccionWeb shown in Colecciones
        // is left untouched until GuardarColeccion builds a new one.
        ColId = c.Id;
        ColNombre = c.Nombre;
        ColActivo = c.Activo;
        ColOrden = c.Orden;
        // Clearing the search text and results keeps a previous editing session's search from
        // showing up in this one.
        ColBuscar = "";
        ColProductos.Clear();
        ColResultados.Clear();
        // Each (id, nombre) pair becomes a new ItemColeccion, so ColProductos never holds the same
        // objects as c.Productos.
        foreach (var (id, nombre) in c.Productos)
            ColProductos.Add(new ItemColeccion { ProductoId = id, Nombre = nombre });
        // The message is reset so an error left over from an earlier save does not show in the
        // newly opened modal.
        EstadoColeccion = "";
        EstadoColeccionEsError = false;
        // While this flag is true, PuedeRefrescarSolo is false and background refreshes skip the
        // view.
        ModalColeccionAbierto = true;
    }

    /// <summary>
    /// Closing only hides the modal; the editor fields keep their values until the next
    /// EditarColeccion overwrites them.
    /// </summary>
    [RelayCommand]
    private void CerrarModalColeccion() => ModalColeccionAbierto = false;

    /// <summary>Suma el producto buscado a la colección (sin repetirlo) y lo quita de la lista
    /// de resultados.</summary>
    [RelayCommand]
    private void AgregarAColeccion(ItemColeccion? p)
    {
        if (p == null)
            return;
        // Duplicates are detected by ProductoId, not by reference. For example, a result with id 7
        // is not added when an item with id 7 is already listed.
        if (ColProductos.All(x => x.ProductoId != p.ProductoId))
            ColProductos.Add(p);
        // The result is removed whether or not it was added, so a duplicate still disappears from
        // the search list.
        ColResultados.Remove(p);
    }

    [RelayCommand]
    private void QuitarDeColeccion(ItemColeccion? p)
    {
        // Removal is by reference, so only an item that is itself in ColProductos is taken out.
        if (p != null)
            ColProductos.Remove(p);
    }

    [RelayCommand]
    private void GuardarColeccion()
    {
        // Products are sent in the current order of ColProductos. A non-null return value is
        // treated as an error message.
        var error = TiendaWeb.GuardarColeccion(new ColeccionWeb
        {
            Id = ColId,
            Nombre = ColNombre,
            Activo = ColActivo,
            Orden = ColOrden,
            Productos = ColProductos.Select(p => (p.ProductoId, p.Nombre)).ToList(),
        });
        // On failure the modal stays open and the message goes to the modal's own status, not to
        // the page status.
        if (error != null)
        {
            EstadoColeccion = error;
            EstadoColeccionEsError = true;
            return;
        }
        ModalColeccionAbierto = false;
        // The list is rebuilt from what TiendaWeb.Colecciones() returns instead of being patched,
        // so it reflects the service's view after the save.
        Colecciones.Clear();
        foreach (var c in TiendaWeb.Colecciones())
            Colecciones.Add(c);
        Aviso("Colección guardada. La tienda la muestra en unos minutos.");
    }

    [RelayCommand]
    private void EliminarColeccion(ColeccionWeb? c)
    {
        if (c == null)
            return;
        // The list is reloaded even when deletion fails, so it shows whatever the service still
        // holds.
        var error = TiendaWeb.EliminarColeccion(c.Id);
        Colecciones.Clear();
        foreach (var x in TiendaWeb.Colecciones())
            Colecciones.Add(x);
        // A non-null error is shown as-is with the error flag set. On success the message names
        // the deleted collection and the flag is false.
        Aviso(error ?? $"Colección «{c.Nombre}» eliminada.", error != null);
    }

    // ——— Productos y Coleccionables ———

    public ObservableCollection<ProductoWeb> ProductosWeb { get; } = new();
    public ObservableCollection<CategoriaWeb> CategoriasWeb { get; } = new();
    public ObservableCollection<ColeccionWeb> Colecciones { get; } = new();

    [ObservableProperty] private string _buscarProductoWeb = "";
    [ObservableProperty] private bool _soloEnLinea = true;

    [ObservableProperty] private string _pwNombreWeb = "";
    [ObservableProperty] private string _pwDescripcion = "";
    [ObservableProperty] private bool _pwPublicado = true;
    [ObservableProperty] private string _pwEtiquetas = "";
    [ObservableProperty] private string _estadoProducto = "";

    [ObservableProperty] private string _cwDescripcion = "";
    [ObservableProperty] private string _cwArchivo = "";
    [ObservableProperty] private string _estadoCategoria = "";

    /// <summary>
    /// These Col fields are the collection editor state: EditarColeccion fills them and
    /// GuardarColeccion reads them.
    /// </summary>
    [ObservableProperty] private string _colNombre = "";
    [ObservableProperty] private bool _colActivo = true;
    [ObservableProperty] private string _colBuscar = "";
    [ObservableProperty] private string _estadoColeccion = "";
    /// <summary>
    /// ColProductos is the working list that gets saved. ColResultados holds search hits that
    /// AgregarAColeccion moves across.
    /// </summary>
    public ObservableCollection<ItemColeccion> ColProductos { get; } = new();
    public ObservableCollection<ItemColeccion> ColResultados { get; } = new();

    // ——— Páginas de la tienda ———
    [ObservableProperty] private string _estado = "";
    /// <summary>
    /// Refrescar sets this text according to whether the site's default values could be read.
    /// </summary>
    [ObservableProperty] private string _origenTextos = "";

    /// <summary>
    /// Tablas que esta vista mira para repintarse sola.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    { "tienda_config", "tienda_banners", "tienda_envio_config", "tienda_envio_options",
      "tienda_web_contenido", "tienda_web_media", "tienda_productos_web",
      "tienda_categorias_web", "tienda_colecciones" };

    public ObservableCollection<GrupoWeb> GruposEmpresa { get; } = new();
    public ObservableCollection<GrupoWeb> GruposPortada { get; } = new();
    public ObservableCollection<GrupoWeb> GruposPortada2 { get; } = new();
    public ObservableCollection<GrupoWeb> GruposTextos { get; } = new();
    public ObservableCollection<GrupoWeb> GruposPaginas { get; } = new();
    public ObservableCollection<GrupoWeb> GruposDiseno { get; } = new();

    /// <summary>
    /// Refrescar uses Clave to look up this list's JSON in the content and in the defaults. The
    /// icon column offers the choices in OpcionDiseno.Iconos.
    /// </summary>
    public ListaWeb ListaConfianza { get; } = new()
    {
        Clave = "inicio.confianza",
        Titulo = "Por qué comprar aquí",
        Descripcion = "Los cuatro sellos bajo la portada: ícono, título corto y una línea.",
        Columnas = new[]
        {
            new ColumnaLista("icono", "Ícono", TipoCampoWeb.Opcion, OpcionDiseno.Iconos),
            new ColumnaLista("titulo", "Título", TipoCampoWeb.Texto),
            new ColumnaLista("texto", "Texto"),
        },
    };

    /// <summary>
    /// Unlike the other three lists, this one sets PermiteAgregar to false.
    /// </summary>
    public ListaWeb ListaSecciones { get; } = new()
    {
        Clave = "inicio.secciones",
        Titulo = "Bloques de la portada",
        Descripcion = "El orden en que aparecen y si se muestran. El bloque «banner» es el de "
            + "servicio técnico; «categorias» son los mosaicos.",
        Columnas = new[]
        {
            new ColumnaLista("id", "Bloque"),
            new ColumnaLista("titulo", "Título que se ve"),
            new ColumnaLista("activo", "Se muestra", TipoCampoWeb.Bool),
        },
        PermiteAgregar = false,
    };

    public ListaWeb ListaServicio { get; } = new()
    {
        Clave = "inicio.servicio.items",
        Titulo = "Servicios que se ofrecen",
        Descripcion = "Las tarjetas del bloque «Servicio técnico y soluciones».",
        Columnas = new[]
        {
            new ColumnaLista("icono", "Ícono", TipoCampoWeb.Opcion, OpcionDiseno.Iconos),
            new ColumnaLista("titulo", "Título"),
            new ColumnaLista("texto", "Texto"),
        },
    };

    /// <summary>
    /// Answers use a Multilinea column, while questions use the default column type.
    /// </summary>
    public ListaWeb ListaAyuda { get; } = new()
    {
        Clave = "paginas.ayuda.items",
        Titulo = "Preguntas frecuentes (Centro de ayuda)",
        Columnas = new[]
        {
            new ColumnaLista("p", "Pregunta"),
            new ColumnaLista("r", "Respuesta", TipoCampoWeb.Multilinea),
        },
    };

    // ——— Diseño: temas (paleta + fuente + tipografía por rol) ———

    public ObservableCollection<OpcionDiseno> Paletas { get; } = new();
    public ObservableCollection<OpcionDiseno> Fuentes { get; } = new();

    /// <summary>
    /// Roles con los que se edita la tabla de estilos.
    /// </summary>
    public ObservableCollection<RolTipografico> Roles { get; } = new();

    private string _paletaDefecto = "nordavan";
    private string _fuenteDefecto = "arial";
    private string _tipografiaDefecto = "";

    // ——— Catálogo: banners ———

    public ObservableCollection<BannerTienda> Banners { get; } = new();

    [ObservableProperty] private string _bannerLink = "";
    [ObservableProperty] private string _bannerTitulo = "";
    [ObservableProperty] private string _bannerTexto = "";
    [ObservableProperty] private bool _bannerActivo = true;
    [ObservableProperty] private string _bannerArchivo = "";
    [ObservableProperty] private string _estadoBanner = "";

    // ——— Envíos ———

    public ObservableCollection<OpcionEnvio> OpcionesEnvio { get; } = new();
    public ObservableCollection<SucursalEnvio> SucursalesEnvio { get; } = new();

    public ObservableCollection<ProductoDespacho> ProductosDespacho { get; } = new();

    [ObservableProperty] private string _envioClave = "";
    /// <summary>
    /// The initial type "flat" is one of the three values in TiposEnvio.
    /// </summary>
    [ObservableProperty] private string _envioTipo = "flat";
    [ObservableProperty] private string _envioEtiqueta = "";
    [ObservableProperty] private string _envioDescripcion = "";
    [ObservableProperty] private bool _envioActiva = true;
    [ObservableProperty] private bool _envioPideDireccion = true;
    [ObservableProperty] private string _estadoEnvio = "";

    /// <summary>
    /// The fixed set of shipping type values offered to the shipping editor.
    /// </summary>
    public string[] TiposEnvio { get; } = { "flat", "pickup", "cod" };

    // ——— Temas propios (interruptores) ———

    public ObservableCollection<TemaPropio> TemasPropios { get; } = new();
    [ObservableProperty] private string _estadoTema = "";
    public ObservableCollection<GrupoColorTipo> GruposColor { get; } = new();

    // ——— Vista previa ———

    [ObservableProperty] private VistaPreviaTienda _vistaPrevia = new();
    /// <summary>
    /// The preview panel starts open.
    /// </summary>
    [ObservableProperty] private bool _vistaPreviaAbierta = true;
    [ObservableProperty] private string _estadoVistaPrevia = "";
    [ObservableProperty] private IReadOnlyList<string> _sugeridosPaleta = Array.Empty<string>();
    [ObservableProperty] private VistaPreviaTienda _previaTemaClaro = new();
    [ObservableProperty] private VistaPreviaTienda _previaTemaOscuro = new();
    [ObservableProperty] private IReadOnlyList<string> _sugeridosTema = Array.Empty<string>();


    /// <summary>
    /// The order of calls matters: the fields must exist before Refrescar fills them. The download
    /// is fire-and-forget, and its result is applied later through the UI dispatcher.
    /// </summary>
    public ConfigTiendaViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        _sitio = TiendaWeb.SitioEnCache();
        ArmarCampos();
        ConectarVistaPrevia();
        Refrescar();
        // Para no escribir sobre algo más viejo que lo de la tienda: si corresponde, se
        // baja el archivo y se vuelven a rellenar las casillas.
        if (DescargarAlAbrir)
            _ = ActualizarDesdeLaTienda();
    }

    /// <summary>
    /// Sale del refresco automático mientras alguna ventana modal de esta vista está abierta:
    /// el refresco reconstruye las colecciones y arruinaría lo que la persona está editando.
    /// </summary>
    public bool PuedeRefrescarSolo => !ModalBannerAbierto && !ModalEnvioAbierto
        && !ModalProductoAbierto && !ModalCategoriaAbierto && !ModalColeccionAbierto
        && !ModalTemaAbierto && !ConfirmarTemaAbierto;

    /// <summary>
    /// Sets the page-level status message. The error flag defaults to false, for success notices.
    /// </summary>
    private void Aviso(string texto, bool error = false)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    /// <summary>
    /// Replaces the site document and refreshes immediately on the caller's thread, without
    /// checking PuedeRefrescarSolo.
    /// </summary>
    public void CargarSitio(System.Text.Json.JsonDocument sitio)
    {
        _sitio = sitio;
        Refrescar();
    }

    /// <summary>
    /// A null download keeps the current _sitio. Otherwise _sitio is replaced before the posted
    /// refresh runs.
    /// </summary>
    private async Task ActualizarDesdeLaTienda()
    {
        var doc = await TiendaWeb.DescargarSitio();
        if (doc == null)
            return;
        _sitio = doc;
        // Al hilo visual: Refrescar toca las casillas y la vista previa.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // If a modal is open when the callback runs, the refresh is skipped, but _sitio
                // has already changed, so the next Refrescar uses the new document.
                if (PuedeRefrescarSolo)
                    Refrescar();
            }
            catch (Exception ex)
            {
                // Exceptions inside the posted callback are logged and not rethrown, so a failed
                // refresh does not escape the dispatcher.
                Bitacora.Escribir("ConfigTienda.ActualizarDesdeLaTienda", ex);
            }
        });
    }

    // ——— Refresco ———

    /// <summary>
    /// Vuelve a leer todo y rellena las casillas.
    /// </summary>
    public void Refrescar()
    {
        // _cargando stays true while the fields are refilled. The finally block resets it even if
        // a read throws, but in that case the exception skips ActualizarVistaPrevia.
        _cargando = true;
        try
        {
            var config = TiendaService.LeerConfig();
            var contenido = TiendaWeb.Contenido();
            // When there is no site document or no "defecto" property, this yields a default
            // JsonElement, whose ValueKind is not Object.
            var defecto = _sitio is { } doc && doc.RootElement.TryGetProperty("defecto", out var d)
                ? d
                : default;
            // Defaults are used only when "defecto" is a JSON object; any other kind counts as
            // absent.
            var hayDefecto = defecto.ValueKind == System.Text.Json.JsonValueKind.Object;
            OrigenTextos = hayDefecto
                ? "Las casillas muestran lo que hoy ve el cliente en la tienda. Cambia lo que quieras y guarda: se aplica en minutos."
                : "Todavía no se pudo leer la tienda (sin internet): las casillas vacías usan el texto que la tienda trae por omisión.";

            foreach (var campo in TodosLosCampos())
            {
                // Fields tied to a config column read only the config dictionary and have no
                // default; a missing column gives "".
                if (campo.ColumnaConfig.Length > 0)
                {
                    campo.Defecto = "";
                    campo.Valor = config.TryGetValue(campo.ColumnaConfig, out var v) ? v : "";
                    continue;
                }
                // For example, if the content lacks the key and defaults exist, Valor equals
                // Defecto. Without defaults both end up as "".
                campo.Defecto = hayDefecto ? TiendaWeb.ValorDe(defecto, campo.Clave) : "";
                campo.Valor = contenido.TryGetValue(campo.Clave, out var cv) ? cv : campo.Defecto;
            }
            foreach (var lista in TodasLasListas())
            {
                lista.Defecto = hayDefecto ? TiendaWeb.ValorDe(defecto, lista.Clave) : "";
                // Lists follow the same fallback: the content's JSON for the key, otherwise the
                // default JSON, otherwise "".
                lista.Cargar(contenido.TryGetValue(lista.Clave, out var json) ? json : lista.Defecto);
            }
            // Null is passed when no default object was found.
            CargarDiseno(contenido, hayDefecto ? defecto : null);
            CargarBanners();
            CargarEnvios();
            CargarCatalogo();
        }
        finally
        {
            _cargando = false;
        }
        // The preview is updated once, after all fields are filled and _cargando is false again.
        ActualizarVistaPrevia();
    }

    /// <summary>
    /// Groups are walked in a fixed order, so if two fields share a key, Campo returns the one from
    /// the earliest group.
    /// </summary>
    private IEnumerable<CampoWeb> TodosLosCampos() =>
        GruposEmpresa.Concat(GruposPortada).Concat(GruposPortada2).Concat(GruposTextos)
            .Concat(GruposPaginas).Concat(GruposDiseno).SelectMany(g => g.Campos);

    /// <summary>El campo con esa clave, o null.</summary>
    public CampoWeb? Campo(string clave) => TodosLosCampos().FirstOrDefault(c => c.Clave == clave);

    /// <summary>
    /// These are the four lists that Refrescar loads.
    /// </summary>
    private IEnumerable<ListaWeb> TodasLasListas()
    {
        yield return ListaConfianza;
        yield return ListaSecciones;
        yield return ListaServicio;
        yield return ListaAyuda;
    }

    // ——— Armado de los formularios ———

    private static CampoWeb T(string clave, string etiqueta, string ayuda = "", string col = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, ColumnaConfig = col };

    /// <summary>
    /// A multiline field 620 wide that can be tied to a config column.
    /// </summary>
    private static CampoWeb M(string clave, string etiqueta, string ayuda = "", string col = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, Tipo = TipoCampoWeb.Multilinea,
            ColumnaConfig = col, Ancho = 620 };

    /// <summary>
    /// Campo que acepta etiquetas HTML (texto enriquecido).
    /// </summary>
    private static CampoWeb H(string clave, string etiqueta, string ayuda = "", string col = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, Tipo = TipoCampoWeb.Html,
            ColumnaConfig = col, Ancho = 940 };

    /// <summary>
    /// A Bool field with no config column parameter, so Refrescar always fills it from the content
    /// and defaults.
    /// </summary>
    private static CampoWeb B(string clave, string etiqueta, string ayuda = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, Tipo = TipoCampoWeb.Bool };

    /// <summary>
    /// A numeric field 140 wide, also without a config column.
    /// </summary>
    private static CampoWeb N(string clave, string etiqueta, string ayuda = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, Tipo = TipoCampoWeb.Numero,
            Ancho = 140 };

    /// <summary>
    /// A choice field: opciones holds the values and etiquetas holds the matching labels, which are
    /// expected to be in the same order.
    /// </summary>
    private static CampoWeb O(string clave, string etiqueta, string[] opciones, string[] etiquetas,
        string ayuda = "", string col = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, Tipo = TipoCampoWeb.Opcion,
            Opciones = opciones, OpcionesEtiquetas = etiquetas, ColumnaConfig = col };

    /// <summary>
    /// An image field 320 wide; uso is stored as UsoImagen.
    /// </summary>
    private static CampoWeb I(string clave, string etiqueta, string uso, string ayuda = "") =>
        new() { Clave = clave, Etiqueta = etiqueta, Ayuda = ayuda, Tipo = TipoCampoWeb.Imagen,
            UsoImagen = uso, Ancho = 320 };

    private static GrupoWeb G(string titulo, string descripcion, params CampoWeb[] campos)
    {
        var g = new GrupoWeb { Titulo = titulo, Descripcion = descripcion };
        foreach (var c in campos)
            g.Campos.Add(c);
        return g;
    }
}
