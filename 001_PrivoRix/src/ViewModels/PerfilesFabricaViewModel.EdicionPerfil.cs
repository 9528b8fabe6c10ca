using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// ViewModel del modal de edicion de un perfil de fabrica.
/// Lleva el nombre, el camino (secuencia de etapas), los colores y los productos del perfil.
/// </summary>
public partial class PerfilesFabricaViewModel : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private bool _activo;

    /// <summary>
    /// Only this class can set it; nothing in the constructor sets it, so it starts false.
    /// </summary>
    public bool Existe { get; private set; }

    /// <summary>Etapas del camino seleccionadas para este perfil (orden = orden de filas).</summary>
    public ObservableCollection<EtapaCaminoEdicion> Camino { get; } = new();

    /// <summary>
    /// Computed from Camino on every read, with no notification of its own. A view sees a new value
    /// only when a PropertyChanged for CaminoVacio is raised.
    /// </summary>
    public bool CaminoVacio => Camino.Count == 0;

    /// <summary>Todas las etapas que se pueden agregar al camino.</summary>
    [ObservableProperty] private List<FabricaService.Etapa> _etapasDisponibles = new();

    /// <summary>Combobox "agregar" — ninguno seleccionado por default.</summary>
    [ObservableProperty] private FabricaService.Etapa? _etapaParaAgregar;

    /// <summary>Productos donde se puede aplicar este perfil.</summary>
    [ObservableProperty] private List<ComboItem> _productosElegibles = new();

    /// <summary>En el combobox "Aplicar en".</summary>
    [ObservableProperty] private ComboItem? _productoParaAgregar;

    /// <summary>Productos a los que se aplica este perfil.</summary>
    public ObservableCollection<ProductoFabPerfilRow> Productos { get; } = new();

    [ObservableProperty] private string? _error;
    /// <summary>
    /// Starts at "Sin cambios". EstadoEsError tells the view whether to show Estado as an error.
    /// </summary>
    [ObservableProperty] private string _estado = "Sin cambios";
    [ObservableProperty] private bool _estadoEsError;

    // ---- Colores del perfil ----
    public IReadOnlyList<string> Colores { get; } = new ObservableCollection<string>();
    [ObservableProperty] private bool _modalAbierto;
    /// <summary>
    /// Index of the active tab in the modal. It defaults to 0, the first tab.
    /// </summary>
    [ObservableProperty] private int _pestania;
    public string Titulo { get; private set; } = "";

    // Muestra de color de la cabecera.
    public IBrush Muestra { get; } = new SolidColorBrush(Color.FromRgb(0xe0, 0xe0, 0xe0));

    public IRelayCommand CerrarCommand { get; }
    public IRelayCommand AgregarEtapaCommand { get; }
    public IRelayCommand AgregarTodasCommand { get; }
    public IRelayCommand AgregarProductoCommand { get; }
    public IRelayCommand EliminarCommand { get; }
    public IRelayCommand GuardarCommand { get; }

    public PerfilesFabricaViewModel()
    {
        // Closing only hides the modal. Edited fields and collections keep their values until
        // something reloads them.
        CerrarCommand = new RelayCommand(() => ModalAbierto = false);
        AgregarEtapaCommand = new RelayCommand(AgregarEtapa);
        AgregarTodasCommand = new RelayCommand(AgregarTodas);
        AgregarProductoCommand = new RelayCommand(AgregarProducto);
        EliminarCommand = new RelayCommand(Eliminar);
        GuardarCommand = new RelayCommand(Guardar);
    }
}

/// <summary>Etapa del camino tal como se muestra en el editor del perfil.</summary>
public class EtapaCaminoEdicion
{
    /// <summary>
    /// The row's properties are init-only, so a shown stage is changed by replacing its row in
    /// Camino, not by editing it.
    /// </summary>
    public string Nombre { get; init; } = "";
    /// <summary>
    /// The brushes and icon may be null; the view has to handle a stage without styling.
    /// </summary>
    public IBrush? Fondo { get; init; }
    public IBrush? Pincel { get; init; }
    public StreamGeometry? Icono { get; init; }
}

/// <summary>Producto al que se aplica el perfil.</summary>
public class ProductoFabPerfilRow
{
    /// <summary>
    /// Init-only, like the stage rows: replace the row to rename a product.
    /// </summary>
    public string Nombre { get; init; } = "";
}

/// <summary>Paso de un camino de fabricacion.</summary>
public class PasoCaminoRow
{
    /// <summary>
    /// Unlike the editing rows, the name here is settable after construction.
    /// </summary>
    public string Nombre { get; set; } = "";
}
