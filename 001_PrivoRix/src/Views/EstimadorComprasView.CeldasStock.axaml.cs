/*
 * Builds, in code, the cell controls for a purchase-estimate grid and exposes them as shared data
 * templates. Each template ignores its arguments and relies on bindings that resolve against the
 * row's data context. The stock cell stacks three texts showing the same stock value, whose
 * visibility follows separate row flags and whose colour comes from theme resources. Numeric cells
 * are right-aligned texts bound to a named property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EstimadorComprasView : UserControl
{
    /// <summary>
    /// Each template call builds a fresh control, so the static templates are reused without
    /// sharing controls between rows.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaStock = new((_, _) => CrearCeldaStock());
    private static readonly FuncDataTemplate<object> PlantillaCantidadSugerida = new((_, _) => CrearCeldaNumerica("CantidadSugerida", FontWeight.Bold));
    private static readonly FuncDataTemplate<object> PlantillaCosteEstimado = new((_, _) => CrearCeldaNumerica("CosteEstimado", FontWeight.SemiBold));

    public EstimadorComprasView() => InitializeComponent();

    private static Control CrearCeldaStock()
    {
        // A Panel overlays its children in one spot, so whichever flagged text is visible occupies
        // the same place.
        var panel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };

        var sinStock = new TextBlock { FontWeight = FontWeight.Bold };
        sinStock.Bind(TextBlock.TextProperty, new Binding("StockActual"));
        sinStock.Bind(Visual.IsVisibleProperty, new Binding("SinStock"));
        // The colour tracks the resource lookup from this text's position in the tree, updating if
        // the resource changes.
        sinStock.Bind(TextBlock.ForegroundProperty, sinStock.GetResourceObservable("TextoPeligro"));
        panel.Children.Add(sinStock);

        var stockBajo = new TextBlock { FontWeight = FontWeight.Bold };
        stockBajo.Bind(TextBlock.TextProperty, new Binding("StockActual"));
        stockBajo.Bind(Visual.IsVisibleProperty, new Binding("StockBajo"));
        stockBajo.Bind(TextBlock.ForegroundProperty, stockBajo.GetResourceObservable("TextoAdvertencia"));
        panel.Children.Add(stockBajo);

        // No foreground binding here, so it keeps the inherited colour, only dimmed.
        var stockSuficiente = new TextBlock { Opacity = 0.75 };
        stockSuficiente.Bind(TextBlock.TextProperty, new Binding("StockActual"));
        stockSuficiente.Bind(Visual.IsVisibleProperty, new Binding("StockSuficiente"));
        panel.Children.Add(stockSuficiente);

        return panel;
    }

    /// <summary>
    /// The property argument is a binding path evaluated against the row's data context.
    /// </summary>
    private static Control CrearCeldaNumerica(string propiedad, FontWeight peso)
    {
        var texto = new TextBlock
        {
            FontWeight = peso,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        texto.Bind(TextBlock.TextProperty, new Binding(propiedad));
        return texto;
    }
}
