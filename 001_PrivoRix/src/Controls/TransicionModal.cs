using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.Controls;

/// <summary>
/// Entrada de las modales. Una modal es una capa (Panel) con una careta oscura
/// semitransparente (un Border negro con alfa, sin contenido) y encima su tarjeta
/// (un Border de clase «card» o un <see cref="MarcoModal"/>). Al mostrarse la capa o
/// la tarjeta, la tarjeta aparece con un fundido y un leve crecimiento, y queda
/// encajada en la ventana (<see cref="EncajeModal.Seguir"/>).
/// </summary>
public static class TransicionModal
{
    /// <summary>Duración de la entrada.</summary>
    private static readonly TimeSpan Duracion = TimeSpan.FromMilliseconds(180);

    /// <summary>Escala con que empieza la tarjeta.</summary>
    private const double EscalaInicial = 0.96;

    private static bool _instalado;

    /// <summary>Tarjetas que se están animando.</summary>
    private static readonly HashSet<Control> _animando = new();

    /// <summary>Se engancha una sola vez para todas las modales.</summary>
    public static void Instalar()
    {
        if (_instalado)
            return;
        _instalado = true;
        Visual.IsVisibleProperty.Changed.AddClassHandler<Control>((c, e) =>
        {
            if (e.NewValue is true)
                AlMostrarse(c);
        });
    }

    /// <summary>Si la tarjeta está en plena entrada (su transformación es de la animación).</summary>
    public static bool Animando(Control tarjeta) => _animando.Contains(tarjeta);

    private static void AlMostrarse(Control c)
    {
        if (c is Panel capa && EsCapa(capa))
        {
            foreach (var t in Tarjetas(capa))
                Entrar(capa, t);
        }
        else if (c.Parent is Panel padre && EsCapa(padre) && EsTarjeta(c))
        {
            Entrar(padre, c);
        }
    }

    /// <summary>La capa empieza con una careta: un Border negro semitransparente y vacío.</summary>
    private static bool EsCapa(Panel p)
        => p.Children.Count >= 2
           && p.Children[0] is Border { Child: null, Background: ISolidColorBrush careta }
           && careta.Color is { R: 0, G: 0, B: 0, A: > 0 and < 255 };

    private static bool EsTarjeta(Control c) => c is MarcoModal || (c is Border && c.Classes.Contains("card"));

    private static IEnumerable<Control> Tarjetas(Panel capa)
        => capa.Children.Skip(1).Where(c => c.IsVisible && EsTarjeta(c)).ToList();

    /// <summary>Anima la entrada de la tarjeta y la deja encajada en la capa.</summary>
    private static void Entrar(Panel capa, Control tarjeta)
    {
        EncajeModal.Seguir(capa, tarjeta);
        if (!_animando.Add(tarjeta))
            return;
        var opacidad = tarjeta.Opacity;
        // Si la opacidad venía de un estilo, al terminar se le devuelve al estilo.
        var propia = tarjeta.IsSet(Visual.OpacityProperty);
        var reloj = Stopwatch.StartNew();
        Paso(0);
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            var t = Math.Min(1, reloj.Elapsed.TotalMilliseconds / Duracion.TotalMilliseconds);
            if (t < 1 && tarjeta.IsEffectivelyVisible)
            {
                Paso(t);
                return;
            }
            timer.Stop();
            _animando.Remove(tarjeta);
            if (propia) tarjeta.Opacity = opacidad;
            else tarjeta.ClearValue(Visual.OpacityProperty);
            // Queda con la escala que le dio el encaje (1: sin transformación).
            var escala = EncajeModal.Escala(tarjeta);
            tarjeta.RenderTransformOrigin = EncajeModal.Origen(tarjeta);
            tarjeta.RenderTransform = escala == 1 ? null : new ScaleTransform(escala, escala);
        };
        timer.Start();

        void Paso(double t)
        {
            // Sale rápido y frena al llegar.
            var f = 1 - Math.Pow(1 - t, 3);
            var s = (EscalaInicial + (1 - EscalaInicial) * f) * EncajeModal.Escala(tarjeta);
            tarjeta.Opacity = opacidad * f;
            tarjeta.RenderTransformOrigin = EncajeModal.Origen(tarjeta);
            tarjeta.RenderTransform = new ScaleTransform(s, s);
        }
    }
}
