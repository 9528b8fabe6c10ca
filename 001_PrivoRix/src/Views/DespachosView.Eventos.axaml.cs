using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Despachos: las líneas pendientes de servir, los manifiestos generados, los perfiles y el
/// borrador. Los gestos de fila se atienden en un único punto de la vista.
/// </summary>
public partial class DespachosView : UserControl
{
    public DespachosView()
    {
        InitializeComponent();

        // Escape cierra el modal que esté encima, empezando por la confirmación; si no hay
        // ninguno abierto, el gesto no se consume.
        Controls.ModalRegistro.CerrarConEscape(this, () =>
        {
            // Without the view model nothing closes, and returning false leaves the Escape key for
            // other handlers.
            if (DataContext is not DespachosViewModel vm)
                return false;
            // Checked from the topmost dialog down, so each Escape press closes only one dialog,
            // starting with the confirmation.
            if (vm.ConfirmarAbierto)
                vm.CancelarConfirmarCommand.Execute(null);
            else if (vm.ListoAbierto)
                vm.CerrarListoCommand.Execute(null);
            else if (vm.GenerarAbierto)
                vm.CancelarGenerarCommand.Execute(null);
            else if (vm.FichaAbierta)
                vm.CerrarFichaCommand.Execute(null);
            else if (vm.PerfilesAbierto)
                vm.CerrarPerfilesCommand.Execute(null);
            else if (vm.BorradorAbierto)
                vm.CerrarBorradorCommand.Execute(null);
            else
                return false;
            return true;
        });

        // En lugar de un handler en cada uno de los botones que una fila pudiera llevar,
        // un único punto en esta vista: la fila se toma del Tag del botón y la acción de
        // su clase.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual origen || DataContext is not DespachosViewModel vm)
                return;

            // El origen puede ser un elemento interno del botón (su icono): se sube hasta el botón.
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // A button with no Tag, or a Tag of another type, reaches the default case. The same
            // DespachoRow can carry different actions, so the button's class picks the action.
            switch (boton?.Tag)
            {
                case LineaDespachoRow li when boton.Classes.Contains("accion-pdf"):
                    vm.AbrirPdf(li);
                    break;
                // El manifiesto de una fila del historial.
                case DespachoRow d when boton.Classes.Contains("accion-manifiesto"):
                    vm.ManifiestoFila(d);
                    break;
                // Abrir la ficha de un manifiesto.
                case DespachoRow f when boton.Classes.Contains("accion-abrir"):
                    vm.AbrirFicha(f);
                    break;
                // Saca o devuelve un producto de un manifiesto.
                case ContenidoDespachoRow c when boton.Classes.Contains("accion-quitar"):
                    vm.AlternarQuitar(c);
                    break;
                // El quitar un producto del perfil.
                case ProductoPerfilRow p when boton.Classes.Contains("accion-quitar-producto"):
                    vm.QuitarProductoPerfil(p);
                    break;
                // El quitar un producto de un borrador.
                case BorradorRow b when boton.Classes.Contains("accion-quitar-borrador"):
                    vm.QuitarDelBorrador(b);
                    break;
                // Clicks that match no case return without marking the event handled, so they keep
                // bubbling to other handlers.
                default:
                    return;
            }
            // Marking the click handled stops it bubbling past this view.
            e.Handled = true;
        }, RoutingStrategies.Bubble, false);

        // Pinchar una fila: una línea se marca o desmarca, un manifiesto abre su ficha y un
        // producto de un manifiesto alterna su entrega.
        ModalRegistro.AbrirAlPinchar(TablaLineas, fila =>
        {
            if (DataContext is DespachosViewModel vm && fila is LineaDespachoRow li)
                vm.Alternar(li);
        });
        ModalRegistro.AbrirAlPinchar(TablaHistorial, fila =>
        {
            if (DataContext is DespachosViewModel vm && fila is DespachoRow d)
                vm.AbrirFicha(d);
        });
        ModalRegistro.AbrirAlPinchar(TablaContenido, fila =>
        {
            if (DataContext is DespachosViewModel vm && fila is ContenidoDespachoRow c)
                vm.AlternarEntrega(c);
        });

        // Pinchar en cualquier parte de la fila de un producto del perfil, fuera de sus
        // botones, alterna ese producto.
        AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual origen || DataContext is not DespachosViewModel vm)
                return;
            // The chain is built once because it is searched several times below.
            var cadena = origen.GetSelfAndVisualAncestors().ToList();
            // A tap inside any button belongs to that button, so it must not also toggle the
            // product.
            if (cadena.OfType<ToggleButton>().Any() || cadena.OfType<Button>().Any())
                return;
            // The nearest Border with class "fila-producto" marks the row. If its DataContext is
            // not a ProductoPerfilRow, the tap is ignored.
            if (cadena.OfType<Border>().FirstOrDefault(d => d.Classes.Contains("fila-producto"))
                    ?.DataContext is ProductoPerfilRow p)
                vm.AlternarProductoPerfil(p);
        }, RoutingStrategies.Bubble, false);
    }
}
