/*
 * Connects the canvas events to the control and routes toolbar actions to the canvas. A document
 * change is written back to Html as HTML. A selection change refreshes the toolbar. A visibility
 * request scrolls, focus changes repaint the border, and scrolling tells the canvas which vertical
 * window is on screen. Inline styles use dedicated canvas methods, while lists and alignment pass
 * a block value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using PrivoRix.Controls.Texto;

namespace PrivoRix.Controls
{
    public partial class EditorRico
    {
        // ---------------------------------------------------------------------
        // Eventos.
        // ---------------------------------------------------------------------

        private void AlCambiarDocumento(object? sender, EventArgs e)
        {
            // The flag is raised only around this assignment, and finally lowers it even if the
            // HTML conversion throws, so it never stays set after a failure.
            _propio = true;
            try { Html = HtmlTexto.AHtml(_lienzo.Doc); }
            finally { _propio = false; }
        }

        private void AlCambiarSeleccion(object? sender, EventArgs e) => RefrescarBarra();

        private void AlPedirVisible(object? sender, Rect r) => AsegurarVisible(r);

        private void AlRecibirFoco(object? sender, FocusChangedEventArgs e) => PintarFoco(true);

        private void AlPerderFoco(object? sender, FocusChangedEventArgs e) => PintarFoco(false);

        /// <summary>
        /// The window runs from the scroll offset down by at least 40 pixels: with offset 100 and a
        /// viewport not yet measured (height 0), the canvas gets 100 to 140.
        /// </summary>
        private void AlDesplazar(object? sender, ScrollChangedEventArgs e)
            => _lienzo.FijarVentana(_scroll.Offset.Y, _scroll.Offset.Y + Math.Max(40, _scroll.Viewport.Height));

        // ---------------------------------------------------------------------
        // Acciones de los botones de la barra.
        // ---------------------------------------------------------------------

        private void PonerNegrita() => _lienzo.Negrita();

        private void PonerCursiva() => _lienzo.Cursiva();

        private void PonerSubrayado() => _lienzo.Subrayado();

        private void PonerTachado() => _lienzo.Tachado();

        private void PonerVinetas() => _lienzo.FijarTipo(TipoBloque.Vineta);

        private void PonerNumerada() => _lienzo.FijarTipo(TipoBloque.Numero);

        private void AlinearIzquierda() => _lienzo.FijarAlineacion(Alineacion.Izquierda);

        private void AlinearCentro() => _lienzo.FijarAlineacion(Alineacion.Centro);

        private void AlinearDerecha() => _lienzo.FijarAlineacion(Alineacion.Derecha);

        private void Justificar() => _lienzo.FijarAlineacion(Alineacion.Justificado);

        private void QuitarFormato() => _lienzo.LimpiarFormato();
    }
}
