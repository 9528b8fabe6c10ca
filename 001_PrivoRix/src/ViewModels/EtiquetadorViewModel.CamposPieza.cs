/*
 * Holds part of the Etiquetador view model's state as private fields marked [ObservableProperty],
 * from which the CommunityToolkit.Mvvm source generator builds public properties that raise change
 * notifications for Avalonia bindings.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.ViewModels;

/// <summary>
/// ViewModel del Etiquetador.
/// </summary>
public partial class EtiquetadorViewModel : ViewModelBase
{
    // ===== Zoom =====

    [ObservableProperty] private double _zoom = 1.0;

    // ===== Selección y panel Texto =====

    [ObservableProperty] private Pieza? _piezaSel;

    [ObservableProperty] private bool _editaDegradado;

    /// <summary>
    /// The default range runs from -10 to 110, reaching 10 units past each end of 0 to 100.
    /// </summary>
    [ObservableProperty] private double _gradInicioPct = -10;

    [ObservableProperty] private double _gradFinPct = 110;

    /// <summary>
    /// Text fields start as empty strings, not null, so bound text never begins as null.
    /// </summary>
    [ObservableProperty] private string _ptinta = "";
    [ObservableProperty] private string _prelleno = "";
    [ObservableProperty] private string _prelleno2 = "";
    [ObservableProperty] private EtqOpcion? _pdireccion;
    /// <summary>
    /// Nullable numbers let a field hold no value at all rather than forcing zero.
    /// </summary>
    [ObservableProperty] private decimal? _pradio;
    [ObservableProperty] private bool _colorAbierto;
    [ObservableProperty] private int _colorModelo;
    [ObservableProperty] private string _cHex = "#000000";
    /// <summary>
    /// The attribute applies to each variable in this declaration, so seven nullable decimal
    /// properties are generated.
    /// </summary>
    [ObservableProperty] private decimal? _cR, _cG, _cB, _cC, _cM, _cY, _cK;
    [ObservableProperty] private EtqOpcion? _contenidoTextoSel;
    [ObservableProperty] private EtqOpcion? _contenidoCodigoSel;
    [ObservableProperty] private string _pantes = "";
    [ObservableProperty] private string _pdespues = "";
    [ObservableProperty] private decimal? _px, _py;
    [ObservableProperty] private decimal? _pw, _ph, _ppt;
    [ObservableProperty] private decimal? _pgrosor, _pangulo;
    [ObservableProperty] private bool _girando;
    [ObservableProperty] private string _ptexto = "";
    [ObservableProperty] private bool _pconNumero;
    [ObservableProperty] private EtqOpcion? _psimbologia;
    [ObservableProperty] private EtqOpcion? _pfuente;
}
