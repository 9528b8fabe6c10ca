/*
 * Shows a startup window with a list of named steps, a detail line and a progress bar. AgregarPaso
 * adds one row per step and records its icon and label in _filas under the step name. EnCurso and
 * Terminar post their work to the UI thread, so background code can report progress or close the
 * window. A click on the update button runs the stored action once.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.Views;

/// <summary>Ventana de arranque: actualización + comprobaciones. El cambio de versión
/// NO se inicia hasta pulsar «Actualizar».</summary>
public sealed partial class ArranqueWindow : Window
{
    private readonly StackPanel _pasos;
    private readonly ProgressBar _barra;
    private readonly TextBlock _detalle;
    /// <summary>
    /// Maps each step name to its row's icon and label; if a name is added twice, only the latest
    /// row is kept here.
    /// </summary>
    private readonly Dictionary<string, (TextBlock icono, TextBlock nombre)> _filas = new();
    // Acción que se lanza al pulsar «Actualizar».
    private Action? _alPulsar;

    private void AgregarPaso(string nombre)
    {
        var icono = new TextBlock { Text = "○", Width = 18, FontSize = 14, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center };
        var texto = new TextBlock { Text = nombre, FontSize = 13.5, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
        _filas[nombre] = (icono, texto);
        _pasos.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { icono, texto } });
    }

    /// <summary>Marca el paso en curso (anteriores → «✓», presente → «●»,
    /// siguientes → «○»), y el detalle y el porcentaje si lo hay.</summary>
    public void EnCurso(string paso, string detalle = "", double? porcentaje = null)
    {
        // Post queues the update and returns at once, so the change appears later on the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            var sobrePaso = false;
            // Rows before the match in the dictionary's enumeration order get «✓», and rows after
            // it get «○». If no name matches, every row gets «✓».
            foreach (var (nombre, (icono, texto)) in _filas)
            {
                if (nombre == paso)
                {
                    sobrePaso = true;
                    icono.Text = "●";
                    icono.Opacity = 1;
                    texto.Opacity = 1;
                    texto.FontWeight = FontWeight.SemiBold;
                }
                else if (!sobrePaso)
                {
                    icono.Text = "✓";
                    icono.Opacity = 1;
                    texto.Opacity = 0.8;
                    texto.FontWeight = FontWeight.Normal;
                }
                else
                {
                    icono.Text = "○";
                    icono.Opacity = 0.5;
                    texto.Opacity = 0.6;
                    texto.FontWeight = FontWeight.Normal;
                }
            }
            _detalle.Text = detalle;
            if (porcentaje is { } p)
            {
                _barra.IsIndeterminate = false;
                _barra.Minimum = 0;
                _barra.Maximum = 100;
                // Out-of-range values are clamped, so 130 shows as 100 and -5 shows as 0.
                _barra.Value = Math.Clamp(p, 0, 100);
            }
            else
            {
                // With no percentage, the bar shows indeterminate progress instead of a value.
                _barra.IsIndeterminate = true;
            }
        });
    }

    public void Terminar() => Dispatcher.UIThread.Post(Close);

    private void BotonActualizar_Click(object? sender, RoutedEventArgs e)
    {
        // The action is read into a local before QuitarBoton runs, so the action set when the
        // click happened is the one invoked. If it is null, nothing runs.
        var accion = _alPulsar;
        QuitarBoton();
        accion?.Invoke();
    }
}
