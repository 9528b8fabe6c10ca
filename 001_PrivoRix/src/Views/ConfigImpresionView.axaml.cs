/*
 * Turns drags on the two guide borders into margin values: a press captures the pointer and
 * records the guide, moves over PapelPreview are converted to millimetres for the view model, and
 * release clears it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Arrastrar las guías azules del editor de papel fija los márgenes izquierdo y derecho.
public partial class ConfigImpresionView : UserControl
{
    /// <summary>
    /// Preview scale: 4 pixels per millimetre.
    /// </summary>
    private const double PxPorMm = 4d;
    private Border? _guiaActiva;

    public ConfigImpresionView()
    {
        InitializeComponent();
        foreach (var guia in new[] { GuiaIzquierda, GuiaDerecha })
        {
            guia.PointerPressed += (_, e) =>
            {
                _guiaActiva = guia;
                // Capture keeps move and release events on this guide even after the pointer
                // leaves it.
                e.Pointer.Capture(guia);
                e.Handled = true;
            };
            guia.PointerReleased += Guia_Released;
            guia.PointerMoved += Guia_Moved;
        }
    }

    private void Guia_Released(object? sender, PointerReleasedEventArgs e)
    {
        _guiaActiva = null;
        e.Pointer.Capture(null);
    }

    private void Guia_Moved(object? sender, PointerEventArgs e)
    {
        if (_guiaActiva == null || DataContext is not ConfigImpresionViewModel vm)
            return;
        double x = e.GetPosition(PapelPreview).X;
        double ancho = PapelPreview.Bounds.Width;
        // The right margin is measured from the preview's right edge: width 800, x 760 gives (800
        // - 760) / 4 = 10 mm.
        if (_guiaActiva == GuiaIzquierda)
            vm.FijarMargenIzqDesdeArrastre(x / PxPorMm);
        else
            vm.FijarMargenDerDesdeArrastre((ancho - x) / PxPorMm);
    }
}
