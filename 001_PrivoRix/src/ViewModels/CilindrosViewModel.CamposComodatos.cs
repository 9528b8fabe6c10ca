/*
 * Holds the bindable state for the cylinders view model's comodatos, guarantees, per-client rules,
 * clients, gases, printing and new-client entry. Each field marked ObservableProperty gets a
 * generated public property that raises change notification when set, so views bound to it refresh
 * without handwritten setters.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class CilindrosViewModel : ViewModelBase
{
    // ---- Comodatos ----------------------------------------------
    [ObservableProperty] string _confirmarTraspasoTexto;
    // Garantias
    [ObservableProperty]
    CilGarantiaFila? _garantiaSel;
    [ObservableProperty]
    string _garMedio;
    [ObservableProperty]
    string _garMotivo;
    [ObservableProperty]
    string _kpiGarantias;

    // Reglas por cliente
    [ObservableProperty]
    string _gPlazo, _gGracia, _gAtraso;
    /// <summary>
    /// Mode fields hold a ComboItemTexto selection and stay null until one is picked, while the
    /// other rule values are kept as plain strings.
    /// </summary>
    [ObservableProperty] ComboItemTexto? _gModo;
    [ObservableProperty]
    string _gDia;
    [ObservableProperty]
    string _gNotas;

    [ObservableProperty]
    ComboItem? _reglaCliente;

    // ---- Clientes -----------------------------------------------
    [ObservableProperty]
    string _cPlazo, _cGracia, _cAtraso;
    [ObservableProperty]
    ComboItemTexto? _cModo;
    [ObservableProperty]
    string _cDia;
    [ObservableProperty]
    string _cCredito;
    [ObservableProperty]
    string _cNotas;

    // Gases CRUD
    [ObservableProperty]
    string _gasNombre, _gasCodigo, _gasValor;
    [ObservableProperty]
    bool _reglaClienteNueva;

    [ObservableProperty]
    bool _imprimirAbierto;
    [ObservableProperty]
    string _imprimirTitulo;
    [ObservableProperty]
    string _imprimirTexto;

    [ObservableProperty]
    bool _clienteAbierto;
    /// <summary>
    /// The generator emits one property per name on this line; for example, _ncRut becomes NcRut.
    /// </summary>
    [ObservableProperty]
    string _ncRut, _ncNombre, _ncGiro, _ncDireccion, _ncComuna, _ncTelefono, _ncEmail, _ncContacto, _ncError;
}
