/*
 * Connects the work-order view's controls to its view model and moves a single shared form between
 * two scroll hosts. One bubbling Click handler routes clicks from any button to a view-model
 * action, chosen by the button's style class and the type of its Tag. Key handlers split Enter and
 * Escape between the suggestion boxes and the modal or confirmation. When the DataContext changes,
 * the view drops its old PropertyChanged subscription, subscribes to the new model, sets the cost
 * columns and places the form for the current modal state.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OrdenesTrabajoView : UserControl
{
    /// <summary>
    /// Kept so the previous view model's PropertyChanged handler can be removed when the
    /// DataContext is replaced.
    /// </summary>
    private OrdenesTrabajoViewModel? _vm;

    public OrdenesTrabajoView()
    {
        InitializeComponent();
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual fuente) return;
            if (DataContext is not OrdenesTrabajoViewModel vm) return;
            // The click source may be content inside a button, so the code walks up to the nearest
            // enclosing Button.
            var boton = fuente.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton is null) return;
            // Both the class and the Tag type must match, so a classed button with a different Tag
            // does nothing.
            if (boton.Classes.Contains("sug-cliente") && boton.Tag is Services.OtClienteSug c)
                vm.ElegirCliente(c);
            else if (boton.Classes.Contains("sug-producto") && boton.Tag is Services.OtProductoSug p)
                vm.ElegirProducto(p);
            else if (boton.Classes.Contains("quitar-item") && boton.Tag is OtItemVm i)
                vm.QuitarItem(i);
            else if (boton.Classes.Contains("fila-imprimir") && boton.Tag is OtFilaVm fi)
                vm.ImprimirFila(fi);
            else if (boton.Classes.Contains("fila-editar") && boton.Tag is OtFilaVm fe)
                vm.Editar(fe.Id);
            else if (boton.Classes.Contains("fila-anular") && boton.Tag is OtFilaVm fa)
                vm.PedirAnular(fa);
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        ClienteBusquedaBox.KeyDown += (_, e) =>
        {
            if (DataContext is not OrdenesTrabajoViewModel vm) return;
            // Enter is always consumed here, but Escape only when suggestions are open, so
            // otherwise it bubbles on to the view-level Escape handler.
            if (e.Key == Key.Enter)
            {
                vm.ClienteEnter();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && vm.ClienteSugerencias.Count > 0)
            {
                vm.CerrarSugerenciasCliente();
                e.Handled = true;
            }
        };
        ProductoBox.KeyDown += (_, e) =>
        {
            if (DataContext is OrdenesTrabajoViewModel vm && e.Key == Key.Escape
                                                          && vm.ProductoSugerencias.Count > 0)
            {
                vm.CerrarSugerenciasProducto();
                e.Handled = true;
            }
        };
        // El RUT se normaliza al salir del campo: escribirlo con puntos/guion
        // mientras se enfoca altera el cursor; al salir queda en formato canónico.
        RutBox.LostFocus += (_, _) =>
        {
            if (DataContext is OrdenesTrabajoViewModel vm) vm.RutSalio();
        };

        // Tocar una fila de la consulta abre la OT para editarla completa (datos + ítems).
        TablaConsulta.Tapped += (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not OrdenesTrabajoViewModel vm) return;
            var anc = v.GetSelfAndVisualAncestors().ToList();
            // Taps on a row's own buttons or checkbox are left to those controls, so a print or
            // annul click does not also open editing.
            if (anc.OfType<Button>().Any() || anc.OfType<CheckBox>().Any()) return; // botones y check propios
            var f = anc.OfType<DataGridRow>().FirstOrDefault()?.DataContext as OtFilaVm;
            if (f is not null) vm.Editar(f.Id);
        };
        
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not OrdenesTrabajoViewModel vm) return;
            // Each Escape closes one layer, the confirmation before the modal, and is marked
            // handled only if something closed.
            if (vm.ConfirmAbierto) vm.CancelarAnularCommand.Execute(null);
            else if (vm.ModalOtAbierto) vm.CerrarModalOtCommand.Execute(null);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);


        DataContextChanged += (_, _) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= AlCambiarVm;
            _vm = DataContext as OrdenesTrabajoViewModel;
            if (_vm is null) return;
            _vm.PropertyChanged += AlCambiarVm;
            var grilla = this.FindControl<DataGrid>("TablaItems");
            // Columns 3 to 5 of the items grid are shown only when PuedeCostos is true, and this
            // is set on each DataContext change.
            for (int i = 3; i <= 5; i++) grilla.Columns[i].IsVisible = _vm.PuedeCostos;
            
            UbicarFormulario();
        };
    }

    private void AlCambiarVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to ModalOtAbierto move the form; every other property is ignored.
        if (e.PropertyName != nameof(OrdenesTrabajoViewModel.ModalOtAbierto)) return;
        UbicarFormulario();
        if (_vm is { ModalOtAbierto: true })
            // Tras el layout del modal, arriba y a la vista: sin eso el foco de
            // "nueva OT" deja el scroll donde estaba, en la grilla de la consulta.
            Dispatcher.UIThread.Post(() =>
            {
                HostFormModal.ScrollToHome();
                ModalOt.Focus();
            });
    }

    /// <summary>Lleva el formulario al scroll activo (consulta o modal).</summary>
    private void UbicarFormulario()
    {
        // A control can have only one visual parent, so both hosts are cleared before the form is
        // placed; for example, opening the modal empties HostFormTab and puts the form in
        // HostFormModal.
        var destino = (_vm?.ModalOtAbierto ?? false) ? HostFormModal : HostFormTab;
        if (destino.Content == FormularioOt) return;
        HostFormTab.Content = null;
        HostFormModal.Content = null;
        destino.Content = FormularioOt;
    }
}
