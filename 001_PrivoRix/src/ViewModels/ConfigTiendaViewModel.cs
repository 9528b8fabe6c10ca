/*
 * Backs the screen that manages the web shop catalogue: product web sheets, categories and
 * collections. Each editor copies the selected item into its own edit fields and opens a modal. On
 * save, it sends the data to TiendaWeb and closes the modal only if no error string comes back.
 * After a successful save it reloads the affected list from TiendaWeb. A failure either stays
 * inside the modal's status fields or goes to Aviso with the error flag set.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Administración de la tienda web: fichas de productos, categorías y
/// colecciones del catálogo. El mensaje avisa si salió o muestra la causa.
/// </summary>
public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;

    private bool _cargando;
    private JsonDocument? _sitio;
    private bool _conectada;

    [ObservableProperty]
    private int _pestania;

    [ObservableProperty]
    private bool _estadoEsError;

    [ObservableProperty]
    private OpcionDiseno? _paletaElegida;

    [ObservableProperty]
    private OpcionDiseno? _fuenteElegida;

    [ObservableProperty]
    private bool _modalBannerAbierto;

    [ObservableProperty]
    private long _bannerId;

    [ObservableProperty]
    private int _bannerPosicion;

    [ObservableProperty]
    private Bitmap? _bannerVista;

    [ObservableProperty]
    private bool _estadoBannerEsError;

    [ObservableProperty]
    private bool _confirmarBannerAbierto;

    [ObservableProperty]
    private BannerTienda? _bannerAEliminar;

    [ObservableProperty]
    private double _compraMinimaPagada;

    [ObservableProperty]
    private bool _modalEnvioAbierto;

    [ObservableProperty]
    private long _envioId;

    [ObservableProperty]
    private double _envioCosto;

    [ObservableProperty]
    private double _envioCompraMinima;

    [ObservableProperty]
    private double _envioGratisDesde;

    [ObservableProperty]
    private ProductoDespacho? _envioProducto;

    [ObservableProperty]
    private bool _estadoEnvioEsError;

    private JsonElement? _paletasTienda;

    [ObservableProperty]
    private bool _modalTemaAbierto;

    [ObservableProperty]
    private TemaPropio? _temaEditando;

    [ObservableProperty]
    private bool _temaEsNuevo;

    [ObservableProperty]
    private bool _estadoTemaEsError;

    [ObservableProperty]
    private bool _confirmarTemaAbierto;

    [ObservableProperty]
    private bool _vistaPreviaOscura;

    [ObservableProperty]
    private bool _estadoVistaPreviaEsError;

    [ObservableProperty]
    private bool _abriendoNavegador;

    [ObservableProperty]
    private int _pestaniaCatalogo;

    /// <summary>
    /// Refills the products, categories and collections lists from TiendaWeb. Each list is cleared
    /// first, so calling this again replaces the contents instead of appending duplicates.
    /// </summary>
    private void CargarCatalogo()
    {
        CargarProductosWeb();
        CategoriasWeb.Clear();
        foreach (var c in TiendaWeb.CategoriasWeb()) CategoriasWeb.Add(c);
        Colecciones.Clear();
        foreach (var c in TiendaWeb.Colecciones()) Colecciones.Add(c);
    }

    private void CargarProductosWeb()
    {
        ProductosWeb.Clear();
        // The product list is filtered by the search text and the two flags, so changing any of
        // them needs a call to this method to take effect.
        foreach (var p in TiendaWeb.ProductosWeb(BuscarProductoWeb, SoloEnLinea, SoloConFoto))
            ProductosWeb.Add(p);
        // ConteoProductosWeb is computed from the collection and raises no change of its own, so
        // the view is told explicitly after every refill.
        OnPropertyChanged(nameof(ConteoProductosWeb));
    }

    /// <summary>
    /// Picks singular or plural by count: 1 gives "1 producto", while 0 or 5 give "0 productos" and
    /// "5 productos".
    /// </summary>
    public string ConteoProductosWeb => ProductosWeb.Count + (ProductosWeb.Count == 1 ? " producto" : " productos");

    [RelayCommand]
    private void RecalcularMasVendidos()
    {
        // TiendaWeb returns how many products were marked, plus an error text. When the error is
        // non-null, nothing is reloaded and the count is ignored.
        var (marcados, error) = TiendaWeb.RecalcularMasVendidos();
        if (error != null)
        {
            Aviso(error, true);
            return;
        }

        CargarProductosWeb();
        // With marcados 0 the list was already current. With 1 the word stays singular, and with 3
        // it reads "en 3 productos".
        Aviso(marcados == 0
            ? "«Lo más pedido» ya estaba al día."
            : $"«Lo más pedido» actualizado en {marcados} producto{(marcados == 1 ? "" : "s")}.", false);
    }

    /// <summary>
    /// Empty while no product is being edited, so the modal title shows nothing rather than
    /// failing.
    /// </summary>
    public string TituloModalProducto => ProductoEnEdicion is { } p
        ? p.Codigo + " · " + p.Nombre
        : "";

    /// <summary>Largo de la descripción corta frente a los 160 recomendados.</summary>
    public string DescripcionLargo => (PwDescripcion?.Length ?? 0) + " / 160 recomendados";

    [RelayCommand]
    private void EditarProductoWeb(ProductoWeb p)
    {
        // Copies the product's values into the Pw edit fields. Typing in the modal changes only
        // those fields, not the listed object, until the save succeeds. It also clears any earlier
        // status text.
        if (p == null) return;
        ProductoEnEdicion = p;
        PwNombreWeb = p.NombreWeb;
        PwDescripcion = p.DescripcionCorta;
        PwDestacado = p.Destacado;
        PwPublicado = p.Publicado;
        PwOrden = p.Orden;
        PwEtiquetas = p.Etiquetas;
        EstadoProducto = "";
        EstadoProductoEsError = false;
        ModalProductoAbierto = true;
    }

    [RelayCommand]
    private void CerrarModalProducto()
    {
        ModalProductoAbierto = false;
    }

    [RelayCommand]
    private void GuardarProductoWeb()
    {
        if (ProductoEnEdicion == null) return;
        // Sends a new object that carries only the edited product's ProductoId plus the edited
        // fields. The listed item itself is not modified here.
        var err = TiendaWeb.GuardarProductoWeb(new ProductoWeb
        {
            ProductoId = ProductoEnEdicion.ProductoId,
            NombreWeb = PwNombreWeb,
            DescripcionCorta = PwDescripcion,
            Destacado = PwDestacado,
            Publicado = PwPublicado,
            Orden = PwOrden,
            Etiquetas = PwEtiquetas,
        });
        // On error the modal stays open and shows the message, so the user can correct the values
        // and retry.
        if (err != null)
        {
            EstadoProducto = err;
            EstadoProductoEsError = true;
            return;
        }
        ModalProductoAbierto = false;
        CargarProductosWeb();
        Aviso("Ficha web guardada. La tienda la muestra en unos minutos.", false);
    }

    [RelayCommand]
    private void AlternarDestacado(ProductoWeb p)
    {
        if (p == null) return;
        // Unlike the modal save, this flips the flag on the listed object itself and saves that
        // same object. The list is reloaded only when the save returns no error.
        p.Destacado = !p.Destacado;
        var err = TiendaWeb.GuardarProductoWeb(p);
        if (err != null) { Aviso(err, true); return; }
        CargarProductosWeb();
    }

    [RelayCommand]
    private void AlternarPublicado(ProductoWeb p)
    {
        if (p == null) return;
        p.Publicado = !p.Publicado;
        var err = TiendaWeb.GuardarProductoWeb(p);
        if (err != null) { Aviso(err, true); return; }
        CargarProductosWeb();
        Aviso(p.Publicado
            ? "El producto vuelve a verse en la tienda."
            : "El producto queda oculto en la tienda (sigue en línea en el maestro).", false);
    }

    public string TituloModalCategoria => CategoriaEnEdicion is { } c
        ? c.TipoTexto + " · " + c.Nombre
        : "";

    /// <summary>
    /// True only when a category is loaded and it is not a subcategory; with no category in edit it
    /// is false.
    /// </summary>
    public bool CategoriaEsPadre => CategoriaEnEdicion is { } c && !c.EsSubcategoria;

    [RelayCommand]
    private void EditarCategoriaWeb(CategoriaWeb c)
    {
        if (c == null) return;
        CategoriaEnEdicion = c;
        CwOrden = c.Orden;
        CwDescripcion = c.DescripcionWeb;
        // An empty CwArchivo means no new picture was chosen. Together with CwQuitarImagen false,
        // a save leaves the stored image as it is.
        CwArchivo = "";
        CwQuitarImagen = false;
        CwVista = c.Vista;
        EstadoCategoria = "";
        EstadoCategoriaEsError = false;
        ModalCategoriaAbierto = true;
    }

    [RelayCommand]
    private void CerrarModalCategoria()
    {
        ModalCategoriaAbierto = false;
    }

    [RelayCommand]
    private async Task ElegirImagenCategoria()
    {
        var ruta = await Plataforma.ElegirArchivo("Foto de la categoría", "jpg,jpeg,png,gif,webp");
        // A null or blank path is treated as a cancelled dialog, and the current selection is
        // kept.
        if (string.IsNullOrWhiteSpace(ruta)) return;

        CwArchivo = ruta;
        CwQuitarImagen = false;
        try
        {
            // If the file cannot be read as a bitmap, the preview is cleared. The path stays set,
            // so it is still sent on save.
            CwVista = new Bitmap(ruta);
        }
        catch
        {
            CwVista = null;
        }
        EstadoCategoria = "Foto elegida: " + Path.GetFileName(ruta) + ". Horizontal (3:2) se ve mejor en el mosaico.";
        EstadoCategoriaEsError = false;
    }

    [RelayCommand]
    private void QuitarImagenCategoria()
    {
        // Clearing the path and setting the remove flag asks the save to drop the stored image
        // instead of replacing it.
        CwArchivo = "";
        CwQuitarImagen = true;
        CwVista = null;
        EstadoCategoria = "Sin foto: la tienda muestra el ícono de la categoría.";
        EstadoCategoriaEsError = false;
    }

    [RelayCommand]
    private void GuardarCategoriaWeb()
    {
        if (CategoriaEnEdicion == null) return;
        var c = CategoriaEnEdicion;
        // The order and description are written onto the listed category before the save call, so
        // they remain on that object even if TiendaWeb returns an error.
        c.Orden = CwOrden;
        c.DescripcionWeb = CwDescripcion;
        var err = TiendaWeb.GuardarCategoriaWeb(c,
            CwArchivo.Length > 0 ? CwArchivo : null,
            CwQuitarImagen);
        if (err != null)
        {
            EstadoCategoria = err;
            EstadoCategoriaEsError = true;
            return;
        }
        ModalCategoriaAbierto = false;
        // Only the categories list is reloaded after a category save; products and collections
        // keep their current contents.
        CategoriasWeb.Clear();
        foreach (var cat in TiendaWeb.CategoriasWeb()) CategoriasWeb.Add(cat);
        Aviso("Categoría guardada. La tienda la muestra en unos minutos.", false);
    }

    /// <summary>
    /// ColId 0 marks a collection not yet stored, which is the state NuevaColeccion sets.
    /// </summary>
    public string TituloModalColeccion => ColId == 0 ? "Nueva colección" : "Colección";

    [RelayCommand]
    private void NuevaColeccion()
    {
        // Resets every collection field so nothing from a previously opened collection carries
        // over. New collections start active with order 0.
        ColId = 0;
        ColNombre = "";
        ColActivo = true;
        ColOrden = 0;
        ColBuscar = "";
        ColProductos.Clear();
        ColResultados.Clear();
        EstadoColeccion = "";
        EstadoColeccionEsError = false;
        ModalColeccionAbierto = true;
    }
}
