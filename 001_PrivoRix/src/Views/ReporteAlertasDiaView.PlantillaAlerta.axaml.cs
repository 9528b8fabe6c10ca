/*
 * Adds this view's theme-aware brushes, vector icon geometries and two alert row templates in
 * code, right after its XAML is loaded. Templates fetch brushes by key through resource
 * observables, so their colors follow the active theme variant. Each template builds a
 * bottom-bordered two-column row: a trimmed description bound to "Descripcion" and a bold value
 * bound to "Valor".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace PrivoRix.Views;

public partial class ReporteAlertasDiaView : UserControl
{
    /// <summary>
    /// Constructor por defecto requerido por Avalonia.
    /// </summary>
    public ReporteAlertasDiaView()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs after the XAML load, so any keys assigned here replace same-named keys the markup
        // placed in this control's Resources.
        AgregarRecursos();
    }

    private void AgregarRecursos()
    {
        // Light and Dark both define the same two keys, so lookups of AlertaAcento and
        // AlertaSeparador resolve under either variant.
        Resources.ThemeDictionaries[ThemeVariant.Light] = new ResourceDictionary
        {
            ["AlertaAcento"] = new SolidColorBrush(Color.FromUInt32(0xFF0A8FA8)),
            ["AlertaSeparador"] = new SolidColorBrush(Color.FromUInt32(0x1F000000))
        };
        Resources.ThemeDictionaries[ThemeVariant.Dark] = new ResourceDictionary
        {
            ["AlertaAcento"] = new SolidColorBrush(Color.FromUInt32(0xFF3DD5F3)),
            ["AlertaSeparador"] = new SolidColorBrush(Color.FromUInt32(0x26FFFFFF))
        };

        Resources["IconoRayo"] = StreamGeometry.Parse("M13.5,2 L4.5,13.5 H11 L10,22 L19.5,10 H13 Z");
        Resources["IconoActualizar"] = StreamGeometry.Parse("M12,4 A8,8 0 1 0 20,12 H18.5 A6.5,6.5 0 1 1 12,5.5 V8.5 L16.2,4.75 L12,1 Z");
        Resources["IconoTendencia"] = StreamGeometry.Parse("M3,5 L9,11 L13,7 L19.5,13.5 V10.5 H21 V16 H15.5 V14.5 H18.4 L13,9.1 L9,13.1 L2,6 Z M3,19 H21 V20.5 H3 Z");
        Resources["IconoUsuarioInactivo"] = StreamGeometry.Parse("M10,4 A4,4 0 1 1 10,12 A4,4 0 1 1 10,4 Z M10,5.5 A2.5,2.5 0 1 0 10,10.5 A2.5,2.5 0 1 0 10,5.5 Z M3,20 C3,15.5 6.5,13.5 10,13.5 C11.3,13.5 12.5,13.8 13.5,14.3 L12.6,15.5 C11.8,15.2 10.9,15 10,15 C7.3,15 4.6,16.4 4.5,18.5 H11 V20 Z M15,15 L16,14 L18,16 L20,14 L21,15 L19,17 L21,19 L20,20 L18,18 L16,20 L15,19 L17,17 Z");
        Resources["IconoHerramienta"] = StreamGeometry.Parse("M20.5,6.5 L17.5,9.5 L14.5,6.5 L17.5,3.5 A5,5 0 0 0 12.6,9.8 L3.6,18.8 A1.7,1.7 0 0 0 6,21.2 L15,12.2 A5,5 0 0 0 20.5,6.5 Z");
        Resources["IconoInfo"] = StreamGeometry.Parse("F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,3.5 A8.5,8.5 0 1 0 12,20.5 A8.5,8.5 0 1 0 12,3.5 Z M11.2,10.5 H12.8 V17 H11.2 Z M12,6.8 A1,1 0 1 1 12,8.8 A1,1 0 1 1 12,6.8 Z");

        // The two templates differ only in the resource key that colors the value; those keys are
        // not added here and are found by lookup up from the value TextBlock.
        Resources["PlantillaAlertaPeligro"] = CrearPlantillaAlerta("TextoPeligro");
        Resources["PlantillaAlertaAdvertencia"] = CrearPlantillaAlerta("TextoAdvertencia");
    }

    private static IDataTemplate CrearPlantillaAlerta(string recursoColorValor)
    {
        // Matches any item type; the build function ignores its arguments, creates a fresh control
        // tree per item and binds by property name against the DataContext.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var descripcion = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
                [!TextBlock.TextProperty] = new Binding("Descripcion")
            };

            var valor = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                [!TextBlock.TextProperty] = new Binding("Valor")
            };
            Grid.SetColumn(valor, 1);
            // The observable yields a brush once the TextBlock is attached and again when the
            // resource or theme changes.
            valor.Bind(TextBlock.ForegroundProperty, valor.GetResourceObservable(recursoColorValor));

            // "*,Auto" keeps the value at its full width while the description takes the rest and
            // ends in an ellipsis when too long.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Children.Add(descripcion);
            grid.Children.Add(valor);

            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 4, 0, 4),
                Child = grid
            };
            // The one-pixel bottom border serves as the row separator.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("AlertaSeparador"));

            return borde;
        });
    }
}
