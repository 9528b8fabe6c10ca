using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Pantalla de lotes / números de serie. Doble clic en una fila abre la
    /// edición; Enter en el cuadro de rastreo lo lanza. Los clics en los
    /// botones de la columna de acciones se atienden aquí, con Tag = la fila
    /// y la acción por su clase de estilo.
    /// </summary>
    public partial class LotesView : UserControl
    {
        public LotesView()
        {
            InitializeComponent();

            // A single bubbling handler on the view catches clicks from action buttons generated
            // inside the grid rows, so no per-row wiring is needed.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual v || DataContext is not LotesViewModel vm) return;
                // The click source may be a visual inside the button's template, so walk up to the
                // nearest Button.
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                // Buttons not tagged with a row, such as dialog buttons, pass through untouched.
                if (btn?.Tag is not (LoteRow or ConsumoLoteRow)) return;
                if (btn.Classes.Contains("lo-editar")   && btn.Tag is LoteRow r1) vm.Editar(r1);
                else if (btn.Classes.Contains("lo-rastrear") && btn.Tag is LoteRow r2) vm.RastrearLote(r2);
                else if (btn.Classes.Contains("lo-retener")  && btn.Tag is LoteRow r3) vm.PedirRetener(r3);
                else if (btn.Classes.Contains("lo-liberar")  && btn.Tag is LoteRow r4) vm.Liberar(r4);
                else if (btn.Classes.Contains("lo-qcons")    && btn.Tag is ConsumoLoteRow cr) vm.QuitarConsumo(cr);
                else return;
                // Marked handled only when an action ran; unknown classes fall through to other
                // handlers.
                e.Handled = true;
            }, RoutingStrategies.Bubble);

            var tabla = this.FindControl<DataGrid>("TablaLotes");
            if (tabla != null)
                tabla.DoubleTapped += (_, _) =>
                {
                    // Double-tapping a header or empty area with no LoteRow selected does nothing.
                    if (tabla.SelectedItem is LoteRow r && DataContext is LotesViewModel vm)
                        vm.Editar(r);
                };

            var caja = this.FindControl<TextBox>("CajaRastreo");
            if (caja != null)
                caja.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter && DataContext is LotesViewModel vm)
                    {
                        vm.RastrearCommand.Execute(null);
                        e.Handled = true;
                    }
                };

            // Escape con el modal abierto lo cierra.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape already handled by a child control, such as a closing dropdown, does not
                // reach here, so the dialog stays open.
                if (e.Key == Key.Escape && DataContext is LotesViewModel vm && vm.ModalAbierto)
                {
                    vm.CerrarCommand.Execute(null);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble, handledEventsToo: false);
        }
    }
}
