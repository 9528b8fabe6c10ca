using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Pestaña ▦ Packs (packs/combos de productos) + modal de edición de un pack.</summary>
public partial class PacksPane : UserControl
{
    public PacksPane()
    {
        InitializeComponent();
        // Selecting a row opens it for editing at once. Selection also fires when it is cleared;
        // the type check in EditarFila ignores a null row.
        TablaPacks.SelectionChanged += (_, _) => EditarFila(TablaPacks.SelectedItem);
        // Evita que una fila se reordene (p.ej. al cambiar Activo) entre el señalar y el clic.
        TablaPacks.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
            (_, _) => TablaPacks.CanUserSortColumns = false,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Sorting comes back on release, so a click can never re-sort the rows between press and
        // release.
        TablaPacks.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent,
            (_, _) => TablaPacks.CanUserSortColumns = true,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);

        ResultadosGrid.AddHandler(Avalonia.Input.InputElement.DoubleTappedEvent, OnResultadoDoble);
        BuscadorBox.KeyDown += OnBuscadorKeyDown;
        // Tunnel routing lets Escape reach this pane before a focused TextBox or grid inside it
        // can handle the key.
        AddHandler(KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void EditarFila(object? fila)
    {
        if (fila is PackRow pack && DataContext is PacksViewModel vm)
            vm.Editar(pack);
    }

    /// <summary>
    /// Returns true only when an open modal was closed. Otherwise Escape is left unhandled for
    /// other handlers.
    /// </summary>
    private bool CerrarModalSiAbierto()
    {
        var vm = DataContext as PacksViewModel;
        if (vm == null || !vm.ModalAbierto) return false;
        vm.CerrarModalCommand.Execute(null);
        return true;
    }

    // Enter en el buscador = añadir.
    private void OnBuscadorKeyDown(object? _, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AgregarResultado();
        // Marking Enter handled keeps it from reaching other handlers after the result is added.
        e.Handled = true;
    }

    // Doble clic en un resultado = añadir.
    private void OnResultadoDoble(object? _, Avalonia.Interactivity.RoutedEventArgs e)
    {
        AgregarResultado();
    }

    private void OnKeyDown(object? _, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (CerrarModalSiAbierto()) e.Handled = true;
    }
}
