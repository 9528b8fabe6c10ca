/*
 * Builds three item templates in code for this view: a flat margin button, a row showing
 * description, quantity and amount, and a presentation button. Both button templates take their
 * command from the nearest ancestor ItemsControl's DataContext and pass the item itself as the
 * parameter. ConRun supplies each bound text segment, binding a Run to a path on the item. The
 * templates are static and shared, and each use of a template builds a new set of controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.VisualTree;

using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VentasView : UserControl
{
    // Botón de margen: etiqueta y precio final entre paréntesis
    private static readonly FuncDataTemplate<object> PlantillaBotonMargen = new FuncDataTemplate<object>((_, _) =>
    {
        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(0),
            Content = new TextBlock
            {
                FontSize = 13,
                Inlines = new InlineCollection
                {
                    ConRun("Label"),
                    new Run(" ("),
                    ConRun("PrecioFinal"),
                    new Run(")")
                }
            }
        };
        boton.Classes.Add("plano");
        // The command is resolved on the list's DataContext rather than on the item, so a single
        // command serves every margin button in the list.
        boton.Bind(Button.CommandProperty, ComandoDelListado("TogglePrecioPagoCommand"));
        // A Binding with no path binds to the DataContext itself, so the parameter is the item
        // this button represents.
        boton.Bind(Button.CommandParameterProperty, new Binding());
        return boton;
    });

    // Renglón: descripción, cantidad e importe
    private static readonly FuncDataTemplate<object> PlantillaRenglon = new FuncDataTemplate<object>((_, _) =>
    {
        var descripcion = new TextBlock
        {
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));

        var cantidad = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Opacity = 0.6,
            Inlines = new InlineCollection
            {
                new Run("×"),
                ConRun("Cantidad")
            }
        };
        Grid.SetColumn(cantidad, 1);

        var importe = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.ExtraBold
        };
        Grid.SetColumn(importe, 2);
        importe.Bind(TextBlock.TextProperty, new Binding("Importe"));
        // The foreground is looked up as the resource VvPrecio from where the control sits in the
        // tree, so it is resolved only once the row is attached.
        importe.Bind(TextBlock.ForegroundProperty, importe.GetResourceObservable("VvPrecio"));

        // The description column takes the leftover width and trims with an ellipsis, while
        // quantity and amount size to their content.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 5, 0, 5),
            Children = { descripcion, cantidad, importe }
        };
    });

    // Botón de presentación: etiqueta resaltada y precio final
    private static readonly FuncDataTemplate<object> PlantillaBotonPresentacion = new FuncDataTemplate<object>((_, _) =>
    {
        // The Run is created before the collection so its weight can be set to highlight only the
        // label.
        var etiqueta = ConRun("Label");
        etiqueta.FontWeight = FontWeight.SemiBold;

        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8, 6, 8, 6),
            Content = new TextBlock
            {
                FontSize = 14,
                Inlines = new InlineCollection
                {
                    etiqueta,
                    new Run("  "),
                    ConRun("PrecioFinal")
                }
            }
        };
        boton.Classes.Add("plano");
        boton.Bind(Button.CommandProperty, ComandoDelListado("Presentaciones.SeleccionarPrecioCommand"));
        boton.Bind(Button.CommandParameterProperty, new Binding());
        return boton;
    });

    /// <summary>
    /// Returns a Run whose Text is bound to the given path on the current item, for example
    /// "PrecioFinal".
    /// </summary>
    private static Run ConRun(string ruta)
    {
        var run = new Run();
        run.Bind(Run.TextProperty, new Binding(ruta));
        return run;
    }

    /// <summary>
    /// Prefixes the path with DataContext and searches upward for an ItemsControl, so
    /// "TogglePrecioPagoCommand" becomes DataContext.TogglePrecioPagoCommand on that ancestor.
    /// </summary>
    private static Binding ComandoDelListado(string ruta) => new Binding($"DataContext.{ruta}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };
}
