using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>Lo de CilClienteBuscador.cs que la XAML no genera.</summary>
    public partial class CilClienteBuscador : UserControl
    {
        // Teclas de control en el buscador de cliente
        private void TeclasBuscadorKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape is marked handled only when the DataContext is a CilBuscaCliente, so with any
            // other context the key keeps routing and the previous value is not restored.
            if (e.Key == Key.Escape && DataContext is CilBuscaCliente vm)
            { vm.Restaurar(); e.Handled = true; }
        }
    }
}
