using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CostosOtView : UserControl
    {
        public CostosOtView()
        {
            InitializeComponent();

            KeyDown += OnKeyDown;

            // Al abrir la vista desde otra pantalla el foco queda donde estaba y el Scroll
            // no recibe la rueda: se le pasa el foco una vez que el layout ya existe.
            RequestFocus();
        }

        private void RequestFocus()
        {
            // Hopping through the thread pool and posting back to the UI thread runs the focus
            // attempt after the constructor returns, when layout can exist.
            ThreadPool.QueueUserWorkItem(_ => Dispatcher.UIThread.Post(IntentarFoco));
        }

        private void IntentarFoco()
        {
            try
            {
                // Focus only a visible Scroll larger than 10 by 10 pixels, meaning it has been
                // laid out.
                var listo = Scroll != null && Scroll.IsVisible
                    && Scroll.Bounds.Width > 10 && Scroll.Bounds.Height > 10;
                if (listo)
                {
                    Scroll.Focus();
                    return;
                }
            }
            catch (Exception ex) { _ = ex; }
        }

        /// <summary>
        /// Escape cierra primero la confirmación abierta; si no la hay, cierra el detalle.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            if (DataContext is not CostosOtViewModel vm) return;
            // The confirmation is checked first, so Escape closes it before the detail.
            if (vm.ConfirmAbierto)
                vm.CancelarFiltroCommand.Execute(null);
            else if (vm.DetalleAbierto)
                vm.CerrarDetalleCommand.Execute(null);
            else return;
            // Marked handled only when something closed, so any other Escape keeps propagating.
            e.Handled = true;
        }
    }
}
