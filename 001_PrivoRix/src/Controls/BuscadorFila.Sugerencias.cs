/*
 * A search field with a floating suggestion list. A TextBox shows and edits Texto, and a Popup
 * under it holds a ListBox fed from Sugerencias. Abierto, Indice and Sugerencias drive the popup
 * and list in one direction, while key presses and clicks write back through SetCurrentValue.
 * Choosing an item, by Enter or by click, goes through Elegir, which publishes it in Elegido,
 * closes the list and clears the highlight. Losing focus closes the list, keeps the text and runs
 * AlSalir when it can execute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
namespace PrivoRix.Controls;

/// Buscador con lista desplegable (sugerencias) sobre un TextBox. El texto se enlaza en
/// ambos sentidos con Texto. Flechas arriba/abajo recorren la lista, Enter elige,
/// Esc la cierra y Tab también.
public class BuscadorFila : Panel
{
    /// <summary>
    /// TwoWay by default so an outer binding receives what is typed; the control pushes the box's
    /// text back here in AlCambiarCaja.
    /// </summary>
    public static readonly StyledProperty<string> TextoProperty =
        AvaloniaProperty.Register<BuscadorFila, string>(nameof(Texto), "", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<IEnumerable?> SugerenciasProperty =
        AvaloniaProperty.Register<BuscadorFila, IEnumerable?>(nameof(Sugerencias));

    public static readonly StyledProperty<bool> AbiertoProperty =
        AvaloniaProperty.Register<BuscadorFila, bool>(nameof(Abierto), false, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// -1 means no suggestion is highlighted; the first Down from -1 highlights index 0.
    /// </summary>
    public static readonly StyledProperty<int> IndiceProperty =
        AvaloniaProperty.Register<BuscadorFila, int>(nameof(Indice), -1, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Receives the chosen suggestion object itself, not its text; Elegir forces a change even when
    /// the same item is chosen twice.
    /// </summary>
    public static readonly StyledProperty<object?> ElegidoProperty =
        AvaloniaProperty.Register<BuscadorFila, object?>(nameof(Elegido), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Run with a null parameter when focus leaves the box, and only if CanExecute(null) returns
    /// true.
    /// </summary>
    public static readonly StyledProperty<ICommand?> AlSalirProperty =
        AvaloniaProperty.Register<BuscadorFila, ICommand?>(nameof(AlSalir));

    public static readonly StyledProperty<string> WatermarkProperty =
        AvaloniaProperty.Register<BuscadorFila, string>(nameof(Watermark), "");

    public ICommand? AlSalir { get => GetValue(AlSalirProperty); set => SetValue(AlSalirProperty, value); }
    public string Texto { get => GetValue(TextoProperty); set => SetValue(TextoProperty, value); }
    public IEnumerable? Sugerencias { get => GetValue(SugerenciasProperty); set => SetValue(SugerenciasProperty, value); }
    public bool Abierto { get => GetValue(AbiertoProperty); set => SetValue(AbiertoProperty, value); }
    public int Indice { get => GetValue(IndiceProperty); set => SetValue(IndiceProperty, value); }
    public object? Elegido { get => GetValue(ElegidoProperty); set => SetValue(ElegidoProperty, value); }
    public string Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

    private readonly TextBox _caja;
    private readonly ListBox _lista;
    private readonly Popup _popup;

    public BuscadorFila()
    {
        // The only focusable part: the list sets Focusable false, so keys always arrive through
        // the box's KeyDown.
        _caja = new TextBox { VerticalAlignment = VerticalAlignment.Center };

        _lista = new ListBox
        {
            Focusable = false,
            Background = Brushes.Transparent,   // el borde de la lista envuelve, no la lista
            MaxHeight = 280,
            ItemTemplate = new FuncDataTemplate<object>((o, _) =>
            {
                // Each suggestion is shown as its ToString(), or empty for null, trimmed with an
                // ellipsis when too long for the list width.
                var texto = new TextBlock
                {
                    Text = o?.ToString() ?? "",
                    FontSize = 12.5,
                    Margin = new Avalonia.Thickness(4, 2),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // The colour follows the "TextoPrincipal" resource as resolved from the TextBlock,
                // so it updates with the theme.
                texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable("TextoPrincipal"));
                return texto;
            }, true),
        };
        // Padding and minimum height are set on every ListBoxItem inside this list only.
        _lista.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Avalonia.Styling.Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(8, 4)),
                new Avalonia.Styling.Setter(Layoutable.MinHeightProperty, 26d),
            },
        });

        var marco = new Border // el borde de la lista flotante
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            MinWidth = 360,
            MaxWidth = 640,
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 6, Blur = 18, Color = Color.Parse("#30000000") }),
            Child = _lista,
        };
        // Brushes come from resources looked up from this control, so the floating frame follows
        // resource changes.
        marco.Bind(Border.BackgroundProperty, this.GetResourceObservable("FondoMiniatura"));
        marco.Bind(Border.BorderBrushProperty, this.GetResourceObservable("BotonBorde"));

        _popup = new Popup
        {
            PlacementTarget = _caja,            // justo bajo la caja, alineado a la izquierda
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 2,
            IsLightDismissEnabled = false,      // seguimos dentro del control a efectos de foco
            Child = marco,
        };
        // El texto va de la propiedad a la caja; la vuelta la hace AlCambiarCaja.
        // Las listas, en un solo sentido.
        _caja.Bind(TextBox.TextProperty, this.GetObservable(TextoProperty));
        _caja.PropertyChanged += AlCambiarCaja;
        _caja.Bind(TextBox.WatermarkProperty, this.GetObservable(WatermarkProperty));   // and the hint placeholder
        _lista.Bind(ItemsControl.ItemsSourceProperty, this.GetObservable(SugerenciasProperty));
        _lista.Bind(SelectingItemsControl.SelectedIndexProperty, this.GetObservable(IndiceProperty));
        _popup.Bind(Popup.IsOpenProperty, this.GetObservable(AbiertoProperty));

        Children.Add(_caja);
        Children.Add(_popup);

        _caja.KeyDown += AlTeclear;
        // Posted so the selection runs after focus handling finishes; the check skips it if focus
        // already moved on.
        _caja.GotFocus += (_, _) => Dispatcher.UIThread.Post(() => { if (_caja.IsFocused) _caja.SelectAll(); });
        // Background priority lets the focus change settle first, so a click that returns focus to
        // the box does not close the list or run AlSalir.
        _caja.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_caja.IsFocused) return;   // el foco sigue en la caja
            SetCurrentValue(AbiertoProperty, false);   // WITHOUT resetting the text: "just clicked off"
            if (AlSalir?.CanExecute(null) == true) AlSalir.Execute(null);
        }, DispatcherPriority.Background);
        // Tunnel routing with handled events included means this runs before the ListBoxItem
        // processes the press, even if something marks it handled.
        _lista.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;   // the SOURCE is text or a panel; it climbs to the item
            // The press may land on the TextBlock or an inner panel; climbing the visual ancestors
            // finds the item, whose DataContext is the suggestion.
            var item = v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
            if (item?.DataContext is { } dato)
            {
                e.Handled = true;
                Elegir(dato);
                // Posted so focus returns to the box after the press has been processed.
                Dispatcher.UIThread.Post(() => _caja.Focus());   // return focus to the field
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
    }

    /// Número de sugerencias.
    private int Cuantas() => Sugerencias is ICollection c ? c.Count : Sugerencias?.Cast<object>().Count() ?? 0;

    private void AlCambiarCaja(object? a, AvaloniaPropertyChangedEventArgs e)
    {
        // Any text change, typed or pasted, goes straight to Texto, and from there to an outer
        // binding.
        if (e.Property == TextBox.TextProperty)
            SetCurrentValue(TextoProperty, _caja.Text ?? "");   // mientras escriben, la propiedad sigue al campo siempre
    }

    private void AlTeclear(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Counted on every key; for a non-ICollection source this enumerates the whole sequence.
        int n = Cuantas();
        switch (e.Key)
        {
            case Avalonia.Input.Key.Down when n > 0:
                if (!Abierto) SetCurrentValue(AbiertoProperty, true);
                // Clamped at the last item: with 3 suggestions and Indice 2, Down leaves it at 2.
                // Down also opens a closed list.
                SetCurrentValue(IndiceProperty, Math.Min(n - 1, Indice + 1));
                e.Handled = true;
                break;
            case Avalonia.Input.Key.Up when Abierto && n > 0:
                // Clamped at 0: from -1 or 0, Up gives 0. Ignored while the list is closed.
                SetCurrentValue(IndiceProperty, Math.Max(0, Indice - 1));
                e.Handled = true;
                break;
            case Avalonia.Input.Key.Enter when Abierto && n > 0:
                // With no highlight, Enter takes the first item; with Indice 5 and only 3 items,
                // it takes index 2.
                int sel = Indice < 0 ? 0 : Math.Min(Indice, n - 1);
                var dato = Sugerencias!.Cast<object>().ElementAtOrDefault(sel);
                // A null entry is not chosen and the key is left unhandled.
                if (dato is not null) { Elegir(dato); e.Handled = true; }
                break;
            case Avalonia.Input.Key.Escape when Abierto:
                SetCurrentValue(AbiertoProperty, false);
                e.Handled = true;
                break;
            // Not marked handled, so Tab still moves focus after the list closes.
            case Avalonia.Input.Key.Tab:
                SetCurrentValue(AbiertoProperty, false);
                break;
        }
    }

    private void Elegir(object dato)
    {
        // Avalonia no avisa si se asigna el mismo valor que ya tenía Elegido: se vacía
        // primero para que la elección llegue SIEMPRE como cambio.
        if (Equals(Elegido, dato)) SetCurrentValue(ElegidoProperty, null);
        SetCurrentValue(ElegidoProperty, dato);
        SetCurrentValue(AbiertoProperty, false);
        // Clearing the index makes the next Down start again from the first item.
        SetCurrentValue(IndiceProperty, -1);
    }
}
