using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Models.Db;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class MaestranzaView : UserControl
    {
        public MaestranzaView()
        {
            InitializeComponent();
            // The view model must already be set before InitializeComponent returns; a DataContext
            // assigned later skips all of this setup.
            if (DataContext is MaestranzaViewModel vm)
            {
                // Sets the panel's minimum roundness to zero for every panel, since the property
                // is set on the type rather than this instance.
                Cambios.Componentes.MapaPlanoPanel.RedondidadMin = 0d;
                // Menu "Fichas de Maestranza" por orden del analisis: incluye los
                // ACTIVOS (a Listo los place uno por uno el boton Finalizar).
                vm.BuscarFichasOrden = new Func<string, System.Threading.Tasks.Task<string[]>>(
                    ord => FichaPlanos.BuscarPlanosOrden(ord, false));
                // SIEMPRE a nuevo: limpia la cola. Las marcas no se cargan ni se autoguardan.
                _ = PintarOModificarAsync(vm);
                // Aun no hay orden confirmada: readiviertos todavia no lo carga.
                // Cuando se cree el primer render (confirmar un plano) se activa el boton.
                vm.LimpiarProdViertosPrecalc();
                vm.PurgarFichasAutoAntiguas();
            }
            // Doble clic en una fila del analisis: abre la ficha web de la orden
            AddHandler(DataGrid.DoubleTappedEvent, Grilla_DoubleTapped);
            // Escape: cierra lo que este abierto arriba.
            AddHandler(KeyDownEvent, TeclaPresionada, RoutingStrategies.Tunnel); // Tunnel = ANTES que el editor lo absorba
        }

        /// <summary>
        /// Also fires for double-taps outside the grid; the row-type check in AbrirFichaDeFila
        /// filters those out.
        /// </summary>
        private void Grilla_DoubleTapped(object sender, TappedEventArgs e)
        {
            // The tapped element's DataContext is the grid row item, so only taps on an analysis
            // row open a sheet.
            if (e.Source is Control c)
                AbrirFichaDeFila(c.DataContext);
        }

        private void AbrirFichaDeFila(object item)
        {
            if (item is AnalisisPlanoRow row && DataContext is MaestranzaViewModel vm)
                vm.AbrirFichaMaestranza(row.Orden);
        }

        private void TeclaPresionada(object sender, KeyEventArgs e)
        {
            // Escape is marked handled only when the view model reports it closed something, so
            // otherwise the key still reaches the focused control.
            if (e.Key == Key.Escape && DataContext is MaestranzaViewModel c && c.CerrarLoDeArriba())
                e.Handled = true;
        }

        // --- PINTAR / MODIFICAR ---------------------------------------------------
        // SIEMPRE a nuevo. Las marcas se guardan solas en los eventos (pintar al
        // confirmar en PintarVentana, modificar en DrawingHost) y aca no se cargan.
        private async Task PintarOModificarAsync(MaestranzaViewModel vm)
        {
            // Without a marker there is nothing to reset or reload, so the whole startup reset is
            // skipped.
            if (vm.Marcador == null) return;
            // The empty string and null argument load an empty queue with its notice.
            vm.Marcador.CargarCola(null, ""); // aviso + cola vacia
            vm.MarkupPendiente = null;        // empieza limpio
            vm.EstadoManualAplicando = false; // y sin el escudo del heredado
            // Sin las dos BASE de la carpeta los movimientos no se dibujan.
            await vm.Marcador.RecargarBasesAsync(false);
        }
    }
}
