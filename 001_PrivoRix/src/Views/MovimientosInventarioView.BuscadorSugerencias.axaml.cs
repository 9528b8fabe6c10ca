/*
 * Connects the inventory movements view to its view model for keyboard handling and focus in the
 * product search and its suggestion list. When the DataContext changes, the view drops its
 * handlers from the old view model and subscribes to the new one. It also asks the view model to
 * auto-load its query, both on that change and on attach to the visual tree. Key presses in the
 * search box, in the suggestion list and on the whole view become search, accept, cancel, refresh
 * and delete calls. The view model asks for focus through MensajeFocus, which this view reads and
 * then clears.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MovimientosInventarioView : UserControl
{
    private TextBox? _buscadorBox;
    private ListBox? _listaSugerencias;
    private MovimientosInventarioViewModel? _vm;

    /// <summary>
    /// The named controls are looked up once, here; the null-forgiving event hookups below assume
    /// the markup defines BuscadorBox and ListaSugerencias.
    /// </summary>
    public MovimientosInventarioView()
    {
        InitializeComponent();
        _buscadorBox = this.FindControl<TextBox>("BuscadorBox");
        _listaSugerencias = this.FindControl<ListBox>("ListaSugerencias");

        DataContextChanged += (_, _) =>
        {
            CablearVm();
            TryAutoCargarConsulta();
        };
        if (DataContext != null) CablearVm();
        AttachedToVisualTree += (_, _) => TryAutoCargarConsulta();

        _buscadorBox!.KeyDown += BuscadorBox_KeyDown;
        _listaSugerencias!.KeyDown += ListaSugerencias_KeyDown;
        _listaSugerencias!.DoubleTapped += ListaSugerencias_DoubleTapped;
    }

    private void TryAutoCargarConsulta()
    {
        // The call is discarded without awaiting it, and nothing is called when no view model is
        // wired.
        _ = _vm?.AutoCargarConsultaAsync();
    }

    private ComboBox? _cmbSucursal;

    private void CablearVm()
    {
        // Old subscriptions are removed first, so a replaced view model can no longer move focus
        // in this view.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= Vm_PropertyChanged;
            if (_vm.Lineas is INotifyCollectionChanged oldN)
                oldN.CollectionChanged -= Lineas_CollectionChanged;
        }

        // Any DataContext of another type leaves _vm null, and every key handler then returns
        // early.
        _vm = DataContext as MovimientosInventarioViewModel;

        if (_vm is not null)
        {
            _vm.PropertyChanged += Vm_PropertyChanged;
            if (_vm.Lineas is INotifyCollectionChanged n)
                n.CollectionChanged += Lineas_CollectionChanged;
            _buscadorBox?.Focus();
        }
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MovimientosInventarioViewModel.MensajeFocus)) return;
        if (_vm is null || string.IsNullOrEmpty(_vm.MensajeFocus)) return;
        switch (_vm.MensajeFocus)
        {
            case "BuscarProducto":
                _buscadorBox?.Focus();
                _buscadorBox?.SelectAll();
                break;
            case "NumeroMovimiento":
                var nm = this.FindControl<TextBox>("NumMovBox");
                nm?.Focus();
                nm?.SelectAll();
                break;
            case "DetalleFiltro":
                var dt = this.FindControl<TextBox>("DetalleFiltroBox");
                dt?.Focus();
                dt?.SelectAll();
                break;
        }
        _vm.MensajeFocus = "";
    }

    private void Lineas_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
    }



    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_vm is null) return;

        switch (e.Key)
        {
            case Key.F5:
                _ = _vm.ActualizarGridAsync();
                e.Handled = true;
                break;
            // HasFlag matches Ctrl+Delete even when other modifiers are also held.
            case Key.Delete when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                _ = _vm.BorrarSeleccionadasAsync();
                e.Handled = true;
                break;
            case Key.Up when e.KeyModifiers.HasFlag(KeyModifiers.Alt) && _listaSugerencias?.IsVisible == true:
                _vm.MensajeFocus = "";
                _cmbSucursal?.Focus();
                e.Handled = true;
                break;
            case Key.Escape when _vm.ListaSugerenciasVisible:
                _vm.CancelarBusqueda();
                e.Handled = true;
                break;
        }
    }

    // ── búsqueda/sugerencias ──

    private void BuscadorBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        switch (e.Key)
        {
            // Entering the list with no selection picks index 0, so Enter can accept right away.
            case Key.Down when _vm.ListaSugerenciasVisible:
                _listaSugerencias?.Focus();
                if (_vm.Sugerencias.Count > 0 && _listaSugerencias!.SelectedIndex < 0)
                    _listaSugerencias.SelectedIndex = 0;
                e.Handled = true;
                break;

            // Marking Tab as handled keeps focus in the box while the search runs; Shift+Tab is
            // not matched and keeps normal navigation.
            case Key.Tab when !e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                _ = _vm.BuscarAsync();
                e.Handled = true;
                break;

            case Key.Enter:
                _ = _vm.BuscarAsync();
                e.Handled = true;
                break;

            case Key.Escape when _vm.ListaSugerenciasVisible:
                _vm.CancelarBusqueda();
                e.Handled = true;
                break;
        }
    }

    private void ListaSugerencias_KeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        switch (e.Key)
        {
            // SelectedIndex of -1 (nothing selected) or 0 both match here; because of case order,
            // the Alt case below is reached only when the index is above 0.
            case Key.Up when _listaSugerencias!.SelectedIndex <= 0:
                _cmbSucursal?.Focus();
                e.Handled = true;
                break;
            case Key.Up when e.KeyModifiers.HasFlag(KeyModifiers.Alt):
                _cmbSucursal?.Focus();
                e.Handled = true;
                break;

            // Enter is consumed even when nothing is selected.
            case Key.Enter:
                if (_vm.SugerenciaSeleccionada != null)
                    _vm.AceptarSugerencia(_vm.SugerenciaSeleccionada);
                e.Handled = true;
                break;

            case Key.Escape:
            case Key.Back:
                _vm.CancelarBusqueda();
                _buscadorBox?.Focus();
                e.Handled = true;
                break;

            case Key.Tab:
                _ = _vm.BuscarAsync();
                e.Handled = true;
                break;

            // Other keys send focus back to the search box without setting Handled.
            default:
                _buscadorBox?.Focus();
                break;
        }
    }

    /// <summary>
    /// A double tap accepts the current suggestion the same way Enter does.
    /// </summary>
    private void ListaSugerencias_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm?.SugerenciaSeleccionada != null)
            _vm.AceptarSugerencia(_vm.SugerenciaSeleccionada);
    }
}
