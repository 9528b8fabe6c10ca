/*
 * Builds the lots view's reusable templates in code: a one-row panel for summary cards, a card
 * template and a status badge template. Each template binds by property name to whatever item it
 * shows. The constructor loads the markup, then hooks double-tap on the grid named "Tabla" so the
 * selected row goes to the view model's Editar. Because the templates are typed as object and use
 * string paths, a renamed property such as Fondo or ColorEstado surfaces only at runtime, not at
 * compile time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class LotesView : UserControl
{
    // Panel de las tarjetas de resumen: todas en una sola fila.
    internal static readonly FuncTemplate<Panel?> PanelResumen = new(() => new UniformGrid { Rows = 1 });

    // Tarjeta de resumen: icono coloreado, valor destacado y etiqueta.
    internal static readonly FuncDataTemplate<object> TarjetaResumen = new((_, _) => new Border
    {
        Classes = { "card" },
        Padding = new Thickness(12, 10, 12, 10),
        CornerRadius = new CornerRadius(14),
        Margin = new Thickness(0, 0, 10, 0),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                new Border
                {
                    // Fixed 38-pixel rounded square behind the icon. Its fill comes from the
                    // item's Fondo, while the icon tint uses Color, the same property that colours
                    // the value text.
                    Width = 38,
                    Height = 38,
                    CornerRadius = new CornerRadius(11),
                    [!Border.BackgroundProperty] = new Binding("Fondo"),
                    Child = new PathIcon
                    {
                        [!PathIcon.DataProperty] = new Binding("Icono"),
                        Width = 18,
                        Height = 18,
                        [!TemplatedControl.ForegroundProperty] = new Binding("Color")
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(11, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // Valor is bound without a string format, so any number formatting
                            // must already be done by the item.
                            [!TextBlock.TextProperty] = new Binding("Valor"),
                            FontSize = 22,
                            FontWeight = FontWeight.Bold,
                            [!TextBlock.ForegroundProperty] = new Binding("Color")
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Etiqueta"),
                            Classes = { "label" },
                            FontSize = 11.5,
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            }
        }
    });

    // Etiqueta de estado con fondo y color propios.
    internal static readonly FuncDataTemplate<object> EtiquetaEstado = new((_, _) => new Border
    {
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(8, 1, 8, 1),
        Margin = new Thickness(8, 0, 8, 0),
        [!Border.BackgroundProperty] = new Binding("FondoEstado"),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Estado"),
            [!TextBlock.ForegroundProperty] = new Binding("ColorEstado"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        }
    });

    public LotesView()
    {
        // Must run before FindControl, because the named "Tabla" only exists once the markup is
        // loaded.
        InitializeComponent();
        // Doble clic sobre una fila del listado abre el lote para editar.
        var tabla = this.FindControl<DataGrid>("Tabla");
        // If the markup has no control named Tabla, the double-click edit is simply not wired and
        // no error is raised.
        if (tabla is not null)
        {
            tabla.DoubleTapped += (_, _) =>
            {
                // Editing happens only when the selection is a LoteRow and the DataContext is a
                // LotesViewModel. Otherwise, such as with no selection, the double-tap does
                // nothing.
                if (tabla.SelectedItem is LoteRow row
                    && DataContext is LotesViewModel vm)
                    vm.Editar(row);
            };
        }
    }
}
