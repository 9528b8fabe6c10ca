using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CilClienteBuscador : UserControl
{
    public CilClienteBuscador()
    {
        InitializeComponent();

        // Cuando se asigna el ViewModel, se conecta el poblador.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is CilBuscaCliente c)
                Caja.AsyncPopulator = c.Poblar;
        };

        // Se recuerda la sugerencia marcada para cargarla al cerrar la lista.
        CilSugerencia? marcada = null;
        Caja.SelectionChanged += (_, _) => { marcada = Caja.SelectedItem as CilSugerencia; };

        // Si se cierra la lista con una sugerencia marcada, se carga el cliente.
        Caja.DropDownClosed += (_, _) =>
        {
            if (DataContext is not CilBuscaCliente c) return;
            // Clear the mark before Elegir so that a later close of the list cannot load the same
            // suggestion again.
            var m = marcada; marcada = null;
            if (m != null) c.Elegir(m);
        };

        // Al pulsar Intro se descarta la marca.
        Caja.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Tunnelling runs this before the box handles Enter and closes the list, so that close
            // loads nothing.
            if (e.Key == Key.Enter) marcada = null;
        }, RoutingStrategies.Tunnel);

        // Al perder el foco sin seleccionar nada, vuelve el texto del cliente.
        Caja.LostFocus += (_, _) =>
        {
            // While the list is still open, the typed text is kept.
            if (!Caja.IsDropDownOpen && DataContext is CilBuscaCliente c)
                c.Restaurar();
        };
        Caja.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is CilBuscaCliente c)
            { c.Restaurar(); e.Handled = true; }
        };
    }
}
