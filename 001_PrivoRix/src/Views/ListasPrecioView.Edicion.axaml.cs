#pragma warning disable 1591

namespace PrivoRix.Views {
    using Avalonia;
    using Avalonia.Controls;

    public partial class ListasPrecioView : UserControl
    {
        public ListasPrecioView()
        {
            InitializeComponent();
            // Pinchar en la fila la edita; Esc cierra el modal.
            PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla, EditarAlDobleClic);
            PrivoRix.Controls.ModalRegistro.CerrarConEscape(this, EscapeAlMarco);
        }
        private void EditarAlDobleClic(object fila)
        {
            if (fila is PrivoRix.ViewModels.ListaPrecioFila lfila && DataContext is PrivoRix.ViewModels.ListasPrecioViewModel v)
                v.EditarCommand.Execute(lfila);
        }
        private bool EscapeAlMarco()
        { if (DataContext is PrivoRix.ViewModels.ListasPrecioViewModel vm && vm.ModalAbierto) { vm.CerrarModalCommand.Execute(null); return true; } return false; }
    }
}
