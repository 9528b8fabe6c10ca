/*
 * Handles Escape to close the open detail view unless a dialog is showing. It also scrolls the
 * block list so a chosen block sits near the top, then fades its "Destello" border from 0.35
 * opacity to 0 over two seconds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class ReporteProveedoresPorPagarView : UserControl
    {
        /// <summary>
        /// Shared across calls, so a new highlight stops the previous fade first.
        /// </summary>
        DispatcherTimer _destello;

        private void Esc(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && DataContext is ReporteProveedoresPorPagarViewModel vm
                && vm.DetalleAbierto && !vm.Dialogo.Abierto)
            {
                vm.CerrarDetalleCommand.Execute(null);
                e.Handled = true;
            }
        }

        void IrAProveedor(PagoProveedorBloque bloque)
        {
            var contenedor = ListaBloques.ContainerFromItem(bloque);
            // Gives up if the item has no container, such as one not yet realized.
            if (contenedor is null) return;
            var pos = contenedor.TranslatePoint(new Avalonia.Point(0, 0), Desplazador);
            if (pos is null) return;
            // Leaves an 8-pixel gap above the block, clamped at zero. Example: offset 100 and
            // block at 50 gives 142.
            var destino = Math.Max(0, Desplazador.Offset.Y + pos.Value.Y - 8);
            Desplazador.Offset = new Avalonia.Vector(Desplazador.Offset.X, destino);

            var destello = contenedor.GetVisualDescendants().OfType<Border>()
                                     .FirstOrDefault(x => x.Name == "Destello");
            if (destello is null) return;

            _destello?.Stop();
            var inicio = DateTime.Now;
            destello.Opacity = 0.35;
            _destello = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _destello.Tick += (_, _) =>
            {
                // t reaches 1 after two seconds; halfway through, opacity is 0.175.
                var t = (DateTime.Now - inicio).TotalSeconds / 2;
                destello.Opacity = t >= 1 ? 0 : 0.35 * (1 - t);
                if (t >= 1) _destello?.Stop();
            };
            _destello.Start();
        }
    }
}
