using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

/// <summary>Visor pantalla completa de fotos (fondo negro, imagen grande,
/// miniaturas y flechas). Es un UserControl: el que lo aloja decide la ventana.</summary>
public partial class VisorFotos : UserControl
{
    /// <summary>
    /// Loads the markup by hand; without it the view stays empty and the grid, its Escape binding
    /// and the AbrirRaton handler are never wired.
    /// </summary>
    public VisorFotos() { AvaloniaXamlLoader.Load(this); }

    /// <summary>Cerrar al pulsar fuera de la imagen.</summary>
    private void AbrirRaton(object? s, PointerPressedEventArgs e)
    { if (DataContext is PrivoRix.ViewModels.VisorFotosViewModel vm) vm.Cerrar.Execute(null); }
}
