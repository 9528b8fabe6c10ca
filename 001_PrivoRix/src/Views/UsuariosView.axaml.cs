/*
 * Code-behind part of a user control that passes an activated row to the matching edit method on
 * its view model and closes the topmost open modal. Each row handler does nothing unless both the
 * row type and the DataContext type match. CerrarModalSuperior closes at most one modal per call.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class UsuariosView : UserControl
    {
        /// <summary>
        /// Static, so one value is shared by every UsuariosView instance.
        /// </summary>
        private static Action<object> accionFila;
        private void AbrirUsuario(object fila)
        {
            if (fila is UsuarioRow usuario && DataContext is UsuariosViewModel vm) vm.EditarUsuario(usuario);
        }
        private void AbrirPersonal(object fila)
        {
            if (fila is PersonalRow personal && DataContext is UsuariosViewModel vm) vm.EditarPersonal(personal);
        }
        private void AbrirCargo(object fila)
        {
            if (fila is CatalogoRow cargo && DataContext is UsuariosViewModel vm) vm.EditarCargo(cargo);
        }
        /// <summary>
        /// Returns true once one modal is closed, checked in priority order. If the cargo and
        /// usuario modals are both open, one call closes only cargo. Returns false when nothing is
        /// open or the DataContext is not a UsuariosViewModel.
        /// </summary>
        private bool CerrarModalSuperior()
        {
            if (!(DataContext is UsuariosViewModel vm)) return false;
            // The nested postulantes and contratos view models get the first chance and report
            // whether they closed one of their own modals.
            if (vm.Postulantes.CerrarModalSuperior()) return true;
            if (vm.Contratos.CerrarModalSuperior()) return true;
            // The pending new-profile prompt is cancelled through its command rather than closed.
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
            return false;
        }
    }
}
