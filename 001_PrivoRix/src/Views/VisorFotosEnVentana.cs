using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Pone el visor de fotos SOBRE la ventana que lo aloja (capa superpuesta),
/// en vez de abrir otra ventana. Quien lo use coloca este control y le asigna el
/// VisorFotosViewModel (DataContext); al volverse visible se superpone la foto a
/// pantalla completa y al cerrarse (Escape / botón) desaparece.</summary>
public class VisorFotosEnVentana : Control
{
    private VisorFotos? _visor;
    private OverlayLayer? _capa;
    private VisorFotosViewModel? _vm;

    private void AlCambiar(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(VisorFotosViewModel.Abierto)) Revisar(); }

    private void Revisar()
    {
        if (_vm is { Abierto: true } && VisualRoot is not null) Poner();
        else Sacar();
    }

    private void Poner()
    {
        // Guards against stacking a second visor when Abierto is raised again while it is already
        // shown.
        if (_visor is not null) return;
        // The overlay layer exists only once the control is attached to a window; if none is found
        // the visor is not shown.
        _capa = OverlayLayer.GetOverlayLayer(this);
        if (_capa is null) return;
        _visor = new VisorFotos { DataContext = _vm };
        Ajustar();
        _capa.Children.Add(_visor);
        // Subscribes after the first size is set so later window resizes keep the visor covering
        // the whole layer.
        _capa.PropertyChanged += AlCambiarCapa;
    }

    /// <summary>La capa ocupa toda la ventana; el visor se ajusta a ella para cubrirlo entero.</summary>
    private void AlCambiarCapa(object? s, AvaloniaPropertyChangedEventArgs e)
    { if (e.Property == BoundsProperty) Ajustar(); }

    private void Ajustar()
    {
        if (_visor is null || _capa is null) return;
        _visor.Width = _capa.Bounds.Width;
        _visor.Height = _capa.Bounds.Height;
    }

    private void Sacar()
    {
        if (_visor is null) return;
        if (_capa is not null)
        {
            // Unsubscribing before dropping the reference keeps the layer from holding this
            // control and resizing a removed visor.
            _capa.PropertyChanged -= AlCambiarCapa;
            _capa.Children.Remove(_visor);
        }
        _visor = null;
        _capa = null;
    }
}
