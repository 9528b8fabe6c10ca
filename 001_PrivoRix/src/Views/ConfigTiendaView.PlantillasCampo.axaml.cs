/*
 * Builds, in code, the controls that edit one configuration field, with every binding resolved
 * against the field's data context. Each template starts from a shared panel holding a width-bound
 * label, adds one editor (rich text, a checkbox or a combo box) and ends with a hint line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    /// <summary>
    /// Only the label is added here, so the caller's editor lands below it and AgregarAyuda must
    /// run last to keep the hint under the editor.
    /// </summary>
    private StackPanel CrearPanelCampo()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 14, 12)
        };
        // Bound to the Width of the field's data context, so every field panel takes its own
        // per-field width.
        panel.Bind(WidthProperty, new Binding(nameof(Width)));

        var etiqueta = new TextBlock();
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding(nameof(ConfigFieldVm.Meta)));
        panel.Children.Add(etiqueta);

        return panel;
    }

    private static void AgregarAyuda(StackPanel panel)
    {
        var ayuda = new TextBlock();
        ayuda.Classes.Add("hint");
        ayuda.Bind(TextBlock.TextProperty, new Binding(nameof(ConfigFieldVm.Ayuda)));
        // The hint is hidden when Ayuda is null or empty, so no blank row takes up the panel's
        // spacing.
        ayuda.Bind(IsVisibleProperty, new Binding(nameof(ConfigFieldVm.Ayuda))
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        panel.Children.Add(ayuda);
    }

    private Control CrearPlantillaTextoRico()
    {
        var panel = CrearPanelCampo();

        var editor = new EditorRico
        {
            AltoMinimo = 170,
            AltoMaximo = 300
        };
        editor.Bind(EditorRico.HtmlProperty, new Binding(nameof(ConfigFieldVm.Valor)));
        panel.Children.Add(editor);

        AgregarAyuda(panel);
        return panel;
    }

    private Control CrearPlantillaSiNo()
    {
        var panel = CrearPanelCampo();

        var casilla = new CheckBox
        {
            Content = "Sí"
        };
        // Yes/no fields bind to Bool rather than Valor.
        casilla.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(ConfigFieldVm.Bool)));
        panel.Children.Add(casilla);

        AgregarAyuda(panel);
        return panel;
    }

    private Control CrearPlantillaOpciones()
    {
        var panel = CrearPanelCampo();

        var lista = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ConfigFieldVm.Opciones)));
        // The selection binds to the same Valor used by the rich-text template, so an item is
        // shown as selected only when Valor equals one of the Opciones items.
        lista.Bind(ComboBox.SelectedItemProperty, new Binding(nameof(ConfigFieldVm.Valor)));
        panel.Children.Add(lista);

        AgregarAyuda(panel);
        return panel;
    }
}
