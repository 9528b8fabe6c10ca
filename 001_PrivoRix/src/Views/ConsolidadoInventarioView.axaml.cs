/*
 * Code-behind key and text handlers for the consolidated inventory view, each forwarding to a
 * command on the view model held in DataContext: typed text is filtered to numeric fragments,
 * Enter runs search, kardex search or save, and Escape closes whichever modal is open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Text.RegularExpressions;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConsolidadoInventarioView : UserControl
{
    // Acepta punto ('.') o coma (',') como separador de decimales.
    // Una sola cadena de caracteres inválidos sin ningún dígito es rechazada.
    private static readonly Regex DigitsParcialRegex = new(@"^(\d+([.,]\d*)?)?$");

    /// <summary>
    /// Only the inserted fragment is tested, not the whole box text; "12" or "3,5" pass, while "a"
    /// is blocked by marking the event handled. Null text counts as empty and passes.
    /// </summary>
    private void ValidarDigitos(object? sender, TextInputEventArgs e)
    {
        // Rechazar texto no-dígitos cuando no contiene ningún número
        if (!DigitsParcialRegex.IsMatch(e.Text ?? ""))
            e.Handled = true;
    }

    private void OnBuscarKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && DataContext is ConsolidadoInventarioViewModel vm)
            vm.BuscarCommand.Execute(null);
    }

    private void OnBuscarKardexKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && DataContext is ConsolidadoInventarioViewModel vm)
            vm.BuscarKardexCommand.Execute(null);
    }

    private void OnGuardarEdicionKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is not ConsolidadoInventarioViewModel vm) return;
        vm.GuardarEdicionCommand.Execute(null);
        e.Handled = true;
    }

    private void OnEscapeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ConsolidadoInventarioViewModel vm) return;
        // The edit modal is checked first, so Escape closes it before the movements modal; with
        // neither open the event stays unhandled for other handlers.
        if (vm.ModalEdicionAbierto)
            vm.CancelarEdicionCommand.Execute(null);
        else if (vm.ModalMovAbierto)
            vm.CerrarMovimientosCommand.Execute(null);
        else
            return;
        e.Handled = true;
    }
}
