/*
 * Code-behind for an Avalonia view that forwards user actions to the TareasFabricaViewModel found
 * in DataContext and does nothing when another context is set. The photo button opens a
 * single-image file picker and passes the chosen local path to the view model. A bubbling click
 * handler dispatches row buttons by Tag and CommandParameter, and Escape closes an open modal.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TareasFabricaView : UserControl
{
    public TareasFabricaView()
    {
        InitializeComponent();
        BotonFoto.Click += ImagenClic;
        // Registered on the control itself, so keys pressed in any child bubble up here unless a
        // child already marked them handled.
        AddHandler(KeyDownEvent, DialogoKeyDown, RoutingStrategies.Bubble);
        // Las etapas y las tareas llevan su fila en Tag y lo que hacen en CommandParameter.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (DataContext is not TareasFabricaViewModel vm || e.Source is not Button b) return;
            switch (b.Tag)
            {
                case EtapaTareasRow et: vm.Elegir(et); break;
                case TareaArbolRow t when b.CommandParameter is "editar": vm.Editar(t); break;
                case TareaArbolRow t when b.CommandParameter is "sub": vm.NuevaSubtarea(t); break;
                // Direction is a signed step: -1 moves the task up and 1 moves it down.
                case TareaArbolRow t when b.CommandParameter is "subir": vm.Mover(t, -1); break;
                case TareaArbolRow t when b.CommandParameter is "bajar": vm.Mover(t, 1); break;
                // Unmatched buttons return without setting Handled, so their click keeps bubbling.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    private async void ImagenClic(object? sender, RoutedEventArgs e)
    {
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

        // TryGetLocalPath returns null when the picked file has no local path, and such a choice
        // is ignored.
        var path = archivos[0].TryGetLocalPath();
        if (path is not null) vm.FijarFoto(path);
    }

    // Esc cierra el diálogo abierto (tarea / subtarea).
    private void DialogoKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is TareasFabricaViewModel vm && vm.ModalAbierto)
        {
            vm.CerrarCommand.Execute(null);
            e.Handled = true;
        }
    }
}
