using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TareasFabricaView : UserControl
{
    private async void ImagenClic(object? sender, RoutedEventArgs e)
    {
        // Bails out before opening the picker when no view model is attached, so a chosen file is
        // never lost.
        if (DataContext is not TareasFabricaViewModel vm) return;
        var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (sp is null) return;

        var archivos = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Foto de referencia de la tarea",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Imágenes") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.heic", "*.webp" } } },
        });
        if (archivos.Count == 0) return;

        // TryGetLocalPath returns null for picks with no local file path (e.g. sandboxed or remote
        // storage); those picks are dropped without a message.
        var path = archivos[0].TryGetLocalPath();
        if (path is not null) vm.FijarFoto(path);
    }

    // Esc cierra el diálogo abierto (tarea / subtarea).
    private void DialogoKeyDown(object? sender, KeyEventArgs e)
    {
        // Only while a dialog is open, so Esc elsewhere keeps its normal handling.
        if (e.Key == Key.Escape && DataContext is TareasFabricaViewModel vm && vm.ModalAbierto)
        {
            vm.CerrarCommand.Execute(null);
            e.Handled = true;
        }
    }
}
