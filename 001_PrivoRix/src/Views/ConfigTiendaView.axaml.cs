/*
 * Code-behind for a store-settings view that forwards taps on list rows to the matching edit
 * command of the ConfigTiendaViewModel in its DataContext, and that closes open dialogs one at a
 * time. Each tap handler checks both the row type and the view model type before executing
 * anything.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    /// <summary>
    /// Styled property, so styles or bindings can set the preview width; it defaults to 340.
    /// </summary>
    public static readonly StyledProperty<double> AnchoVistaPreviaProperty =
        AvaloniaProperty.Register<ConfigTiendaView, double>(nameof(AnchoVistaPrevia), 340);

    public double AnchoVistaPrevia
    {
        get => GetValue(AnchoVistaPreviaProperty);
        set => SetValue(AnchoVistaPreviaProperty, value);
    }

    private void OnBanner_Tap(object? fila)
    {
        // If the row is not a BannerTienda or the DataContext is not the expected view model, the
        // tap is ignored; the other handlers follow the same rule.
        if (fila is BannerTienda b && DataContext is ConfigTiendaViewModel vm)
            vm.EditarBannerCommand.Execute(b);
    }

    private void OnEnvio_Tap(object? fila)
    {
        if (fila is OpcionEnvio o && DataContext is ConfigTiendaViewModel vm)
            vm.EditarOpcionEnvioCommand.Execute(o);
    }

    private void OnProductoWeb_Tap(object? fila)
    {
        if (fila is ProductoWeb p && DataContext is ConfigTiendaViewModel vm)
            vm.EditarProductoWebCommand.Execute(p);
    }

    private void OnCategoriaWeb_Tap(object? fila)
    {
        if (fila is CategoriaWeb c && DataContext is ConfigTiendaViewModel vm)
            vm.EditarCategoriaWebCommand.Execute(c);
    }

    private void OnColeccion_Tap(object? fila)
    {
        if (fila is ColeccionWeb co && DataContext is ConfigTiendaViewModel vm)
            vm.EditarColeccionCommand.Execute(co);
    }

    /// <summary>
    /// Returns true only when it closed something, so a caller can tell whether the request was
    /// handled.
    /// </summary>
    private bool CerrarUltimoDrawer()
    {
        if (!(DataContext is ConfigTiendaViewModel vm)) return false;
        // Checks run in order, so each call closes only one layer, and each confirmation closes
        // before its modal: with both theme flags set, the first call cancels the confirmation and
        // the second closes the modal.
        if (vm.ConfirmarTemaAbierto)    { vm.CancelarEliminarTemaCommand.Execute(null);    return true; }
        if (vm.ModalTemaAbierto)        { vm.CerrarModalTemaCommand.Execute(null);         return true; }
        if (vm.ConfirmarBannerAbierto)  { vm.CancelarEliminarBannerCommand.Execute(null);  return true; }
        if (vm.ModalBannerAbierto)      { vm.CerrarModalBannerCommand.Execute(null);       return true; }
        if (vm.ModalEnvioAbierto)       { vm.CerrarModalEnvioCommand.Execute(null);        return true; }
        if (vm.ModalProductoAbierto)    { vm.CerrarModalProductoCommand.Execute(null);     return true; }
        if (vm.ModalCategoriaAbierto)   { vm.CerrarModalCategoriaCommand.Execute(null);    return true; }
        if (vm.ModalColeccionAbierto)   { vm.CerrarModalColeccionCommand.Execute(null);    return true; }
        return false;
    }
}
