/*
 * Builds in code the templates for the works list, with no XAML. A work is shown as a flat button
 * holding its Nombre, an Estado pill and a Cliente line. A checkbox template is bound to Marcado
 * and Etiqueta, and a wrap panel template can serve as an items panel. Every control is bound by
 * path, so all values come from the DataContext the host gives each item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    // Ligne de la liste : nom, badge d'état et ligne secondaire facultative
    private static Control CrearBotonObra()
    {
        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 6, 2),
        };
        boton.Classes.Add("plano");
        // The button's own DataContext is the item, so the binding climbs to the nearest
        // ItemsControl and takes SeleccionarObraCommand from that control's DataContext. Without
        // such an ancestor, the button has no command.
        boton.Bind(Button.CommandProperty, new Binding("DataContext.SeleccionarObraCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // A path-less Binding passes the whole item as the command parameter.
        boton.Bind(Button.CommandParameterProperty, new Binding());

        // The name takes the star column and the pill takes the Auto column. Row 1 is for the
        // detail line, which spans both columns.
        var grille = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        boton.Content = grille;

        var titre = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        titre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        grille.Children.Add(titre);

        var pastille = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
        };
        pastille.Classes.Add("pill");
        pastille.Classes.Add("gris");
        Grid.SetColumn(pastille, 1);
        var etat = new TextBlock();
        etat.Bind(TextBlock.TextProperty, new Binding("Estado"));
        pastille.Child = etat;
        grille.Children.Add(pastille);

        var detail = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(detail, 1);
        Grid.SetColumnSpan(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Cliente"));
        // When Cliente is null or empty the line is hidden, so the Auto row takes no height.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Cliente")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });
        grille.Children.Add(detail);

        return boton;
    }

    private static Panel CrearPanelEnvoltura()
    {
        return new WrapPanel();
    }

    private static Control CrearCasilla()
    {
        var casilla = new CheckBox
        {
            Margin = new Thickness(0, 0, 14, 2),
            MaxWidth = 320,
        };
        casilla.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado"));
        casilla.Bind(ContentControl.ContentProperty, new Binding("Etiqueta"));
        return casilla;
    }

    /// <summary>
    /// The lambda ignores the item and the scope. The item reaches the controls only through
    /// DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaObra = new((_, _) => CrearBotonObra());

    private static readonly FuncTemplate<Panel?> PlantillaPanelEnvoltura = new(() => CrearPanelEnvoltura());

    private static readonly FuncDataTemplate<object> PlantillaCasilla = new((_, _) => CrearCasilla());
}
