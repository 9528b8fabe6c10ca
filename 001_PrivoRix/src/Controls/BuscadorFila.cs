using System;
using System.Collections;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>
/// Buscador de una fila: caja de texto con las sugerencias en un Popup que se abre hacia
/// abajo. Flecha abajo abre la lista y mueve el resaltado, flecha arriba lo sube, ENTER
/// elige la sugerencia resaltada, Escape cierra la lista y Tab también la cierra.
/// </summary>
public class BuscadorFila : Panel
{
    public static readonly StyledProperty<string> TextoProperty =
        AvaloniaProperty.Register<BuscadorFila, string>(nameof(Texto), "", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<IEnumerable?> SugerenciasProperty =
        AvaloniaProperty.Register<BuscadorFila, IEnumerable?>(nameof(Sugerencias));
    public static readonly StyledProperty<bool> AbiertoProperty =
        AvaloniaProperty.Register<BuscadorFila, bool>(nameof(Abierto), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    // Cuál de las sugerencias está resaltada ahora (vía flechas + ENTER); -1 si ninguna.
    public static readonly StyledProperty<int> IndiceProperty =
        AvaloniaProperty.Register<BuscadorFila, int>(nameof(Indice), -1, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    // La sugerencia elegida.
    public static readonly StyledProperty<object?> ElegidoProperty =
        AvaloniaProperty.Register<BuscadorFila, object?>(nameof(Elegido), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    private readonly TextBox _caja;
    private readonly ListBox _lista;
    private readonly Popup _popup;

    public string Texto { get => GetValue(TextoProperty); set => SetValue(TextoProperty, value); }
    public IEnumerable? Sugerencias { get => GetValue(SugerenciasProperty); set => SetValue(SugerenciasProperty, value); }
    public bool Abierto { get => GetValue(AbiertoProperty); set => SetValue(AbiertoProperty, value); }
    public int Indice { get => GetValue(IndiceProperty); set => SetValue(IndiceProperty, value); }
    public object? Elegido { get => GetValue(ElegidoProperty); set => SetValue(ElegidoProperty, value); }

    // Comando del VM asociado al buscador.
    public static readonly StyledProperty<ICommand?> AlSalirProperty =
        AvaloniaProperty.Register<BuscadorFila, ICommand?>(nameof(AlSalir));
    public ICommand? AlSalir { get => GetValue(AlSalirProperty); set => SetValue(AlSalirProperty, value); }

    public static readonly StyledProperty<string> WatermarkProperty =
        AvaloniaProperty.Register<BuscadorFila, string>(nameof(Watermark), "");
    public string Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

    /// <summary>
    /// An ICollection is counted directly. Any other sequence is enumerated in full, and null
    /// counts as 0.
    /// </summary>
    private int Cuantas() => Sugerencias is ICollection c ? c.Count : Sugerencias?.Cast<object>().Count() ?? 0;

    private void AlTeclear(object? sender, KeyEventArgs e)
    {
        int n = Cuantas();
        switch (e.Key)
        {
            case Key.Tab:
                // Tab is left unhandled so focus still moves on.
                SetCurrentValue(AbiertoProperty, false);
                break;
            case Key.Down when n > 0:
                if (!Abierto) SetCurrentValue(AbiertoProperty, true);
                // Down from -1 goes to 0 and stops at the last item, with no wrap-around.
                SetCurrentValue(IndiceProperty, Math.Min(n - 1, Indice + 1));
                e.Handled = true;
                break;
            case Key.Up when Abierto && n > 0:
                // Up stops at 0 and never returns to -1.
                SetCurrentValue(IndiceProperty, Math.Max(0, Indice - 1));
                e.Handled = true;
                break;
            case Key.Escape when Abierto:
                SetCurrentValue(AbiertoProperty, false);
                e.Handled = true;
                break;
            case Key.Enter when Abierto && n > 0:
                // Enter with nothing highlighted picks the first item. The index is clamped in
                // case the list has shrunk.
                int i = Indice < 0 ? 0 : Math.Min(Indice, n - 1);
                if (Sugerencias?.Cast<object>().ElementAtOrDefault(i) is { } dato)
                {
                    Elegir(dato);
                    e.Handled = true;
                }
                break;
        }
    }

    private void Elegir(object dato)
    {
        // Si se elige lo mismo otra vez, se pasa por null para que el cambio se note.
        if (Equals(Elegido, dato)) SetCurrentValue(ElegidoProperty, null);
        SetCurrentValue(ElegidoProperty, dato);
        SetCurrentValue(AbiertoProperty, false);
        // The index goes back to -1 so the next Down starts again at the first item.
        SetCurrentValue(IndiceProperty, -1);
    }
}
