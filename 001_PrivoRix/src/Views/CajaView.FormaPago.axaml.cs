using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views
{
    public partial class CajaView : UserControl
    {
        public CajaView()
        {
            InitializeComponent();
        }

        /// <summary>Fila de resumen: etiqueta a la izquierda y valor alineado a la derecha.</summary>
        private static Control CrearFilaResumen()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var etiqueta = new TextBlock { FontSize = 12.5 };
            Grid.SetColumn(etiqueta, 0);
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            // Both cells use the same Destacado binding, so a row is bold as a whole.
            etiqueta.Bind(TextBlock.FontWeightProperty, new Binding("Destacado") { Converter = Converters.NegritaSi });
            grid.Children.Add(etiqueta);

            var valor = new TextBlock { FontSize = 12.5, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(valor, 1);
            valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
            valor.Bind(TextBlock.FontWeightProperty, new Binding("Destacado") { Converter = Converters.NegritaSi });
            grid.Children.Add(valor);

            return grid;
        }

        /// <summary>Flujo por detalle: al elegir forma de pago del sidebar.</summary>
        private void OnFormaPagoSelected(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not CajaViewModel vm) return;
            var fp = vm.FormaPagoSeleccionada;
            if (fp == null) return;

            // Reset: primero deseleccionar, después suscribir
            vm.FormaPagoSeleccionada = null;
            SubscribeFormaPago(vm);
            vm.FormaPagoSeleccionada = fp;
        }

        /// <summary>Flujo por detalle: Enter en "Monto recibido".</summary>
        private void OnMontoKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == global::Avalonia.Input.Key.Enter && DataContext is CajaViewModel vm)
            {
                _ = vm.ConfirmarPagoIndividual();
                // Handled stops Enter from reaching other handlers.
                e.Handled = true;
            }
        }

        /// <summary>Flujo por detalle: Escape en monto → desmarca la forma seleccionada.</summary>
        private void OnMontoEscape(object? sender, global::Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == global::Avalonia.Input.Key.Escape && DataContext is CajaViewModel vm)
            {
                vm.DesmarcarFormaPago();
                e.Handled = true;
            }
        }

        /// <summary>Flujo por detalle: Escape en re/import → cancela sin confirmar (va a eliminar).</summary>
        private void OnEntregadoEscape(object? sender, global::Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == global::Avalonia.Input.Key.Escape && DataContext is CajaViewModel vm)
            {
                vm.CancelarEntregadoIndividual();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Flujo por detalle: Enter en re/import confirma solo este (sigue al próximo).
        /// Si está vacío y vuelto = 0, copia el pendiente antes (PC sin teclado numérico).
        /// </summary>
        private void OnEntregadoKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == global::Avalonia.Input.Key.Enter && DataContext is CajaViewModel vm)
            {
                // Si no entregó nada y acertó justo: copiar el pendiente (PCs sin numpad)
                if (vm.VueltoPreview <= 0 && vm.MovimientoSeleccionado is { } mov
                    && string.IsNullOrWhiteSpace(mov.Efectivo))
                {
                    // Only when the change preview is zero or below and Efectivo is blank: fills
                    // in the exact amount, Total if TotalPagar else Pendiente, rounded to whole
                    // units in invariant culture. Midpoints round to even, so 1234.5 gives "1234"
                    // and 1235.5 gives "1236".
                    vm.MovimientoSeleccionado.Efectivo =
                        Math.Round(vm.TotalPagar ? vm.MovimientoSeleccionado.Total : vm.MovimientoSeleccionado.Pendiente, 0)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                _ = vm.ConfirmarEntregadoIndividual();
                e.Handled = true;
            }
        }

        private void SubscribeFormaPago(CajaViewModel vm)
        {
            _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // After the delay, DataContext and selection are read again because either may
                // have changed. If the selection was cleared, no dialog opens.
                await System.Threading.Tasks.Task.Delay(60);
                if (DataContext is not CajaViewModel cur || cur.FormaPagoSeleccionada == null) return;

                bool? resultado = await cur.ConfirmarFormaPagoIndividualAsync();

                // Only null counts as cancel. True and false both move focus to the amount field.
                if (resultado == null)
                {
                    // Cancelado
                    cur.DesmarcarFormaPago();
                    return;
                }

                // Entró un monto → pasar focus al campo monto
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    var txt = this.FindControl<Avalonia.Controls.TextBox>("TxtMontoIndividual");
                    txt?.Focus();
                    txt?.SelectAll();
                }, Avalonia.Threading.DispatcherPriority.Background);
            });
        }
    }
}
