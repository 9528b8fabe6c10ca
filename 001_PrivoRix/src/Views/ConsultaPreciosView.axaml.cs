using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using System;
using System.ComponentModel;

namespace PrivoRix.Views;

// ConsultaPreciosView.axaml.cs — code-behind del consultor de precios. Reenfoca la caja
// de búsqueda tras cada acción, lleva la selección con las flechas y mantiene visible la
// sugerencia activa con scroll automático.

public partial class ConsultaPreciosView : UserControl
{
    public ConsultaPreciosView()
    {
        InitializeComponent();
        // AttachedToVisualTree no es un evento enrutado: se engancha aquí, no en el XAML.
        ItemsSugerencias.AttachedToVisualTree += Rejilla_AttachedToVisualTree;
    }

    // ── Foco ──

    /// <summary>Reenfoca la caja de búsqueda. Hace falta tras limpiar/elegir.</summary>
    private void Enfocar() => CajaBusqueda.Focus();

    /// <summary>Deja seleccionado el contenido de la caja: lo siguiente que se escriba o
    /// se lea no se concatena con el texto anterior.</summary>
    private void SeleccionarTodo() => CajaBusqueda.SelectAll();

    private void AlCargar(object? sender, RoutedEventArgs e)
    {
        Enfocar();
    }

    // ── Scroll automático ──
    //
    // Mantiene a la vista la sugerencia activa cuando la selección se mueve con las flechas.

    private ConsultaPreciosViewModel? _vm;

    /// <summary>
    /// Only IndiceActivo changes trigger scrolling; a negative index means no suggestion is
    /// highlighted, so nothing is brought into view.
    /// </summary>
    private void AlCambiarVm(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm == null || e.PropertyName != nameof(ConsultaPreciosViewModel.IndiceActivo))
            return;
        if (_vm.IndiceActivo < 0)
            return;

        // En el hilo de UI y con un turno de margen, para que el repintado de la pista ya
        // haya creado el contenedor antes de pedir que se vea.
        Dispatcher.UIThread.Post(() =>
        {
            // Reads IndiceActivo again when the post runs, so rapid arrow presses scroll to the
            // latest index, not the one that raised the event; a null container is skipped.
            var cont = ItemsSugerencias.ContainerFromIndex(_vm.IndiceActivo);
            cont?.BringIntoView();
        }, DispatcherPriority.Background);
    }

    // ── Teclado ──

    private void Raiz_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Until the view is attached there is no view model, so keys pass through untouched.
        if (_vm == null)
            return;
        switch (e.Key)
        {
            case Avalonia.Input.Key.Down:
                _vm.Mover(+1);
                // Marked handled so the TextBox does not also move its caret with the arrow keys.
                e.Handled = true;
                break;
            case Avalonia.Input.Key.Up:
                _vm.Mover(-1);
                e.Handled = true;
                break;
            case Avalonia.Input.Key.Enter:
                _vm.Aceptar();
                // After accepting, the text stays selected so the next scan replaces it instead of
                // appending to it.
                SeleccionarTodo();
                e.Handled = true;
                break;
            case Avalonia.Input.Key.Escape:
                _vm.Limpiar();
                e.Handled = true;
                break;
        }
    }

    // ── Selección con el ratón ──
    //
    // Que un clic devuelva el foco a la caja. Sin eso, tras tocar una sugerencia el foco se
    // queda en ella y la lectura siguiente ya no tendría dónde escribir.

    private void AlSoltar_RaizSugerencia(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // Posted at background priority so focus returns after the button click has taken it.
        Dispatcher.UIThread.Post(Enfocar, DispatcherPriority.Background);
    }

    private void Rejilla_AttachedToVisualTree(object? sender, EventArgs e)
    {
        // Observa el VM del control para seguir el movimiento del resaltado.
        if (_vm != null)
            _vm.PropertyChanged -= AlCambiarVm;
        // Detaching from the previous view model first keeps repeated attachments from subscribing
        // AlCambiarVm twice.
        _vm = DataContext as ConsultaPreciosViewModel;
        if (_vm != null)
            _vm.PropertyChanged += AlCambiarVm;
    }
}
