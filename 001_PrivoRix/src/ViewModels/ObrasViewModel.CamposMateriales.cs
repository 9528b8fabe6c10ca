/*
 * Declares state for one part of ObrasViewModel as private backing fields, each marked
 * [ObservableProperty] so the CommunityToolkit source generator emits a public property (for
 * example _devFecha becomes DevFecha) whose setter raises PropertyChanged only when the value
 * changes. The class is partial, so other parts of ObrasViewModel read and write these generated
 * properties; this part holds no logic or ordering rules of its own.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    [ObservableProperty]
    private string _gContacto;

    [ObservableProperty]
    private string _gContactoFono;

    [ObservableProperty]
    private string _gContactoEmail;

    [ObservableProperty]
    private bool _clienteAbierto;

    [ObservableProperty]
    private string _cBuscar;

    [ObservableProperty]
    private string _cAviso;

    [ObservableProperty]
    private string _matResumen;

    [ObservableProperty]
    private bool _matDirectoAbierto;

    [ObservableProperty]
    private bool _matHistAbierto;

    [ObservableProperty]
    private string _matHistTitulo;

    [ObservableProperty]
    private string _matHistResumen;

    [ObservableProperty]
    private bool _devAbierto;

    [ObservableProperty]
    private string _devTitulo;

    [ObservableProperty]
    private string _devCantidadTxt;

    [ObservableProperty]
    private string _devDestino;

    [ObservableProperty]
    private string _devQuien;

    /// <summary>
    /// Nullable, so the generated DevFecha starts as null until a value is assigned; the string
    /// fields also start null and the bool flags start false.
    /// </summary>
    [ObservableProperty]
    private DateTime? _devFecha;

    [ObservableProperty]
    private string _devHora;

    [ObservableProperty]
    private string _devMotivo;

    [ObservableProperty]
    private string _devError;

    [ObservableProperty]
    private string _devAyuda;

    [ObservableProperty]
    private string _rContrato;

    [ObservableProperty]
    private string _rContratoDetalle;

    [ObservableProperty]
    private string _rAvance;

    [ObservableProperty]
    private string _rAvanzado;

    [ObservableProperty]
    private string _rCobrado;

    [ObservableProperty]
    private string _rCobradoDetalle;

    [ObservableProperty]
    private string _rGastado;

    [ObservableProperty]
    private string _rMargen;

    /// <summary>
    /// Holds a brush rather than text, so a view can bind a foreground color to RMargenFg directly;
    /// it starts null until set.
    /// </summary>
    [ObservableProperty]
    private IBrush _rMargenFg;

    [ObservableProperty]
    private string _rPlazo;

    /// <summary>
    /// Numeric values beside the text fields, starting at 0.
    /// </summary>
    [ObservableProperty]
    private double _rAvanceValor;

    [ObservableProperty]
    private double _rPlazoValor;

    [ObservableProperty]
    private string _rAlerta;

    [ObservableProperty]
    private string _kPartidas;
}
