/*
 * Code-behind that hooks the table and the view to shared modal helpers, so a tap on a row opens
 * that supplier for editing through the view model and Esc closes an open modal.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProveedoresView : UserControl
{
    public ProveedoresView()
    {
        InitializeComponent();
        // Pinchar en la fila lo edita; Esc cierra el modal.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla, OnFilaDoubleTapped);
        PrivoRix.Controls.ModalRegistro.CerrarConEscape(this, EncontrarProveedor_EscPerdido);
    }

    private void OnFilaDoubleTapped(object? fila)
    {
        // Ignores the tap unless the row is a ProveedorRow and the view model is attached.
        if (fila is ProveedorRow p && DataContext is ProveedoresViewModel vm) vm.EditarCommand.Execute(p);
    }

    // Esc cierra el modal si está abierto.
    private bool EncontrarProveedor_EscPerdido()
    {
        if (DataContext is ProveedoresViewModel vm && vm.ModalAbierto)
        {
            vm.CerrarModalCommand.Execute(null);
            // Reports true only when a modal was actually open and got closed.
            return true;
        }
        return false;
    }
}
