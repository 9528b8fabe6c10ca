using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Reproduce la secuencia de fotos del video de entrada a un ritmo fijo.
    /// Al pasar la última foto se detiene el reloj y se funde la imagen a negro.
    /// </summary>
    private void IniciarAnimacionVideo(Image foto)
    {
        var video = (
            fotos: new[]
            {
                "npscrt001.jpg", "npscrt002.jpg", "npscrt003.jpg", "npscrt004.jpg",
                "npscrt005.jpg", "npscrt006.jpg", "npscrt007.jpg", "npscrt008.jpg",
            },
            // fps efectivo (8 fotos en ~39 s).
            fps: 0.205);

        int i = 0;
        var partida = DateTime.UtcNow;
        Bitmap? anterior = null;

        // En cada tic se calcula el índice de foto según el tiempo transcurrido
        // y solo se actúa cuando cambia.
        void verificar(object? o, EventArgs ev)
        {
            // The index comes from elapsed time, not from a tick count, so late ticks skip photos
            // instead of drifting. At 0.205 fps each photo lasts about 4.9 s, and index 8 is
            // reached at about 39 s.
            int c = (int)((DateTime.UtcNow - partida).TotalSeconds * video.fps);
            if (c == i) return;
            i = c;
            // Stops the video clock once past the last photo, so the array is never indexed out of
            // range.
            if (i >= video.fotos.Length)
            {
                _relojVideo?.Stop();
                var inicio = DateTime.UtcNow;
                DispatcherTimer? fundido = null;
                fundido = new DispatcherTimer(TimeSpan.FromMilliseconds(16),
                    DispatcherPriority.Normal, (a, b) =>
                    {
                        // Clamped to 1 so the alpha never overshoots and the stop condition is
                        // always met.
                        var f = (float)Math.Min(1.0,
                            (DateTime.UtcNow - inicio).TotalMilliseconds / FundidoDuracionMs);
                        // Ease-out curve: the fade starts fast and slows near the end. At f = 0.5
                        // the alpha is already 0.75, and at f = 1 it is 1.
                        cortinaAlpha = 1.0f - (1.0f - f) * (1.0f - f);
                        foto.InvalidateVisual();
                        if (f >= 1.0f)
                            fundido!.Stop();
                    });
                fundido.Start();
                return;
            }
            MostrarFotoVideo(foto, video.fotos[i], ref anterior);
        }

        // El reloj de video arranca aquí, una sola vez al entrar al login.
        _relojVideo.Tick += verificar;
        _relojVideo.Start();
    }
}
