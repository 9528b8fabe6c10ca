using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    // Vista de Geo Clientes. Une el lienzo del mapa con la barra de estados y la tarjeta
    // de creación/edición del pin. La tarjeta se ubica con absolutos sobre el mapa: encima
    // del pin cuando cabe y debajo cuando no, y se recoloca al cambiar el pin o los tamaños.
    public partial class GeoClientesView : UserControl
    {
        private GeoClientesViewModel? _vm;
        private WindowState _estadoPrevio = WindowState.Normal;

        private void AlCambiarVm(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(GeoClientesViewModel.PinSeleccionado):
                case nameof(GeoClientesViewModel.EditandoTarjeta):
                    // Posting defers placement until after layout, so the card's Bounds reflect
                    // the new pin or edit content.
                    Dispatcher.UIThread.Post(ReubicarTarjeta);
                    break;
                case nameof(GeoClientesViewModel.ChipsEstado):
                    // La barra de chips termina de distribuirse tras la pasada de layout: se
                    // recuentan los ocultos con prioridad de fondo.
                    Dispatcher.UIThread.Post(ContarEstadosOcultos, DispatcherPriority.Background);
                    break;
                case nameof(GeoClientesViewModel.PantallaCompleta):
                    // El flag gobierna la ventana real: al salir de pantalla completa se
                    // vuelve al estado que tenía la ventana antes.
                    Window? ventana = TopLevel.GetTopLevel(this) as Window;
                    if (ventana != null && _vm != null)
                    {
                        if (_vm.PantallaCompleta)
                        {
                            // If the window is already full screen when the flag turns on, Normal
                            // is stored instead, so turning the flag off still leaves full screen.
                            _estadoPrevio = ventana.WindowState == WindowState.FullScreen
                                ? WindowState.Normal : ventana.WindowState;
                            ventana.WindowState = WindowState.FullScreen;
                        }
                        else
                        {
                            ventana.WindowState = _estadoPrevio;
                        }
                    }
                    break;
            }
        }

        // Posiciona la tarjeta encima del pin seleccionado (o debajo si no cabe), en
        // coordenadas de la propia vista y sin salirse de sus márgenes.
        private void ReubicarTarjeta()
        {
            PinMapa? p = _vm?.PinSeleccionado;
            if (p == null) return;
            Point pantalla = Mapa.APantalla(p.Punto);
            // Before the card's first measure its Bounds are zero. The declared Width and a 300
            // height stand in so the first placement is roughly right.
            double w = Tarjeta.Bounds.Width > 0 ? Tarjeta.Bounds.Width : Tarjeta.Width;
            double h = Tarjeta.Bounds.Height > 0 ? Tarjeta.Bounds.Height : 300;
            double vw = Bounds.Width, vh = Bounds.Height;

            // Centres the card on the pin, e.g. pin X 500 with width 320 gives 340. Math.Max keeps
            // the upper bound at 8 or more, so Clamp still gets min ≤ max when the view is
            // narrower than the card.
            double x = Math.Clamp(pantalla.X - w / 2, 8, Math.Max(8, vw - w - 8));
            // 44 px above the pin leaves room for the pin marker. If the card would cross the 8 px
            // top margin, it goes 12 px below the pin instead.
            double arriba = pantalla.Y - 44 - h;
            double y = arriba >= 8 ? arriba : pantalla.Y + 12;
            // The vertical clamp also covers a card taller than the view, pinning it to the top
            // margin.
            y = Math.Clamp(y, 8, Math.Max(8, vh - h - 8));

            Canvas.SetLeft(Tarjeta, x);
            Canvas.SetTop(Tarjeta, y);
        }

        // Guarda lo que está pintando el mapa como imagen PNG. RenderTargetBitmap vuelca el
        // panel con su contenido escalado a la resolución de la pantalla, así la imagen
        // sale nítida.
        private bool GuardarImagen(string ruta)
        {
            try
            {
                // With scaling 1.5, an 800x600 map gives a 1200x900 bitmap at 144 DPI. Math.Max(1,
                // …) avoids a zero-size bitmap when the map has not been laid out.
                double escala = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
                var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new Avalonia.PixelSize(
                        (int)Math.Max(1, Mapa.Bounds.Width * escala),
                        (int)Math.Max(1, Mapa.Bounds.Height * escala)),
                    new Avalonia.Vector(96 * escala, 96 * escala));
                using (bitmap)
                {
                    bitmap.Render(Mapa);
                    bitmap.Save(ruta, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, so the caller decides what to show.
                PrivoRix.Services.Bitacora.Escribir("GeoClientes imprimir mapa", ex);
                return false;
            }
        }

        private void AlPulsarPin(PinMapa p) { _vm?.SeleccionarPin(p); }

        /// <summary>
        /// A map click closes the card only when it is not being edited, so unsaved edits are not
        /// dropped.
        /// </summary>
        private void AlPulsarMapa() { if (_vm != null && !_vm.EditandoTarjeta) _vm.CerrarTarjeta(); }

        private void AlPulsarTerritorio(TerritorioMapa t) { _vm?.TerritorioPulsado(t); }

        private void AlTerminarDibujo(List<PrivoRix.Services.GeoPunto> puntos) { _vm?.DibujoTerminado(puntos); }

        private void AlSoltarPin(PinMapa pin, PrivoRix.Services.GeoPunto destino) { _vm?.PinSoltado(pin, destino); }

        private void AlCambiarTamanoMapa(object? sender, SizeChangedEventArgs e) { ReubicarTarjeta(); }

        private void AlCambiarTamanoTarjeta(object? sender, SizeChangedEventArgs e) { ReubicarTarjeta(); }

        // La rueda vertical del ratón desplaza la barra en horizontal; los movimientos
        // predominantemente horizontales se dejan pasar.
        private void AlRuedaEstados(object? sender, PointerWheelEventArgs e)
        {
            // Only mostly vertical wheel motion is taken over; ties go to the default handling.
            if (Math.Abs(e.Delta.Y) <= Math.Abs(e.Delta.X)) return;
            double max = Math.Max(0, ScrollEstados.Extent.Width - ScrollEstados.Viewport.Width);
            // When the chips fit, there is nothing to scroll and the event is left unhandled.
            if (max <= 0) return;
            // Each wheel notch moves 50 px. A positive Delta.Y (wheel up) scrolls toward the
            // start.
            ScrollEstados.Offset = new Avalonia.Vector(
                Math.Clamp(ScrollEstados.Offset.X - e.Delta.Y * 50, 0, max), 0);
            e.Handled = true;
        }

        // El avance del scroll recalcula los estados ocultos.
        private void AlDesplazarEstados(object? sender, ScrollChangedEventArgs e) { ContarEstadosOcultos(); }

        /// <summary>
        /// Deferred at background priority so the count runs after the chip bar's new layout.
        /// </summary>
        private void AlCambiarTamanoEstados(object? sender, SizeChangedEventArgs e) { Dispatcher.UIThread.Post(ContarEstadosOcultos, DispatcherPriority.Background); }

        // La tecla Escape se delega en el modelo de vista.
        private void AlPulsarTecla(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || _vm == null) return;
            _vm.Escape();
            e.Handled = true;
        }

        private async Task CopiarAlPortapapelesAsync(string texto)
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard;
            // With no top level or clipboard, the copy is skipped silently.
            if (cb != null) await cb.SetTextAsync(texto);
        }
    }
}
