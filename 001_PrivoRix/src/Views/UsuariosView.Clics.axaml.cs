using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class UsuariosView : UserControl
{
    public UsuariosView()
    {
        // The named tables only exist after this call.
        InitializeComponent();

        // Pinchar en la fila abre el formulario para editar ese usuario.
        ModalRegistro.AbrirAlPinchar(TablaUsuarios, fila =>
        {
            // Skips the click if the DataContext is not yet this view model.
            if (fila is UsuarioRow r && DataContext is UsuariosViewModel vm)
                vm.EditarUsuario(r);
        });

        // Pestaña Personal: pinchar en la fila abre la ficha.
        ModalRegistro.AbrirAlPinchar(TablaPersonal, fila =>
        {
            if (fila is PersonalRow r && DataContext is UsuariosViewModel vm)
                vm.EditarPersonal(r);
        });

        // Y lo mismo en Cargos: editar el cargo.
        ModalRegistro.AbrirAlPinchar(TablaCargos, fila =>
        {
            if (fila is CatalogoRow r && DataContext is UsuariosViewModel vm)
                vm.EditarCargo(r);
        });

        // El Esc cierra primero el modal de registro de la ventana de atras
        // (postulante / contrato); si no, el modal propio de esta vista.
        ModalRegistro.CerrarConEscape(this, () =>
        {
            if (DataContext is not UsuariosViewModel vm) return false;
            // The first open dialog found is closed and Escape stops there, so the order sets
            // which one counts as topmost: the inner postulante and contrato views first, then the
            // new-profile prompt, then this view's modals.
            if (vm.Postulantes.CerrarModalSuperior()) return true;
            if (vm.Contratos.CerrarModalSuperior()) return true;
            if (vm.PidiendoNuevoPerfil)
            {
                vm.CancelarNuevoPerfilCommand.Execute(null);
                return true;
            }
            if (vm.ModalCargoAbierto)
            {
                vm.CerrarModalCargoCommand.Execute(null);
                return true;
            }
            if (vm.ModalEstadoAbierto)
            {
                vm.CerrarModalEstadoCommand.Execute(null);
                return true;
            }
            if (vm.ModalPersonalAbierto)
            {
                vm.CerrarModalPersonalCommand.Execute(null);
                return true;
            }
            if (vm.ModalUsuarioAbierto)
            {
                vm.CerrarModalUsuarioCommand.Execute(null);
                return true;
            }
            // Returning false means nothing here was open to close.
            return false;
        });

        // Delegado de las tablas de Personal y Cargos: los botones de la
        // ultima columna llevan el dato alli (Tag). Editar da paso al
        // formulario; el interruptor de estado se alterna; y el eliminar
        // solo en los cargos.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The click can come from an element inside the button, such as its text or icon, so
            // walk up to the nearest Button; clicks outside any button are ignored.
            if ((e.Source as Avalonia.Visual)?.GetSelfAndVisualAncestors()
                .OfType<Button>().FirstOrDefault() is not { } b) return;
            if (DataContext is not UsuariosViewModel vm) return;

            // Tag carries the row; any other Tag or class does nothing.
            if (b.Tag is PersonalRow p)
            {
                if (b.Classes.Contains("per-editar")) vm.EditarPersonal(p);
                else if (b.Classes.Contains("per-toggle")) vm.AlternarActivoPersonal(p);
            }
            else if (b.Tag is CatalogoRow c)
            {
                if (b.Classes.Contains("cargo-editar")) vm.EditarCargo(c);
                else if (b.Classes.Contains("cargo-toggle")) vm.AlternarActivoCargo(c);
                else if (b.Classes.Contains("cargo-eliminar")) vm.EliminarCargo(c);
            }
        }, RoutingStrategies.Bubble);
    }
}
