/*
 * Code-behind that forwards row clicks to the view model's edit command and lets Escape close its
 * modal.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ComunasView : UserControl
{
    public ComunasView()
    {
        InitializeComponent();
        // Pinchar en la fila la edita; Esc cierra el modal.
        Controls.ModalRegistro.AbrirAlPinchar(Tabla, Editar_Click);
        Controls.ModalRegistro.CerrarConEscape(this, OnEscape);
    }

    private void Editar_Click(object? fila)
    {
        // Rows of any other type, or a different DataContext, are ignored without error.
        if (fila is ViewModels.ComunaFila fila2 && DataContext is ViewModels.ComunasViewModel vm)
            vm.EditarCommand.Execute(fila2);
    }

    private bool OnEscape()
    {
        // Returning false signals that Escape closed nothing.
        if (DataContext is not ViewModels.ComunasViewModel vm || !vm.ModalAbierto)
            return false;
        vm.CerrarModalCommand.Execute(null);
        return true;
    }
}
