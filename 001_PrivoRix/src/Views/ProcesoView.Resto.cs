using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>What the drag pieces of <see cref="ProcesoView"/> call but none of them had.</summary>
public partial class ProcesoView
{
    /// <summary>
    /// Ends the drag on screen: the silhouette, the label and the drop mark leave the drag
    /// layer, the card gets its opacity back, auto-scroll stops and nothing is held any more.
    /// </summary>
    private void Limpiar()
    {
        _autoScroll?.Stop();
        _autoScroll = null;
        if (this.FindControl<Canvas>("CapaArrastre") is { } capa)
        {
            if (_marca is not null) capa.Children.Remove(_marca);
            if (_silueta is not null) capa.Children.Remove(_silueta);
            if (_letrero is not null) capa.Children.Remove(_letrero);
        }
        if (_fuenteCtl is not null) _fuenteCtl.Opacity = _opacidadAntes;
        _silueta = _letrero = _marca = null;
        _letreroTxt = null;
        _fuente = null;
        _fuenteCtl = null;
        _destino = null;
        _arrastrando = false;
        Cursor = null;
    }
}
