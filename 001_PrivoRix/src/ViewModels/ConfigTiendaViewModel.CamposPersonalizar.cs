/*
 * Holds the bindable state of the store configuration screen as private fields that the
 * CommunityToolkit.Mvvm source generator turns into public properties with change notification.
 * The fields are grouped into five regions: a rotating-banner form, banner deletion, a shipping
 * modal, a theme modal and a store preview. There are no methods here; views bind to the generated
 * properties, such as BannerLink for _bannerLink.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        #region Banner rotativo

        /// <summary>
        /// The generated BannerLink setter raises PropertyChanged only when the new value differs
        /// from the old one, and every field below follows the same pattern.
        /// </summary>
        [ObservableProperty]
        private string _bannerLink = "";

        [ObservableProperty]
        private string _bannerTitulo = "";

        [ObservableProperty]
        private string _bannerTexto = "";

        [ObservableProperty]
        private int    _bannerPosicion = 0;

        /// <summary>
        /// A new instance starts with this flag true, so the banner counts as active until the flag
        /// is cleared.
        /// </summary>
        [ObservableProperty]
        private bool   _bannerActivo = true;

        [ObservableProperty]
        private string _bannerArchivo = "";

        /// <summary>
        /// This is nullable, so anything bound to it must handle the case where no bitmap has been
        /// assigned.
        /// </summary>
        [ObservableProperty]
        private Avalonia.Media.Imaging.Bitmap? _bannerVista;

        [ObservableProperty]
        private string _estadoBanner = "";

        /// <summary>
        /// The status text and this flag are separate properties, so they change and notify on
        /// their own.
        /// </summary>
        [ObservableProperty]
        private bool _estadoBannerEsError;
        #endregion

        #region Eliminación

        [ObservableProperty]
        private bool _confirmarBannerAbierto;

        [ObservableProperty]
        private BannerTienda? _bannerAEliminar;

        [ObservableProperty]
        private double _compraMinimaPagada;
        #endregion

        #region Modal envío

        [ObservableProperty]
        private bool _modalEnvioAbierto;

        [ObservableProperty]
        private long _envioId;

        [ObservableProperty]
        private string _envioClave = "";

        /// <summary>
        /// This starts as "N", while the other string fields here start empty.
        /// </summary>
        [ObservableProperty]
        private string _envioTipo = "N";

        [ObservableProperty]
        private string _envioEtiqueta = "";

        [ObservableProperty]
        private string _envioDescripcion = "";

        [ObservableProperty]
        private double _envioCosto;

        [ObservableProperty]
        private double _envioCompraMinima;

        [ObservableProperty]
        private double _envioGratisDesde;

        /// <summary>
        /// Like _bannerActivo, this starts true on a new instance.
        /// </summary>
        [ObservableProperty]
        private bool _envioActiva = true;

        [ObservableProperty]
        private bool _envioPideDireccion;

        /// <summary>
        /// This is nullable, so it can hold no product.
        /// </summary>
        [ObservableProperty]
        private ProductoDespacho? _envioProducto;

        [ObservableProperty]
        private string _estadoEnvio = "";

        [ObservableProperty]
        private bool _estadoEnvioEsError;
        #endregion

        #region Modal tema

        [ObservableProperty]
        private bool _modalTemaAbierto;

        [ObservableProperty]
        private TemaPropio? _temaEditando;

        [ObservableProperty]
        private bool _temaEsNuevo;

        [ObservableProperty]
        private string _estadoTema = "";

        [ObservableProperty]
        private bool _estadoTemaEsError;

        [ObservableProperty]
        private bool _confirmarTemaAbierto;

        #endregion

        #region Vista previa

        [ObservableProperty]
        private VistaPreviaTienda _vistaPrevia;

        [ObservableProperty]
        private bool _vistaPreviaAbierta;

        [ObservableProperty]
        private bool _vistaPreviaOscura;
        #endregion
    }
}
