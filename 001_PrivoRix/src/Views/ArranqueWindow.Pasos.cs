using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Views;

/// <summary>
/// Ventana provisional para MOSTRAR en qué se está trabajando el programa mientras viene la siguiente pantalla.
///
/// Se siembra con <see cref="AgregarPaso"/>; cada cargador avisa con <see cref="EnCurso"/> al empezar su parte. Si una
/// base se cuelga, se ve exactamente cuál: el paso detenido queda el último marcado.
/// </summary>
public sealed partial class ArranqueWindow : Window
{
    private readonly StackPanel _pasos = new() { Spacing = 8 };
    private readonly ProgressBar _barra = new() { IsIndeterminate = true, Height = 6, MinHeight = 6, CornerRadius = new CornerRadius(3) };
    private readonly TextBlock _detalle = new() { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
    private readonly Dictionary<string, (TextBlock marca, TextBlock nombre)> _filas = new();
    private readonly Button _boton = new();
    private Action? _alPulsar;

    public ArranqueWindow(IEnumerable<string> pasos)
    {
        string nombre = Session.EsAppLabel ? "GescomLabel" : "Gescom";
        Title = nombre;
        Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = true; WindowStartupLocation = WindowStartupLocation.CenterScreen; Topmost = false;

        var titulo = new TextBlock { Text = $"Preparando {nombre}…", FontSize = 18, FontWeight = FontWeight.SemiBold };
        var ayuda = new TextBlock
        {
            Text = "Esto es lo que se está haciendo. Puede tardar unos segundos en equipos lentos.",
            FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap
        };

        foreach (var n in pasos) AgregarPaso(n);

        // Botón de acción, oculto hasta que se pida con Boton.
        _boton.IsVisible = false;
        _boton.HorizontalAlignment = HorizontalAlignment.Right;
        _boton.Padding = new Thickness(12, 6);
        // The action is copied first, then the button is cleared and hidden. A Boton call made
        // inside the action is posted after that clear, so it stays shown.
        _boton.Click += (_, _) => { var a = _alPulsar; QuitarBoton(); a?.Invoke(); };

        Content = new Border
        {
            Padding = new Thickness(26, 22),
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { titulo, ayuda, _pasos, _barra, _detalle, _boton }
            }
        };
    }

    /// <summary>
    /// Acción sobre el paso detenido. Si un paso se cuelga, el usuario puede salir de él en lugar de esperar.
    /// </summary>
    public void Boton(string texto, Action alPulsar)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _alPulsar = alPulsar;
            _boton.Content = new TextBlock { Text = texto, FontSize = 12.5 };
            _boton.IsVisible = true;
        });

    public void QuitarBoton()
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => { _alPulsar = null; _boton.IsVisible = false; });

    private void AgregarPaso(string nombre)
    {
        var marca = new TextBlock { Text = "○", Width = 18, FontSize = 14, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center };
        var texto = new TextBlock { Text = nombre, FontSize = 13.5, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
        // A repeated name replaces the entry. The earlier row stays in the panel but is never
        // updated again.
        _filas[nombre] = (marca, texto);
        _pasos.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { marca, texto } });
    }

    /// <summary>
    /// Marca el paso actual y opcionalmente un avance (%) dentro de él. El campo detalle es de texto libre.
    ///
    /// <c>porcentaje: null</c> conserva el comportamiento de siempre (barra indeterminada).
    /// </summary>
    public void EnCurso(string paso, string detalle = "", double? porcentaje = null)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            bool mirando = false;
            // Rows before the matching step get a check and rows after it get a circle, so this
            // assumes _filas enumerates in the order the steps were added. If paso matches no row,
            // every row is marked done.
            foreach (var (nombre, (marca, texto)) in _filas)
            {
                if (nombre == paso) { mirando = true; marca.Text = "●"; marca.Opacity = 1; texto.Opacity = 1; texto.FontWeight = FontWeight.SemiBold; }
                else if (!mirando) { marca.Text = "✓"; marca.Opacity = 1; texto.Opacity = 0.8; texto.FontWeight = FontWeight.Normal; }
                else { marca.Text = "○"; marca.Opacity = 0.5; texto.Opacity = 0.6; texto.FontWeight = FontWeight.Normal; }
            }
            // Passing the default empty detail wipes the previous line.
            _detalle.Text = detalle;

            if (porcentaje is { } p)
            {
                _barra.IsIndeterminate = false;
                _barra.Minimum = 0; _barra.Maximum = 100;
                // Out-of-range values are pinned, so 130 shows 100 and -5 shows 0.
                _barra.Value = Math.Clamp(p, 0, 100);
            }
            else
            {
                // A call without a percentage sends the bar back to indeterminate.
                _barra.IsIndeterminate = true;
            }
        });

    /// <summary>
    /// Close is queued behind any updates already posted, so they run first.
    /// </summary>
    public void Terminar() => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
}
