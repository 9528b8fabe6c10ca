/*
 * Keeps a floating card over the selected map pin and passes map clicks and pin drops to the
 * editor held in DataContext. Pin collection changes, Tarjeta changes and size changes all lead to
 * ReubicarTarjeta, which turns the pin's geographic point into screen coordinates through Mapa and
 * keeps the card inside its layer.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Editor de ubicación por cliente para uno o varios pines en el mismo mapa.
/// </summary>
public partial class UbicacionesClienteView : UserControl
{
    UbicacionesClienteEditor? _editor;

    UbicacionesClienteEditor? Editor => DataContext as UbicacionesClienteEditor;

    void AlCambiarPines(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(ReubicarTarjeta);

    void AlCambiarEditor(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UbicacionesClienteEditor.Tarjeta))
        {
            ReubicarTarjeta();
            // Runs once now and again once queued UI work has run, when the card's Bounds may
            // reflect its new content.
            Avalonia.Threading.Dispatcher.UIThread.Post(ReubicarTarjeta);
        }
        else if (e.PropertyName == nameof(UbicacionesClienteEditor.AgregandoPin)) AplicarCursor();
    }

    /// <summary>Coloca la tarjeta del pin seleccionado centrada sobre él.</summary>
    void ReubicarTarjeta()
    {
        var t = Editor?.Tarjeta;
        if (t == null) return;
        Point p = Mapa.APantalla(t.Pin.Punto);
        double w = Tarjeta.Bounds.Width > 0 ? Tarjeta.Bounds.Width : Tarjeta.Width;
        // Before the card is measured its Bounds are zero, so its set Width and a 220 height are
        // used instead.
        double h = Tarjeta.Bounds.Height > 0 ? Tarjeta.Bounds.Height : 220;
        double ancho = CapaTarjeta.Bounds.Width > 0 ? CapaTarjeta.Bounds.Width : Mapa.Bounds.Width;
        double alto = CapaTarjeta.Bounds.Height > 0 ? CapaTarjeta.Bounds.Height : Mapa.Bounds.Height;
        // Centers the card on the pin, with a 6 margin: a pin at x=100 with a 200-wide card gives
        // 0, clamped to 6; Max keeps the upper limit at least 6 when the layer is narrower than
        // the card.
        double izq = System.Math.Clamp(p.X - w / 2, 6, System.Math.Max(6, ancho - w - 6));
        double arriba = p.Y - 44 - h;                       // prefiere arriba del pin (deja aire)
        // The card's bottom edge sits 44 above the pin; if its top would be above 6, the card goes
        // 10 below the pin.
        double top = arriba >= 6 ? arriba : p.Y + 10;       // si no cabe, abajo
        top = System.Math.Clamp(top, 6, System.Math.Max(6, alto - h - 6));
        Canvas.SetLeft(Tarjeta, izq);
        Canvas.SetTop(Tarjeta, top);
    }

    void AlClicEnMapa(GeoPunto punto, PinMapa pin) => Editor?.ClicEnMapa(punto, pin);
    void AlSoltarPin(PinMapa pin, GeoPunto destino) => Editor?.PinSoltado(pin, destino);

    void AlCambiarTamanoAjuste(object s, SizeChangedEventArgs e) => ReubicarTarjeta();
    void AlCambiarTamanoTarjeta(object s, SizeChangedEventArgs e) => ReubicarTarjeta();
}
