using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>
/// Un indicador de los tableros de industria: un icono en su color, el título
/// en chico y el valor en grande. El valor puede llevar su propio pincel
/// (por ejemplo rojo para lo atrasado).
/// </summary>
public class NumeroIndustria : UserControl
{
    public static readonly StyledProperty<string> TituloProperty =
        AvaloniaProperty.Register<NumeroIndustria, string>(nameof(Titulo), "");

    public static readonly StyledProperty<string> IconoProperty =
        AvaloniaProperty.Register<NumeroIndustria, string>(nameof(Icono), "");

    public static readonly StyledProperty<string> ColorProperty =
        AvaloniaProperty.Register<NumeroIndustria, string>(nameof(Color), "");

    public static readonly StyledProperty<string?> ValorProperty =
        AvaloniaProperty.Register<NumeroIndustria, string?>(nameof(Valor));

    public static readonly StyledProperty<IBrush?> ValorBrushProperty =
        AvaloniaProperty.Register<NumeroIndustria, IBrush?>(nameof(ValorBrush));

    /// <summary>Qué cuenta el indicador.</summary>
    public string Titulo { get => GetValue(TituloProperty); set => SetValue(TituloProperty, value); }

    /// <summary>Clave del recurso de la geometría del icono.</summary>
    public string Icono { get => GetValue(IconoProperty); set => SetValue(IconoProperty, value); }

    /// <summary>Color del icono, en hexadecimal.</summary>
    public string Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    public string? Valor { get => GetValue(ValorProperty); set => SetValue(ValorProperty, value); }

    /// <summary>Pincel del valor; sin él, el valor va en el color del texto.</summary>
    public IBrush? ValorBrush { get => GetValue(ValorBrushProperty); set => SetValue(ValorBrushProperty, value); }

    private readonly Border _chip = new() { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Center };
    private readonly PathIcon _icono = new() { Width = 16, Height = 16 };
    private readonly TextBlock _titulo = new() { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _valor = new() { FontSize = 22, FontWeight = FontWeight.SemiBold };

    static NumeroIndustria()
    {
        TituloProperty.Changed.AddClassHandler<NumeroIndustria>((c, _) => c._titulo.Text = c.Titulo);
        ValorProperty.Changed.AddClassHandler<NumeroIndustria>((c, _) => c._valor.Text = c.Valor ?? "");
        IconoProperty.Changed.AddClassHandler<NumeroIndustria>((c, _) => c.PintarIcono());
        ColorProperty.Changed.AddClassHandler<NumeroIndustria>((c, _) => c.PintarIcono());
        ValorBrushProperty.Changed.AddClassHandler<NumeroIndustria>((c, _) => c.PintarValor());
    }

    public NumeroIndustria()
    {
        _chip.Child = _icono;
        var textos = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { _titulo, _valor } };
        Grid.SetColumn(textos, 1);
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            Children = { _chip, textos },
        };
        PintarIcono();
    }

    private void PintarIcono()
    {
        // Un color que no se entiende queda en azul acero, sin romper.
        var c = Avalonia.Media.Color.TryParse(Color, out var col) ? col : Colors.SteelBlue;
        _icono.Foreground = new SolidColorBrush(c);
        _chip.Background = new SolidColorBrush(c, 0.14);
        _icono.Data = Icono.Length > 0 && Application.Current != null
                      && Application.Current.TryGetResource(Icono, null, out var r) && r is Geometry g
            ? g
            : null;
        _chip.IsVisible = Icono.Length > 0;
    }

    private void PintarValor()
    {
        if (ValorBrush != null)
            _valor.Foreground = ValorBrush;
        else
            _valor.ClearValue(TextBlock.ForegroundProperty);
    }
}
