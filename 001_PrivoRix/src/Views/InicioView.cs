using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Pantalla de Inicio — tablero de tareas en columnas estilo Kanban.
/// </summary>
public partial class InicioView : UserControl
{

    /// <summary>
    /// Panel de la paleta de colores de una columna: las muestras se ajustan en filas.
    /// </summary>
    private static FuncTemplate<Panel?> CrearPanelPaleta()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    /// <summary>
    /// Muestra de color redonda; al pulsarla ejecuta el comando de la columna (ColumnaKanban)
    /// con el color como parámetro.
    /// </summary>
    private static FuncDataTemplate<object> CrearPlantillaMuestraColor()
    {
        // Bindings resolve against the item as DataContext, which must expose Nombre, Hex and
        // Brush.
        return new FuncDataTemplate<object>((_, _) =>
        {
            // Radius 15 is half of 30, so the button is round. The 6 right and bottom margins
            // space the swatches across wrapped rows.
            var boton = new Button
            {
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(15),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            boton.Bind(ToolTip.TipProperty, new Binding("Nombre"));
            // The nearest ItemsControl ancestor is the palette, whose DataContext is the column,
            // so the command comes from there and not from the swatch item.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.ElegirColorCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            boton.Bind(Button.CommandParameterProperty, new Binding("Hex"));

            var muestra = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1)
            };
            muestra.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // Observing the resource keeps the outline in step if LineaSuave changes after the
            // swatch is built.
            muestra.Bind(Border.BorderBrushProperty, muestra.GetResourceObservable("LineaSuave"));

            boton.Content = muestra;
            return boton;
        });
    }
}
