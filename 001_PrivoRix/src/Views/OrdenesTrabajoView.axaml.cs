using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Formulario de &oacute;rdenes de trabajo, en dos vistas del mismo formulario:
/// dentro de la pesta&ntilde;a y dentro de la ventana modal.
/// Una sola instancia atraviesa las dos: cambiar de sitio es mover el <c>Content</c> entre
/// <c>HostFormTab</c> y <c>HostFormModal</c> por c&oacute;digo (<see cref="UbicarFormulario"/>).
/// </summary>
public partial class OrdenesTrabajoView : UserControl
{
    private OrdenesTrabajoViewModel? _vm;

    public OrdenesTrabajoView()
    {
        InitializeComponent();

        // Visibilidad de columnas que la estructura fija del DataGrid no permite
        // enlazar con `IsVisible="{Binding ...}"` en el XAML.
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model first so it no longer raises events into this
            // view and does not keep it alive.
            if (_vm != null) _vm.PropertyChanged -= AlCambiarVm;
            _vm = DataContext as OrdenesTrabajoViewModel;
            if (_vm == null) return;

            _vm.PropertyChanged += AlCambiarVm;

            var grilla = this.FindControl<DataGrid>("TablaItems")!;
            // Columnas 4..6 (costos): visibles solo con permiso de costos.
            for (int i = 3; i <= 5; i++)
                    grilla.Columns[i].IsVisible = _vm.PuedeCostos;

            UbicarFormulario();
        };
    }

    /// <summary>
    /// Coloca <c>FormularioOt</c> en el anfitri&oacute;n que corresponde: el modal si la
    /// ventana est&aacute; abierta, la pesta&ntilde;a si no. El mismo control no
    /// puede vivir en los dos a la vez, as&iacute; que se quita del otro antes
    /// de ponerlo.
    /// </summary>
    private void UbicarFormulario()
    {
        var destino = _vm?.ModalOtAbierto == true ? HostFormModal : HostFormTab;
        // Returning early avoids detaching and reattaching the form, which would rebuild its
        // visual tree and lose focus.
        if (destino.Content == FormularioOt) return;
        // Both hosts are cleared because a control can have only one parent, and at start the form
        // may be in either host or in neither.
        HostFormTab.Content = null;
        HostFormModal.Content = null;
        destino.Content = FormularioOt;
    }

    /// <summary>Enter en cliente: selecciona el resaltado; Escape cierra las sugerencias.</summary>
    private void ClienteBusqueda_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not OrdenesTrabajoViewModel vm) return;
        // Enter is always handled here, even when no suggestions are shown.
        if (e.Key == Key.Enter) { vm.ClienteEnter(); e.Handled = true; }
        else if (e.Key == Key.Escape && vm.ClienteSugerencias.Count > 0)
        {
            // Escape is handled only while suggestions are shown; otherwise it bubbles up to
            // FormOt_KeyDown and closes the modal.
            vm.CerrarSugerenciasCliente(); e.Handled = true;
        }
    }
    private void Producto_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is OrdenesTrabajoViewModel vm
            && vm.ProductoSugerencias.Count > 0)
        {
            vm.CerrarSugerenciasProducto(); e.Handled = true;
        }
    }

    // RUT: autocompletar al salir del campo.
    private void Rut_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (DataContext is OrdenesTrabajoViewModel vm) vm.RutSalio();
    }

    // Escape cancela la pregunta de anular; si no, cierra el modal.
    private void FormOt_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not OrdenesTrabajoViewModel vm) return;
        // The open confirmation takes priority, so one Escape never closes both the question and
        // the modal.
        if (vm.ConfirmAbierto) vm.CancelarAnularCommand.Execute(null);
        else if (vm.ModalOtAbierto) vm.CerrarModalOtCommand.Execute(null);
        else return;
        e.Handled = true;
    }
}
