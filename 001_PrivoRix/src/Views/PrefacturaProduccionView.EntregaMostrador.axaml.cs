using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Core;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Windows;

namespace PrivoRix.Views
{
    /// <summary>
    /// Producción crítica parcial: registrar qué recibió mostrador y la inconsistencia
    /// que afecta a la venta de origen (espejo de CompraMostradorView).
    /// Esta pantalla no es prefactura: el cobro queda en la veta de caja, separada.
    /// </summary>
    public partial class PrefacturaProduccionView : UserControl
    {
        public PrefacturaProduccionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// "Registrar entrega": para una pieza que ya no se puede facturar completa, en
        /// vez de sacarle el botón a secas. Deja constancia de quién recibió la mercadería
        /// y, a elección de quien la entrega, si mostrador debe firmar el recibo antes de que
        /// el cliente se vaya o vale con un acuse posterior.
        /// </summary>
        private async void Entregar_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not PrefacturaProduccionViewModel vm || vm.Fila == null) return;
            var dialogo = new EntregarDialog();
            // A cancelled or closed dialog (anything but true) records nothing and sends nothing.
            if (await dialogo.Mostrar(this, vm.Fila) != true) return;

            // Delivery is recorded before any notice is tried, so a failed notice leaves the
            // delivery in place.
            await vm.RegistrarMercaderiaEntregadaAsync(dialogo.Nombre, dialogo.Firmar);

            // Avisar que está lista para coordinar la entrega: el día que mostrador no llame,
            // el vendedor no la revisa y cliente espera sentado. Se intenta, no se insiste: si
            // el contacto no tiene con qué contactarlo, queda registrado y se avisó a mano.
            var pieza = NotificadorCliente.DescribirPieza(vm.Fila, MarcasService.Instancia);
            string numero = NotificadorCliente.NumeroLegible(vm.Fila.TelefonoCliente);
            // Short-circuits: Notificar runs only with a non-blank description, a non-empty number
            // and an available notifier; any missing piece counts as not sent.
            bool salio = !string.IsNullOrWhiteSpace(pieza) && !string.IsNullOrEmpty(numero)
                && NotificadorCliente.Esta_disponible
                && NotificadorCliente.Instancia.Notificar(numero,
                    $"Ya puede venir a buscar {pieza}. Muéstrele este mensaje al llegar.");
            // Either way the outcome is recorded; only the failure record is awaited.
            if (salio) vm.RegistrarPedidoNotificado();
            else await vm.RegistrarNoSePudoNotificarAsync();
        }
    }
}
