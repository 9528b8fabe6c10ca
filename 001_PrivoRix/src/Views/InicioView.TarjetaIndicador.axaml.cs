/*
 * Builds two parts of the start view in code rather than markup: an indicator card and a board of
 * current works. Neither method sets a DataContext, so every Binding path is resolved against
 * whatever data context the returned control inherits from where it is placed. The card shows
 * icon, value and title, all colored by one bound text color, and the board switches between an
 * empty-state notice and Kanban columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    // Tarjeta de indicador: icono, valor destacado y título inferior.
    private static Control CrearTarjetaIndicador()
    {
        Border tarjeta = new()
        {
            CornerRadius = new CornerRadius(16, 16, 16, 16),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 10, 10),
            MinHeight = 92,
            BoxShadow = BoxShadows.Parse("0 2 6 0 #26000000")
        };
        // The fill color comes from the bound data, so each card can be tinted per indicator while
        // the corners, padding and shadow stay fixed.
        tarjeta.Bind(Border.BackgroundProperty, new Binding("Fondo"));

        // The middle star row takes any extra height from MinHeight 92, pushing the title to the
        // bottom while icon and value stay at the top.
        Grid rejilla = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        tarjeta.Child = rejilla;

        PathIcon icono = new()
        {
            Width = 26,
            Height = 26,
            VerticalAlignment = VerticalAlignment.Top
        };
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Bind(TemplatedControl.ForegroundProperty, new Binding("ColorTexto"));
        rejilla.Children.Add(icono);

        TextBlock valor = new()
        {
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, -6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(valor, 1);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
        rejilla.Children.Add(valor);

        TextBlock titulo = new()
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 10, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Spanning both columns lets the title use the full card width below the icon.
        Grid.SetRow(titulo, 2);
        Grid.SetColumnSpan(titulo, 2);
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
        rejilla.Children.Add(titulo);

        return tarjeta;
    }

    // Tablero de obras vigentes, o aviso cuando no hay ninguna.
    private static Control CrearTableroObras()
    {
        Panel panel = new();

        TextBlock aviso = new()
        {
            Text = "No hay obras vigentes para mostrar."
        };
        aviso.Classes.Add("label");
        // This notice and the columns bind to SinObras and its negation, so they appear in
        // alternation.
        aviso.Bind(Visual.IsVisibleProperty, new Binding("SinObras"));
        panel.Children.Add(aviso);

        ItemsControl columnas = new()
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 }),
            ItemTemplate = new FuncDataTemplate<ColumnaKanban>((columna, _) => CrearColumnaKanban())
        };
        columnas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columnas"));
        columnas.Bind(Visual.IsVisibleProperty, new Binding("!SinObras"));
        panel.Children.Add(columnas);

        return panel;
    }
}
