/*
 * Hooks row clicks and the Escape key to commands on the view model held in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MediosDePagoView : UserControl
{
    public MediosDePagoView()
    {
        InitializeComponent();
        // Pinchar en la fila la edita; Esc cierra el modal.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla, OnFilaDobleClick);
        PrivoRix.Controls.ModalRegistro.CerrarConEscape(this, OnEscape);
    }

    private void OnFilaDobleClick(object? fila)
    {
        // Anything other than a MedioPagoRow, including null, is ignored.
        if (fila is not MedioPagoRow row) return;
        if (DataContext is MediosDePagoViewModel vm)
            vm.EditarCommand.Execute(row);
    }

    private bool OnEscape()
    {
        // Returning false when no modal is open marks Escape as not handled.
        if (DataContext is not MediosDePagoViewModel vm || !vm.ModalAbierto) return false;
        vm.CerrarModalCommand.Execute(null);
        return true;
    }
}
