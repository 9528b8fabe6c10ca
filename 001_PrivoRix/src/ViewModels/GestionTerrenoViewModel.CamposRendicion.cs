/*
 * Holds the bindable form state of this view model: the hours entry, the collaborator choice, and
 * the rendición, guía and rechazo panels. Each field marked [ObservableProperty] makes the
 * CommunityToolkit source generator emit a public property named without the underscore and
 * capitalized (for example _rNeto becomes RNeto). That property raises PropertyChanged when set,
 * so Avalonia bindings follow every change. Fields start with defaults such as empty strings, "0"
 * amounts or null selections until a value is set.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ---- Hora del terreno textbox ----
    [ObservableProperty] private string _fHoras = "";
    [ObservableProperty] private string _fNota = "";
    [ObservableProperty] private string _fError = "";

    // ---- Quién colabora (contraparte del trabajador) ----
    [ObservableProperty] private ComboItem? _fQuien;
    [ObservableProperty] private bool _fPideQuien;

    // ---- Rendiciones (right) ----
    [ObservableProperty] private bool _rendAbierta;
    [ObservableProperty] private string _rendTitulo = "";
    [ObservableProperty] private ComboItem? _rTrabajador;
    [ObservableProperty] private ComboItem? _rObra;
    /// <summary>
    /// A null date means no date has been chosen yet.
    /// </summary>
    [ObservableProperty] private DateTime? _rFecha;
    [ObservableProperty] private string _rTipo = "Efectivo";
    [ObservableProperty] private string _rDocumento = "S/I";
    [ObservableProperty] private string _rProveedor = "";
    [ObservableProperty] private string _rRut = "";
    [ObservableProperty] private string _rFolio = "";
    /// <summary>
    /// The amounts are strings that start at "0" and hold the text as typed, so any numeric use
    /// needs a conversion first.
    /// </summary>
    [ObservableProperty] private string _rNeto = "0";
    [ObservableProperty] private string _rIva = "0";
    [ObservableProperty] private string _rTotal = "0";
    [ObservableProperty] private string _rNota = "";
    [ObservableProperty] private string _rError = "";
    [ObservableProperty] private string _rLectura = "";
    [ObservableProperty] private bool _rLeyendo;

    /// <summary>
    /// Setting or clearing the bitmap also raises PropertyChanged for RHayFoto, so bindings on it
    /// update together with the photo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RHayFoto))]
    private Bitmap? _rFotoImg;

    // ---- Guía (right) ----
    [ObservableProperty] private bool _guiaAbierta;
    [ObservableProperty] private DateTime? _gFecha;
    [ObservableProperty] private string _gMotivo = "Varilla FS 3/8";
    [ObservableProperty] private ComboItem? _gObra;
    [ObservableProperty] private string _gDestinatario = "";
    [ObservableProperty] private string _gRut = "";
    [ObservableProperty] private string _gDireccion = "";
    [ObservableProperty] private ComboItem? _gTransportista;
    [ObservableProperty] private ComboItem? _gVehiculo;

    // ---- Rechazo ----
    [ObservableProperty] private bool _rechazoAbierto;
    [ObservableProperty] private string _rechazoMotivo = "";
    [ObservableProperty] private string _rechazoError = "";
    [ObservableProperty] private bool _rEditable;
}
