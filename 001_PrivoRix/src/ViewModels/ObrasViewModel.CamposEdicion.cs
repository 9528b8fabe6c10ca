/*
 * Holds the view model's bindable state. For each [ObservableProperty] field, the CommunityToolkit
 * source generator emits a public property, such as EdAvTitulo from _edAvTitulo, whose setter
 * raises PropertyChanged only when the value changes. The fields form groups by prefix (EdAv,
 * EdGa, EdNo), each with its own Abierto flag and Error text, followed by filter and status
 * fields.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    [ObservableProperty] private string _confirmarTexto;
    [ObservableProperty] private bool _edAvAbierto;
    [ObservableProperty] private string _edAvTitulo;
    /// <summary>
    /// Nullable, so a binding can leave the date empty rather than forcing a default DateTime.
    /// </summary>
    [ObservableProperty] private DateTime? _edAvFecha;
    /// <summary>
    /// The amount is kept as raw text, so input that is not a number can still be held and shown.
    /// </summary>
    [ObservableProperty] private string _edAvCantidadTxt;
    [ObservableProperty] private string _edAvObs;
    [ObservableProperty] private string _edAvError;
    [ObservableProperty] private double _edAvMax;
    [ObservableProperty] private double _edAvPaso;
    [ObservableProperty] private double _edAvValor;
    [ObservableProperty] private IBrush _edAvColor;
    [ObservableProperty] private string _edAvQueda;
    [ObservableProperty] private double _edAvPiso;
    [ObservableProperty] private bool _edGaAbierto;
    [ObservableProperty] private bool _edGaEsEnvio;
    [ObservableProperty] private string _edGaTipo;
    [ObservableProperty] private string _edGaDescripcion;
    [ObservableProperty] private string _edGaProveedor;
    [ObservableProperty] private string _edGaDocumento;
    [ObservableProperty] private string _edGaMontoTxt;
    [ObservableProperty] private DateTime? _edGaFecha;
    /// <summary>
    /// Nullable, so no ComboItem need be selected.
    /// </summary>
    [ObservableProperty] private ComboItem? _edGaPartida;
    [ObservableProperty] private string _edGaError;
    [ObservableProperty] private bool _edNoAbierto;
    [ObservableProperty] private DateTime? _edNoFecha;
    [ObservableProperty] private string _edNoTexto;
    [ObservableProperty] private string _edNoTipo;
    [ObservableProperty] private ImportanciaItem _edNoImportancia;
    [ObservableProperty] private string _edNoError;
    [ObservableProperty] private string _estadoFiltro;
    [ObservableProperty] private string _buscar;
    [ObservableProperty] private string _mensaje;
    [ObservableProperty] private string _totales;
    [ObservableProperty] private string _estado;
    [ObservableProperty] private bool _estadoEsError;
}
