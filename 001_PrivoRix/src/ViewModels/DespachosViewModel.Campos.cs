/*
 * Holds the bindable state of DespachosViewModel as fields marked [ObservableProperty]. The
 * CommunityToolkit.Mvvm source generator turns each field into a public property (_desde becomes
 * Desde, _hayBorrador becomes HayBorrador) that raises PropertyChanged when its value changes, so
 * bound controls refresh. The fields form groups: filter inputs, line and selection status, then
 * borrador, generar and listo sections, each with its own Abierto flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Nullable, so either end of the date range can hold no value.
    /// </summary>
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    /// <summary>
    /// Null here means no item is selected in the combo.
    /// </summary>
    [ObservableProperty] private ComboItemTexto? _estadoEntregaSel;
    [ObservableProperty] private ComboItemTexto? _pagoSel;
    [ObservableProperty] private bool _incluirPublico;

    [ObservableProperty] private string _mensajeLineas;
    /// <summary>
    /// Each ...EsError bool sits beside the text it qualifies, so the text and its error state are
    /// set as a pair.
    /// </summary>
    [ObservableProperty] private bool _mensajeLineasEsError;
    [ObservableProperty] private string _resumenLineas;
    [ObservableProperty] private string _resumenSeleccion;
    [ObservableProperty] private bool _haySeleccion;
    [ObservableProperty] private string _estado;
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _marcaGlobal;
    [ObservableProperty] private bool _hayPendientes;

    [ObservableProperty] private bool _hayBorrador;
    [ObservableProperty] private string _resumenBorrador;
    [ObservableProperty] private string _ciudadesBorrador;
    [ObservableProperty] private bool _hayCiudadesBorrador;
    [ObservableProperty] private string _avisoCaidasBorrador;
    [ObservableProperty] private bool _hayCaidasBorrador;
    [ObservableProperty] private string _tituloBorrador;
    [ObservableProperty] private bool _borradorAbierto;
    [ObservableProperty] private string _mensajeBorrador;

    [ObservableProperty] private bool _generarAbierto;
    [ObservableProperty] private string _generarResumen;
    [ObservableProperty] private string _generarCiudades;
    /// <summary>
    /// Nullable like Desde and Hasta, so it can hold no date.
    /// </summary>
    [ObservableProperty] private DateTime? _generarFecha;
    [ObservableProperty] private string _generarResponsable;
    [ObservableProperty] private string _generarVehiculo;
    [ObservableProperty] private string _generarObs;
    [ObservableProperty] private string _estadoGenerar;
    [ObservableProperty] private string _generarAvisoCaidas;
    [ObservableProperty] private bool _generarEsRetiro;

    [ObservableProperty] private bool _listoAbierto;
    [ObservableProperty] private string _listoTitulo;
}
