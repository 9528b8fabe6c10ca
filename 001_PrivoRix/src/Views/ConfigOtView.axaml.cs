/*
 * Avalonia view that registers VerFila as the row handler for Tabla, which passes OtParrafoRow
 * items to the view model's Ver, and maps Escape to closing the view model's open modal.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigOtView : UserControl
{
    public ConfigOtView()
    {
        InitializeComponent();
        // Pinchar en la fila abre el párrafo.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla, VerFila);

        // Handled is set only when TryCerrarModal actually closed a modal, so otherwise Escape
        // still reaches other handlers.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && TryCerrarModal()) e.Handled = true; };
    }

    private void VerFila(object fila)
    {
        if (fila is OtParrafoRow r &&
            DataContext is ConfigOtViewModel vm)
            vm.Ver(r);
    }

    private bool TryCerrarModal()
    {
        if (DataContext is not ConfigOtViewModel vm || !vm.ModalAbierto) return false;
        vm.CerrarModalCommand.Execute(null);
        return true;
    }
}
