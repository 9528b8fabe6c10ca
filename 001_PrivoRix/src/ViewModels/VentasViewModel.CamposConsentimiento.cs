/*
 * Adds observable consent texts, acceptance flags and an error text to VentasViewModel, with
 * InscribirCommand and PuedeInscribir, which always returns true.
 */
using System.Windows;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Ventas;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase
{
    [ObservableProperty] private string? pmTextoConsentimiento;
    [ObservableProperty] private bool pmAcepta;
    [ObservableProperty] private bool pmAnalisis;
    [ObservableProperty] private string? pmTextoAnalisis;
    [ObservableProperty] private string? pmError;

    public IRelayCommand InscribirCommand { get; }
    public bool PuedeInscribir => true;
}
