using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class RotuladoView : UserControl
{
    public RotuladoView()
    {
        InitializeComponent();

        // Botón Completar: el Tag del propio botón lleva el row; lo leemos sin depender del DataContext.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual v || DataContext is not RotuladoViewModel vm) return;
            // The click source may be a child inside the button, so walk up to the nearest Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Other buttons are left unhandled and keep bubbling.
            if (btn?.Tag is FaltaRotuladoRow row && btn.Classes.Contains("rot-completar"))
            {
                vm.Completar(row);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);

        // Escape cierra el modal de "Sin rotular".
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets the view see Escape before the focused control inside can handle
            // it.
            if (e.Key == Key.Escape && DataContext is RotuladoViewModel vm && vm.ModalAbierto)
            { vm.CerrarCommand.Execute(null); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
    }
}
