/*
 * Handles Escape by closing, through the view model, the first open state it finds: DocAbierto,
 * then FichaAbierta, then the detail.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
	public partial class PredictorPedidosView : UserControl
	{
		public const double TablaMinima = 1100d;

		private void OnKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.Key != Key.Escape) return;
			if (DataContext is not PredictorPedidosViewModel vm) return;
			if (vm.DocAbierto) { vm.DocAbierto = false; }
			else if (vm.FichaAbierta) { vm.FichaAbierta = false; }
			else if (vm.DetalleAbierto) vm.CerrarDetalleCommand.Execute(null);
			else return;
			// Marks the key handled only after closing something, so an unused Escape keeps
			// routing.
			e.Handled = true;
		}
	}
}
