/*
 * Connects the client map view to its GeoClientesViewModel. Map gestures, button clicks and Escape
 * are forwarded to the view model. In return, the view hands the view model delegates for saving a
 * map image and copying text. Changes to the view model's properties drive three things: placing
 * the floating card next to the selected pin, counting the status chips that are scrolled out of
 * sight, and switching the window in and out of full screen. Any handler that runs while no view
 * model is bound does nothing.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Geomarketing: mapa de clientes con pins, territorios, chips de estado y filtros guardados.</summary>
public partial class GeoClientesView : UserControl
{
    /// <summary>
    /// Current view model, or null when DataContext is something else. Every handler checks it
    /// before use.
    /// </summary>
    private GeoClientesViewModel? _vm;
    /// <summary>
    /// Window state to restore when full screen is turned off. It is set only when full screen is
    /// turned on.
    /// </summary>
    private WindowState _estadoPrevio;

    public GeoClientesView()
    {
        InitializeComponent();
        // Each map event is passed straight to the view model. With no view model bound, the event
        // is dropped.
        Mapa.PinPulsado += p => _vm?.SeleccionarPin(p);
        // A click on empty map closes the card only while it is not being edited, so edits in
        // progress are not lost.
        Mapa.FondoPulsado += () => { if (_vm is { EditandoTarjeta: false }) _vm.CerrarTarjeta(); };
        Mapa.TerritorioPulsado += t => _vm?.TerritorioPulsado(t);
        Mapa.DibujoTerminado += puntos => _vm?.DibujoTerminado(puntos);
        Mapa.PinMovido += (pin, destino) => _vm?.PinSoltado(pin, destino);
        Mapa.VistaCambiada += ReubicarTarjeta;
        Tarjeta.SizeChanged += (_, _) => ReubicarTarjeta();
        SizeChanged += (_, _) => ReubicarTarjeta();

        // la rueda desplaza los chips en horizontal
        ScrollEstados.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            // Only mainly vertical wheel motion is remapped. Horizontal motion is left to the
            // scroll viewer's own handling.
            if (Math.Abs(e.Delta.Y) <= Math.Abs(e.Delta.X)) return;
            var max = Math.Max(0, ScrollEstados.Extent.Width - ScrollEstados.Viewport.Width);
            if (max <= 0) return;
            // Each wheel notch moves 50 units, clamped to the scrollable range. For example, with
            // offset 20 and Delta.Y = 1, the result is Clamp(-30, 0, max) = 0.
            ScrollEstados.Offset = new Vector(Math.Clamp(ScrollEstados.Offset.X - e.Delta.Y * 50, 0, max), 0);
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        ScrollEstados.ScrollChanged += (_, _) => ContarEstadosOcultos();
        // Posted at Background priority so the count runs after the size change has been laid out,
        // not against stale positions.
        ScrollEstados.SizeChanged += (_, _) => Dispatcher.UIThread.Post(ContarEstadosOcultos, DispatcherPriority.Background);

        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && _vm != null)
            {
                _vm.Escape();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // botones de enlaces, categorías, chips, filtros y colores: la acción va por la clase y el Tag
        AddHandler(Button.ClickEvent, async (_, e) =>
        {
            if (e.Source is not Visual v || _vm == null) return;
            // The click source can be content inside the button, so the nearest Button ancestor
            // (or the source itself) is found.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (b == null) return;
            if (b.Classes.Contains("abrir-url") && b.Tag is string url && url.Length > 0)
            {
                var top = TopLevel.GetTopLevel(this);
                if (top == null || !Uri.TryCreate(url, UriKind.Absolute, out var uriG)) return;
                // Launch failures are ignored, so a bad link does not break the view.
                try { await top.Launcher.LaunchUriAsync(uriG); } catch { /* sin navegador/ruta válida */ }
            }
            else if (b.Classes.Contains("cat-item") && b.Tag is CategoriaGeo c) _vm.FiltrarPorCategoria(c.Clave);
            else if (b.Classes.Contains("chip-estado") && b.Tag is CategoriaGeo ce) _vm.AlternarEstado(ce.Clave);
            else if (b.Classes.Contains("filtro-aplicar") && b.Tag is FiltroGeo f) _vm.AplicarFiltroGuardado(f);
            else if (b.Classes.Contains("filtro-borrar") && b.Tag is FiltroGeo fb) _vm.EliminarFiltroGuardado(fb);
            else if (b.Classes.Contains("terr-color") && b.Tag is string hex) _vm.ElegirColorTerritorio(hex);
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhooks the previous view model first, so it stops notifying this view and stops holding
        // delegates that point to it.
        if (_vm != null)
        {
            _vm.PropertyChanged -= AlCambiarVm;
            _vm.GuardarImagenMapa = null;
            _vm.CopiarTexto = null;
        }
        _vm = DataContext as GeoClientesViewModel;
        if (_vm == null) return;
        _vm.PropertyChanged += AlCambiarVm;
        _vm.GuardarImagenMapa = GuardarImagen;
        _vm.CopiarTexto = async t =>
        {
            var tl = TopLevel.GetTopLevel(this)?.Clipboard;
            if (tl != null) await tl.SetTextAsync(t);
        };
        ReubicarTarjeta();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // salir de la vista aunque se quede en pantalla completa: la ventana vuelve a su tamaño
        if (_vm is { PantallaCompleta: true }) _vm.PantallaCompleta = false;
        base.OnDetachedFromVisualTree(e);
    }

    private void AlCambiarVm(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(GeoClientesViewModel.PinSeleccionado) or nameof(GeoClientesViewModel.EditandoTarjeta))
            Dispatcher.UIThread.Post(ReubicarTarjeta);
        else if (e.PropertyName == nameof(GeoClientesViewModel.ChipsEstado))
            Dispatcher.UIThread.Post(ContarEstadosOcultos, DispatcherPriority.Background);
        else if (e.PropertyName == nameof(GeoClientesViewModel.PantallaCompleta)
                 && TopLevel.GetTopLevel(this) is Window w && _vm != null)
        {
            if (_vm.PantallaCompleta)
            {
                // If the window is already full screen, Normal is stored instead, so that leaving
                // full screen actually exits it.
                _estadoPrevio = w.WindowState == WindowState.FullScreen ? WindowState.Normal : w.WindowState;
                w.WindowState = WindowState.FullScreen;
            }
            else w.WindowState = _estadoPrevio;
        }
    }

    /// <summary>Cuenta los chips que no caben en la barra para el «+N».</summary>
    private void ContarEstadosOcultos()
    {
        var vp = ScrollEstados.Viewport.Width;
        var ocultos = 0;
        if (vp > 0)
            foreach (var c in ScrollEstados.GetVisualDescendants().OfType<Button>()
                         .Where(b => b.Classes.Contains("chip-estado")))
            {
                var p = c.TranslatePoint(new Point(0, 0), ScrollEstados);
                if (p == null) continue;
                // A chip counts as hidden when its centre lies outside the viewport. For example,
                // with a viewport of 300, a chip at X = 280 with width 60 has its centre at 310,
                // so it is hidden.
                if (p.Value.X + c.Bounds.Width / 2 < 0 || p.Value.X + c.Bounds.Width / 2 > vp) ocultos++;
            }
        var txt = ocultos > 0 ? $"+{ocultos}" : "Ver todos";
        // The label is assigned only when the text differs, which avoids redundant updates.
        if (MasEstados.Text != txt) MasEstados.Text = txt;
    }

    /// <summary>Coloca la tarjeta junto al pin activo, dentro de los límites de la vista.</summary>
    private void ReubicarTarjeta()
    {
        var pin = _vm?.PinSeleccionado;
        if (pin == null) return;
        var p = Mapa.APantalla(pin.Punto);
        // Before the first layout Bounds is zero, so the declared Width and an assumed height of
        // 300 are used instead.
        var w = Tarjeta.Bounds.Width > 0 ? Tarjeta.Bounds.Width : Tarjeta.Width;
        var h = Tarjeta.Bounds.Height > 0 ? Tarjeta.Bounds.Height : 300;
        var size = Bounds;
        // Centres the card horizontally on the pin, keeping an 8-pixel margin. For example, with
        // pin X = 20 and w = 200, the raw value is -80, which is clamped to 8.
        var left = Math.Clamp(p.X - w / 2, 8, Math.Max(8, size.Width - w - 8));
        var arriba = p.Y - 44 - h;
        // The card is preferred 44 pixels above the pin. If it would end above the 8-pixel margin,
        // it goes 12 pixels below the pin instead.
        var top = arriba >= 8 ? arriba : p.Y + 12;
        top = Math.Clamp(top, 8, Math.Max(8, size.Height - h - 8));
        Canvas.SetLeft(Tarjeta, left);
        Canvas.SetTop(Tarjeta, top);
    }

    /// <summary>Guarda el mapa tal y como se ve.</summary>
    private bool GuardarImagen(string ruta)
    {
        try
        {
            // The bitmap is sized in device pixels and its DPI is scaled by the same factor, so
            // the image matches the on-screen sharpness. Each dimension is at least 1 pixel.
            var dpi = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            using var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new PixelSize((int)Math.Max(1, Mapa.Bounds.Width * dpi), (int)Math.Max(1, Mapa.Bounds.Height * dpi)),
                new Vector(96 * dpi, 96 * dpi));
            rtb.Render(Mapa);
            rtb.Save(ruta, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            return true;
        }
        catch (Exception ex) { Bitacora.Escribir("GeoClientes imprimir mapa", ex); return false; }
    }
}
