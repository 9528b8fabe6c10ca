/*
 * Builds a floating suggestion list for a TextBox by filling a StackPanel inside a Border with
 * clickable rows, optionally bolding a shared prefix of each item. A click writes the row index
 * into the one-slot seleccion array and then runs ejecutar. Each call also hooks focus-loss hiding
 * and width tracking onto the TextBox and stores those handlers in a static dictionary, so the
 * next call or QuitarSugerencia detaches them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ComparadorPreciosView : UserControl
{
    public ComparadorPreciosView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Lista flotante de sugerencias en un Border (con un StackPanel dentro) en vez de un Popup.
    /// </summary>
    public static void AgregarSugerencia(Border cajaLista, StackPanel panel, TextBox inp,
                                         string[] items, int[] seleccion, System.Action ejecutar, int destacar = -1)
    {
        panel.Children.Clear();
        // The list is at least 260 wide, otherwise as wide as the TextBox: a 180-wide box gives
        // 260, a 300-wide box gives 300.
        cajaLista.Width = System.Math.Max(260, inp.Bounds.Width);
        for (int i = 0; i < items.Length; i++)
        {
            // Copy the loop index so each row's lambda captures its own value.
            int idx = i;
            Border fila = new() { Background = Avalonia.Media.Brushes.Transparent, Padding = new Avalonia.Thickness(8, 6), Cursor = new Cursor(StandardCursorType.Hand) };
            // With destacar set, the first destacar characters are bold: "arroz" with destacar 2
            // gives bold "ar" then "roz"; destacar must not exceed any item's length or the range
            // slice throws.
            fila.Child = new TextBlock
            {
                Inlines = destacar >= 0
                    ? new InlineCollection { new Run { Text = items[i][..destacar], FontWeight = Avalonia.Media.FontWeight.Bold }, new Run { Text = items[i][destacar..] } }
                    : new InlineCollection { new Run { Text = items[i] } },
                FontFamily = new Avalonia.Media.FontFamily("Consolas"), FontSize = 13, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            fila.PointerPressed += (_, __) => { seleccion[0] = idx; ejecutar(); };
            fila.PointerEntered += (_, __) => fila.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(227, 242, 253));
            fila.PointerExited += (_, __) => fila.Background = Avalonia.Media.Brushes.Transparent;
            panel.Children.Add(fila);
        }
        cajaLista.IsVisible = true;

        // Waits 200 ms, then hides the list only if the TextBox has not regained focus.
        void PerderFoco(object? a, FocusChangedEventArgs b)
            => Avalonia.Threading.DispatcherTimer.RunOnce(() => { if (!inp.IsFocused) cajaLista.IsVisible = false; }, System.TimeSpan.FromMilliseconds(200));
        void PerderFocoProp(object? a, AvaloniaPropertyChangedEventArgs e)
        {
            // Despite the name, this only tracks TextBox size changes to keep the list width in
            // step.
            if (e.Property == Visual.BoundsProperty) cajaLista.Width = System.Math.Max(260, inp.Bounds.Width);
        }

        // Las suscripciones viejas se desenganchan al registrar las nuevas — sin esto cada keystroke
        // (que dispara sugerencia de nombre Y de código) acumula una suscripción más.
        inp.LostFocus += PerderFoco;
        inp.PropertyChanged += PerderFocoProp;
        // Guardar handlers para poder quitarlos luego
        AgregarHandler(inp, PerderFoco, PerderFocoProp);
    }

    // Almacén simple de (TextBox → handlers) para poder desenganchar en la siguiente sugerencia.
    private static readonly System.Collections.Generic.Dictionary<TextBox, (EventHandler<FocusChangedEventArgs>, EventHandler<AvaloniaPropertyChangedEventArgs>)> s_handlers = new();
    private static void AgregarHandler(TextBox inp, EventHandler<FocusChangedEventArgs> onFocus, EventHandler<AvaloniaPropertyChangedEventArgs> onProp)
    {
        // Detaching the previous pair first keeps at most one pair of handlers per TextBox.
        if (s_handlers.Remove(inp, out var viejos)) { inp.LostFocus -= viejos.Item1; inp.PropertyChanged -= viejos.Item2; }
        s_handlers[inp] = (onFocus, onProp);
    }
    /// <summary>
    /// Only detaches handlers and leaves the list's visibility unchanged; does nothing if none are
    /// registered.
    /// </summary>
    public static void QuitarSugerencia(TextBox inp)
    {
        if (s_handlers.Remove(inp, out var viejos)) { inp.LostFocus -= viejos.Item1; inp.PropertyChanged -= viejos.Item2; }
    }
}
