using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Controls;

/// <summary>
/// Un campo que muestra lo elegido de una lista y, al tocarlo, abre el buscador sobre esa lista
/// (BuscadorGlobal.AbrirEnLista) para elegir otro. Sin nada elegido muestra <see cref="Vacio"/>.
/// </summary>
public class SelectorDeLista : UserControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<SelectorDeLista, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<SelectorDeLista, object?>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>Título del buscador que se abre.</summary>
    public string Titulo { get; set; } = "";

    /// <summary>Lo que se muestra sin nada elegido.</summary>
    public string Vacio { get => _vacio; set { _vacio = value; Pintar(); } }
    private string _vacio = "";

    /// <summary>El texto de un ítem: su ToString (los ítems de combo muestran su nombre).</summary>
    public static string TextoDe(object item) => item?.ToString() ?? "";

    /// <summary>El código de un ítem, si tiene una propiedad Codigo; si no, vacío.</summary>
    public static string CodigoDe(object item) =>
        item?.GetType().GetProperty("Codigo")?.GetValue(item)?.ToString() ?? "";

    private readonly TextBlock _texto = new() { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };

    public SelectorDeLista()
    {
        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = _texto,
        };
        boton.Click += (_, _) =>
        {
            if (ItemsSource is null) return;
            BuscadorGlobal.AbrirEnLista(this, Titulo, ItemsSource, "", elegido => SelectedItem = elegido);
        };
        Content = boton;
        Pintar();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == SelectedItemProperty) Pintar();
    }

    private void Pintar()
    {
        var t = SelectedItem is null ? "" : TextoDe(SelectedItem);
        _texto.Text = t.Length > 0 ? t : Vacio;
    }
}
