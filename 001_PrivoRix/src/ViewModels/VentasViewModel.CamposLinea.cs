/*
 * Declares the observable state this part of VentasViewModel binds to the view: the Sii invoice
 * status, Sii mode, price lists, the open cart-line editor, a bulk discount field and partner
 * points. Each [ObservableProperty] field gets a generated public property, named without the
 * underscore and capitalised. Its setter raises PropertyChanged only when the value really
 * changes. [NotifyPropertyChangedFor] then re-raises the named derived properties, so bindings
 * re-read them.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Models;
using PrivoRix.Services;


namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// This flag and the issued flag below notify the same five derived properties, so a change to
    /// either one re-evaluates all five.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada))]
    [NotifyPropertyChangedFor(nameof(MostrarEstadoFacturaSii))]
    [NotifyPropertyChangedFor(nameof(PuedePrepararFacturaSii))]
    [NotifyPropertyChangedFor(nameof(PuedeComprobarFacturaSii))]
    [NotifyPropertyChangedFor(nameof(MediosSiiHabilitados))]
    private bool _facturaSiiPendiente;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada))]
    [NotifyPropertyChangedFor(nameof(MostrarEstadoFacturaSii))]
    [NotifyPropertyChangedFor(nameof(PuedePrepararFacturaSii))]
    [NotifyPropertyChangedFor(nameof(PuedeComprobarFacturaSii))]
    [NotifyPropertyChangedFor(nameof(MediosSiiHabilitados))]
    private bool _facturaSiiEmitida;

    /// <summary>
    /// A change to the id only refreshes the status display and the check permission, not the other
    /// Sii flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarEstadoFacturaSii))]
    [NotifyPropertyChangedFor(nameof(PuedeComprobarFacturaSii))]
    private string _emisionSiiId;

    [ObservableProperty] private string _estadoFacturaSii;
    [ObservableProperty] private FacturaSiiAsistenteViewModel? _asistenteFactura;
    [ObservableProperty] private bool _estadoFacturaSiiEsError;

    /// <summary>
    /// Toggling the mode refreshes the placeholders, the add and import permissions, and the Sii
    /// editing lock together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeAgregarProducto))]
    [NotifyPropertyChangedFor(nameof(PuedeImportarSii))]
    [NotifyPropertyChangedFor(nameof(PlaceholderBuscador))]
    [NotifyPropertyChangedFor(nameof(PlaceholderSuper))]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada))]
    [NotifyPropertyChangedFor(nameof(PuedePrepararFacturaSii))]
    private bool _modoSii;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChipSiiTexto))]
    private string _siiArchivo;
    [ObservableProperty] private string _ncDireccion;
    [ObservableProperty] private string _ncGiro;

    /// <summary>
    /// A List&lt;T&gt; raises no collection events, so bindings see new price lists only when a
    /// whole new list is assigned, not when the current one is edited in place.
    /// </summary>
    [ObservableProperty] private List<ListaPrecioItem> _listasPrecio;
    [ObservableProperty] private ListaPrecioItem? _listaPrecioSel;

    [ObservableProperty] private bool _lineaAbierta;
    /// <summary>
    /// Selecting another cart line re-raises the three per-field editability flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineaCantidadEditable))]
    [NotifyPropertyChangedFor(nameof(LineaPrecioEditable))]
    [NotifyPropertyChangedFor(nameof(LineaDsctoEditable))]
    private ItemCarro? _lineaSel;
    [ObservableProperty] private string _lineaCantidadTxt;
    [ObservableProperty] private string _lineaPrecioTxt;
    [ObservableProperty] private string _lineaDsctoTxt;
    [ObservableProperty] private string _lineaAviso;

    [ObservableProperty] private string _descuentoTodasTxt;

    /// <summary>
    /// PuntosSinNada is notified both here and by PuntosOferta, so its value depends on both
    /// fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuntosConSocio))]
    [NotifyPropertyChangedFor(nameof(PuntosSinSocio))]
    [NotifyPropertyChangedFor(nameof(PuntosSinNada))]
    private SocioPuntos? _puntosSocio;
    [ObservableProperty] private bool _puntosEnCaja;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuntosSinNada))]
    [NotifyPropertyChangedFor(nameof(PuntosOfertaTitulo))]
    [NotifyPropertyChangedFor(nameof(PuntosOfertaGuion))]
    private bool _puntosOferta;
    [ObservableProperty] private bool _puntosModalAbierto;

    [ObservableProperty] private string _pmRut;
}
