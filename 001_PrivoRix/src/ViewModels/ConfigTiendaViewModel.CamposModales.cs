using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // ─────────── Pestañas ───────────

        /// <summary>Sub-pestaña activa del catálogo de la tienda.</summary>
        [ObservableProperty]
        private int pestaniaCatalogo;

        // ─────────── Modal de producto (alta · edición) ───────────

        /// <summary>True cuando hay un producto abierto (alta o edición).</summary>
        [ObservableProperty]
        private bool modalProductoAbierto;

        /// <summary>Objeto activo: null = alta nueva · no null = edición.</summary>
        [ObservableProperty]
        private ProductoWeb? productoEnEdicion;

        // ─────────── Campos del modal de producto ───────────

        [ObservableProperty]
        private string pwNombreWeb = string.Empty;

        /// <summary>
        /// Long description text for the product, edited in the same modal as PwNombreWeb; starts
        /// empty, not null, so bindings never see null.
        /// </summary>
        [ObservableProperty]
        private string pwDescripcion = string.Empty;

        [ObservableProperty]
        private bool pwDestacado;

        [ObservableProperty]
        private bool pwPublicado;

        /// <summary>
        /// Position of the product in the shop listing; an int field, so it starts at zero until a
        /// value is loaded or typed.
        /// </summary>
        [ObservableProperty]
        private int pwOrden;

        /// <summary>
        /// Tags are kept as one free-text string; splitting or validating them is left to whoever
        /// saves the product.
        /// </summary>
        [ObservableProperty]
        private string pwEtiquetas = string.Empty;

        // ─────────── Estado del producto ───────────

        /// <summary>Línea de estado/feedback del modal de producto.</summary>
        [ObservableProperty]
        private string estadoProducto = string.Empty;

        /// <summary>True cuando el estado es un mensaje de error.</summary>
        [ObservableProperty]
        private bool estadoProductoEsError;

        // ─────────── Modal de categoría (alta · edición) ───────────

        /// <summary>True cuando hay una categoría abierta.</summary>
        [ObservableProperty]
        private bool modalCategoriaAbierto;

        /// <summary>Objeto activo: null = alta nueva · no null = edición.</summary>
        [ObservableProperty]
        private CategoriaWeb? categoriaEnEdicion;

        // ─────────── Campos del modal de categoría ───────────

        /// <summary>Orden de aparición en la tienda.</summary>
        [ObservableProperty]
        private int cwOrden;

        /// <summary>Texto visible de la categoría.</summary>
        [ObservableProperty]
        private string cwDescripcion = string.Empty;

        /// <summary>Imagen de la categoría.</summary>
        [ObservableProperty]
        private string cwArchivo = string.Empty;

        /// <summary>True si se marcó "Quitar imagen".</summary>
        [ObservableProperty]
        private bool cwQuitarImagen;

        /// <summary>Vista previa de la imagen actual. Null si no hay imagen.</summary>
        [ObservableProperty]
        private Avalonia.Media.Imaging.Bitmap? cwVista;

        // ─────────── Estado de la categoría ───────────

        [ObservableProperty]
        private string estadoCategoria = string.Empty;

        /// <summary>
        /// Paired with EstadoCategoria: the view reads this flag to decide whether that message is
        /// shown as an error or as normal feedback.
        /// </summary>
        [ObservableProperty]
        private bool estadoCategoriaEsError;

        // ─────────── Modal de colección (alta · edición) ───────────

        /// <summary>True cuando hay una colección abierta.</summary>
        [ObservableProperty]
        private bool modalColeccionAbierto;

        /// <summary>Id del registro en edición.</summary>
        [ObservableProperty]
        private long colId;

        /// <summary>Nombre visible de la colección.</summary>
        [ObservableProperty]
        private string colNombre = string.Empty;

        /// <summary>
        /// Whether the collection is active; false until set, so a new collection starts inactive.
        /// </summary>
        [ObservableProperty]
        private bool colActivo;

        /// <summary>
        /// Display order of the collection; zero by default.
        /// </summary>
        [ObservableProperty]
        private int colOrden;

        /// <summary>Filtro que selecciona los productos de esta colección.</summary>
        [ObservableProperty]
        private string colBuscar = string.Empty;

        // ─────────── Estado de la colección ───────────

        [ObservableProperty]
        private string estadoColeccion = string.Empty;

        /// <summary>
        /// Paired with EstadoColeccion in the same way, marking its current message as an error.
        /// </summary>
        [ObservableProperty]
        private bool estadoColeccionEsError;

        // ─────────── Pestaña principal ───────────

        [ObservableProperty]
        private int pestania;

        // ─────────── Estado y feedback de la pestaña ───────────

        [ObservableProperty]
        private string estado = string.Empty;

        /// <summary>
        /// Paired with Estado, the general status line of the tab, marking it as an error message.
        /// </summary>
        [ObservableProperty]
        private bool estadoEsError;

        /// <summary>Origen de la sección de textos, mostrado junto al botón Guardar cambios.</summary>
        [ObservableProperty]
        private string origenTextos = string.Empty;

        // ─────────── Paleta y Fuente ───────────

        [ObservableProperty]
        private OpcionDiseno? paletaElegida;

        /// <summary>
        /// Chosen font for the shop design; null means no font has been picked yet, like
        /// PaletaElegida.
        /// </summary>
        [ObservableProperty]
        private OpcionDiseno? fuenteElegida;

        // ─────────── Modal de banner ───────────

        [ObservableProperty]
        private bool modalBannerAbierto;

        /// <summary>
        /// Id of the banner open in the modal; as a long, it is zero until a banner is loaded.
        /// </summary>
        [ObservableProperty]
        private long bannerId;
    }
}
