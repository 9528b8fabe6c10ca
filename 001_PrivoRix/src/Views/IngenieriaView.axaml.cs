/*
 * Code-behind that forwards user actions to the IngenieriaViewModel in DataContext: the load
 * button opens the native file picker and passes the chosen local path on, a list double-click
 * opens a document row, and Escape closes the open panel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class IngenieriaView : UserControl
{
    private static Action<object>? accionDocumento;

    /// <summary>Botón "+ Cargar ..." → explorador de archivos nativo.</summary>
    private async void Cargar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not IngenieriaViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        // Bails out when the control has no top-level window or storage provider, so no picker
        // appears.
        if (top?.StorageProvider is not { } sp) return;

        var files = await sp.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Archivo de la revisión",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("PDF o imagen")
                { Patterns = new[] { "*.pdf", "*.jpg", "*.jpeg", "*.png", "*.dwg", "*.dxf" } },
                Avalonia.Platform.Storage.FilePickerFileTypes.All,
            },
        });

        if (files.Count > 0)
        {
            // Null for picks without a local filesystem path; those are silently ignored.
            var ruta = files[0].TryGetLocalPath();
            if (ruta != null) vm.ArchivoElegido(ruta);
        }
    }

    /// <summary>Doble click en la lista: abre el documento seleccionado.</summary>
    private void AbrirDoc(object? x)
    {
        // Anything other than a DocumentoRow is ignored.
        if (x is DocumentoRow r && DataContext is IngenieriaViewModel vm)
            vm.AbrirDocumento(r);
    }

    private void Tecla(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not IngenieriaViewModel vm) return;
        // The change panel is checked first, so one Escape closes only it even if a document is
        // also open.
        if (vm.CambioAbierto) vm.CerrarCambioCommand.Execute(null);
        else if (vm.DocAbierto) vm.CerrarDocumentoCommand.Execute(null);
        else return;
        // Set only after something closed, so an unused Escape keeps bubbling to parent handlers.
        e.Handled = true;
    }
}
