using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

public partial class SmartMatchSiiModal : UserControl
{
    public SmartMatchSiiModal()
    {
        InitializeComponent();
        // Las filas de sugerencias se arman en código (BuildSugerenciaItem).
        SiiSugerencias.ItemTemplate = new FuncDataTemplate<SiiSugerencia>((_, _) => BuildSugerenciaItem());

        // Enter en el campo → dispara búsqueda
        SiiBuscarBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing runs this before the text box handles Enter itself. Without a
            // SmartMatchSii data context, the key is left unhandled.
            if (e.Key == Key.Enter)
            {
                if (DataContext is SmartMatchSii vm)
                {
                    vm.BuscarAhoraCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }, RoutingStrategies.Tunnel);

        // Al enfocar el campo → seleccionar todo (patrón de ModalBusqueda)
        SiiBuscarBox.GotFocus += (_, _) => SiiBuscarBox.SelectAll();

        // Esc con el modal abierto → cerrar (= botón Cancelar).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape is only handled while Abierto, so it still reaches other handlers when the
            // panel is closed.
            if (e.Key == Key.Escape && DataContext is SmartMatchSii vm && vm.Abierto)
            {
                vm.CerrarCommand.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // Al mostrarse (cada apertura) → enfoque al campo de búsqueda,
        // para pegar el RUT, buscar y leer directo con el teclado.
        PropertyChanged += (_, e) =>
        {
            // Focus is posted so it runs after the visibility change has been processed, and it
            // fires again on every show.
            if (e.Property == IsVisibleProperty && IsVisible)
                Dispatcher.UIThread.Post(() => SiiBuscarBox.Focus());
        };
    }
}
