using Avalonia.Data;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PrivoRix.Views;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a public property from each field here, such as Pformato from
    /// _pformato, so the class must stay partial. Bindings use the generated names, so renaming a
    /// field renames its property. (Los demás campos, con sus manejadores, están en
    /// EtiquetadorViewModel.10.)
    /// </summary>
    [ObservableProperty]
    private EtqOpcion? _pformato;
    [ObservableProperty]
    private EtqOpcion? _pdecimales;
    [ObservableProperty]
    private bool _imprimirAbierto;
    [ObservableProperty]
    private string _archivoNombre = "";
    [ObservableProperty]
    private int _archivoVersion;
    [ObservableProperty]
    private bool _modelosAbierto;
}
