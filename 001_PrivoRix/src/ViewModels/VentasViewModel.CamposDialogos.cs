/*
 * Holds the dialog and form state of the partial VentasViewModel as private fields, which the
 * CommunityToolkit source generator turns into public properties that raise change notifications.
 * Fields are grouped by prefix: Nc, Confirm, Ficha, Caja, and the Vr invoice fields. Strings start
 * empty and bools false, so every dialog starts closed and blank.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    [ObservableProperty]
    private string _ncTelefono = "";
    [ObservableProperty]
    private string _ncError = "";

    /// <summary>
    /// The Confirm group holds one open flag plus a title, body text and four separate button
    /// labels.
    /// </summary>
    [ObservableProperty]
    private bool _confirmAbierto;
    [ObservableProperty]
    private string _confirmTitulo = "";
    [ObservableProperty]
    private string _confirmTexto = "";
    [ObservableProperty]
    private string _confirmTextoSi = "";
    [ObservableProperty]
    private string _confirmTextoNo = "";
    [ObservableProperty]
    private string _confirmTextoCancelar = "";
    [ObservableProperty]
    private string _confirmTextoExtra = "";

    /// <summary>
    /// The Ficha group keeps both plain text and HTML, plus a no-description flag and a double
    /// size.
    /// </summary>
    [ObservableProperty]
    private bool _fichaAbierta;
    [ObservableProperty]
    private string _fichaTitulo = "";
    [ObservableProperty]
    private string _fichaSub = "";
    [ObservableProperty]
    private string _fichaTexto = "";
    [ObservableProperty]
    private string _fichaHtml = "";
    [ObservableProperty]
    private bool _fichaSinDescripcion;
    [ObservableProperty]
    private double _fichaTamano;

    [ObservableProperty]
    private bool _modalCajaAbierto;
    /// <summary>
    /// The amount is kept as raw text.
    /// </summary>
    [ObservableProperty]
    private string _montoInicialCaja = "";
    [ObservableProperty]
    private string _cajaMsg = "";

    /// <summary>
    /// Changing VrModoFactura also raises PropertyChanged for VrMostrarEsperaFactura and
    /// VrMostrarFolioFactura, so bindings to those derived properties refresh instead of staying
    /// stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VrMostrarEsperaFactura))]
    [NotifyPropertyChangedFor(nameof(VrMostrarFolioFactura))]
    private bool _vrModoFactura;
    [ObservableProperty]
    private string _vrFactClienteTexto = "";
    [ObservableProperty]
    private string _vrFactClienteBoton = "";
    [ObservableProperty]
    private string _vrFactOcupado = "";
    [ObservableProperty]
    private bool _vrFactClienteAbierto;
    [ObservableProperty]
    private string _vrFactManualRut = "";
    [ObservableProperty]
    private string _vrFactManualRazon = "";
    [ObservableProperty]
    private string _vrFactManualDir = "";
    [ObservableProperty]
    private string _vrFactManualError = "";
    [ObservableProperty]
    private bool _vrFactMedioAbierto;
    [ObservableProperty]
    private string _vrFactMedioTitulo = "";
    [ObservableProperty]
    private string _vrFactMedioNota = "";
    [ObservableProperty]
    private bool _vrResultadoPuedeCambiarMedio;
}
