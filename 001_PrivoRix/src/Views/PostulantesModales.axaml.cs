/*
 * Copies the applicant view model's message text or contract preview to the window clipboard,
 * doing nothing when the DataContext is another type, the text is blank, or no clipboard is
 * reachable, and logs failures.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PostulantesModales : UserControl
{
    private async void CopiarMensaje(object? sender, RoutedEventArgs e)
    {
        // Whitespace-only text counts as empty, but the untrimmed text is what gets copied.
        if (DataContext is not PostulantesViewModel vm || vm.MensajeTexto.Trim().Length == 0) return;
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip == null) return;
        try
        {
            await clip.SetTextAsync(vm.MensajeTexto);
            vm.AvisarCopiado();
        }
        catch (System.Exception ex) { Bitacora.Escribir("Postulantes.CopiarMensaje", ex); }
    }

    private async void CopiarContrato(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PostulantesViewModel vm || vm.GenPreview.Trim().Length == 0) return;
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip == null) return;
        try
        {
            await clip.SetTextAsync(vm.GenPreview);
            // Resets the error flag so the success text is not shown as an error.
            vm.GenEsError = false;
            vm.GenMsg = "Contrato copiado al portapapeles.";
        }
        catch (System.Exception ex) { Bitacora.Escribir("Postulantes.CopiarContrato", ex); }
    }
}
