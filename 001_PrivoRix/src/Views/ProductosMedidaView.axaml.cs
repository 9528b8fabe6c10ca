using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// El modal de edición va al final y solo se muestra mientras ModalAbierto es cierto.
public partial class ProductosMedidaView : UserControl
{
    public ProductosMedidaView()
    {
        InitializeComponent();
        // Escape cierra el formulario igual que «Cancelar», para no tocar nada.
        KeyDown += (_, e) =>
        {
            // Escape only acts while the modal is open and the DataContext is this view model;
            // otherwise the key passes on untouched.
            if (e.Key == Key.Escape && DataContext is ProductosMedidaViewModel vm && vm.ModalAbierto)
            {
                ((ICommand)vm.CerrarCommand).Execute(null);
                // Marking it handled keeps parent controls from also reacting to this Escape.
                e.Handled = true;
            }
        };
    }
}
