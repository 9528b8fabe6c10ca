/*
 * Declares the bindable state for this view model's panel as private fields. The CommunityToolkit
 * source generator turns each field into a public property that raises a change notification when
 * set, so views bound to these properties update on each change. The part holds no logic.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Setting PanelAbierto also raises a change notification for ModalDetalleAbierto, so bindings
    /// on that property re-read it whenever this flag flips.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ModalDetalleAbierto))] private bool _panelAbierto;
    /// <summary>
    /// Text fields start as empty strings rather than null, so bindings and string checks see ""
    /// before any value is assigned.
    /// </summary>
    [ObservableProperty] private string _numDoc = "";
    [ObservableProperty] private bool _confirmandoAnulacion;
    /// <summary>
    /// Nullable selection: null means no item is currently chosen.
    /// </summary>
    [ObservableProperty] private ComboItem? _medioPagoSel;
    [ObservableProperty] private bool _editandoVenta;
    [ObservableProperty] private string _editRazonSocial = "";
    [ObservableProperty] private string _editRutCliente = "";
    [ObservableProperty] private ClienteItem? _editClienteSel;
    [ObservableProperty] private ComboItem? _editMedioSel;
    [ObservableProperty] private bool _puedeEditarMedio;
    [ObservableProperty] private string _tituloConsulta = "";
    [ObservableProperty] private string _extrasConsulta = "";
    [ObservableProperty] private bool _documentoAnulado;
    [ObservableProperty] private string _factRut = "";
    [ObservableProperty] private string _factRazon = "";
    [ObservableProperty] private string _factDireccion = "";
    [ObservableProperty] private string _ncAtencion = "";
    [ObservableProperty] private string _ncDetalle = "";
    [ObservableProperty] private string _totalVentaTxt = "";
    [ObservableProperty] private string _medioElegido = "";
    [ObservableProperty] private bool _mpPagoHabilitado;
    [ObservableProperty] private bool _mpAbonosHabilitado;
    [ObservableProperty] private bool _mpDebeHabilitado;
    [ObservableProperty] private bool _camposEditables;
    [ObservableProperty] private bool _puedeGuardarConsulta;
    /// <summary>
    /// Changing VerFacturaPdf also notifies TextoAdjuntarFactura, so any text bound to it refreshes
    /// with this flag.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TextoAdjuntarFactura))] private bool _verFacturaPdf;
    [ObservableProperty] private bool _puedeAdjuntarFactura;
    [ObservableProperty] private string _nombreFactura = "";
    [ObservableProperty] private bool _verAFactura;
    [ObservableProperty] private string _massEstado = "";
    [ObservableProperty] private string _massForma = "";
    [ObservableProperty] private bool _massFormaHabilitada;
    [ObservableProperty] private bool _motivoAbierto;
    [ObservableProperty] private string _motivoTitulo = "";
    [ObservableProperty] private string _motivoBanner = "";
}
