using Avalonia.Data;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Helpers;
using PrivoRix.Services;
using PrivoRix.Services.Impresion;
using PrivoRix.Views;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a public property from each field here, such as Pformato from
    /// _pformato, so the class must stay partial. Bindings use the generated names, so renaming a
    /// field renames its property.
    /// </summary>
    [ObservableProperty]
    private EtqOpcion _pformato;
    [ObservableProperty]
    private EtqOpcion _pdecimales;
    [ObservableProperty]
    private bool _imprimirAbierto;
    [ObservableProperty]
    private bool _modalDatos;
    [ObservableProperty]
    private int _impModo;
    [ObservableProperty]
    private int _origen;
    [ObservableProperty]
    private int _registroN;
    [ObservableProperty]
    private string _archivoNombre;
    [ObservableProperty]
    private bool _archivoConTitulos;
    [ObservableProperty]
    private int _desdeFila;
    [ObservableProperty]
    private EtqOpcion _columnaBarras;
    [ObservableProperty]
    private int _archivoVersion;
    [ObservableProperty]
    private string _impCodigo;
    [ObservableProperty]
    private string _impNombre;
    [ObservableProperty]
    private string _impPrecio;
    [ObservableProperty]
    private int _copias;
    [ObservableProperty]
    private EtqOpcion _impCategoria;
    [ObservableProperty]
    private EtqOpcion _impSubcategoria;
    [ObservableProperty]
    private string _impBuscar;
    [ObservableProperty]
    private bool _modelosAbierto;
    [ObservableProperty]
    private bool _modelosParaNueva;
    [ObservableProperty]
    private string _modeloBuscar;
    [ObservableProperty]
    private EtqModeloFila _modeloSel;
    [ObservableProperty]
    private EtqOpcion _nuevaModelo;
    /// <summary>
    /// Sheet sizes use nullable decimals, so an empty value is held as null rather than zero. Code
    /// that reads these must handle null before doing any arithmetic.
    /// </summary>
    [ObservableProperty]
    private System.Nullable<decimal> _mAncho;
    [ObservableProperty]
    private System.Nullable<decimal> _mAlto;
    /// <summary>
    /// The corner radius is a plain double, unlike the nullable decimal sizes, so it always holds a
    /// number and is never empty.
    /// </summary>
    [ObservableProperty]
    private double _mRadio;
    [ObservableProperty]
    private bool _mRedonda;
    [ObservableProperty]
    private bool _mEnHoja;
    [ObservableProperty]
    private EtqOpcion _mPapel;
    
    /// <summary>
    /// Columns and rows are nullable decimals, not ints, so whole-number and null checks fall to
    /// whoever reads them.
    /// </summary>
    [ObservableProperty]
    private System.Nullable<decimal> _mColumnas;
    [ObservableProperty]
    private System.Nullable<decimal> _mFilas;
    [ObservableProperty]
    private System.Nullable<decimal> _mMargenIzq;
    [ObservableProperty]
    private System.Nullable<decimal> _mMargenSup;
    [ObservableProperty]
    private System.Nullable<decimal> _mSepX;
    [ObservableProperty]
    private System.Nullable<decimal> _mSepY;
}
