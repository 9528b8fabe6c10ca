/*
 * Code-behind for a table view: clicks on Tabla rows go to the SucursalesViewModel edit command,
 * and Escape closes its modal; both hooks are registered through ModalRegistro in the constructor.
 */
using System;
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SucursalesView : UserControl
{
    public SucursalesView()
    {
        InitializeComponent();
        // Pinchar en la fila la edita; Esc cierra el modal.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla, EditarFila);
        PrivoRix.Controls.ModalRegistro.CerrarConEscape(this, CerrarModalSiAbierto);
    }

    private static Action<object>? accionFila;

    private void EditarFila(object fila)
    {
        // Rows of any other type, or a missing view model, are ignored without error.
        if (fila is SucursalFila sucursalFila)
        {
            (DataContext as SucursalesViewModel)?.EditarCommand.Execute(sucursalFila);
        }
    }

    private bool CerrarModalSiAbierto()
    {
        // Returns true only when it actually closed an open modal; with no view model or no open
        // modal it does nothing.
        if (DataContext is not SucursalesViewModel vm || !vm.ModalAbierto)
        {
            return false;
        }

        vm.CerrarModalCommand.Execute(null);
        return true;
    }
}
