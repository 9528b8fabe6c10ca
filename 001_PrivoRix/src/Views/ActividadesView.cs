/*
 * Code-behind for the view: it catches key presses with a tunnel handler and closes whatever
 * dialog or modal its view model has open.
 */
namespace PrivoRix.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

public partial class ActividadesView : UserControl
{
    /// <summary>
    /// Tunnel routing lets OnTabs see key presses before child controls handle them.
    /// </summary>
    public ActividadesView() { InitializeComponent(); AddHandler(InputElement.KeyDownEvent, OnTabs, Avalonia.Interactivity.RoutingStrategies.Tunnel); }
    /// <summary>
    /// The dialog is checked before the modal, so one call closes at most one of them. It returns
    /// false if nothing was open or the DataContext isn't an ActividadesViewModel.
    /// </summary>
    private bool CerrarDialogoOModal()
    {
        if (DataContext is not ActividadesViewModel vm) return false;
        if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
        if (vm.ModalAbierto) { vm.CerrarModalCommand.Execute(null); return true; }
        return false;
    }
}
