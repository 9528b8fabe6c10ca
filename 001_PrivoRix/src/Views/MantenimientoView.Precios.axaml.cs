/*
 * Handles keyboard and focus events for price text boxes: Enter runs the view model's save-prices
 * command if it can execute, and focus changes add or remove a style class on the box's parent
 * panel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Diagnostics;

namespace PrivoRix.Views;

public partial class MantenimientoView
{
    private void Precio_KeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys return before Handled is set, so they keep their normal text-box behaviour.
        if (e.Key != Key.Enter) return;
        try
        {
            Debug.WriteLine("[MA] Precio_KeyDown Enter");
            if (ViewModel.GuardarPreciosCommand.CanExecute(null))
                ViewModel.GuardarPreciosCommand.Execute(null);
        }
        catch (System.Exception ex) { Debug.WriteLine($"[MA] Precio_KeyDown ERROR: {ex}"); }
        // This runs even when the command throws or cannot execute, so Enter never travels further
        // up the tree.
        e.Handled = true;
    }

    private void Precio_GotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is TextBox tb && tb.Parent is Panel p
            && p.Classes != null
            && !p.Classes.Contains("precios-row-focused")
            && tb.IsFocused == false)
        {
            p.Classes.Add("precios-row-focused");
        }
    }

    private void Precio_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.Parent is Panel p
            && p.Classes != null)
        {
            // If the class is absent, removing it leaves the collection unchanged.
            p.Classes.Remove("precios-row-focused");
        }
    }
}
