using System.Collections.ObjectModel;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaThickness = Avalonia.Thickness;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;
                          
/// <summary>
/// Una columna del tablero (una etapa con su barra de color), cada una con sus tarjetas.
/// </summary>
public partial class ColumnaPlantaRow : ObservableObject
{
    /// <summary>
    /// Setting these at init is enough; after that only the observable fields below notify the
    /// view.
    /// </summary>
    public long EtapaId { get; init; }
    public string Nombre { get; init; } = "";
    public string Color { get; init; } = "#2E86C1";

    /// <summary>El dibujo del encabezado: el de la etapa (clave x:Key), o el engranaje genérico.</summary>
    public Avalonia.Media.StreamGeometry? Icono => IconoEtapaGeo.De(IconoClave);

    /// <summary>Círculo de fondo: el color de la etapa casi transparente.</summary>
    public Avalonia.Media.IBrush IconoFondo => IconoEtapaGeo.Pincel(Color, 0.18);
    /// <summary>
    /// Default key for the generic gear; if the key is not in the resources, Icono is null and no
    /// icon is drawn.
    /// </summary>
    public string IconoClave { get; init; } = "EtapaEngranaje";
    /// <summary>
    /// Unlike IconoEtapaGeo.Pincel there is no fallback here: Parse throws if Color is not a valid
    /// color.
    /// </summary>
    public Avalonia.Media.IBrush Barra => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
        AvaloniaColor.Parse(Color));

    /// <summary>Fondo tintado muy suave (el mismo color al 10%).</summary>
    public Avalonia.Media.IBrush Fondo => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
        AvaloniaColor.Parse(Color), 0.10);

    /// <summary>Las tarjetas que esta columna muestra; se repueblan en cada refresco.</summary>
    public ObservableCollection<TarjetaPlantaRow> Tarjetas { get; } = [];

    /// <summary>Recibe la tarjeta que el usuario suelta encima suyo.</summary>
    [ObservableProperty] private bool _resaltada;

    /// <summary>En la vista angosta las columnas van de a pila: ancho que llena.</summary>
    [ObservableProperty] private double _ancho = 262;
    /// <summary>
    /// The card is 24 narrower than the column so the 10-unit padding fits on each side.
    /// </summary>
    [ObservableProperty] private double _anchoTarjeta = 238;

    /// <summary>
    /// Has no dependent properties, so it only reaches bindings that read Angosta itself.
    /// </summary>
    [ObservableProperty] private bool _angosta;

    /// <summary>Modo TIRA: se achica hasta no ocupar más que su barrita de color.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MostrarSuelta), nameof(Relleno))] private bool _tira;

    /// <summary>
    /// Conteo and Vacia are computed and not notified when Tarjetas changes; the view has to
    /// re-read them after each refresh.
    /// </summary>
    public string Conteo => Tarjetas.Count.ToString();
    public bool Vacia => Tarjetas.Count == 0;

    /// <summary>La columna sin tarjetas: el hueco punteado («Suelta la tarjeta aquí»).</summary>
    public bool MostrarSuelta => Vacia && !Tira;

    /// <summary>Lo de adentro de la columna: parejo por todos lados; en TIRA apenas da lugar a su barrita.</summary>
    public AvaloniaThickness Relleno => Tira ? new AvaloniaThickness(4, 10) : new AvaloniaThickness(10);
}
