/*
 * Holds one part of this view model's state as observable fields: text entries, flags, dates,
 * selected combo items, numeric values and a brush. The CommunityToolkit source generator gives
 * each field a public property that raises PropertyChanged, so Avalonia bindings refresh when a
 * value is assigned through it.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// The generated property name drops the underscore and capitalises the first letter, so
    /// _dCodigo becomes DCodigo. Assign through the property, because writing the field directly
    /// raises no change notification.
    /// </summary>
    [ObservableProperty]
    private bool _seMideEnTerreno;

    [ObservableProperty]
    private bool _datosAbierto;

    [ObservableProperty]
    private string _datosTitulo;

    [ObservableProperty]
    private string _dCodigo;

    [ObservableProperty]
    private string _dNombre;

    [ObservableProperty]
    private ComboItem _dCliente;

    [ObservableProperty]
    private string _dDireccion;

    /// <summary>
    /// Nullable, so the date can stay empty.
    /// </summary>
    [ObservableProperty]
    private DateTime? _dInicio;

    [ObservableProperty]
    private DateTime? _dTermino;

    /// <summary>
    /// Kept as strings, exactly as typed, not as numbers.
    /// </summary>
    [ObservableProperty]
    private string _dGgTxt;

    [ObservableProperty]
    private string _dUtilTxt;

    [ObservableProperty]
    private string _dRetencionTxt;

    [ObservableProperty]
    private string _dAnticipoTxt;

    [ObservableProperty]
    private string _dObservaciones;

    [ObservableProperty]
    private string _datosError;

    [ObservableProperty]
    private bool _fichaAbierta;

    [ObservableProperty]
    private PrivoRix.Services.ObrasService.Obra _obra;

    [ObservableProperty]
    private int _pestania;

    [ObservableProperty]
    private string _fichaEstado;

    [ObservableProperty]
    private bool _fichaEstadoEsError;

    [ObservableProperty]
    private string _estadoObra;

    [ObservableProperty]
    private ComboItem _avPartida;

    [ObservableProperty]
    private DateTime? _avFecha;

    [ObservableProperty]
    private string _avCantidadTxt;

    [ObservableProperty]
    private string _avObservaciones;

    [ObservableProperty]
    private string _avAyuda;

    [ObservableProperty]
    private double _avMax;

    [ObservableProperty]
    private double _avPaso;

    [ObservableProperty]
    private double _avValor;

    [ObservableProperty]
    private double _avAcumulado;

    /// <summary>
    /// An Avalonia IBrush, so it can bind straight to a control's brush property.
    /// </summary>
    [ObservableProperty]
    private IBrush _avColor;

    [ObservableProperty]
    private string _avQueda;

    [ObservableProperty]
    private string _avPorcentaje;

    [ObservableProperty]
    private string _avBoton;

    [ObservableProperty]
    private bool _avHayCambio;

    [ObservableProperty]
    private string _avUnidad;
}
