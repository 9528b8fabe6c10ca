/*
 * Code-behind for the production orders view. On construction it hides the amount columns when the
 * view model's VerValores is false. It also sends Escape to whichever dialog is open, turns row
 * button clicks and double-taps into view-model actions, and keeps the accent class of the four
 * filter buttons in step with Filtro. Each handler reads DataContext when its event fires, so
 * nothing runs until an OrdenesProduccionViewModel is set.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OrdenesProduccionView : UserControl
{
    public OrdenesProduccionView()
    {
        InitializeComponent();

        // Sin permiso de valores: ocultar las columnas con importes.
        var tabla = this.FindControl<DataGrid>("TablaOrdenes");
        // VerValores is read through the type, and this check runs only once, at construction.
        if (tabla != null && !OrdenesProduccionViewModel.VerValores)
        {
            // Columns are matched by header text, so renaming either header in the markup keeps
            // that column visible.
            foreach (var col in tabla.Columns.Where(c =>
                c.Header is "Total neto" or "Facturada"))
                col.IsVisible = false;
        }

        // Escape cierra el diálogo o la confirmación que esté abierta.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not OrdenesProduccionViewModel vm)
                return;
            // The first open flag in this chain wins: if both DeshacerAbierto and ModalAbierto are
            // true, one Escape cancels the undo dialog and a second closes the modal.
            if (vm.DeshacerAbierto) vm.CancelarDeshacerCommand.Execute(null);
            else if (vm.EntregaAbierta) vm.CerrarEntregaCommand.Execute(null);
            else if (vm.ConfirmGenerar) vm.CancelarGenerarCommand.Execute(null);
            else if (vm.ConfirmAnular) vm.CancelarAnularCommand.Execute(null);
            else if (vm.ConfirmTerminar) vm.CancelarTerminarCommand.Execute(null);
            else if (vm.ModalAbierto) vm.CerrarModalCommand.Execute(null);
            else return;
            // The key is marked handled only when something was closed; otherwise Escape keeps
            // bubbling.
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Acciones de los botones de cada fila, según su clase.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen
                || DataContext is not OrdenesProduccionViewModel vm)
                return;
            // The click source may be a visual inside the button, so this walks up to the nearest
            // Button, whose Tag must hold the row.
            var boton = origen.GetSelfAndVisualAncestors()
                .OfType<Button>().FirstOrDefault();
            if (boton?.Tag is not OrdenProdRow r) return;
            // A tagged button with none of these classes does nothing.
            if (boton.Classes.Contains("accion-ver")) vm.Ver(r);
            else if (boton.Classes.Contains("accion-terminar")) vm.TerminarFila(r);
            else if (boton.Classes.Contains("accion-anular")) vm.AnularFila(r);
            else if (boton.Classes.Contains("accion-imprimir")) vm.ImprimirFila(r);
            else if (boton.Classes.Contains("accion-entrega")) vm.EntregarFila(r);
        }, RoutingStrategies.Bubble);

        // Doble clic = abrir la orden.
        this.FindControl<DataGrid>("TablaOrdenes").DoubleTapped += (_, e) =>
        {
            if (DataContext is not OrdenesProduccionViewModel vm) return;
            if (e.Source is not Visual origen) return;
            // Same upward walk, stopping at the grid row whose DataContext is the order.
            if (origen.GetSelfAndVisualAncestors()
                    .OfType<DataGridRow>().FirstOrDefault()?.DataContext
                is OrdenProdRow r)
                vm.Ver(r);
        };

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not OrdenesProduccionViewModel vm) return;
            // Pills are refreshed immediately for the new view model, then again each time Filtro
            // changes.
            RefrescarPildoras();
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OrdenesProduccionViewModel.Filtro))
                    RefrescarPildoras();
            };
        };
    }

    private void RefrescarPildoras()
    {
        if (DataContext is not OrdenesProduccionViewModel vm) return;
        Marca("BtnHoy", "hoy");
        Marca("BtnSemana", "semana");
        Marca("BtnMes", "mes");
        Marca("BtnRango", "rango");

        void Marca(string nombre, string valor)
        {
            var b = this.FindControl<Button>(nombre);
            // When Filtro matches one of the four values, only that button gets accent; any other
            // value leaves all four plain.
            if (vm.Filtro == valor) b.Classes.Add("accent");
            else b.Classes.Remove("accent");
        }
    }
}
