using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Lo de PlantaView.axaml.cs que no está en PlantaView.Tablero.axaml.cs (esa pieza repite los campos del
/// arrastre, Conectar, el reparto de anchos, AlMover, Empezar, ColumnaEn y MarcarDestino): soltar
/// la tarjeta, limpiar el arrastre y los manejadores de reloj, tamaño, escaneo y teclado.
/// </summary>
public partial class PlantaView : UserControl
{
    private void AlSoltar(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not PlantaViewModel vm || _tomada is null) { Limpiar(); return; }
        // The card is copied first because Limpiar clears _tomada.
        var tomada = _tomada;
        if (_arrastrando)
        {
            // The release point is hit-tested again because the last move event may not match
            // where the button went up.
            var destino = ColumnaEn(e.GetPosition(this));                    // última posición (Moved no siempre llega al último píxel)
            // Releasing the capture can raise capture-lost, which calls Limpiar. Limpiar runs
            // again right after, and a second call only resets fields.
            e.Pointer.Capture(null);                                         // devolver la captura antes de mover tarjetas
            Limpiar();
            // Dropping on the card's own stage, or outside any column, only ends the drag.
            if (destino != null && destino.EtapaId != tomada.T.EtapaId.GetValueOrDefault())
            {
                // Los datos se reordenan después, cuando el despachador termina con el arrastre.
                Dispatcher.UIThread.Post(() =>
                {
                    // The move runs after the current pointer dispatch ends, so the collections
                    // are not rebuilt while the release event is still being handled.
                    vm.SoltarEn(tomada, destino);
                });
            }
            e.Handled = true;
        }
        else
        {
            Limpiar();
            vm.AbrirFicha(tomada);
            e.Handled = true;
        }
    }

    private void Limpiar()
    {
        _autoScroll.Stop();
        _velocidadScroll = 0;
        if (_fantasma != null)
        {
            var capa = this.FindControl<Canvas>("CapaArrastre");
            capa?.Children.Remove(_fantasma);
        }
        _fantasma = null;
        if (_tarjetaCtrl != null) _tarjetaCtrl.Opacity = 1.0;
        MarcarDestino(null);
        if (DataContext is PlantaViewModel vm) vm.Arrastrando = false;
        _arrastrando = false;
        _tomada = null;
        _tarjetaCtrl = null;
        _prensa = null;
    }

    // Reloj del tablero: refresca solo cuando el modelo lo permite.
    private void AlTicReloj(object? s, EventArgs e)
    {
        // Refreshing is skipped whenever the model says it cannot refresh on its own.
        if (DataContext is PlantaViewModel vm && vm.PuedeRefrescarSolo) vm.Refrescar();
    }

    private void AlAdjuntar(object? s, VisualTreeAttachmentEventArgs e)
    {
        // The refresh timer runs only while the view is attached, and the detach handler stops it.
        _reloj.Start();
        Ajustar();
    }

    private void AlCambiarTamano(object? s, SizeChangedEventArgs e) => Ajustar();

    private void AlCambiarTamanoCarriles(object? s, SizeChangedEventArgs e) => AjustarCarriles();

    private void AlCambiarContexto(object? s, EventArgs e) => Conectar();

    private void AlQuitar(object? s, VisualTreeAttachmentEventArgs e)
    {
        _reloj.Stop();
        _autoScroll.Stop();
    }

    // Corre el tablero mientras se arrastra junto a un borde.
    private void AlTicAutoScroll(object? s, EventArgs e)
    {
        // The timer can still tick after the drag ends, and it does nothing then.
        if (!_arrastrando || _velocidadScroll == 0) return;
        var sv = this.FindControl<ScrollViewer>("Tablero");
        if (sv == null) return;
        // The right limit is the content width minus the visible width. It is never negative, so
        // content narrower than the view stays at offset 0.
        double maximo = Math.Max(0, sv.Extent.Width - sv.Viewport.Width);
        sv.Offset = new Vector(Math.Clamp(sv.Offset.X + _velocidadScroll, 0, maximo), sv.Offset.Y);
    }

    private void AlTeclaEscaneo(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is PlantaViewModel vm)
        {
            vm.AbrirEscaneadaCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Por si se pierde la captura: nunca queda un arrastre colgado.
    private void AlPerderCaptura(object? s, PointerCaptureLostEventArgs e)
    {
        // Capture lost during a drag ends it the same way as a release outside any column.
        if (_arrastrando) Limpiar();
    }

    // Escape cancela el arrastre o cierra lo que esté abierto, de a uno.
    private void AlTeclaEscape(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not PlantaViewModel vm) return;
        // Escape handles one thing per press: first an active drag, then instructions, shipping,
        // move, and finally the card details.
        if (_arrastrando)
        {
            Limpiar();
            e.Handled = true;
            return;
        }
        if (vm.InstruccionAbierta)
        {
            vm.CerrarInstruccionCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.Envio.Abierto)
        {
            vm.Envio.Cerrar();
            e.Handled = true;
            return;
        }
        if (vm.MoverAbierto)
        {
            vm.CancelarMoverCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.FichaAbierta)
        {
            vm.CerrarFichaCommand.Execute(null);
            e.Handled = true;
        }
    }
}
