/*
 * Holds the filter fields of the points trends report: an optional date range and a client chosen
 * from a bindable list of ClienteOpcion entries.
 */
using System;
using System.Collections.ObjectModel;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

public sealed partial class ReporteTendenciasPuntosViewModel : ObservableObject
{
    /// <summary>
    /// Both dates are nullable, with null meaning no bound. The setters do not compare Desde with
    /// Hasta.
    /// </summary>
    private DateTime? _desde;
    public DateTime? Desde { get => _desde; set => SetProperty(ref _desde, value); }

    private DateTime? _hasta;
    public DateTime? Hasta { get => _hasta; set => SetProperty(ref _hasta, value); }

    /// <summary>
    /// Clientes starts empty. Cliente is stored without checking that it belongs to this
    /// collection.
    /// </summary>
    public ObservableCollection<ClienteOpcion> Clientes { get; } = new();

    private ClienteOpcion? _cliente;
    public ClienteOpcion? Cliente { get => _cliente; set => SetProperty(ref _cliente, value); }
}
