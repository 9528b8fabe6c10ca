using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista de la pagina "Ventas".
/// </summary>
public partial class VentasView : UserControl
{
    public VentasView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Panel con las dos etiquetas de estado (ambar y azul) de una fila.
    /// Cada etiqueta se muestra segun su propiedad de visibilidad y
    /// ambas presentan el mismo texto.
    /// </summary>
    private static Panel CrearPanelEtiquetas()
    {
        // Panel places every child in the same area, so when both flags are true the blue label,
        // added later, is drawn over the amber one.
        var panel = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(6, 0, 6, 0)
        };

        var etiquetaAmbar = new Border();
        etiquetaAmbar.Classes.Add("pill");
        etiquetaAmbar.Classes.Add("ambar");
        // These bindings have no source and resolve against the row's DataContext, which must
        // expose MostrarAmbar, MostrarAzul and Texto.
        etiquetaAmbar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAmbar"));
        var textoAmbar = new TextBlock();
        textoAmbar.Bind(TextBlock.TextProperty, new Binding("Texto"));
        etiquetaAmbar.Child = textoAmbar;
        panel.Children.Add(etiquetaAmbar);

        var etiquetaAzul = new Border();
        etiquetaAzul.Classes.Add("pill");
        etiquetaAzul.Classes.Add("azul");
        etiquetaAzul.Bind(Visual.IsVisibleProperty, new Binding("MostrarAzul"));
        var textoAzul = new TextBlock();
        textoAzul.Bind(TextBlock.TextProperty, new Binding("Texto"));
        etiquetaAzul.Child = textoAzul;
        panel.Children.Add(etiquetaAzul);

        return panel;
    }
}
