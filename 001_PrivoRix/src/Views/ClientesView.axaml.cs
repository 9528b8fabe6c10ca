/*
 * Code-behind for the clients view that turns pointer and size events into layout changes and
 * view-model calls. Handlers that reach the view model act only when DataContext is a
 * ClientesViewModel. CerrarModalSiAbierto closes at most one open overlay per call.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ClientesView : UserControl
    {
        private void FondoGrafico_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is ClientesViewModel vm)
                vm.GraficoHistAbierto = false;
        }

        /// <summary>
        /// Each of these three helpers passes the row to its matching edit method only when both
        /// the row type and the view model match; otherwise nothing happens.
        /// </summary>
        private void Limpiar(object? fila) { if (fila is ClienteRow c && DataContext is ClientesViewModel vm) vm.Editar(c); }
        private void LimpiarCat(object? fila) { if (fila is CategoriaClienteRow c && DataContext is ClientesViewModel vm) vm.EditarCategoria(c); }
        private void LimpiarGiro(object? fila) { if (fila is GiroRow g && DataContext is ClientesViewModel vm) vm.EditarGiro(g); }

        private void FichaCuerpo_SizeChanged(object? sender, SizeChangedEventArgs e)
            => TarjetaFicha.Height = Math.Min(e.NewSize.Height * 0.90, 760);

        private void FichaPanes_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Spacing grows from 6 to 12 as height goes from 590 to 644. For example, 635 gives 6
            // + 45/9 = 11, and any height from 644 up gives 12.
            GrillaDatos.RowSpacing = 6 + Math.Clamp((e.NewSize.Height - 590) / 9.0, 0, 6);
            GrillaDatos.MinHeight  = e.NewSize.Height;
        }

        private bool CerrarModalSiAbierto()
        {
            if (DataContext is not ClientesViewModel vm) return false;

            // Order matters: the dialog closes first, then the giro and category modals, then the
            // location card and pin mode, and the ficha last. True tells the caller something was
            // handled.
            if (vm.Dialogo.Abierto)              { vm.Dialogo.NoCommand.Execute(null);            return true; }
            if (vm.ModalGiroAbierto)              { vm.CerrarGiroCommand.Execute(null);            return true; }
            if (vm.ModalCategoriaAbierto)         { vm.CerrarCategoriaCommand.Execute(null);       return true; }
            if (vm.ModalAbierto && vm.Ubicaciones.TarjetaAbierta)
                                                 { vm.Ubicaciones.CerrarTarjeta();                return true; }
            if (vm.ModalAbierto && vm.Ubicaciones.AgregandoPin)
                                                 { vm.Ubicaciones.Agregar();                      return true; }
            if (vm.ModalAbierto)                 { vm.CerrarFichaCommand.Execute(null);           return true; }
            return false;
        }
    }
}
