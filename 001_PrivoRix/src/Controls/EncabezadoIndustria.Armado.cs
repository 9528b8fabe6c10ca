using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>
/// El encabezado de industria, completo: icono + nombre amable (que es el que manda),
/// la etiqueta de industria del sistema debajo, la descripción del módulo y el botón ¿Qué es esto?
/// que abre la ayuda. En una pieza sola para que todos los módulos se vean igual uso tras uso.
/// </summary>
public class EncabezadoIndustria : UserControl
{
    // La clave técnica del módulo, y de ahí se saca todo lo demás.
    public static readonly StyledProperty<string> ClaveProperty =
        AvaloniaProperty.Register<EncabezadoIndustria, string>(nameof(Clave), "");
    public string Clave
    {
        get => GetValue(ClaveProperty);
        set => SetValue(ClaveProperty, value);
    }

    // La descripción corta del módulo, debajo de la etiqueta de industria.
    public static readonly StyledProperty<string> DescripcionProperty =
        AvaloniaProperty.Register<EncabezadoIndustria, string>(nameof(Descripcion), "");
    public string Descripcion
    {
        get => GetValue(DescripcionProperty);
        set => SetValue(DescripcionProperty, value);
    }

    // Icono del módulo, clave de un recurso de geometría. Si va vacío, toma el de su industria.
    public static readonly StyledProperty<string> IconoProperty =
        AvaloniaProperty.Register<EncabezadoIndustria, string>(nameof(Icono), "");
    public string Icono
    {
        get => GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    // Si la ayuda está abierta.
    public static readonly StyledProperty<bool> AbiertoProperty =
        AvaloniaProperty.Register<EncabezadoIndustria, bool>(nameof(Abierto));
    public bool Abierto
    {
        get => GetValue(AbiertoProperty);
        set => SetValue(AbiertoProperty, value);
    }

    // Armo el encabezado cuando cambia el módulo que se muestra.
    static EncabezadoIndustria()
    {
        // Changing the key, description or icon rebuilds the whole tree, while toggling Abierto
        // only shows or hides the help that already exists.
        ClaveProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.Armar());
        DescripcionProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.Armar());
        IconoProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.Armar());
        AbiertoProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.MostrarAyuda());
    }

    // Si la explicación arranca abierta en los encabezados que se crean.
    public static bool AbiertoPorOmision { get; set; }

    public EncabezadoIndustria()
    {
        Margin = new Thickness(2, 0, 2, 10);
        // This is read only when a header is constructed, so changing it later leaves existing
        // headers as they are. The fields are still null here, so the rebuild's IsVisible =
        // Abierto is what applies it.
        if (AbiertoPorOmision)
        {
            Abierto = true;
        }
    }

    // Un pincel a partir del color de la industria, con opacidad a medida.
    private static IBrush Pincel(string hex, double op = 1)
        => new SolidColorBrush(Color.TryParse(hex, out var c) ? c : Colors.SteelBlue, op);

    // Un icono del sistema, en forma pareja con el resto.
    private static StreamGeometry? Geo(string clave)
        => Application.Current != null
            && Application.Current.TryGetResource(clave, null, out var r) ? r as StreamGeometry : null;

    private void MostrarAyuda()
    {
        // Both fields stay null before the first build and for modules without help, so toggling
        // Abierto then does nothing.
        if (_panelAyuda != null)
        {
            _panelAyuda.IsVisible = Abierto;
        }
        if (_textoBoton != null)
        {
            _textoBoton.Text = Abierto ? "Cerrar la explicación" : "¿Qué es esto?";
        }
    }

    // El encabezado: del lado izquierdo el icono y el texto, del derecho el botón y,
    // debajo abarcando los tres, la ayuda desplegable.
    private Border? _panelAyuda;
    private TextBlock? _textoBoton;

    private void Armar()
    {
        NombresIndustria.Nombre? n = NombresIndustria.De(Clave);
        // An unknown module or an empty area falls back to the "Producir" area for its color and
        // icon.
        NombresIndustria.Area indus = NombresIndustria.AreaPorClave(n?.Area is { Length: > 0 } area ? area : "Producir");
        NombresIndustria.Ayuda? ayuda = NombresIndustria.AyudaDe(Clave);
        var color = Pincel(indus.Color);

        var raiz = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        // El bloque de icono en el color de la industria, con el icono del sistema dentro.
        var iconoBox = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(12),
            Background = Pincel(indus.Color, 0.16), VerticalAlignment = VerticalAlignment.Top,
            Child = new PathIcon { Data = Geo(Icono.Length > 0 ? Icono : indus.Icono), Width = 22, Height = 22, Foreground = color },
            [ToolTip.TipProperty] = indus.Titulo + ": " + indus.Frase
        };
        raiz.Children.Add(iconoBox);

        var textos = new StackPanel { Spacing = 1, Margin = new Thickness(13, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock
        {
            // El nombre amable manda; si el módulo no figura en la tabla, sale su clave.
            Text = n?.Amable ?? Clave, FontSize = 20, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap
        });
        var marca = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        marca.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1),
            Background = Pincel(indus.Color, 0.14), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = indus.Titulo.ToUpperInvariant(), FontSize = 9.5, FontWeight = FontWeight.Bold, LetterSpacing = 0.6, Foreground = color }
        });
        // El nombre técnico chiquito al lado, para el que ya estaba acostumbrado.
        if (n != null && n.Tecnico.Length > 0 && n.Tecnico != n.Amable)
        {
            // The technical name is shown only when it exists and differs from the friendly one.
            marca.Children.Add(new TextBlock { Text = n.Tecnico.ToUpperInvariant(), Classes = { "tecnico" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) });
        }
        textos.Children.Add(marca);
        if (Descripcion.Length > 0)
        {
            textos.Children.Add(new TextBlock { Text = Descripcion, Classes = { "label" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        }
        Grid.SetColumn(textos, 1);
        raiz.Children.Add(textos);

        // These are cleared before rebuilding so a module without help keeps no references to the
        // previous module's panel and button text.
        _panelAyuda = null;
        _textoBoton = null;
        if (ayuda != null)
        {
            // La ayuda se abre y se cierra con el botón.
            _textoBoton = new TextBlock { Text = "¿Qué es esto?", FontWeight = FontWeight.SemiBold, Foreground = color, VerticalAlignment = VerticalAlignment.Center };
            var textoBoton = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            textoBoton.Children.Add(new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = color,
                Child = new TextBlock { Text = "?", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            textoBoton.Children.Add(_textoBoton);
            var botonAyuda = new Button
            {
                Content = textoBoton, Classes = { "ayuda-industria" }, VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(16),
                Background = Pincel(indus.Color, 0.10), BorderBrush = Pincel(indus.Color, 0.35), BorderThickness = new Thickness(1)
            };
            // The click only flips Abierto, and the property handler updates the panel and the
            // label.
            botonAyuda.Click += (_, _) => Abierto = !Abierto;
            Grid.SetColumn(botonAyuda, 2);
            raiz.Children.Add(botonAyuda);

            // El panel de la ayuda: dos tarjetas cortas y, debajo, los ejemplos.
            var contenido = new StackPanel { Spacing = 10 };
            // The 18 px middle column is the gap between the two cards.
            var doble = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18,*") };
            var que = Tarjeta("Qué es", ayuda.Que, color);
            var para = Tarjeta("Para qué te sirve", ayuda.ParaQue, color);
            Grid.SetColumn(para, 2);
            doble.Children.Add(que);
            doble.Children.Add(para);
            contenido.Children.Add(doble);
            if (ayuda.Ejemplos.Length > 0)
            {
                var bloque = new StackPanel { Spacing = 6 };
                bloque.Children.Add(new TextBlock { Text = "Por ejemplo", FontWeight = FontWeight.Bold, FontSize = 13, Foreground = color });
                foreach (string renglon in ayuda.Ejemplos)
                {
                    // With a count of 2, only the first '|' separates the label from the text, and
                    // any later bars stay in the text. For example, "Venta|Se cobra|al contado"
                    // gives the label "Venta" and the text "Se cobra|al contado". A line without a
                    // bar gives the label "Ejemplo".
                    string[] partes = renglon.Split('|', 2);
                    var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                    fila.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2), MinWidth = 110,
                        Background = Pincel(indus.Color, 0.18), VerticalAlignment = VerticalAlignment.Top,
                        Child = new TextBlock { Text = partes.Length > 1 ? partes[0] : "Ejemplo", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = color, HorizontalAlignment = HorizontalAlignment.Center }
                    });
                    // The last part is the text after the first bar, or the whole line when it has
                    // no bar.
                    var paso = new TextBlock { Text = partes[^1], TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(10, 1, 0, 0) };
                    Grid.SetColumn(paso, 1);
                    fila.Children.Add(paso);
                    bloque.Children.Add(fila);
                }
                contenido.Children.Add(bloque);
            }
            _panelAyuda = new Border
            {
                Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 13),
                CornerRadius = new CornerRadius(14), Background = Pincel(indus.Color, 0.07),
                BorderBrush = Pincel(indus.Color, 0.45), BorderThickness = new Thickness(1.5, 1, 1, 1),
                Child = contenido, IsVisible = Abierto
            };
            Grid.SetRow(_panelAyuda, 1);
            Grid.SetColumnSpan(_panelAyuda, 3);
            raiz.Children.Add(_panelAyuda);
        }

        // The previous content is replaced entirely, never patched.
        Content = raiz;
        // The button text is always created in its closed wording, so it is synced here with
        // Abierto.
        MostrarAyuda();
    }

    /// <summary>
    /// A card with a title in the industry color above wrapping body text.
    /// </summary>
    private static StackPanel Tarjeta(string tituloB, string texto, IBrush color)
    {
        var caja = new StackPanel { Spacing = 2 };
        caja.Children.Add(new TextBlock { Text = tituloB, FontWeight = FontWeight.Bold, FontSize = 13, Foreground = color });
        caja.Children.Add(new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        return caja;
    }
}
