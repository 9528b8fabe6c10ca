using System;
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>
/// Elige un elemento de una lista larga. Se ve como un botón con el elegido (o el texto de
/// <see cref="Vacio"/>); al pulsarlo se abre el buscador flotante sobre la lista
/// (<see cref="BuscadorGlobal.AbrirEnLista"/>), que filtra mientras se escribe.
/// </summary>
public class SelectorDeLista : Button
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<SelectorDeLista, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<SelectorDeLista, object?>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>El título del buscador que se abre.</summary>
    public static readonly StyledProperty<string> TituloProperty =
        AvaloniaProperty.Register<SelectorDeLista, string>(nameof(Titulo), "Elegir");

    /// <summary>Lo que se lee mientras no hay nada elegido.</summary>
    public static readonly StyledProperty<string> VacioProperty =
        AvaloniaProperty.Register<SelectorDeLista, string>(nameof(Vacio), "Elegir…");

    public IEnumerable? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public string Titulo { get => GetValue(TituloProperty); set => SetValue(TituloProperty, value); }
    public string Vacio { get => GetValue(VacioProperty); set => SetValue(VacioProperty, value); }

    private readonly TextBlock _texto = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Se ve con el estilo de un botón común.</summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public SelectorDeLista()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var grilla = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grilla.Children.Add(_texto);
        var flecha = new TextBlock { Text = "▾", Opacity = 0.6, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(flecha, 1);
        grilla.Children.Add(flecha);
        Content = grilla;
        Mostrar();
    }

    /// <summary>El texto con que se muestra un elemento de la lista.</summary>
    public static string TextoDe(object elemento) => elemento?.ToString() ?? "";

    /// <summary>El código de un elemento, si tiene una propiedad Codigo; si no, vacío.</summary>
    public static string CodigoDe(object elemento)
        => elemento?.GetType().GetProperty("Codigo")?.GetValue(elemento)?.ToString() ?? "";

    protected override void OnClick()
    {
        base.OnClick();
        BuscadorGlobal.AbrirEnLista(this, Titulo, ItemsSource ?? Array.Empty<object>(), "",
            elegido => SetCurrentValue(SelectedItemProperty, elegido));
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == SelectedItemProperty || change.Property == VacioProperty)
            Mostrar();
    }

    private void Mostrar()
    {
        bool hay = SelectedItem is not null;
        _texto.Text = hay ? TextoDe(SelectedItem!) : Vacio;
        _texto.Opacity = hay ? 1 : 0.6;
    }
}
