using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista dedicada "Recordatorios". Panel con un item por recordatorio en una zona con scroll y una
/// barra inferior con "+ Añadir" y "Aceptar".
/// </summary>
public partial class RecordatoriosView : UserControl
{
    /// <summary>
    /// Throws if DataContext is unset or is not a VisorViewModel.
    /// </summary>
    private VisorViewModel Vm => (VisorViewModel)DataContext!;

    void OnNuevo(object? sender, RoutedEventArgs e) => Vm.AnadirRecordatorioCommand.Execute(null);

    void OnAceptarGrande(object? sender, RoutedEventArgs e)
    {
        // Input warnings must be resolved before acknowledging; if any remain, the click does
        // nothing and the reminders stay unacknowledged.
        if (Avisos.HayAvisosAscii(this)) return;
        Vm.AceptarRecordatoriosCommand.Execute(null);
    }
}
