/*
 * A slide-in drawer that shows a detail's items as a list or a table, animates its own opening and
 * closing, and fades item rows in one after another. When the data context handler runs, it moves
 * the subscription to the new DetalleWidget's VisiblesCambiaron, builds the table, switches to
 * list view and replays the row cascade. Buttons and presses on the background only raise Cerrar
 * or Ir; the closing animation runs when AnimarCierre is called. Animar and AnimarCierre share the
 * _reloj timer, so starting one stops the other.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PanelDetalle : UserControl
    {
        public event EventHandler? Cerrar;
        public event EventHandler? Ir;

        /// <summary>
        /// The row cascade timer, kept so that a new cascade can stop the previous one before both
        /// animate the same rows.
        /// </summary>
        DispatcherTimer? _cascada;
        
        /// <summary>
        /// True while the closing animation runs, so repeated AnimarCierre calls are ignored and
        /// the callback runs once.
        /// </summary>
        bool _cerrando;

        void AlCambiarVisibles()
        {
            SinVisiblesTexto.IsVisible = _detalle?.SinVisibles ?? false;
            // With reduced motion on, rows are not touched and keep their normal opacity.
            if (_detalle == null || Controls.MovimientoReducido.Activo) return;
            // Posted at Background priority so that layout has realized the containers; unrealized
            // indexes give null, which OfType drops, and only the first 14 rows animate.
            Dispatcher.UIThread.Post(() =>
            {
                ListaItems.UpdateLayout();
                var filas = Enumerable.Range(0, _detalle.Visibles.Count)
                    .Select(i => ListaItems.ContainerFromIndex(i))
                    .OfType<Control>().Take(14).ToList();
                foreach (var f in filas)
                {
                    f.Opacity = 0;                                        // invisible hasta su turno (sin flash)
                    f.RenderTransform = new TranslateTransform(0, 14);
                }
                var tCasc = DateTime.UtcNow;
                _cascada?.Stop();
                _cascada = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) =>
                {
                    double transcurridoC = (DateTime.UtcNow - tCasc).TotalMilliseconds;
                    bool todas = true;
                    for (int i = 0; i < filas.Count; i++)
                    {
                        // Row i waits i*35 ms and then takes 240 ms: row 3 starts at 105 ms and is
                        // fully shown at 345 ms, and row 13 finishes at 695 ms.
                        double grupo = Math.Clamp((transcurridoC - i * 35) / 240.0, 0, 1);
                        // Cubic ease-out: at grupo 0.5, pC is 1 - 0.125 = 0.875, so rows slow down
                        // as they land.
                        double pC = 1 - Math.Pow(1 - grupo, 3);
                        filas[i].Opacity = pC;
                        if (filas[i].RenderTransform is TranslateTransform fTr) fTr.Y = 14 * (1 - pC);
                        if (grupo < 1) todas = false;
                    }
                    // Transforms are cleared once every row is done, so no offset object stays on
                    // the rows.
                    if (todas) { _cascada?.Stop(); foreach (var f in filas) f.RenderTransform = null; }
                });
                _cascada.Start();
            }, DispatcherPriority.Background);     // que los items queden medidos
        }
        DetalleWidget? _detalle;
        public void Animar()
        {
            // Reuses the existing transform if there is one, so the closing animation moves the
            // same object.
            var tr = Cajon.RenderTransform as TranslateTransform ?? new TranslateTransform();
            Cajon.RenderTransform = tr;
            var t0 = DateTime.UtcNow;
            tr.X = 120;
            Cajon.Opacity = 0;
            Fondo.Opacity = 0;
            _reloj?.Stop();
            _reloj = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) =>
            {
                // Over 300 ms; at t = 0.5, p = 0.875 and X = 15. Opacity reaches 1 at t = 0.625,
                // ahead of the slide.
                double t = Math.Clamp((DateTime.UtcNow - t0).TotalMilliseconds / 300.0, 0, 1);
                double p = 1 - Math.Pow(1 - t, 3);                 // cuerpo del cajón
                tr.X = 120 * (1 - p);
                Cajon.Opacity = Math.Min(1, t * 1.6);
                Fondo.Opacity = p;
                if (t >= 1) _reloj?.Stop();
            });
            _reloj.Start();
        }

        /// <summary>Cierra el cajón animado y, terminada la animación, corre la acción (abrir otra capa, ir a la ficha).</summary>
        public void AnimarCierre(Action alTerminar)
        {
            if (_cerrando) return;
            // Reduced motion runs the callback at once, without setting _cerrando.
            if (Controls.MovimientoReducido.Activo) { alTerminar(); return; }
            _cerrando = true;
            var tr = Cajon.RenderTransform as TranslateTransform ?? new TranslateTransform();
            Cajon.RenderTransform = tr;
            var t0c = DateTime.UtcNow;
            // Stops any opening animation still in progress.
            _reloj?.Stop();
            _reloj = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) =>
            {
                double p = Math.Clamp((DateTime.UtcNow - t0c).TotalMilliseconds / 220.0, 0, 1);
                // At p = 0.5, q = 0.125, so X = 17.5 and the drawer's opacity is 0.875, while the
                // background, which fades linearly, is already at 0.5.
                double q = p * p * p;                      // arranca suave y acelera (cúbica in)
                tr.X = 140 * q; Cajon.Opacity = 1 - q; Fondo.Opacity = 1 - p;
                if (p >= 1)
                {
                    _reloj?.Stop(); _cerrando = false;
                    alTerminar();
                    // Restored only after alTerminar has run.
                    tr.X = 0; Cajon.Opacity = 1; Fondo.Opacity = 1;   // por si la vista se reutiliza
                }
            });
            _reloj.Start();
        }


        DispatcherTimer? _reloj;

        private void Cerrar_Click(object? a, RoutedEventArgs e)
        {
            Cerrar?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        private void Cerrar2_Click(object? a, RoutedEventArgs e)
        {
            Cerrar?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        private void Ir_Click(object? a, RoutedEventArgs e)
        {
            Ir?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        private void Fondo_Pressed(object? a, Avalonia.Input.PointerPressedEventArgs e)
        {
            Cerrar?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        private void VerLista_Click(object? a, RoutedEventArgs r) => Vista(false);
        private void VerTabla_Click(object? a, RoutedEventArgs r) => Vista(true);

        void Cerrador_Cambio(object? a, EventArgs b)
        {
            // Unsubscribes from the previous detail so that its changes no longer replay the
            // cascade here.
            if (_detalle != null) _detalle.VisiblesCambiaron -= AlCambiarVisibles;
            _detalle = DataContext as DetalleWidget;
            if (_detalle != null) _detalle.VisiblesCambiaron += AlCambiarVisibles;
            ArmarTabla(_detalle);
            Vista(false); AlCambiarVisibles();
        }

        // tocar una ficha elige por esa variable
        void Fila_Tocada(object? a, Avalonia.Input.TappedEventArgs e)
        {
            if (e.Source is not Avalonia.Visual v || _detalle == null) return;
            // subir desde el punto tocado hasta la tarjeta (puede haber un Border interno entre medio)
            var ficha = v.GetSelfAndVisualAncestors().OfType<Border>()
                .FirstOrDefault(b => b.Classes.Contains("ficha"))?.Tag as FichaWidget;
            // Only cards that filter take the tap; other taps stay unhandled and keep routing.
            if (ficha != null && ficha.Filtra)
            {
                _detalle.ElegirFicha(ficha);
                e.Handled = true;
            }
        }
    }
}
