/*
 * Plays a list of image files as video inside LoginView, then fades in Rotulos and Velo.
 * ReproduccionVideo picks each frame from the wall-clock time elapsed since partida. When the
 * index runs past the last frame, it stops the view's video timer and starts FundidoRotulos on its
 * own 16 ms timer. That fade may finally start the view's _reloj.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class LoginView : UserControl
    {
        private sealed class ReproduccionVideo
        {
            public (string[] Cuadros, double CuadrosPorSegundo) video;
            public int indice;
            public Image foto = null!;
            public Bitmap? anterior;
            public LoginView vista = null!;
            public DateTime partida;
            public bool reloj;

            internal void MostrarCuadro()
            {
                try
                {
                    // Each frame is loaded from its path. Any failure is swallowed, which leaves
                    // the earlier frame on screen.
                    var cuadro = new Bitmap(video.Cuadros[indice]);
                    foto.Source = cuadro;
                    // The old bitmap is disposed only after the Image points at the new one, so
                    // the control never holds a disposed bitmap.
                    if (anterior != null && !ReferenceEquals(anterior, cuadro))
                    {
                        anterior.Dispose();
                    }
                    anterior = cuadro;
                    vista.CuadroVideo = indice;
                }
                catch
                {
                }
            }

            internal void AlAvanzar(object? sender, EventArgs e)
            {
                // Frames are skipped rather than delayed: at 30 frames per second, 0.5 s after
                // partida gives index 15.
                int actual = (int)((DateTime.UtcNow - partida).TotalSeconds * video.CuadrosPorSegundo);
                if (actual == indice)
                {
                    return;
                }
                indice = actual;
                // This check comes before MostrarCuadro, so Cuadros is never indexed past its end.
                if (indice >= video.Cuadros.Length)
                {
                    var fundido = new FundidoRotulos { reproduccion = this };
                    vista._relojVideo?.Stop();
                    fundido.inicio = DateTime.UtcNow;
                    fundido.temporizador = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, fundido.AlAvanzar);
                    fundido.temporizador.Start();
                    return;
                }
                MostrarCuadro();
            }
        }

        private sealed class FundidoRotulos
        {
            public DateTime inicio;
            public DispatcherTimer? temporizador;
            public ReproduccionVideo reproduccion = null!;

            internal void AlAvanzar(object? sender, EventArgs e)
            {
                double progreso = Math.Clamp((DateTime.UtcNow - inicio).TotalMilliseconds / AnchoMinimoPanelMarca, 0d, 1d);
                // This is a cubic ease-out, so progress 0.5 gives opacity 0.875.
                // AnchoMinimoPanelMarca acts as the fade length in milliseconds.
                double opacidad = 1d - Math.Pow(1d - progreso, 3d);
                var vista = reproduccion.vista;
                vista.Rotulos.Opacity = opacidad;
                vista.Velo.Opacity = opacidad;
                if (progreso >= 1d)
                {
                    temporizador?.Stop();
                    // _reloj resumes only if the reloj flag was set and the view is not
                    // SoloIndustria.
                    if (reproduccion.reloj && !vista.SoloIndustria)
                    {
                        vista._reloj.Start();
                    }
                }
            }
        }
    }
}
