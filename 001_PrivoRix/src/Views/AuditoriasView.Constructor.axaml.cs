/*
 * Routes this view's input to its AuditoriasViewModel. A bubbling click handler matches row
 * buttons by Tag type and style class to open an audit or remove a check question, a double tap on
 * the TablaAud grid opens the selected row, and Escape closes the open card. Every handler reads
 * DataContext when the event fires.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views {
    public partial class AuditoriasView : UserControl {
        public AuditoriasView() {
            InitializeComponent();
            // Botones de fila ("+" / "↶") y doble clic en fila de resultado → pila de fichas.
            AddHandler(Button.ClickEvent, (_, e) => {
                if (e.Source is not Visual v || DataContext is not AuditoriasViewModel vm) return;
                // Walks up from the event source so a click on content inside a button still finds
                // that button.
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                var tag = btn?.Tag;
                if (tag is AuditoriaRow ar) {
                    // Tag and class must both match; otherwise the click stays unhandled and keeps
                    // bubbling.
                    if (btn!.Classes.Contains("au-abrir")) vm.Abrir(ar); else return;
                } else if (tag is ChequeoRow cq) {
                    if (btn!.Classes.Contains("au-quitar")) vm.QuitarPregunta(cq); else return;
                } else return;
                e.Handled = true;
            }, RoutingStrategies.Bubble);
            // Doble clic en el DataGrid: abre la fila seleccionada.
            var tabla = this.FindControl<DataGrid>("TablaAud");
            // If no control named TablaAud is found, no double-tap handler is attached.
            if (tabla is not null) {
                tabla.DoubleTapped += (_, _) => {
                    if (tabla.SelectedItem is AuditoriaRow row && DataContext is AuditoriasViewModel vm0) vm0.Abrir(row);
                };
            }
            // Escape cierra la ficha abierta.
            AddHandler(InputElement.KeyDownEvent, (_, e) => {
                // Escape is only marked handled while a card is open, so otherwise it keeps
                // bubbling.
                if (e.Key == Key.Escape && DataContext is AuditoriasViewModel vm && vm.FichaAbierta) { vm.FichaAbierta = false; e.Handled = true; }
            }, RoutingStrategies.Bubble);
        }
    }
}
