/*
 * Builds, in code rather than XAML, a card that lists the month's best-selling products for
 * InicioView. The card binds to `Resumen.SinVentasMes` and `Resumen.TopProductos` through the
 * DataContext it inherits. Each list item is drawn by a row built from `TopProductoRow`
 * properties. Both builders are static and keep no shared state, so every call returns a new
 * control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{

    private static Control CrearTarjetaTopProductos()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(16, 14, 16, 14)
        };
        // The "card" class lets shared styles supply the card's look.
        tarjeta.Classes.Add("card");

        var panel = new StackPanel { Spacing = 10 };
        tarjeta.Child = panel;

        panel.Children.Add(new TextBlock
        {
            Text = "Los 10 productos más vendidos del mes",
            FontSize = 15,
            FontWeight = FontWeight.Bold
        });

        var sinVentas = new TextBlock
        {
            Text = "Todavía no hay ventas este mes.",
            FontSize = 12.5,
            Opacity = 0.6
        };
        // Only this bound flag controls the empty message; the list stays in place and simply
        // shows no rows.
        sinVentas.Bind(Visual.IsVisibleProperty, new Binding("Resumen.SinVentasMes"));
        panel.Children.Add(sinVentas);

        var lista = new ItemsControl();
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Resumen.TopProductos"));
        // The template ignores its item argument, because the row's bindings resolve through the
        // DataContext the ItemsControl gives each item.
        lista.ItemTemplate = new FuncDataTemplate<TopProductoRow>((fila, _) => CrearFilaTopProducto());
        panel.Children.Add(lista);

        return tarjeta;
    }

    private static Control CrearFilaTopProducto()
    {
        // The 34-pixel badge column and the Auto quantity column are sized first, so the star
        // column for the name is the one that shrinks and gets the ellipsis.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,*,Auto"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var circulo = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Following the resource keeps the badge fill in step if the "AcentoRelleno" resource is
        // replaced later.
        circulo.Bind(Border.BackgroundProperty, circulo.GetResourceObservable("AcentoRelleno"));

        var posicion = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        posicion.Bind(TextBlock.TextProperty, new Binding("Posicion"));
        circulo.Child = posicion;
        fila.Children.Add(circulo);

        var nombre = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nombre, 1);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        fila.Children.Add(nombre);

        // The count is a separate bound Run so that it stays bold, while the " un." suffix Run
        // uses normal weight and a smaller size.
        var cantidad = new Run();
        cantidad.Bind(Run.TextProperty, new Binding("Cantidad"));

        var unidades = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Inlines = new InlineCollection
            {
                cantidad,
                new Run
                {
                    Text = " un.",
                    FontWeight = FontWeight.Normal,
                    FontSize = 12
                }
            }
        };
        Grid.SetColumn(unidades, 2);
        fila.Children.Add(unidades);

        return fila;
    }
}
